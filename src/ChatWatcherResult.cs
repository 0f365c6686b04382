/*
 * Holds a name string and two flags. Each constructor sets all three fields: the one-argument form
 * leaves both flags false, and the two-argument form leaves bot false.
 */
namespace EvviBex {
    public class ChatWatcherResult {
        public string who;
        public bool npc;
        public bool bot;

        public ChatWatcherResult(string w) {
            this.who = w;
            this.npc = false;
            this.bot = false;
        }

        public ChatWatcherResult(string w, bool n) {
            this.who = w;
            this.npc = n;
            this.bot = false;
        }

        public ChatWatcherResult(string w, bool n, bool b) {
            this.who = w;
            this.npc = n;
            this.bot = b;
        }
    }
}
