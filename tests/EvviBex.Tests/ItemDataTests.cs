/*
 * Checks how WorldObjectData turns a world object's ID values into short and full info lines,
 * takes active spell bonuses back out of stored values, and scores death items and drop values.
 * WorldObjectInfo's lookups fall back to a text built from the number.
 */
using Decal.Adapter.Wrappers;
using Decal.Filters;
using Xunit;

namespace EvviBex.Tests {
	public class ItemDataTests {
		/// <summary>
		/// Marks the item identified with a fixed ID time so its values are read as ID data.
		/// </summary>
		private static WorldObject Identified(Session s, int id, ObjectClass oc, string name) {
			WorldObject wo = s.Item(id, oc, name);
			wo.HasIdData = true;
			wo.LastIdTime = 1700000000;
			return wo;
		}

		/// <summary>
		/// Adds a spell to the host's table; the active spell test relies on Family and Difficulty.
		/// </summary>
		private static void Spell(Session s, int id, int family, int difficulty, string name, string description) {
			s.Host.SpellTable.Add(new Spell { Id = id, Name = name, Family = family, Difficulty = difficulty, Description = description });
		}

		[Fact]
		public void FullAndShortInfoListWhatTheIdDataHolds() {
			using (Session s = new Session().Login()) {
				Spell(s, 1, 300, 1, "Blood Drinker", "");
				Spell(s, 2, 301, 1, "Swift Killer", "");
				WorldObject sword = Identified(s, 2001, ObjectClass.MeleeWeapon, "Sword");
				int[][] longs = { new[] { (int)LongValueKey.Workmanship, 8 }, new[] { (int)LongValueKey.MaxDamage, 30 }, new[] { (int)LongValueKey.Imbued, 5 },
					new[] { (int)LongValueKey.SlayerSpecies, 14 }, new[] { (int)LongValueKey.NumberTimesTinkered, 3 }, new[] { (int)LongValueKey.Value, 5000 },
					new[] { (int)LongValueKey.WieldReqType, 2 }, new[] { (int)LongValueKey.WieldReqAttribute, 11 }, new[] { (int)LongValueKey.WieldReqValue, 400 },
					new[] { (int)LongValueKey.LoreRequirement, 200 }, new[] { (int)LongValueKey.Heritage, 1 }, new[] { 265, 13 }, new[] { (int)LongValueKey.Attuned, 1 } };
				foreach (int[] kv in longs) sword.Longs[kv[0]] = kv[1];
				sword.Doubles[167772171] = 0.5;
				sword.Doubles[167772172] = 1.1;
				sword.Doubles[(int)DoubleValueKey.MeleeDefenseBonus] = 1.15;
				sword.Doubles[(int)DoubleValueKey.ManaCBonus] = -0.05;
				sword.Strings[(int)StringValueKey.OnlyActivatedBy] = "Bob";
				sword.Spells.AddRange(new[] { 1, 2 });
				WorldObjectData wod = new WorldObjectData(sword);
				// A maximum of 30 with the 0.5 double gives 15.0-30.0, and Imbued 5 shows as
				// CS,AR.
				Assert.Equal("Sword 15.0-30.0 CS,AR", wod.getShortInfo());
				// Each stored value adds one piece, e.g. Workmanship 8 as w8, 1.1 as A+10%, 1.15
				// as MeleeD+15%; spell ids 1 and 2 appear by name.
				Assert.Equal("Sword : w8 15.0-30.0 CS,AR UndeadSlayer A+10% MeleeD+15% ManaC+5% Tinks:3 Value:5000 attuned [Base Sword 400 to wield] " +
					"[Aluv, Lore 200 to use] [Blood Drinker, Swift Killer] [Part of the Soldier's set] [Only activated by Bob] (Last seen on Alice)", wod.getFullInfo());

				WorldObject bow = Identified(s, 2002, ObjectClass.MissileWeapon, "Bow");
				bow.Doubles[167772174] = 1.15;
				bow.Longs[(int)LongValueKey.ElementalDmgBonus] = 5;
				bow.Longs[(int)LongValueKey.WandElemDmgType] = 16;
				// 1.15 shows as +15%, and bonus 5 with type 16 as +5Fire with a trailing space.
				Assert.Equal("Bow +15% +5Fire ", new WorldObjectData(bow).getShortInfo());

				WorldObject salvage = Identified(s, 2003, ObjectClass.Misc, "Foolproof Iron");
				salvage.Doubles[167772169] = 7.5;
				salvage.Longs[(int)LongValueKey.StackCount] = 3;
				// The 7.5 double shows as w7.5; the stack count of 3 appears only in the full
				// info.
				Assert.Equal("Foolproof Iron w7.5", new WorldObjectData(salvage).getShortInfo());
				Assert.Equal("Foolproof Iron (3) : w7.5 (Last seen on Alice)", new WorldObjectData(salvage).getFullInfo());

				// An item without ID data still gets the last-seen tail.
				Assert.Equal("Helm : (Last seen on Alice)", new WorldObjectData(s.Item(2004, ObjectClass.Armor, "Helm")).getFullInfo());
			}
		}

