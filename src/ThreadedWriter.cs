using s3 = System.Data.SQLite;

namespace EvviBex {
    /// <summary>
    /// ThreadedWriter is a class that saves data to a database in
    /// a different thread to prevent lag.
    /// </summary>
    class ThreadedWriter : System.IDisposable
    {
        private System.Threading.Thread iWriteThread;
        private bool iDisposed;
        private volatile s3.SQLiteConnection connection;
        private volatile string errorLog;
        private volatile string dataFile;
        private ThreadSafeQueue<s3.SQLiteCommand> iWriteQueue = new ThreadSafeQueue<s3.SQLiteCommand>();
        private readonly object shutdownwaitobj = new object( );
        private volatile bool shutdowncomplete;

        /// <summary>
        /// Instantiates the threaded writer.
        /// </summary>
        /// <param name="dataSource">The data file where to write data to.</param>
        /// <param name="logFile">The file where to write error logs to.</param>
        public ThreadedWriter(string dataSource, string logFile)
        {
            errorLog = logFile;
            dataFile = dataSource;
            iWriteThread = new System.Threading.Thread(new System.Threading.ThreadStart(iThreadProc));
            iWriteThread.Start();
        }

        /// <summary>
        /// Ensure that the connection is up and running.
        /// </summary>
        private bool ensureConnection( )
        {
            // The connection is opened lazily on the calling thread, and commands are created on
            // it there, then run on the writer thread.
            if ( connection == null ) {
                s3.SQLiteConnection newConnection = new s3.SQLiteConnection();
                try {
                    newConnection.ConnectionString = "Data Source=" + dataFile;
                    newConnection.Open();
                    connection = newConnection;
                }
                catch ( System.Exception e ) {
                    newConnection.Dispose();
                    PluginCore.Instance.WriteError( e );
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Disposes of all instances (basically killing the thread and clearing resources).
        /// </summary>
        public void Dispose()
        {
            // Dispose blocks until the writer thread reports that it has closed the connection.
            if (iDisposed)  return;

            iDisposed = true;
            // Shutting down the queue is what ends the writer loop: the exception it causes leaves
            // the while(true) through the outer catch.
            iWriteQueue.Shutdown();

            lock ( shutdownwaitobj ) {
                while ( !shutdowncomplete ) {
                    System.Threading.Monitor.Wait( shutdownwaitobj );
                }
            }
        }

        /*************** QUEUES THE DIFFERENT SQL COMMANDS *****************/
        #region QueueCommands
        /// <summary>
        /// Enqueues a deletion command (used in case of attempted use by unauthorized players).
        /// </summary>
        /// <param name="wod">The item to be deleted.</param>
        public void EnqueueDelete( WorldObjectData wod )
        {
            if ( ensureConnection() ) {
                s3.SQLiteCommand delCmd = connection.CreateCommand();
                delCmd.CommandText = "DELETE FROM inventory WHERE guid = @guid";
                delCmd.Parameters.AddWithValue( "@guid", wod.Id );
                EnqueueWrite( delCmd );
            }
        }

        /// <summary>
        /// Enqueues an insertion command, used to insert new, previously unknown weapons.
        /// </summary>
        /// <param name="wod">The item to be inserted.</param>
        public void EnqueueInsert( WorldObjectData wod )
        {
            if ( ensureConnection() ) {
                s3.SQLiteCommand inCmd = connection.CreateCommand();

                inCmd.CommandText = "INSERT INTO inventory (guid, lastsaved, lastseen, owner, data) VALUES (@guid, @saved, @seen, @owner, @data)";
                inCmd.Parameters.AddWithValue( "@data", wod.toXML() );
                inCmd.Parameters.AddWithValue( "@seen", wod.LastSeenOn );
                inCmd.Parameters.AddWithValue( "@owner", wod.Owner );
                // Save times are rounded up to whole seconds, so readers using a floor on their
                // bound never miss a row saved in the same second.
                inCmd.Parameters.AddWithValue( "@saved", System.Math.Ceiling( UnixTime.NOW ) );
                inCmd.Parameters.AddWithValue( "@guid", wod.Id );
                EnqueueWrite( inCmd );
            }
        }

        /// <summary>
        /// Enqueues an update command, used to update existing items.
        /// </summary>
        /// <param name="wod">The item to be updated.</param>
        public void EnqueueUpdate( WorldObjectData wod )
        {
            if ( ensureConnection() ) {
                s3.SQLiteCommand upCmd = connection.CreateCommand();

                // The lastsaved condition skips rows whose stored save time is later than this
                // one.
                upCmd.CommandText = "UPDATE inventory SET data = @data, lastseen = @seen, lastsaved = @saved WHERE guid = @guid AND lastsaved <= @saved";
                upCmd.Parameters.AddWithValue( "@data", wod.toXML() );
                upCmd.Parameters.AddWithValue( "@seen", wod.LastSeenOn );
                upCmd.Parameters.AddWithValue( "@saved", System.Math.Ceiling( UnixTime.NOW ) );
                upCmd.Parameters.AddWithValue( "@guid", wod.Id );
                EnqueueWrite( upCmd );
            }
        }

        /// <summary>
        /// Enqueus an owner change, to a more forceful degree, which doesn't
        /// take the path of least resistance.
        /// </summary>
        /// <param name="wod">The item whose owner will be changed.</param>
        public void EnqueueOwnerChange( WorldObjectData wod )
        {
            if ( ensureConnection() ) {
                s3.SQLiteCommand ownCmd = connection.CreateCommand();

                ownCmd.CommandText = "UPDATE inventory SET owner = @owner, lastsaved = @saved WHERE guid = @guid";
                ownCmd.Parameters.AddWithValue( "@owner", wod.Owner );
                ownCmd.Parameters.AddWithValue( "@saved", System.Math.Ceiling( UnixTime.NOW ) );
                ownCmd.Parameters.AddWithValue( "@guid", wod.Id );
                EnqueueWrite( ownCmd );
            }
        }

        /// <summary>
        /// Enqueues an owner change, through an UPDATE command that has more specific
        /// requirements for use as a condition. It is suitable for less frequent changes.
        /// </summary>
        /// <param name="wod">The item whose owner will be updated.</param>
        /// <param name="oldOwner">The requested item's original owner.</param>
        public void EnqueueOwnerChangeIf( WorldObjectData wod, string oldOwner )
        {
            if ( ensureConnection() ) {
                s3.SQLiteCommand ownCmd = connection.CreateCommand();

                // Nothing changes unless the stored owner still equals oldOwner.
                ownCmd.CommandText = "UPDATE inventory SET lastseen = @seen, lastsaved = @saved, owner = @owner WHERE guid = @guid AND owner = @old";
                ownCmd.Parameters.AddWithValue( "@seen", wod.LastSeenOn );
                ownCmd.Parameters.AddWithValue( "@old", oldOwner );
                ownCmd.Parameters.AddWithValue( "@owner", wod.Owner );
                ownCmd.Parameters.AddWithValue( "@saved", System.Math.Ceiling( UnixTime.NOW ) );
                ownCmd.Parameters.AddWithValue( "@guid", wod.Id );
                EnqueueWrite( ownCmd );
            }
        }

        /// <summary>
        /// Enqueues a last seen change, to a more forceful degree, which doesn't
        /// take the path of least resistance.
        /// </summary>
        /// <param name="wod">The item whose last seen info will be changed.</param>
        public void EnqueueLastSeenChange( WorldObjectData wod )
        {
            if ( ensureConnection() ) {
                s3.SQLiteCommand lseCmd = connection.CreateCommand();

                lseCmd.CommandText = "UPDATE inventory SET lastseen = @seen, lastsaved = @saved WHERE guid = @guid";
                lseCmd.Parameters.AddWithValue( "@seen", wod.LastSeenOn );
                lseCmd.Parameters.AddWithValue( "@saved", System.Math.Ceiling( UnixTime.NOW ) );
                lseCmd.Parameters.AddWithValue( "@guid", wod.Id );
                EnqueueWrite( lseCmd );
            }
        }

        /// <summary>
        /// Enqueues a last seen change, through an UPDATE command that has more specific
        /// requirements for use as a condition. It is suitable for less frequent changes.
        /// </summary>
        /// <param name="wod">The item whose last seen info will be updated.</param>
        /// <param name="oldLastSeen">The requested item's original last seen info.</param>
        public void EnqueueLastSeenChangeIf( WorldObjectData wod, string oldLastSeen )
        {
            if ( ensureConnection() ) {
                s3.SQLiteCommand lseCmd = connection.CreateCommand();

                lseCmd.CommandText = "UPDATE inventory SET lastseen = @seen, lastsaved = @saved WHERE guid = @guid AND lastseen = @old";
                lseCmd.Parameters.AddWithValue( "@seen", wod.LastSeenOn );
                lseCmd.Parameters.AddWithValue( "@old", oldLastSeen );
                lseCmd.Parameters.AddWithValue( "@saved", System.Math.Ceiling( UnixTime.NOW ) );
                lseCmd.Parameters.AddWithValue( "@guid", wod.Id );
                EnqueueWrite( lseCmd );
            }
        }

        /// <summary>
        /// Enqueues a write entry.
        /// </summary>
        /// <param name="cmd">The SQLite Command to be enqueued for writing.</param>
        public void EnqueueWrite(s3.SQLiteCommand cmd)
        {
            if (iDisposed) {
                // Commands queued after Dispose are refused; commands already built are not
                // disposed here.
                throw new System.ObjectDisposedException("");
            }
            iWriteQueue.Enqueue(cmd);
        }
        #endregion

        /// <summary>
        /// The main thread's procedure - takes care of polling for data
        /// and saving it when found.
        /// </summary>
        private void iThreadProc()
        {
            // Per-command errors are logged and the loop goes on; only an exception from Dequeue
            // reaches the outer catch.
            try {
                while (true) {
                    s3.SQLiteCommand cmd = iWriteQueue.Dequeue();
                    try {
                        DoWrite(cmd);
                    }
                    catch(System.Exception e) {
                        ErrorLogging.LogError(errorLog, e);
                    }
                }
            }
            catch { /* catch-all */
                if ( connection != null ) {
                    connection.Close();
                    connection.Dispose();
                }
                lock( shutdownwaitobj ) {
                    shutdowncomplete = true;
                    System.Threading.Monitor.Pulse( shutdownwaitobj );
                }
            }
        }

        /// <summary>
        /// Takes care of executing a database writing command.
        /// </summary>
        /// <param name="cmd">The query to be executed.</param>
        protected void DoWrite(s3.SQLiteCommand cmd)
        {
            try {
                cmd.ExecuteNonQuery();
            }
            catch ( System.Exception e ) {
                System.Collections.Generic.List<string> cmdlog = new System.Collections.Generic.List<string>(); 
                cmdlog.Add( cmd.CommandText );
                foreach ( s3.SQLiteParameter param in cmd.Parameters ) {
                    cmdlog.Add( param.ParameterName );
                    // A parameter with a null value is logged as an empty string.
                    cmdlog.Add( System.Convert.ToString( param.Value ) );
                }

                ErrorLogging.LogError(errorLog, new System.Exception(
                        string.Join( "::", cmdlog.ToArray( ) ), e));
            }
            finally {
                // Every dequeued command is disposed, whether it succeeded or failed.
                cmd.Dispose();
            }
        }
    }

}
