/*
 * Drives the mana stone feature through a logged-in Session: a worn cap with 1000 maximum mana and
 * stones in the player's pack are created, and then the button, the auto timer and the low-mana
 * chat line are exercised. Results are read from the recorded ApplyItem and MoveItem calls and
 * from the chat lines. A stone is used only after Answer has answered the pending ID requests, so
 * a check made before it expects no use.
 */
using System;
using System.Linq;
using System.Reflection;
using Decal.Adapter.Wrappers;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace EvviBex.Tests {
	public class ManaStoneTests {
		private static void Cap(Session s, int current) {
			WorldObject wo = s.Item(2001, ObjectClass.Armor, "Leather Cap");
			wo.Longs[(int)LongValueKey.EquippedSlots] = 1;
			wo.Longs[(int)LongValueKey.MaximumMana] = 1000;
			wo.Longs[(int)LongValueKey.CurrentMana] = current;
		}

		private static void Stone(Session s, int id, int mana) {
			s.Item(id, ObjectClass.Misc, "Major Mana Stone").Longs[(int)LongValueKey.CurrentMana] = mana;
		}

		private static string LastUse(Session s) {
			return s.Host.Actions.Calls.LastOrDefault(c => c.StartsWith("ApplyItem") || c.StartsWith("MoveItem"));
		}

		[Fact]
		public void TheButtonIdentifiesTheItemsAndAppliesTheBestStone() {
			using (Session s = new Session().Login()) {
				Cap(s, 900);
				Stone(s, 3001, 5000);
				Stone(s, 3002, 300);
				Stone(s, 3003, 50);
				s.Host.Click("btnUseManaStone");
				Assert.Null(LastUse(s));
				s.Answer();
				// The need is 1000 - 900 = 100. The 50 stone falls short, and of the two that
				// cover the need the 300 stone is taken over the 5000 one and applied on the
				// player, id 1000.
				Assert.Equal("ApplyItem: 3002 on 1000", LastUse(s));
			}
		}

		[Fact]
		public void AStoneFarShortOfTheNeedIsOnlyMovedOnAManualRequestAndNoStoneAlerts() {
			using (Session s = new Session().Login()) {
				Cap(s, 100);
				Stone(s, 3001, 500);
				s.Host.Click("btnUseManaStone");
				s.Answer();
				// A 500 stone against a need of 1000 - 100 = 900 is not applied. It is moved to
				// the player at slot 0, and the chat line quotes both figures.
				Assert.Equal("MoveItem: 3001 to 1000 slot 0 stack False", LastUse(s));
				Assert.StartsWith("[EvviBex] Your items need 900 mana, but I could only find a stone with 500 mana.", s.LastChat());
				s.Host.Release(3001);
				s.Host.Wait(0.1);
				s.Host.Click("btnUseManaStone");
				s.Answer();
				Assert.Equal("[EvviBex] Could not find a charged Mana Stone.", s.LastChat());
				// The alert's player is a private field, so it is reached by reflection and polled
				// through IsPlaying until playback stops.
				object player = Session.Field<object>(Session.Field<ManaStoneUser>(s.Plugin, "manaStoneUser"), "player");
				Func<bool> playing = () => (bool)player.GetType().GetProperty("IsPlaying").GetValue(player);
				s.WaitFor(() => !playing());
				Assert.False(playing());
			}
		}

		[Fact]
		public void TheLowManaLineAndTheTimerUseAStoneOrAlert() {
			using (Session s = new Session().Login()) {
				Cap(s, 40);
				Stone(s, 3001, 5000);
				Timer timer = Session.Field<Timer>(Session.Field<ManaStoneUser>(s.Plugin, "manaStoneUser"), "autoTimer");
				Assert.True(timer.Enabled);
				// Timer.OnTick is protected, so a tick is run at once by reflection instead of
				// waiting on the interval.
				MethodInfo tick = typeof(Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic);
				tick.Invoke(timer, new object[] { EventArgs.Empty });
				s.Answer();
				// The first tick only sends ID requests; the stone is applied on the tick after
				// they are answered.
				Assert.Null(LastUse(s));
				tick.Invoke(timer, new object[] { EventArgs.Empty });
				Assert.Equal("ApplyItem: 3001 on 1000", LastUse(s));

				s.Host.Actions.Calls.Clear();
				s.Host.Actions.BusyState = 1;
				Assert.False(s.Host.Chat("Your Leather Cap is low on Mana.", 7));
				s.Answer();
				Assert.Equal("ApplyItem: 3001 on 1000", LastUse(s));
				Assert.Equal("[EvviBex] You seem to be busy, please make sure a mana stone has been used.", s.LastChat());

				s.Host.Check("chkUseManaStone", false);
				Assert.False(timer.Enabled);
				s.Host.Actions.Calls.Clear();
				s.Host.Chat("Your Leather Cap is low on Mana.", 7);
				s.Answer();
				Assert.Null(LastUse(s));
				Assert.NotNull(Session.Field<object>(Session.Field<ManaStoneUser>(s.Plugin, "manaStoneUser"), "player"));
			}
		}
	}
}
