/*
 * Checks what a login sets up (settings folder, per-server database, character row, lists and load
 * message), what logoff writes, and the status texts for players online and pending IDs.
 */
using System.Data.SQLite;
using System.IO;
using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class LoadTests {
		[Fact]
		public void LoginCreatesTheSettingsFolderDatabaseAndCharacter() {
			using (Session s = new Session().Login()) {
				Assert.True(File.Exists(Path.Combine(s.Folder, "Srv.sqlite")));
				Assert.Equal(new[] { "Alice" }, s.Host.Control<ChoiceWrapper>("choCISelectChar").Text);
				// The lstTCP list holds 7 rows right after login.
				Assert.Equal(7, s.Host.Control<ListWrapper>("lstTCP").RowCount);
				Assert.Contains("[EvviBex] Inventory loaded: 0 items.", s.Chat());
				using (SQLiteConnection c = new SQLiteConnection("Data Source=" + Path.Combine(s.Folder, "Srv.sqlite"))) {
					c.Open();
					// The stats row for the character holds its data as XML carrying the name.
					Assert.Contains("<Name>Alice</Name>", (string)new SQLiteCommand("SELECT data FROM stats WHERE name = 'Alice'", c).ExecuteScalar());
				}
				s.Logoff();
				// Logoff writes the account file named after the account, acct.xml.
				Assert.True(File.Exists(Path.Combine(s.Folder, "acct.xml")));
			}
		}

		[Fact]
		public void StatusShowsPlayersOnlineAndPendingIds() {
			using (Session s = new Session().Login()) {
				s.Host.Core.CharacterFilter.ServerPopulation = 1234;
				s.Host.ChangeTab("nbkMain", 0);
				Assert.Equal("There are currently 1234 players online.", s.Host.Control<StaticWrapper>("txtPlayersOnline").Text);
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Host.Select(2001);
				s.Host.Click("btnGIAdd");
				// The pending count rises with the add's ID request and drops back to 0 once it is
				// answered.
				Assert.Equal("1 IDs pending", s.Host.Control<StaticWrapper>("txtInfo").Text);
				s.Answer();
				Assert.Equal("0 IDs pending", s.Host.Control<StaticWrapper>("txtInfo").Text);
			}
		}
	}
}
