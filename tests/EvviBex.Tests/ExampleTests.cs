/*
 * Drives the example CommandReader with a scripted session of one command per line and checks its
 * output: the ID request, a drawn list row, the printed item and an error line for an unknown
 * command.
 */
using System.IO;
using EvviBex.Example;
using Xunit;

namespace EvviBex.Tests {
	public class ExampleTests {
		[Fact]
		public void TheCommandReaderLogsInAddsAnItemAndPrintsIt() {
			using (new Session()) {
				StringWriter output = new StringWriter();
				new CommandReader(output).Run(new StringReader(
					"login 1000 Alice acct Srv 60\ncreate 2001 1000 Armor Plate Hauberk\nset 2001 Value 700\n" +
					"select 2001\nclick btnGIAdd\ntab nbkMain 2\nshow lstGI\ncell lstGI 0 1\nbogus\n"));
				string text = output.ToString();
				Assert.Contains("RequestId: 2001", text);
				Assert.Contains("lstGI row 0: icon 100663296 | Plate Hauberk | icon 100667896", text);
				Assert.Contains("[EvviBex] Plate Hauberk : Value:700 (Last seen on Alice)", text);
				Assert.Contains("error: unknown command bogus", text);
			}
		}
	}
}
