namespace EvviBex
{
    class WorldObjectPrinter
    {
        private System.Collections.Generic.List<int> idRequested;
        private System.Windows.Forms.Timer secureTimer;

        /// <summary>
        /// Starts true and is cleared only at the end of the constructor.
        /// </summary>
        private bool shuttingDown = true;
        private bool waiting = true;

        /// <summary>
        /// Constructs a new WorldObjectPrinter, which takes care of automatically
        /// analizing and printing WorldObject information.
        /// </summary>
        public WorldObjectPrinter()
        {
            idRequested = new System.Collections.Generic.List<int>();
            shuttingDown = false;
        }

        /// <summary>
        /// Tells the WorldObjectPrinter to stop its operations (useful
        /// when shutting down the plugin to avoid errors)
        /// </summary>
        public void shutdown()
        {
            shuttingDown = true;
            exitSecureTimer();
        }

        /// <summary>
        /// Notify the printer that a certain item has had its WorldObject
        /// data updated (actually as a result of a requestPrint() call)
        /// </summary>
        /// <param name="guid">The ID of the item.</param>
        public void notifyID( int guid )
        {
            if ( shuttingDown )  return;
            if ( idRequested.Contains( guid ) ) {
                idRequested.Remove( guid );
                // Clearing waiting once the list is empty makes later timer ticks do nothing.
                waiting = idRequested.Count > 0;
                print( guid );
            }
        }

        /// <summary>
        /// Request an item to have its WorldObject data printed.
        /// </summary>
        /// <param name="guid">The ID of the item.</param>
        public void requestPrint( int guid )
        {
            Decal.Adapter.Wrappers.WorldObject wo = PluginCore.Instance.worldFilter[guid];

            if ( wo != null ) {
                // Objects that already have ID data are printed at once and are never queued.
                if ( wo.HasIdData ) {
                    WorldObjectData wod = new WorldObjectData( wo );
                    print( wod );
                    return;
                }

                // A guid requested twice is added twice and stays in the list until both entries
                // are removed by later IDs.
                waiting = true;
                idRequested.Add( guid );
                startSecureTimer();
                PluginCore.Instance.pluginHost.Actions.RequestId( guid );
            }
        }

        /// <summary>
        /// Print an item based on the wrapper's ID.
        /// </summary>
        /// <param name="guid">The ID of the Decal wrapper object for the item.</param>
        private void print( int guid )
        {
            Decal.Adapter.Wrappers.WorldObject wo = PluginCore.Instance.worldFilter[guid];

            // If ID data still isn't present when the notice arrives, nothing is printed and the
            // guid is not queued again.
            if ( wo != null && wo.HasIdData ) {
                WorldObjectData wod = new WorldObjectData( wo );
                print( wod );
            }
        }

        /// <summary>
        /// Print an item based on its WorldObject data.
        /// </summary>
        /// <param name="wod">A WorldObject data structure containing info on the item.</param>
        public void print( WorldObjectData wod )
        {
            if ( wod != null )  print( wod.getFullInfo() );
        }

        /// <summary>
        /// Attempt to print a string in some sort of appropriate way.
        /// </summary>
        /// <param name="s"></param>
        public void print( string s )
        {
            if ( s == null || string.Empty.Equals( s ) )  return;
            PluginCore iPC = PluginCore.Instance;

            // Chat options send the text through the chat parser with a channel prefix; clipboard
            // output also echoes the text locally, even if copying failed.
            switch ( (eOutputOptions)iPC.pluginSettings.choOutputAs ) {
            case eOutputOptions.SAY:
                iPC.pluginHost.Actions.InvokeChatParser( "/say " + s );
                break;
            case eOutputOptions.FELLOW:
                iPC.pluginHost.Actions.InvokeChatParser( "/f " + s );
                break;
            case eOutputOptions.RETELL:
                iPC.pluginHost.Actions.InvokeChatParser( "/rt " + s );
                break;
            case eOutputOptions.ALLEGIANCE:
                iPC.pluginHost.Actions.InvokeChatParser( "/a " + s );
                break;
            case eOutputOptions.TRADE:
                iPC.pluginHost.Actions.InvokeChatParser( "/ct " + s );
                break;
            case eOutputOptions.CLIPBOARD:
                try {
                    System.Windows.Forms.Clipboard.SetText( s );
                } catch ( System.Exception e ) {
                    ErrorLogging.LogError( iPC.errorLogFile, e );
                }
                iPC.WriteToChat(s);
                break;
            default: /* Unknown option */
                iPC.WriteToChat( s );
                break;
            }
        }

        /**************** SECURE TIMER METHODS ****************/
        #region secureTimerMethods
        /// <summary>
        /// Initializes the secure timer that retries objects
        /// if the first ID request didn't go so well.
        /// </summary>
        private void startSecureTimer()
        {
            if ( secureTimer == null ) {
                secureTimer = new System.Windows.Forms.Timer();
                secureTimer.Interval = 2500;
                secureTimer.Tick += new System.EventHandler(this.secureTimerWOP_Tick);
            }

            if ( !secureTimer.Enabled )  secureTimer.Start();
        }

        /// <summary>
        /// Used to request data again in case all requests weren't succesful
        /// during the first iteration of the timer.
        /// </summary>
        public void secureTimerWOP_Tick(object sender, System.EventArgs e)
        {
            if ( shuttingDown ) {
                exitSecureTimer();
                return;
            }
            // The timer is never stopped here, so it keeps ticking until shutdown once it has
            // started.
            if ( !waiting ) {
                return;
            }
            if ( idRequested.Count == 0 ) {
                return;
            }

            foreach ( int guid in idRequested ) {
                PluginCore.Instance.pluginHost.Actions.RequestId(guid);
            }
        }

        /// <summary>
        /// Stops the timer and removed data from it.
        /// </summary>
        private void exitSecureTimer()
        {
            if ( secureTimer != null ) {
                secureTimer.Stop();
                secureTimer.Dispose();
                secureTimer = null;
            }
        }
        #endregion
    }

}
