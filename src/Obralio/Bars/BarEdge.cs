using System;
using System.Collections;
using System.Drawing;
using Geometry;

namespace Obralio.Bars
{
	/// <summary>
	/// A start or end pattern of a code, gathered from the scan lines that cross it.
	/// </summary>
	internal class BarEdge
	{
		/// <summary>ResolveEdges type: link the edges found along rows.</summary>
		internal const int Horizontal = 0;
		/// <summary>ResolveEdges type: link the edges found along columns.</summary>
		internal const int Vertical = 1;

		private int orientation;
		private int type;
		private int threshold;
		private bool startEdge;
		private double unit;
		private int elementCount;
		private Diagnostics.DecoderDebugger debugger;
		private ArrayList rectangles = new ArrayList();
		private Rectangle bounds;
		private int widthSum;
		private ArrayList linkedEdges;
		private LineSegment line;

		/// <summary>Pair value times 100 plus checksum (RSS finder edges).</summary>
		internal int Value;

		/// <summary>
		/// Creates an edge from the first scan line that crosses the pattern.
		/// </summary>
		/// <param name="orientation">Scan angle: 90 (+x), 180 (+y), 270 (-x), 360 (-y)</param>
		/// <param name="type">The pattern value the decoder matched</param>
		/// <param name="first">The pattern's pixels on the first line</param>
		/// <param name="isStart">True for a start edge, false for an end edge</param>
		/// <param name="unit">The decoder's bar or space unit</param>
		/// <param name="elementCount">The number of runs in the pattern</param>
		/// <param name="threshold">The grey threshold of the pass</param>
		internal BarEdge(int orientation, int type, Rectangle first, bool isStart, double unit, int elementCount, int threshold, Diagnostics.DecoderDebugger debugger)
		{
			// bounds starts as the first rectangle, so the union in ApplyConsolidationWith leaves
			// it unchanged. The edge always holds at least one line, which Length divides by.
			this.orientation = orientation;
			this.type = type;
			this.startEdge = isStart;
			this.unit = unit;
			this.elementCount = elementCount;
			this.threshold = threshold;
			this.debugger = debugger;
			bounds = first;
			ApplyConsolidationWith(first);
		}

		/// <summary>
		/// Creates the end edge of an EAN/UPC supplement from its start edge: the same lines, moved across the digits.
		/// </summary>
		internal BarEdge(int digitCount, BarEdge startEdge)
			: this(startEdge.orientation, digitCount, startEdge.bounds, false, startEdge.unit, startEdge.elementCount, startEdge.threshold, startEdge.debugger)
		{
			// The start edge covers the guard and the first digit: 11 of the 20 or 47 modules.
			int shift = startEdge.Length() * ((digitCount == 2 ? 20 : 47) - 11) / 11;
			// The chained constructor added the start's bounds as one line. Clearing and re-adding
			// gives this edge its own list, so moving it leaves the start edge where it is.
			rectangles.Clear();
			widthSum = 0;
			foreach (Rectangle rect in startEdge.rectangles)
			{
				ApplyConsolidationWith(rect);
			}
			// With Length 22, two digits shift 22 * 9 / 11 = 18 pixels and five digits 22 * 36 /
			// 11 = 72. Multiplying first keeps the division from rounding the ratio away.
			int dx = orientation == 90 ? shift : orientation == 270 ? -shift : 0;
			int dy = orientation == 180 ? shift : orientation == 360 ? -shift : 0;
			Offset(dx, dy);
		}

		internal int GetOrientation()
		{
			return orientation;
		}

		/// <summary>The pattern value the decoder matched.</summary>
		internal int GetPatternValue()
		{
			return type;
		}

		internal int GetThreshold()
		{
			return threshold;
		}

		/// <summary>The mean pixel width of the pattern along the scan lines.</summary>
		internal int Length()
		{
			// Integer mean: widths 10, 11 and 12 give 11.
			return widthSum / rectangles.Count;
		}

		internal ArrayList GetRectangles()
		{
			return rectangles;
		}

		internal Rectangle GetBounds()
		{
			return bounds;
		}

		private bool IsRowEdge()
		{
			return orientation == 90 || orientation == 270;
		}

		/// <summary>Position of a rectangle along the scan line.</summary>
		private int Along(Rectangle rect)
		{
			return IsRowEdge() ? rect.X : rect.Y;
		}

