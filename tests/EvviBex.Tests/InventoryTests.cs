/*
 * Checks the global and character inventories end to end: adding, drawing, filtering, removing,
 * storing in the per-server SQLite file and reading back after a relog. Some tests reach private
 * fields by reflection to fire the ID retry timer or force a reload, and one holds the database
 * write lock to order a delete against a read.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using Timer = System.Windows.Forms.Timer;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class InventoryTests {
		/// <summary>
		/// Opens its own connection to the server's database in the session folder and returns one
		/// scalar; COUNT(*) comes back as a long, so callers compare with 2L and the like.
		/// </summary>
		private static object DbValue(Session s, string sql) {
			using (SQLiteConnection c = new SQLiteConnection("Data Source=" + Path.Combine(s.Folder, "Srv.sqlite"))) {
				c.Open();
				using (SQLiteCommand cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
			}
		}

		[Fact]
		public void GlobalAddTakesAPacksContentsStoresDrawsReadsBackAndRemoves() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Container, "Pack");
				s.Item(2002, ObjectClass.Armor, "Plate Hauberk", 2001);
				s.Item(2003, ObjectClass.Jewelry, "Gold Ring", 2001);
				// Adding the pack stores its two contents, not the pack, and the list shows them
				// sorted by name.
				s.Add(2001);
				s.Host.ChangeTab("nbkMain", 2);
				Assert.Equal(new[] { "Gold Ring", "Plate Hauberk" }, s.Rows("lstGI"));
				s.Relog();
				Assert.Equal(2L, DbValue(s, "SELECT COUNT(*) FROM inventory"));
				// The load after the relog runs in the background, so the test waits for its chat
				// line.
				s.WaitFor(() => s.Chat().Length > 0);
				Assert.Contains("[EvviBex] Inventory loaded: 2 items.", s.Chat());
				s.Host.ChangeTab("nbkMain", 2);
				// Selecting column 2 of a row removes that item.
				s.Host.SelectCell("lstGI", 0, 2);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGI"));
				// The removal is stored by logoff, leaving one row.
				s.Logoff();
				Assert.Equal(1L, DbValue(s, "SELECT COUNT(*) FROM inventory"));
			}
		}

		[Fact]
		public void ALostIdAnswerIsAskedForAgainByTheSecureTimer() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Host.Select(2001);
				s.Host.Click("btnGIAdd");
				s.Host.Actions.RequestedIds.Clear();
				// Reaches the private secure timer by reflection and runs its protected OnTick
				// directly, so the retry happens without waiting for the interval.
				Timer timer = Session.Field<Timer>(Session.Field<GlobalInventory>(s.Plugin, "inventory"), "secureTimer");
				Assert.True(timer.Enabled);
				typeof(Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timer, new object[] { EventArgs.Empty });
				// RequestedIds was cleared after the add, so this shows the tick asked again for
				// the unanswered 2001.
				Assert.Equal(new[] { 2001 }, s.Host.Actions.RequestedIds);
				s.Answer();
				s.Host.ChangeTab("nbkMain", 2);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGI"));
			}
		}

		[Fact]
		public void TheFilteredListFollowsTheClassBoxesAndTheSearch() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Item(2002, ObjectClass.Armor, "Leather Cap");
				s.Item(2003, ObjectClass.Plant, "Moss");
				foreach (int id in new[] { 2001, 2002, 2003 }) s.Add(id);
				s.Host.ChangeTab("nbkMain", 2);
				s.Host.ChangeTab("nbkGI", 1);
				// With no class box checked the filtered list is empty.
				Assert.Empty(s.Rows("lstGIF"));
				s.Host.Check("chkGIFArmor", true);
				Assert.Equal(new[] { "Leather Cap", "Plate Hauberk" }, s.Rows("lstGIF"));
				// The search ignores case: "HAUB" matches Plate Hauberk.
				s.Host.Type("inpGIFSearch", "HAUB");
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGIF"));
				// The Misc box takes in the Plant item Moss; an empty search shows all three.
				s.Host.Check("chkGIFMisc", true);
				s.Host.Type("inpGIFSearch", "");
				Assert.Equal(new[] { "Leather Cap", "Moss", "Plate Hauberk" }, s.Rows("lstGIF"));
			}
		}

		[Fact]
		public void ABadSearchIsLoggedReportedAndIgnored() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Add(2001);
				s.Host.ChangeTab("nbkMain", 2);
				s.Host.ChangeTab("nbkGI", 1);
				s.Host.Check("chkGIFArmor", true);
				// "[" is not a valid pattern: the error goes to chat and errorlog.txt and the list
				// keeps its last contents.
				s.Host.Type("inpGIFSearch", "[");
				Assert.StartsWith("[EvviBex] Exception: ", s.LastChat());
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGIF"));
				Assert.Contains("Error: ", File.ReadAllText(Path.Combine(s.Folder, "errorlog.txt")));
			}
		}

		[Fact]
		public void CharacterAddShowsForTheChosenCharacterAndRemoves() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Add(2001, "btnCIAdd");
				s.Host.ChangeTab("nbkMain", 2);
				// An item added to the character inventory is not in the global list.
				Assert.Empty(s.Rows("lstGI"));
				s.Host.ChangeTab("nbkEquipment", 1);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstCI"));
				s.Host.ChangeTab("nbkCI", 1);
				s.Host.Check("chkCIFArmor", true);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstCIF"));
				s.Host.SelectCell("lstCIF", 0, 2);
				s.Host.ChangeTab("nbkCI", 0);
				Assert.Empty(s.Rows("lstCI"));
			}
		}

		[Fact]
		public void RemovalUnderTheBothInventoriesSettings() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Add(2001, "btnCIAdd");
				// A relog loads the stored item and starts the 30 seconds between loads. From an empty
				// database every redraw loads, and a read started before the owner change below can be
				// merged after it and bring the old owner back.
				s.Relog();
				s.WaitFor(() => s.Chat().Length > 0);
				Assert.Contains("[EvviBex] Inventory loaded: 1 items.", s.Chat());
				// With CanBeInBoth the character item also shows in lstGI, but removing it there
				// is refused while Alice still holds it.
				s.Host.Check("chkISCanBeInBoth", true);
				s.Host.ChangeTab("nbkMain", 2);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGI"));
				s.Host.SelectCell("lstGI", 0, 2);
				Assert.Equal("[EvviBex] This item is also in the inventory of Alice, you must delete it there", s.LastChat());
				s.Host.ChangeTab("nbkEquipment", 1);
				// Removing it from the character list first lets the later removal from lstGI
				// succeed.
				s.Host.SelectCell("lstCI", 0, 2);
				Assert.Empty(s.Rows("lstCI"));
				s.Host.ChangeTab("nbkEquipment", 0);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGI"));
				s.Host.SelectCell("lstGI", 0, 2);
				Assert.Empty(s.Rows("lstGI"));

				s.Item(2002, ObjectClass.Armor, "Leather Cap");
				s.Add(2002, "btnCIAdd");
				// With RemoveFromBoth a single removal from lstGI takes the item out of both.
				s.Host.Check("chkISRemoveFromBoth", true);
				s.Host.SelectCell("lstGI", 0, 2);
				Assert.Empty(s.Rows("lstGI"));
			}
		}

		[Fact]
		public void ARemovedItemIsNotReadBackWhileItsDeleteWaitsForTheWriteLock() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Jewelry, "Gold Ring");
				s.Add(2001);
				s.WaitFor(() => 1L.Equals(DbValue(s, "SELECT COUNT(*) FROM inventory")));
				GlobalInventory inventory = Session.Field<GlobalInventory>(s.Plugin, "inventory");
				ThreadedReader reader = Session.Field<ThreadedReader>(inventory, "sqlReader");
				// Setting lastLoad 31 seconds back passes the 30 seconds between loads, so the tab
				// change starts a fresh read.
				typeof(GlobalInventory).GetField("lastLoad", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(inventory, UnixTime.NOW - 31);
				s.Host.ChangeTab("nbkMain", 2);
				using (SQLiteConnection writeLock = new SQLiteConnection("Data Source=" + Path.Combine(s.Folder, "Srv.sqlite"))) {
					writeLock.Open();
					// BEGIN IMMEDIATE takes the write lock, so the delete from SelectCell below
					// waits while the read still runs.
					using (SQLiteCommand cmd = new SQLiteCommand("BEGIN IMMEDIATE", writeLock)) cmd.ExecuteNonQuery();
					s.Host.SelectCell("lstGI", 0, 2);
					// Waits for the read's rows without running the message loop, where a load timer tick
					// could merge them before they are seen; then runs it until a tick has merged them.
					for (int i = 0; i < 1000 && !reader.hasResults(); i++) System.Threading.Thread.Sleep(10);
					s.WaitFor(() => !reader.hasResults());
				}
				// Disposing the connection freed the lock, so the delete commits; the ring must
				// not return through the read it overlapped.
				s.WaitFor(() => 0L.Equals(DbValue(s, "SELECT COUNT(*) FROM inventory")));
				Assert.Empty(s.Rows("lstGI"));
			}
		}

		[Fact]
		public void AutoAddAndTrackingFollowWornCarriedMovedAndReleasedItems() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Leather Boots").Longs[(int)LongValueKey.EquippedSlots] = 0x100;
				s.Item(2002, ObjectClass.Jewelry, "Gold Ring");
				s.Item(2003, ObjectClass.Player, "Bob", 0);
				s.Host.Check("chkISAutoAddWorn", true);
				// Checking auto-add worn requests an ID for the worn boots only.
				Assert.Equal(new[] { 2001 }, s.Host.Actions.RequestedIds);
				s.Answer();
				s.Host.Check("chkISAutoAddAll", true);
				s.Answer();
				s.Host.ChangeTab("nbkMain", 2);
				// The carried ring goes to the global list and the worn boots to the character
				// list.
				Assert.Equal(new[] { "Gold Ring" }, s.Rows("lstGI"));
				s.Host.ChangeTab("nbkEquipment", 1);
				Assert.Equal(new[] { "Leather Boots" }, s.Rows("lstCI"));

				s.Item(2004, ObjectClass.Armor, "Plate Hauberk", 0);
				// Moving an item into the player's inventory gets it identified and added.
				s.Host.Move(2004, Session.Me);
				s.Answer();
				s.Host.Move(2002, 2003);
				s.Host.ChangeTab("nbkEquipment", 0);
				s.Host.SelectCell("lstGI", 0, 1);
				// Moving the ring to Bob keeps its row but changes where it was last seen.
				Assert.Equal("[EvviBex] Gold Ring : (Last seen on Bob)", s.LastChat());
				Assert.Equal(2, s.Rows("lstGI").Length);

				s.Host.Object(2002).Container = 0;
				// After its container is set to 0, a message with event 0x22 for 2002 takes the
				// ring out, and releasing 2001 takes the boots out.
				Message m = new Message(0xF7B0);
				m.Set("event", 0x22);
				m.Set("item", 2002);
				s.Host.Dispatch(m);
				s.Host.Release(2001);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGI"));
				s.Host.ChangeTab("nbkEquipment", 1);
				Assert.Empty(s.Rows("lstCI"));
			}
		}
	}
}
