/*
 * Checks the commands that act on the simulated device: temperature, shaking, timers and abort.
 * Each test reads whole answers with Host.Run, or uses SendCommand followed by ReadToEnd and Next
 * when commands are queued behind a running timer, so the order of lines shows which commands ran
 * and when.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Tests
{
	public class DeviceTests
	{
		[Fact]
		public void TemSetsAndReportsTheTemperature()
		{
			using (Host host = new Host())
			{
				Assert.Equal(new[] { "TEM", "TEM 375 375 375 375 375", "TEM END 0" }, host.Run("TEM 375"));
				// Asking for 0 is expected to report 200 in all five fields, not 0.
				Assert.Equal("TEM 200 200 200 200 200", host.Run("TEM 0")[1]);

				// The third argument starts unprompted reports, e.g. every 5 ticks.
				host.Run("TEM 375 0 5");
				// These lines are read with Next without sending a command, so they can only be
				// the unprompted reports.
				Assert.Equal("TEM 375 375 375 375 375", host.Next());
				Assert.Equal("TEM 375 375 375 375 375", host.Next());
			}
		}

		[Fact]
		public void ShaReportsItsDuration()
		{
			using (Host host = new Host())
			{
				// A positive duration adds one SRE line that repeats the duration; with 0, only
				// the echo and END come back.
				Assert.Equal(new[] { "SHA", "SRE 5 20", "SHA END 0" }, host.Run("SHA 20"));
				Assert.Equal(new[] { "SHA", "SHA END 0" }, host.Run("SHA 0"));
			}
		}

		[Fact]
		public void WaiSetsTimersAndHoldsBackLaterCommandsUntilTheyExpire()
		{
			using (Host host = new Host())
			{
				// A two-argument WAI only sets timer 2, answering with its echo and END at once.
				Assert.Equal(new[] { "WAI", "WAI END 0" }, host.Run("WAI 2 50"));
				host.Simulator.SendCommand("WAI 2");
				host.Simulator.SendCommand("REP");
				List<string> lines = host.ReadToEnd();
				Assert.Equal("WAI", lines[0]);
				// The remaining time reported for timer 2 must lie between 0 and the 50 it was set
				// to.
				Assert.InRange(int.Parse(lines[1].Substring("WAI 2 ".Length)), 0, 50);
				Assert.Equal("WAI END 0", lines.Last());
				// REP was sent right after WAI 2 but must not appear before WAI's END line; the
				// next read shows that it ran afterwards.
				Assert.DoesNotContain("REP", lines);
				Assert.Equal(new[] { "REP", "REP END 0" }, host.ReadToEnd());

				host.Run("WAI 3 0");
				// Waiting on timer 3, set to 0, is expected to end with status 100.
				Assert.Equal(new[] { "WAI", "WAI END 100" }, host.Run("WAI 3"));

				// A command that fails on its arguments answers only its echo; later ones still run.
				host.Simulator.SendCommand("FIL");
				host.Simulator.SendCommand("WAI 7");
				// Run reads up to the first END line, so the echoes of FIL and WAI 7 land in the
				// same list ahead of REP's lines.
				Assert.Equal(new[] { "FIL", "WAI", "REP", "REP END 0" }, host.Run("REP"));
			}
		}

		[Fact]
		public void AbortEndsARunningShakeDropsQueuedCommandsAndClearsTheStatus()
		{
			using (Host host = new Host())
			{
				// A running timer holds SHA and REP 2 in the queue until it expires.
				host.Simulator.Controller.SetStatus(7);
				host.Run("WAI 1 50");
				host.Simulator.SendCommand("WAI 1");
				host.Simulator.SendCommand("SHA 1000");
				host.Simulator.SendCommand("REP 2");
				// The status set to 7 shows up in the END line of the held WAI.
				Assert.Equal("WAI END 7", host.ReadToEnd().Last());
				Assert.Equal("SHA", host.Next());
				Assert.Equal("SRE 5 1000", host.Next());

				Stopwatch stopwatch = Stopwatch.StartNew();
				host.Simulator.Abort();
				// Abort is expected to end the shake at once with the old status, and then to
				// answer with its own ABO END as a separate block.
				Assert.Equal(new[] { "SHA END 7" }, host.ReadToEnd());
				Assert.Equal(new[] { "ABO END 0" }, host.ReadToEnd());
				Assert.InRange(stopwatch.ElapsedMilliseconds, 0, 5000);
				// REP 2 would have answered with an instrument-name line first, so this block
				// shows that the queued REP 2 was dropped, and END 0 shows that the status was
				// cleared.
				Assert.Equal(new[] { "REP", "REP 0 SN-TEST", "REP END 0" }, host.Run("REP 0"));
			}
		}
	}
}