		/// <summary>Position of a rectangle across the scan lines: its line.</summary>
		private int Across(Rectangle rect)
		{
			return IsRowEdge() ? rect.Y : rect.X;
		}

		private Rectangle Last()
		{
			return (Rectangle)rectangles[rectangles.Count - 1];
		}

		/// <summary>The extent of the edge across its scan lines.</summary>
		internal int GetSpan()
		{
			return IsRowEdge() ? bounds.Height : bounds.Width;
		}

		/// <summary>
		/// Whether a pattern found on a later line continues this edge: close to the last line (strict edges: within a
		/// quarter pattern width, so that a like pattern further on starts its own edge), at about the same place.
		/// </summary>
		internal bool ConsolidatesWith(Rectangle rect, bool strict)
		{
			Rectangle last = Last();
			int gap = Across(rect) - Across(last);
			int shift = Math.Abs(Along(rect) - Along(last));
			// gap > 0 accepts only lines after the last one. With Length 40, a strict edge accepts
			// gaps up to 10 and shifts up to 5; a loose one accepts gaps up to 40 and shifts up to
			// 10.
			return gap > 0 && gap <= Length() / (strict ? 4 : 1) && shift <= Length() / (strict ? 8 : 4);
		}

		/// <summary>Adds one scan line's pattern to the edge.</summary>
		internal void ApplyConsolidationWith(Rectangle rect)
		{
			rectangles.Add(rect);
			widthSum += IsRowEdge() ? rect.Width : rect.Height;
			bounds = Rectangle.Union(bounds, rect);
			// Dropping the fitted line makes GetLine refit it with the new rectangle.
			line = null;
		}

		/// <summary>Whether the edge is still open at the given line: its last line is at most a pattern width before it.</summary>
		internal bool IsOpenAt(int scanLine)
		{
			return scanLine - Across(Last()) <= Length();
		}

		/// <summary>Whether the pattern of this edge can belong to the symbology.</summary>
		internal bool SupportsSymbology(Symbologies symbology)
		{
			if (symbology == Symbologies.Plus2 || symbology == Symbologies.Plus5)
			{
				// The add-ons take only 7-run patterns; every other symbology takes any edge.
				return elementCount == 7;
			}
			return true;
		}

		internal void ClearLinks()
		{
			linkedEdges = null;
		}

		internal void LinkTo(BarEdge other)
		{
			// Duplicates are kept, and GetLink returns whichever edge was added first.
			AddLinkedEdge(other);
		}

		/// <summary>The first edge linked to this one, or null.</summary>
		internal BarEdge GetLink()
		{
			return linkedEdges == null ? null : (BarEdge)linkedEdges[0];
		}

		internal ArrayList GetLinkedEdges()
		{
			return linkedEdges;
		}

		internal void AddLinkedEdge(BarEdge other)
		{
			if (linkedEdges == null)
			{
				linkedEdges = new ArrayList();
			}
			linkedEdges.Add(other);
		}

		/// <summary>
		/// Whether this start edge and the end edge can bound one code: same scan angle and threshold, the end
		/// after the start along the scan (a Patch code's at the same place), and lines in common.
		/// </summary>
		internal bool MatchesEdge(BarEdge other, Symbologies symbology, int type, Diagnostics.DecoderDebugger debugger)
		{
			if (other.orientation != orientation || other.threshold != threshold || !startEdge || other.startEdge)
			{
				return false;
			}
			Rectangle a = bounds, b = other.bounds;
			if (symbology == Symbologies.Patch)
			{
				// A patch code is one pattern, found as a start and an end edge on the same lines.
				return a == b;
			}
			// The 1-pixel allowance lets the end pattern share a pixel with the start along the
			// scan. Across the scan, the two must overlap by at least one line. Any orientation
			// not listed is handled as 360.
			switch (orientation)
			{
				case 90:
					return b.Left >= a.Right - 1 && b.Top < a.Bottom && a.Top < b.Bottom;
				case 270:
					return b.Right <= a.Left + 1 && b.Top < a.Bottom && a.Top < b.Bottom;
				case 180:
					return b.Top >= a.Bottom - 1 && b.Left < a.Right && a.Left < b.Right;
				default:
					return b.Bottom <= a.Top + 1 && b.Left < a.Right && a.Left < b.Right;
			}
		}

