/*
 * Collects the pixels of one candidate blob inside a band of rows that starts at a fixed y offset,
 * keeping per-column and per-row point counts, the extreme coordinate in each column and row, and
 * an overall bounding box. AddPoint and MergeFrom fill the tables, TryAcceptBlob judges the blob
 * by size, fill density and aspect ratio for a given symbology and, when it passes, sends edge
 * points to a SymbolLocator, and Reset prepares the tables for the next blob. Columns are indexed
 * by x directly, rows by y minus the offset, and int.MaxValue and -2147483647 mark minima and
 * maxima that have no value yet.
 */
using System; using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Drawing;
using Obralio.Bars;
using Barcodes.Localization;

namespace Barcodes.Tracking
{
	/// <summary>
	/// Every entry that is not empty lies inside the bounding box minX..maxX, minY..maxY, which is
	/// why Reset can clear only that box instead of the whole arrays.
	/// </summary>
	internal class BarEdgeTracker
	{
		private int offsetY; private int[] columnCounts; private int[] rowCounts; private int[] rowMaxX; private int[] rowMinX; private int[] columnMinY; private int[] columnMaxY; private int minX; private int maxX; private int minY; private int maxY; private int pointCount;
		/// <summary>
		/// Sets the bounding box to cover the whole table before calling Reset, so that first Reset
		/// writes the empty markers into every entry.
		/// </summary>
		internal BarEdgeTracker(int yOffset, int xWidth, int xHeight, Diagnostics.DecoderDebugger debugger
		)
		{
			offsetY = yOffset;
			columnCounts = new int[xWidth];
			rowCounts = new int[xHeight];
			rowMaxX = new int[xHeight];
			rowMinX = new int[xHeight];
			columnMinY = new int[xWidth];
			columnMaxY = new int[xWidth];
			minX = 0;
			maxX = xWidth - 1;
			minY = yOffset;
			maxY = yOffset + xHeight - 1;
			Reset();
		}

