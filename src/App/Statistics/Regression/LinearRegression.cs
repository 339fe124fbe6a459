namespace App.Statistics.Regression
{
	/// <summary>
	/// Least-squares straight-line fit over integer sample points.
	/// </summary>
	internal class LinearRegression
	{
		private int count = 0;
		private double sumX = 0d;
		private double sumY = 0d;
		private double sumXY = 0d;
		private double sumXX = 0d;
		private double sumYY = 0d;

		internal LinearRegression()
		{
		}

		/// <summary>
		/// Adds a sample point.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		internal void Add(int x, int y)
		{
			sumX += x;
			sumY += y;
			sumXY += x * y;
			sumXX += x * x;
			sumYY += y * y;
			count++;
		}

		/// <summary>
		/// Returns the slope of the fitted line.
		/// </summary>
		internal double GetSlope()
		{
			// For (0,1) and (1,3): (2*3 - 1*4) / (2*1 - 1) = 2.
			double numerator = count * sumXY - sumX * sumY;
			// Zero for under two points or all-equal x; the division then gives NaN or infinity
			// instead of throwing.
			double denominator = count * sumXX - sumX * sumX;
			double slope = numerator / denominator;
			return slope;
		}

		/// <summary>
		/// Returns the intercept of the fitted line.
		/// </summary>
		internal double GetIntercept()
		{
			// Same points: (1*4 - 3*1) / 1 = 1.
			double numerator = sumXX * sumY - sumXY * sumX;
			double denominator = count * sumXX - sumX * sumX;
			double intercept = numerator / denominator;
			return intercept;
		}
	}
}
