/*
 * Exercises the tinkering calculator by building swords and breastplates with set properties and
 * spells and queuing them through the weapon and armour request buttons. Results are read back
 * from lstTCW and lstTCA, where column 1 of a row prints the result to chat and column 2 removes
 * the row. Spells come from the host's spell table with a family, a difficulty and a description,
 * and check boxes change what the compare and the printed protections count.
 */
using Decal.Adapter.Wrappers;
using Decal.Filters;
using Xunit;

namespace EvviBex.Tests {
	public class TinkTests {
		private static void Spell(Session s, int id, int family, int difficulty, string description) {
			s.Host.SpellTable.Add(new Spell { Id = id, Name = "Spell " + id, Family = family, Difficulty = difficulty, Description = description });
		}

		private static void Sword(Session s, int id, string name, int skill) {
			WorldObject wo = s.Item(id, ObjectClass.MeleeWeapon, name);
			wo.Longs[(int)LongValueKey.EquipSkill] = skill;
			// With a max damage of 30 these values print as damage 15.00-30.00, the starting range
			// in the first test.
			wo.Longs[(int)LongValueKey.WieldReqValue] = 400;
			wo.Longs[(int)LongValueKey.MaxDamage] = 30;
			wo.Doubles[167772171] = 0.5;
		}

		private static void Breastplate(Session s, int id, string name, params int[] spells) {
			WorldObject wo = s.Item(id, ObjectClass.Armor, name);
			double[] prots = { 1.0, 1.0, 0.8, 0.6, 0.6, 0.6, 0.6 };
			// Seven consecutive keys from 167772160 are filled; an armour item without them gets
			// no row.
			for (int i = 0; i < prots.Length; i++) wo.Doubles[167772160 + i] = prots[i];
			wo.Spells.AddRange(spells);
		}

		[Fact]
		public void WeaponTinksAreListedPrintedWithTheCompareAndRemoved() {
			using (Session s = new Session().Login()) {
				Sword(s, 2001, "Ancient Sword", 11);
				s.Add(2001, "btnTCWRequest");
				Assert.Equal(new[] { "Ancient Sword: 4 Iron, 5 Granite" }, s.Rows("lstTCW"));
				s.Host.SelectCell("lstTCW", 0, 1);
				Assert.Equal("[EvviBex] Ancient Sword (damage 15.00-30.00): Add 4 iron and 5 granite for damage 28.43-34.00 [max: 41.77-49.00]", s.LastChat());
				s.Host.SelectCell("lstTCW", 0, 2);
				Assert.Empty(s.Rows("lstTCW"));
			}
		}

		[Fact]
		public void IgnoredCantripsAreLeftOutOfTheCompareOrOfBoth() {
			using (Session s = new Session().Login()) {
				Spell(s, 1, 154, 300, "Increases a weapon's damage value by 24 points.");
				Spell(s, 2, 323, 300, "Increases a weapon's damage value by 4 points.");
				Sword(s, 2001, "Ancient Longsword", 11);
				s.Host.Object(2001).Longs[(int)LongValueKey.MaxDamage] = 40;
				s.Host.Object(2001).Spells.AddRange(new[] { 1, 2 });
				// With max damage raised to 40 and both spells added, ignoring cantrips for the
				// compare keeps the max at 41.77-49.00, the same as the Ancient Sword at 30.
				s.Host.Check("chkTCIgnoreCantripsForCmp", true);
				s.Add(2001, "btnTCWRequest");
				s.Host.SelectCell("lstTCW", 0, 1);
				Assert.EndsWith("[max: 41.77-49.00]", s.LastChat());
				s.Host.Check("chkTCIgnoreCantrips", true);
				s.Add(2001, "btnTCWRequest");
				s.Host.SelectCell("lstTCW", 1, 1);
				Assert.Contains(" for damage 36.79-44.00 [", s.LastChat());
			}
		}

		[Fact]
		public void TheCompareIsTheNamedEntryThenTheGenericOneAndTheImbueIsAssumed() {
			using (Session s = new Session().Login()) {
				Sword(s, 2001, "Plain Sword", 11);
				Sword(s, 2002, "Plain Axe", 1);
				s.Item(2003, ObjectClass.Armor, "Plate Hauberk");
				s.Add(2001, "btnTCWRequest");
				s.Add(2002, "btnTCWRequest");
				s.Add(2003, "btnTCWRequest");
				s.Host.SelectCell("lstTCW", 0, 1);
				// Plain Sword with skill 11 gets a max of 36.79-44.00, while Plain Axe with skill
				// 1 ends at its own damage with no max part.
				Assert.EndsWith("[max: 36.79-44.00]", s.LastChat());
				s.Host.SelectCell("lstTCW", 1, 1);
				Assert.EndsWith("for damage 28.43-34.00", s.LastChat());
				s.Host.Check("chkTCAssumeCS", true);
				s.Add(2001, "btnTCWRequest");
				// The hauberk adds no weapon row, and with chkTCAssumeCS the repeated request is
				// appended as a new row instead of replacing the first one.
				Assert.Equal(new[] { "Plain Sword: 4 Iron, 5 Granite", "Plain Axe: 4 Iron, 5 Granite", "Plain Sword: 8 Iron, 1 Granite" }, s.Rows("lstTCW"));
			}
		}

