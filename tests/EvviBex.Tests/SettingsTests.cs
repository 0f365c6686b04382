/*
 * Checks that settings survive a relog, that the chat colour and window choices reach the
 * plug-in's own lines, and that PluginSettings.load falls back to defaults on a missing or
 * unreadable file.
 */
using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class SettingsTests {
		[Fact]
		public void EveryCheckBoxIsSavedAndReadBackAtTheNextLogin() {
			using (Session s = new Session().Login()) {
				string[] boxes = { "chkISAutoAddAll", "chkISAutoAddWorn", "chkISCanBeInBoth", "chkISNeverDrawUnfiltered",
					"chkISRemoveFromBoth", "chkSquelchNpcTell", "chkTCAssumeCS", "chkTCAssumeLevel8", "chkTCIgnoreCantrips",
					"chkTCIgnoreCantripsForCmp", "chkTCShowBaseProts", "chkDIOldMethod" };
				foreach (string box in boxes) s.Host.Check(box, true);
				// This box defaults to true, so clearing it shows that a false value is read back
				// as well.
				s.Host.Check("chkLowManaAlert", false);
				s.Host.Choose("choOutputAs", 6);
				s.Relog();
				foreach (string box in boxes) Assert.True(s.Host.Control<CheckBoxWrapper>(box).Checked, box);
				Assert.False(s.Host.Control<CheckBoxWrapper>("chkLowManaAlert").Checked);
				Assert.Equal(6, s.Host.Control<ChoiceWrapper>("choOutputAs").Selected);
			}
		}

		[Fact]
		public void ChatColourAndWindowApplyToThePluginsOwnLines() {
			using (Session s = new Session().Login()) {
				int[] colours = { 7, 1, 2, 5, 6, 12 };
				for (int i = 0; i < colours.Length; i++) {
					s.Host.Choose("choChatColor", i);
					s.Host.Choose("choChatTarget", i % 5);
					s.Host.Select(Session.Me);
					s.Host.Command("/lak objectclass");
					// Choice index i gives colour colours[i], and window index i % 5 is written as
					// i % 5 + 1; for i = 5 that is colour 12 in window 1.
					Assert.Equal(string.Format("AddChatText({0}, {1}): [EvviBex] Alice has ObjectClass Player", colours[i], i % 5 + 1), s.Host.Actions.Calls[s.Host.Actions.Calls.Count - 1]);
				}
			}
		}

		[Fact]
		public void AMissingOrBrokenSettingsFileGivesTheDefaults() {
			using (Session s = new Session().Login()) {
				string file = System.IO.Path.Combine(s.Folder, "broken.xml");
				Assert.True(PluginSettings.load(file).chkSquelchNpcPublic);
				// The XML is cut off and holds a non-boolean value, yet load returns defaults and
				// reports the exception in chat.
				System.IO.File.WriteAllText(file, "<PluginSettings><chkLowManaAlert>maybe</chkLowManaAlert>");
				PluginSettings ps = PluginSettings.load(file);
				Assert.True(ps.chkLowManaAlert);
				Assert.Equal(new[] { "Bludg", "Pierc", "Slash", "Acid", "Fire", "Cold", "Light" }, ps.ProtectionImportance);
				Assert.StartsWith("[EvviBex] Exception: ", s.LastChat());
			}
		}
	}
}
