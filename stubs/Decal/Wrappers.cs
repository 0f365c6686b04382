// Stand-in for the Decal adapter's wrappers (Decal.Adapter.Wrappers): the host's actions, the
// character and world filters, world objects and the enums, with only the members EvviBex calls.
// Enum members keep the numbers EvviBex's comments give; the others take numbers of their own.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Decal.Adapter.Wrappers {
	public class PluginHost {
		public PluginHost() { Actions = new HostActions(); }
		public HostActions Actions { get; private set; }
	}

	/// <summary>
	/// What the plug-in asks the client to do. Every call is recorded in Calls and reported through
	/// Called; ID requests wait in RequestedIds until the host answers them.
	/// </summary>
	public class HostActions {
		public readonly List<string> Calls = new List<string>();
		public readonly List<int> RequestedIds = new List<int>();
		public event Action<string> Called;

		public int CurrentSelection { get; set; }
		public int BusyState { get; set; }
		public CombatState CombatMode { get; set; } = CombatState.Peace;

		/// <summary>
		/// Every action ends here and only writes text. Decal's HostActions pass the action to the
		/// game client; here nothing is moved, used or said in chat, and a RequestId reaches no
		/// server.
		/// </summary>
		private void Record(string call) {
			Calls.Add(call);
			if (Called != null) Called(call);
		}

		public void AddChatText(string text, int color, int target) {
			Record(string.Format("AddChatText({0}, {1}): {2}", color, target, text));
		}

		public void InvokeChatParser(string text) {
			Record("InvokeChatParser: " + text);
		}

		public void SelectItem(int id) {
			CurrentSelection = id;
			Record("SelectItem: " + id);
		}

		public void RequestId(int id) {
			if (!RequestedIds.Contains(id)) RequestedIds.Add(id);
			Record("RequestId: " + id);
		}

		public void ApplyItem(int id, int target) {
			Record(string.Format("ApplyItem: {0} on {1}", id, target));
		}

		public void MoveItem(int id, int container, int slot, bool stack) {
			Record(string.Format("MoveItem: {0} to {1} slot {2} stack {3}", id, container, slot, stack));
		}
	}

	public class SkillInfo {
		public int Base { get; set; }
		public int Buffed { get; set; }
	}

	public class CharacterFilter {
		public readonly Dictionary<CharFilterSkillType, SkillInfo> Skills = new Dictionary<CharFilterSkillType, SkillInfo>();

		public CharacterFilter() {
			foreach (CharFilterSkillType t in Enum.GetValues(typeof(CharFilterSkillType))) Skills[t] = new SkillInfo();
		}

		public int Id { get; set; }
		public string Name { get; set; }
		public string AccountName { get; set; }
		public string Server { get; set; }
		public int Level { get; set; }
		public string Race { get; set; }
		public int Rank { get; set; }
		public int ServerPopulation { get; set; }

		public event EventHandler<LoginEventArgs> Login;
		public event EventHandler LoginComplete;
		public event EventHandler<LogoffEventArgs> Logoff;

		internal void RaiseLogin() { if (Login != null) Login(this, new LoginEventArgs()); }
		internal void RaiseLoginComplete() { if (LoginComplete != null) LoginComplete(this, EventArgs.Empty); }
		internal void RaiseLogoff() { if (Logoff != null) Logoff(this, new LogoffEventArgs()); }
	}

	public class WorldFilter {
		private readonly Dictionary<int, WorldObject> objects = new Dictionary<int, WorldObject>();

		/// <summary>The logged-in character's id, whose holdings GetInventory lists.</summary>
		internal int CharacterId;

		public WorldObject this[int id] {
			get {
				WorldObject wo;
				return objects.TryGetValue(id, out wo) ? wo : null;
			}
		}

		/// <summary>What the character holds: worn, carried, or in its packs.</summary>
		public IEnumerable<WorldObject> GetInventory() {
			return objects.Values.Where(wo => wo.Id != CharacterId && IsHeldBy(wo, CharacterId)).ToList();
		}

		public IEnumerable<WorldObject> GetByContainer(int id) {
			return objects.Values.Where(wo => wo.Container == id).ToList();
		}

		private bool IsHeldBy(WorldObject wo, int holder) {
			for (int depth = 0; wo != null && depth < 8; depth++) {
				if (wo.Container == holder) return true;
				wo = this[wo.Container];
			}
			return false;
		}

		public event EventHandler<CreateObjectEventArgs> CreateObject;
		public event EventHandler<ChangeObjectEventArgs> ChangeObject;
		public event EventHandler<MoveObjectEventArgs> MoveObject;
		public event EventHandler<ReleaseObjectEventArgs> ReleaseObject;

		internal void Add(WorldObject wo, bool raise) {
			objects[wo.Id] = wo;
			if (raise && CreateObject != null) CreateObject(this, new CreateObjectEventArgs(wo));
		}

		internal void RaiseChange(WorldObject wo, WorldChangeType change) {
			if (ChangeObject != null) ChangeObject(this, new ChangeObjectEventArgs(wo, change));
		}

		internal void Move(WorldObject wo, int container) {
			wo.Container = container;
			if (MoveObject != null) MoveObject(this, new MoveObjectEventArgs(wo));
		}

		internal void Release(WorldObject wo) {
			if (ReleaseObject != null) ReleaseObject(this, new ReleaseObjectEventArgs(wo));
			objects.Remove(wo.Id);
		}
	}

	/// <summary>
	/// An object of the game world. The host fills its values; Values returns the default for a
	/// key it does not hold.
	/// </summary>
	public class WorldObject {
		public readonly Dictionary<int, int> Longs = new Dictionary<int, int>();
		public readonly Dictionary<int, double> Doubles = new Dictionary<int, double>();
		public readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
		public readonly List<int> Spells = new List<int>();
		public readonly List<int> ActiveSpells = new List<int>();

		public WorldObject(int id, ObjectClass objectClass, string name) {
			Id = id;
			ObjectClass = objectClass;
			Name = name;
		}

		public int Id { get; private set; }
		public string Name { get; set; }
		public int Icon { get; set; }
		public ObjectClass ObjectClass { get; set; }
		public int Container { get; set; }
		public bool HasIdData { get; set; }
		/// <summary>When the last ID data arrived, in Unix seconds.</summary>
		public int LastIdTime { get; set; }

		public int Values(LongValueKey key, int defaultValue) {
			int v;
			return Longs.TryGetValue((int)key, out v) ? v : defaultValue;
		}

		public double Values(DoubleValueKey key, double defaultValue) {
			double v;
			return Doubles.TryGetValue((int)key, out v) ? v : defaultValue;
		}

		public string Values(StringValueKey key, string defaultValue) {
			string v;
			return Strings.TryGetValue((int)key, out v) ? v : defaultValue;
		}

		public int SpellCount { get { return Spells.Count; } }
		public int Spell(int index) { return Spells[index]; }
		public int ActiveSpellCount { get { return ActiveSpells.Count; } }
		public int ActiveSpell(int index) { return ActiveSpells[index]; }
	}

	public enum ObjectClass {
		Armor = 1, Clothing = 2, Container = 3, Jewelry = 4, MeleeWeapon = 5, Misc = 6, MissileWeapon = 7,
		Money = 8, Plant = 9, Player = 10, Salvage = 11, Scroll = 12, SpellComponent = 13, TradeNote = 14,
		WandStaffOrb = 15,
	}

	public enum LongValueKey {
		Value = 19, ArmorLevel = 28, WandElemDmgType = 45, Workmanship = 105, LoreRequirement = 109,
		RankRequirement = 110, SkillLevelReq = 115, WieldReqType = 158, WieldReqAttribute = 159,
		WieldReqValue = 160, SlayerSpecies = 166, NumberTimesTinkered = 171, ActivationReqSkillId = 176,
		Imbued = 179, Heritage = 188, ElementalDmgBonus = 204,
		EquippedSlots = 1001, EquipableSlots = 1002, EquipSkill = 1003, CurrentMana = 1004, MaximumMana = 1005,
		DamageType = 1006, MaxDamage = 1007, StackCount = 1008, Bonded = 1009, Attuned = 1010,
	}

	public enum DoubleValueKey {
		MeleeDefenseBonus = 29, ManaCBonus = 144, MissileDBonus = 149, MagicDBonus = 150,
	}

	public enum StringValueKey {
		Inscription = 1, OnlyActivatedBy = 2,
	}

	public enum CharFilterSkillType {
		ArcaneLore = 1, MeleeDefense = 2, MissileDefense = 3, MagicDefense = 4,
	}

	public enum CombatState {
		Peace = 1,
	}

	public enum WorldChangeType {
		StorageChange = 1, IdentReceived = 2,
	}

	public class LoginEventArgs : EventArgs { }
	public class LogoffEventArgs : EventArgs { }

	public class CreateObjectEventArgs : EventArgs {
		public CreateObjectEventArgs(WorldObject wo) { New = wo; }
		public WorldObject New { get; private set; }
	}

	public class ChangeObjectEventArgs : EventArgs {
		public ChangeObjectEventArgs(WorldObject wo, WorldChangeType change) { Changed = wo; Change = change; }
		public WorldObject Changed { get; private set; }
		public WorldChangeType Change { get; private set; }
	}

	public class MoveObjectEventArgs : EventArgs {
		public MoveObjectEventArgs(WorldObject wo) { Moved = wo; }
		public WorldObject Moved { get; private set; }
	}

	public class ReleaseObjectEventArgs : EventArgs {
		public ReleaseObjectEventArgs(WorldObject wo) { Released = wo; }
		public WorldObject Released { get; private set; }
	}

	// Named only by the plug-in's empty handlers.
	public class SpellCastEventArgs : EventArgs { }
	public class ChangeEnchantmentsEventArgs : EventArgs { }
	public class ChangeFellowshipEventArgs : EventArgs { }
	public class ChangePlayerEventArgs : EventArgs { }
	public class ChangePortalModeEventArgs : EventArgs { }
	public class SettingsEventArgs : EventArgs { }
	public class ChangeShortcutEventArgs : EventArgs { }
	public class ChangeSpellbarEventArgs : EventArgs { }
	public class ChangeVitalEventArgs : EventArgs { }
	public class ChangeExperienceEventArgs : EventArgs { }
	public class DeathEventArgs : EventArgs { }
	public class SpellbookEventArgs : EventArgs { }
	public class StatusMessageEventArgs : EventArgs { }
	public class AcceptTradeEventArgs : EventArgs { }
	public class AddTradeItemEventArgs : EventArgs { }
	public class ApproachVendorEventArgs : EventArgs { }
	public class DeclineTradeEventArgs : EventArgs { }
	public class EndTradeEventArgs : EventArgs { }
	public class EnterTradeEventArgs : EventArgs { }
	public class FailToAddTradeItemEventArgs : EventArgs { }
	public class ResetTradeEventArgs : EventArgs { }
}
