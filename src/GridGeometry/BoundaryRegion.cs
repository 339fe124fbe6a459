/*
 * Samples a region of a binarised symbol image bounded by four corner points. Each module is
 * located by intersecting a line interpolated between two opposite edges with a line interpolated
 * between the other two. OptimizeEdges nudges the corners by a grid search, scoring each try with
 * MeasureTimingScore against an expected light/dark alternation along two sides. TraceBoundary
 * walks a line near the far sides and, when it finds the expected number of alternating runs,
 * keeps one point per module in rowBoundary or columnBoundary. ReadModule can then use this
 * region's boundaries, and those of the regions at the previous grid row and column (reached
 * through the decoder's Regions table), in place of interpolated end points; any boundary that was
 * not traced falls back to interpolation.
 */
namespace GridGeometry
{
	internal class BoundaryRegion
	{
		/// <summary>
		/// Used only to reach neighbouring regions through Regions[column][row], so that traced
		/// boundary points are shared.
		/// </summary>
		private Symbology.MatrixSymbolDecoder decoder;

		/// <summary>
		/// Offset between image coordinates (used by Edges and the boundary points) and pixel array
		/// indices; positions have its X and Y subtracted before indexing pixels.
		/// </summary>
		private System.Drawing.Rectangle bounds;

		/// <summary>
		/// Indexed [x][y]: Length is the width and pixels[0].Length the height; a value of 0 counts
		/// as dark.
		/// </summary>
		private byte[][] pixels;

		/// <summary>
		/// The four corners in image coordinates: rows are interpolated along 0→1 and 3→2, and
		/// columns along 0→3 and 1→2. OptimizeEdges moves them in place.
		/// </summary>
		internal Geometry.Point2[] Edges;

		/// <summary>
		/// Width and height of the grid of regions, used to leave shared corners unmoved in the
		/// last grid column or row.
		/// </summary>
		private System.Drawing.Size gridSize;

		private int gridColumn;

		private int gridRow;

		/// <summary>
		/// Null until TraceBoundary accepts a row trace; then it holds one image point per column,
		/// used as the bottom end of each column line here and as the top end in the region at the
		/// next grid row.
		/// </summary>
		private System.Drawing.Point[] rowBoundary = null;

		/// <summary>
		/// Null until TraceBoundary accepts a column trace; then it holds one image point per row,
		/// used as the right end of each row line here and as the left end in the region at the
		/// next grid column.
		/// </summary>
		private System.Drawing.Point[] columnBoundary = null;

		internal BoundaryRegion(Symbology.MatrixSymbolDecoder symbol, Geometry.Point2[] corners, System.Drawing.Size gridSize, int gridColumn, int gridRow)
		{
			this.decoder = symbol;
			this.bounds = symbol.Bounds;
			this.pixels = symbol.Pixels;
			// Each corner is rebuilt as a new Point2, so moving Edges later leaves the caller's
			// corners entries untouched.
			this.Edges = new Geometry.Point2[corners.Length];
			for (int i = 0; i < corners.Length; i++)
			{
				this.Edges[i] = new Geometry.Point2(corners[i].X, corners[i].GetY());
			}
			this.gridSize = gridSize;
			this.gridColumn = gridColumn;
			this.gridRow = gridRow;
		}

		/// <summary>
		/// After this, every other member reads a null Edges or pixels, so it must come after the
		/// last sampling call; the boundary arrays are kept, so neighbouring regions can still read
		/// them.
		/// </summary>
		internal void Reset()
		{
			this.bounds = System.Drawing.Rectangle.Empty;
			this.pixels = null;
			this.Edges = null;
		}

