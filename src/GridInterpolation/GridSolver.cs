/*
 * Maps module coordinates to image pixel positions, with the centers of the three candidate groups
 * as anchors. Above version 1, the constructor builds a grid of PointResult entries at alignment
 * origins and seeds three corners with those centers. It fills every other entry in a fixed order
 * by affine extrapolation from entries already placed, then refines each one with a spiral search
 * of the image for a dark-light-dark ring. Locate extrapolates straight from the three centers for
 * version 1 and interpolates bilinearly inside a grid cell otherwise.
 */
using System;
using System.Drawing;

namespace GridInterpolation
{
	class GridSolver
	{
		int codeVersion;
		Obralio.Bars.BarReader reader;
		int blackThreshold;
		Barcodes.QrCode.CandidateGroup apexA;
		Barcodes.QrCode.CandidateGroup apexB;
		Barcodes.QrCode.CandidateGroup apexC;
		/// <summary>
		/// Indexed [row, column], although GetPatternOrigin takes the column before the row; it
		/// stays null for version 1.
		/// </summary>
		Detection.PointResult[,] grid;

		Diagnostics.DecoderDebugger decoderDebugger;

		internal GridSolver(int version, Obralio.Bars.BarReader barReader, int threshold, 
			Barcodes.QrCode.CandidateGroup a, Barcodes.QrCode.CandidateGroup b, Barcodes.QrCode.CandidateGroup c, Diagnostics.DecoderDebugger debugger)
		{
			codeVersion = version;
			reader = barReader;
			blackThreshold = threshold;
			apexA = a;
			apexB = b;
			apexC = c;
			decoderDebugger = debugger;
			if (version == 1)
			{
				return;
			}
			int count = Barcodes.QrCode.QrMatrixBuilder.GetAlignmentCount(version);
			grid = new Detection.PointResult[count, count];
			for (int row = 0; row < count; row++)
			{
				for (int column = 0; column < count; column++)
				{
					grid[row, column] = new Detection.PointResult( Barcodes.QrCode.QrMatrixBuilder.GetPatternOrigin(version, column, row) );
				}		
			}
			grid[0, 0] = new Detection.PointResult( Barcodes.QrCode.QrMatrixBuilder.GetPatternOrigin(version, 0, 0) );
			grid[0, count - 1] = new Detection.PointResult( Barcodes.QrCode.QrMatrixBuilder.GetPatternOrigin(version, count - 1, 0) );
			grid[count - 1, 0] = new Detection.PointResult( Barcodes.QrCode.QrMatrixBuilder.GetPatternOrigin(version, 0, count - 1) );
			// Row 0 column 0 gets a, row 0 last column gets b, and last row column 0 gets c; every
			// later estimate derives from these.
			grid[0, 0].SetBar(a.GetCenter());
			grid[0, count - 1].SetBar(b.GetCenter());
			grid[count - 1, 0].SetBar(c.GetCenter());
			if (version < 7)
			{
				Interpolate(grid[1, 1], grid[0, 0], grid[0, 1], grid[1, 0], true);
			}
			else
			{
				// Entries [0,1] and [1,0] come from the three seeded corners, then [1,1] comes
				// from those two and [0,0].
				Interpolate(grid[0, 1], grid[0, 0], grid[0, count - 1], grid[count - 1, 0], true);
				Interpolate(grid[1, 0], grid[0, 0], grid[0, count - 1], grid[count - 1, 0], true);
				Interpolate(grid[1, 1], grid[0, 0], grid[0, 1], grid[1, 0], true);
				// Each pass fills the edge entries at index, then row and column index up to the
				// diagonal, so every Interpolate call reads only entries whose bar is already set.
				for (int index = 2; index < count; index++)
				{
					// Next to the last index, the seeded corner at index + 1 serves as a
					// reference; at the last index the edge entry is that corner and is not
					// re-estimated.
					if (index == count - 2)
					{
						Interpolate(grid[0, index], grid[0, index - 1], grid[0, index + 1], grid[1, index - 1], true);
						Interpolate(grid[index, 0], grid[index - 1, 0], grid[index + 1, 0], grid[index - 1, 1], true);
					}
					else if (index < count - 2)
					{
						Interpolate(grid[0, index], grid[0, index - 1], grid[1, index - 2], grid[1, index - 1], true);
						Interpolate(grid[index, 0], grid[index - 1, 0], grid[index - 2, 1], grid[index - 1, 1], true);
					}
					for (int inner = 1; inner < index; inner++)
					{
						Interpolate(grid[inner, index], grid[inner - 1, index - 1], grid[inner - 1, index], grid[inner, index - 1], true);
						Interpolate(grid[index, inner], grid[index - 1, inner - 1], grid[index - 1, inner], grid[index, inner - 1], true);
					}
					Interpolate(grid[index, index], grid[index - 1, index - 1], grid[index - 1, index], grid[index, index - 1], true);
				}
			}
			// Each seeded corner, or [1,1] below version 7, is swapped for an entry offset three
			// modules on each axis, with its bar extrapolated from the old entry and two
			// neighbours without searching the image.
			Detection.PointResult corner;
			if (version < 7)
			{
				corner = new Detection.PointResult( new Point(grid[1, 1].GetLocation().X + 3, grid[1, 1].GetLocation().Y + 3) );
				Interpolate( corner, grid[1, 1], grid[0, 1], grid[1, 0], false);
				grid[1, 1] = corner;
			}
			else
			{
				corner = new Detection.PointResult( new Point(grid[0, 0].GetLocation().X + 3, grid[0, 0].GetLocation().Y + 3) );
				Interpolate(corner, grid[0, 0], grid[0, 1], grid[1, 0], false);
				grid[0, 0] = corner;

				corner = new Detection.PointResult( new Point(grid[0, count - 1].GetLocation().X - 3, grid[0, count - 1].GetLocation().Y + 3) );
				Interpolate(corner, grid[0, count - 1], grid[0, count - 2], grid[1, count - 1], false);
				grid[0, count - 1] = corner;

				corner = new Detection.PointResult( new Point(grid[count - 1, 0].GetLocation().X + 3, grid[count - 1, 0].GetLocation().Y - 3) );
				Interpolate(corner, grid[count - 1, 0], grid[count - 2, 0], grid[count - 1, 1], false);
				grid[count - 1, 0] = corner;
			}
		}

