/*
 * Checks measurement runs. PLA, SEL and MPA set up the plate, selection and moving type; MEA or
 * SCA then return one data line per well between the echo and the END line. The Wells and Values
 * helpers pull the position and value fields out of those data lines, and the kinetic and
 * injected-result tests check timing fields and where the values come from.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Tests
{
	public class MeasurementTests
	{
		[Fact]
		public void MeaAndScaMeasureTheSelectedWellsInTheMovingOrder()
		{
			using (Host host = new Host())
			{
				// With these arguments, the expected well lists below cover rows 0 to 2 and
				// columns 0 and 1.
				Assert.Equal(new[] { "PLA", "PLA END 0" }, host.Run("PLA 0 0 0 0 3 2"));
				Assert.Equal(new[] { "SEL", "SEL END 0" }, host.Run("SEL 1 3 1 2"));
				Assert.Equal(new[] { "MPA", "MPA END 0" }, host.Run("MPA 5 1 0 4"));
				Assert.Equal(new[] { "FIL", "FIL END 0" }, host.Run("FIL 2"));

				List<string> lines = host.Run("MEA");
				Assert.Equal("MEA", lines[0]);
				Assert.Matches(@"^MEA [0-3]\.\d{4} \d+ 0 0 2 0$", lines[1]);
				// This is moving type 5's full order from the theory below with well 1,1 left out,
				// so the SEL above deselects exactly that well.
				Assert.Equal("0,0 1,0 0,1 1,2", Wells(lines));
				Assert.Equal("MEA END 0", lines.Last());

				lines = host.Run("SCA");
				Assert.StartsWith("SCA ", lines[1]);
				Assert.Equal("0,0 1,0 0,1 1,2", Wells(lines));
				Assert.Equal("SCA END 0", lines.Last());

				// A set bit past the last row, or a column past the plate, rejects the selection.
				host.Run("SEL 1 4");
				host.Run("SEL 3 1 1");
				// The same list as before shows that neither rejected SEL changed the earlier
				// selection.
				Assert.Equal("0,0 1,0 0,1 1,2", Wells(host.Run("MEA")));
			}
		}

		[Theory]
		[InlineData(1, "0,0 0,1 0,2 1,0 1,1 1,2")]
		[InlineData(2, "0,2 0,1 0,0 1,2 1,1 1,0")]
		[InlineData(3, "0,0 0,1 0,2 1,2 1,1 1,0")]
		[InlineData(4, "0,2 0,1 0,0 1,0 1,1 1,2")]
		[InlineData(5, "0,0 1,0 0,1 1,1 0,2 1,2")]
		[InlineData(6, "1,0 0,0 1,1 0,1 1,2 0,2")]
		[InlineData(7, "0,0 1,0 1,1 0,1 0,2 1,2")]
		[InlineData(8, "1,0 0,0 0,1 1,1 1,2 0,2")]
		[InlineData(9, "")]
		public void MovingTypeSetsTheWellOrder(int movingType, string wells)
		{
			using (Host host = new Host())
			{
				host.Run("PLA 0 0 0 0 3 2");
				host.Run("MPA " + movingType + " 1 0 4");
				Assert.Equal(wells, Wells(host.Run("MEA")));
			}
		}

		[Fact]
		public void KineticRunWaitsOutTheIntervalOrEndsWith100WhenItIsTooShort()
		{
			using (Host host = new Host())
			{
				host.Run("PLA 0 0 0 0 1 1");
				host.Run("MPA 1 2 20 4");
				List<string> lines = host.Run("MEA");
				// Six lines are expected: the echo, a data line, an SRE line, a second data line,
				// an SRE line and END.
				Assert.Equal(new[] { "SRE 3 19", "SRE 3 19", "MEA END 0" }, new[] { lines[2], lines[4], lines[5] });
				Assert.Equal(new[] { "0", "1" }, new[] { lines[1].Split(' ')[6], lines[3].Split(' ')[6] });
				Assert.Equal(20, int.Parse(lines[3].Split(' ')[2]) - int.Parse(lines[1].Split(' ')[2]));

				host.Run("MPA 1 2 1 11");
				lines = host.Run("MEA");
				// With these settings only four lines come back, the last ending with 100 instead
				// of 0.
				Assert.Equal(4, lines.Count);
				Assert.Equal("MEA END 100", lines[3]);
			}
		}

		[Fact]
		public void InjectedResultsComeFirstThenRandomValues()
		{
			using (Host host = new Host())
			{
				host.Run("PLA 0 0 0 0 3 1");
				host.Simulator.Controller.SetMeasurementResults(new[] { 9.5, 7.25 });
				// Injected values come out first and in order; once they run out, values are
				// expected to fall within 0 to 4.
				Assert.Equal(new[] { 9.5, 7.25 }, Values(host.Run("MEA")).Take(2));
				Assert.InRange(Values(host.Run("MEA")).Max(), 0, 4);

				host.Simulator.Controller.SetMeasurementResults(new[] { 9.5 });
				// Passing null is expected to drop the queued 9.5, since any value above 4 would
				// fail the range check below.
				host.Simulator.Controller.SetMeasurementResults(null);
				Assert.InRange(Values(host.Run("MEA")).Max(), 0, 4);
			}
		}

		/// <summary>
		/// "row,column" of each data line, in order.
		/// </summary>
		private static string Wells(List<string> lines)
		{
			// Skips the echo and END lines and joins fields 3 and 4 of each data line; e.g. "MEA
			// 1.2345 17 0 0 2 0" gives "0,0".
			return string.Join(" ", lines.Skip(1).Take(lines.Count - 2).Select(line => line.Split(' ')[3] + "," + line.Split(' ')[4]));
		}

		private static IEnumerable<double> Values(List<string> lines)
		{
			// Field 1 is parsed with the invariant culture, so the '.' decimal separator reads the
			// same under any locale.
			return lines.Skip(1).Take(lines.Count - 2).Select(line => double.Parse(line.Split(' ')[1], CultureInfo.InvariantCulture));
		}
	}
}
