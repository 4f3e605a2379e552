using System;
using System.Diagnostics;
using Xunit;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Tests
{
	public class ControllerTests
	{
		[Fact]
		public void CommunicationErrorRefusesCommandsUntilSwitchedOff()
		{
			using (Host host = new Host())
			{
				string refused = null;
				host.Simulator.CommunicationError += (sender, e) => refused = e.Message;
				host.Simulator.Controller.SetCommunicationError(true);
				Assert.False(host.Simulator.SendCommand("VER"));
				Assert.Equal("VER", refused);

				host.Simulator.Controller.SetCommunicationError(false);
				// The refused VER was not queued, so REP's echo comes first.
				Assert.Equal(new[] { "REP", "REP END 0" }, host.Run("REP"));
				Assert.Equal("VER END 0", host.Run("VER")[2]);
			}
		}

		[Fact]
		public void VerResponseDelayHoldsBackTheVerLine()
		{
			using (Host host = new Host())
			{
				host.Simulator.Controller.SetVerResponseDelay(TimeSpan.FromMilliseconds(500));
				Stopwatch stopwatch = Stopwatch.StartNew();
				host.Simulator.SendCommand("VER");
				Assert.Equal("VER", host.Next());
				Assert.StartsWith("VER Multiskan", host.Next());
				Assert.True(stopwatch.ElapsedMilliseconds >= 500, stopwatch.ElapsedMilliseconds + " ms");
			}
		}
	}
}
