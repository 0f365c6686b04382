// Stand-in for the Decal adapter (Decal.Adapter): the plug-in base, its attributes, the core
// manager with its events, and the event arguments that EvviBex takes. Plain members only, written
// from EvviBex's calls; StandInHost.cs does what the adapter, the client and the player would do.
using System;
using System.Collections.Generic;
using Decal.Adapter.Wrappers;
using Decal.Filters;

namespace Decal.Adapter {
	public abstract class PluginBase {
		protected CoreManager Core { get; private set; }
		protected PluginHost Host { get; private set; }
		/// <summary>The folder of the plug-in's assembly.</summary>
		protected string Path { get; private set; }

		protected abstract void Startup();
		protected abstract void Shutdown();

		internal void Start(CoreManager core, PluginHost host, string path) {
			Core = core;
			Host = host;
			Path = path;
			Startup();
		}

		internal void Stop() {
			Shutdown();
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class WireUpControlEventsAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ViewAttribute : Attribute {
		public ViewAttribute(string resource) { Resource = resource; }
		public string Resource { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class ControlReferenceAttribute : Attribute {
		public ControlReferenceAttribute(string name) { Name = name; }
		public string Name { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ControlEventAttribute : Attribute {
		public ControlEventAttribute(string control, string eventName) { Control = control; EventName = eventName; }
		public string Control { get; private set; }
		public string EventName { get; private set; }
	}

	public class CoreManager {
		private readonly FileService fileService = new FileService();

		public CoreManager() {
			CharacterFilter = new CharacterFilter();
			WorldFilter = new WorldFilter();
			EchoFilter = new EchoFilter();
		}

		public CharacterFilter CharacterFilter { get; private set; }
		public WorldFilter WorldFilter { get; private set; }
		public EchoFilter EchoFilter { get; private set; }

		public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;
		public event EventHandler<ChatParserInterceptEventArgs> CommandLineText;

		public T Filter<T>() where T : class {
			return fileService as T;
		}

		internal bool RaiseChatBoxMessage(string text, int color) {
			ChatTextInterceptEventArgs e = new ChatTextInterceptEventArgs(text, color);
			if (ChatBoxMessage != null) ChatBoxMessage(this, e);
			return e.Eat;
		}

		internal bool RaiseCommandLineText(string text) {
			ChatParserInterceptEventArgs e = new ChatParserInterceptEventArgs(text);
			if (CommandLineText != null) CommandLineText(this, e);
			return e.Eat;
		}
	}

	public class EchoFilter {
		public event EventHandler<NetworkMessageEventArgs> ServerDispatch;

		internal void Raise(Message message) {
			if (ServerDispatch != null) ServerDispatch(this, new NetworkMessageEventArgs(message));
		}
	}

	public class NetworkMessageEventArgs : EventArgs {
		public NetworkMessageEventArgs(Message message) { Message = message; }
		public Message Message { get; private set; }
	}

	/// <summary>
	/// Named values and nested structs of a message; the items of a struct are named by their
	/// index. A missing name throws, as reading past a real message would.
	/// </summary>
	public class MessageStruct {
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();
		private readonly Dictionary<string, MessageStruct> structs = new Dictionary<string, MessageStruct>();

		public T Value<T>(string name) {
			return (T)Convert.ChangeType(values[name], typeof(T));
		}

		public MessageStruct Struct(string name) {
			return structs[name];
		}

		public MessageStruct Struct(int index) {
			return Struct(index.ToString());
		}

		/// <summary>Sets a value by a dotted name, e.g. "properties.dwords.0.key".</summary>
		public void Set(string dottedName, object value) {
			int dot = dottedName.IndexOf('.');
			if (dot < 0) {
				values[dottedName] = value;
				return;
			}
			string head = dottedName.Substring(0, dot);
			if (!structs.ContainsKey(head)) structs[head] = new MessageStruct();
			structs[head].Set(dottedName.Substring(dot + 1), value);
		}
	}

	public class Message : MessageStruct {
		public Message(int type) { Type = type; }
		public int Type { get; private set; }
	}

	public class ChatTextInterceptEventArgs : EventArgs {
		public ChatTextInterceptEventArgs(string text, int color) { Text = text; Color = color; }
		public string Text { get; private set; }
		public int Color { get; private set; }
		public bool Eat { get; set; }
	}

	public class ChatParserInterceptEventArgs : EventArgs {
		public ChatParserInterceptEventArgs(string text) { Text = text; }
		public string Text { get; private set; }
		public bool Eat { get; set; }
	}

	public class ControlEventArgs : EventArgs { }

	public class CheckBoxChangeEventArgs : ControlEventArgs {
		public CheckBoxChangeEventArgs(bool isChecked) { Checked = isChecked; }
		public bool Checked { get; private set; }
	}

	public class IndexChangeEventArgs : ControlEventArgs {
		public IndexChangeEventArgs(int index) { Index = index; }
		public int Index { get; private set; }
	}

	public class TextBoxEndEventArgs : ControlEventArgs { }

	public class ListSelectEventArgs : ControlEventArgs {
		public ListSelectEventArgs(int row, int column) { Row = row; Column = column; }
		public int Row { get; private set; }
		public int Column { get; private set; }
	}
}
