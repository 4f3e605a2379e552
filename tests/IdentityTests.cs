/*
 * Checks the identity answers of VER and REP, the status listings REP 8 and REP 9, and the bare
 * echo-and-END answer of commands with no output. The serial number is given to Host, so each test
 * can check that it comes back.
 */
using System.Collections.Generic;
using Xunit;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Tests
{
	public class IdentityTests
	{
		[Fact]
		public void VerAnswersWithInstrumentNameVersionAndSerial()
		{
			using (Host host = new Host(serialNumber: "some serial"))
			{
				// The VER line joins the instrument name, a version and the serial passed to Host.
				Assert.Equal(new[] { "VER", "VER Multiskan&FC 1.00.94 some serial", "VER END 0" }, host.Run("VER"));
			}
		}

		[Fact]
		public void RepReportsSerialAndInstrumentNameAndNothingWithoutItem()
		{
			using (Host host = new Host(serialNumber: "SN-42"))
			{
				Assert.Equal(new[] { "REP", "REP 0 SN-42", "REP END 0" }, host.Run("REP 0"));
				Assert.Equal(new[] { "REP", "REP 2 Multiskan&FC", "REP END 0" }, host.Run("REP 2"));
				Assert.Equal(new[] { "REP", "REP END 0" }, host.Run("REP"));
			}
		}

		[Fact]
		public void StatusReportsAndOtherCommandsAnswerWithEchoAndEnd()
		{
			using (Host host = new Host())
			{
				List<string> rep8 = host.Run("REP 8");
				// Twelve lines: the echo, ten status lines numbered 0 to 9, and END; only items 0,
				// 1 and 9 are checked.
				Assert.Equal(12, rep8.Count);
				Assert.Matches(@"^REP 8 0 \d+$", rep8[1]);
				Assert.Equal(new[] { "REP 8 1 1", "REP 8 9 1", "REP END 0" }, new[] { rep8[2], rep8[10], rep8[11] });
				Assert.Equal(new[] { "REP", "REP 9 0 0 0 50", "REP END 0" }, host.Run("REP 9"));
				foreach (string command in new[] { "PAR", "PIN", "POU", "XYZ" })
				{
					// Commands with no output, including an unknown one like XYZ, all answer with
					// only their echo and END 0.
					Assert.Equal(new[] { command, command + " END 0" }, host.Run(command));
				}
			}
		}
	}
}
