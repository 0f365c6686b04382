/*
 * Checks how the chat hook squelches NPC lines by chat colour and by the two squelch boxes, and
 * how ChatWatcher takes a speaker's name out of a line. Host.Chat returns true when the line is
 * eaten.
 */
using Xunit;

namespace EvviBex.Tests {
	public class ChatTests {
		[Fact]
		public void NpcLinesAreSquelchedButNeverAPlayersTellLink() {
			using (Session s = new Session().Login()) {
				// With default settings an NPC's public line is eaten on colours 12 and 2 but
				// passed on colour 1.
				Assert.True(s.Host.Chat("Town Crier says, hello", 12));
				Assert.True(s.Host.Chat("Town Crier says, hello", 2));
				Assert.False(s.Host.Chat("Town Crier says, hello", 1));
				// A tell link marks a player, so this line is not eaten on the colour that eats
				// the NPC line.
				Assert.False(s.Host.Chat("<Tell:IIDString:5:Bob>Bob<\\Tell> says, hi", 12));
				Assert.False(s.Host.Chat("Town Crier tells you, psst", 3));
				s.Host.Check("chkSquelchNpcTell", true);
				s.Host.Check("chkSquelchNpcPublic", false);
				// After the boxes flip and a relog, NPC tells on colour 3 are eaten while NPC
				// public lines on 12 and tells on 17 pass.
				s.Relog();
				Assert.True(s.Host.Chat("Town Crier tells you, psst", 3));
				Assert.False(s.Host.Chat("<Tell:IIDString:5:Bob>Bob<\\Tell> tells you, hi", 3));
				Assert.False(s.Host.Chat("Town Crier says, hello", 12));
				Assert.False(s.Host.Chat("Town Crier tells you, psst", 17));
			}
		}

		[Fact]
		public void TheWatcherTakesTheNameFromATellLinkAndFlagsOthersAsNpc() {
			ChatWatcher w = new ChatWatcher(new System.Text.RegularExpressions.Regex("^(?<who>[^,]+) says, "), null, 12, true);
			ChatWatcherResult npc = w.Match(12, "Town Crier says, hello");
			Assert.Equal("Town Crier", npc.who);
			Assert.True(npc.npc);
			ChatWatcherResult player = w.Match(12, "<Tell:IIDString:5:Bob>Bob<\\Tell> says, hi");
			Assert.Equal("Bob", player.who);
			Assert.False(player.npc);
			// Matching on channel 2 instead of the watcher's 12 gives an empty name.
			Assert.Equal(string.Empty, w.Match(2, "Town Crier says, hello").who);
		}
	}
}
