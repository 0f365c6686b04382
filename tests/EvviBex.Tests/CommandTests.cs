/*
 * Runs the print button and the /lak, output and recall chat commands through the host and checks
 * what each sends or prints. Host.Command returns true when the plugin eats the typed text; sent
 * lines show up as InvokeChatParser calls.
 */
using System.Linq;
using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class CommandTests {
		[Fact]
		public void PrintingWaitsForTheIdAndFollowsOutputAs() {
			using (Session s = new Session().Login()) {
				WorldObject wo = s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				wo.Longs[(int)LongValueKey.ArmorLevel] = 250;
				s.Host.Select(2001);
				s.Host.Click("btnPrintSelection");
				// The print click only asks for an ID; the line is printed after the answer
				// arrives.
				Assert.Equal("RequestId: 2001", s.Host.Actions.Calls.Last());
				s.Answer();
				Assert.Equal("[EvviBex] Plate Hauberk : AL250 (Last seen on Alice)", s.LastChat());
				string[] prefixes = { "/say ", "/f ", "/a ", "/rt ", "/ct " };
				// Options 1 to 5 send the same line through the chat parser with their prefix;
				// option 2, for example, sends "/f Plate Hauberk : AL250 (Last seen on Alice)".
				for (int option = 1; option <= prefixes.Length; option++) {
					s.Host.Choose("choOutputAs", option);
					Assert.True(s.Host.Command("/lak printitem"));
					Assert.Equal("InvokeChatParser: " + prefixes[option - 1] + "Plate Hauberk : AL250 (Last seen on Alice)", s.Host.Actions.Calls.Last());
				}
				// Option 6 has no prefix, so the line goes back to local chat with the [EvviBex]
				// tag.
				s.Host.Choose("choOutputAs", 6);
				s.Host.Command("/lak printitem");
				Assert.Equal("[EvviBex] Plate Hauberk : AL250 (Last seen on Alice)", s.LastChat());
			}
		}

		[Fact]
		public void LakCommandsAreEatenAndAnswered() {
			using (Session s = new Session().Login()) {
				s.Item(2001, ObjectClass.Armor, "Plate Hauberk");
				s.Host.Select(2001);
				Assert.True(s.Host.Command("/lak objectclass"));
				Assert.Equal("[EvviBex] Plate Hauberk has ObjectClass Armor", s.LastChat());
				s.Host.Click("btnGIAdd");
				// The selection is cleared so that the pending command below must find 2001 by its
				// outstanding ID, not by the current selection.
				s.Host.Select(0);
				// The prefix is matched without regard to case.
				Assert.True(s.Host.Command("/LAK pending"));
				Assert.Equal("SelectItem: 2001", s.Host.Actions.Calls.Last());
				// An unknown subcommand is still eaten, but a prefix run together with its word is
				// not taken.
				Assert.True(s.Host.Command("/lak nonsense"));
				Assert.False(s.Host.Command("/lakobjectclass"));
				Assert.False(s.Host.Command("hello"));
			}
		}

		[Fact]
		public void RecallShortcutsSendTheirLongForms() {
			using (Session s = new Session().Login()) {
				string[][] pairs = {
					new[] { "/ah", "@allegiance hometown" }, new[] { "/hr", "@house recall" }, new[] { "/ls", "@lifestone" },
					new[] { "/mr", "@house mansion_recall" }, new[] { "/mp", "@marketplace" } };
				foreach (string[] p in pairs) {
					Assert.True(s.Host.Command(p[0]));
					Assert.Equal("InvokeChatParser: " + p[1], s.Host.Actions.Calls.Last());
				}
				// Only the bare shortcut is taken; trailing text makes it pass through.
				Assert.False(s.Host.Command("/ah now"));
			}
		}
	}
}