		/// <summary>
		/// Fits an affine map from module coordinates (GetLocation) to image coordinates (GetBar)
		/// through origin, first and second, and applies it to target. The three locations must not
		/// be collinear, or det is zero.
		/// </summary>
		void Interpolate(Detection.PointResult target, Detection.PointResult origin, Detection.PointResult first, Detection.PointResult second, bool refine)
		{
			int originX = origin.GetLocation().X;
			int originY = origin.GetLocation().Y;
			double secondDx = second.GetLocation().X - originX;
			double firstDx = first.GetLocation().X - originX;
			double secondDy = second.GetLocation().Y - originY; 
			double firstDy = first.GetLocation().Y - originY; 
			double det = secondDx * firstDy - secondDy * firstDx;
			double originBarX = origin.GetBar().GetX();
			double originBarY = origin.GetBar().GetY();
			double secondBarDx = second.GetBar().GetX() - originBarX;
			double secondBarDy = second.GetBar().GetY() - originBarY;
			double firstBarDx = first.GetBar().GetX() - originBarX;
			double firstBarDy = first.GetBar().GetY() - originBarY;
			// Solves the 2x2 system. For example, origin (6,6)->(10,10), second (22,6)->(42,10)
			// and first (6,22)->(10,42) give det 256, xPerX = yPerY = 2 and the cross terms 0.
			double xPerX = (secondBarDx * firstDy - firstBarDx * secondDy) / det;
			double xPerY = (firstBarDx * secondDx - secondBarDx * firstDx) / det;
			double yPerX = (secondBarDy * firstDy - firstBarDy * secondDy) / det;
			double yPerY = (firstBarDy * secondDx - secondBarDy * firstDx) / det;
			int offsetX = target.GetLocation().X - originX;
			int offsetY = target.GetLocation().Y - originY;
			double estimateX = originBarX + xPerX * offsetX + xPerY * offsetY;
			double estimateY = originBarY + yPerX * offsetX + yPerY * offsetY;
			target.SetBar( new Geometry.Point2(estimateX,  estimateY) );
			if (!refine)
			{
				return;
			}
			// Image positions of the 5x5 modules centred on the target; rows follow the module y
			// offset and columns the x offset.
			Geometry.Point2[,] samples = new Geometry.Point2[5, 5];
			for (int row = -2; row <= 2; row++)
			{
				for (int column = -2; column <= 2; column++)
				{
					samples[2 + row, 2 + column] = new Geometry.Point2( originBarX + xPerX * (offsetX + column) + xPerY * (offsetY + row), originBarY + yPerX * (offsetX + column) + yPerY * (offsetY + row) );
				}
			}
			int stepLength = 1;
			int stepCount = 0;
			int direction = 0;
			double shiftX = 0;
			double shiftY = 0;
			Geometry.Point2 best = null;
			int bestScore = int.MinValue;
			do
			{
				int score = 0;
				for (int row = -2; row <= 2; row++)
				{
					for (int column = -2; column <= 2; column++)
					{
						bool dark = reader.GetSafeIntensity(
							(int) (samples[2 + row, 2 + column].GetX() + shiftX), (int) (samples[2 + row, 2 + column].GetY() + shiftY)) < blackThreshold;	
					
						// The expected pattern is dark on the outer ring and the centre and light
						// on the eight inner cells. Each sample adds 1 on a match and subtracts 1
						// otherwise, so 25 is a perfect score.
						if (dark  &&  (row == -2  ||  row == 2  ||  column == -2  ||  column == 2  ||  (column == 0  &&  row == 0))  )
						{
							score ++;
						}
						else if (!dark  &&  row >= -1  &&  row <= 1  &&  column >= -1  &&  column <= 1  &&  (column != 0  ||  row != 0)  )
						{
							score ++;
						}
						else
						{
							score --;
						}
					}
				}
				// Strict comparison keeps the earliest visited shift among equal scores.
				if (score > bestScore)
				{
					bestScore = score;
					best = new Geometry.Point2( estimateX + shiftX, estimateY + shiftY );
				}
			
				if( score == 25 )
				{
					break;
				}
			
				// This is a square spiral in half-module steps along the fitted axes. Runs go 1,
				// 1, 2, 2, 3, 3… turning +x, -y, -x, +y, and the loop stops once the run length
				// reaches 7, leaving the last move unscored.
				if (++stepCount > stepLength)
				{
					stepCount = 1;
					if (++direction == 4)
					{
						direction = 0;
					}
					if (direction % 2 == 0)
					{
						stepLength ++;
					}
				}
				if (direction == 0)
				{
					shiftX += xPerX / 2;
					shiftY += yPerX / 2;
				}
				else if (direction == 1)
				{
					shiftX -= xPerY / 2;
					shiftY -= yPerY / 2;
				}
				else if (direction == 2)
				{
					shiftX -= xPerX / 2;
					shiftY -= yPerX / 2;
				}
				else if (direction == 3)
				{
					shiftX += xPerY / 2;
					shiftY += yPerY / 2;
				}
			
			} while (stepLength < 7);
			// The largest absolute coefficient is roughly pixels per module. Above 3, best moves
			// to the centroid of dark pixels within that distance, and stays put if none are
			// found.
			double scale = System.Math.Max( System.Math.Abs(xPerY), System.Math.Abs(xPerX) );
			scale = System.Math.Max( System.Math.Abs(scale), System.Math.Abs(yPerY) );
			scale = System.Math.Max( System.Math.Abs(scale), System.Math.Abs(yPerX) );
			if (scale > 3)
			{
				int top = (int) (best.GetY() - scale);
				int bottom = (int) (best.GetY() + scale);
				int left = (int) (best.GetX() - scale);
				int right = (int) (best.GetX() + scale);
				int darkCount = 0;
				int sumX = 0;
				int sumY = 0;
				for (int pixelY = top; pixelY <= bottom; pixelY++)
				{
					for (int pixelX = left; pixelX <= right; pixelX++)
					{
						if ( reader.GetSafeIntensity(pixelX, pixelY) < blackThreshold )
						{
							sumX += pixelX;
							sumY += pixelY;
							darkCount ++;
						}
					}
				}
				if (darkCount > 0)
				{
					double centerX = sumX;
					double centerY = sumY;
					centerX /= darkCount;
					centerY /= darkCount;
					best.SetX(centerX);
					best.SetY(centerY);
				}
			}
			target.SetBar(best); 
		}

