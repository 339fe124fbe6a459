/*
 * Recognises RSS-14 symbols. CalculateRun slides a five-run window over each scan line and turns
 * finder matches into edges. FilterCandidates then reads the two characters beside every edge from
 * the image, voting across scan lines, and packs their values and a mod-79 checksum into the
 * edge's Value. LinkEdges accepts a left/right edge pair whose checksum agrees with both finder
 * indexes and emits the combined number. ConvertText pads such a numeric text to 13 digits and
 * appends a check digit.
 */
using System;
using System.Collections;
using System.Text;
using Obralio.Bars;
using Diagnostics;
using Bars.Scanning;
using Geometry;
using Point2 = Geometry.Point2;
using FrequencyCounter = FrequencyCounting.FrequencyCounter;

namespace Rss14Decoding
{
	/// <summary>
	/// RSS-14 barcode recognizer
	/// </summary>
	internal class Rss14Decoder : SymbolDecoder
	{
		/// <summary>
		/// Three-digit codes as ParseFinderPattern builds them from three rounded widths, with the
		/// array position as the finder index; e.g. widths 3, 8, 2 give 382, index 0.
		/// </summary>
		private static int[] finderPatterns = { 382, 355, 337, 319, 274, 256, 238, 157, 139 };
		/// <summary>
		/// One weight row per character position (charIndex 1 to 4), applied to the element widths
		/// and reduced mod 79.
		/// </summary>
		private static int[,] checksumWeights = { { 1, 3, 9, 27, 2, 6, 18, 54 }, { 4, 12, 36, 29, 8, 24, 72, 58 },
										   { 16, 48, 65, 37, 32, 17, 51, 74 }, { 64, 34, 23, 69, 49, 68, 46, 59 } };
		private static Hashtable finderPatternIndex = null;
		private ArrayList candidates;
		/// <summary>
		/// Holds the eight runs read by ReadCharacterAt, filled from index 7 down. These arrays are
		/// scratch space that each decode overwrites.
		/// </summary>
		private int[] readCounters = new int[8];
		private int[] elementWidths = new int[8];
		private int[] pairSums = new int[6];
		private int[] pairWidths = new int[6];
		private int[] finderScaled = new int[3];
		private int[] finderWidths = new int[3];
		private int[] finderRemainders = new int[3];

		static Rss14Decoder()
		{
			finderPatternIndex = new Hashtable();
			for (int i = 0; i < 9; i++)
				finderPatternIndex[finderPatterns[i]] = i;
		}

		internal Rss14Decoder(DecoderDebugger debugger)
			: base(debugger)
		{
			candidates = new ArrayList();
		}

		internal override Symbologies GetSymbology()
		{
			return Symbologies.Rss14;
		}

		internal override int GetModuleWidth(int count)
		{
			if (count == 27)
				return 27;
			else
				return -1;
		}

		internal override bool HasQuietZone()
		{
			return true;
		}

		internal override double GetBarUnit()
		{
			return 0;
		}

		internal override double GetSpaceUnit()
		{
			return 0;
		}

		internal override int CalculateRun(int x, int y, int runCount, int[] runs, int direction, int threshold)
		{
			// A leading zero-width run is skipped so that the window starts on an element.
			int start = 0;
			if (runs[0] == 0)
				start = 1;
			int runSum = runs[start];
			for (int i = 1; i < 5; i++)
				runSum += runs[start + i];
			int smallestError = int.MaxValue;
			while (start + 5 <= runCount)
			{
				// The parity of start picks the direction. Even starts divide runs 1+2 by runs 3+4
				// and read the finder forward from start. Odd starts divide runs 2+3 by runs 0+1
				// and read runs start+2 to start+4 in reverse. E.g. runs 3, 8, 2, 1, 1 give 10 / 2
				// = 5, which is within 4 to 9.
				if (start % 2 == 0)
				{
					int ratio = (runs[start + 1] + runs[start + 2]) / (runs[start + 3] + runs[start + 4]);
					if (ratio >= 4 && ratio <= 9)
					{
						int finderValue = ParseFinderPattern(runs, start, true);
						if (finderValue >= 0)
						{
							CreateEdge(x, y, runs, start, 5, direction, finderValue, true, threshold);
							if (runSum < smallestError)
								smallestError = runSum;
						}
					}
				}
				else
				{
					int ratio = (runs[start + 2] + runs[start + 3]) / 
						(runs[start] + runs[start + 1]);
					if (ratio >= 4 && ratio <= 9)
					{
						int finderValue = ParseFinderPattern(runs, start + 2, false);
						if (finderValue >= 0)
						{
							CreateEdge(x, y, runs, start, 5, direction, finderValue, false, threshold);
							if (runSum < smallestError)
								smallestError = runSum;
						}
					}
				}
				runSum -= runs[start];
				start++;
				runSum += runs[start + 4];
			}
			// Returns the smallest five-run width that produced an edge, or int.MaxValue if none
			// did.
			return smallestError;
		}

