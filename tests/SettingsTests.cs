/*
 * Checks that settings survive in the Host's folder: a filter saved under a chosen file name is
 * read back by a second simulator that loads the same folder. Without a file, default filters
 * apply; a null value removes a property, and an empty or null name throws.
 */
using System;
using System.IO;
using Xunit;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void SavedFiltersAreLoadedByANewSimulator()
		{
			// The folder is kept outside the first using block, so the second Host can start in
			// the same place.
			string folder;
			using (Host host = new Host())
			{
				folder = host.Folder;
				host.Simulator.SetProperty("ConfigurationFileName", "custom.ini");
				host.Run("DEF 8 490 F490");
				host.Simulator.SaveSettings();
			}

			Assert.True(File.Exists(Path.Combine(folder, "custom.ini")));
			using (Host host = new Host(folder))
			{
				// Starting alone does not read custom.ini; filter 8 is expected only after the
				// file name is set and LoadSettings is called.
				Assert.Null(FilterTests.Filter(host, 8));
				host.Simulator.SetProperty("ConfigurationFileName", "custom.ini");
				host.Simulator.LoadSettings();
				Assert.EndsWith(" F490", FilterTests.Filter(host, 8));
			}
		}

		[Fact]
		public void WithoutAFileTheDefaultFiltersApply()
		{
			using (Host host = new Host())
			{
				// Positions 1 to 3 hold the defaults, 405, 450 and 620.
				Assert.StartsWith("REP 4 1 405 ", FilterTests.Filter(host, 1));
				Assert.StartsWith("REP 4 2 450 ", FilterTests.Filter(host, 2));
				Assert.StartsWith("REP 4 3 620 ", FilterTests.Filter(host, 3));
			}
		}

		[Fact]
		public void NullValueRemovesAPropertyAndEmptyNameThrows()
		{
			using (Host host = new Host())
			{
				host.Simulator.SetProperty("ConfigurationFileName", "other.ini");
				host.Simulator.SetProperty("ConfigurationFileName", null);
				// After the null value removes it, GET returns null, and the save below falls back
				// to MultiskanFCSimulator.ini.
				Assert.Null(host.Simulator.GetProperty("ConfigurationFileName"));
				host.Run("DEF 8 490 F490");
				host.Simulator.SaveSettings();
				Assert.True(File.Exists(Path.Combine(host.Folder, "MultiskanFCSimulator.ini")));

				// An empty or a null property name is expected to throw ArgumentException.
				Assert.Throws<ArgumentException>(() => host.Simulator.SetProperty("", "x"));
				Assert.Throws<ArgumentException>(() => host.Simulator.GetProperty(null));
			}
		}
	}
}
