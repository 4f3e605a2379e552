using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Xunit;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Tests
{
	/// <summary>
	/// Plays the host's part in tests: a started simulator whose settings lie in a temporary
	/// folder, and the response lines it has sent, without their newline.
	/// </summary>
	internal sealed class Host : IDisposable
	{
		private static readonly TimeSpan LineTimeout = TimeSpan.FromSeconds(30);
		private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

		public Host(string folder = null, string serialNumber = "SN-TEST")
		{
			Folder = folder ?? Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Simulator.SetProperty("ConfigurationFileFolderPath", Folder);
			Simulator.NewResponse += (sender, e) => _lines.Add(e.Message.TrimEnd('\n'));
			Simulator.Start(0, serialNumber);
		}

		public ISimulator Simulator { get; } = new MultiskanFCSimulator();

		public string Folder { get; }

		public string Next()
		{
			Assert.True(_lines.TryTake(out string line, LineTimeout), "no response line came");
			return line;
		}

		/// <summary>
		/// Sends a command and returns its lines up to and including the first END line.
		/// </summary>
		public List<string> Run(string command)
		{
			Simulator.SendCommand(command);
			return ReadToEnd();
		}

		public List<string> ReadToEnd()
		{
			List<string> lines = new List<string>();
			do
			{
				lines.Add(Next());
			}
			while (!Regex.IsMatch(lines[lines.Count - 1], @" END \d+$"));

			return lines;
		}

		public void Dispose()
		{
			Simulator.Stop();
		}
	}
}
