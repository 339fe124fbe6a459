using System;

namespace Geometry
{
	/// <summary>
	/// A point in image pixels. A class, since points are shared and moved through their references.
	/// </summary>
	internal class Point2
	{
		internal Point2(double x, double y)
		{
			X = x;
			Y = y;
		}

		internal double X { get; set; }

		internal double Y { get; set; }

		/// <summary>
		/// These methods and the X and Y properties read and write the same values, and callers use
		/// both forms.
		/// </summary>
		internal double GetX()
		{
			return X;
		}

		internal double GetY()
		{
			return Y;
		}

		internal void SetX(double x)
		{
			X = x;
		}

		internal void SetY(double y)
		{
			Y = y;
		}

		/// <summary>
		/// The Euclidean distance to another point.
		/// </summary>
		internal double DistanceTo(Point2 other)
		{
			double dx = X - other.X, dy = Y - other.Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}
	}
}
