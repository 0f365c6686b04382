/*
 * Keeps an in-memory copy of an item database table, keyed by object id. It fills the copy from a
 * background reader, sends every change to a background writer and raises onChange so views can
 * redraw. Loading is polled: reload throttles recounts and read requests, and a 2.5-second timer
 * calls getLoaded to merge whatever rows the reader has finished. Game events reach notifyChange
 * and notifyID; objects not yet known are kept in idDataRequested and ID-requested again every 30
 * seconds until their answer arrives. inventory and sortInfo are kept holding the same ids, which
 * enumeration and byObjectClass rely on, and shutdown is meant to be called last.
 */
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data.SQLite;

namespace EvviBex {
    public class GlobalInventory : IEnumerable<WorldObjectData> {
        /// <summary>
        /// Raised after merged reader rows, ID updates, holder or owner changes and removals;
        /// shutdown clears the subscribers.
        /// </summary>
        public delegate void onChangeHandler(GlobalInventory inv);
        public event onChangeHandler onChange;

        /// <summary>
        /// Raised from load when the table holds no rows, and from getLoaded once the merged count
        /// equals the database count; it can fire again on later merges while the counts still
        /// agree.
        /// </summary>
        public delegate void onLoadCompleteHandler(GlobalInventory inv);
        public event onLoadCompleteHandler onLoadComplete;

        private bool shuttingDown;
        private Dictionary<int, WorldObjectData> inventory;
        /// <summary>
        /// Sort key (name plus a 7-digit counter) to object id; add and remove change it together
        /// with inventory, and it gives enumeration its order.
        /// </summary>
        private SortedList<string, int> sortInfo;
        /// <summary>
        /// Object id to the owner name passed to requestAdd, for IDs asked of the game and not yet
        /// answered; an empty string means no owner.
        /// </summary>
        private Dictionary<int, string> idDataRequested;
        /// <summary>
        /// Ids deleted in this session and not added back; the reader can still return their rows
        /// while the deletes wait for the writer, so such rows are not merged back.
        /// </summary>
        private List<int> removedIds;
        
        private int sortCounter;
        /// <summary>
        /// Row count from the last COUNT query, lowered by one per delete so the completeness check
        /// in getLoaded stays comparable.
        /// </summary>
        private int totalCountInDb;

        /// <summary>
        /// UnixTime.NOW when the last read was queued; zero until then, which makes the first
        /// reload load at once.
        /// </summary>
        private double lastLoad;

        private PluginCore C;
        private string errorLog;

        private ThreadedReader sqlReader;
        private ThreadedWriter sqlWriter;
        private SQLiteConnection connection;

        private System.Windows.Forms.Timer secureTimer;
        private System.Windows.Forms.Timer loadTimer;

        public GlobalInventory() {
            C = PluginCore.Instance;
            sortCounter = 0;
            inventory = new Dictionary<int,WorldObjectData>();
            sortInfo = new SortedList<string,int>();
            idDataRequested = new Dictionary<int, string>();
            removedIds = new List<int>();

            try {
                sqlWriter = new ThreadedWriter(C.databaseFile, C.errorLogFile);
                sqlReader = new ThreadedReader(C.databaseFile, C.errorLogFile);

                shuttingDown = false;
            } catch (Exception e) {
                C.WriteError(e);
            }
        }

