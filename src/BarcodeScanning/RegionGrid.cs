/*
 * Samples one region of a Data Matrix symbol that is laid on a quadrilateral of four image
 * corners. A module position comes from interpolating points along opposite edges and intersecting
 * the two resulting lines, and the pixel there is classed dark or light against a fixed threshold.
 * AdjustCorners moves corners in place to best match the alternating timing pattern scored by
 * MeasureTimingPattern. TraceTimingPattern walks one timing edge pixel by pixel and stores run
 * centers as edge points. When ReadModule is called with useEdges, it uses those points, and a
 * neighbouring region's points found through the owner's CellMatrix, instead of interpolated ones.
 */
using System;
using System.Drawing;
using System.Text;
using Obralio.Bars;
using ImageIntensity;
using Geometry;
using Diagnostics;
using Barcodes.DataMatrix;

namespace BarcodeScanning {
	class RegionGrid {
		/// <summary>
		/// Six entries indexed by position; entries 2 and 4 are null, so any reader must check for
		/// null before indexing.
		/// </summary>
		static int[][] regionSizeSteps = new int[6][] {
			new int[] {8, 10, 12, 14, 16, 18, 20, 22, 24},
			new int[] {14, 16, 18, 20, 22, 24},
			null,
			new int[] {14, 16, 18, 20, 22, 24},
			null,
			new int[] {18, 20, 22}};

		static int[][] smallRectangleSizes = new int[][] {
			new int[] {6,16},
			new int[] {10,24}};

		static int[][] rectangleSizes = new int[][] {
			new int[] {6,14},
			new int[] {10,16},
			new int[] {14,16},
			new int[] {14,22}
		};

		DataMatrixDecoder decoder;
		Rectangle bounds;
		BarReader reader;
		/// <summary>
		/// Intensities strictly below this value count as dark.
		/// </summary>
		int threshold;
		internal Point2[] Corners;
		Size gridSize;
		/// <summary>
		/// regionX and regionY index the owner's CellMatrix as CellMatrix[regionX][regionY];
		/// regionX is compared with gridSize.Width and regionY with gridSize.Height.
		/// </summary>
		int regionX;
		int regionY;
		bool isSkewed;
		DecoderDebugger debugger;

		/// <summary>
		/// Filled by TraceTimingPattern in absolute image coordinates, indexed by row and column
		/// respectively; they stay null until a trace succeeds.
		/// </summary>
		Point[] rightEdgePoints = null;
		Point[] bottomEdgePoints = null;