		/// <summary>
		/// Row r of n lies at fraction (r+1)/(n+2) along the side edges. With rowCount 10, row 0
		/// gives 1/12 and row 9 gives 10/12, while row -1 gives the corner itself and row rowCount
		/// gives 11/12, which TraceBoundary relies on.
		/// </summary>
		private System.Drawing.Point GetModulePosition(int row, int column, int columnCount, int rowCount, bool useBoundaries)
		{
			double leftX = this.Edges[0].GetX() + (this.Edges[1].GetX() - this.Edges[0].GetX()) * (double)(row + 1) / (double)(rowCount + 2);
			double leftY = this.Edges[0].GetY() + (this.Edges[1].GetY() - this.Edges[0].GetY()) * (double)(row + 1) / (double)(rowCount + 2);
			double rightX = this.Edges[3].GetX() + (this.Edges[2].GetX() - this.Edges[3].GetX()) * (double)(row + 1) / (double)(rowCount + 2);
			double rightY = this.Edges[3].GetY() + (this.Edges[2].GetY() - this.Edges[3].GetY()) * (double)(row + 1) / (double)(rowCount + 2);
			double topX = this.Edges[0].GetX() + (this.Edges[3].GetX() - this.Edges[0].GetX()) * (double)(column + 1) / (double)(columnCount + 2);
			double topY = this.Edges[0].GetY() + (this.Edges[3].GetY() - this.Edges[0].GetY()) * (double)(column + 1) / (double)(columnCount + 2);
			double bottomX = this.Edges[1].GetX() + (this.Edges[2].GetX() - this.Edges[1].GetX()) * (double)(column + 1) / (double)(columnCount + 2);
			double bottomY = this.Edges[1].GetY() + (this.Edges[2].GetY() - this.Edges[1].GetY()) * (double)(column + 1) / (double)(columnCount + 2);
			// Traced points replace interpolated ends: this region's own boundaries for bottom and
			// right, the neighbours' for top and left. When boundaries exist, row must be below
			// rowCount and column below columnCount, since the arrays hold exactly that many
			// points.
			if (useBoundaries)
			{
				if (this.rowBoundary != null)
				{
					bottomX = (double)this.rowBoundary[column].X;
					bottomY = (double)this.rowBoundary[column].Y;
				}
				if (this.gridRow > 0)
				{
					BoundaryRegion boundaryRegion = this.decoder.Regions[this.gridColumn][this.gridRow - 1];
					if (boundaryRegion.rowBoundary != null)
					{
						topX = (double)boundaryRegion.rowBoundary[column].X;
						topY = (double)boundaryRegion.rowBoundary[column].Y;
					}
				}
				if (this.columnBoundary != null)
				{
					rightX = (double)this.columnBoundary[row].X;
					rightY = (double)this.columnBoundary[row].Y;
				}
				if (this.gridColumn > 0)
				{
					BoundaryRegion boundaryRegion = this.decoder.Regions[this.gridColumn - 1][this.gridRow];
					if (boundaryRegion.columnBoundary != null)
					{
						leftX = (double)boundaryRegion.columnBoundary[row].X;
						leftY = (double)boundaryRegion.columnBoundary[row].Y;
					}
				}
			}
			Geometry.Point2 point = this.IntersectLines(leftX, leftY, rightX, rightY, topX, topY, bottomX, bottomY);
			// Rounds by adding 0.5 and truncating, then shifts into pixel indices; for example,
			// 12.6 with bounds.X 10 gives 13 - 10 = 3.
			int x = (int)(point.GetX() + 0.5) - this.bounds.X;
			int y = (int)(point.GetY() + 0.5) - this.bounds.Y;
			return new System.Drawing.Point(x, y);
		}

		/// <summary>
		/// Returns 1 for dark and 0 for light; a position outside the pixel array reads as light.
		/// </summary>
		internal int ReadModule(int row, int column, int columnCount, int rowCount, bool useBoundaries)
		{
			System.Drawing.Point point = this.GetModulePosition(row, column, columnCount, rowCount, useBoundaries);
			int x = point.X;
			int y = point.Y;
			int result;
			if (x >= 0 && x < this.pixels.Length && y >= 0 && y < this.pixels[0].Length)
			{
				bool isDark = this.pixels[x][y] == 0;
				result = (isDark ? 1 : 0);
			}
			else
			{
				result = 0;
			}
			return result;
		}

