namespace GridGeometry
{
	internal class BoundaryRegion
	{
		private Symbology.MatrixSymbolDecoder decoder;

		private System.Drawing.Rectangle bounds;

		private byte[][] pixels;

		internal Geometry.Point2[] Edges;

		private System.Drawing.Size gridSize;

		private int gridColumn;

		private int gridRow;

		private System.Drawing.Point[] rowBoundary = null;

		private System.Drawing.Point[] columnBoundary = null;

		internal BoundaryRegion(Symbology.MatrixSymbolDecoder symbol, Geometry.Point2[] blob, System.Drawing.Size regionsMatrix, int wInRegionsMatrix, int hInRegionsMatrix)
		{
			this.decoder = symbol;
			this.bounds = symbol.Bounds;
			this.pixels = symbol.Pixels;
			this.Edges = new Geometry.Point2[blob.Length];
			for (int i = 0; i < blob.Length; i++)
			{
				this.Edges[i] = new Geometry.Point2(blob[i].X, blob[i].GetY());
			}
			this.gridSize = regionsMatrix;
			this.gridColumn = wInRegionsMatrix;
			this.gridRow = hInRegionsMatrix;
		}

		internal void Reset()
		{
			this.bounds = System.Drawing.Rectangle.Empty;
			this.pixels = null;
			this.Edges = null;
		}

		private System.Drawing.Point GetModulePosition(int column, int row, int rowCount, int columnCount, bool useBoundaries)
		{
			double num = this.Edges[0].GetX() + (this.Edges[1].GetX() - this.Edges[0].GetX()) * (double)(column + 1) / (double)(columnCount + 2);
			double num2 = this.Edges[0].GetY() + (this.Edges[1].GetY() - this.Edges[0].GetY()) * (double)(column + 1) / (double)(columnCount + 2);
			double num3 = this.Edges[3].GetX() + (this.Edges[2].GetX() - this.Edges[3].GetX()) * (double)(column + 1) / (double)(columnCount + 2);
			double num4 = this.Edges[3].GetY() + (this.Edges[2].GetY() - this.Edges[3].GetY()) * (double)(column + 1) / (double)(columnCount + 2);
			double num5 = this.Edges[0].GetX() + (this.Edges[3].GetX() - this.Edges[0].GetX()) * (double)(row + 1) / (double)(rowCount + 2);
			double num6 = this.Edges[0].GetY() + (this.Edges[3].GetY() - this.Edges[0].GetY()) * (double)(row + 1) / (double)(rowCount + 2);
			double num7 = this.Edges[1].GetX() + (this.Edges[2].GetX() - this.Edges[1].GetX()) * (double)(row + 1) / (double)(rowCount + 2);
			double num8 = this.Edges[1].GetY() + (this.Edges[2].GetY() - this.Edges[1].GetY()) * (double)(row + 1) / (double)(rowCount + 2);
			if (useBoundaries)
			{
				if (this.rowBoundary != null)
				{
					num7 = (double)this.rowBoundary[row].X;
					num8 = (double)this.rowBoundary[row].Y;
				}
				if (this.gridRow > 0)
				{
					BoundaryRegion boundaryRegion = this.decoder.Regions[this.gridColumn][this.gridRow - 1];
					if (boundaryRegion.rowBoundary != null)
					{
						num5 = (double)boundaryRegion.rowBoundary[row].X;
						num6 = (double)boundaryRegion.rowBoundary[row].Y;
					}
				}
				if (this.columnBoundary != null)
				{
					num3 = (double)this.columnBoundary[column].X;
					num4 = (double)this.columnBoundary[column].Y;
				}
				if (this.gridColumn > 0)
				{
					BoundaryRegion boundaryRegion = this.decoder.Regions[this.gridColumn - 1][this.gridRow];
					if (boundaryRegion.columnBoundary != null)
					{
						num = (double)boundaryRegion.columnBoundary[column].X;
						num2 = (double)boundaryRegion.columnBoundary[column].Y;
					}
				}
			}
			Geometry.Point2 point = this.IntersectLines(num, num2, num3, num4, num5, num6, num7, num8);
			int num9 = (int)(point.GetX() + 0.5) - this.bounds.X;
			int num10 = (int)(point.GetY() + 0.5) - this.bounds.Y;
			return new System.Drawing.Point(num9, num10);
		}

		internal int IsCellFree(int column, int row, int rowCount, int columnCount, bool useBoundaries)
		{
			System.Drawing.Point point = this.GetModulePosition(column, row, rowCount, columnCount, useBoundaries);
			int x2 = point.X;
			int y = point.Y;
			int result;
			if (x2 >= 0 && x2 < this.pixels.Length && y >= 0 && y < this.pixels[0].Length)
			{
				bool flag = this.pixels[x2][y] == 0;
				result = (flag ? 1 : 0);
			}
			else
			{
				result = 0;
			}
			return result;
		}

