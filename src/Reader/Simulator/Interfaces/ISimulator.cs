using System;
using Brimerel.MIP.Platform.Common;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
	/// <summary>
	/// A simulated device as the host sees it: commands go in through SendCommand, each response
	/// line comes back through NewResponse.
	/// </summary>
	public interface ISimulator
	{
		event EventHandler<CommunicationMessageEventArgs> CommunicationError;

		event EventHandler<CommunicationMessageEventArgs> NewResponse;

		short ProductId { get; }

		string SerialNumber { get; }

		ISimulatorController Controller { get; }

		bool Start(short productId, string serialNumber);

		void Stop();

		bool SendCommand(string command);

		bool Abort();

		void SetProperty(string name, string value);

		string GetProperty(string name);

		void LoadSettings();

		void SaveSettings();
	}
}