		[Fact]
		public void ActiveSpellsAreTakenOutOfTheStoredValues() {
			using (Session s = new Session().Login()) {
				Spell(s, 1, 154, 100, "Blood Drinker", "Increases a weapon's damage value by 20 points.");
				Spell(s, 2, 154, 300, "Blood Drinker", "Increases a weapon's damage value by 24 points.");
				Spell(s, 3, 152, 100, "Heart Seeker", "Increases a weapon's attack skill by 15.5%.");
				Spell(s, 4, 160, 100, "Impen", "Improves the armor level by 100 points.");
				Spell(s, 5, 174, 100, "Blade Bane", "Improves slashing protection by 50%.");
				Spell(s, 6, 178, 100, "Blade Bane", "Improves slashing protection by 10%.");
				WorldObject sword = Identified(s, 2001, ObjectClass.MeleeWeapon, "Sword");
				sword.Longs[(int)LongValueKey.MaxDamage] = 50;
				sword.Doubles[167772172] = 1.2;
				sword.ActiveSpells.AddRange(new[] { 1, 2, 3 });
				WorldObjectData w = new WorldObjectData(sword);
				// Only the strongest Blood Drinker comes off: 50 - 24 = 26; Heart Seeker takes 1.2
				// - 0.155 = 1.045.
				Assert.Equal(26, w.MaxDamage);
				Assert.Equal(1.045, w.AttackBonus, 6);

				WorldObject plate = Identified(s, 2002, ObjectClass.Armor, "Plate");
				plate.Longs[(int)LongValueKey.ArmorLevel] = 300;
				plate.Doubles[167772160] = 1.8;
				plate.Doubles[167772161] = 3.0;
				plate.ActiveSpells.AddRange(new[] { 4, 5, 6 });
				WorldObjectData a = new WorldObjectData(plate);
				// Impen's 100 points come off the stored 300.
				Assert.Equal(200, a.AL);
				Assert.Equal(1.125, a.SlashP, 6);
				Assert.Equal(2.0, a.PiercP, 6);
			}
		}

		[Fact]
		public void DeathItemsGoByNameOrInscriptionAndChangeTheDropValue() {
			using (Session s = new Session().Login()) {
				WorldObject charge = Identified(s, 2001, ObjectClass.Misc, "Titan Mana Charge");
				charge.Longs[(int)LongValueKey.Value] = 1000;
				WorldObject ring = Identified(s, 2002, ObjectClass.Jewelry, "Ring");
				ring.Strings[(int)StringValueKey.Inscription] = " Death Item ";
				WorldObject gems = Identified(s, 2003, ObjectClass.Misc, "Gem");
				gems.Longs[(int)LongValueKey.Value] = 1000;
				gems.Longs[(int)LongValueKey.StackCount] = 4;
				// The charge's 1000 drops to 900; the gems' 1000 over a stack of 4 is 250 each,
				// plus 10% gives 275.
				Assert.Equal(900, new WorldObjectData(charge).DropValue);
				// An inscription padded with spaces still marks a death item.
				Assert.True(new WorldObjectData(ring).isDeathItem());
				Assert.Equal(275, new WorldObjectData(gems).DropValue);
				Assert.False(new WorldObjectData(gems).isDeathItem());
				Assert.False(new WorldObjectData(s.Item(2004, ObjectClass.Armor, "Helm")).isDeathItem());
			}
		}

		[Fact]
		public void InfoNamesFallBackToTheirNumbers() {
			Assert.Equal("Fire", WorldObjectInfo.getElementalType(16, 4));
			Assert.Equal("Bludg", WorldObjectInfo.getElementalType(0, 4));
			// An unknown type falls back to a text holding both numbers.
			Assert.Equal("DamageType3#3", WorldObjectInfo.getElementalType(3, 3));
			Assert.Equal("CS,AR,MagicAbsorbing", WorldObjectInfo.getImbueName(0x20000005));
			Assert.Equal("", WorldObjectInfo.getImbueName(0x800));
			Assert.Equal("SetId4", WorldObjectInfo.getSetName(4));
			Assert.Equal("", WorldObjectInfo.getHeritageName(9));
			Assert.Equal("SkillId99", WorldObjectInfo.getSkillName(99));
			Assert.Equal("Species2", WorldObjectInfo.getSpeciesName(2));
			Assert.True(WorldObjectInfo.isDeathItem("A Horn of Vigilance"));
			// The name match is case-sensitive.
			Assert.False(WorldObjectInfo.isDeathItem("a horn of vigilance"));
		}
	}
}
