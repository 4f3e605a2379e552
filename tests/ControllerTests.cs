/*
 * Checks the controller hooks through a fresh Host per test, which starts the simulator on
 * construction and stops it in Dispose. Each test drives one hook, then sends plain commands and
 * reads the echo, data and END lines to see the effect.
 */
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
				// The handler keeps the text of the refused command, so the test can check that
				// CommunicationError carries the command itself.
				host.Simulator.CommunicationError += (sender, e) => refused = e.Message;
				host.Simulator.Controller.SetCommunicationError(true);
				// While the error is on, SendCommand is expected to return false and raise
				// CommunicationError instead of producing any response line.
				Assert.False(host.Simulator.SendCommand("VER"));
				Assert.Equal("VER", refused);

				host.Simulator.Controller.SetCommunicationError(false);
				// The refused VER was not queued, so REP's echo comes first.
				Assert.Equal(new[] { "REP", "REP END 0" }, host.Run("REP"));
				// Index 2 is the END line, because VER answers with its echo, an identity line and
				// then END.
				Assert.Equal("VER END 0", host.Run("VER")[2]);
			}
		}

		[Fact]
		public void VerResponseDelayHoldsBackTheVerLine()
		{
			using (Host host = new Host())
			{
				host.Simulator.Controller.SetVerResponseDelay(TimeSpan.FromMilliseconds(500));
				// The stopwatch starts before SendCommand, so the measured time covers the whole
				// delay on the VER line.
				Stopwatch stopwatch = Stopwatch.StartNew();
				host.Simulator.SendCommand("VER");
				Assert.Equal("VER", host.Next());
				// The echo comes at once, and this second line is the one the delay holds back.
				Assert.StartsWith("VER Multiskan", host.Next());
				// Sleep and Stopwatch may differ by a millisecond or so.
				Assert.True(stopwatch.ElapsedMilliseconds >= 495, stopwatch.ElapsedMilliseconds + " ms");
			}
		}

		[Fact]
		public void StatusHoldsUntilEakAndHighNextCommandStatusChangesOneLine()
		{
			using (Host host = new Host())
			{
				// Status 7 is expected in the END line of every command until EAK; EAK reports it
				// once as "EAK 7" and ends with 0 itself.
				host.Simulator.Controller.SetStatus(7);
				Assert.Equal("VER END 7", host.Run("VER")[2]);
				Assert.Equal(new[] { "REP", "REP END 7" }, host.Run("REP"));
				Assert.Equal(new[] { "EAK", "EAK 7", "EAK END 0" }, host.Run("EAK"));
				// The second EAK has no status line, which shows that the first EAK cleared the
				// status.
				Assert.Equal(new[] { "EAK", "EAK END 0" }, host.Run("EAK"));

				// Unlike SetStatus, this changes only the next command's END line, and the
				// following REP ends with 0 again.
				host.Simulator.Controller.SetNextCommandStatus(100);
				Assert.Equal(new[] { "REP", "REP END 100" }, host.Run("REP"));
				Assert.Equal(new[] { "REP", "REP END 0" }, host.Run("REP"));
			}
		}
	}
}
