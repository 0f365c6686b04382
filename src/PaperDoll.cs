/*
 * Tracks which equipment areas a set of items already covers, as bits in one equipMask, so a
 * caller can build an outfit where no two items share an area. Accepts checks an item against the
 * mask, Add then records it, and remove takes its bits back out. Both sides of bracelets and rings
 * act as two slots of one kind, filled left first. items holds what was added, keyed by object id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviBex {
    class PaperDoll {
        /// <summary>
        /// Sum of the area bits of every added item; a bracelet or ring contributes only the one
        /// side it took.
        /// </summary>
        int equipMask;
        Dictionary<int, WorldObjectData> items;

        /// <summary>
        /// The four paired-slot masks, cached as ints for the bit tests below.
        /// </summary>
        int bracelet_l = (int)eEquipMask.bracelet_left;
        int bracelet_r = (int)eEquipMask.bracelet_right;
        int ring_l = (int)eEquipMask.ring_left;
        int ring_r = (int)eEquipMask.ring_right;

        public PaperDoll() {
            this.equipMask = 0;
            this.items = new Dictionary<int, WorldObjectData>();
        }

        /// <summary>
        /// Rejects an item already added. Bracelets and rings are accepted while either side is
        /// free. Any other item is rejected when an area it covers is already fully set in the
        /// mask, and also when it covers no known area at all, since add starts true for an empty
        /// list. Example: with head in the mask, a helmet covering head sets add and is refused.
        /// </summary>
        public bool Accepts(WorldObjectData wod) {
            if (items.ContainsKey(wod.Id)) {
                return false;
            }
            List<int> coveredAreas = getItemMasks(wod);


            if (coveredAreas.Contains(bracelet_l)) {
                // Example: left taken and right free gives true, and Add then puts the second
                // bracelet on the right.
                return (equipMask & bracelet_l) == 0 || (equipMask & bracelet_r) == 0;
            }

            if (coveredAreas.Contains(ring_l)) {
                return (equipMask & ring_l) == 0 || (equipMask & ring_r) == 0;
            }

            bool add = coveredAreas.Count == 0;
            foreach (int x in coveredAreas) {
                if ((x & this.equipMask) == x) {
                    add = true;
                    break;
                }
            }
            return !add;
        }

        /// <summary>
        /// Fills the left side of a bracelet or ring when it is free and the right side otherwise;
        /// any other item adds its whole EquipSlots to the mask. Returns false without changing
        /// anything when Accepts refuses.
        /// </summary>
        public bool Add(WorldObjectData wod) {
            if (Accepts(wod)) {
                // An item counts as a bracelet when its EquipSlots include the left-bracelet bit;
                // rings are tested the same way.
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
                    this.equipMask += wod.EquipSlots;
                }
                this.items.Add(wod.Id, wod);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a new list, so callers may change it without touching the doll.
        /// </summary>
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

        /// <summary>
        /// Unknown ids are ignored.
        /// </summary>
        public void remove(int guid) {
            if (items.ContainsKey(guid)) {
                remove(items[guid]);
            }
        }

        /// <summary>
        /// Lists the single-area masks an item covers, each tested as a full bit match. A bracelet
        /// or ring returns both sides and stops; other items get one entry per listed area they
        /// include, and bits outside this list are not reported. EquipSlots of zero or below gives
        /// an empty list.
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
                if ((wod.EquipSlots & (int)eEquipMask.feet) == (int)eEquipMask.feet) {
                    retval.Add((int)eEquipMask.feet);
                }
                if ((wod.EquipSlots & (int)eEquipMask.hands) == (int)eEquipMask.hands) {
                    retval.Add((int)eEquipMask.hands);
                }
                if ((wod.EquipSlots & (int)eEquipMask.head) == (int)eEquipMask.head) {
                    retval.Add((int)eEquipMask.head);
                }
                if ((wod.EquipSlots & (int)eEquipMask.necklace) == (int)eEquipMask.necklace) {
                    retval.Add((int)eEquipMask.necklace);
                }
                if ((wod.EquipSlots & (int)eEquipMask.outerwear_abdomen) == (int)eEquipMask.outerwear_abdomen) {
                    retval.Add((int)eEquipMask.outerwear_abdomen);
                }
                if ((wod.EquipSlots & (int)eEquipMask.outerwear_chest) == (int)eEquipMask.outerwear_chest) {
                    retval.Add((int)eEquipMask.outerwear_chest);
                }
                if ((wod.EquipSlots & (int)eEquipMask.outerwear_lower_arms) == (int)eEquipMask.outerwear_lower_arms) {
                    retval.Add((int)eEquipMask.outerwear_lower_arms);
                }
                if ((wod.EquipSlots & (int)eEquipMask.outerwear_lower_legs) == (int)eEquipMask.outerwear_lower_legs) {
                    retval.Add((int)eEquipMask.outerwear_lower_legs);
                }
                if ((wod.EquipSlots & (int)eEquipMask.outerwear_upper_arms) == (int)eEquipMask.outerwear_upper_arms) {
                    retval.Add((int)eEquipMask.outerwear_upper_arms);
                }
                if ((wod.EquipSlots & (int)eEquipMask.outerwear_upper_legs) == (int)eEquipMask.outerwear_upper_legs) {
                    retval.Add((int)eEquipMask.outerwear_upper_legs);
                }
                if ((wod.EquipSlots & (int)eEquipMask.trinket) == (int)eEquipMask.trinket) {
                    retval.Add((int)eEquipMask.trinket);
                }
                if ((wod.EquipSlots & (int)eEquipMask.underwear_abdomen) == (int)eEquipMask.underwear_abdomen) {
                    retval.Add((int)eEquipMask.underwear_abdomen);
                }
                if ((wod.EquipSlots & (int)eEquipMask.underwear_chest) == (int)eEquipMask.underwear_chest) {
                    retval.Add((int)eEquipMask.underwear_chest);
                }
                if ((wod.EquipSlots & (int)eEquipMask.underwear_lower_arms) == (int)eEquipMask.underwear_lower_arms) {
                    retval.Add((int)eEquipMask.underwear_lower_arms);
                }
                if ((wod.EquipSlots & (int)eEquipMask.underwear_lower_legs) == (int)eEquipMask.underwear_lower_legs) {
                    retval.Add((int)eEquipMask.underwear_lower_legs);
                }
                if ((wod.EquipSlots & (int)eEquipMask.underwear_upper_arms) == (int)eEquipMask.underwear_upper_arms) {
                    retval.Add((int)eEquipMask.underwear_upper_arms);
                }
                if ((wod.EquipSlots & (int)eEquipMask.underwear_upper_legs) == (int)eEquipMask.underwear_upper_legs) {
                    retval.Add((int)eEquipMask.underwear_upper_legs);
                }
            }
            return retval;
        }
    }
}
