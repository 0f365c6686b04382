/*
 * Holds the plugin's user options as public fields and persists them as XML with XmlSerializer.
 * The constructor supplies defaults; because the serializer runs it before filling fields, options
 * missing from a file keep those defaults. Read and write failures are reported through
 * PluginCore.WriteError rather than thrown.
 */
using System;
using System.IO;

using Decal.Adapter;

using System.Xml.Serialization;

namespace EvviBex
{
	public class PluginSettings
	{
        public bool chkISAutoAddAll;
        public bool chkISAutoAddWorn;
        public bool chkISCanBeInBoth;
        public bool chkISRemoveFromBoth;
        public bool chkISNeverDrawUnfiltered;

        public bool chkLowManaAlert;
        public bool chkUseManaStone;
        public bool chkSquelchNpcPublic;
        public bool chkSquelchNpcTell;
        public bool chkTCAssumeCS;
        public bool chkTCAssumeLevel8;
        public bool chkTCIgnoreCantrips;
        public bool chkTCIgnoreCantripsForCmp;
        public bool chkTCShowBaseProts;
        
        public int choChatColor;
        public int choChatTarget;
        public int choOutputAs;

        public bool chkDIOldMethod;

        public string[] ProtectionImportance;

		/// <summary>
		/// Defaults are: low-mana alert, automatic mana stone use and public NPC squelch on; every
		/// other flag off; every choice at 0.
		/// </summary>
		public PluginSettings()
		{
            chkISAutoAddAll = chkISAutoAddWorn = chkISCanBeInBoth = 
            chkISRemoveFromBoth = chkISNeverDrawUnfiltered = false;

            chkLowManaAlert = chkUseManaStone = chkSquelchNpcPublic = true;
            chkSquelchNpcTell = chkTCAssumeCS = chkTCAssumeLevel8 = chkTCIgnoreCantrips =
            chkTCIgnoreCantripsForCmp = chkTCShowBaseProts = chkDIOldMethod = false;

            choChatColor = choChatTarget = choOutputAs = 0;

            // Default order of the seven protection names. An array read from a file replaces this
            // array as a whole.
            ProtectionImportance = new string[] { 
                "Bludg", "Pierc", "Slash", "Acid", "Fire", "Cold", "Light" 
            };
		}

		/// <summary>
		/// Returns the deserialized settings, or a fresh default instance when the file is missing
		/// or cannot be opened or parsed. Malformed XML makes Deserialize throw, which is caught
		/// here.
		/// </summary>
		public static PluginSettings load(string file)
		{
            try
            {
                if (File.Exists(file))
                {
                    using (FileStream fs = new FileStream(file, FileMode.Open))
                    {
                        System.Xml.Serialization.XmlSerializer ser =
                            new System.Xml.Serialization.XmlSerializer(
                                typeof(PluginSettings));

                        PluginSettings ps = (PluginSettings)ser.Deserialize(fs);

                        fs.Close();
                        return ps;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.Instance.WriteError(ex);
            }
            return new PluginSettings();
		}

		/// <summary>
		/// Creates or overwrites the file with the current field values. An error is reported and
		/// leaves the in-memory settings unchanged.
		/// </summary>
		public void save(string file)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter(file))
                {
                    XmlSerializer xs = new XmlSerializer(typeof(PluginSettings));
                    sw.AutoFlush = true;
                    xs.Serialize(sw, this);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
				PluginCore.Instance.WriteError(ex);
            }
		}
	}
}
