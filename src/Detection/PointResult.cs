using System.Drawing;
using Geometry;

namespace Detection {
// ---------------------------------------------------------------------------
/// <summary>
///		A located point with the bar it belongs to.
/// </summary>
// ---------------------------------------------------------------------------
internal class PointResult {

	private Point location;
	private Point2 bar;

	internal PointResult (Point p) {
		location = p;
	}

	internal void SetBar (Point2 bar) {
		this.bar = bar;
	}

	internal Point GetLocation () {
		return location;
	}

	/// <summary>
	/// Returns whatever SetBar last stored; before any SetBar call this is the field's default
	/// value.
	/// </summary>
	internal Point2 GetBar () {
		return bar;
	}
}

}
