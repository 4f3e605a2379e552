/*
 * Checks how filters are added, changed and removed with DEF and PUT. The REP 4 listing and GET
 * FILTER_n are read back to see the result; the shared Filter helper is reused by the settings
 * tests.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Tests
{
	public class FilterTests
	{
		/// <summary>
		/// A fixed identifier, written with PUT and expected back verbatim from GET.
		/// </summary>
		private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

		[Fact]
		public void DefAddsChangesAndDeletesFilters()
		{
			using (Host host = new Host())
			{
				Assert.Equal(new[] { "DEF", "DEF END 0" }, host.Run("DEF 5 540 A540"));
				// The position 5 line carries 540, 0.0, a date and time stamp and the name A540.
				Assert.Matches(@"^REP 4 5 540 0\.0 \d\d\.\d\d\.\d{4} \d\d:\d\d A540$", Filter(host, 5));

				host.Run("DEF 5 560 B560");
				Assert.Matches(@"^REP 4 5 560 0\.0 .* B560$", Filter(host, 5));
				// GET returns a 36-character identifier, the name and the number, separated by
				// '|'.
				Assert.Matches(@"^GET FILTER_5=[0-9a-f-]{36}\|B560\|560$", host.Run("GET FILTER_5")[1]);

				host.Run("DEF 5 0");
				Assert.Null(Filter(host, 5));
				// With no filter at position 5, GET answers with only its echo and END.
				Assert.Equal(new[] { "GET", "GET END 0" }, host.Run("GET FILTER_5"));
			}
		}

		[Fact]
		public void PutWritesAndRemovesFiltersAndIgnoresEmptyValue()
		{
			using (Host host = new Host())
			{
				Assert.Equal(new[] { "PUT", "PUT END 0" }, host.Run("PUT FILTER_6=" + Id + "|P600|600|1"));
				// PUT sends four '|' fields, but GET returns only the first three.
				Assert.Equal("GET FILTER_6=" + Id + "|P600|600", host.Run("GET FILTER_6")[1]);

				host.Run("PUT FILTER_6=" + Id + "|P600|0|1");
				// A number of 0 in PUT removes the filter, as DEF 5 0 does.
				Assert.Null(Filter(host, 6));

				host.Run("PUT FILTER_7=" + Id + "|P700|700|1");
				host.Run("PUT FILTER_7=00000000-0000-0000-0000-000000000000|P700|700|1");
				Assert.Null(Filter(host, 7));

				// The whole listing is kept so that the one after the next PUT can be compared
				// with it line for line.
				List<string> before = host.Run("REP 4");
				host.Run("PUT FILTER_1=");
				Assert.Equal(before, host.Run("REP 4"));
			}
		}

		/// <summary>
		/// The REP 4 line of the filter at a position, or null.
		/// </summary>
		internal static string Filter(Host host, int position)
		{
			// The trailing space keeps position 1 from matching lines for position 10 and above,
			// e.g. "REP 4 10 …".
			return host.Run("REP 4").FirstOrDefault(line => line.StartsWith("REP 4 " + position + " "));
		}
	}
}