		internal override bool LinkEdges(int count, int[] runs, BarEdge leftEdge, BarEdge rightEdge)
		{
			// The last two digits of each Value are per-side checksums. Their sum mod 79, with 8
			// and 72 skipped, must split as sum / 9 = left finder index and sum % 9 = right finder
			// index. E.g. 75 becomes 76 and then 77, which needs indexes 8 and 5.
			int sum = leftEdge.Value % 100 + rightEdge.Value % 100;
			sum %= 79;
			if (sum >= 8)
				sum++;
			if (sum >= 72)
				sum++;
			if (sum / 9 != leftEdge.GetPatternValue() || sum % 9 != rightEdge.GetPatternValue())
				return false;

			// Dropping the checksum digits leaves each side's packed character value, and both are
			// merged into one decimal string.
			long leftValue = leftEdge.Value / 100;
			long rightValue = rightEdge.Value / 100;
			long totalVal = 4537077L * leftValue + rightValue;

			string code = ""+totalVal;
			ArrayList barcodes = GetBarCodes();
			barcodes.Add(new BarCode(code, 13, -1, leftEdge, rightEdge, GetSymbology(), base.Diagnostics)); 
			return true;
		}

		internal override void PruneBarCodes()
		{
			base.PruneBarCodes();
			// The two edge lines of each code that survives base pruning are extended by each
			// other, and then each edge is offset.
			foreach (BarCode barCode in GetBarCodes())
			{
				BarEdge leftEdge = barCode.GetStartEdge();
				BarEdge rightEdge = barCode.GetEndEdge();
				JoinSegments(leftEdge, rightEdge);
			}
		}

		private void JoinSegments(BarEdge leftEdge, BarEdge rightEdge)
		{
			LineSegment leftSegment = leftEdge.GetLine();
			LineSegment rightSegment = rightEdge.GetLine();
			leftSegment.ExtendWith(rightSegment);
			rightSegment.ExtendWith(leftSegment);
			SetOffset(leftEdge, true);
			SetOffset(rightEdge, false);
		}

		private void SetOffset(BarEdge edge, bool isLeft)
		{
			double slope = edge.GetSlope();
			// Four thirds of the edge length, e.g. 30 gives 40.
			int offset = edge.Length() * 20 / 15;
			int orientation = edge.GetOrientation();

			// Unit vector perpendicular to slope of the barcode row
			double perpSlope = Math.Sqrt(slope * slope + 1);
			double sine = slope / perpSlope;
			double cosine = 1 / perpSlope;

			// The offset is split as dx = offset * cos * cos and dy = offset * cos * sin. A slope
			// of 0 gives dx = offset and dy = 0.
			int dx = (int)(offset * cosine * cosine);
			int dy = (int)(offset * cosine * sine);
			// Orientation mirrors or rotates the vector, and values other than 90, 180, 270 and
			// 360 leave it as is. Left edges are then reversed.
			switch (orientation)
			{
				case 90:
					dy = -dy;
					break;
				case 270:
					dx = -dx;
					break;
				case 180:
					int swap = dx;
					dx = -dy;
					dy = swap;
					break;
				case 360:
					swap = dx;
					dx = dy;
					dy = -swap;
					break;
			}
			if (isLeft)
			{
				dx = -dx;
				dy = -dy;
			}
			edge.Offset(dx, dy);
		}

