/*
 * Finds a candidate barcode quadrilateral from a blob of points. Each point either goes to the
 * edge tracker or updates eight extreme points: the leftmost, rightmost, topmost and bottommost
 * points, plus the points extreme along x+y and x-y. After the tracker accepts the blob,
 * FindCorners picks the longest pair of opposite extremes as a diagonal. It tests the remaining
 * extremes for a near right angle, then completes a parallelogram. TryAddCandidates puts up to two
 * such polygons on a shared list, one on this object and one on a shallow copy.
 */
namespace Barcodes.Localization
{

	using System;
	using System.Collections;

	using Geometry;
	using Scanning.Shapes;


	internal class SymbolLocator
	{
		/// <summary>
		/// Set only by FindCorners, when an accepted side ratio is below 1.5, and never cleared;
		/// Reset does not touch it.
		/// </summary>
		private bool isSkewed = false;

		private Diagnostics.DecoderDebugger debugger;

		private int minX;                                     // left side
		private int leftY;                                    //  y-coordinate where the x-value is the leftmost
		private int topX;                                     //  x-coordinate where the y-value is the lowest
		private int maxX;                                     // right side
		private int rightY;                                   //  y-coordinate where the x-value is the rightmost
		private int bottomX;                                  //  x-coordinate where the y-value is the highest
		private int minY;                                     // top side
		private int maxY;                                     // bottom side
		private int topLeftX;                                 // top left on image, min(x + y)
		private int topLeftY;
		private int topRightX;                                // top right on image, max(x - y)
		private int topRightY;
		private int bottomRightX;                             // bottom right on image, max(x + y)
		private int bottomRightY;
		private int bottomLeftX;                              // bottom left on image, min(x - y)
		private int bottomLeftY;
		private int pointCount;
		private int minWidth;
		private int minHeight;

		private PolygonShape candidate;

		private Barcodes.Tracking.BarEdgeTracker edgeTracker;

		internal SymbolLocator(Barcodes.Tracking.BarEdgeTracker tracker, Diagnostics.DecoderDebugger debugger)
		{
			edgeTracker = tracker;
			this.debugger = debugger;

			Initialize();
		}

		private void Reset()
		{
			minX = int.MaxValue;
			// Together with the int.MaxValue starts, any first value of x or y replaces these
			// bounds, so GetWidth and GetHeight are meaningful only after at least one point.
			maxX = -2147483647;
			minY = int.MaxValue;
			maxY = -2147483647;

			pointCount = 0;
			// The minimum sizes start at 100 and can only shrink through SetMinWidth and
			// SetMinHeight.
			minWidth = 100;
			minHeight = 100;
		}

		/// <summary>
		/// Calling this again resets the bounds and the count so the locator can be reused; the
		/// corner fields and the candidate keep their old values.
		/// </summary>
		internal void Initialize()
		{
			Reset();
		}

		/// <summary>
		/// Keeps a running minimum: a value is stored only if it is below the current one, so it
		/// can never rise above the 100 set by Reset.
		/// </summary>
		internal void SetMinWidth(int h)
		{
			if (h < minWidth)
			{
				minWidth = h;
			}
		}

		internal void SetMinHeight(int h)
		{
			if (h < minHeight)
			{
				minHeight = h;
			}
		}

		internal int GetMinWidth()
		{
			return minWidth;
		}

		internal int GetMinHeight()
		{
			return minHeight;
		}

		/// <summary>
		/// Returns the smaller of |dx| and |dy| over the larger one, in the range 0 to 1: 0 for a
		/// horizontal or vertical edge, 1 for a 45-degree edge. For (0,0) to (10,4) it gives 0.4.
		/// Two equal points give Double.MaxValue, which counts as "above 0.5" and never as "below
		/// 0.5" in FindCorners.
		/// </summary>
		private double ComputeAspectRatio(int x1, int y1, int x2, int y2)
		{
			int deltaX = System.Math.Abs(x1 - x2);
			int deltaY = System.Math.Abs(y1 - y2);

			int min = System.Math.Min(deltaX, deltaY);
			int max = System.Math.Max(deltaX, deltaY);

			double ratio;

			if (max == 0)
			{
				ratio = System.Double.MaxValue;
			}
			else
			{
				ratio = (double)min / (double)max;
			}

			return ratio;
		}

