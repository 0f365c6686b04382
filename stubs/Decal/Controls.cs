// Stand-in for the Decal adapter's control wrappers (Decal.Adapter.Wrappers): plain holders of what
// a control shows. Setting a value from code raises nothing; StandInHost raises the events when it
// acts as the player.
using System.Collections.Generic;
using System.Drawing;

namespace Decal.Adapter.Wrappers {
	public abstract class ControlWrapper {
		public string Name { get; internal set; }
	}

	public class PushButtonWrapper : ControlWrapper { }

	public class CheckBoxWrapper : ControlWrapper {
		public bool Checked { get; set; }
	}

	public class TextBoxWrapper : ControlWrapper {
		public TextBoxWrapper() { Text = string.Empty; }
		public string Text { get; set; }
	}

	public class StaticWrapper : ControlWrapper {
		public StaticWrapper() { Text = string.Empty; }
		public string Text { get; set; }
	}

	public class NotebookWrapper : ControlWrapper {
		public int ActiveTab { get; set; }
	}

	public class ChoiceWrapper : ControlWrapper {
		private readonly List<string> texts = new List<string>();

		public ChoiceWrapper() { Selected = -1; }

		public int Selected { get; set; }
		public int Count { get { return texts.Count; } }
		public IList<string> Text { get { return texts.AsReadOnly(); } }

		public void Add(string text, object data) {
			texts.Add(text);
		}

		public void Clear() {
			texts.Clear();
			Selected = -1;
		}
	}

	public class ListWrapper : ControlWrapper {
		private readonly List<ListRow> rows = new List<ListRow>();

		/// <summary>The number of columns the view gives the list.</summary>
		public int ColumnCount { get; internal set; }
		public int ScrollPosition { get; private set; }
		public int RowCount { get { return rows.Count; } }
		public ListRow this[int row] { get { return rows[row]; } }

		public void Add() {
			rows.Add(new ListRow(ColumnCount));
		}

		public void Clear() {
			rows.Clear();
		}

		public void JumpToPosition(int row) {
			ScrollPosition = row;
		}
	}

	public class ListRow {
		private readonly ListColumn[] columns;

		internal ListRow(int count) {
			columns = new ListColumn[count];
			for (int i = 0; i < count; i++) columns[i] = new ListColumn();
		}

		public int Count { get { return columns.Length; } }
		public ListColumn this[int column] { get { return columns[column]; } }
	}

	/// <summary>A cell: sub-value 0 is its text, 1 its icon.</summary>
	public class ListColumn {
		private readonly Dictionary<int, object> values = new Dictionary<int, object>();

		public ListColumn() { Color = Color.White; }

		public Color Color { get; set; }

		public object this[int sub] {
			get { object v; return values.TryGetValue(sub, out v) ? v : null; }
			set { values[sub] = value; }
		}
	}
}
