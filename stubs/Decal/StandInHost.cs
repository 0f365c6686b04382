// Stand-in for the Decal adapter's host side and for the game client and server around it: loads a
// plug-in as the adapter does (view, control references, control events, Startup), acts as the
// player on the view, plays the client's and server's events and answers ID requests later, as the
// server would. Nothing here is the real adapter; it only lets the plug-in run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace Decal.Adapter {
	public class StandInHost {
		private static readonly Dictionary<string, Type> controlKinds = new Dictionary<string, Type> {
			{ "DecalControls.PushButton", typeof(PushButtonWrapper) },
			{ "DecalControls.Checkbox", typeof(CheckBoxWrapper) },
			{ "DecalControls.Choice", typeof(ChoiceWrapper) },
			{ "DecalControls.Edit", typeof(TextBoxWrapper) },
			{ "DecalControls.StaticText", typeof(StaticWrapper) },
			{ "DecalControls.Notebook", typeof(NotebookWrapper) },
			{ "DecalControls.List", typeof(ListWrapper) },
		};

		private readonly Dictionary<string, ControlWrapper> controls = new Dictionary<string, ControlWrapper>();
		private readonly Dictionary<string, List<MethodInfo>> handlers = new Dictionary<string, List<MethodInfo>>();

		public StandInHost() {
			Core = new CoreManager();
			PluginHost = new PluginHost();
		}

		public CoreManager Core { get; private set; }
		public PluginHost PluginHost { get; private set; }
		public PluginBase Plugin { get; private set; }
		public HostActions Actions { get { return PluginHost.Actions; } }
		public SpellTable SpellTable { get { return Core.Filter<FileService>().SpellTable; } }

		/// <summary>
		/// Creates the plug-in, builds its view, fills its control references, wires its control
		/// events and calls Startup. A control reference that the view lacks fails the load.
		/// </summary>
		public void Load(Type pluginType) {
			PluginBase plugin = (PluginBase)Activator.CreateInstance(pluginType, true);
			ViewAttribute view = (ViewAttribute)Attribute.GetCustomAttribute(pluginType, typeof(ViewAttribute));
			if (view != null) ReadView(pluginType.Assembly, view.Resource);

			const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			foreach (FieldInfo field in pluginType.GetFields(all)) {
				ControlReferenceAttribute reference = (ControlReferenceAttribute)Attribute.GetCustomAttribute(field, typeof(ControlReferenceAttribute));
				if (reference == null) continue;
				ControlWrapper control = Control(reference.Name);
				if (!field.FieldType.IsInstanceOfType(control))
					throw new InvalidOperationException(string.Format("The view's control {0} is no {1}", reference.Name, field.FieldType.Name));
				field.SetValue(plugin, control);
			}

			if (Attribute.IsDefined(pluginType, typeof(WireUpControlEventsAttribute))) {
				foreach (MethodInfo method in pluginType.GetMethods(all)) {
					ControlEventAttribute ev = (ControlEventAttribute)Attribute.GetCustomAttribute(method, typeof(ControlEventAttribute));
					if (ev == null) continue;
					Control(ev.Control);
					string key = ev.Control + "." + ev.EventName;
					if (!handlers.ContainsKey(key)) handlers[key] = new List<MethodInfo>();
					handlers[key].Add(method);
				}
			}

			Plugin = plugin;
			plugin.Start(Core, PluginHost, System.IO.Path.GetDirectoryName(pluginType.Assembly.Location));
		}

		public void Unload() {
			if (Plugin != null) Plugin.Stop();
			Plugin = null;
		}

		private void ReadView(Assembly assembly, string resource) {
			Stream stream = assembly.GetManifestResourceStream(resource);
			if (stream == null) throw new InvalidOperationException("The plug-in has no view resource " + resource);
			using (stream) {
				foreach (XElement element in XDocument.Load(stream).Descendants("control")) {
					string name = (string)element.Attribute("name");
					Type kind;
					if (name == null || !controlKinds.TryGetValue((string)element.Attribute("progid"), out kind)) continue;
					ControlWrapper control = (ControlWrapper)Activator.CreateInstance(kind);
					control.Name = name;
					if (control is ChoiceWrapper) {
						foreach (XElement option in element.Elements("option"))
							((ChoiceWrapper)control).Add((string)option.Attribute("text"), null);
						if (((ChoiceWrapper)control).Count > 0) ((ChoiceWrapper)control).Selected = 0;
					}
					if (control is ListWrapper) ((ListWrapper)control).ColumnCount = element.Elements("column").Count();
					controls.Add(name, control);
				}
			}
		}

		public ControlWrapper Control(string name) {
			ControlWrapper control;
			if (!controls.TryGetValue(name, out control)) throw new InvalidOperationException("The view has no control named " + name);
			return control;
		}

		public T Control<T>(string name) where T : ControlWrapper {
			return (T)Control(name);
		}

		//------------------------------------------------------------------------------------------
		// The player on the view
		//------------------------------------------------------------------------------------------
		private void Raise(string control, string eventName, ControlEventArgs e) {
			List<MethodInfo> list;
			if (!handlers.TryGetValue(control + "." + eventName, out list)) return;
			foreach (MethodInfo method in list) {
				try {
					method.Invoke(Plugin, new object[] { Control(control), e });
				} catch (TargetInvocationException ex) {
					ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				}
			}
		}

		public void Click(string button) {
			Control<PushButtonWrapper>(button);
			Raise(button, "Click", new ControlEventArgs());
		}

		public void Check(string checkBox, bool value) {
			Control<CheckBoxWrapper>(checkBox).Checked = value;
			Raise(checkBox, "Change", new CheckBoxChangeEventArgs(value));
		}

		public void Choose(string choice, int index) {
			ChoiceWrapper c = Control<ChoiceWrapper>(choice);
			if (index < 0 || index >= c.Count) throw new ArgumentOutOfRangeException("index", choice + " has " + c.Count + " options");
			c.Selected = index;
			Raise(choice, "Change", new IndexChangeEventArgs(index));
		}

		/// <summary>Types the text into a text box and presses enter.</summary>
		public void Type(string textBox, string text) {
			Control<TextBoxWrapper>(textBox).Text = text;
			Raise(textBox, "End", new TextBoxEndEventArgs());
		}

		public void SelectCell(string list, int row, int column) {
			Control<ListWrapper>(list);
			Raise(list, "Selected", new ListSelectEventArgs(row, column));
		}

		public void ChangeTab(string notebook, int tab) {
			Control<NotebookWrapper>(notebook).ActiveTab = tab;
			Raise(notebook, "Change", new IndexChangeEventArgs(tab));
		}

		//------------------------------------------------------------------------------------------
		// The client and the server
		//------------------------------------------------------------------------------------------
		/// <summary>Logs a character in: Login, then LoginComplete.</summary>
		public void Login(int id, string name, string account, string server, int level) {
			CharacterFilter c = Core.CharacterFilter;
			c.Id = id;
			c.Name = name;
			c.AccountName = account;
			c.Server = server;
			c.Level = level;
			Core.WorldFilter.CharacterId = id;
			Core.WorldFilter.Add(new WorldObject(id, ObjectClass.Player, name), false);
			c.RaiseLogin();
			c.RaiseLoginComplete();
		}

		public void Logoff() {
			Core.CharacterFilter.RaiseLogoff();
		}

		public void Create(WorldObject wo) {
			Core.WorldFilter.Add(wo, true);
		}

		public WorldObject Object(int id) {
			WorldObject wo = Core.WorldFilter[id];
			if (wo == null) throw new InvalidOperationException("No object " + id);
			return wo;
		}

		public void Move(int id, int container) {
			Core.WorldFilter.Move(Object(id), container);
		}

		public void Change(int id) {
			Core.WorldFilter.RaiseChange(Object(id), WorldChangeType.StorageChange);
		}

		public void Release(int id) {
			Core.WorldFilter.Release(Object(id));
		}

		public void Select(int id) {
			Actions.CurrentSelection = id;
		}

		/// <summary>A line typed into the chat bar; true when the plug-in ate it.</summary>
		public bool Command(string text) {
			return Core.RaiseCommandLineText(text);
		}

		/// <summary>A line arriving in the chat window; true when the plug-in ate it.</summary>
		public bool Chat(string text, int color) {
			return Core.RaiseChatBoxMessage(text, color);
		}

		public void Dispatch(Message message) {
			Core.EchoFilter.Raise(message);
		}

		public bool HoldIds { get; set; }

		/// <summary>
		/// Answers the ID requests made so far, as the server would: the object gets its ID data
		/// and ChangeObject reports IdentReceived. Requests made while answering wait for the next
		/// call. Returns how many were answered; none while HoldIds is set, as a server that does
		/// not answer.
		/// </summary>
		public int AnswerIds() {
			if (HoldIds) return 0;
			List<int> ids = new List<int>(Actions.RequestedIds);
			Actions.RequestedIds.Clear();
			int now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
			foreach (int id in ids) {
				WorldObject wo = Core.WorldFilter[id];
				if (wo == null) continue;
				wo.HasIdData = true;
				wo.LastIdTime = now;
				Core.WorldFilter.RaiseChange(wo, WorldChangeType.IdentReceived);
			}
			return ids.Count;
		}

		/// <summary>Runs the message loop for the given time, answering ID requests meanwhile.</summary>
		public void Wait(double seconds) {
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			do {
				System.Windows.Forms.Application.DoEvents();
				AnswerIds();
				Thread.Sleep(10);
			} while (DateTime.UtcNow < end);
		}
	}
}
