namespace Brimerel.MIP.Platform.Domain
{
	/// <summary>
	/// The measurement points of a plate: wellsX × wellPointsX columns by wellsY × wellPointsY
	/// rows, each either set or clear. All points are clear at first.
	/// </summary>
	public class MeasurementPointArray
	{
		private readonly bool[,] _points;
		private readonly int _wellPointsX;
		private readonly int _wellPointsY;

		public MeasurementPointArray(int wellsX, int wellsY, int wellPointsX, int wellPointsY)
		{
			_wellPointsX = wellPointsX;
			_wellPointsY = wellPointsY;
			_points = new bool[wellsX * wellPointsX, wellsY * wellPointsY];
		}

		public int MeasurementPointCountX => _points.GetLength(0);

		public int MeasurementPointCountY => _points.GetLength(1);

		public void SetAll()
		{
			SetAllValues(true);
		}

		public void ClearAll()
		{
			SetAllValues(false);
		}

		/// <summary>
		/// Sets one column of points, values[row] for each row; values past the last row are
		/// ignored.
		/// </summary>
		public void SetColumnValues(int column, bool[] values)
		{
			for (int row = 0; row < values.Length && row < MeasurementPointCountY; row++)
			{
				_points[column, row] = values[row];
			}
		}

		/// <summary>
		/// Whether any point of the well is set.
		/// </summary>
		public bool ContainsActiveMeasurementPoints(int wellX, int wellY)
		{
			for (int x = wellX * _wellPointsX; x < (wellX + 1) * _wellPointsX; x++)
			{
				for (int y = wellY * _wellPointsY; y < (wellY + 1) * _wellPointsY; y++)
				{
					if (_points[x, y])
					{
						return true;
					}
				}
			}

			return false;
		}

		private void SetAllValues(bool value)
		{
			for (int x = 0; x < MeasurementPointCountX; x++)
			{
				for (int y = 0; y < MeasurementPointCountY; y++)
				{
					_points[x, y] = value;
				}
			}
		}
	}
}