		/// <summary>
		/// Intersection of the line through (x1,y1),(x2,y2) with the line through (x3,y3),(x4,y4)
		/// in determinant form; the denominator is the cross product of the two directions.
		/// </summary>
		private Geometry.Point2 IntersectLines(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
		{
			double x = (x2 - x1) * (x3 * y4 - x4 * y3) - (x4 - x3) * (x1 * y2 - x2 * y1);
			double y = (y3 - y4) * (x1 * y2 - x2 * y1) - (y1 - y2) * (x3 * y4 - x4 * y3);
			double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
			x /= denominator;
			y /= denominator;
			return new Geometry.Point2(x, y);
		}

		private int MeasureTimingScore(int horizontalCount, int verticalCount)
		{
			return this.MeasureTimingScore(horizontalCount, verticalCount, 0);
		}

		/// <summary>
		/// Samples two legs, from near corner 1 to near corner 2 and then on to near corner 3,
		/// expecting light at even indices and dark at odd ones. Each match scores one, and samples
		/// outside the image score nothing. Each leg takes count+1 samples, so with both counts at
		/// 10 a perfect match gives 22*100/20 = 110.
		/// </summary>
		private int MeasureTimingScore(int horizontalCount, int verticalCount, int attempt)
		{
			double x0 = this.Edges[0].GetX();
			double y0 = this.Edges[0].GetY();
			double x1 = this.Edges[1].GetX();
			double y1 = this.Edges[1].GetY();
			double x2 = this.Edges[2].GetX();
			double y2 = this.Edges[2].GetY();
			double x3 = this.Edges[3].GetX();
			double y3 = this.Edges[3].GetY();
			// Each coordinate is pulled toward the opposite corner by 1/(count+2) of the
			// difference, with x using the horizontal count and y the vertical count.
			double startX = x1 + (x3 - x1) / (double)(horizontalCount + 2);
			double startY = y1 + (y3 - y1) / (double)(verticalCount + 2);
			double endX = x2 - (x2 - x0) / (double)(horizontalCount + 2);
			double endY = y2 - (y2 - y0) / (double)(verticalCount + 2);
			int score = 0;
			for (int j = 0; j <= horizontalCount; j++)
			{
				double sampleX = startX + (endX - startX) * (double)j / (double)horizontalCount;
				double sampleY = startY + (endY - startY) * (double)j / (double)horizontalCount;
				int x = (int)(sampleX + 0.5) - this.bounds.X;
				int y = (int)(sampleY + 0.5) - this.bounds.Y;
				if (x >= 0 && x < this.pixels.Length && y >= 0 && y < this.pixels[0].Length)
				{
					bool isDark = this.pixels[x][y] == 0;
					if (j % 2 == 0 && !isDark)
					{
						score++;
					}
					else
					{
						if (j % 2 != 0 && isDark)
						{
							score++;
						}
					}
				}
			}
			// The second leg starts where the first ended, so that point is sampled and scored in
			// both legs.
			startX = endX;
			startY = endY;
			endX = x3 - (x3 - x1) / (double)(horizontalCount + 2);
			endY = y3 - (y3 - y1) / (double)(verticalCount + 2);
			for (int j = 0; j <= verticalCount; j++)
			{
				double sampleX = startX + (endX - startX) * (double)j / (double)verticalCount;
				double sampleY = startY + (endY - startY) * (double)j / (double)verticalCount;
				int x = (int)(sampleX + 0.5) - this.bounds.X;
				int y = (int)(sampleY + 0.5) - this.bounds.Y;
				if (x >= 0 && x < this.pixels.Length && y >= 0 && y < this.pixels[0].Length)
				{
					bool isDark = this.pixels[x][y] == 0;
					if (j % 2 == 0 && !isDark)
					{
						score++;
					}
					else
					{
						if (j % 2 != 0 && isDark)
						{
							score++;
						}
					}
				}
			}
			// Scales to a percentage of h+v using integer division, so fractions are dropped.
			score *= 100;
			score /= horizontalCount + verticalCount;
			return score;
		}

		internal void OptimizeEdges(int horizontalCount, int verticalCount, int radius)
		{
			int score = this.MeasureTimingScore(horizontalCount, verticalCount);
			Geometry.Point2[] corners = this.Edges;
			double corner2X = corners[2].GetX();
			double corner2Y = corners[2].GetY();
			// Corners 1 and 3 are saved only for regions in the first grid column or row, the only
			// cases in which they are moved.
			double corner1X = 0.0;
			double corner1Y = 0.0;
			if (this.gridColumn == 0)
			{
				corner1X = corners[1].GetX();
				corner1Y = corners[1].GetY();
			}
			double corner3X = 0.0;
			double corner3Y = 0.0;
			if (this.gridRow == 0)
			{
				corner3X = corners[3].GetX();
				corner3Y = corners[3].GetY();
			}
			int bestScore = -2147483647;
			int minBestDx = -1;
			int maxBestDx = -1;
			int minBestDy = -1;
			int maxBestDy = -1;
			// Tries every offset in a (2·radius+1)² square; radius 2 gives 25 tries. Corner 2
			// always moves; corner 1 moves only in the first column and not the last row, and
			// corner 3 only in the first row and not the last column, each by the same offset.
			for (int i = -radius; i <= radius; i++)
			{
				for (int j = -radius; j <= radius; j++)
				{
					corners[2].SetX((float)corner2X + (float)j);
					corners[2].SetY((float)corner2Y + (float)i);
					if (this.gridColumn == 0 && this.gridRow < this.gridSize.Height - 1)
					{
						corners[1].SetX((float)corner1X + (float)j);
						corners[1].SetY((float)corner1Y + (float)i);
					}
					if (this.gridRow == 0 && this.gridColumn < this.gridSize.Width - 1)
					{
						corners[3].SetX((float)corner3X + (float)j);
						corners[3].SetY((float)corner3Y + (float)i);
					}
					int atCentre = 0;
					if (j == 0 && i == 0)
					{
						atCentre = 1;
					}
					score = this.MeasureTimingScore(horizontalCount, verticalCount, atCentre);
					if (score > bestScore)
					{
						bestScore = score;
						minBestDx = (maxBestDx = j);
						minBestDy = (maxBestDy = i);
					}
					else
					{
						// Ties widen a box of best offsets, tracking min and max separately on
						// each axis.
						if (score == bestScore)
						{
							if (j < minBestDx)
							{
								minBestDx = j;
							}
							else
							{
								if (j > maxBestDx)
								{
									maxBestDx = j;
								}
							}
							if (i < minBestDy)
							{
								minBestDy = i;
							}
							else
							{
								if (i > maxBestDy)
								{
									maxBestDy = i;
								}
							}
						}
					}
				}
			}
			// The final offset is the middle of the tie box, with integer division truncating
			// toward zero: ties at dx -2 and 1 give (-2+1)/2 = 0.
			int bestDx = (minBestDx + maxBestDx) / 2;
			int bestDy = (minBestDy + maxBestDy) / 2;
			corners[2].SetX((float)corner2X + (float)bestDx);
			corners[2].SetY((float)corner2Y + (float)bestDy);
			if (this.gridColumn == 0 && this.gridRow < this.gridSize.Height - 1)
			{
				corners[1].SetX((float)corner1X + (float)bestDx);
				corners[1].SetY((float)corner1Y + (float)bestDy);
			}
			if (this.gridRow == 0 && this.gridColumn < this.gridSize.Width - 1)
			{
				corners[3].SetX((float)corner3X + (float)bestDx);
				corners[3].SetY((float)corner3Y + (float)bestDy);
			}
		}

		internal void TraceBoundary(bool columns, int columnCount, int rowCount)
		{
			System.Drawing.Point start;
			System.Drawing.Point end;
			// The column trace runs from row -1 to row rowCount at column fraction
			// (columnCount+1)/(columnCount+2); the row trace is its transpose. Both use
			// interpolation only.
			if (columns)
			{
				start = this.GetModulePosition(-1, columnCount, columnCount, rowCount, false);
				end = this.GetModulePosition(rowCount, columnCount, columnCount, rowCount, false);
			}
			else
			{
				start = this.GetModulePosition(rowCount, -1, columnCount, rowCount, false);
				end = this.GetModulePosition(rowCount, columnCount, columnCount, rowCount, false);
			}
			int startX = start.X;
			int startY = start.Y;
			int endX = end.X;
			int endY = end.Y;
			int dx = System.Math.Abs(endX - startX);
			int dy = System.Math.Abs(endY - startY);
			bool xMajor = dx > dy;
			int majorDelta;
			int minorDelta;
			if (xMajor)
			{
				majorDelta = dx;
				minorDelta = dy;
			}
			else
			{
				majorDelta = dy;
				minorDelta = dx;
			}
			// Bresenham walk: error starts at half the major delta, and each step subtracts the
			// minor delta; when error drops below zero, the minor axis steps and the major delta
			// is added back. pointCount covers both end points.
			int error = majorDelta / 2;
			int pointCount = System.Math.Max(dx, dy) + 1;
			int[] samples = new int[pointCount];
			System.Drawing.Point[] linePoints = new System.Drawing.Point[pointCount];
			int x = startX;
			int y = startY;
			for (int i = 0; i < pointCount; i++)
			{
				linePoints[i] = new System.Drawing.Point(x, y);
				if (x < 0 || x >= this.pixels.Length || y < 0 || y >= this.pixels[0].Length)
				{
					// Outside the image, samples are recorded as 1, which is non-zero and so reads
					// like light when runs are counted.
					samples[i] = 1;
				}
				else
				{
					samples[i] = (int)this.pixels[x][y];
				}
				error -= minorDelta;
				bool stepMinor = false;
				if (error < 0)
				{
					stepMinor = true;
					error += majorDelta;
				}
				if (xMajor)
				{
					// Stops once the major coordinate reaches its end value.
					if (x == endX)
					{
						break;
					}
					if (endX > startX)
					{
						x++;
					}
					else
					{
						x--;
					}
					if (stepMinor)
					{
						if (endY > startY)
						{
							y++;
						}
						else
						{
							y--;
						}
					}
				}
				else
				{
					if (y == endY)
					{
						break;
					}
					if (endY > startY)
					{
						y++;
					}
					else
					{
						y--;
					}
					if (stepMinor)
					{
						if (endX > startX)
						{
							x++;
						}
						else
						{
							x--;
						}
					}
				}
			}
			// After the k-th change, runCount is k+1 and runCentres[k+1] gets the centre of run k,
			// which ended there; the last run never gets a centre. The centre is (start + next
			// start)/2, so a run over 4..7 gives (4+8)/2 = 6.
			int runCount = 1;
			int runValue = samples[0];
			int runStart = 0;
			// Sized max(count)+3 so index count+2 fits; centres beyond the end are dropped.
			int[] runCentres = new int[System.Math.Max(rowCount, columnCount) + 3];
			for (int i = 1; i < pointCount; i++)
			{
				if (samples[i] != runValue)
				{
					runCount++;
					runValue = samples[i];
					int runCentre = (runStart + i) / 2;
					if (runCount < runCentres.Length)
					{
						runCentres[runCount] = runCentre;
					}
					runStart = i;
				}
			}
			// Accepted only when the trace starts dark and has exactly rowCount+2 runs. Entries
			// 3..rowCount+2 then hold runs 2 to rowCount+1, skipping the first dark run and the
			// last run. With rowCount 4 there are 6 runs and entries 3..6 are used. Adding bounds
			// back stores image coordinates, like Edges.
			if (columns && runCount == rowCount + 2 && samples[0] == 0)
			{
				this.columnBoundary = new System.Drawing.Point[rowCount];
				for (int i = 0; i < rowCount; i++)
				{
					this.columnBoundary[i] = new System.Drawing.Point(linePoints[runCentres[i + 3]].X + this.bounds.X, linePoints[runCentres[i + 3]].Y + this.bounds.Y);
				}
				return;
			}
			// The same acceptance rule applied to the row trace, giving columnCount points.
			if (!columns && runCount == columnCount + 2 && samples[0] == 0)
			{
				this.rowBoundary = new System.Drawing.Point[columnCount];
				for (int i = 0; i < columnCount; i++)
				{
					this.rowBoundary[i] = new System.Drawing.Point(linePoints[runCentres[i + 3]].X + this.bounds.X, linePoints[runCentres[i + 3]].Y + this.bounds.Y);
				}
			}
		}

		public override string ToString()
		{
			// Appends one entry per corner, made of its index and its X and Y values joined by
			// fixed text pieces.
			System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
			for (int i = 0; i < this.Edges.Length; i++)
			{
				stringBuilder.Append(string.Concat(new object[]
				{
					TextHelpers.DecodeBase64Text("WwA="),
					i,
					TextHelpers.DecodeBase64Text("XQAgAHgAPQA="),
					this.Edges[i].GetX(),
					TextHelpers.DecodeBase64Text("IAB5AD0A"),
					this.Edges[i].GetY()
				}));
			}
			return stringBuilder.ToString();
		}
	}
}