		/*
		 * Removes all corners that appear to be invalid
		 */
		internal void FilterCandidates(BarReader reader)
		{
			// Edges are read as left edges and OtherEdges as right ones. An edge survives only if
			// both its characters read, and reading also sets its Value.
			ArrayList cornersClone = new ArrayList();
			foreach (BarEdge edge in Edges)
			{
				if (ReadCharacters(edge, true, reader))
					cornersClone.Add(edge);
			}
			Edges = cornersClone;
			cornersClone = new ArrayList();
			foreach (BarEdge edge in OtherEdges)
			{
				if (ReadCharacters(edge, false, reader))
					cornersClone.Add(edge);
			}
			OtherEdges = cornersClone;
		}

		private bool ReadCharacters(BarEdge edge, bool isLeft, BarReader reader)
		{
			// The probe line is the edge shifted by its own length along x or y, chosen by
			// orientation, with the sign flipped for right edges.
			int distance = edge.Length();

			if (!isLeft)
				distance = -distance;

			int angle = edge.GetOrientation();
			Point2 startPoint = edge.GetLine().StartPoint();
			Point2 endPoint = edge.GetLine().EndPoint();

			double startX = startPoint.GetX(), startY = startPoint.GetY();
			double endX = endPoint.GetX(), endY = endPoint.GetY();

			Point2 probeStart = null;
			Point2 probeEnd = null;
			switch (angle)
			{
				case 90:
					probeStart = new Point2(startX + distance, startY);
					probeEnd = new Point2(endX + distance, endY);
					break;
				case 270:
					probeStart = new Point2(startX - distance, startY);
					probeEnd = new Point2(endX - distance, endY);
					break;
				case 180:
					probeStart = new Point2(startX, startY + distance);
					probeEnd = new Point2(endX, endY + distance);
					break;
				case 360:
					probeStart = new Point2(startX, startY - distance);
					probeEnd = new Point2(endX, endY - distance);
					break;
			}
			// Projecting the probe ends onto the edge line gives the line along which the first
			// character is read.
			Point2 projectedStart = edge.GetLine().ProjectPoint(probeStart);
			Point2 projectedEnd = edge.GetLine().ProjectPoint(probeEnd);
			int firstReading = ReadCharacterAlong(projectedStart, projectedEnd, isLeft, true, edge, reader);
			if (firstReading == -1)
				return false;
			int checksum = firstReading % 100;
			firstReading = firstReading / 100;

			// The second line is the probe line moved by the offset between each edge end and its
			// projection.
			double xDelta = startPoint.GetX() - projectedStart.GetX(), yDelta = startPoint.GetY() - projectedStart.GetY();
			Point2 secondStart = new Point2(probeStart.GetX() + xDelta, probeStart.GetY() + yDelta);
			xDelta = endPoint.GetX() - projectedEnd.GetX(); yDelta = endPoint.GetY() - projectedEnd.GetY();
			Point2 secondEnd = new Point2(probeEnd.GetX() + xDelta, probeEnd.GetY() + yDelta);
			int secondReading = ReadCharacterAlong(secondStart, secondEnd, isLeft, false, edge, reader);
			if (secondReading == -1)
				return false;
			checksum += secondReading % 100;
			if (checksum >= 79)
				checksum -= 79;
			secondReading /= 100;

			// E.g. readings 5 and 7 with checksum 12 pack to (1597*5 + 7)*100 + 12 = 799212. Both
			// partial checksums are below 79, so the single subtraction above keeps their sum mod
			// 79.
			edge.Value = (1597 * firstReading + secondReading) * 100 + checksum;

			return true;
		}

