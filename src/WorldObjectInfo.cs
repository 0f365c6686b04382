/*
 * Static lookups that turn numeric item and creature properties into short labels, plus a test
 * against a fixed set of item names. Each lookup is a fixed table in code and keeps no state,
 * apart from the name list, which is built lazily on first use. Unknown values fall back to a
 * label carrying the raw number, except heritage and imbues, which give an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviBex {
    class WorldObjectInfo {
        /// <summary>
        /// Built on the first isDeathItem call and reused afterwards.
        /// </summary>
        private static List<string> deathItemNames;

        /// <summary>
        /// Matches the whole name exactly, case included, against the fixed list; a null name
        /// returns false.
        /// </summary>
        public static bool isDeathItem(string Name) {
            if (deathItemNames == null) {
                deathItemNames = new List<string>();
                deathItemNames.Add("Titan Mana Charge");
                deathItemNames.Add("Massive Mana Charge");
                deathItemNames.Add("Dho Creature Master Robe");
                deathItemNames.Add("Dho Item Master Robe");
                deathItemNames.Add("Dho Life Master Robe");
                deathItemNames.Add("Dho War Master Robe");
                deathItemNames.Add("Faran Creature Master Robe");
                deathItemNames.Add("Faran Item Master Robe");
                deathItemNames.Add("Faran Life Master Robe");
                deathItemNames.Add("Faran War Master Robe");
                deathItemNames.Add("Suikan Creature Master Robe");
                deathItemNames.Add("Suikan Item Master Robe");
                deathItemNames.Add("Suikan Life Master Robe");
                deathItemNames.Add("Suikan War Master Robe");
                deathItemNames.Add("A Horn of Vigilance");
            }
            return deathItemNames.Contains(Name);
        }



        /// <summary>
        /// Uses elementalDamageType when it is one of the seven single-bit values and falls back to
        /// damageType otherwise. Examples: (0, 4) gives Bludg; (16, 1) gives Fire because the first
        /// argument wins; (3, 0) matches neither, since combined bits are not split, and gives
        /// DamageType3#0.
        /// </summary>
        public static string getElementalType(int elementalDamageType, int damageType) {
            switch (elementalDamageType) {
                case 1: return "Slash";
                case 2: return "Pierc";
                case 4: return "Bludg";
                case 8: return "Cold";
                case 16: return "Fire";
                case 32: return "Acid";
                case 64: return "Light";
                default:
                    // The inner switch repeats the same table, so either argument can supply the
                    // label.
                    switch (damageType) {
                        case 1: return "Slash";
                        case 2: return "Pierc";
                        case 4: return "Bludg";
                        case 8: return "Cold";
                        case 16: return "Fire";
                        case 32: return "Acid";
                        case 64: return "Light";
                        default:
                            return string.Format("DamageType{0}#{1}", elementalDamageType, damageType);
                    }
            }
        }

        /// <summary>
        /// Values outside 1 to 4 give an empty string rather than a fallback label.
        /// </summary>
        public static string getHeritageName(int heritage) {
            switch (heritage) {
                case 1: return "Aluv";
                case 2: return "Gharu";
                case 3: return "Sho";
                case 4: return "Viamontian";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Adds one label for each known bit set in imbue, in the order tested, and joins them with
        /// commas. Example: 0x5 sets the first and third bits and gives CS,AR; unknown bits are
        /// ignored, and 0 gives an empty string.
        /// </summary>
        public static string getImbueName(int imbue) {
            List<string> retval = new List<string>();

            if ((imbue & 0x00000001) == 0x00000001) {
                retval.Add("CS");
            }
            if ((imbue & 0x00000002) == 0x00000002) {
                retval.Add("CB");
            }
            if ((imbue & 0x00000004) == 0x00000004) {
                retval.Add("AR");
            }
            if ((imbue & 0x00000008) == 0x00000008) {
                retval.Add("SlashR");
            }
            if ((imbue & 0x00000010) == 0x00000010) {
                retval.Add("PiercR");
            }
            if ((imbue & 0x00000020) == 0x00000020) {
                retval.Add("BludgR");
            }
            if ((imbue & 0x00000040) == 0x00000040) {
                retval.Add("AcidR");
            }
            if ((imbue & 0x00000080) == 0x00000080) {
                retval.Add("FrostR");
            }
            if ((imbue & 0x00000100) == 0x00000100) {
                retval.Add("LightR");
            }
            if ((imbue & 0x00000200) == 0x00000200) {
                retval.Add("FireR");
            }
            if ((imbue & 0x00000400) == 0x00000400) {
                retval.Add("MeleeImbue");
            }
            if ((imbue & 0x00002000) == 0x00002000) {
                retval.Add("HealthImbue");
            }
            if ((imbue & 0x20000000) == 0x20000000) {
                retval.Add("MagicAbsorbing");
            }
            return string.Join(",", retval.ToArray()).Trim(',');
        }

        /// <summary>
        /// Known ids run from 5 to 32; anything else, such as 4, gives SetId4.
        /// </summary>
        public static string getSetName(int setId) {
            switch (setId) {
                case 32: return "Protective Clothing";
                case 31: return "Gladiatorial Clothing";
                case 30: return "Dedication";
                case 29: return "Lightning Proof";
                case 28: return "Cold Proof";
                case 27: return "Acid Proof";
                case 26: return "Flame Proof";
                case 25: return "Interlocking";
                case 24: return "Reinforced";
                case 23: return "Hardenend";
                case 22: return "Swift";
                case 21: return "Wise";
                case 20: return "Dexterous";
                case 19: return "Hearty";
                case 18: return "Crafter's";
                case 17: return "Tinker's";
                case 16: return "Defender's";
                case 15: return "Archer's";
                case 14: return "Adept's";
                case 13: return "Soldier's";
                case 12: return "Leggings of Perfect Light";
                case 11: return "Coat of the Perfect Light";
                case 10: return "Arm, Mind, Heart";
                case 9: return "Empyrean Rings";
                case 8: return "Shou-jen";
                case 7: return "Relic Alduressa";
                case 6: return "Ancient Relic";
                case 5: return "Noble Relic";
                default: return string.Format("SetId{0}", setId);
            }
        }

        /// <summary>
        /// Ids without a case, such as 8 or 14, give SkillId8 and SkillId14.
        /// </summary>
        public static string getSkillName(int skillId) {
            switch (skillId) {
                case 1: return "Axe";
                case 2: return "Bow";
                case 3: return "XBow";
                case 4: return "Dagger";
                case 5: return "Mace";
                case 6: return "MeleeD";
                case 7: return "MissileD";
                case 9: return "Spear";
                case 10: return "Staff";
                case 11: return "Sword";
                case 12: return "TW";
                case 13: return "UA";
                case 15: return "MagicD";
                case 16: return "ManaCon";
                case 31: return "Creature";
                case 32: return "Item";
                case 33: return "Life";
                case 34: return "War";
                case 41: return "2H";
                default: return string.Format("SkillId{0}", skillId);
            }
        }

        /// <summary>
        /// Only ten species ids have names; any other id gives Species followed by the number, for
        /// example Species2.
        /// </summary>
        public static string getSpeciesName(int species) {
            switch (species) {
                case 1: return "Olthoi";
                case 8: return "Tusker";
                case 14: return "Undead";
                case 19: return "Virindi";
                case 22: return "Shadow";
                case 31: return "Human";
                case 62: return "Elemental";
                case 77: return "Ghost";
                case 83: return "ViamontKnight";
                case 89: return "Mukkir";
                default: return string.Format("Species{0}", species);
            }
        }
    }
}
