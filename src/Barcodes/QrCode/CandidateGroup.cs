using System;
using System.Collections;
using System.Drawing;
using Geometry;
using Obralio.Bars;

namespace Barcodes.QrCode
{
	/// <summary>
	/// A QR finder-pattern candidate: a row edge and a column edge that cross the same 1:1:3:1:1 pattern.
	/// </summary>
	internal class CandidateGroup
	{
		private BarEdge rowEdge;
		private BarEdge columnEdge;
		private Point2 center;
		private bool used;

		/// <param name="debugger">Not used by the candidate</param>
		internal CandidateGroup(BarEdge rowEdge, BarEdge columnEdge, Diagnostics.DecoderDebugger debugger)
		{
			this.rowEdge = rowEdge;
			this.columnEdge = columnEdge;
			// The row edge's line runs along the pattern's left side, the column edge's just below it: half a pattern
			// in, the centre lines are x = sr * y + ir and y = sc * x + ic, and the centre is where they cross.
			double sr = rowEdge.GetSlope(), ir = rowEdge.GetIntercept() + rowEdge.Length() / 2.0;
			double sc = columnEdge.GetSlope(), ic = columnEdge.GetIntercept() - columnEdge.Length() / 2.0;
			// Substituting y = sc * x + ic into x = sr * y + ir gives x (1 - sr * sc) = sr * ic +
			// ir.
			double x = (sr * ic + ir) / (1 - sr * sc);
			center = new Point2(x, sc * x + ic);
		}

		/// <summary>The centre of the finder pattern, in pixels.</summary>
		internal Point2 GetCenter()
		{
			return center;
		}

		/// <summary>The module size in pixels: the pattern is 7 modules wide along rows and columns.</summary>
		internal double GetModuleSize()
		{
			// This is the average of both lengths over 7 modules, i.e. their sum over 14.
			return (rowEdge.Length() + columnEdge.Length()) / 14.0;
		}

		internal BarEdge GetRowEdge()
		{
			return rowEdge;
		}

		internal Rectangle GetBounds()
		{
			return Rectangle.Union(rowEdge.GetBounds(), columnEdge.GetBounds());
		}

		/// <summary>Whether the candidate already belongs to a decoded symbol.</summary>
		internal bool IsUsed()
		{
			return used;
		}

		internal void MarkUsed()
		{
			used = true;
		}

		/// <summary>
		/// The pre-filter for many candidates: the other one has about the same module size and lies at a finder
		/// distance of some QR version (14 modules for version 1 to 170 for version 40).
		/// </summary>
		/// <param name="candidates">All candidates (the test needs only the pair)</param>
		internal bool MayPairWith(CandidateGroup other, ArrayList candidates)
		{
			double module = GetModuleSize(), modules = center.DistanceTo(other.center) / module;
			// Module sizes must differ by under a third, and the 12 to 175 range leaves a margin
			// around 14 to 170. The candidates list is not read, so null is accepted.
			return Math.Abs(other.GetModuleSize() - module) * 3 < module && modules > 12 && modules < 175;
		}

		/// <summary>
		/// Whether this candidate is the top-left finder A of a QR symbol whose top-right finder is b and bottom-left
		/// c: matching module sizes, legs AB and AC of about equal length and perpendicular, and c clockwise from b
		/// (a mirrored symbol fails).
		/// </summary>
		/// <returns>1 for a finder triple, 0 otherwise</returns>
		internal int FormsTriple(CandidateGroup b, CandidateGroup c)
		{
			if (!MayPairWith(b, null) || !MayPairWith(c, null))
			{
				return 0;
			}
			double bx = b.center.X - center.X, by = b.center.Y - center.Y, cx = c.center.X - center.X, cy = c.center.Y - center.Y;
			double lb = Math.Sqrt(bx * bx + by * by), lc = Math.Sqrt(cx * cx + cy * cy);
			// The legs must differ by under a tenth of their sum, and the cosine between them must
			// be under 0.2, an angle of about 78 to 102 degrees.
			bool square = Math.Abs(lb - lc) * 10 < lb + lc && Math.Abs(bx * cx + by * cy) < lb * lc / 5;
			// With y pointing down, a positive cross product puts c clockwise from b.
			return square && bx * cy - by * cx > 0 ? 1 : 0;
		}
	}
}