		/// <returns>Reading 1 * 100 + Reading 2 * 1</returns>
		private int ReadCharacterAlong(Point2 Start, Point2 End, bool isLeft, bool isFirst, 
				BarEdge edge, BarReader reader)
		{
			// Reads one character per integer position along the major axis, both ends included,
			// and interpolates the other coordinate. The most frequent reading wins, so a few bad
			// scan lines are outvoted.
			int angle = edge.GetOrientation();
			FrequencyCounter counter = new FrequencyCounter();

			double xs = Start.GetX(), ys = Start.GetY(), xe = End.GetX(), ye = End.GetY();
			if (angle == 90 || angle == 270)
			{
				double slp = (xe - xs) / (ye - ys), intercept = xs - ys * slp;
				// The step sign combines side, orientation and which character is read; e.g. a
				// left edge at 90 reading its first character gives dx = -1.
				int dx = isLeft ? -1 : 1;
				dx *= angle == 90 ? 1 : -1;
				dx *= isFirst ? 1 : -1;
				int dy = 0; // don't change y
				int yStep = ye > ys ? 1 : -1;
				int position = (int)ys;
				while (position != (int)ye + yStep) // for ys to ye, inclusive
				{
					int cross = (int)(intercept + position * slp + 0.5);
					int reading = ReadCharacterAt(cross, dx, position, dy, isLeft, isFirst, reader, edge);
					if (reading != -1)
						counter.Increment(reading);
					position += yStep;
				}
			}
			else
			{
				double slp = (ye - ys) / (xe - xs), intercept = ys - xs * slp;
				int dy = isLeft ? -1 : 1;
				dy *= angle == 180 ? 1 : -1;
				dy *= isFirst ? 1 : -1;
				int dx = 0; // don't change x
				int xStep = xe > xs ? 1 : -1;
				int position = (int)xs;
				while (position != (int)xe + xStep) // for xs to xe, inclusive
				{
					int cross = (int)(intercept + position * slp + 0.5);

					int reading = ReadCharacterAt(position, dx, cross, dy, isLeft, isFirst, reader, edge);
					if (reading != -1)
						counter.Increment(reading);
					position += xStep;
				}
			}
			try
			{
				return counter.GetMostFrequent();
			}
			catch (Exception)
			{
				return -1;
			}
		}

		private int ReadCharacterAt(int x, int dx, int y, int dy, bool isLeft, bool isFirst, BarReader reader, BarEdge edge)
		{
			// charIndex 1 to 4 stands for left-first, left-second, right-first and right-second,
			// and it selects the checksum weight row.
			int charIndex = isLeft ? (isFirst ? 1 : 2) : (isFirst ? 3 : 4);
			int threshold = edge.GetThreshold(), edgeWidth = edge.Length();
			int targetColor = isLeft ? 0 : 255;
			int steps = 0;
			int color = reader.GetSafeIntensity(x, y) < threshold ? 0 : 255;
			// Left edges seek a dark run and right edges a light one. From a wrong-coloured pixel
			// the loop steps forward to that run; otherwise it steps back to the run's first
			// pixel. Either search gives up after edgeWidth/8 steps.
			if (color != targetColor)
			{
				while (true)
				{
					x += dx;
					y += dy;
					color = reader.GetSafeIntensity(x, y) < threshold ? 0 : 255;
					if (color == targetColor)
						break;
					if (++steps > edgeWidth / 8)
						return -1;
				}
			}
			else
			{
				while (true)
				{
					color = reader.GetSafeIntensity(x - dx, y - dy) < threshold ? 0 : 255;
					if (color != targetColor)
						break;
					x -= dx;
					y -= dy;
					if (++steps > edgeWidth / 8)
						return -1;
				}
			}
			steps = 0;

			// Step 2&3: Start reading black & white runs into 8 variable.
			int runIndex = 7;
			// The loop stops when a ninth run begins, so exactly eight complete runs are stored,
			// the first one read at index 7. It fails after more than twice the edge width in
			// steps.
			readCounters[runIndex] = 0;
			int currentColor = targetColor;
			while (true)
			{
				color = reader.GetSafeIntensity(x, y) < threshold ? 0 : 255;
				if (color != currentColor)
				{
					// Transitioned to other color, new run started
					if (--runIndex < 0)
						break; // we've read 8 segments
					readCounters[runIndex] = 1;
					currentColor = color;
				}
				else
					readCounters[runIndex]++;
				if (++steps > edgeWidth * 2)
					return -1;
				x += dx;
				y += dy;
			}

			// Step 4: test the read row of 8 segments.
			int result = DecodeCharacter(isFirst ? 16 : 15, charIndex);
			return result;
		}

