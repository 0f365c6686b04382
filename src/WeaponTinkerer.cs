namespace EvviBex
{
    public class WeaponTinkerer
    {
        public static int IMBUE_CS = 1;
        public static int IMBUE_CB = 2;
        public static int IMBUE_AR = 4;

        public class WeaponData
        {
            /* WORLDOBJECT DATA METHODS */
            #region wobdatamethods
            public int Id;
            public string Name;
            public int Tinks;
            public int Imbued;
            public int EquipSkill;
            public int WieldReqVal;
            public System.Collections.Generic.List<int> SpellIds;
            public double MaxDamage;
            public double MinDamage;
            public double Variance;
            public double TinkedMaxDamage;
            public double TinkedMinDamage;
            public double TinkedVariance;
            public int IronTinks;
            public int GraniteTinks;
            public int RegularBB;
            public int CantripBD;

            public WeaponData( )
            {
                Id = 0;
                Name = string.Empty;
                Tinks = 0;
                Imbued = 0;
                EquipSkill = 0;
                WieldReqVal = 0;
                SpellIds = new System.Collections.Generic.List<int>( );
                MaxDamage =
                Variance =
                TinkedMaxDamage =
                TinkedVariance = 0d;
                IronTinks =
                GraniteTinks =
                RegularBB =
                CantripBD = 0;
            }

            public WeaponData( WorldObjectData wod )
            {
                Id = wod.Id;
                Name = wod.Name;
                Tinks = wod.Tinks;
                Imbued = wod.Imbued;
                EquipSkill = wod.EquipSkill;
                WieldReqVal = wod.WieldReqVal;
                // The spell list is shared with the WorldObjectData rather than copied, and
                // clone() shares it too.
                SpellIds = wod.SpellIds;
                MaxDamage = wod.MaxDamage;
                Variance = wod.Variance;
                TinkedMaxDamage =
                TinkedVariance = 0d;
                IronTinks =
                GraniteTinks =
                RegularBB =
                CantripBD = 0;
                FindBestBloodDrinker( SpellIds, ref RegularBB, ref CantripBD );
            }

            public WeaponData clone( )
            {
                return (WeaponData)this.MemberwiseClone( );
            }

            /// <summary>
            /// The key format must match between the file entries and live weapons, or lookups find
            /// nothing.
            /// </summary>
            public string getGenericIdent( )
            {
                return string.Format( "Skill={0}::Wield={1}", EquipSkill, WieldReqVal );
            }
            #endregion
        }

        public delegate void onCalculationReadyHandler( WorldObjectData wod, WeaponData weapon, WeaponData compareValue );

        private onCalculationReadyHandler calculationReadyHandlers;
        private System.Windows.Forms.Timer secureTimer;
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<WeaponData>> compareData;
        private System.Collections.Generic.List<int> idRequested;
        private bool shuttingDown;

        /// <summary>
        /// Constructs a new WeaponTinkerer, which takes care of automatic
        /// weapon analysis for the user (tinking and comparison).
        /// </summary>
        public WeaponTinkerer( )
        {
            idRequested = new System.Collections.Generic.List<int>( );
        }

        #region properties
        /// <summary>
        /// How many weapons are waiting to be calculated.
        /// </summary>
        /// <returns>The amount of pending calculations.</returns>
        public int Pending
        {
            get { return idRequested.Count; }
        }
        #endregion

        #region event handlers
        public event onCalculationReadyHandler onCalculationReady
        {
            [System.Runtime.CompilerServices.MethodImpl(
                    System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            add
            {
                calculationReadyHandlers += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(
                    System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            remove
            {
                calculationReadyHandlers -= value;
            }
        }
        #endregion

        /// <summary>
        /// Tells the WeaponTinkerer to stop all operations and
        /// remove all listeners or event handlers.
        /// </summary>
        public void shutdown()
        {
            shuttingDown = true;
            calculationReadyHandlers = null;
            exitSecureTimer( );
        }

        /// <summary>
        /// Requests an object to be analyzed for it's optimal tinking
        /// settings and if tinked with those settings, how well it
        /// compares with a version of itself in the database.
        /// </summary>
        /// <param name="guid">The ID of the object.</param>
        public void requestOptimalTinks( int guid )
        {
            if ( shuttingDown ) return;
            // A guid that is already pending is ignored, so each object sits in the list at most
            // once.
            if ( idRequested.Contains( guid ) ) return;

            Decal.Adapter.Wrappers.WorldObject wo = PluginCore.Instance.worldFilter[guid];

            if ( wo == null ) return;
            // Only melee weapons are accepted, and only those reach the timer and the ID request.
            if ( wo.ObjectClass != Decal.Adapter.Wrappers.ObjectClass.MeleeWeapon )  return;

            idRequested.Add( guid );
            PluginCore.Instance.pluginHost.Actions.RequestId( guid );
            startSecureTimer( );
        }

        /// <summary>
        /// Notify the WeaponTinkerer that info for a requested object has
        /// arrived (if the object is actually a result of a requestOptimalTinks() call).
        /// </summary>
        /// <param name="guid">The ID of the object to analyze.</param>
        public void notifyID( int guid )
        {
            // IDs that were never requested go straight through to the timer check without being
            // analysed.
            if ( !shuttingDown && idRequested.Contains( guid ) )
            {
                idRequested.Remove( guid );
                Decal.Adapter.Wrappers.WorldObject wo = PluginCore.Instance.worldFilter[guid];
                if ( wo != null )
                {
                    WorldObjectData wod = new WorldObjectData( wo );
                    WeaponData w = new WeaponData( wod );
                    calculateOptimalTinks( w, wod );
                }
            }

            // The timer stops once nothing is pending, whether this guid was one of ours or not.
            if ( shuttingDown || idRequested.Count == 0 )  exitSecureTimer( );
        }

        /**************** SECURE TIMER METHODS ****************/
        #region secureTimerMethods
        /// <summary>
        /// Initializes the secure timer that retries objects
        /// that should have been analyzed but have not. (In case
        /// of missed ID packets)
        /// </summary>
        private void startSecureTimer()
        {
            if ( secureTimer == null ) {
                secureTimer = new System.Windows.Forms.Timer();
                secureTimer.Interval = 5000;
                secureTimer.Tick += new System.EventHandler(this.secureTimerWT_Tick);
            }

            if ( !secureTimer.Enabled )  secureTimer.Start();
        }

        /// <summary>
        /// Takes care of objects that have not been analyzed
        /// but that should have been (if this timer is run, that
        /// is already true). This is used in case of a missed
        /// ID packet that the analysis is waiting for.
        /// </summary>
        public void secureTimerWT_Tick( object sender, System.EventArgs e )
        {
            if ( idRequested.Count == 0 ) {
                exitSecureTimer();
                return;
            }

            PluginCore iPC = PluginCore.Instance;
            // Every pending guid is asked for again every five seconds until its ID arrives.
            foreach ( int guid in idRequested ) {
                iPC.pluginHost.Actions.RequestId(guid);
            }
        }

        /// <summary>
        /// Stops the secure usage timer and removes it's data
        /// </summary>
        private void exitSecureTimer( )
        {
            if ( secureTimer != null ) {
                secureTimer.Stop();
                secureTimer.Dispose();
                secureTimer = null;
            }
        }
        #endregion

        /// <summary>
        /// Wrapper for the core methods of this class, takes care of the
        /// actual calculation of tinks and resulting damage values.
        /// </summary>
        /// <param name="w">A WeaponData object containing statistics on the
        /// object to be analyzed.</param>
        /// <param name="wod">The data of the original object.</param>
        private void calculateOptimalTinks( WeaponData w, WorldObjectData wod )
        {
            if ( shuttingDown ) return;
            PluginSettings iPS = PluginCore.Instance.pluginSettings;

            // The weapon is tinked first so its RegularBB and CantripBD can be copied onto the
            // compare entry, which is read from file and carries none.
            getOptimalTinks( ref w, !iPS.chkTCIgnoreCantrips );

            WeaponData cv = getCompareValue( w );
            // The compare entry is a clone, so changing its fields here leaves the cached compare
            // data as it was.
            if ( cv != null ) {
                cv.RegularBB = w.RegularBB;
                cv.CantripBD = w.CantripBD;
                getOptimalTinks( ref cv, !iPS.chkTCIgnoreCantrips && !iPS.chkTCIgnoreCantripsForCmp );
            }

            if ( calculationReadyHandlers != null )  calculationReadyHandlers( wod, w, cv );
        }

        /// <summary>
        /// Core method for determining the ideal number of tinks for a
        /// weapon, and then applying those tinks.
        /// </summary>
        /// <param name="w">Data regarding the desired weapon.</param>
        /// <param name="withCantrips">Whether to include cantrips whe figuring damage.</param>
        private void getOptimalTinks(ref WeaponData w, bool withCantrips)
        {
            PluginCore iPC = PluginCore.Instance;

            if ( w.Variance == 0.0 )  w.Variance = getVariance( w.MaxDamage, w.MinDamage );
            if ( w.MinDamage == 0.0 )  w.MinDamage = getMinDamage( w.MaxDamage, w.Variance );

            // Wield requirements under 200, including zero, are treated as 200 so the imbue
            // formulas below never see a smaller value.
            int effectiveWieldReq = w.WieldReqVal<200 ? 200 : w.WieldReqVal;

            int modVal = 0;
            // Only skill 13 gets the extra bonus; at an effective requirement of 300 modVal is
            // 365, and the integer division below adds 365/20 = 18 to max damage.
            if ( w.EquipSkill == 13 )
                if ( effectiveWieldReq < 400 )  modVal = effectiveWieldReq + 65;
                else  modVal = effectiveWieldReq + 75;

            // An unimbued weapon is assumed to receive an imbue, which also uses up one tink slot
            // before the loop runs.
            if ( w.Imbued == 0 ) {
                if ( iPC.pluginSettings.chkTCAssumeCS ) w.Imbued = IMBUE_CS;
                else  w.Imbued = IMBUE_AR;
                w.Tinks++;
            }

            double consEv = 2.0;
            double steelMod = 0.1;
            // For a CB imbue with an effective wield requirement of 400, consEv is (400-40)/60 =
            // 6.0; for CS at 400, steelMod is (400-100)/600 = 0.5.
            if ( w.Imbued == IMBUE_CB ) consEv = (double)(effectiveWieldReq-40)/60.0f;
            else if ( w.Imbued == IMBUE_CS ) steelMod = (double)(effectiveWieldReq-100)/600.0f;

            int bdModValue = 22;
            if ( iPC.pluginSettings.chkTCAssumeLevel8 )  bdModValue = 24;
            else if ( w.RegularBB > bdModValue )  bdModValue = w.RegularBB;
            if ( withCantrips )  bdModValue+=w.CantripBD;
            // modVal/20 is integer division, so any remainder is dropped before it is added.
            double newMax = w.MaxDamage + bdModValue + modVal/20;

            double newVar = w.Variance>0 ? w.Variance : getVariance( w.MaxDamage, w.MinDamage );
            // Each pass adds one tink until the weapon holds ten, so a weapon that arrives with
            // ten or more tinks skips the loop and only gets the blood drinker and skill bonus
            // added.
            while ( w.Tinks < 10 ) {
                double maxIfIron = newMax + 1;
                // Each granite tink multiplies the current variance by 0.8, so three granite tinks
                // take 0.5 to 0.5*0.8^3 = 0.256.
                double varIfGranite = 0.8 * newVar;

                // Average hit is the midpoint of min and max; for example max 40 and variance 0.5
                // gives min 20 and an average of 30.
                double avgIfIron = (getMinDamage(maxIfIron, newVar) + maxIfIron)/2.0;
                double avgIfGranite = (getMinDamage(newMax, varIfGranite) + newMax)/2.0;

                // Score mixes a consEv-scaled max, weighted by steelMod, with the plain average
                // weighted by the rest; with the defaults (steelMod 0.1, consEv 2.0) the average
                // dominates.
                double scoreIfIron = steelMod*(maxIfIron*consEv) + (1-steelMod)*avgIfIron;
                double scoreIfGranite = steelMod*(newMax*consEv) + (1-steelMod)*avgIfGranite;

                // Ties go to iron, so when both scores are equal the max damage rises rather than
                // the variance shrinking.
                if ( scoreIfGranite > scoreIfIron ) {
                    w.GraniteTinks++;
                    newVar = varIfGranite;
                }
                else {
                    w.IronTinks++;
                    newMax = maxIfIron;
                }
                w.Tinks++;
            }

            // The cantrip BD is subtracted only where it was added above, so the tinked max
            // below keeps the cantrip's damage.
            if ( withCantrips ) {
                bdModValue-=w.CantripBD;
            }

            // The stored tinked max leaves out the blood drinker bonus, so it shows the weapon's
            // own damage after the chosen tinks.
            w.TinkedMaxDamage = (newMax - bdModValue);
            w.TinkedVariance = newVar;
            w.TinkedMinDamage = getMinDamage(w.TinkedMaxDamage, w.TinkedVariance);
        }

        /// <summary>
        /// Looks up a compare value to a certain weapon.
        /// </summary>
        /// <param name="w">The weapon whose compare value is to be retrieved.</param>
        /// <returns>A WeaponData object representing comparison data.</returns>
        private WeaponData getCompareValue(WeaponData w)
        {
            // The dictionary is created before the file is read, so a failed load leaves it empty
            // and later calls don't try again.
            if ( compareData == null )  fillCompareData();

            WeaponData closestMatch = null;
            WeaponData genericMatch = null;
            string ident = w.getGenericIdent();

            /* Only do it if the weapon is in here at all. */
            if ( compareData != null && compareData.ContainsKey( ident ) ) {
                foreach ( WeaponData wmatch in compareData[ident] ) {
                    // An entry with an empty name is the generic fallback for its skill and wield
                    // requirement; any named entry whose name appears in the weapon's name takes
                    // priority over it.
                    if ( string.Empty.Equals(wmatch.Name) ) {
                        /* The specified generic match was the last entry. */
                        genericMatch = wmatch;
                        continue;
                    }
                    else if ( w.Name.ToLower().Contains(wmatch.Name.ToLower()) ) {
                        /* The name field of the generic is contained in the name of the weapon,
                         * meaning this could be a unique weapon (i.e. Eye of the Frozen Domain, etc). */
                        closestMatch = wmatch;
                    }
                }
            }

            if ( closestMatch != null )  return closestMatch.clone();
            else if ( genericMatch != null )  return genericMatch.clone();
            return null;
        }

        /// <summary>
        /// Retrieves compare data from the weapon data file, then stores
        /// it in the compareData instance variable for fast access.
        /// </summary>
        private void fillCompareData()
        {
            // The map is keyed by getGenericIdent, so entries are grouped by skill and wield
            // requirement only.
            compareData = new System.Collections.Generic.Dictionary<string,
                        System.Collections.Generic.List<WeaponData>>();
            PluginCore iPC = PluginCore.Instance;

            try {
                using ( System.IO.FileStream fs = new System.IO.FileStream(
                        iPC.weaponDataFile, System.IO.FileMode.Open) ) {
                    System.Xml.Serialization.XmlSerializer mySerializer =
                        new System.Xml.Serialization.XmlSerializer(typeof(System.Collections.Generic.List<WeaponData>));
                    System.Collections.Generic.List<WeaponData> wdList =
                        (System.Collections.Generic.List<WeaponData>)mySerializer.Deserialize(fs);
                    fs.Close();

                    string storageKey;
                    foreach ( WeaponData wd in wdList ) {
                        storageKey = wd.getGenericIdent();
                        if ( !compareData.ContainsKey(storageKey) ) {
                            compareData.Add( storageKey, new System.Collections.Generic.List<WeaponData>() );
                        }
                        compareData[storageKey].Add( wd );
                    }
                }
            }
            catch ( System.Exception e ) {
                PluginCore.Instance.WriteError( e );
            }
        }


        /***** UTILITY METHODS *****/
        /// <summary>
        /// Retrieves the minimum damage that could be done by a weapon.
        /// </summary>
        /// <param name="maxdamage">The weapon's maximum damage.</param>
        /// <param name="variance">The weapon's variance.</param>
        /// <returns></returns>
        public static double getMinDamage( double maxdamage, double variance )
        {
            // Variance is a fraction of max; max 40 and variance 0.25 gives min 30.00, rounded to
            // two places.
            return System.Math.Round( maxdamage - (variance*maxdamage), 2 );
        }

        /// <summary>
        /// Retrieves the variance of a weapon, given its maximum and minimum value.
        /// </summary>
        /// <param name="maxdamage">The weapon's maximum damage.</param>
        /// <param name="mindamage">The weapon's minimum damage (may be zero).</param>
        /// <returns></returns>
        public static double getVariance( double maxdamage, double mindamage )
        {
            double variance = 0f;
            if ( maxdamage > 0 ) {
                variance = (maxdamage - mindamage)/maxdamage;
            }
            return System.Math.Round( variance, 2 );
        }

        /// <summary>
        /// Finds the best blobal Regular BD and best Personal BD from a given
        /// collection of spell ids.
        /// </summary>
        /// <param name="SpellIds">The spell ids to be searched for BD.</param>
        /// <param name="regular">(OUT PARAM) Contains the regular BD value.</param>
        /// <param name="cantrip">(OUT PARAM) Contains the cantrip BD value.</param>
        public static void FindBestBloodDrinker( System.Collections.Generic.List<int> SpellIds, ref int regular, ref int cantrip )
        {
            Decal.Filters.SpellTable iST = PluginCore.Instance.spellTable;

            System.Text.RegularExpressions.Regex regex =
                    new System.Text.RegularExpressions.Regex( "by ([0-9]+)" );

            int foundRegular = 0, foundRegDifficulty = 0;
            int foundCantrip = 0, foundCanDifficulty = 0;

            Decal.Filters.Spell s;
            // For each family only the spell with the highest difficulty counts, and only when its
            // description contains "weapon" and a number after "by".
            foreach ( int sid in SpellIds ) {
                s = iST.GetById( sid );
                if ( s == null )  continue;

                if ( !s.Description.Contains( "weapon" ) )  continue;
                if ( s.Family == 154 && s.Difficulty > foundRegDifficulty ) {
                    System.Text.RegularExpressions.Match match = regex.Match(s.Description);
                    if ( match.Success ) {
                        foundRegular = System.Convert.ToInt32(match.Groups[1].ToString());
                        foundRegDifficulty = s.Difficulty;
                    }
                }
                else if ( s.Family == 323 && s.Difficulty > foundCanDifficulty ) {
                    System.Text.RegularExpressions.Match match = regex.Match(s.Description);
                    if ( match.Success ) {
                        foundCantrip = System.Convert.ToInt32(match.Groups[1].ToString());
                        foundCanDifficulty = s.Difficulty;
                    }
                }
            }

            regular = foundRegular;
            cantrip = foundCantrip;
        }
    }

}