		private Geometry.Point2 IntersectLines(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
		{
			double num = (x2 - x1) * (x3 * y4 - x4 * y3) - (x4 - x3) * (x1 * y2 - x2 * y1);
			double num2 = (y3 - y4) * (x1 * y2 - x2 * y1) - (y1 - y2) * (x3 * y4 - x4 * y3);
			double num3 = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
			num /= num3;
			num2 /= num3;
			return new Geometry.Point2(num, num2);
		}

		private int MeasureTimingScore(int horizontalCount, int verticalCount)
		{
			return this.MeasureTimingScore(horizontalCount, verticalCount, 0);
		}

		private int MeasureTimingScore(int horizontalCount, int verticalCount, int attempt)
		{
			double num = this.Edges[0].GetX();
			double num2 = this.Edges[0].GetY();
			double num3 = this.Edges[1].GetX();
			double num4 = this.Edges[1].GetY();
			double num5 = this.Edges[2].GetX();
			double num6 = this.Edges[2].GetY();
			double num7 = this.Edges[3].GetX();
			double num8 = this.Edges[3].GetY();
			double num9 = num3 + (num7 - num3) / (double)(horizontalCount + 2);
			double num10 = num4 + (num8 - num4) / (double)(verticalCount + 2);
			double num11 = num5 - (num5 - num) / (double)(horizontalCount + 2);
			double num12 = num6 - (num6 - num2) / (double)(verticalCount + 2);
			int num13 = 0;
			for (int j = 0; j <= horizontalCount; j++)
			{
				double num14 = num9 + (num11 - num9) * (double)j / (double)horizontalCount;
				double num15 = num10 + (num12 - num10) * (double)j / (double)horizontalCount;
				int num16 = (int)(num14 + 0.5) - this.bounds.X;
				int num17 = (int)(num15 + 0.5) - this.bounds.Y;
				if (num16 >= 0 && num16 < this.pixels.Length && num17 >= 0 && num17 < this.pixels[0].Length)
				{
					bool flag = this.pixels[num16][num17] == 0;
					if (j % 2 == 0 && !flag)
					{
						num13++;
					}
					else
					{
						if (j % 2 != 0 && flag)
						{
							num13++;
						}
					}
				}
			}
			num9 = num11;
			num10 = num12;
			num11 = num7 - (num7 - num3) / (double)(horizontalCount + 2);
			num12 = num8 - (num8 - num4) / (double)(verticalCount + 2);
			for (int j = 0; j <= verticalCount; j++)
			{
				double num14 = num9 + (num11 - num9) * (double)j / (double)verticalCount;
				double num15 = num10 + (num12 - num10) * (double)j / (double)verticalCount;
				int num16 = (int)(num14 + 0.5) - this.bounds.X;
				int num17 = (int)(num15 + 0.5) - this.bounds.Y;
				if (num16 >= 0 && num16 < this.pixels.Length && num17 >= 0 && num17 < this.pixels[0].Length)
				{
					bool flag = this.pixels[num16][num17] == 0;
					if (j % 2 == 0 && !flag)
					{
						num13++;
					}
					else
					{
						if (j % 2 != 0 && flag)
						{
							num13++;
						}
					}
				}
			}
			num13 *= 100;
			num13 /= horizontalCount + verticalCount;
			return num13;
		}

		internal void OptimizeEdges(int horizontalCount, int verticalCount, int radius)
		{
			int num = this.MeasureTimingScore(horizontalCount, verticalCount);
			Geometry.Point2[] array = this.Edges;
			double x = array[2].GetX();
			double y = array[2].GetY();
			double num2 = 0.0;
			double num3 = 0.0;
			if (this.gridColumn == 0)
			{
				num2 = array[1].GetX();
				num3 = array[1].GetY();
			}
			double num4 = 0.0;
			double num5 = 0.0;
			if (this.gridRow == 0)
			{
				num4 = array[3].GetX();
				num5 = array[3].GetY();
			}
			int num6 = -2147483647;
			int num7 = -1;
			int num8 = -1;
			int num9 = -1;
			int num10 = -1;
			for (int i = -radius; i <= radius; i++)
			{
				for (int j = -radius; j <= radius; j++)
				{
					array[2].SetX((float)x + (float)j);
					array[2].SetY((float)y + (float)i);
					if (this.gridColumn == 0 && this.gridRow < this.gridSize.Height - 1)
					{
						array[1].SetX((float)num2 + (float)j);
						array[1].SetY((float)num3 + (float)i);
					}
					if (this.gridRow == 0 && this.gridColumn < this.gridSize.Width - 1)
					{
						array[3].SetX((float)num4 + (float)j);
						array[3].SetY((float)num5 + (float)i);
					}
					int h2 = 0;
					if (j == 0 && i == 0)
					{
						h2 = 1;
					}
					num = this.MeasureTimingScore(horizontalCount, verticalCount, h2);
					if (num > num6)
					{
						num6 = num;
						num7 = (num8 = j);
						num9 = (num10 = i);
					}
					else
					{
						if (num == num6)
						{
							if (j < num7)
							{
								num7 = j;
							}
							else
							{
								if (j > num8)
								{
									num8 = j;
								}
							}
							if (i < num9)
							{
								num9 = i;
							}
							else
							{
								if (i > num10)
								{
									num10 = i;
								}
							}
						}
					}
				}
			}
			int num11 = (num7 + num8) / 2;
			int num12 = (num9 + num10) / 2;
			array[2].SetX((float)x + (float)num11);
			array[2].SetY((float)y + (float)num12);
			if (this.gridColumn == 0 && this.gridRow < this.gridSize.Height - 1)
			{
				array[1].SetX((float)num2 + (float)num11);
				array[1].SetY((float)num3 + (float)num12);
			}
			if (this.gridRow == 0 && this.gridColumn < this.gridSize.Width - 1)
			{
				array[3].SetX((float)num4 + (float)num11);
				array[3].SetY((float)num5 + (float)num12);
			}
		}

		internal void TraceBoundary(bool columns, int rowCount, int columnCount)
		{
			System.Drawing.Point point;
			System.Drawing.Point point2;
			if (columns)
			{
				point = this.GetModulePosition(-1, rowCount, rowCount, columnCount, false);
				point2 = this.GetModulePosition(columnCount, rowCount, rowCount, columnCount, false);
			}
			else
			{
				point = this.GetModulePosition(columnCount, -1, rowCount, columnCount, false);
				point2 = this.GetModulePosition(columnCount, rowCount, rowCount, columnCount, false);
			}
			int x2 = point.X;
			int y = point.Y;
			int x3 = point2.X;
			int y2 = point2.Y;
			int num = System.Math.Abs(x3 - x2);
			int num2 = System.Math.Abs(y2 - y);
			bool flag = num > num2;
			int num3;
			int num4;
			if (flag)
			{
				num3 = num;
				num4 = num2;
			}
			else
			{
				num3 = num2;
				num4 = num;
			}
			int num5 = num3 / 2;
			int num6 = System.Math.Max(num, num2) + 1;
			int[] array = new int[num6];
			System.Drawing.Point[] linePoints = new System.Drawing.Point[num6];
			int num7 = x2;
			int num8 = y;
			for (int i = 0; i < num6; i++)
			{
				linePoints[i] = new System.Drawing.Point(num7, num8);
				if (num7 < 0 || num7 >= this.pixels.Length || num8 < 0 || num8 >= this.pixels[0].Length)
				{
					array[i] = 1;
				}
				else
				{
					array[i] = (int)this.pixels[num7][num8];
				}
				num5 -= num4;
				bool flag2 = false;
				if (num5 < 0)
				{
					flag2 = true;
					num5 += num3;
				}
				if (flag)
				{
					if (num7 == x3)
					{
						break;
					}
					if (x3 > x2)
					{
						num7++;
					}
					else
					{
						num7--;
					}
					if (flag2)
					{
						if (y2 > y)
						{
							num8++;
						}
						else
						{
							num8--;
						}
					}
				}
				else
				{
					if (num8 == y2)
					{
						break;
					}
					if (y2 > y)
					{
						num8++;
					}
					else
					{
						num8--;
					}
					if (flag2)
					{
						if (x3 > x2)
						{
							num7++;
						}
						else
						{
							num7--;
						}
					}
				}
			}
			int num9 = 1;
			int num10 = array[0];
			int num11 = 0;
			int[] array2 = new int[System.Math.Max(columnCount, rowCount) + 3];
			for (int i = 1; i < num6; i++)
			{
				if (array[i] != num10)
				{
					num9++;
					num10 = array[i];
					int num12 = (num11 + i) / 2;
					if (num9 < array2.Length)
					{
						array2[num9] = num12;
					}
					num11 = i;
				}
			}
			if (columns && num9 == columnCount + 2 && array[0] == 0)
			{
				this.columnBoundary = new System.Drawing.Point[columnCount];
				for (int i = 0; i < columnCount; i++)
				{
					this.columnBoundary[i] = new System.Drawing.Point(linePoints[array2[i + 3]].X + this.bounds.X, linePoints[array2[i + 3]].Y + this.bounds.Y);
				}
				return;
			}
			if (!columns && num9 == rowCount + 2 && array[0] == 0)
			{
				this.rowBoundary = new System.Drawing.Point[rowCount];
				for (int i = 0; i < rowCount; i++)
				{
					this.rowBoundary[i] = new System.Drawing.Point(linePoints[array2[i + 3]].X + this.bounds.X, linePoints[array2[i + 3]].Y + this.bounds.Y);
				}
			}
		}

		public override string ToString()
		{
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