		private int DecodeCharacter(int moduleCount, int charIndex)
		{
			for (int i = 0; i < 8; i++)
				elementWidths[i] = readCounters[i];

			// Each adjacent pair is scaled to moduleCount and rounded; e.g. 20 of 80 pixels at 16
			// modules gives 4. A pair outside 2 to 9 modules rejects the character.
			int sum = elementWidths[0];
			for (int i = 1; i < 8; i++)
				sum += elementWidths[i];
			for (int i = 0; i < 6; i++)
			{
				pairSums[i] = elementWidths[i] + elementWidths[i + 1];
				pairWidths[i] = pairSums[i] * moduleCount / sum;
				if (pairSums[i] * moduleCount % sum > sum / 2)
					pairWidths[i]++;
				if (pairWidths[i] < 2 || pairWidths[i] > 9)
					return -1;
			}

			// READ
			ComputeElementWidths(moduleCount, pairWidths, elementWidths);
			int[] oddWidths = new int[4];
			int[] evenWidths = new int[4];
			int oddSum = 0, evenSum = 0;
			for (int i = 0; i < 4; i++)
			{
				oddWidths[i] = elementWidths[i * 2];
				evenWidths[i] = elementWidths[i * 2 + 1];
				oddSum += oddWidths[i];
				evenSum += evenWidths[i];
			}

			// evenWidths must total an even number, and oddWidths must be even for 16 modules and
			// odd for 15. On failure the widths are rebuilt from the raw runs and checked once
			// more.
			if (evenSum % 2 != 0 || moduleCount == 16 && oddSum % 2 != 0
				|| moduleCount == 15 && oddSum % 2 == 0)
			{
				NormalizeElementWidths(moduleCount, elementWidths, readCounters);
				oddSum = 0; evenSum = 0;
				for (int i = 0; i < 4; i++)
				{
					oddWidths[i] = elementWidths[i * 2];
					evenWidths[i] = elementWidths[i * 2 + 1];
					oddSum += oddWidths[i];
					evenSum += evenWidths[i];
				}
				if (evenSum % 2 != 0 || moduleCount == 16 && oddSum % 2 != 0
					|| moduleCount == 15 && oddSum % 2 == 0)
					return -1;
			}

			// oddSum picks the group: its widest allowed element, its group offset and the
			// multiplier that joins both subset values.
			int result = -1;
			if (moduleCount == 15)
			{
				int n;
				int multiplier, groupSum, evenMaxWidth;
				if (oddSum == 5)
				{
					n = 2; evenMaxWidth = 7; groupSum = 0; multiplier = 4;
				}
				else if (oddSum == 7)
				{
					n = 4; evenMaxWidth = 5; groupSum = 336; multiplier = 20;
				}
				else if (oddSum == 9)
				{
					n = 6; evenMaxWidth = 3; groupSum = 1036; multiplier = 48;
				}
				else if (oddSum == 11)
				{
					n = 8; evenMaxWidth = 1; groupSum = 1516; multiplier = 81;
				}
				else
					return -1;
				int oddValue = GetRssValue(oddWidths, 4, n, 0);
				int evenValue = GetRssValue(evenWidths, 4, evenMaxWidth, 1);
				result = evenValue * multiplier + oddValue + groupSum;
			}
			else
			{
				int n;
				int groupSum, multiplier, evenMaxWidth;
				if (oddSum == 12)
				{
					n = 8; evenMaxWidth = 1; groupSum = 0; multiplier = 1;
				}
				else if (oddSum == 10)
				{
					n = 6; evenMaxWidth = 3; groupSum = 161; multiplier = 10;
				}
				else if (oddSum == 8)
				{
					n = 4; evenMaxWidth = 5; groupSum = 961; multiplier = 34;
				}
				else if (oddSum == 6)
				{
					n = 3; evenMaxWidth = 6; groupSum = 2015; multiplier = 70;
				}
				else if (oddSum == 4)
				{
					n = 1; evenMaxWidth = 8; groupSum = 2715; multiplier = 126;
				}
				else
					return -1;
				int oddValue = GetRssValue(oddWidths, 4, n, 1);
				int evenValue = GetRssValue(evenWidths, 4, evenMaxWidth, 0);
				result = oddValue * multiplier + evenValue + groupSum;
			}
			if (result != -1)
			{
				// Sum x % 79
				int checksum = 0, row = charIndex - 1;
				// Appends the weighted checksum as two decimal digits, e.g. value 42 with checksum
				// 7 becomes 4207.
				for (int i = 0; i < 8; i++)
					checksum += elementWidths[i] * checksumWeights[row, i];
				checksum %= 79;
				result = result * 100 + checksum;
			}
			return result; // could return -1
		}