        // ok, initialize all connections.
        private bool ensureConnection() {
            // The connection is opened lazily on first use and kept until shutdown; a failed open
            // disposes the half-made connection, logs the error and returns false so the next call
            // tries again.
            if (connection == null) {
                SQLiteConnection newConnection = new SQLiteConnection();
                try {
                    newConnection.ConnectionString = "Data Source=" + PluginCore.Instance.databaseFile;
                    newConnection.Open();
                    connection = newConnection;
                } catch (Exception e) {
                    newConnection.Dispose();
                    PluginCore.Instance.WriteError(e);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts the table rows and, when the count differs from what is held in memory, queues a
        /// reader request with the previous load time and starts the merge timer.
        /// </summary>
        private void load() {
            if (ensureConnection()) {
                using (SQLiteCommand cmd = connection.CreateCommand()) {
                    // Fill inventory with our global inventory 
                    
                    // I need to ask how many records are in the DB.
                    cmd.CommandText = "SELECT COUNT(*) FROM inventory";

                    using (SQLiteDataReader reader = cmd.ExecuteReader()) {
                        if (reader.Read()) {
                            totalCountInDb = reader.GetInt32(0);
                        }
                    }
                }


                // if there is a mismatch in quantities, run the threaded reader again.
                if (totalCountInDb != inventory.Count) {
                    // this SHOULD just merge in missed ones.
                    sqlReader.EnqueueRead(lastLoad);
                    // lastLoad only advances when a read is queued, so while the counts match the
                    // 30-unit throttle in reload never engages and each reload recounts.
                    lastLoad = UnixTime.NOW;
                    startLoadTimer();
                }

                // if our total count is zero, jump out
                if (totalCountInDb == 0) {
                    // getLoaded only reports completion when the count is above zero, so an empty
                    // table is reported here instead.
                    if (onLoadComplete != null) {
                        onLoadComplete(this);
                    }
                }
            }
        }

        /// <summary>
        /// Merges every finished reader row into memory through add, skipping ids deleted this
        /// session, then fires onChange once for the whole batch; a row whose id is already held
        /// replaces the held data.
        /// </summary>
        public void getLoaded() {
            if (!shuttingDown && sqlReader.hasResults()) {
                foreach (WorldObjectData wod in this.sqlReader.getResults()) {
                    if (!removedIds.Contains(wod.Id)) {
                        add(wod, false, false);
                    }
                }
                fireOnChange();
                // Example: COUNT returned 120 and after this merge 120 ids are held, so loading is
                // reported complete.
                if (totalCountInDb > 0 && totalCountInDb == inventory.Count) {
                    // I want to know when we have completed the load.
                    if (onLoadComplete != null) {
                        onLoadComplete(this);
                    }
                }

            }
        }

        /// <summary>
        /// Recounts and queues a read at most once per 30 units of UnixTime.NOW (lastLoad 1000
        /// allows the next load at 1030), then merges anything the reader already has.
        /// </summary>
        public void reload() {
            if (!shuttingDown) {
                // loads at most once every 30 seconds.
                if ((lastLoad == 0 || lastLoad + 30 <= UnixTime.NOW) ) {
                    load();
                    startLoadTimer();
                }
                getLoaded();
            }
        }

        /// <summary>
        /// The flag goes first so pending timer ticks and merges stop, the timers stop before the
        /// reader and writer they poll are disposed, and the shared connection is closed last.
        /// </summary>
        public void shutdown() {
            shuttingDown = true;
            this.onChange = null;
        
            exitSecureTimer();
            exitLoadTimer();

            if (sqlReader != null) {
                sqlReader.Dispose();
            }

            if (sqlWriter != null) {
                sqlWriter.Dispose();
            }

            if (connection != null) {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Handles an ID answer, acting only when guid was requested through requestAdd. An object
        /// not held is inserted with the requested owner; a held one is compared with the new data
        /// and only the changed fields are written. If the game no longer knows the object, the
        /// request is simply dropped.
        /// </summary>
        public void notifyID(int guid) { 
            if (shuttingDown || idDataRequested == null || inventory == null) {
                return;
            }
            
            WorldObject wo = C.worldFilter[guid];
            
            if (wo != null) {
                if (idDataRequested.ContainsKey(guid) && !inventory.ContainsKey(guid)) {
                    // it got lost, we'll insert instead..
                    WorldObjectData wod = this.createWOD(wo);
                    // Taking the id off removedIds lets later reader rows for it merge again.
                    removedIds.Remove(guid);
                    this.sqlWriter.EnqueueInsert(wod);
                    add(wod, false, true);
                } else if (idDataRequested.ContainsKey(guid)) {
                    // check the lastSeenOn
                    bool modified = false;
                    WorldObjectData gwod = inventory[guid];
                    WorldObjectData wod = createWOD(wo);
                    // Each changed field queues its own write; the conditional variants are also
                    // given the value currently held in memory.
                    if (!wod.LastSeenOn.Equals(gwod.LastSeenOn)) {
                        this.sqlWriter.EnqueueLastSeenChangeIf(wod, gwod.LastSeenOn);
                        modified = true;
                    }
                    // A blank owner from createWOD never clears a recorded owner; only a different
                    // non-empty owner is written.
                    if (!String.Empty.Equals(wod.Owner) && !gwod.Owner.Equals(wod.Owner)) {
                        this.sqlWriter.EnqueueOwnerChangeIf(wod, gwod.Owner);
                        modified = true;
                    }
                    if (gwod.Stack != wod.Stack) {
                        this.sqlWriter.EnqueueUpdate(wod);
                        modified = true;
                    }
                    
                    if (modified) {
                        add(wod, true, true);
                    }
                }
            }

            // This removal has to come after createWOD, which reads the requested owner from this
            // map.
            if (idDataRequested.ContainsKey(guid)) {
                idDataRequested.Remove(guid);
            }
        }

        /// <summary>
        /// A held object follows its holder: with no holder it is removed entirely, otherwise its
        /// last-seen name is updated and saved unless both the old and the new holder are the
        /// current character. An object not held is ID-requested when an auto-add setting allows it
        /// and the current character holds it. Exceptions are logged.
        /// </summary>
        public void notifyChange(int guid) {
            try {
                PluginCore C = PluginCore.Instance;
                WorldObject wo = C.worldFilter[guid];

                if (wo != null) {
                    // find out if this object is in our GI.
                    if (inventory.ContainsKey(guid)) {
                        if (wo != null) {
                            string myName = C.charFilter.Name;
                            string recorded = inventory[guid].LastSeenOn;
                            string heldBy = C.getNameOfCharacterHolding(wo, true);
                            // Passing a null owner makes remove skip its shared-ownership checks
                            // and delete the row.
                            if (String.Empty.Equals(heldBy)) {
                                // don't log a drop on the ground.
                                remove(guid, null);
                            } else {
                                // recorded was read before this assignment, so the comparison
                                // below still sees the old holder.
                                inventory[guid].LastSeenOn = heldBy;

                                if (String.Empty.Equals(heldBy)) {
                                    this.sqlWriter.EnqueueLastSeenChangeIf(inventory[guid], recorded);
                                    fireOnChange();
                                } else if (!myName.Equals(recorded) || !myName.Equals(heldBy)) {
                                    this.sqlWriter.EnqueueLastSeenChange(inventory[guid]);
                                    fireOnChange();
                                }
                            }
                        }
                    } else {
                        if (C.pluginSettings.chkISAutoAddAll || C.pluginSettings.chkISAutoAddWorn) {
                            // is this object held by someone?
                            string holder = C.getNameOfCharacterHolding(wo, true);
                            if (C.charFilter.Name.Equals(holder)) {
                                // Equipped objects (EquippedSlots above zero) are owned by the
                                // holder; unequipped ones get an empty owner, which the worn-only
                                // setting then rejects.
                                string owner = wo.Values(LongValueKey.EquippedSlots, 0) > 0 ? holder : string.Empty;
                                if (C.pluginSettings.chkISAutoAddAll || C.charFilter.Name.Equals(owner)) {
                                    requestAdd(wo.Id, owner);
                                } 
                            }
                        }
                    }
                }
            } catch (Exception e) {
                EvviBex.PluginCore.Instance.WriteError(e);
            }
        }


        #region data access

        /// <summary>
        /// Builds the record from the live object and, when the ID request carried a non-empty
        /// owner, sets that owner on it.
        /// </summary>
        private WorldObjectData createWOD(WorldObject wo) {
            // lets determine the owner of this object.
            WorldObjectData wod = new WorldObjectData(wo);
            if (idDataRequested.ContainsKey(wod.Id)) {
                string owner = idDataRequested[wod.Id];
                if (!String.Empty.Equals(owner)) {
                    wod.Owner = owner;
                }
            }
            return wod;
        }

        /// <summary>
        /// A held id has its data replaced while its sort key stays, so a renamed object keeps its
        /// old position. A new id goes into both maps unless updateOnly is set, in which case it is
        /// ignored. Example: name Sword with sortCounter at 12 gets key Sword0000012, and the
        /// counter keeps equal names from colliding.
        /// </summary>
        private void add(WorldObjectData wod, bool updateOnly, bool fireEvent) {
            if (!shuttingDown) {
                if (wod != null) {
                    if (inventory.ContainsKey(wod.Id)) {
                        inventory[wod.Id] = wod;
                    } else if (!updateOnly) {
                        inventory.Add(wod.Id, wod);
                        sortInfo.Add(string.Format("{0}{1:0000000}", wod.Name, sortCounter++), wod.Id);
                    }
                }
                if (fireEvent) {
                    fireOnChange();
                }
            }
        }

        /**
         * fireOnChange() - called when anything is inserted in to the database to appropriately notify
         * any reference to this object of data updates.
         */
        private void fireOnChange() {
            try {
                onChange(this);
            } catch (Exception e) {
                this.C.WriteError(e);
            }
        }

        /// <summary>
        /// A guid already pending is ignored, so repeated changes do not repeat the request; the
        /// secure timer keeps asking until the ID arrives.
        /// </summary>
        public void requestAdd(int guid, string owner) { 
            if (!idDataRequested.ContainsKey(guid)) {
                idDataRequested.Add(guid, owner);
                C.pluginHost.Actions.RequestId(guid);
                startSecureTimer();
            }
        }

        /// <summary>
        /// Merges waiting reader rows first, so an item still in the reader's results is held and
        /// can be deleted.
        /// </summary>
        public void remove(int guid, string owner) {
            if (!shuttingDown) {
                getLoaded();
                if (idDataRequested.ContainsKey(guid)) {
                    idDataRequested.Remove(guid);
                }
                if (inventory.ContainsKey(guid)) {
                    // stupid conditions required so we don't remove things unexpectedly.

                    WorldObjectData wod = inventory[guid];
                    // When items may sit in two inventories and removal from both is off, a
                    // non-null owner brings in the shared checks: an empty owner cannot remove an
                    // item someone still owns, and a removal by that owner only clears the
                    // ownership and keeps the row.
                    PluginSettings ps = PluginCore.Instance.pluginSettings;
                    // if the setting "Can be in both characters inventory" is set true..
                    if (ps.chkISCanBeInBoth && !ps.chkISRemoveFromBoth && owner != null) {
                        // if the owner is empty, and the object is still owned by someone..
                        if (string.Empty.Equals(owner) && !string.Empty.Equals(wod.Owner)) {
                            PluginCore.Instance.WriteToChat(string.Format("This item is also in the inventory of {0}, you must delete it there", wod.Owner));
                            return;
                        }
                        // if the owner is this person, simply remove ownership.
                        if (!string.Empty.Equals(owner) && owner.Equals(wod.Owner)) {
                            wod.Owner = string.Empty;
                            this.sqlWriter.EnqueueOwnerChange(wod);
                            fireOnChange();
                            return;
                        }
                    }

                    // ahh, now we can be pretty sure we can remove this object!
                    this.sqlWriter.EnqueueDelete(wod);
                    // The delete updates inventory, removedIds, sortInfo and the count together,
                    // keeping the maps in step and stopping the reader from bringing the row back.
                    inventory.Remove(guid);
                    removedIds.Add(guid);
                    sortInfo.RemoveAt(sortInfo.IndexOfValue(guid));
                    totalCountInDb--;

                    fireOnChange();
                }
            }
        }
        

        public WorldObjectData get(int guid) {
            return inventory.ContainsKey(guid) ? inventory[guid] : null;
        }

        public SortedList<string, WorldObjectData> byObjectClass(ObjectClass oc) {
            return byObjectClass(new List<ObjectClass>(new ObjectClass[] { oc }));
        }

        /// <summary>
        /// Walks sortInfo, so the result keeps the same keys and order as enumeration; an empty
        /// class list gives an empty result.
        /// </summary>
        public SortedList<string, WorldObjectData> byObjectClass(List<ObjectClass> oc) {
            SortedList<string, WorldObjectData> retval = new SortedList<string,WorldObjectData>();
            foreach (KeyValuePair<string, int> kvp in this.sortInfo) {
                WorldObjectData wod = this.inventory[kvp.Value];
                if (oc.Contains(wod.ObjCls)) {
                    retval.Add(kvp.Key, wod);
                }
            }
            return retval;
        }

        public bool contains(int guid) {
            return inventory.ContainsKey(guid);
        }

        public int Count {
            get { return inventory.Count; }
        }

        public int Pending {
            get { return idDataRequested.Count; }
        }

        /// <summary>
        /// Selects the first pending id in the dictionary's enumeration order; exceptions from the
        /// game call are logged.
        /// </summary>
        public void selectNextPending() {
            if (this.Pending > 0) {
                try {
                    int[] pending = new int[this.idDataRequested.Keys.Count];
                    this.idDataRequested.Keys.CopyTo(pending, 0);
                    C.pluginHost.Actions.SelectItem(pending[0]);
                } catch (Exception e) {
                    C.WriteError(e);
                }
            }
        }

        #endregion

        // in order to be sure we are always showing all items,
        // we track unknown objects and request id events.
        // once we receive all request id (ident) events,
        // we return to normal.  this is a decent workaround
        // for decal lost events since we see which items we know and
        // only worry about the ones we do not know.



        private void startLoadTimer() {
            // Created once and afterwards only restarted when stopped; it keeps merging reader
            // results every 2.5 seconds until shutdown disposes it.
            if (loadTimer == null) {
                loadTimer = new Timer();
                loadTimer.Interval = 2500;
                loadTimer.Tick += new EventHandler(loadTimerGIV_Tick);
                
            }
            if (!loadTimer.Enabled) {
                loadTimer.Start();
            }
        }

        public void loadTimerGIV_Tick(object sender, EventArgs e) {
            if (shuttingDown) return;

            getLoaded();
        }


        private void exitLoadTimer() {
            if (loadTimer != null) {
                loadTimer.Stop();
                loadTimer.Dispose();
                loadTimer = null;
            }
        }

        private void startSecureTimer() { 
            if (secureTimer == null) {
                secureTimer = new Timer();
                secureTimer.Interval = 30000;
                secureTimer.Tick += new System.EventHandler(secureTimerGIV_Tick);
            }
            if (!secureTimer.Enabled) {
                secureTimer.Start();
            }
        }

        /// <summary>
        /// Re-sends an ID request for every pending guid and stops itself once none remain;
        /// requestAdd starts it again later.
        /// </summary>
        public void secureTimerGIV_Tick(object sender, EventArgs e) {
            if (shuttingDown) return;

            foreach (int guid in idDataRequested.Keys) {
                C.pluginHost.Actions.RequestId(guid);
            }

            if (idDataRequested.Count <= 0) {
                exitSecureTimer();
            }
        }

        private void exitSecureTimer() {
            if (secureTimer != null) {
                secureTimer.Stop();
                secureTimer.Dispose();
                secureTimer = null;
            }
        }



        #region IEnumerable<WorldObjectData> Members

        IEnumerator<WorldObjectData> IEnumerable<WorldObjectData>.GetEnumerator() {
            return new InventoryEnumerator(sortInfo, inventory);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return new InventoryEnumerator(sortInfo, inventory);
        }

        /// <summary>
        /// Copies both maps when created, so adds and removes during a foreach do not disturb it;
        /// the data objects themselves are shared with the inventory.
        /// </summary>
        private class InventoryEnumerator : IEnumerator<WorldObjectData> {
            Dictionary<int, WorldObjectData> inventory;
            SortedList<string, int> sortInfo;
            IEnumerator<KeyValuePair<string, int>> innerEnumerator;

            public InventoryEnumerator(SortedList<string, int> si, Dictionary<int, WorldObjectData> inv) {
                this.sortInfo = new SortedList<string, int>(si);
                this.inventory = new Dictionary<int, WorldObjectData>(inv);
                this.innerEnumerator = this.sortInfo.GetEnumerator();
            }

            WorldObjectData IEnumerator<WorldObjectData>.Current {
                get { return this.inventory[this.innerEnumerator.Current.Value]; }
            }

            void IDisposable.Dispose() {
                try{
                    this.innerEnumerator.Dispose();
                }catch(Exception){
                }
            }

            object System.Collections.IEnumerator.Current {
                get { return this.inventory[this.innerEnumerator.Current.Value]; }
            }

            bool System.Collections.IEnumerator.MoveNext() {
                return this.innerEnumerator.MoveNext();
            }

            void System.Collections.IEnumerator.Reset() {
                this.innerEnumerator.Reset();
            }
        }

        #endregion

    }
}