		internal void Reset() { int i; int x;
			pointCount = 0;
			// Reset turns all four bounds into markers together, and the first AddPoint sets all
			// four together, so a marker here means nothing has been added since the last Reset
			// and the tables are already clean.
			if (minX == int.MaxValue || minY == int.MaxValue || maxX == -2147483647 || maxY == -2147483647)
			{
				return;
			}
			Array.Clear(columnCounts, minX, maxX - minX + 1);
			Array.Clear(rowCounts, minY - offsetY, maxY - minY + 1);
			for (i = minY - offsetY; i < maxY - offsetY + 1; i++)
			{
				rowMaxX[i] = -2147483647;
				rowMinX[i] = int.MaxValue;
			}
			for (x = minX; x < maxX + 1; x++)
			{
				columnMinY[x] = int.MaxValue;
				columnMaxY[x] = -2147483647;
			}
			// The markers are written only after clearing, so the next AddPoint starts the
			// bounding box from its own point.
			minX = (minY = int.MaxValue);
			maxX = (maxY = -2147483647);
		}
		/// <summary>
		/// x must lie in 0..width-1 and y in offset..offset+height-1, or the array access throws
		/// IndexOutOfRangeException; a point added twice is counted twice.
		/// </summary>
		internal void AddPoint(int x, int y) {
			columnCounts[x]++;
			rowCounts[y - offsetY]++;
			if (x < minX)
			{
				minX = x;
			}
			if (y < minY)
			{
				minY = y;
			}
			if (x > maxX)
			{
				maxX = x;
			}
			if (y > maxY)
			{
				maxY = y;
			}
			if (x > rowMaxX[y - offsetY])
			{
				rowMaxX[y - offsetY] = x;
			}
			if (x < rowMinX[y - offsetY])
			{
				rowMinX[y - offsetY] = x;
			}
			if (y > columnMaxY[x])
			{
				columnMaxY[x] = y;
			}
			if (y < columnMinY[x])
			{
				columnMinY[x] = y;
			}
			pointCount++;
		}
		internal int[] GetColumnMaxY() {
			return columnMaxY;
		}
		internal int[] GetColumnMinY() {
			return columnMinY;
		}
		/// <summary>
		/// Columns are matched by index, while rows are translated through each tracker's own
		/// offset, so the two bands may start at different y values, but the other tracker's box
		/// must fit inside this tracker's arrays. Entries in the other tracker that still hold a
		/// marker are skipped so they cannot overwrite real extremes, and an empty other tracker
		/// only adds zero to the count.
		/// </summary>
		internal void MergeFrom(BarEdgeTracker other) { int x; int y;
			pointCount += other.pointCount;
			if (other.minX < minX)
			{
				minX = other.minX;
			}
			if (other.minY < minY)
			{
				minY = other.minY;
			}
			if (other.maxX > maxX)
			{
				maxX = other.maxX;
			}
			if (other.maxY > maxY)
			{
				maxY = other.maxY;
			}
			for (x = other.minX; x <= other.maxX; x++)
			{
				columnCounts[x] += other.columnCounts[x];
				int value; if ((value = other.columnMinY[x]) < int.MaxValue && value < columnMinY[x])
				{
					columnMinY[x] = value;
				}
				if ((value = other.columnMaxY[x]) > -2147483647 && value > columnMaxY[x])
				{
					columnMaxY[x] = value;
				}
			}
			for (y = other.minY; y <= other.maxY; y++)
			{
				rowCounts[y - offsetY] += other.rowCounts[y - other.offsetY];
				int value; if ((value = other.rowMinX[y - other.offsetY]) < int.MaxValue && value < rowMinX[y - offsetY])
				{
					rowMinX[y - offsetY] = value;
				}
				if ((value = other.rowMaxX[y - other.offsetY]) > -2147483647 && value > rowMaxX[y - offsetY])
				{
					rowMaxX[y - offsetY] = value;
				}
			}
		}
		/// <summary>
		/// Rejects the blob in stages: point count and box size, then fill density, then the aspect
		/// ratio of a trimmed box. The locator is called only when every stage passes and the
		/// method returns true.
		/// </summary>
		internal bool TryAcceptBlob(Symbologies symbology, SymbolLocator locator)
		{ int i;
			int minPoints; int minSize; int lowDensity; int highDensity;
			double maxAspect;
			// Datamatrix uses the stricter limits, and every other symbology shares the second
			// set.
			if (symbology == Symbologies.Datamatrix)
			{
				minPoints = 80;
				minSize = 19;
				lowDensity = 30;
				highDensity = 100;
				maxAspect = 5.0;
			}
			else
			{
				minPoints = 36;
				minSize = 10;
				lowDensity = 20;
				highDensity = 60;
				maxAspect = 1.5;
			}
			bool accepted = true;
			Color rejectColor = Color.Red;
			if (pointCount < minPoints)
			{
				accepted = false;
			}
			else if (maxX - minX < minSize || maxY - minY < minSize)
			{
				accepted = false;
			}
			else if (symbology == Symbologies.Qr && (pointCount > 60000 || maxX - minX > 350 || maxY - minY > 350))
			{
				accepted = false;
			}
			if (accepted)
			{
				int span = 0; int hits = 0;
				for (i = minX; i <= maxX; i++)
				{
					if (columnMinY[i] != int.MaxValue && columnMaxY[i] != -2147483647)
					{
						span += columnMaxY[i] - columnMinY[i] + 1;
						hits += columnCounts[i];
					}
				}
				// Density is the share of occupied extent that is actually filled, as a percentage
				// over all columns together: counts 6 and 4 over extents of 10 and 10 give
				// 10*100/20 = 50. With no occupied column it falls back to 50.
				int columnDensity = ((span > 0) ? (hits * 100 / span) : 50);
				span = 0; hits = 0;
				for (i = minY; i <= maxY; i++)
				{
					if (rowMinX[i - offsetY] != int.MaxValue && rowMaxX[i - offsetY] != -2147483647)
					{
						span += rowMaxX[i - offsetY] - rowMinX[i - offsetY] + 1;
						hits += rowCounts[i - offsetY];
					}
				}
				int rowDensity = ((span > 0) ? (hits * 100 / span) : 50);
				// The blob is rejected only when both directions are too sparse or both are too
				// dense; one direction out of range on its own is not enough.
				if (rowDensity < lowDensity && columnDensity < lowDensity)
				{
					accepted = false;
					rejectColor = Color.Yellow;
				}
				else if (rowDensity > highDensity && columnDensity > highDensity)
				{
					accepted = false;
					rejectColor = Color.Orange;
				}
			}
			int leftEdge = -1;
			int rightEdge = -1;
			int topEdge = -1;
			int bottomEdge = -1;
			if (accepted)
			{
				int peak;
				peak = 0;
				for (i = minX; i <= maxX; i++)
				{
					int count = columnCounts[i]; if (count > peak)
					{
						peak = count;
					}
				}
				// lowLevel is at least 1 and never above peak, so the scans below always stop at
				// or before the peak column and stay inside the occupied range.
				int lowLevel = 1 + peak / 48;
				int outer;
				for (outer = minX; columnCounts[outer] < lowLevel; outer++)
				{
				}
				int inner;
				for (inner = outer; columnCounts[inner] < peak / 2; inner++)
				{
				}
				// When the two levels are equal, the line has no slope to extrapolate, so the
				// first qualifying column is used and a division by zero is avoided; a peak of 2
				// makes both levels 1.
				if (peak / 2 == lowLevel)
				{
					leftEdge = outer;
				}
				else
				{
					// Extrapolates the line through (outer, lowLevel) and (inner, peak/2) down to
					// a count of zero. For example, a peak of 96 gives a half of 48 and a lowLevel
					// of 3; with outer 10 and inner 14, (10*48 - 14*3) / 45 = 438/45 = 9 by
					// integer division.
					leftEdge = (outer * (peak / 2) - inner * lowLevel) / (peak / 2 - lowLevel);
				}
				if (leftEdge < 0)
				{
					leftEdge = 0;
				}
				// Moves the edge onto a column that actually holds points, since the extrapolation
				// can land on an empty one.
				while (columnCounts[leftEdge] == 0)
				{
					leftEdge++;
				}
				// The right edge mirrors the left one, scanning inward from maxX, and is clamped
				// to the last column.
				for (outer = maxX; columnCounts[outer] < lowLevel; outer--)
				{
				}
				for (inner = outer; columnCounts[inner] < peak / 2; inner--)
				{
				}
				if (peak / 2 == lowLevel)
				{
					rightEdge = outer;
				}
				else
				{
					rightEdge = (outer * (peak / 2) - inner * lowLevel) / (peak / 2 - lowLevel);
				}
				if (rightEdge >= columnCounts.Length)
				{
					rightEdge = columnCounts.Length - 1;
				}
				while (rightEdge > 0 && columnCounts[rightEdge] == 0)
				{
					rightEdge--;
				}
				peak = 0;
				for (i = minY; i <= maxY; i++)
				{
					int count = rowCounts[i - offsetY]; if (count > peak)
					{
						peak = count;
					}
				}
				// Rows repeat the same edge search with y translated by the offset, clamped to the
				// first and last rows of the band.
				lowLevel = 1 + peak / 48;
				for (outer = minY; rowCounts[outer - offsetY] < lowLevel; outer++)
				{
				}
				for (inner = outer; rowCounts[inner - offsetY] < peak / 2; inner++)
				{
				}
				if (peak / 2 == lowLevel)
				{
					topEdge = outer;
				}
				else
				{
					topEdge = (outer * (peak / 2) - inner * lowLevel) / (peak / 2 - lowLevel);
				}
				if (topEdge < offsetY)
				{
					topEdge = offsetY;
				}
				while (topEdge - offsetY >= 0 && rowCounts[topEdge - offsetY] == 0)
				{
					topEdge++;
				}
				for (outer = maxY; rowCounts[outer - offsetY] < lowLevel; outer--)
				{
				}
				for (inner = outer; rowCounts[inner - offsetY] < peak / 2; inner--)
				{
				}
				if (peak / 2 == lowLevel)
				{
					bottomEdge = outer;
				}
				else
				{
					bottomEdge = (outer * (peak / 2) - inner * lowLevel) / (peak / 2 - lowLevel);
				}
				if (bottomEdge - offsetY >= rowCounts.Length)
				{
					bottomEdge = rowCounts.Length - 1 + offsetY;
				}
				while (bottomEdge - offsetY > 0 && rowCounts[bottomEdge - offsetY] == 0)
				{
					bottomEdge--;
				}
				int width;
				width = rightEdge - leftEdge + 1;
				// The aspect ratio uses the trimmed edges, not the raw box: 30 by 20 gives exactly
				// 1.5 and passes the general limit, while 31 by 20 gives 1.55 and fails.
				int height = bottomEdge - topEdge + 1; double aspect = (double)Math.Max(width, height) / (double)Math.Min(width, height);
				if (aspect > maxAspect)
				{
					accepted = false;
					rejectColor = Color.Cyan;
				}
			}
			if (accepted)
			{
				// index numbers every reported point in order across both passes: column tops and
				// bottoms come first, then the left and right ends of each row, counting on from
				// where the column pass stopped.
				int index = 0;
				for (i = leftEdge; i <= rightEdge; i++)
				{
					if (columnMinY[i] != int.MaxValue && columnMinY[i] >= topEdge && columnMinY[i] <= bottomEdge)
					{
						locator.UpdateExtremes(i, columnMinY[i], index++);
					}
					if (columnMaxY[i] != -2147483647 && columnMaxY[i] >= topEdge && columnMaxY[i] <= bottomEdge)
					{
						locator.UpdateExtremes(i, columnMaxY[i], index++);
					}
				}
				int outer;
				for (outer = topEdge; outer <= bottomEdge; outer++)
				{
					// These checks keep the row index inside rowMinX and rowMaxX before either is
					// read.
					if (outer - offsetY < 0)
					{
						continue;
					}
					if (outer - offsetY >= rowMinX.Length)
					{
						break;
					}
					if (rowMinX[outer - offsetY] != int.MaxValue && rowMinX[outer - offsetY] >= leftEdge && rowMinX[outer - offsetY] <= rightEdge)
					{
						locator.UpdateExtremes(rowMinX[outer - offsetY], outer, index++);
					}
					if (rowMaxX[outer - offsetY] != -2147483647 && rowMaxX[outer - offsetY] >= leftEdge && rowMaxX[outer - offsetY] <= rightEdge)
					{
						locator.UpdateExtremes(rowMaxX[outer - offsetY], outer, index++);
					}
				}
			}
			return accepted;
		}
		/// <summary>
		/// Builds a line of text from two decoded fragments and the bounding box in the order minX,
		/// minY, maxX, maxY; right after Reset, these show the marker values.
		/// </summary>
		public string Describe() {
			return TextHelpers.DecodeBase64Text("UgBPAEkAZgBpAGwAbAA6ACAAIAB4AE0AaQBuACAAPQAgAA==") + minX + TextHelpers.DecodeBase64Text("IAAgAHkATQBpAG4AIAA9ACAA") + minY + ", " + maxX + ", " + maxY;
		}
	}
}
