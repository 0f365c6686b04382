/*
 * Checks the death item prediction: it identifies the inventory, sorts items by displayed value
 * and splits them under one header row per death. The number of items per death follows the
 * character level, the old method box and the Clutch of Miser count, which arrives through either
 * of two message shapes. Worn, bonded and valueless items stay out of the list.
 */
using System.Drawing;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class DeathItemTests {
		/// <summary>
		/// Creates an item and sets its stored value, which the prediction scales before display.
		/// </summary>
		private static void Valued(Session s, int id, ObjectClass oc, string name, int value) {
			s.Item(id, oc, name).Longs[(int)LongValueKey.Value] = value;
		}

		/// <summary>
		/// Builds one of two message shapes carrying the same count: type 0x2CD holds a single key
		/// and value, any other type holds an event with a two-entry dword list whose second entry
		/// uses the same key 0xE7.
		/// </summary>
		private static Message Clutch(int type, int value) {
			Message m = new Message(type);
			if (type == 0x2CD) {
				m.Set("key", 0xE7);
				m.Set("value", value);
			} else {
				m.Set("event", 0x13);
				m.Set("properties.flags", 1);
				m.Set("properties.dwordCount", 2);
				m.Set("properties.dwords.0.key", 0x10);
				m.Set("properties.dwords.0.value", 9);
				m.Set("properties.dwords.1.key", 0xE7);
				m.Set("properties.dwords.1.value", value);
			}
			return m;
		}

		[Fact]
		public void PredictionIdentifiesTheInventoryAndDrawsAGoldHeaderPerDeath() {
			using (Session s = new Session().Login(60)) {
				string[] classes = { "Armor", "Clothing", "Jewelry", "MeleeWeapon", "Salvage", "Scroll" };
				for (int i = 0; i < classes.Length; i++)
					Valued(s, 2001 + i, (ObjectClass)System.Enum.Parse(typeof(ObjectClass), classes[i]), classes[i] + " item", 1000 * (i + 1));
				Valued(s, 2010, ObjectClass.Misc, "Massive Mana Charge", 100000);
				s.Host.Click("btnDIPredict");
				s.Answer();
				Assert.Equal("[EvviBex] DI Prediction complete", s.LastChat());
				string[] rows = s.Rows("lstDI");
				// Displayed values are 10% above the stored ones (1000 shows as 1100), but the
				// mana charge shows at 90% (100000 as 90000); rows run highest first, and at level
				// 60 the first death lists five items.
				Assert.Equal(new[] { "On death 1 you will drop the following", "Massive Mana Charge (90000)", "Scroll item (6600)",
					"Salvage item (5500)", "MeleeWeapon item (4400)", "Jewelry item (3300)", "On death 2 you will drop the following",
					"Clothing item (2200)", "Armor item (1100)" }, rows);
				ListWrapper l = s.Host.Control<ListWrapper>("lstDI");
				// The header row is gold, the mana charge row white and the scroll row red.
				Assert.Equal(Color.Gold, l[0][1].Color);
				Assert.Equal(Color.White, l[1][1].Color);
				Assert.Equal(Color.Red, l[2][1].Color);
			}
			// An item that leaves the inventory before its ID arrives is not waited for.
			using (Session s = new Session().Login(60)) {
				Valued(s, 2001, ObjectClass.Armor, "Helm", 5000);
				Valued(s, 2002, ObjectClass.Jewelry, "Ring", 3000);
				// HoldIds keeps ID answers back so Ring can leave the inventory while its request
				// is outstanding; the prediction still completes without it.
				s.Host.HoldIds = true;
				s.Host.Click("btnDIPredict");
				s.Host.Release(2002);
				s.Host.HoldIds = false;
				s.Answer();
				Assert.Equal("[EvviBex] DI Prediction complete", s.LastChat());
				Assert.Equal(new[] { "On death 1 you will drop the following", "Helm (5500)" }, s.Rows("lstDI"));
			}
		}

		[Fact]
		public void DropCountFollowsLevelMethodAndClutchOfMiser() {
			using (Session s = new Session().Login(60)) {
				for (int i = 0; i < 9; i++) Valued(s, 2001 + i, ObjectClass.Armor, "Armor " + i, 1000 + i);
				s.Host.Check("chkDIOldMethod", true);
				s.Host.Click("btnDIPredict");
				s.Answer();
				// With the old method, nine items at level 60 put the second header at index 9, so
				// the first death lists eight items.
				Assert.Equal(new[] { 0, 9 }, new[] { System.Array.IndexOf(s.Rows("lstDI"), "On death 1 you will drop the following"),
					System.Array.IndexOf(s.Rows("lstDI"), "On death 2 you will drop the following") });
				s.Host.Check("chkDIOldMethod", false);
				s.Host.Dispatch(Clutch(0xF7B0, 1));
				Assert.Equal(1, s.Plugin.ClutchOfMiserAugs);
				s.Host.Click("btnDIPredict");
				// With one augmentation at level 60 the prediction answers with the same message
				// as at level 10.
				Assert.StartsWith("[EvviBex] You are either below level 11", s.LastChat());
				s.Host.Dispatch(Clutch(0x2CD, 1));
				Assert.Equal(2, s.Plugin.ClutchOfMiserAugs);
				s.Host.Dispatch(Clutch(0x2CD, 5));
				Assert.Equal(5, s.Plugin.ClutchOfMiserAugs);
			}
			using (Session s = new Session().Login(30)) {
				Valued(s, 2001, ObjectClass.Armor, "Worn Armor", 5000);
				s.Host.Object(2001).Longs[(int)LongValueKey.EquippedSlots] = 0x200;
				Valued(s, 2002, ObjectClass.Armor, "Bonded Armor", 5000);
				s.Host.Object(2002).Longs[(int)LongValueKey.Bonded] = 1;
				Valued(s, 2003, ObjectClass.Armor, "Cheap Armor", 10);
				Valued(s, 2004, ObjectClass.Armor, "Free Armor", 0);
				s.Host.Click("btnDIPredict");
				s.Answer();
				// The worn, bonded and zero-value items are left out; Cheap Armor's 10 shows as
				// 11.
				Assert.Equal(new[] { "On death 1 you will drop the following", "Cheap Armor (11)" }, s.Rows("lstDI"));
			}
			using (Session s = new Session().Login(10)) {
				s.Host.Click("btnDIPredict");
				Assert.StartsWith("[EvviBex] You are either below level 11", s.LastChat());
			}
		}
	}
}
