using System;
using System.Reflection;
using System.Windows.Forms;
using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class InventoryTests {
		[Fact]
		public void ALostIdAnswerIsAskedForAgainByTheSecureTimer() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Host.Select(2001);
				s.Host.Click("btnGIAdd");
				s.Host.Actions.RequestedIds.Clear();
				Timer timer = Session.Field<Timer>(Session.Field<GlobalInventory>(s.Plugin, "inventory"), "secureTimer");
				Assert.True(timer.Enabled);
				typeof(Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timer, new object[] { EventArgs.Empty });
				Assert.Equal(new[] { 2001 }, s.Host.Actions.RequestedIds);
				s.Answer();
				s.Host.ChangeTab("nbkMain", 2);
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstGI"));
			}
		}
	}
}
