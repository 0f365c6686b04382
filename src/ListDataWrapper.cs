/*
 * Keeps a key and a data object for each row of a Decal list, so a row index can be mapped back to
 * its data. rowKeys maps row index to key and rowData maps key to data; Clear replaces both along
 * with the list rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter.Wrappers;

namespace EvviBex {
    class ListDataWrapper<S, T> {
        public ListWrapper listWrapper;      // List wrapper set by the constructor
        
        private SortedList<int, S> rowKeys;
        private Dictionary<S, T> rowData;

        public ListDataWrapper (ListWrapper l) {
            this.listWrapper = l;
            this.rowKeys = new SortedList<int, S>();
            this.rowData = new Dictionary<S, T>();
        }

        /// <summary>
        /// Returns the old scroll position so the caller can refill the list and restore it with
        /// JumpToPosition, which clamps to 0..RowCount.
        /// </summary>
        public int Clear() {
            int retval = this.listWrapper.ScrollPosition;
            this.listWrapper.Clear();
            this.rowKeys = new SortedList<int, S>();
            this.rowData = new Dictionary<S, T>();
            return retval;
        }

        public void JumpToPosition(int pos) {
            this.listWrapper.JumpToPosition(Math.Max(0, Math.Min(pos, this.listWrapper.RowCount)));
        }

        /// <summary>
        /// A key already present only has its data replaced and returns false with its existing
        /// index; a new key appends a row at index RowCount and returns true.
        /// </summary>
        public bool AddRow(S dataKey, T dataObject, out int index) {
            if (dataKey == null) throw new Exception("Invalid dataKey null");
            if (dataObject == null) throw new Exception("Invalid dataObject null");

            if (this.rowData.ContainsKey(dataKey)) {
                this.rowData[dataKey] = dataObject;
                index = this.rowKeys.IndexOfValue(dataKey);
                return false;
            }

            index = this.listWrapper.RowCount;
            this.listWrapper.Add();
            this.rowKeys.Add(index, dataKey);
            this.rowData.Add(dataKey, dataObject);

            return true;
        }

        public Dictionary<S, T> getAllRowData() {
            return this.rowData;
        }

        public T getRowData(int index) {
            return this.rowKeys.ContainsKey(index) ? this.rowData[this.rowKeys[index]] : default(T);
        }

        public S getRowKey(int index) {
            return this.rowKeys.ContainsKey(index) ? this.rowKeys[index] : default(S);
        }
    }
}
