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
				Assert.Equal(new[] { "VER", "VER Multiskan&FC 1.00.94 some serial", "VER END 0" }, host.Run("VER"));
			}
		}
	}
}
