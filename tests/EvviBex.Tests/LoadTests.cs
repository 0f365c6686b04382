using System.IO;
using Xunit;

namespace EvviBex.Tests {
	public class LoadTests {
		[Fact]
		public void LoginCreatesTheSettingsFolderDatabaseAndCharacter() {
			using (Session s = new Session().Login()) {
				Assert.True(File.Exists(Path.Combine(s.Folder, "Srv.sqlite")));
				Assert.Equal(new[] { "Alice" }, s.Host.Control<Decal.Adapter.Wrappers.ChoiceWrapper>("choCISelectChar").Text);
				Assert.Equal(7, s.Host.Control<Decal.Adapter.Wrappers.ListWrapper>("lstTCP").RowCount);
				Assert.Contains("[EvviBex] Inventory loaded: 0 items.", s.Chat());
				s.Logoff();
				Assert.True(File.Exists(Path.Combine(s.Folder, "acct.xml")));
			}
		}
	}
}
