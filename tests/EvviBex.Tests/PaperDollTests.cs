using Xunit;

namespace EvviBex.Tests {
	public class PaperDollTests {
		private static WorldObjectData Item(int id, int slots) {
			return new WorldObjectData { Id = id, EquipSlots = slots };
		}

		[Fact]
		public void RingsAndBraceletsTakeOneSideEachAndRemovalFreesIt() {
			PaperDoll doll = new PaperDoll();
			Assert.True(doll.Add(Item(1, 0xC0000)));
			Assert.True(doll.Add(Item(2, 0xC0000)));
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
			Assert.False(doll.Accepts(Item(2, 0x1)));
			Assert.False(doll.Accepts(Item(3, 0x800)));
			Assert.True(doll.Accepts(Item(4, 0x400)));
			doll.remove(2);
			Assert.True(doll.Accepts(Item(3, 0x800)));
		}
	}
}
