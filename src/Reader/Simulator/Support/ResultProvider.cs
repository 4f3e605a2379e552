using System.Collections.Concurrent;
using System.Collections.Generic;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Simulator.Interfaces;

namespace Brimerel.MIP.Reader.Simulator.Support
{
	/// <summary>
	/// Hands out the given values in order, one a call, then null.
	/// </summary>
	public class ResultProvider : IResultProvider
	{
		private readonly ConcurrentQueue<double> _results = new ConcurrentQueue<double>();

		public void SetResults(IEnumerable<double> values)
		{
			foreach (double value in values)
			{
				_results.Enqueue(value);
			}
		}

		public MeasurementResult GetResult()
		{
			if (_results.TryDequeue(out double value))
			{
				return new MeasurementResult(value, isOverflow: false);
			}

			return null;
		}
	}
}
