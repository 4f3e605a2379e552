namespace Brimerel.MIP.Platform.Domain
{
	/// <summary>
	/// One measured value of a well.
	/// </summary>
	public class MeasurementResult
	{
		public MeasurementResult(double value, bool isOverflow)
		{
			Value = value;
			IsOverflow = isOverflow;
		}

		public double Value { get; }

		public bool IsOverflow { get; }
	}
}
