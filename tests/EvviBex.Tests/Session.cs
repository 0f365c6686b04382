using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Microsoft.Win32;

namespace EvviBex.Tests {
	/// <summary>
	/// PluginCore loaded through the stand-in host, with its settings folder pointed at a new
	/// temporary folder through the registry value the plug-in reads.
	/// </summary>
	public sealed class Session : IDisposable {
		public const int Me = 1000;
		private const string Key = @"SOFTWARE\Decal\plugins.example";
		public readonly string Folder;
		public StandInHost Host;

		public Session() {
			Folder = Path.Combine(Path.GetTempPath(), "evvibex-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key)) k.SetValue("EvviBex-SettingsFolder", Folder);
			Load();
		}

		public void Load() {
			Host = new StandInHost();
			Host.Load(typeof(PluginCore));
		}

		public PluginCore Plugin { get { return (PluginCore)Host.Plugin; } }

		public Session Login(int level = 60) {
			Host.Login(Me, "Alice", "acct", "Srv", level);
			return this;
		}

		public void Relog(int level = 60) {
			Logoff();
			Load();
			Login(level);
		}

		/// <summary>
		/// Logs off and unloads, then waits for the inventory's reader thread, which closes its
		/// database connection only after the plug-in has shut down. A connection still open when
		/// the test domain unloads is closed by its finalizer, which can crash the test host.
		/// </summary>
		public void Logoff() {
			if (Host == null) return;
			GlobalInventory inventory = Field<GlobalInventory>(Plugin, "inventory");
			ThreadedReader reader = inventory == null ? null : Field<ThreadedReader>(inventory, "sqlReader");
			Host.Logoff();
			Host.Unload();
			Host = null;
			if (reader != null) Field<Thread>(reader, "iReadThread").Join();
		}

		public WorldObject Item(int id, ObjectClass oc, string name, int container = Me) {
			WorldObject wo = new WorldObject(id, oc, name) { Container = container };
			Host.Create(wo);
			return wo;
		}

		/// <summary>Selects the object and clicks the button, then answers the ID requests.</summary>
		public void Add(int id, string button = "btnGIAdd") {
			Host.Select(id);
			Host.Click(button);
			Answer();
		}

		/// <summary>Runs the message loop until the condition holds, ten seconds at most.</summary>
		public void WaitFor(Func<bool> condition) {
			for (int i = 0; i < 100 && !condition(); i++) Host.Wait(0.1);
		}

		/// <summary>Answers ID requests until none are left.</summary>
		public void Answer() {
			for (int i = 0; i < 50 && Host.AnswerIds() > 0; i++) { }
		}

		public string[] Chat() {
			return Host.Actions.Calls.Where(c => c.StartsWith("AddChatText")).Select(c => c.Substring(c.IndexOf(": ") + 2)).ToArray();
		}

		public string LastChat() {
			return Chat().LastOrDefault();
		}

		public string[] Rows(string list, int column = 1) {
			ListWrapper l = Host.Control<ListWrapper>(list);
			return Enumerable.Range(0, l.RowCount).Select(r => (string)l[r][column][0]).ToArray();
		}

		/// <summary>A private field, for the parts that nothing outside a class reaches.</summary>
		public static T Field<T>(object o, string name) {
			return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
		}

		public void Dispose() {
			Logoff();
			Registry.LocalMachine.DeleteSubKeyTree(Key, false);
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}
	}
}
