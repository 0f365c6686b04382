/*
 * Matches chat lines of one colour against one or two regular expressions and pulls out who spoke.
 * regex1 must define a named group who. When that captured text is itself a tell link, the name
 * inside the link is returned; otherwise the raw text is returned and flagged as an NPC.
 */
using System;
using System.Text.RegularExpressions;

using Decal.Adapter;

namespace EvviBex
{
    public class ChatWatcher
    {
        /// <summary>
        /// Recognises a tell link at the start of the text and captures the name after the numeric
        /// id. For example, "&lt;Tell:IIDString:123:Bob&gt;" yields "Bob".
        /// </summary>
        public static Regex linkRegex = new Regex(@"^<Tell:IIDString:[0-9]+:(?<who>[^>]+)>",
            RegexOptions.Compiled);

		public Regex regex1;
		public Regex regex2;

		public string sound;
		public int color;
        public bool limited;

        public ChatWatcher(Regex r1, string s, int c, bool l)
		{
			this.regex1 = r1;
            this.regex2 = null;
			this.sound = s;
			this.color = c;
            this.limited = l;
		}

		public ChatWatcher(Regex r1, Regex r2, string s, int c, bool l)
		{
			this.regex1 = r1;
			this.regex2 = r2;
			this.sound = s;
			this.color = c;
            this.limited = l; 
		}

		/// <summary>
		/// Returns a result whose who is empty unless the colour equals color, regex1 matches, and
		/// regex2 is either absent or also matches.
		/// </summary>
		public ChatWatcherResult Match(int clr, string txt)
		{
            ChatWatcherResult cwr = new ChatWatcherResult(string.Empty);
            if (clr == color &&
                regex1.IsMatch(txt) &&
                (regex2 == null || regex2.IsMatch(txt)))
            {
                string speaker = regex1.Match(txt).Result("${who}").Trim();
                if (linkRegex.IsMatch(speaker))
                {
                    cwr.who = linkRegex.Match(speaker).Result("${who}").Trim();
                }
                else
                {
                    cwr.who = speaker;
                    cwr.npc = true;
                }
            }
            return cwr;
		}
	}
}