		/// <summary>
		/// The edge's own line, along the outer side of the pattern from its first to its last scan line (fitted
		/// through all of them): where a start pattern begins and where an end pattern ends, in scan order. The
		/// RSS decoders read the characters beside their finders from it. Callers may extend it.
		/// </summary>
		internal LineSegment GetLine()
		{
			if (line == null)
			{
				// Fit along = slope * across + intercept through the outer sides of the patterns.
				bool low = startEdge == (orientation == 90 || orientation == 180);
				double n = rectangles.Count, sa = 0, sc = 0, scc = 0, sac = 0;
				foreach (Rectangle rect in rectangles)
				{
					double c = Across(rect), a = Along(rect) + (low ? 0 : IsRowEdge() ? rect.Width : rect.Height);
					sa += a; sc += c; scc += c * c; sac += a * c;
				}
				double d = n * scc - sc * sc;
				double slope = d == 0 ? 0 : (n * sac - sa * sc) / d;
				double intercept = (sa - slope * sc) / n;
				// An edge of one line still gets a segment of some length (a pixel across), as its callers project onto it.
				double first = Across((Rectangle)rectangles[0]), last = Math.Max(Across(Last()), first + 1);
				line = IsRowEdge()
					? new LineSegment(slope * first + intercept, first, slope * last + intercept, last)
					: new LineSegment(first, slope * first + intercept, last, slope * last + intercept);
			}
			return line;
		}

		/// <summary>The slope of the edge's line: dx/dy for row edges, dy/dx for column edges.</summary>
		internal double GetSlope()
		{
			LineSegment l = GetLine();
			double da = IsRowEdge() ? l.EndX() - l.StartX() : l.EndY() - l.StartY();
			double dc = IsRowEdge() ? l.EndY() - l.StartY() : l.EndX() - l.StartX();
			// A segment with no extent across gives slope 0.
			return dc == 0 ? 0 : da / dc;
		}

		/// <summary>The intercept of the edge's line, with GetSlope.</summary>
		internal double GetIntercept()
		{
			LineSegment l = GetLine();
			return IsRowEdge() ? l.StartX() - GetSlope() * l.StartY() : l.StartY() - GetSlope() * l.StartX();
		}

		internal Point2 GetStartPoint()
		{
			return GetLine().StartPoint();
		}

		internal Point2 GetEndPoint()
		{
			return GetLine().EndPoint();
		}

		/// <summary>Moves the edge, its lines and its line segment.</summary>
		internal void Offset(int dx, int dy)
		{
			// The line is fitted before the rectangles move and then translated with them, so it
			// stays on their outer side.
			GetLine().Translate(dx, dy); // fitted first, if need be, from the lines where they are now
			for (int i = 0; i < rectangles.Count; ++i)
			{
				Rectangle rect = (Rectangle)rectangles[i];
				// Rectangle is a struct, so the moved copy must be stored back into the list.
				rect.Offset(dx, dy);
				rectangles[i] = rect;
			}
			bounds.Offset(dx, dy);
		}

		/// <summary>
		/// Traces each line of the edge again across the pattern and drops the lines where fewer runs than the
		/// pattern holds are found.
		/// </summary>
		internal void Retrace(BarReader reader, int[] runs, bool strict, Diagnostics.DecoderDebugger debugger)
		{
			ArrayList kept = new ArrayList();
			foreach (Rectangle rect in rectangles)
			{
				int runCount = IsRowEdge()
					? reader.TraceLine(rect.Left, rect.Top, rect.Right - 1, rect.Top, runs, threshold, threshold)
					: reader.TraceLine(rect.Left, rect.Top, rect.Left, rect.Bottom - 1, runs, threshold, threshold);
				// A strict retrace needs every run of the pattern; a loose one allows one run
				// missing.
				if (runCount >= (strict ? elementCount : elementCount - 1))
				{
					kept.Add(rect);
				}
			}
			// When no line passes, the edge keeps all its lines. Otherwise the bounds shrink to
			// the kept lines and the line is refitted.
			if (kept.Count > 0)
			{
				rectangles = new ArrayList();
				widthSum = 0;
				bounds = (Rectangle)kept[0];
				foreach (Rectangle rect in kept)
				{
					ApplyConsolidationWith(rect);
				}
			}
		}
	}
}
