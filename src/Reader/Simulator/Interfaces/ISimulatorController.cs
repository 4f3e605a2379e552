using System;
using System.Collections.Generic;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
	/// <summary>
	/// Lets a test harness steer a simulator: injected results, status codes and faults.
	/// </summary>
	public interface ISimulatorController
	{
		void SetMeasurementResults(IEnumerable<double> values);

		void SetStatus(int statusCode);

		void SetNextCommandStatus(int statusCode);

		void SetCommunicationError(bool enable);

		void SetVerResponseDelay(TimeSpan duration);
	}
}
