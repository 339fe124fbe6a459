/*
 * Holds a mutable integer point, measures its distance to another point and formats it as text.
 */
namespace Geometry
{
	/// <summary>
	/// The X and Y setters change the instance in place, so every holder of the same reference sees
	/// the change.
	/// </summary>
	internal class Coordinate
	{
		private int x ;
		private int y ;

		// ----------------------------------------------------------------

		private Coordinate()
		{
		}

		// ----------------------------------------------------------------

		internal Coordinate(int xx, int yy)
		{
			this.x = xx ;
			this.y = yy ;
		}

		// ----------------------------------------------------------------

		internal int X
		{
			get { return x ; }
			set { x = value ; }
		}

		// ----------------------------------------------------------------

		internal int Y
		{
			get { return y ; }
			set { y = value ; }
		}

		// ----------------------------------------------------------------

		internal double DistanceTo(Coordinate other)
		{
			// The distance comes from Point2, built from both points' x and y; a null other throws
			// NullReferenceException.
			Geometry.Point2 from = new Geometry.Point2(x, y) ;
			Geometry.Point2 to = new Geometry.Point2(other.x, other.y) ;
			return from.DistanceTo(to) ;
		}

		// ----------------------------------------------------------------

		public string Format()
		{
			// Joins x and y between three decoded text fragments.
			return string.Concat(
				TextHelpers.DecodeBase64Text("KAA="),
				x,
				TextHelpers.DecodeBase64Text("LAA="),
				y,
				TextHelpers.DecodeBase64Text("KQA=")) ;
		}

		// ----------------------------------------------------------------
	}
}