		[Fact]
		public void ArmourTinksAreListedPrintedBaseOrBuffedAndRemoved() {
			using (Session s = new Session().Login()) {
				Spell(s, 1, 164, 300, "Improves an armor's bludgeoning protection by 50%.");
				Breastplate(s, 2001, "Silver Covenant Breastplate", 1);
				s.Item(2002, ObjectClass.Armor, "Silver Breastplate");
				s.Add(2001, "btnTCARequest");
				s.Add(2002, "btnTCARequest");
				Assert.Equal(new[] { "Silver Covenant Breastplate: 2xBludg 5xPierc 3xSlash" }, s.Rows("lstTCA"));
				s.Host.SelectCell("lstTCA", 0, 1);
				Assert.Equal("[EvviBex] Silver Covenant Breastplate: tink 2xBludg 5xPierc 3xSlash for buffed [1.6/2.0/1.8/0.6/0.6/0.6/0.6]", s.LastChat());
				s.Host.Check("chkTCShowBaseProts", true);
				s.Host.SelectCell("lstTCA", 0, 1);
				// Only the third value differs between buffed and base, 1.8 against 1.2.
				Assert.EndsWith("for base [1.6/2.0/1.2/0.6/0.6/0.6/0.6]", s.LastChat());
				s.Host.SelectCell("lstTCA", 0, 2);
				Assert.Empty(s.Rows("lstTCA"));
			}
		}

		[Fact]
		public void ArmourTinksFollowTheProtectionOrderAndTheStrongestSpellOfEachFamily() {
			using (Session s = new Session().Login()) {
				Spell(s, 1, 174, 100, "Improves an armor's slashing protection by 60%.");
				Spell(s, 2, 174, 300, "Improves an armor's slashing protection by 20%.");
				Spell(s, 3, 178, 300, "Improves an armor's slashing protection by 10%.");
				Breastplate(s, 2001, "Olthoi Celdon Breastplate", 1, 2, 3);
				s.Host.ChangeTab("nbkMain", 3);
				// Column 2 moves a row up, so rows 2 then 1 lift Slash to the top, giving Slash,
				// Bludg, Pierc, the order the tinks are listed in.
				s.Host.SelectCell("lstTCP", 2, 2);
				s.Host.SelectCell("lstTCP", 1, 2);
				s.Add(2001, "btnTCARequest");
				Assert.Equal(new[] { "Olthoi Celdon Breastplate: 2xSlash 6xBludg 2xPierc" }, s.Rows("lstTCA"));
				s.Host.SelectCell("lstTCA", 0, 1);
				Assert.EndsWith("for buffed [1.8/1.4/2.0/0.6/0.6/0.6/0.6]", s.LastChat());
			}
		}

		[Fact]
		public void ArmourTinksAreCountedOnceOverThePasses() {
			using (Session s = new Session().Login()) {
				Breastplate(s, 2001, "Olthoi Amuli Leggings");
				WorldObject wo = s.Host.Object(2001);
				// Every value already sits at 2.0 except the first at 1.8, and one Slash tink is
				// reported.
				for (int i = 0; i < 7; i++) wo.Doubles[167772160 + i] = i == 0 ? 1.8 : 2.0;
				s.Add(2001, "btnTCARequest");
				s.Host.SelectCell("lstTCA", 0, 1);
				Assert.Equal("[EvviBex] Olthoi Amuli Leggings: tink 1xSlash for buffed [2.0/2.0/2.0/2.0/2.0/2.0/2.0]", s.LastChat());
			}
		}

		[Fact]
		public void TheProtectionOrderMovesUpAndDownAndIsSaved() {
			using (Session s = new Session().Login()) {
				s.Host.SelectCell("lstTCP", 1, 2);
				s.Host.SelectCell("lstTCP", 0, 2);
				s.Host.SelectCell("lstTCP", 6, 4);
				s.Host.SelectCell("lstTCP", 2, 4);
				// Column 2 moves a row up and column 4 down. Up on row 0 and down on row 6 change
				// nothing, so only the first and last clicks move Pierc and Slash.
				Assert.Equal(new[] { "Pierc", "Bludg", "Acid", "Slash", "Fire", "Cold", "Light" }, s.Rows("lstTCP"));
				s.Relog();
				Assert.Equal(new[] { "Pierc", "Bludg", "Acid", "Slash", "Fire", "Cold", "Light" }, s.Rows("lstTCP"));
			}
		}
	}
}
