using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class SettingsTests {
		[Fact]
		public void EveryCheckBoxIsSavedAndReadBackAtTheNextLogin() {
			using (Session s = new Session().Login()) {
				string[] boxes = { "chkISAutoAddAll", "chkISAutoAddWorn", "chkISCanBeInBoth", "chkISNeverDrawUnfiltered",
					"chkISRemoveFromBoth", "chkSquelchNpcTell", "chkTCAssumeCS", "chkTCAssumeLevel8", "chkTCIgnoreCantrips",
					"chkTCIgnoreCantripsForCmp", "chkTCShowBaseProts", "chkDIOldMethod" };
				foreach (string box in boxes) s.Host.Check(box, true);
				s.Host.Check("chkLowManaAlert", false);
				s.Host.Choose("choOutputAs", 6);
				s.Relog();
				foreach (string box in boxes) Assert.True(s.Host.Control<CheckBoxWrapper>(box).Checked, box);
				Assert.False(s.Host.Control<CheckBoxWrapper>("chkLowManaAlert").Checked);
				Assert.Equal(6, s.Host.Control<ChoiceWrapper>("choOutputAs").Selected);
			}
		}
	}
}