		internal Point2 GetCenter()
		{
			// The +1 treats pixels as unit cells: for minX 10 and maxX 19 the center is 15.0, the
			// middle of a span 10 pixels wide.
			return new Point2((minX + maxX + 1) / 2.0, (minY + maxY + 1) / 2.0);
		}

		internal int GetWidth()
		{
			return maxX - minX + 1;
		}

		internal int GetHeight()
		{
			return maxY - minY + 1;
		}

		internal int[] GetColumnMaxY()
		{
			return edgeTracker.GetColumnMaxY();
		}

		internal int[] GetColumnMinY()
		{
			return edgeTracker.GetColumnMinY();
		}

		/// <summary>
		/// A square test, not a circular one: both axis distances must be within t.
		/// </summary>
		private bool IsNear(int x1, int y1, int x2, int y2, int t)
		{
			if (System.Math.Abs(x1 - x2) <= t && System.Math.Abs(y1 - y2) <= t)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns a two-slot array; either slot may be null. v0 and v1 are the ends of the chosen
		/// diagonal. A corner is accepted when v3 or v2 sees that diagonal at a near right angle
		/// and the side ratio fits the symbology. The fourth point is then v0 + v1 minus that
		/// corner.
		/// </summary>
		private PolygonShape[] FindCorners(Obralio.Bars.Symbologies symbology)
		{
			// Calculate the aspect ratios of the quadrilateral's edges
			double aspectUp = ComputeAspectRatio(topX, minY, maxX, rightY);
			double aspectRight = ComputeAspectRatio(maxX, rightY, bottomX, maxY);
			double aspectDown = ComputeAspectRatio(bottomX, maxY, minX, leftY);
			double aspectLeft = ComputeAspectRatio(minX, leftY, topX, minY);

			double ulAspectRatio = ComputeAspectRatio(topLeftX, topLeftY, topRightX, topRightY);
			double urAspectRatio = ComputeAspectRatio(topRightX, topRightY, bottomRightX, bottomRightY);
			double lrAspectRatio = ComputeAspectRatio(bottomRightX, bottomRightY, bottomLeftX, bottomLeftY);
			double llAspectRatio = ComputeAspectRatio(bottomLeftX, bottomLeftY, topLeftX, topLeftY);

			int Up = minX;
			int Upy = minY;
			int Right = maxX;
			int Righty = minY;
			int RightDown = maxX;
			int RightDowny = maxY;
			int Down = minX;
			int Downy = maxY;
			// The tolerance is an eighth of the larger box side plus one. For a box 80 wide and 40
			// high it is 1 + 80/8 = 11.
			int t = System.Math.Max(maxX - minX, maxY - minY);
			t = 1 + t / 8;
			// Counts how many bounding-box corners lie close to the matching diagonal extreme.
			// Three or more means the blob fills its box corners, so it is roughly axis-aligned.
			int sharp = 0;
			int idx = 0;
			if (IsNear(Up, Upy, topLeftX, topLeftY, t))
			{
				sharp++;
			}

			if (IsNear(Right, Righty, topRightX, topRightY, t))
			{
				sharp++;
			}

			if (IsNear(RightDown, RightDowny, bottomRightX, bottomRightY, t))
			{
				sharp++;
			}

			if (IsNear(Down, Downy, bottomLeftX, bottomLeftY, t))
			{
				sharp++;
			}

			int delX;
			int delY;
			int distSquared;

			if (sharp >= 3)
			{
				delX = topRightX - bottomLeftX;
				delY = topRightY - bottomLeftY;
				distSquared = delX * delX + delY * delY;
				idx = 2;
				delX = topLeftX - bottomRightX;
				delY = topLeftY - bottomRightY;
				int tempDistSquared = delX * delX + delY * delY;
				if (tempDistSquared > distSquared)
				{
					idx = 3;
					distSquared = tempDistSquared;
				}
			}
			else if (aspectUp > (double)0.5 && aspectRight > (double)0.5 && aspectDown > (double)0.5 && aspectLeft > (double)0.5)
			{
				delX = System.Math.Abs(minX - maxX);
				delY = System.Math.Abs(leftY - rightY);
				distSquared = delX * delX + delY * delY;

				idx = 0;
				delX = System.Math.Abs(topX - bottomX);
				delY = System.Math.Abs(minY - maxY);
				int tempDistSquared = delX * delX + delY * delY;
				if (tempDistSquared > distSquared)
				{
					idx = 1;
					distSquared = tempDistSquared;
				}
			}
			else if (ulAspectRatio < (double)0.5 && urAspectRatio < (double)0.5 && lrAspectRatio < (double)0.5 && llAspectRatio < (double)0.5)
			{
				delX = topRightX - bottomLeftX;
				delY = topRightY - bottomLeftY;
				distSquared = delX * delX + delY * delY;
				idx = 2;
				delX = topLeftX - bottomRightX;
				delY = topLeftY - bottomRightY;
				int tempDistSquared = delX * delX + delY * delY;
				if (tempDistSquared > distSquared)
				{
					idx = 3;
					distSquared = tempDistSquared;
				}
			}
			else
			{
				delX = System.Math.Abs(minX - maxX);
				delY = System.Math.Abs(leftY - rightY);
				distSquared = delX * delX + delY * delY;
				idx = 0;
				delX = System.Math.Abs(topX - bottomX);
				delY = System.Math.Abs(minY - maxY);
				int tempDistSquared = delX * delX + delY * delY;
				if (tempDistSquared > distSquared)
				{
					distSquared = tempDistSquared;
					idx = 1;
				}

				delX = System.Math.Abs(topRightX - bottomLeftX);
				delY = System.Math.Abs(topRightY - bottomLeftY);
				tempDistSquared = delX * delX + delY * delY;
				if (tempDistSquared > distSquared)
				{
					distSquared = tempDistSquared;
					idx = 2;
				}

				delX = System.Math.Abs(topLeftX - bottomRightX);
				delY = System.Math.Abs(topLeftY - bottomRightY);
				tempDistSquared = delX * delX + delY * delY;
				if (tempDistSquared > distSquared)
				{
					distSquared = tempDistSquared;
					idx = 3;
				}
			}

			int v0;
			int v0y;

			int v1;
			int v1y;

			int v2;
			int v2y;

			int v3;
			int v3y;

			// idx 0 and 1 use the axis extremes and idx 2 and 3 use the diagonal extremes. In each
			// case v0 and v1 end the longest diagonal and v2 and v3 are the other pair.
			if (idx == 0)
			{
				v0 = minX;
				v0y = leftY;
				v1 = maxX;
				v1y = rightY;
				v2 = topX;
				v2y = minY;
				v3 = bottomX;
				v3y = maxY;
			}
			else if (idx == 1)
			{
				v0 = topX;
				v0y = minY;
				v1 = bottomX;
				v1y = maxY;
				v2 = maxX;
				v2y = rightY;
				v3 = minX;
				v3y = leftY;
			}
			else if (idx == 2)
			{
				v0 = topRightX;
				v0y = topRightY;
				v1 = bottomLeftX;
				v1y = bottomLeftY;
				v2 = bottomRightX;
				v2y = bottomRightY;
				v3 = topLeftX;
				v3y = topLeftY;
			}
			else
			{
				v0 = topLeftX;
				v0y = topLeftY;
				v1 = bottomRightX;
				v1y = bottomRightY;
				v2 = topRightX;
				v2y = topRightY;
				v3 = bottomLeftX;
				v3y = bottomLeftY;
			}

			int d0xX = v3 - v0;
			int d1xX = v3 - v1;

			int d0yY = v3y - v0y;
			int d1yY = v3y - v1y;

			// The dot product of v3-v0 and v3-v1 is near zero when v3 sees the diagonal at a right
			// angle. For v0 (0,0), v1 (10,10) and v3 (0,10) it is 0. That is below 200/25 = 8, so
			// the test passes.
			t = System.Math.Abs(d0xX * d1xX + d0yY * d1yY);
			int size = 0;

			PolygonShape[] corners = new PolygonShape[2];

			// Datamatrix uses a stricter right-angle threshold (distSquared/25) than other
			// symbologies (distSquared/9). Integer division truncates the threshold.
			int scale = symbology == Obralio.Bars.Symbologies.Datamatrix ? 25 : 9;

			if (t < distSquared / scale)
			{
				double a0 = System.Math.Sqrt(d0xX * d0xX + d0yY * d0yY);
				double a1 = System.Math.Sqrt(d1xX * d1xX + d1yY * d1yY);

				// r0 is the longer side over the shorter side, always at least 1. Datamatrix
				// accepts near-square shapes up to 1.3 and oblong ones from 1.7 to 4.8. QR accepts
				// shapes only up to 1.5.
				double r0 = System.Math.Max(a0, a1) / System.Math.Min(a0, a1);

				if ((symbology == Obralio.Bars.Symbologies.Datamatrix && ((r0 <= (double)1.3) || (r0 >= (double)1.7 && r0 <= (double)4.8))) ||
					(symbology == Obralio.Bars.Symbologies.Qr && r0 <= (double)1.5))
				{
					int[] lastCorners = new int[4];
					int[] lastCorners2 = new int[4];

					lastCorners[0] = v0;
					lastCorners2[0] = v0y;

					lastCorners[2] = v1;
					lastCorners2[2] = v1y;

					lastCorners[3] = v3;
					lastCorners2[3] = v3y;
					// Parallelogram completion. In the example above the fourth point is (0+10-0,
					// 0+10-10) = (10,0), stored in order v0, (10,0), v1, v3.
					lastCorners[1] = lastCorners[0] + lastCorners[2] - lastCorners[3];
					lastCorners2[1] = lastCorners2[0] + lastCorners2[2] - lastCorners2[3];

					if (r0 < (double)1.5)
					{
						isSkewed = true;
					}

					corners[size] = new PolygonShape(lastCorners, lastCorners2, 4);
					size++;
				}
			}

			// The same test repeated with v2 as the right-angle corner. Here the computed point
			// goes in slot 3 and v2 in slot 1.
			d0xX = v2 - v0;
			d1xX = v2 - v1;

			d0yY = v2y - v0y;
			d1yY = v2y - v1y;

			t = System.Math.Abs(d0xX * d1xX + d0yY * d1yY);
			if (t < distSquared / scale)
			{
				double a0 = System.Math.Sqrt(d0xX * d0xX + d0yY * d0yY);
				double a1 = System.Math.Sqrt(d1xX * d1xX + d1yY * d1yY);

				double r0 = System.Math.Max(a0, a1) / System.Math.Min(a0, a1);
				if ((symbology == Obralio.Bars.Symbologies.Datamatrix && ((r0 <= (double)1.3) || (r0 >= (double)1.7 && r0 <= (double)4.8))) ||
					(symbology == Obralio.Bars.Symbologies.Qr && r0 <= (double)1.5))
				{
					int[] lastCorners = new int[4];
					int[] lastCorners2 = new int[4];

					lastCorners[0] = v0;
					lastCorners2[0] = v0y;

					lastCorners[2] = v1;
					lastCorners2[2] = v1y;

					lastCorners[1] = v2;
					lastCorners2[1] = v2y;
					lastCorners[3] = lastCorners[0] + lastCorners[2] - lastCorners[1];
					lastCorners2[3] = lastCorners2[0] + lastCorners2[2] - lastCorners2[1];

					if (r0 < (double)1.5)
					{
						isSkewed = true;
					}

					corners[size] = new PolygonShape(lastCorners, lastCorners2, 4);

					if (corners[0].Equals(corners[1]))
					{
						corners[1] = null;
					}
				}
			}

			return corners;
		}

		/// <summary>
		/// With a tracker the point is only forwarded: neither the extremes nor pointCount change
		/// here. Without one, the point updates the extremes directly.
		/// </summary>
		internal void AddPoint(int x, int y)
		{
			if (edgeTracker != null)
			{
				edgeTracker.AddPoint(x, y);
			}
			else
			{
				UpdateExtremes(x, y, pointCount);
				pointCount++;
			}
		}

		internal void UpdateExtremes(int x, int y, int pointIndex)
		{
			// The first point seeds every extreme, so the comparisons below start from a real
			// coordinate.
			if (pointIndex == 0)
			{
				topX = bottomX = minX = maxX = topRightX = bottomRightX = bottomLeftX = topLeftX = x;
				minY = maxY = leftY = rightY = topRightY = bottomRightY = bottomLeftY = topLeftY = y;
			}

			// The axis extremes use strict comparisons, so on ties the earliest point is kept.
			if (y < minY)
			{
				minY = y;
				topX = x;
			}

			if (y > maxY)
			{
				maxY = y;
				bottomX = x;
			}

			if (x < minX)
			{
				minX = x;
				leftY = y;
			}

			if (x > maxX)
			{
				maxX = x;
				rightY = y;
			}

			// The diagonal extremes use <= and >=, so on ties the latest point wins.
			if (x + y <= topLeftX + topLeftY)
			{
				topLeftX = x;
				topLeftY = y;
			}

			if (x + y >= bottomRightX + bottomRightY)
			{
				bottomRightX = x;
				bottomRightY = y;
			}

			if (x - y <= bottomLeftX - bottomLeftY)
			{
				bottomLeftX = x;
				bottomLeftY = y;
			}

			if (x - y >= topRightX - topRightY)
			{
				topRightX = x;
				topRightY = y;
			}
		}

		/// <summary>
		/// Only the count and the tracker are combined. The extreme fields of other are not merged,
		/// and edgeTracker must be non-null.
		/// </summary>
		internal void Merge(SymbolLocator other)
		{
			pointCount += other.pointCount;
			edgeTracker.MergeFrom(other.edgeTracker);
		}

		/// <summary>
		/// Returns false if the tracker rejects the blob or if no first corner polygon was found.
		/// The lock serializes Add calls on the shared list.
		/// </summary>
		internal bool TryAddCandidates(Obralio.Bars.Symbologies symbology, System.Collections.ArrayList candidates)
		{
			bool ok = edgeTracker.TryAcceptBlob(symbology, this);

			if (ok)
			{
				PolygonShape[] corners = FindCorners(symbology);

				if (corners[0] == null)
				{
					ok = false;
				}

				if (corners[0] != null)
				{
					candidate = corners[0];
					lock (candidates)
					{
						candidates.Add(this);
					}
				}

				if (corners[1] != null)
				{
					// MemberwiseClone is shallow, so the copy shares the same edgeTracker and
					// holds the same extremes; only candidate differs.
					SymbolLocator copy = (SymbolLocator)MemberwiseClone();
					copy.candidate = corners[1];
					lock (candidates)
					{
						candidates.Add(copy);
					}
				}
			}

			return ok;
		}

		internal bool IsSkewed()
		{
			return isSkewed;
		}

		internal PolygonShape GetCandidate()
		{
			return candidate;
		}

		/// <summary>
		/// Builds a text summary of pointCount and the box corners (minX, minY) and (maxX, maxY),
		/// interleaved with decoded text pieces.
		/// </summary>
		public string Describe()
		{
			return 
				TextHelpers.DecodeBase64Text("UgBPAEkAOgAgAHAAaQB4AGUAbABDAG8AdQBuAHQAIAA9ACAA") + pointCount + 
				TextHelpers.DecodeBase64Text("IAAJACgA") + minX + TextHelpers.DecodeBase64Text("LAAgAA==") + minY +
				TextHelpers.DecodeBase64Text("KQAJACgA") + maxX + TextHelpers.DecodeBase64Text("LAAgAA==") + maxY +
				TextHelpers.DecodeBase64Text("KQA=");
		}
	}

}
