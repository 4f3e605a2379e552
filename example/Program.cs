using System;
using System.Text.RegularExpressions;
using System.Threading;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator.Example
{
	/// <summary>
	/// Plays the host's part: sends each line of standard input to the simulator, writes every
	/// response line to standard output, and waits for a command's END line before the next.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			ISimulator simulator = new MultiskanFCSimulator();
			AutoResetEvent commandEnded = new AutoResetEvent(false);
			simulator.NewResponse += (sender, e) =>
			{
				Console.Write(e.Message);
				if (Regex.IsMatch(e.Message, @"END \d+\s*$"))
				{
					commandEnded.Set();
				}
			};
			simulator.Start(0, simulator.SerialNumber);
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				simulator.SendCommand(line);
				commandEnded.WaitOne();
			}

			simulator.SaveSettings();
			simulator.Stop();
		}
	}
}
