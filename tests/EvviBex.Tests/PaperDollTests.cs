/*
 * Checks the paper doll in two ways: through the equipment tab, whose lists show fitting items,
 * worn items and their spells, and directly on a PaperDoll fed items that carry only an id and an
 * equip slot mask.
 */
using Decal.Adapter.Wrappers;
using Decal.Filters;
using Xunit;

namespace EvviBex.Tests {
	public class PaperDollTests {
		private static WorldObjectData Item(int id, int slots) {
			return new WorldObjectData { Id = id, EquipSlots = slots };
		}

		[Fact]
		public void TheDollOffersFittingItemsAndListsWornItemsAndTheirSpells() {
			using (Session s = new Session().Login()) {
				s.Host.SpellTable.Add(new Spell { Id = 1, Name = "Strength Self", IconId = 7 });
				s.Host.SpellTable.Add(new Spell { Id = 2, Name = "Flame Bolt" });
				s.Host.SpellTable.GetById(1).School.Id = 4;
				s.Host.SpellTable.GetById(2).School.Id = 1;
				object[][] items = { new object[] { 2001, ObjectClass.Armor, "Plate Hauberk", 0x200 | 0x800 },
					new object[] { 2002, ObjectClass.Armor, "Plate Breastplate", 0x200 }, new object[] { 2003, ObjectClass.Jewelry, "Gold Ring", 0xC0000 },
					new object[] { 2004, ObjectClass.MeleeWeapon, "Sword", 0x100000 } };
				foreach (object[] i in items) {
					WorldObject wo = s.Item((int)i[0], (ObjectClass)i[1], (string)i[2]);
					wo.Longs[(int)LongValueKey.EquipableSlots] = (int)i[3];
					wo.Spells.AddRange(new[] { 1, 2 });
					s.Add(wo.Id);
				}
				s.Host.ChangeTab("nbkMain", 2);
				s.Host.ChangeTab("nbkEquipment", 2);
				// The sword's mask keeps it out of this list, and the other rows come sorted by
				// name.
				Assert.Equal(new[] { "Gold Ring", "Plate Breastplate", "Plate Hauberk" }, s.Rows("lstPDF"));
				s.Host.Type("inpPDFSearch", "hauberk");
				// Column 2 of a row in lstPDF wears that item and clears the search text. The
				// breastplate then drops out because its 0x200 overlaps the worn hauberk's mask.
				s.Host.SelectCell("lstPDF", 0, 2);
				Assert.Equal("", s.Host.Control<TextBoxWrapper>("inpPDFSearch").Text);
				Assert.Equal(new[] { "Gold Ring" }, s.Rows("lstPDF"));
				Assert.Equal(new[] { "Plate Hauberk" }, s.Rows("lstPDE"));
				// Both spells are on the hauberk, but only the one whose school id was set to 4 is
				// listed.
				Assert.Equal(new[] { "Strength Self" }, s.Rows("lstPDS"));
				s.Host.SelectCell("lstPDE", 0, 2);
				Assert.Empty(s.Rows("lstPDE"));
				Assert.Equal(3, s.Rows("lstPDF").Length);
			}
		}

		[Fact]
		public void RingsAndBraceletsTakeOneSideEachAndRemovalFreesIt() {
			PaperDoll doll = new PaperDoll();
			Assert.True(doll.Add(Item(1, 0xC0000)));
			Assert.True(doll.Add(Item(2, 0xC0000)));
			// 0xC0000 is taken twice and refused a third time, and removing one frees a place;
			// 0x30000 is then counted the same way.
			Assert.False(doll.Accepts(Item(3, 0xC0000)));
			doll.remove(1);
			Assert.True(doll.Add(Item(3, 0xC0000)));
			doll.remove(2);
			doll.remove(3);
			Assert.True(doll.Add(Item(4, 0x30000)));
			doll.remove(4);
			Assert.True(doll.Add(Item(5, 0x30000)));
			Assert.True(doll.Add(Item(6, 0x30000)));
			Assert.False(doll.Accepts(Item(7, 0x30000)));
		}

		[Fact]
		public void ArmourIsRefusedWhereItsSlotIsTakenAndAnItemIsHeldOnce() {
			PaperDoll doll = new PaperDoll();
			Assert.False(doll.Accepts(Item(1, 0)));
			Assert.True(doll.Add(Item(2, 0x200 | 0x800)));
			// An id already held is refused even with a free mask; 0x800 overlaps the held item
			// and is refused, while 0x400 does not.
			Assert.False(doll.Accepts(Item(2, 0x1)));
			Assert.False(doll.Accepts(Item(3, 0x800)));
			Assert.True(doll.Accepts(Item(4, 0x400)));
			doll.remove(2);
			Assert.True(doll.Accepts(Item(3, 0x800)));
		}
	}
}