		internal RegionGrid(DataMatrixDecoder owner, BarReader barReader, int bwBound, Point2[] cornerPoints, Size cellGrid, int column, int row) {
			decoder = owner;
			bounds = owner.ImageBounds;
			reader = barReader;
			threshold = bwBound;
			// Each corner is a fresh Point2, so AdjustCorners' in-place moves never reach the
			// caller's array.
			Corners = new Point2[cornerPoints.Length];
			for (int i = 0; i < cornerPoints.Length; i++)
				Corners[i] = new Point2(cornerPoints[i].X, cornerPoints[i].GetY());
			gridSize = cellGrid;
			regionX = column;
			regionY = row;
			isSkewed = owner.IsSkewed;
			debugger = owner.Logger;
		}
		/// <summary>
		/// GetModulePosition and the timing methods dereference Corners, so none of them can run
		/// after Clear.
		/// </summary>
		internal void Clear() {
			bounds = Rectangle.Empty;
			Corners = null;
		}
		/// <summary>
		/// Splits each edge into colCount+2 or rowCount+2 equal steps, taking fraction
		/// (col+1)/(colCount+2); with colCount=10, col=-1 lands on the corner and col=0 at 1/12 of
		/// the edge. The result is relative to bounds' origin.
		/// </summary>
		Point GetModulePosition(int col, int row, int rowCount, int colCount, bool useEdges) {
			double topX = Corners[0].GetX() + (Corners[1].GetX() - Corners[0].GetX()) * (col + 1) / (colCount + 2);
			double topY = Corners[0].GetY() + (Corners[1].GetY() - Corners[0].GetY()) * (col + 1) / (colCount + 2);
			double rightX, rightY;
			double bottomX = Corners[3].GetX() + (Corners[2].GetX() - Corners[3].GetX()) * (col + 1) / (colCount + 2);
			double bottomY = Corners[3].GetY() + (Corners[2].GetY() - Corners[3].GetY()) * (col + 1) / (colCount + 2);
			double leftX = Corners[0].GetX() + (Corners[3].GetX() - Corners[0].GetX()) * (row + 1) / (rowCount + 2);
			double leftY = Corners[0].GetY() + (Corners[3].GetY() - Corners[0].GetY()) * (row + 1) / (rowCount + 2);
			rightX = Corners[1].GetX() + (Corners[2].GetX() - Corners[1].GetX()) * (row + 1) / (rowCount + 2);
			rightY = Corners[1].GetY() + (Corners[2].GetY() - Corners[1].GetY()) * (row + 1) / (rowCount + 2);
			// Each traced point replaces only its own edge; the left and top edges come from the
			// neighbours at [regionX][regionY-1] and [regionX-1][regionY], when those have traced
			// points.
			if (useEdges) {
				if (rightEdgePoints != null) {
					rightX = rightEdgePoints[row].X;
					rightY = rightEdgePoints[row].Y;
				}
				if (regionY > 0) {
					RegionGrid neighbour = decoder.CellMatrix[regionX][regionY - 1];
					if (neighbour.rightEdgePoints != null) {
						leftX = neighbour.rightEdgePoints[row].X;
						leftY = neighbour.rightEdgePoints[row].Y;
					}
				}
				if (bottomEdgePoints != null) {
					bottomX = bottomEdgePoints[col].X;
					bottomY = bottomEdgePoints[col].Y;
				}
				if (regionX > 0) {
					RegionGrid neighbour = decoder.CellMatrix[regionX - 1][regionY];
					if (neighbour.bottomEdgePoints != null) {
						topX = neighbour.bottomEdgePoints[col].X;
						topY = neighbour.bottomEdgePoints[col].Y;
					}
				}
			}

			// The top-bottom line is intersected with the left-right line, and the result is
			// rounded half up.
			Point2 intersection = IntersectLines(topX, topY, bottomX, bottomY, leftX, leftY, rightX, rightY);
			int x2 = (int)(intersection.GetX() + 0.5) - bounds.X;
			int y2 = (int)(intersection.GetY() + 0.5) - bounds.Y;
			Point returnObject = new Point(x2, y2);
			return returnObject;
		}
		/// <summary>
		/// Returns 1 for a dark module and 0 for a light one; a position outside bounds also reads
		/// as 0.
		/// </summary>
		internal int ReadModule(int col, int row, int rowCount, int colCount, bool useEdges) {
			int returnObject;
			Point point = GetModulePosition(col, row, rowCount, colCount, useEdges);
			int x = point.X;
			int y = point.Y;
			if (x < 0 || x >= bounds.Width || y < 0 || y >= bounds.Height) { 
				returnObject = 0;
				return returnObject;
			}
			returnObject = reader.GetSafeIntensity(bounds.X + x, bounds.Y + y) < threshold ? 1 : 0;
			return returnObject;
		}
		/// <summary>
		/// Intersection of the line through (x1,y1),(x2,y2) with the line through (x3,y3),(x4,y4),
		/// from the 2x2 determinant form.
		/// </summary>
		Point2 IntersectLines(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4) {
			Point2 returnObject;
			double temp = (x2 - x1) * (x3 * y4 - x4 * y3) - (x4 - x3) * (x1 * y2 - x2 * y1);
			double temp2 = (y3 - y4) * (x1 * y2 - x2 * y1) - (y1 - y2) * (x3 * y4 - x4 * y3);
			double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
			temp /= denominator;
			temp2 /= denominator;
			returnObject = new Point2(temp, temp2);
			return returnObject;
		}
		int ScoreTimingPattern(int colCount, int rowCount) {
			int returnObject = MeasureTimingPattern(colCount, rowCount, 0);
			return returnObject;
		}
		/// <summary>
		/// The first leg runs from a point inset from corner 1 toward corner 3 to a point inset
		/// from corner 2 toward corner 0. The second leg continues from there to a point inset from
		/// corner 3 toward corner 1.
		/// </summary>
		int MeasureTimingPattern(int colCount, int rowCount, int mode) {
			double x0 = Corners[0].GetX();
			double y0 = Corners[0].GetY();
			double x1 = Corners[1].GetX();
			double y1 = Corners[1].GetY();
			double x2 = Corners[2].GetX();
			double y2 = Corners[2].GetY();
			double x3 = Corners[3].GetX();
			double y3 = Corners[3].GetY();
			double startX = x1 + (x3 - x1) / (colCount + 2);
			double startY = y1 + (y3 - y1) / (rowCount + 2);
			double endX = x2 - (x2 - x0) / (colCount + 2);
			double endY = y2 - (y2 - y0) / (rowCount + 2);
			int matches = 0;
			// There are colCount+1 samples and the pattern expects light at even indices and dark
			// at odd ones; samples outside bounds are skipped, not counted as misses.
			for (int i = 0; i <= colCount; i++) {
				double px = startX + (endX - startX) * i / colCount;
				double py = startY + (endY - startY) * i / colCount;
				int cx = (int)((px) + 0.5) - bounds.X;
				int cy = (int)((py) + 0.5) - bounds.Y;
				if (cx < 0 || cx >= bounds.Width || cy < 0 || cy >= bounds.Height)
					continue;
				bool dark = reader.GetSafeIntensity(bounds.X + cx, bounds.Y + cy) < threshold;
				if ((i % 2 == 0) && (!dark) || (i % 2 != 0) && (dark))
					matches++;
			}
			startX = endX;
			startY = endY;
			endX = x3 - (x3 - x1) / (colCount + 2);
			endY = y3 - (y3 - y1) / (rowCount + 2);
			for (int i = 0; i <= rowCount; i++) {
				double px = startX + (endX - startX) * i / rowCount;
				double py = startY + (endY - startY) * i / rowCount;
				int cx = (int)((px) + 0.5) - bounds.X;
				int cy = (int)((py) + 0.5) - bounds.Y;
				if (cx < 0 || cx >= bounds.Width || cy < 0 || cy >= bounds.Height)
					continue;
				bool dark = reader.GetSafeIntensity(bounds.X + cx, bounds.Y + cy) < threshold;
				if ((i % 2 == 0) && (!dark) || (i % 2 != 0) && (dark))
					matches++;
			}
			// The score is a percentage of colCount+rowCount, but up to colCount+rowCount+2
			// samples can match; with 10 and 10, a perfect 22 gives 2200/20 = 110.
			matches *= 100;
			matches /= (colCount + rowCount);

			int score = matches;
			return score;
		}
		/// <summary>
		/// Counts matches on half-legs of the same two legs: part 1 is the first half of the first
		/// leg, part 3 the first half of the second leg, part 2 the second halves of both.
		/// Midpoints fall in both halves, and any other part returns 0.
		/// </summary>
		int CountTimingSegment(int part, int colCount, int rowCount, int mode) {
			double x0 = Corners[0].GetX();
			double y0 = Corners[0].GetY();
			double x1 = Corners[1].GetX();
			double y1 = Corners[1].GetY();
			double x2 = Corners[2].GetX();
			double y2 = Corners[2].GetY();
			double x3 = Corners[3].GetX();
			double y3 = Corners[3].GetY();
			double startX = x1 + (x3 - x1) / (colCount + 2);
			double startY = y1 + (y3 - y1) / (rowCount + 2);
			double endX = x2 - (x2 - x0) / (colCount + 2);
			double endY = y2 - (y2 - y0) / (rowCount + 2);
			int matches = 0;
			if (part == 1) {
				for (int i = 0; i <= (colCount / 2); i++) {
					double px = startX + (endX - startX) * i / (colCount);
					double py = startY + (endY - startY) * i / (colCount);
					int cx = (int)((px) + 0.5) - bounds.X;
					int cy = (int)((py) + 0.5) - bounds.Y;
					if (cx < 0 || cx >= bounds.Width || cy < 0 || cy >= bounds.Height)
						continue;
					bool dark = reader.GetSafeIntensity(bounds.X + cx, bounds.Y + cy) < threshold;
					if ((i % 2 == 0) && (!dark) || (i % 2 != 0) && (dark))
						matches++;
				}
			} else if (part == 2) {
				for (int i = (colCount / 2); i <= colCount; i++) {
					double px = startX + (endX - startX) * i / (colCount);
					double py = startY + (endY - startY) * i / (colCount);
					int cx = (int)((px) + 0.5) - bounds.X;
					int cy = (int)((py) + 0.5) - bounds.Y;
					if (cx < 0 || cx >= bounds.Width || cy < 0 || cy >= bounds.Height)
						continue;
					bool dark = reader.GetSafeIntensity(bounds.X + cx, bounds.Y + cy) < threshold;
					if ((i % 2 == 0) && (!dark) || (i % 2 != 0) && (dark))
						matches++;
				}
				startX = endX;
				startY = endY;
				endX = x3 - (x3 - x1) / (colCount + 2);
				endY = y3 - (y3 - y1) / (rowCount + 2);
				for (int i = (rowCount / 2); i <= rowCount; i++) {
					double px = startX + (endX - startX) * i / (rowCount);
					double py = startY + (endY - startY) * i / (rowCount);
					int cx = (int)((px) + 0.5) - bounds.X;
					int cy = (int)((py) + 0.5) - bounds.Y;
					if (cx < 0 || cx >= bounds.Width || cy < 0 || cy >= bounds.Height)
						continue;
					bool dark = reader.GetSafeIntensity(bounds.X + cx, bounds.Y + cy) < threshold;
					if ((i % 2 == 0) && (!dark) || (i % 2 != 0) && (dark))
						matches++;
				}
			} else if (part == 3) {
				startX = endX;
				startY = endY;
				endX = x3 - (x3 - x1) / (colCount + 2);
				endY = y3 - (y3 - y1) / (rowCount + 2);
				for (int i = 0; i <= (rowCount / 2); i++) {
					double px = startX + (endX - startX) * i / (rowCount);
					double py = startY + (endY - startY) * i / (rowCount);
					int cx = (int)((px) + 0.5) - bounds.X;
					int cy = (int)((py) + 0.5) - bounds.Y;
					if (cx < 0 || cx >= bounds.Width || cy < 0 || cy >= bounds.Height)
						continue;
					bool dark = reader.GetSafeIntensity(bounds.X + cx, bounds.Y + cy) < threshold;
					if ((i % 2 == 0) && (!dark) || (i % 2 != 0) && (dark))
						matches++;
				}
			}
			int count = matches;
			return count;
		}
		/// <summary>
		/// Tries every offset in a (2*radius+1) square, 25 tries for radius 2, and moves corner 2
		/// by it each time. Corner 1 moves with it only in column 0 and corner 3 only in row 0, and
		/// neither moves in the last row or column.
		/// </summary>
		internal void AdjustCorners(int colCount, int rowCount, int radius) {
			int score = ScoreTimingPattern(colCount, rowCount);
			Point2[] corners = Corners;
			double x2 = corners[2].GetX();
			double y2 = corners[2].GetY();
			double x1 = 0;
			double y1 = 0;
			if (regionX == 0) {
				x1 = corners[1].GetX();
				y1 = corners[1].GetY();
			}
			double x3 = 0;
			double y3 = 0;
			if (regionY == 0) {
				x3 = corners[3].GetX();
				y3 = corners[3].GetY();
			}
			int best = Int32.MinValue + 1;
			int minDx = -1;
			int maxDx = -1;
			int minDy = -1;
			int maxDy = -1;
			for (int i = -radius; i <= radius; i++) {
				for (int j = -radius; j <= radius; j++) {
					corners[2].SetX((float)x2 + i);
					corners[2].SetY((float)y2 + j);
					if (regionX == 0 && regionY < gridSize.Height - 1) {
						corners[1].SetX((float)x1 + i);
						corners[1].SetY((float)y1 + j);
					}
					if (regionY == 0 && regionX < gridSize.Width - 1) {
						corners[3].SetX((float)x3 + i);
						corners[3].SetY((float)y3 + j);
					}
					int centerFlag = ((i == 0) && (j == 0)) ? 1 : 0;
					score = MeasureTimingPattern(colCount, rowCount, centerFlag);
					// Ties widen the range of best offsets, so a flat plateau of equal scores is
					// centred later, not resolved to its first cell.
					if (score > best) {
						best = score;
						minDx = maxDx = i;
						minDy = maxDy = j;
					} else if (score == best) {
						if (i < minDx)
							minDx = i;
						else if (i > maxDx)
							maxDx = i;
						if (j < minDy)
							minDy = j;
						else if (j > maxDy)
							maxDy = j;
					}
				}
			}
			// Integer division truncates toward zero; tied best offsets 1..3 give dx = 2.
			int dx = (minDx + maxDx) / 2;
			int dy = (minDy + maxDy) / 2;
			corners[2].SetX((float)x2 + dx);
			corners[2].SetY((float)y2 + dy);
			if (regionX == 0 && regionY < gridSize.Height - 1) {
				corners[1].SetX((float)x1 + dx);
				corners[1].SetY((float)y1 + dy);
			}
			if (regionY == 0 && regionX < gridSize.Width - 1) {
				corners[3].SetX((float)x3 + dx);
				corners[3].SetY((float)y3 + dy);
			}
		}
		/// <summary>
		/// Horizontal traces the line at row index rowCount from column -1 to colCount; vertical
		/// traces column colCount from row -1 to rowCount.
		/// </summary>
		internal void TraceTimingPattern(bool horizontal, int rowCount, int colCount) {
			Point start;
			Point end;
			if (horizontal) {
				start = GetModulePosition(-1, rowCount, rowCount, colCount, false);
				end = GetModulePosition(colCount, rowCount, rowCount, colCount, false);
			} else {
				start = GetModulePosition(colCount, -1, rowCount, colCount, false);
				end = GetModulePosition(colCount, rowCount, rowCount, colCount, false);
			}
			int x0 = start.X;
			int y0 = start.Y;
			int x1 = end.X;
			int y1 = end.Y;
			int dx = Math.Abs(x1 - x0);
			int dy = Math.Abs(y1 - y0);
			bool xMajor = dx > dy;
			int major, minor;
			if (xMajor) {
				major = dx;
				minor = dy;
			} else {
				major = dy;
				minor = dx;
			}
			// Bresenham stepping: the major axis advances every step and the minor one whenever
			// the accumulated error goes negative.
			int error = major / 2;
			int count = Math.Max(dx, dy) + 1;
			int[] bits = new int[count];
			Point[] path = new Point[count];
			int px = x0;
			int py = y0;
			for (int i = 0; i < count; i++) {
				path[i] = new Point(px, py);
				// Bits here are inverted relative to ReadModule: 0 is dark, and pixels outside
				// bounds count as light.
				if (px < 0 || px >= bounds.Width || py < 0 || py >= bounds.Height)
					bits[i] = 1;
				else bits[i] = reader.GetSafeIntensity(bounds.X + px, bounds.Y + py) < threshold ? 0 : 1;
				error -= minor;
				bool step = false;
				if (error < 0) {
					step = true;
					error += major;
				}
				if (xMajor) {
					if (px == x1)
						break;
					px += x1 > x0 ? 1 : -1;
					if (step)
						py += y1 > y0 ? 1 : -1;
				} else {
					if (py == y1)
						break;
					py += y1 > y0 ? 1 : -1;
					if (step)
						px += x1 > x0 ? 1 : -1;
				}
			}
			// edges counts runs. At each change, centers[edges] gets the midpoint of the run that
			// just ended, so centers[k] is the center of run k-1, and the last run never gets a
			// center.
			int edges = 1, current = bits[0], last = 0;
			int[] centers = new int[Math.Max(colCount, rowCount) + 3];
			for (int i = 1; i < count; i++) {
				if (bits[i] == current)
					continue;
				edges++;
				current = bits[i];
				int center = (last + i) / 2;
				if (edges < centers.Length)
					centers[edges] = center;
				last = i;
			}
			// The trace is kept only when it starts dark and has exactly colCount+2 runs (or
			// rowCount+2). centers[3..] then gives the interior runs; with colCount=4, runs D L D
			// L D L give 4 points. A failed trace leaves the earlier points untouched.
			if (horizontal && edges == colCount + 2 && bits[0] == 0) {
				bottomEdgePoints = new Point[colCount];
				for (int i = 0; i < colCount; i++)
					bottomEdgePoints[i] = new Point(path[centers[i + 3]].X + bounds.X, path[centers[i + 3]].Y + bounds.Y);
			} else if (!horizontal && edges == rowCount + 2 && bits[0] == 0) {
				rightEdgePoints = new Point[rowCount];
				for (int i = 0; i < rowCount; i++)
					rightEdgePoints[i] = new Point(path[centers[i + 3]].X + bounds.X, path[centers[i + 3]].Y + bounds.Y);
			}
		}

		/// <summary>
		/// Writes one entry per corner with its index and its X and Y values.
		/// </summary>
		public override string ToString() {
			StringBuilder Out = new StringBuilder();

			for (int i = 0; i < Corners.Length; i++)
				Out.Append(TextHelpers.DecodeBase64Text("WwA=") + i + TextHelpers.DecodeBase64Text("XQAgAHgAPQA=") + Corners[i].GetX() + TextHelpers.DecodeBase64Text("IAB5AD0A") + Corners[i].GetY());

			string returnObject = Out.ToString();
			return returnObject;
		}
	}
}
