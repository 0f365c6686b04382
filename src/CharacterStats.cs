/*
 * Copies a character's identity, level, rank, and the base and buffed values of four skills out of
 * a Decal CharacterFilter into plain public fields, and renders that snapshot as XML. Values are
 * read once, in the constructor, so later changes to the character are not reflected.
 */
using Decal.Adapter.Wrappers;

namespace EvviBex
{
	public class CharacterStats
	{
        /// <summary>
        /// GUID, Server and Name start at 0 or empty so an instance built by the parameterless
        /// constructor still serializes with these elements present.
        /// </summary>
        public int GUID = 0;
        public string Server = string.Empty;
        public string Name = string.Empty;
        public string Race;
        public int Level;
        public int Rank;
        public int Arcane;
        /// <summary>
        /// Each skill is stored as a pair: the unsuffixed field holds the skill's Base value and
        /// the B-suffixed field holds its Buffed value.
        /// </summary>
        public int ArcaneB;
        public int Melee;
        public int MeleeB;
        public int Missile;
        public int MissileB;
        public int MagicD;
        public int MagicDB;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build this type.
        /// </summary>
        public CharacterStats() { }

        public CharacterStats(CharacterFilter c)
        {
            GUID = c.Id;
            Server = c.Server;
            Name = c.Name;
            Race = c.Race;
            Level = c.Level;
            Rank = c.Rank;

            Arcane = c.Skills[CharFilterSkillType.ArcaneLore].Base;
            ArcaneB = c.Skills[CharFilterSkillType.ArcaneLore].Buffed;
            Melee = c.Skills[CharFilterSkillType.MeleeDefense].Base;
            MeleeB = c.Skills[CharFilterSkillType.MeleeDefense].Buffed;
            Missile = c.Skills[CharFilterSkillType.MissileDefense].Base;
            MissileB = c.Skills[CharFilterSkillType.MissileDefense].Buffed;
            MagicD = c.Skills[CharFilterSkillType.MagicDefense].Base;
            MagicDB = c.Skills[CharFilterSkillType.MagicDefense].Buffed;
        }

        /// <summary>
        /// Builds a new XmlSerializer on each call and writes every public field into a
        /// StringWriter. Because StringWriter reports UTF-16, the XML declaration in the returned
        /// string says utf-16.
        /// </summary>
        public string toXML()
        {
            using (System.IO.StringWriter sw =
			 new System.IO.StringWriter())
            { 			
                System.Xml.Serialization.XmlSerializer ser
                    = new System.Xml.Serialization.XmlSerializer(
                        typeof(CharacterStats));

                ser.Serialize(sw, this);
			
                return sw.ToString();
            }
        }
	}
}
