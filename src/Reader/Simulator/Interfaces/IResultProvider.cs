using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.Simulator.Interfaces
{
	public interface IResultProvider
	{
		/// <summary>
		/// The next result, or null when there is none left.
		/// </summary>
		MeasurementResult GetResult();
	}
}
