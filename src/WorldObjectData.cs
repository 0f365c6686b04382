/*
 * Copies a game world object's identification values into a flat record, then formats that record
 * as short or full text and as XML. The constructor that takes a WorldObject reads the spell table
 * from PluginCore.Instance, so that instance must exist first. When the object has id data, the
 * constructor reads the armor, weapon, requirement and spell values. It then backs out the share
 * of active spells through three helpers that work the same way: each keeps the highest-difficulty
 * active spell per listed family and parses the number after "by" in that spell's description. The
 * display members only read the stored fields, and a nonzero LastId unlocks the detailed part of
 * getFullInfo.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace EvviBex
{
    /// <summary>
    /// Equality compares Id alone. The public fields and read-write members are what XmlSerializer
    /// writes in toXML.
    /// </summary>
    public class WorldObjectData : IEquatable<WorldObjectData>
    {
        /// <summary>
        /// Key number cast to LongValueKey to read SetId; getFullInfo uses a positive SetId to name
        /// a set.
        /// </summary>
        private static int IntValueKeySetId = 265;
        /// <summary>
        /// Captures the whole-number part after "by"; the sum and factor helpers use only this
        /// pattern.
        /// </summary>
        private System.Text.RegularExpressions.Regex pointRegex = new System.Text.RegularExpressions.Regex("by ([0-9]+)");
        /// <summary>
        /// Needs exactly one digit after the point: "by 7.5" gives group 1 "7" and group 2 "5". The
        /// percentage helper tries it before pointRegex.
        /// </summary>
        private System.Text.RegularExpressions.Regex floatRegex = new System.Text.RegularExpressions.Regex("by ([0-9]+)\\.([0-9])");

        public ObjectClass ObjCls;
        public int Icon;
        public int Id;
        /// <summary>
        /// Stays 0 unless the object had id data when captured; getFullInfo shows details only when
        /// this is nonzero.
        /// </summary>
        public int LastId;
        public string Name;
        public int SetId;
        public int AL;
        public double AcidP;
        public double BludgP;
        public double FireP;
        public double FrostP;
        public double LightP;
        public double PiercP;
        public double SlashP;
        public int EquipSlots;
        public int EquipSkill;
        public int LoreReq;
        public int RankReq;
        public int SkillReq;
        public int SkillReqId;
        public int WieldReqType;
        public int WieldReqAttr;
        public int WieldReqVal;
        public int Heritage;
        public bool Attuned;
        public bool Bonded;
        public int Imbued; // lower 16 bits = Imbue type, uppper 16 bits = Tinker amount
        public int Slayer;
        public int Tinks;
        public int Work;
        /// <summary>
        /// Read for every class with id data; StrSalvageWork prints it with one decimal.
        /// </summary>
        public double SalvageWork;
        public int DamageType;
        public int ElementalDmgBonus;
        public int ElementalDmgType;
        public double AttackBonus;
        public double DamageBonus;
        /// <summary>
        /// A multiplier; getFullInfo prints it as a percentage above 1 when it exceeds 1.
        /// </summary>
        public double ElementalDmg;
        public double MagicDBonus;
        /// <summary>
        /// Stored as an absolute value and shown as 100 times the value.
        /// </summary>
        public double ManaCBonus;
        public double MaxDamage;
        public double MeleeDBonus;
        public double MissileDBonus;
        /// <summary>
        /// A fraction of MaxDamage; getMinDamage subtracts Variance * MaxDamage.
        /// </summary>
        public double Variance;
        /// <summary>
        /// Count of the stack; Value holds the total for the whole stack, and SingleValue divides
        /// by this count.
        /// </summary>
        public int Stack;
        public double Value;
        public string Inscription;
        public string ActivatedBy;
        /// <summary>
        /// Parallel to SpellNames: the constructor appends an id and its name at the same index.
        /// </summary>
        public List<int> SpellIds;
        public List<string> SpellNames;
        public double ValueInOC;
        /// <summary>
        /// Filled from the name of the character holding the object; getFullInfo prints it even
        /// without id data.
        /// </summary>
        public string LastSeenOn;
        public string Owner;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to read records back. The lists
        /// are created here so getFullInfo can read SpellNames.Count on a deserialized or empty
        /// record.
        /// </summary>
        public WorldObjectData()
        {
            Id = 0;
            LastId = 0;
            LastSeenOn = string.Empty;
            Owner = string.Empty;

            SpellIds = new List<int>();
            SpellNames = new List<string>();
        }

        public WorldObjectData(WorldObject wo)
        {
            // The spell table supplies spell names and the Family, Difficulty and Description
            // values the removal helpers parse.
            SpellTable st = PluginCore.Instance.spellTable;

            Id = wo.Id;
            Icon = wo.Icon;
            ObjCls = wo.ObjectClass;
            Name = wo.Name;

            LastId = 0;
            LastSeenOn = PluginCore.Instance.getNameOfCharacterHolding(wo, true);
            Owner = string.Empty;

            // Misc objects whose names start with "Foolproof " are treated as Salvage. The display
            // methods then show salvage workmanship instead of item details.
            if (ObjCls == ObjectClass.Misc && isFailProofSalvage(wo))
            {
                ObjCls = ObjectClass.Salvage;
            }

            SpellIds = new List<int>();
            SpellNames = new List<string>();

            // Without id data, only the id, icon, class, name and holder are set. LastId stays 0,
            // so getFullInfo skips the detail section.
            if (wo.HasIdData)
            {
                LastId = wo.LastIdTime;
                SetId = wo.Values((LongValueKey)IntValueKeySetId, 0);

                // Only armor and clothing get armor level and protections. On other classes these
                // stay 0, and that also skips their spell removal below.
                if (ObjCls == ObjectClass.Armor ||
                    ObjCls == ObjectClass.Clothing)
                {

                    AL = wo.Values(LongValueKey.ArmorLevel, 0);					// 28
                    // Raw numeric keys are cast to DoubleValueKey; each reads as 0.0 when the
                    // object lacks the value.
                    AcidP = wo.Values((DoubleValueKey)167772163, 0.0);
                    BludgP = wo.Values((DoubleValueKey)167772162, 0.0);
                    FireP = wo.Values((DoubleValueKey)167772165, 0.0);
                    FrostP = wo.Values((DoubleValueKey)167772166, 0.0);
                    LightP = wo.Values((DoubleValueKey)167772164, 0.0);
                    PiercP = wo.Values((DoubleValueKey)167772161, 0.0);
                    SlashP = wo.Values((DoubleValueKey)167772160, 0.0);
                }

                EquipSlots = wo.Values(LongValueKey.EquipableSlots, 0);
                EquipSkill = wo.Values(LongValueKey.EquipSkill, 0);
                LoreReq = wo.Values(LongValueKey.LoreRequirement, 0);			// 109
                RankReq = wo.Values(LongValueKey.RankRequirement, 0);				// 110
                SkillReq = wo.Values(LongValueKey.SkillLevelReq, 0);				// 115
                SkillReqId = wo.Values(LongValueKey.ActivationReqSkillId, 0);	// 176
                WieldReqType = wo.Values(LongValueKey.WieldReqType, 0);		// 158
                WieldReqAttr = wo.Values(LongValueKey.WieldReqAttribute, 0);			// 159
                WieldReqVal = wo.Values(LongValueKey.WieldReqValue, 0);			// 160
                Heritage = wo.Values(LongValueKey.Heritage, 0);			// 188
                Inscription = wo.Values(StringValueKey.Inscription, string.Empty);
                ActivatedBy = wo.Values(StringValueKey.OnlyActivatedBy, string.Empty);
                // Attuned and Bonded are true only when the stored value is exactly 1.
                Attuned = wo.Values(LongValueKey.Attuned, 0) == 1;
                Bonded = wo.Values(LongValueKey.Bonded, 0) == 1;
                Imbued = wo.Values(LongValueKey.Imbued, 0);					// 179
                Tinks = wo.Values(LongValueKey.NumberTimesTinkered, 0);				// 171
                Work = wo.Values(LongValueKey.Workmanship, 0);						// 105

                SalvageWork = wo.Values((DoubleValueKey)167772169, 0.0);

                // Weapon values are read only for these three classes; on others they stay 0.
                if (ObjCls == ObjectClass.MissileWeapon ||
                    ObjCls == ObjectClass.MeleeWeapon ||
                    ObjCls == ObjectClass.WandStaffOrb)
                {
                    Slayer = wo.Values(LongValueKey.SlayerSpecies, 0);						// 166
                    DamageType = wo.Values(LongValueKey.DamageType, 0);
                    ElementalDmgBonus = wo.Values(LongValueKey.ElementalDmgBonus, 0);	// 204
                    ElementalDmgType = wo.Values(LongValueKey.WandElemDmgType, 0);			// 45
                    AttackBonus = wo.Values((DoubleValueKey)167772172, 0.0);
                    DamageBonus = wo.Values((DoubleValueKey)167772174, 0.0);
                    ElementalDmg = wo.Values((DoubleValueKey)152, 0.0);		// 152
                    MagicDBonus = wo.Values(DoubleValueKey.MagicDBonus, 0.0);	// 150
                    // Math.Abs keeps ManaCBonus nonnegative. The factor removal below then divides
                    // it, and the display multiplies it by 100.
                    ManaCBonus = Math.Abs(wo.Values(DoubleValueKey.ManaCBonus, 0.0)); // 144
                    // An integer value stored in a double field, so the double overload of
                    // removeCummulatedSpellSum handles it.
                    MaxDamage = wo.Values(LongValueKey.MaxDamage, 0);
                    MeleeDBonus = wo.Values(DoubleValueKey.MeleeDefenseBonus, 0.0);	// 29
                    MissileDBonus = wo.Values(DoubleValueKey.MissileDBonus, 0.0); // 149
                    Variance = wo.Values((DoubleValueKey)167772171, 0.0);
                }

                // Defaults to 1, so an object without a stack count counts as a single item in
                // SingleValue.
                Stack = wo.Values(LongValueKey.StackCount, 1);
                Value = wo.Values(LongValueKey.Value, 0);							// 19
                // Records every spell on the object, active or not, in order. The names come from
                // the spell table.
                for (int i = 0; i < wo.SpellCount; i++)
                {
                    int nSpellId = wo.Spell(i);
                    SpellIds.Add(nSpellId);
                    SpellNames.Add(st.GetById(nSpellId).Name);
                }

                // tankCR
                if (wo.ActiveSpellCount > 0)
                {
                    // Values read from the object include the effect of its active spells, so
                    // these calls take that effect out. ElementalDmg is adjusted only on casters
                    // and only by spells whose description contains "caster".
                    if (ObjCls == ObjectClass.WandStaffOrb && ElementalDmg > 0)
                        removeCummulatedSpellPercentage(st, wo, new int[] { 154, 323, 473 }, ref ElementalDmg, "caster");

                    // Uses the same families as the caster case but keeps only spells whose
                    // description contains "weapon", and subtracts whole points.
                    if (MaxDamage > 0)
                        removeCummulatedSpellSum(st, wo, new int[] { 154, 323, 473 }, ref MaxDamage, "weapon");

                    // Melee defense is a multiplier, so it is adjusted only above 1. Example: 1.20
                    // with an active "by 15" spell becomes 1.05.
                    if (MeleeDBonus > 1)
                        removeCummulatedSpellPercentage(st, wo, new int[] { 156, 329, 475 }, ref MeleeDBonus, null);

                    if (AttackBonus > 0)
                        removeCummulatedSpellPercentage(st, wo, new int[] { 152, 389, 461, 521 }, ref AttackBonus, null);

                    // Mana conversion and the seven protections are divided by a combined factor,
                    // not subtracted.
                    if (ManaCBonus > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 195, 425, 451 }, ref ManaCBonus);

                    // AL is an int, so the int overload converts it to double and back.
                    if (AL > 0)
                        removeCummulatedSpellSum(st, wo, new int[] { 160, 190, 391, 458 }, ref AL, null);

                    // Example: SlashP 1.56 with active spells "by 20" and "by 10" in two listed
                    // families gives a factor of 1.3 and a result of 1.2.
                    if (AcidP > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 162, 188, 381, 449 }, ref AcidP);
                    if (BludgP > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 164, 176, 383, 464 }, ref BludgP);
                    if (FrostP > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 166, 184, 387, 467 }, ref FrostP);
                    if (LightP > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 168, 182, 397, 477 }, ref LightP);
                    if (FireP > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 170, 186, 385, 480 }, ref FireP);
                    if (PiercP > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 172, 180, 393, 495 }, ref PiercP);
                    if (SlashP > 0)
                        removeCummulatedSpellFactor(st, wo, new int[] { 174, 178, 395, 503 }, ref SlashP);
                }

                // fix the cases where tankCR is missing or not enough bigger than the deduct
                AcidP = Math.Min(2.0, AcidP);
                // The cap applies to every object with id data; protections that stayed 0 are
                // unchanged.
                BludgP = Math.Min(2.0, BludgP);
                FireP = Math.Min(2.0, FireP);
                FrostP = Math.Min(2.0, FrostP);
                LightP = Math.Min(2.0, LightP);
                PiercP = Math.Min(2.0, PiercP);
                SlashP = Math.Min(2.0, SlashP);
            }
        }

        /// <summary>
        /// Per-unit value: Value 1000 with Stack 4 gives 250. A Stack of 0 or 1 returns Value
        /// unchanged, so there is never a division by zero.
        /// </summary>
        public double SingleValue
        {
            get
            {
                if (Stack > 1)
                    return Value / Stack;
                return Value;
            }
        }
        /// <summary>
        /// Death items are priced at 90% of the single value, all others at 110%, then rounded with
        /// Math.Round's default to-even rule. For example, 250 becomes about 225 or about 275.
        /// </summary>
        public double DropValue
        {
            get
            {
                return Math.Round((isDeathItem() ? SingleValue * 0.9 : SingleValue * 1.1));
            }
        }

        /// <summary>
        /// Subtracts percentages from a multiplier. For each listed family it keeps the active
        /// spell with the highest Difficulty, filtered by descContains when that is not null. It
        /// then subtracts "by X.Y" as X/100 + Y/1000, or "by X" as X/100.
        /// </summary>
        private void removeCummulatedSpellPercentage(SpellTable st, WorldObject wo, int[] families, ref double prop, string descContains)
        {
            List<int> famList = new List<int>(families);
            // Keyed by family, so overlapping active spells of one family are subtracted only
            // once.
            Dictionary<int, Spell> resultingSpell = new Dictionary<int, Spell>();

            for (int i = 0; i < wo.ActiveSpellCount; i++)
            {
                int spellId = wo.ActiveSpell(i);

                // Zero entries in the active spell list are skipped before the table lookup.
                if (spellId != 0)
                {
                    Spell s = st.GetById(spellId);
                    if (famList.Contains(s.Family))
                    {
                        if (descContains == null || s.Description.Contains(descContains))
                        {
                            // A later spell replaces the kept one only with a strictly higher
                            // Difficulty; on a tie the first one seen stays.
                            if (resultingSpell.ContainsKey(s.Family) && s.Difficulty > resultingSpell[s.Family].Difficulty)
                                resultingSpell[s.Family] = s;
                            else if (!resultingSpell.ContainsKey(s.Family))
                                resultingSpell.Add(s.Family, s);
                        }
                    }
                }
            }

            foreach (KeyValuePair<int, Spell> kv in resultingSpell)
            {
                if (kv.Value != null)
                {
                    // The decimal form is tried first because pointRegex would also match "by 7.5"
                    // and lose the tenth. With "by 7.5", 0.07 and then 0.005 are subtracted.
                    System.Text.RegularExpressions.Match m = floatRegex.Match(kv.Value.Description);
                    if (m.Success)
                    {
                        double prozent = Convert.ToDouble(m.Groups[1].ToString());
                        prop -= prozent / 100;
                        prozent = Convert.ToDouble(m.Groups[2].ToString());
                        prop -= prozent / 1000;
                    }
                    else
                    {
                        m = pointRegex.Match(kv.Value.Description);
                        if (m.Success)
                        {
                            double prozent = Convert.ToDouble(m.Groups[1].ToString());
                            prop -= prozent / 100;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convert.ToInt32 rounds the double result to the nearest integer, ties to even. Example:
        /// AL 300 with an active "by 50" spell becomes 250.
        /// </summary>
        private void removeCummulatedSpellSum(SpellTable st, WorldObject wo, int[] families, ref int prop, string descContains)
        {
            double d_prop = Convert.ToDouble(prop);
            removeCummulatedSpellSum(st, wo, families, ref d_prop, descContains);
            prop = Convert.ToInt32(d_prop);
        }

        /// <summary>
        /// Subtracts absolute points, using the same per-family selection and description filter as
        /// the percentage helper. It reads only the digits right after "by", so "by 2.5" subtracts
        /// 2.
        /// </summary>
        private void removeCummulatedSpellSum(SpellTable st, WorldObject wo, int[] families, ref double prop, string descContains)
        {
            List<int> famList = new List<int>(families);
            Dictionary<int, Spell> resultingSpell = new Dictionary<int, Spell>();

            for (int i = 0; i < wo.ActiveSpellCount; i++)
            {
                int spellId = wo.ActiveSpell(i);

                if (spellId != 0)
                {
                    Spell s = st.GetById(spellId);
                    if (famList.Contains(s.Family))
                    {
                        if (descContains == null || s.Description.Contains(descContains))
                        {
                            if (resultingSpell.ContainsKey(s.Family) && s.Difficulty > resultingSpell[s.Family].Difficulty)
                                resultingSpell[s.Family] = s;
                            else if (!resultingSpell.ContainsKey(s.Family))
                                resultingSpell.Add(s.Family, s);
                        }
                    }
                }
            }

            foreach (KeyValuePair<int, Spell> kv in resultingSpell)
            {
                if (kv.Value != null)
                {
                    System.Text.RegularExpressions.Match m = pointRegex.Match(kv.Value.Description);
                    if (m.Success)
                    {
                        int point = Convert.ToInt32(m.Groups[1].ToString());
                        prop -= point;
                    }
                }
            }
        }

        /// <summary>
        /// Calls the full overload with no host, so nothing is written to chat.
        /// </summary>
        private void removeCummulatedSpellFactor(SpellTable st, WorldObject wo, int[] families, ref double prop)
        {
            removeCummulatedSpellFactor(st, wo, families, ref prop, null);
        }

        /// <summary>
        /// Sums the "by N" percentages of the strongest active spell in each listed family into one
        /// factor of 1 + sum/100. It divides prop by that factor once and rounds to three decimals.
        /// Unlike the other helpers, it has no description filter.
        /// </summary>
        private void removeCummulatedSpellFactor(SpellTable st, WorldObject wo, int[] families, ref double prop, PluginHost h)
        {
            List<int> famList = new List<int>(families);
            Dictionary<int, Spell> resultingSpell = new Dictionary<int, Spell>();

            for (int i = 0; i < wo.ActiveSpellCount; i++)
            {
                int spellId = wo.ActiveSpell(i);

                if (spellId != 0)
                {
                    Spell s = st.GetById(spellId);
                    if (famList.Contains(s.Family))
                    {
                        if (resultingSpell.ContainsKey(s.Family) && s.Difficulty > resultingSpell[s.Family].Difficulty)
                            resultingSpell[s.Family] = s;
                        else if (!resultingSpell.ContainsKey(s.Family))
                            resultingSpell.Add(s.Family, s);
                    }
                }
            }

            // Starts at 1, so when no family matches, prop is only rounded.
            double factor = 1;
            foreach (KeyValuePair<int, Spell> kv in resultingSpell)
            {
                if (kv.Value != null)
                {
                    System.Text.RegularExpressions.Match m = pointRegex.Match(kv.Value.Description);
                    if (m.Success)
                    {
                        double prozent = Convert.ToDouble(m.Groups[1].ToString());
                        factor += prozent / 100;
                        // When a host is given, each matched spell is echoed to chat in purple:
                        // name, percent, running factor and the undivided prop.
                        if (null != h)
                            h.Actions.AddChatText(string.Format("{0}, {1}, {2}, {3}", kv.Value.Name, prozent, factor, prop), (int)eChatColors.Purple, 1);
                    }
                }
            }
            // The bonuses are summed before this single division, so two 10% spells divide by 1.2,
            // not by 1.1 twice.
            prop = Math.Round(prop / factor, 3);
        }

        /// <summary>
        /// MaxDamage 20 with Variance 0.25 gives 20 - 5 = 15, rounded to a whole number. It returns
        /// 0 when there is no positive MaxDamage.
        /// </summary>
        public double getMinDamage()
        {
            if (MaxDamage > 0)
                return Math.Round(MaxDamage - (Variance * MaxDamage));
            else
                return 0;
        }

        /// <summary>
        /// The name check comes first. The inscription then matches only the three spellings below,
        /// after trimming and lowercasing.
        /// </summary>
        public bool isDeathItem()
        {
            if (WorldObjectInfo.isDeathItem(Name))
                return true;

            // Inscription is only set when the item has id data; on other instances it is null and
            // read as empty.
            string strInscription = (Inscription ?? string.Empty).Trim().ToLower();
            return (strInscription.Equals("di") || strInscription.Equals("death item") || strInscription.Equals("deathitem"));
        }

        /// <summary>
        /// Example: 15.0-20.0 followed by a space and the imbue name from Imbued.
        /// </summary>
        public string StrMeleeDamage
        {
            get
            {
                return string.Format("{0:0.0}-{1:0.0} ", getMinDamage(), MaxDamage)
                    + WorldObjectInfo.getImbueName(Imbued);
            }
        }

        /// <summary>
        /// DamageBonus is a multiplier shown as a percentage: 1.25 prints "+25%". The elemental
        /// bonus and a positive MaxDamage are appended, then the imbue name.
        /// </summary>
        public string StrMissileDamage
        {
            get
            {
                string result = string.Format("+{0}%", Math.Round(100 * (DamageBonus - 1.0)));

                if (ElementalDmgBonus > 0)
                    result += string.Format(" +{0}{1}", ElementalDmgBonus,
                        WorldObjectInfo.getElementalType(ElementalDmgType, DamageType));

                if (MaxDamage > 0)
                    result += string.Format(" +{0}Dmg", this.MaxDamage);

                return result + " " + WorldObjectInfo.getImbueName(Imbued);
            }
        }

        /// <summary>
        /// One decimal after "w": 7.25 prints as w7.3 under the current culture's formatting.
        /// </summary>
        public string StrSalvageWork
        {
            get
            {
                return string.Format("w{0:0.0}", SalvageWork);
            }
        }

        /// <summary>
        /// Salvage, melee and missile objects get their short value text after the name; all other
        /// classes return just the name.
        /// </summary>
        public string getShortInfo()
        {
            if (ObjCls == ObjectClass.Salvage)
                return Name + " " + StrSalvageWork;

            if (ObjCls == ObjectClass.MeleeWeapon)
                return Name + " " + StrMeleeDamage;

            if (ObjCls == ObjectClass.MissileWeapon)
                return Name + " " + StrMissileDamage;

            return Name;
        }

        private static char[] TrimColon = { ':' };
        private static char[] TrimCommaSpace = { ',', ' ' };

        /// <summary>
        /// Collects pieces and joins them with single spaces. The ":" after the name and stack
        /// keeps the details apart, and the final trim removes it when it ends up as the last
        /// piece.
        /// </summary>
        public string getFullInfo()
        {
            List<string> strs = new List<string>();
            strs.Add(Name);

            // If any formatting step throws, a notice is appended and the pieces built so far are
            // still returned.
            try
            {
                if (Stack > 1)
                    strs.Add(string.Format("({0})", Stack));
                strs.Add(":");

                if (ObjCls == ObjectClass.Salvage)
                {
                    strs.Add(StrSalvageWork);
                }
                else
                {
                    if (Work > 0)
                        strs.Add(string.Format("w{0}", Work));
                }

                // The detailed section needs id data and is never shown for salvage.
                if (LastId != 0 && ObjCls != ObjectClass.Salvage)
                {
                    if (AL > 0)
                        strs.Add(string.Format("AL{0}", AL));
                    // The protections are printed in the fixed order SlashP, PiercP, BludgP,
                    // FireP, FrostP, AcidP, LightP, which differs from the order they are read in.
                    if (AcidP > 0 || BludgP > 0 || FireP > 0 || FrostP > 0 || LightP > 0 || PiercP > 0 || SlashP > 0)
                        strs.Add(string.Format("[{0:0.0}/{1:0.0}/{2:0.0}/{3:0.0}/{4:0.0}/{5:0.0}/{6:0.0}]",
                            SlashP, PiercP, BludgP, FireP, FrostP, AcidP, LightP));

                    if (ObjCls == ObjectClass.MeleeWeapon)
                    {
                        strs.Add(StrMeleeDamage);
                    }
                    else if (ObjCls == ObjectClass.MissileWeapon)
                    {
                        strs.Add(StrMissileDamage);
                    }
                    else if (Imbued > 0)
                    {
                        strs.Add(WorldObjectInfo.getImbueName(Imbued));
                    }

                    // ElementalDmg 1.12 prints as the elemental type followed by "+12%".
                    if (ElementalDmg > 1)
                        strs.Add(string.Format("{1}+{0}%", Math.Round(100 * (ElementalDmg - 1), 1),
                            WorldObjectInfo.getElementalType(ElementalDmgType, DamageType)));
                    if (Slayer > 0)
                        strs.Add(string.Format("{0}Slayer", WorldObjectInfo.getSpeciesName(Slayer)));

                    if (AttackBonus > 1)
                        strs.Add(string.Format("A+{0}%", Math.Round(100 * (AttackBonus - 1), 1)));
                    if (MeleeDBonus > 1)
                        strs.Add(string.Format("MeleeD+{0}%", Math.Round(100 * (MeleeDBonus - 1), 1)));
                    if (MagicDBonus > 1)
                        strs.Add(string.Format("MagicD+{0}%", Math.Round(100 * (MagicDBonus - 1), 1)));
                    if (MissileDBonus > 1)
                        strs.Add(string.Format("MissileD+{0}%", Math.Round(100 * (MissileDBonus - 1), 1)));
                    if (ManaCBonus > 0)
                        strs.Add(string.Format("ManaC+{0}%", Math.Round(100 * ManaCBonus, 1)));

                    if (Tinks > 0)
                        strs.Add(string.Format("Tinks:{0}", Tinks));
                    // Value is hidden for bonded items and, when shown, is the per-unit
                    // SingleValue.
                    if (Value > 0 && !Bonded)
                        strs.Add(string.Format("Value:{0}", SingleValue));
                    if (Attuned)
                        strs.Add("attuned");
                    if (Bonded)
                        strs.Add("bonded");

                    // Branches on WieldReqType. Types below 3 need a positive WieldReqVal and get
                    // their label from Attribute(). For type 8, a value of 3 prints "specialized"
                    // and any other value prints "trained".
                    if (WieldReqVal > 0 && WieldReqType < 3)
                        strs.Add(string.Format("[{1} {0} to wield]", WieldReqVal, Attribute()));
                    else if (WieldReqType == 7)
                        strs.Add(string.Format("[Level {0} to wield ]", WieldReqVal));
                    else if (WieldReqType == 8)
                        strs.Add(string.Format("[{0} {1} to wield]", Attribute(), WieldReqVal == 3 ? "specialized" : "trained"));
                    else if (WieldReqType == 9)
                    {
                        string faction = string.Empty;
                        switch (WieldReqAttr)
                        {
                            // Three attribute values map to fixed short labels; any other prints
                            // "Society" and the number.
                            case 287: faction = "CH"; break;
                            case 288: faction = "EW"; break;
                            case 289: faction = "RB"; break;
                            default: faction = "Society " + WieldReqAttr; break;
                        }
                        strs.Add(string.Format("[{0} standing {1} to wield]", faction, WieldReqVal));
                    }
                    else if (WieldReqType == 11 && WieldReqAttr == 0 && WieldReqVal == 51)
                        strs.Add("UNWIELDABLE!");

                    // Heritage is listed only when a lore, rank or skill requirement is present;
                    // heritage alone prints nothing.
                    if (LoreReq > 0 || RankReq > 0 || (SkillReq > 0 && SkillReqId > 0))
                    {
                        List<string> lsnreq = new List<string>();

                        if (Heritage > 0)
                            lsnreq.Add(WorldObjectInfo.getHeritageName(Heritage));
                        if (LoreReq > 0)
                            lsnreq.Add(string.Format("Lore {0}", LoreReq));
                        if (RankReq > 0)
                            lsnreq.Add(string.Format("Rank {0}", RankReq));
                        if (SkillReq > 0)
                            lsnreq.Add(string.Format("{0} {1}", WorldObjectInfo.getSkillName(this.SkillReqId), SkillReq));

                        // The trim removes separators only at the ends of the joined list.
                        strs.Add(string.Format("[{0} to use]", string.Join(", ", lsnreq.ToArray()).Trim(TrimCommaSpace)));
                    }

                    if (SpellNames.Count > 0)
                        strs.Add(string.Format("[{0}]", string.Join(", ", SpellNames.ToArray()).Trim(TrimCommaSpace)));

                    if (SetId > 0)
                        strs.Add(string.Format("[Part of the {0} set]", WorldObjectInfo.getSetName(SetId)));

                    if (ActivatedBy != null && !string.Empty.Equals(ActivatedBy))
                        strs.Add(string.Format("[Only activated by {0}]", ActivatedBy));
                }

                // Holder and owner are appended even when the detailed section was skipped.
                if (LastSeenOn != null && !string.Empty.Equals(LastSeenOn))
                    strs.Add(string.Format("(Last seen on {0})", LastSeenOn));
                if (Owner != null && !string.Empty.Equals(Owner))
                    strs.Add(string.Format("(Owned by {0})", Owner));
            }
            catch (Exception)
            {
                strs.Add("[An exception occured, please contact the plugin author.]");
            }

            return string.Join(" ", strs.ToArray()).Trim(TrimColon);
        }

        /// <summary>
        /// Builds a new XmlSerializer on each call. Get-only members such as SingleValue and the
        /// private regex fields are left out of the XML.
        /// </summary>
        public string toXML()
        {
            using (StringWriter sw = new StringWriter())
            {
                XmlSerializer s = new XmlSerializer(typeof(WorldObjectData));
                s.Serialize(sw, this);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Types 1 and 8 give the skill name of WieldReqAttr, and type 2 prefixes it with "Base ".
        /// Other types return text built from the raw numbers.
        /// </summary>
        public string Attribute()
        {
            if (WieldReqType == 1 || WieldReqType == 8)
                return WorldObjectInfo.getSkillName(WieldReqAttr);
            else if (WieldReqType == 2)
                return "Base " + WorldObjectInfo.getSkillName(WieldReqAttr);
            return string.Format("WieldReqType{0}Attribute{1}", WieldReqType, WieldReqAttr);
        }

        /// <summary>
        /// Both conditions are required, and the prefix check is case-sensitive with the trailing
        /// space included.
        /// </summary>
        public static bool isFailProofSalvage(WorldObject wo)
        {
            return wo.ObjectClass == ObjectClass.Misc && wo.Name.StartsWith("Foolproof ");
        }

        /// <summary>
        /// True only for Armor whose name contains " Covenant " or starts with one of four listed
        /// prefixes, each ending in a space.
        /// </summary>
        public static bool seemsToBeCovenant(WorldObject wo)
        {
            return wo.ObjectClass == ObjectClass.Armor &&
                (wo.Name.Contains(" Covenant ") ||
                wo.Name.StartsWith("Olthoi Alduressa ") ||
                wo.Name.StartsWith("Olthoi Amuli ") ||
                wo.Name.StartsWith("Olthoi Celdon ") ||
                wo.Name.StartsWith("Olthoi Koujia "));
        }

        /// <summary>
        /// Only Id is compared, so two snapshots of one object taken at different times are equal.
        /// </summary>
        public bool Equals(WorldObjectData other)
        {
            return this.Id == other.Id;
        }
    }
}
