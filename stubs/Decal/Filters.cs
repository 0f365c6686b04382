// Stand-in for Decal's file service (Decal.Filters): a spell table that the host fills.
using System.Collections.Generic;

namespace Decal.Filters {
	public class FileService {
		public FileService() { SpellTable = new SpellTable(); }
		public SpellTable SpellTable { get; private set; }
	}

	public class SpellTable {
		private readonly Dictionary<int, Spell> spells = new Dictionary<int, Spell>();

		/// <summary>Null when the id is unknown.</summary>
		public Spell GetById(int id) {
			Spell s;
			return spells.TryGetValue(id, out s) ? s : null;
		}

		public void Add(Spell spell) {
			spells[spell.Id] = spell;
		}
	}

	public class School {
		public int Id { get; set; }
	}

	public class Spell {
		public Spell() { School = new School(); }
		public int Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int Family { get; set; }
		public int Difficulty { get; set; }
		public int IconId { get; set; }
		public School School { get; private set; }
	}
}