		private void ComputeElementWidths(int moduleCount, int[] pairTotals, int[] altBars)
		{
			// Element 0 starts at 1, each next element is its pair sum minus its predecessor, and
			// element 7 takes the rest of moduleCount. Shifting alternate elements by +adjustment
			// and -adjustment keeps every pair sum. For 16 modules this makes the narrowest of
			// elements 1, 3, 5 and 7 exactly 1; for 15 modules it lifts the narrowest of elements
			// 2, 4 and 6 to 1.
			int minOdd = 10, minEven = 1;

			int total = altBars[0] = 1;
			for (int i = 1; i < 6; i += 2)
			{
				altBars[i] = pairTotals[i - 1] - altBars[i - 1];
				altBars[i + 1] = pairTotals[i] - altBars[i];
				total += altBars[i] + altBars[i + 1];
				if (altBars[i] < minOdd)
					minOdd = altBars[i];
				if (altBars[i + 1] < minEven)
					minEven = altBars[i + 1];
			}
			altBars[7] = moduleCount - total;
			if (altBars[7] < minOdd)
				minOdd = altBars[7];

			// Distort smallest segments
			int adjustment = 0;
			if (moduleCount == 16 && minOdd != 1)
				adjustment = minOdd - 1;
			else if (moduleCount == 15 && minEven != 1)
				adjustment = -minEven + 1;
			if (adjustment != 0)
			{
				for (int i = 0; i < 8; i += 2)
				{
					altBars[i] += adjustment;
					altBars[i + 1] -= adjustment;
				}
			}
		}

		private void NormalizeElementWidths(int moduleCount, int[] normalized, int[] altBars)
		{
			// Calculate relative portion
			int total = 0;
			// Each run times moduleCount is divided by the raw total, and its remainder is carried
			// into the next run so that the widths keep their total. Zero widths become 1; e.g.
			// eight 10-pixel runs at 16 modules give 2 each. The values in altBars are
			// overwritten.
			for (int i = 0; i < 8; i++)
			{
				total += altBars[i];
				altBars[i] *= moduleCount;
			}
			for (int i = 0; i < 8; i++)
			{
				int width = altBars[i] / total;
				int remainder = altBars[i] % total;
				if (width == 0 || remainder > total / 2)
				{
					width++;
					remainder -= total;
				}
				if (i < 7)
					altBars[i + 1] += remainder;
				normalized[i] = width;
			}
		}

		/// <summary>
		/// Ranks the widths. At each element but the last, every narrower width it could have had
		/// adds the number of ways to fill the remaining sum. From that count it removes fills with
		/// an element over maxWidth and, when noNarrow is 0, fills with no width-1 element;
		/// narrowMask tracks the latter.
		/// </summary>
		private int GetRssValue(int[] widths, int count, int maxWidth, int noNarrow)
		{
			int result = 0;
			int sum = 0;
			for (int i = 0; i < count; i++)
				sum += widths[i];
			int narrowMask = 0;
			for (int i = 0; i < count - 1; i++)
			{
				int elementWidth = 1;
				narrowMask |= 1 << i;
				while (elementWidth < widths[i])
				{
					int subValue = Combinations(sum - elementWidth - 1, count - i - 2);
					if (noNarrow == 0 && narrowMask == 0 && sum - elementWidth - (count - i - 1) >= count - i - 1)
						subValue -= Combinations(sum - elementWidth - (count - i), count - i - 2);
					if (count - i - 1 > 1)
					{
						int lessValue = 0;
						for (int j = sum - elementWidth - (count - i - 2);
							j > maxWidth; j--)
							lessValue += Combinations(sum - elementWidth - j - 1, count - i - 3);
						subValue -= lessValue * (count - 1 - i);
					}
					else if (sum - elementWidth > maxWidth)
						subValue--;
					result += subValue;
					elementWidth++;
					narrowMask &= ~(1 << i);
				}
				sum -= elementWidth;
			}
			return result;
		}

