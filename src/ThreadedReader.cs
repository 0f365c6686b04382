using s3 = System.Data.SQLite;

namespace EvviBex
{
    /// <summary>
    /// ThreadedReader is a class that reads data from a database in
    /// a different thread to prevent lag.
    /// </summary>
    class ThreadedReader : System.IDisposable
    {
        private System.Threading.Thread iReadThread;
        private bool iDisposed;
        private volatile string errorLog;
        private volatile string dataFile;
        private volatile System.Xml.Serialization.XmlSerializer mySerializer;
        private volatile s3.SQLiteConnection connection;
        private ThreadSafeQueue<string> iReadQueue = new ThreadSafeQueue<string>();
        private ThreadSafeQueue<WorldObjectData> iResultQueue = new ThreadSafeQueue<WorldObjectData>();
        private volatile bool shutdowncomplete;
        private readonly object shutdownwaitobj = new object();

        /// <summary>
        /// Instantiates the threaded reader.
        /// </summary>
        /// <param name="dataSource">The data file from which the reader will retrieve information.</param>
        /// <param name="logFile">The file where to write error logs to.</param>
        public ThreadedReader(string dataSource, string logFile)
        {
            errorLog = logFile;
            dataFile = dataSource;
            iReadThread = new System.Threading.Thread(new System.Threading.ThreadStart(iThreadProc));
            iReadThread.Start();
            // The serializer is created after the thread has started, although DoRead only uses it
            // after a query has been queued.
            mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(WorldObjectData));
        }

        /// <summary>
        /// Ensure that a connection is up and running.
        /// </summary>
        private bool ensureConnection( )
        {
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
            // Unlike the writer, this Dispose doesn't wait for the reader thread to finish.
            if (iDisposed)  return;

            iDisposed = true;
            iReadQueue.Shutdown();
            iResultQueue.Shutdown();
        }

        /// <summary>
        /// Check if there is any data available from the query.
        /// </summary>
        /// <returns>True if there is any data, false otherwise.</returns>
        public bool hasResults()
        {
            if (iDisposed) {
                return false;
            }
            return iResultQueue.hasData();
        }

        /// <summary>
        /// Retrieve the data available from the query.
        /// </summary>
        /// <returns>A set of WorldObjectData corresponding to the result set.</returns>
        public System.Collections.Generic.List<WorldObjectData> getResults()
        {
            System.Collections.Generic.List<WorldObjectData> resultList = new System.Collections.Generic.List<WorldObjectData>();
            if (!iDisposed) {
                WorldObjectData wod = new WorldObjectData();
                // Drains everything that is queued right now; the list is empty when nothing is
                // ready or after Dispose.
                while ( iResultQueue.TryDequeue( ref wod ) ) {
                    resultList.Add( wod );
                    wod = new WorldObjectData();
                }
            }

            return resultList;
        }

        /// <summary>
        /// Enqueues a read query.
        /// </summary>
        /// <param name="savedAfter">The resolution of the query (to what time point it corresponds).</param>
        public void EnqueueRead( double savedAfter )
        {
            if ( iDisposed ) {
                throw new System.ObjectDisposedException( "" );
            }
            // The time is floored and put straight into the SQL text, so rows saved in the same
            // whole second are included.
            string query = string.Format( "SELECT * FROM inventory WHERE lastsaved >= {0}", System.Math.Floor( savedAfter ) );
            iReadQueue.Enqueue( query );
        }

        /// <summary>
        /// The main thread's procedure - takes care of polling for data
        /// and executing queries when found.
        /// </summary>
        private void iThreadProc()
        {
            try {
                while (true) {
                    string cmd = iReadQueue.Dequeue();
                    try {
                        DoRead(cmd);
                    }
                    catch ( System.Exception e ) {
                        ErrorLogging.LogError( errorLog, e );
                    }
                }
            }
            catch {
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
        /// Execute a database reading command.
        /// </summary>
        /// <param name="cmd">The query to be executed.</param>
        protected void DoRead( string cmd )
        {
            if ( ensureConnection() ) {
                using ( s3.SQLiteCommand dbcmd = connection.CreateCommand() ) {
                    dbcmd.CommandText = cmd;

                    try {
                        using ( s3.SQLiteDataReader reader = dbcmd.ExecuteReader() ) {
                            while ( reader.Read() ) {
                                // A row that fails to deserialize is logged and skipped without
                                // ending the rest of the read.
                                try {
                                    WorldObjectData wod = (WorldObjectData)mySerializer.Deserialize(
                                        new System.IO.StringReader((string)reader["data"]));
                                    wod.LastSeenOn = (string)reader["lastseen"];
                                    wod.Owner = (string)reader["owner"];

                                    iResultQueue.Enqueue( wod );
                                }
                                catch ( System.Exception e ) {
                                    ErrorLogging.LogError( errorLog, e );
                                }
                            }
                        }
                    }
                    catch ( System.Exception e ) {
                        System.Collections.Generic.List<string> cmdlog = new System.Collections.Generic.List<string>(); 
                        cmdlog.Add(dbcmd.CommandText);
                        foreach ( s3.SQLiteParameter param in dbcmd.Parameters ) {
                            cmdlog.Add( param.ParameterName );
                            cmdlog.Add( param.Value.ToString() );
                        }

                        ErrorLogging.LogError(errorLog, new System.Exception(
                                string.Join( "::", cmdlog.ToArray() ), e));
                    }
                }
            }
        }

    }
}