		/// <summary>
		/// Returns the image pixel for a module coordinate; correction is used only for version 1.
		/// </summary>
		internal Point Locate(Point module, Point result, Point correction)
		{
			if (result == Point.Empty)
			{
				result = new Point(0, 0);
			}
			Point location;
			if (codeVersion == 1)
			{
				location = ExtrapolateFromFinders(module, result, correction); 
			}
			else
			{
				location = InterpolateGrid(module, result); 
			}
			return location;
		}

		Point InterpolateGrid(Point module, Point result)
		{
			int columnIndex = 0;
			int rowIndex = 0;
			// Picks the largest i with a coordinate above positions[i], starting at Length - 2 so
			// that i + 1 stays within positions; below version 7 the cell is [0,0]-[1,1].
			if (codeVersion >= 7)
			{
				int[] positions = Barcodes.QrCode.QrMatrixBuilder.GetAlignmentPositions(codeVersion);
				for (int i = positions.Length - 2; i >= 0; i --)
				{
					if (module.X > positions[i])
					{
						columnIndex = i;
						break;
					}
				}					
				for (int i = positions.Length - 2; i >= 0; i --)
				{
					if (module.Y > positions[i])
					{
						rowIndex = i;
						break;
					}
				}					
			}
			Detection.PointResult topLeft = grid[rowIndex, columnIndex];
			Detection.PointResult topRight = grid[rowIndex, columnIndex + 1];
			Detection.PointResult bottomLeft = grid[rowIndex + 1, columnIndex];
			Detection.PointResult bottomRight = grid[rowIndex + 1, columnIndex + 1];
			double pointX = (double) module.X;
			double pointY = (double) module.Y;
			double leftX = topLeft.GetLocation().X;
			double rightX = topRight.GetLocation().X;
			double topY = topLeft.GetLocation().Y;
			double bottomY = bottomLeft.GetLocation().Y;
			// A module outside the cell gives a fraction outside 0..1 and extrapolates. For
			// example, leftX 6, rightX 22 and pointX 10 give fractionX 0.25, weighting the left
			// corners 0.75.
			double fractionX = (pointX - leftX)/(rightX - leftX);
			double restX = 1 - fractionX;
			double fractionY = (pointY - topY)/(bottomY - topY);
			double restY = 1 - fractionY;
			double barX = ( 
				(topLeft.GetBar().GetX() * restX + topRight.GetBar().GetX() * fractionX) * restY + (bottomLeft.GetBar().GetX() * restX + bottomRight.GetBar().GetX() * fractionX) * fractionY);
			double barY = 
				(topLeft.GetBar().GetY() * restY + bottomLeft.GetBar().GetY() * fractionY) * restX +
				(topRight.GetBar().GetY() * restY + bottomRight.GetBar().GetY() * fractionY) * fractionX;
			result.X = (int) barX;
			result.Y = (int) barY;
			return result;
		}

