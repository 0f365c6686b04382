using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviBex {
    /// <summary>
    /// Tracks which equipment slots are filled by a set of candidate items, keyed by item id, so
    /// conflicting pieces are refused.
    /// </summary>
    class PaperDoll {
        int equipMask;
        Dictionary<int, WorldObjectData> items;

        int bracelet_l = 131072;
        int bracelet_r = 65536;
        int ring_l = 524288;
        int ring_r = 262144;

        public PaperDoll() {
            this.equipMask = 0;
            this.items = new Dictionary<int, WorldObjectData>();
        }

        /// <summary>
        /// Returns false for an item already held, for a bracelet or ring when both sides are
        /// taken, and for any item whose slot bits are already all set in the mask.
        /// </summary>
        public bool Accepts(WorldObjectData wod) {
            if (items.ContainsKey(wod.Id)) {
                return false;
            }
            List<int> coveredAreas = getItemMasks(wod);


            // A bracelet can go on either wrist, so it fits while at least one of the two bracelet
            // bits is still clear.
            if (coveredAreas.Contains(bracelet_l)) {
                return (equipMask & bracelet_l) == 0 || (equipMask & bracelet_r) == 0;
            }

            if (coveredAreas.Contains(ring_l)) {
                return (equipMask & ring_l) == 0 || (equipMask & ring_r) == 0;
            }

            // An item with no slot bits starts out as a conflict, so it is refused here.
            bool add = coveredAreas.Count == 0;
            foreach (int x in coveredAreas) {
                // A slot counts as taken only when every bit of x is already set in the mask.
                if ((x & this.equipMask) == x) {
                    add = true;
                    break;
                }
            }
            return !add;
        }

        public bool Add(WorldObjectData wod) {
            if (Accepts(wod)) {
                // Bracelets and rings fill the left bit first, then the right one; each adds a
                // single bit, not the item's own EquipSlots.
                if ((wod.EquipSlots & bracelet_l) == bracelet_l) {
                    if ((this.equipMask & bracelet_l) == 0) {
                        this.equipMask += bracelet_l;
                    } else {
                        this.equipMask += bracelet_r;
                    }
                } else if ((wod.EquipSlots & ring_l) == ring_l) {
                    if ((this.equipMask & ring_l) == 0) {
                        this.equipMask += ring_l;
                    } else {
                        this.equipMask += ring_r;
                    }
                } else {
                    // Adding rather than OR-ing is sound only because Accepts has ruled out
                    // overlap with bits already set.
                    this.equipMask += wod.EquipSlots;
                }
                this.items.Add(wod.Id, wod);
                return true;
            }

            return false;
        }

        public List<WorldObjectData> getItems() {
            return new List<WorldObjectData>(this.items.Values);
        }


        public void remove(WorldObjectData wod) {
            if (items.ContainsKey(wod.Id)) {
                // Takes away the single bit Add gave a bracelet or ring (the right one first, as it
                // was filled last), and the item's own EquipSlots for everything else.
                if ((wod.EquipSlots & bracelet_l) == bracelet_l) {
                    equipMask -= (equipMask & bracelet_r) != 0 ? bracelet_r : bracelet_l;
                } else if ((wod.EquipSlots & ring_l) == ring_l) {
                    equipMask -= (equipMask & ring_r) != 0 ? ring_r : ring_l;
                } else {
                    equipMask -= wod.EquipSlots;
                }
                items.Remove(wod.Id);
            }
        }

        public void remove(int guid) {
            if (items.ContainsKey(guid)) {
                remove(items[guid]);
            }
        }

        /// <summary>
        /// Splits EquipSlots into single slot bits; bracelets and rings return both sides at once,
        /// since either side will do.
        /// </summary>
        private List<int> getItemMasks(WorldObjectData wod) {
            List<int> retval = new List<int>();
            if (wod.EquipSlots > 0) {
                if ((wod.EquipSlots & bracelet_l) == bracelet_l) {
                    retval.Add(bracelet_l);
                    retval.Add(bracelet_r);
                    return retval;
                } else if ((wod.EquipSlots & ring_l) == ring_l) {
                    retval.Add(ring_l);
                    retval.Add(ring_r);
                    return retval;
                }
                if ((wod.EquipSlots & 0x000100) == 0x000100) {
                    retval.Add(0x000100);
                }
                if ((wod.EquipSlots & 0x000020) == 0x000020) {
                    retval.Add(0x000020);
                }
                if ((wod.EquipSlots & 0x000001) == 0x000001) {
                    retval.Add(0x000001);
                }
                if ((wod.EquipSlots & 0x008000) == 0x008000) {
                    retval.Add(0x008000);
                }
                if ((wod.EquipSlots & 0x000400) == 0x000400) {
                    retval.Add(0x000400);
                }
                if ((wod.EquipSlots & 0x000200) == 0x000200) {
                    retval.Add(0x000200);
                }
                if ((wod.EquipSlots & 0x001000) == 0x001000) {
                    retval.Add(0x001000);
                }
                if ((wod.EquipSlots & 0x004000) == 0x004000) {
                    retval.Add(0x004000);
                }
                if ((wod.EquipSlots & 0x000800) == 0x000800) {
                    retval.Add(0x000800);
                }
                if ((wod.EquipSlots & 0x002000) == 0x002000) {
                    retval.Add(0x002000);
                }
                if ((wod.EquipSlots & 0x004000000) == 0x004000000) {
                    retval.Add(0x004000000);
                }
                if ((wod.EquipSlots & 0x000004) == 0x000004) {
                    retval.Add(0x000004);
                }
                if ((wod.EquipSlots & 0x000002) == 0x000002) {
                    retval.Add(0x000002);
                }
                if ((wod.EquipSlots & 0x000010) == 0x000010) {
                    retval.Add(0x000010);
                }
                if ((wod.EquipSlots & 0x000080) == 0x000080) {
                    retval.Add(0x000080);
                }
                if ((wod.EquipSlots & 0x000008) == 0x000008) {
                    retval.Add(0x000008);
                }
                if ((wod.EquipSlots & 0x000040) == 0x000040) {
                    retval.Add(0x000040);
                }
            }
            return retval;
        }
    }
}
