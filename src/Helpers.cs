/*
 * Holds small shared helpers. WODListWrapper pairs a list control with two maps, one from row
 * index to object id and one from object id to data. A row therefore leads back to its data, and
 * each id is shown only once. ThreadSafeQueue is a lock-guarded queue whose Dequeue blocks until
 * an item arrives or the queue is shut down. UnixTime gives the current time in seconds since 1970
 * UTC.
 */
using System;
using Decal.Adapter.Wrappers;
using Decal.Adapter;
using System.Collections.Generic;
using System.Threading;

namespace EvviBex {
    public class WODListWrapper {
        public ListWrapper listWrapper;
        public SortedList<int, int> rowKeys;
        public Dictionary<int, WorldObjectData> rowData;

        public WODListWrapper(ListWrapper l) {
            this.listWrapper = l;
            this.rowKeys = new SortedList<int, int>();
            this.rowData = new Dictionary<int, WorldObjectData>();
        }

        /// <summary>
        /// Empties the control and both maps together so they stay in step. Returns the old scroll
        /// position for a later jump.
        /// </summary>
        public int clear() {
            int position = listWrapper.ScrollPosition;
            rowKeys.Clear();
            rowData.Clear();
            listWrapper.Clear();
            return position;
        }

        /// <summary>
        /// Clamps the position to 0..RowCount before jumping; for example, 50 on a 10-row list
        /// jumps to 10.
        /// </summary>
        public void jump(int pos) {
            listWrapper.JumpToPosition(Math.Max(0, Math.Min(pos, listWrapper.RowCount)));
        }

        /// <summary>
        /// A known id adds no row and returns -1, and its stored data is replaced only when the new
        /// LastId is larger. Otherwise a row is appended and its index, the old RowCount, is
        /// returned.
        /// </summary>
        public int addRow(WorldObjectData wod) {
            if (rowData.ContainsKey(wod.Id)) {
                if (wod.LastId > rowData[wod.Id].LastId) {
                    rowData[wod.Id] = wod;
                }
                return -1;
            }
            int row = listWrapper.RowCount;
            listWrapper.Add();
            rowKeys.Add(row, wod.Id);
            rowData.Add(wod.Id, wod);
            return row;
        }

        /// <summary>
        /// Unknown indexes give null here, and 0 from getRowGuid.
        /// </summary>
        public WorldObjectData getRowData(int index) {
            if (!rowKeys.ContainsKey(index))
                return null;
            return rowData[rowKeys[index]];
        }

        public int getRowGuid(int index) {
            if (!rowKeys.ContainsKey(index))
                return 0;
            return rowKeys[index];
        }
    }

    internal class ThreadSafeQueue<T> {
        private volatile bool shutdown;
        private Queue<T> availobjs = new Queue<T>();
        private readonly object lockobj = new object();

        public ThreadSafeQueue() { }

        public ThreadSafeQueue(T[] t) {
            foreach (T item in t) {
                availobjs.Enqueue(item);
            }
        }

        /// <summary>
        /// Monitor.Wait releases the lock while sleeping. The loop checks again after waking
        /// because a wake-up does not guarantee an item. Items queued before Shutdown are still
        /// returned; it throws only when the queue is both empty and shut down.
        /// </summary>
        public T Dequeue() {
            T retval;
            lock (lockobj) {
                while (availobjs.Count == 0) {
                    if (availobjs.Count == 0 && shutdown) {
                        throw new Exception("Queue shutdown");
                    }
                    Monitor.Wait(lockobj);
                    if (availobjs.Count == 0 && shutdown) {
                        throw new Exception("Queue shutdown");
                    }
                }
                retval = availobjs.Dequeue();
            }
            return retval;
        }

        /// <summary>
        /// Never blocks. Returns false when empty, and throws when empty and shut down.
        /// </summary>
        public bool TryDequeue(ref T t) {
            lock (lockobj) {
                if (availobjs.Count == 0) {
                    if (shutdown)
                        throw new Exception("Queue shutdown");
                    return false;
                }
                t = availobjs.Dequeue();
                return true;
            }
        }

        public void Enqueue(T t) {
            if (shutdown) {
                throw new Exception("Queue shutdown, can't enqueue");
            }
            lock (lockobj) {
                availobjs.Enqueue(t);
                // Wakes one waiting Dequeue for each item added.
                Monitor.Pulse(lockobj);
            }
        }

        public bool hasData() {
            lock (lockobj) {
                return this.availobjs.Count > 0;
            }
        }

        public void Clear() {
            lock (lockobj) {
                availobjs.Clear();
            }
        }

        public void Shutdown() {
            lock (lockobj) {
                shutdown = true;
                // Every waiting consumer is woken, so each one throws.
                Monitor.PulseAll(lockobj);
            }
        }
    }

    internal class UnixTime {
        public static double NOW {
            get {
                // Fractional seconds since 1970-01-01 UTC; for example, 90 seconds after midnight
                // that day gives 90.0.
                return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
            }
        }
    }
}