		/// <summary>
		/// Module (3,3) maps to apexA's center, x runs along A-to-B and y along A-to-C, each scaled
		/// by 1/size. For version 1, size is 14, so module (17,3) lands on B.
		/// </summary>
		Point ExtrapolateFromFinders(Point module, Point result, Point correction)
		{
			double spanX = (apexB.GetCenter().GetX() - apexA.GetCenter().GetX());
			double spanY = (apexB.GetCenter().GetY() - apexA.GetCenter().GetY());
			// Both branches give the same barX and barY; the choice only decides which vector is
			// primary, and so what the correction scales.
			bool horizontal = System.Math.Abs(spanX) > System.Math.Abs(spanY);
			int size = 10 + (codeVersion * 4);
			double barX, barY, primaryDx, secondaryDy, primaryDy, secondaryDx;
			if (horizontal)
			{
				primaryDx = (apexB.GetCenter().GetX() - apexA.GetCenter().GetX());
				primaryDy = (apexB.GetCenter().GetY() - apexA.GetCenter().GetY());
				secondaryDx = (apexC.GetCenter().GetX() - apexA.GetCenter().GetX());
				secondaryDy = (apexC.GetCenter().GetY() - apexA.GetCenter().GetY());
				barX = apexA.GetCenter().GetX() + primaryDx * ((double)(module.X - 3)) / size + ((double) (module.Y - 3)) * secondaryDx / size;
				barY = apexA.GetCenter().GetY() + ((double) (module.Y - 3)) * secondaryDy / size + primaryDy * ((double)(module.X - 3)) / size;
			}
			else
			{
				primaryDx = (apexC.GetCenter().GetX() - apexA.GetCenter().GetX());
				primaryDy = (apexC.GetCenter().GetY() - apexA.GetCenter().GetY());
				secondaryDx = (apexB.GetCenter().GetX() - apexA.GetCenter().GetX());
				secondaryDy = (apexB.GetCenter().GetY() - apexA.GetCenter().GetY());
				barX = apexA.GetCenter().GetX() + ((double) (module.Y - 3)) * primaryDx / size + secondaryDx * ((double)(module.X - 3)) / size;
				barY = apexA.GetCenter().GetY() + secondaryDy * ((double)(module.X - 3)) / size + ((double) (module.Y - 3)) * primaryDy / size;
			}
			if (correction != Point.Empty)
			{
				// The X term scales primaryDx by the x offset from 3, and the Y term scales
				// secondaryDy by the y offset; the divisor is 588 for version 1.
				barX += correction.X * primaryDx * ((double)(module.X - 3)) / (2 * (10 + 4 * codeVersion) * (17 + 4 * codeVersion));
				barY += correction.Y * secondaryDy * ((double)(module.Y - 3)) / (2 * (10 + 4 * codeVersion) * (17 + 4 * codeVersion));
			}
			result.X = (int) barX;
			result.Y = (int) barY;
			return result;
		}
	
	}
}
