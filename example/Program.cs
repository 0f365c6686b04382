/*
 * Runs a script of commands against the EvviBex plug-in, read from the file named by the first
 * argument or else from standard input. Execute skips blank and # lines, loads the plug-in into a
 * new StandInHost on the first real command, and hands the words to Do. It then lets the host
 * answer queued ID requests. An exception from any command is printed as an error, and the script
 * goes on. Logoff drops the host, so a later command loads a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace EvviBex.Example {
	/// <summary>
	/// Does the host's part for EvviBex: loads PluginCore from EvviBex.dll through the Decal
	/// stand-in, then reads commands, one a line, and plays the player, the client and the server.
	/// Prints every call the plug-in makes on the client.
	/// </summary>
	public class CommandReader {
		private readonly TextWriter output;
		/// <summary>
		/// Null before the first command and after logoff. Each load builds a new host with an
		/// empty world and an empty spell table.
		/// </summary>
		private StandInHost host;

		public CommandReader(TextWriter output) {
			this.output = output;
		}

		public StandInHost Host { get { return host; } }

		public static int Main(string[] args) {
			CommandReader reader = new CommandReader(Console.Out);
			using (TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In) {
				reader.Run(input);
			}
			return 0;
		}

		/// <summary>Runs every line, then logs off so that the plug-in's threads end.</summary>
		public void Run(TextReader input) {
			string line;
			while ((line = input.ReadLine()) != null) Execute(line);
			if (host != null) Execute("logoff");
		}

		public void Execute(string line) {
			line = line.Trim();
			if (line.Length == 0 || line.StartsWith("#")) return;
			// A null separator splits on any whitespace, and the trimmed line is not empty, so
			// w[0] exists.
			string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			try {
				if (host == null) Load();
				Do(w[0].ToLowerInvariant(), w, line);
				// The body is empty on purpose. Answering raises IdentReceived, which can make the
				// plug-in request more IDs, so rounds repeat until one answers none, at most 50
				// times. While HoldIds is set, the first round answers none.
				for (int round = 0; round < 50 && host != null && host.AnswerIds() > 0; round++) { }
			} catch (Exception e) {
				output.WriteLine("error: " + e.Message);
			}
		}

		/// <summary>Loads the plug-in the way the host does, from EvviBex.dll beside this program.</summary>
		private void Load() {
			string dir = Path.GetDirectoryName(typeof(CommandReader).Assembly.Location);
			Type pluginType = Assembly.LoadFrom(Path.Combine(dir, "EvviBex.dll")).GetType("EvviBex.PluginCore", true);
			host = new StandInHost();
			host.Actions.Called += call => output.WriteLine(call);
			host.Load(pluginType);
		}

		/// <summary>
		/// Gives the text after the first N words, with its inner spacing kept: Rest("type box
		/// hello  world", 2) gives "hello  world". Too few words give an empty string.
		/// </summary>
		private static string Rest(string line, int words) {
			string[] parts = line.Split((char[])null, words + 1, StringSplitOptions.RemoveEmptyEntries);
			return parts.Length > words ? parts[words] : string.Empty;
		}

		/// <summary>
		/// Hex covers all 32 bits, so 0xFFFFFFFF gives -1. A bad number throws FormatException,
		/// which Execute prints.
		/// </summary>
		private static int Int(string s) {
			if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return int.Parse(s.Substring(2), NumberStyles.HexNumber);
			return int.Parse(s, CultureInfo.InvariantCulture);
		}

		private void Do(string command, string[] w, string line) {
			switch (command) {
			case "login": host.Login(Int(w[1]), w[2], w[3], w[4], Int(w[5])); break;
			case "logoff":
				host.Logoff();
				host.Unload();
				host = null;
				break;
			case "create":
				// For "create 0x500 0x50 Armor Leather Cap" the object is 1280, in container 80,
				// named "Leather Cap". The class name is matched in any case.
				host.Create(new WorldObject(Int(w[1]), (ObjectClass)Enum.Parse(typeof(ObjectClass), w[3], true), Rest(line, 4)) { Container = Int(w[2]) });
				break;
			case "set": SetValue(host.Object(Int(w[1])), w[2], Rest(line, 3)); break;
			case "spells": SetList(host.Object(Int(w[1])).Spells, w); break;
			case "active": SetList(host.Object(Int(w[1])).ActiveSpells, w); break;
			case "spell":
				// For "spell 12 3 100 2 0x10 Bolt | Shoots" the spell is 12, family 3, difficulty
				// 100, school 2, icon 16, named "Bolt" and described "Shoots". Only the first |
				// splits.
				Spell s = new Spell { Id = Int(w[1]), Family = Int(w[2]), Difficulty = Int(w[3]), IconId = Int(w[5]) };
				s.School.Id = Int(w[4]);
				string[] text = Rest(line, 6).Split(new[] { '|' }, 2);
				s.Name = text[0].Trim();
				s.Description = text.Length > 1 ? text[1].Trim() : string.Empty;
				host.SpellTable.Add(s);
				break;
			case "move": host.Move(Int(w[1]), Int(w[2])); break;
			case "change": host.Change(Int(w[1])); break;
			case "release": host.Release(Int(w[1])); break;
			case "population": host.Core.CharacterFilter.ServerPopulation = Int(w[1]); break;
			case "busy": host.Actions.BusyState = Int(w[1]); break;
			case "combat": host.Actions.CombatMode = (CombatState)Int(w[1]); break;
			case "select": host.Select(Int(w[1])); break;
			case "click": host.Click(w[1]); break;
			case "check": host.Check(w[1], w[2] == "on"); break;
			case "choose": host.Choose(w[1], Int(w[2])); break;
			case "type": host.Type(w[1], Rest(line, 2)); break;
			case "cell": host.SelectCell(w[1], Int(w[2]), Int(w[3])); break;
			case "tab": host.ChangeTab(w[1], Int(w[2])); break;
			case "say":
				// A line the plug-in does not eat is printed with sent:, while an eaten one prints
				// nothing.
				if (!host.Command(Rest(line, 1))) output.WriteLine("sent: " + Rest(line, 1));
				break;
			case "chat":
				output.WriteLine((host.Chat(Rest(line, 2), Int(w[1])) ? "eaten: " : "shown: ") + Rest(line, 2));
				break;
			case "server":
				// Every value goes through Int, and dotted names nest, so "server 7 a.0.b=3" gives
				// 3 from Struct("a").Struct(0).Value<int>("b"). A pair without = throws.
				Message m = new Message(Int(w[1]));
				foreach (string pair in w.Skip(2)) {
					string[] nv = pair.Split('=');
					m.Set(nv[0], Int(nv[1]));
				}
				host.Dispatch(m);
				break;
			case "show": Show(host.Control(w[1])); break;
			case "ids": host.HoldIds = w[1] == "hold"; break;
			case "wait": host.Wait(double.Parse(w[1], CultureInfo.InvariantCulture)); break;
			default: throw new ArgumentException("unknown command " + command);
			}
		}

		/// <summary>A value by key name, or by number as long:N, double:N or string:N.</summary>
		private static void SetValue(WorldObject wo, string key, string value) {
			string[] typed = key.Split(':');
			if (typed.Length == 2) {
				if (typed[0] == "long") wo.Longs[Int(typed[1])] = Int(value);
				else if (typed[0] == "double") wo.Doubles[Int(typed[1])] = double.Parse(value, CultureInfo.InvariantCulture);
				else wo.Strings[Int(typed[1])] = value;
			} else if (key == "icon") {
				wo.Icon = Int(value);
			} else if (Enum.IsDefined(typeof(LongValueKey), key)) {
				wo.Longs[(int)Enum.Parse(typeof(LongValueKey), key)] = Int(value);
			} else if (Enum.IsDefined(typeof(DoubleValueKey), key)) {
				wo.Doubles[(int)Enum.Parse(typeof(DoubleValueKey), key)] = double.Parse(value, CultureInfo.InvariantCulture);
			} else {
				wo.Strings[(int)Enum.Parse(typeof(StringValueKey), key)] = value;
			}
		}

		/// <summary>
		/// Replaces the list rather than adding to it, so "spells 5" alone empties it.
		/// </summary>
		private static void SetList(List<int> list, string[] w) {
			list.Clear();
			list.AddRange(w.Skip(2).Select(Int));
		}

		private void Show(ControlWrapper c) {
			if (c is ListWrapper) {
				ListWrapper l = (ListWrapper)c;
				for (int r = 0; r < l.RowCount; r++) {
					List<string> cells = new List<string>();
					for (int col = 0; col < l[r].Count; col++) {
						ListColumn cell = l[r][col];
						// Text in sub-value 0 wins over an icon in sub-value 1. White, the default
						// color, is not named.
						string v = cell[0] != null ? cell[0].ToString() : cell[1] != null ? "icon " + cell[1] : string.Empty;
						cells.Add(cell.Color == System.Drawing.Color.White ? v : string.Format("{0} ({1})", v, cell.Color.Name));
					}
					output.WriteLine("{0} row {1}: {2}", c.Name, r, string.Join(" | ", cells));
				}
				output.WriteLine("{0}: {1} rows", c.Name, l.RowCount);
			} else if (c is ChoiceWrapper) {
				ChoiceWrapper ch = (ChoiceWrapper)c;
				output.WriteLine("{0}: [{1}] selected {2}", c.Name, string.Join(", ", ch.Text), ch.Selected);
			} else if (c is CheckBoxWrapper) {
				output.WriteLine("{0}: {1}", c.Name, ((CheckBoxWrapper)c).Checked ? "on" : "off");
			} else if (c is StaticWrapper) {
				output.WriteLine("{0}: {1}", c.Name, ((StaticWrapper)c).Text);
			} else if (c is TextBoxWrapper) {
				output.WriteLine("{0}: {1}", c.Name, ((TextBoxWrapper)c).Text);
			} else if (c is NotebookWrapper) {
				output.WriteLine("{0}: tab {1}", c.Name, ((NotebookWrapper)c).ActiveTab);
			}
		}
	}
}