		/// <summary>
		/// Computes C(total, chosen), dividing by the smaller denominator's factors while
		/// multiplying so that intermediates stay small. E.g. C(5, 2) runs 5/1 = 5, then 5*4/2 =
		/// 10.
		/// </summary>
		private int Combinations(int total, int chosen)
		{
			int maxDenominator, minDenominator;
			if (total - chosen > chosen)
			{
				minDenominator = chosen;
				maxDenominator = total - chosen;
			}
			else
			{
				minDenominator = total - chosen;
				maxDenominator = chosen;
			}

			// Part of combination takes place in numerator
			int value = 1;
			int n_i = 1;
			for (int n = total; n > maxDenominator; n--)
			{
				value *= n;
				if (n_i <= minDenominator)
				{
					value /= n_i;
					n_i++;
				}
			}

			// Rest of combination in denominator
			for (; n_i <= minDenominator; n_i++)
				value /= n_i;

			return value;
		}

		/// <summary>
		/// Translates an outside/inside pair with Left/Right pair
		/// </summary>
		private int ParseFinderPattern(int[] widths, int offset, bool forward)
		{
			// Scales three widths to 13 modules, reversed when forward is false, and carries each
			// rounding remainder forward.
			const int ElementCount = 3;
			const int Scale = 13;
			int total = 0;
			for (int i = 0; i < ElementCount; i++)
			{
				int index = forward ? i : 2 - i;
				finderScaled[i] = widths[offset + index] * Scale;
				total += widths[offset + i];
			}
			bool outside = false;

			// Approximation to finderScaled / total and remainder
			for (int i = 0; i < ElementCount; i++)
				finderWidths[i] = finderScaled[i];

			for (int i = 0; i < ElementCount; i++)
			{
				int width = finderWidths[i] / total;
				int tmp = finderWidths[i] % total;
				if (width == 0 || tmp > total / 2)
				{
					width++;
					tmp -= total;
				}
				// Widths of at least 5, 10 or 11 reject the pattern. One module too many on the
				// first two elements is pulled back. The last element is kept within 2 to 9 by
				// moving a module through the middle width.
				if (i == 0)
				{
					if (width >= 5) // Outside
					{
						outside = true;
						break;
					}
					if (width == 4) // Front heavy
					{
						tmp += total;
						width = 3;
					}
				}
				else if (i == 1)
				{
					if (width >= 10) // Outside
					{
						outside = true;
						break;
					}
					if (width == 9) // Front heavy
					{
						tmp += total;
						width = 8;
					}
				}
				else
				{
					if (width >= 11) // Outside
						outside = true;
					else if (width == 10) // Front heavy
					{
						width = 9;
						finderWidths[1]++;
					}
					else if (width == 1) // Back heavy
					{
						width = 2;
						finderWidths[1]--;
					}
				}
				finderRemainders[i] = tmp;
				if (i < ElementCount - 1)
					finderWidths[i + 1] += tmp;
				finderWidths[i] = width;
			}

			// The three widths form a decimal code; e.g. runs 6, 16, 4 round to 3, 8, 2, giving
			// code 382 and index 0. Unknown codes give -1.
			if (!outside)
			{
				int result = 0;
				for (int i = 0; i < ElementCount; i++)
					result = result * 10 + finderWidths[i];
				object index = finderPatternIndex[result];
				if (index != null)
				{
					return (int)index;
				}
			}
			return -1;
		}

		internal override string ConvertText(string text)
		{
			StringBuilder builder = new StringBuilder();
			// Left-pads the text to 13 digits and appends a mod-10 check digit that weights even
			// indexes by 3. E.g. for "1", the 1 sits at index 12, the sum is 3 and the check digit
			// is 7.
			int padding = 13 - text.Length;
			for (int i = 0; i < padding; i++)
				builder.Append('0');
			builder.Append(text);
			int checksum = 0;
			for (int i = 0; i < 13; i++)
			{
				int digit = builder[i] - '0';
				if (i % 2 == 0)
					digit *= 3;
				checksum += digit;
			}
			checksum %= 10;
			if (checksum != 0)
				checksum = 10 - checksum;
			builder.Append((char)('0' + checksum));
			string result = builder.ToString();
			return result;
		}
	}
}
