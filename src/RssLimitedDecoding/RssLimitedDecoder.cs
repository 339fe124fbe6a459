/*
 * Decodes RSS Limited symbols from scanned run lengths in three stages. CalculateRun slides a
 * 14-run window along each scan line, matches it against the guard width table, and creates a
 * linked start and end edge for every hit. FilterCandidates then samples the image beside each
 * edge, reads a 14-element character there, and keeps only the edges whose character decodes,
 * storing value × 100 plus a mod-89 checksum in Value. LinkEdges joins a left and a right edge
 * whose checksums agree with their guard index into one number, and PruneBarCodes widens the
 * surviving edges. The scratch width arrays are per-instance state, so calls on one instance must
 * not overlap.
 */
using System;
using System.Collections;
using System.Text;
using Bars.Scanning;
using Diagnostics;
using FrequencyCounting;
using Geometry;
using Obralio.Bars;

namespace RssLimitedDecoding {
	internal class RssLimitedDecoder : SymbolDecoder {
		/// <summary>
		/// 89 guard patterns, each a 14-digit number whose digits are module widths summing to 18;
		/// MatchGuardPattern builds the same encoding, and the array index is the guard value
		/// checked in LinkEdges.
		/// </summary>
		private static long[] Patterns;
		/// <summary>
		/// Per-element weights for the character checksum, row 0 for the left character and row 1
		/// for the right. Each weight is three times the previous one modulo 89, and the second row
		/// continues the first.
		/// </summary>
		private static int[,] ChecksumWeights;
		/// <summary>
		/// Reverse map from a Patterns value to its index, so a measured guard is found without a
		/// linear search.
		/// </summary>
		private static Hashtable PatternLookup;
		private ArrayList edgeList;

		/// <summary>
		/// Builds the lookup once from Patterns; a duplicate pattern would keep only its last
		/// index.
		/// </summary>
		static RssLimitedDecoder() {
			Patterns = new long[] {
				11111111113311L, 11111111123211L, 11111111133111L, 11111112113211L, 11111112123111L, 11111113113111L,
				11111211113211L, 11111211123111L, 11111212113111L, 11111311113111L, 11121111113211L, 11121111123111L,
				11121112113111L, 11121211113111L, 11131111113111L, 12111111113211L, 12111111123111L, 12111112113111L,
				12111211113111L, 12121111113111L, 13111111113111L, 11111111212311L, 11111111222211L, 11111111232111L,
				11111112212211L, 11111112222111L, 11111113212111L, 11111211212211L, 11111211222111L, 11111212212111L,
				11111311212111L, 11121111212211L, 11121111222111L, 11121112212111L, 11121211212111L, 11131111212111L,
				12111111212211L, 12111111222111L, 12111112212111L, 12111211212111L, 12121111212111L, 13111111212111L,
				11111111311311L, 11111111321211L, 11111112311211L, 11121111311211L, 12111111311211L, 11111121112311L,
				11111121122211L, 11111121132111L, 11111122112211L, 11121121112211L, 11121121122111L, 11121122112111L,
				11121221112111L, 11131121112111L, 12111121112211L, 12111121122111L, 12121121112111L, 11112111112311L,
				11112111122211L, 11112111132111L, 11112112112211L, 11112112122111L, 11112211112211L, 12112111112211L,
				12112111122111L, 12112112112111L, 12112211112111L, 12122111112111L, 13112111112111L, 11211111112311L,
				11211111122211L, 11211111132111L, 11211112112211L, 11211112122111L, 11211113112111L, 11211211112211L,
				11211211122111L, 11221111112211L, 21111111122211L, 21111111132111L, 21111112112211L, 21111112122111L,
				21111113112111L, 21111211122111L, 21111212112111L, 21121111122111L, 21111111221211L
			};
			ChecksumWeights = new int[,] {
				{ 1, 3, 9, 27, 81, 65, 17, 51, 64, 14, 42, 37, 22, 66 },
				{ 20, 60, 2, 6, 18, 54, 73, 41, 34, 13, 39, 28, 84, 74 }
			};
			PatternLookup = new Hashtable();
			for (int i = 0; i < Patterns.Length; i++) {
				PatternLookup[Patterns[i]] = i;
			}
		}

		/// <summary>
		/// Scratch buffers reused on every character or guard read. ReadCharacterAt fills
		/// elementCounts, and DecodeCharacter reads it and may overwrite it through
		/// NormalizeWidths.
		/// </summary>
		private int[] elementCounts = new int[14];
		private int[] elementWidths = new int[14];
		private int[] pairSums = new int[12];
		private int[] pairModules = new int[12];
		private int[] scaledWidths = new int[14];
		private int[] moduleWidths = new int[14];
		private int[] remainders = new int[14];

		internal RssLimitedDecoder(DecoderDebugger debugger) : base(debugger) {
			edgeList = new ArrayList();
		}

		internal override Symbologies GetSymbology() {
			return Symbologies.RssLimited;
		}

		internal override int GetModuleWidth(int modules) {
			if (modules == 27) {
				return 27;
			}
			return -1;
		}

		internal override bool HasQuietZone() {
			return true;
		}

		internal override double GetBarUnit() {
			return 0d;
		}

		internal override double GetSpaceUnit() {
			return 0d;
		}

		internal void ClearState(int value) {
		}

		internal override int CalculateRun(int x, int y, int count, int[] runs, int direction, int threshold) {
			int start = 0;
			// A zero first run means the row starts on the other colour, so the window skips that
			// run and its partner to begin on the same colour as the other windows.
			if (runs[0] == 0) {
				start = 2;
			}
			int total = runs[start];
			for (int i = 1; i < 14; i++) {
				total += runs[start + i];
			}
			int minTotal = int.MaxValue;
			// The window moves two runs at a time so that it always starts on the same colour.
			// total is kept as a running sum: the two runs leaving the window are subtracted and
			// the two entering are added.
			while (start + 14 <= count) {
				// Cheap pre-filter on the last two runs: each must lie between total/24 and
				// total/12. For total 260 that is 10 to 21 pixels, so a run of 15 passes and a run
				// of 30 skips the full guard match.
				bool guardTooWide = runs[start + 12] > total / 12 || runs[start + 12] < total / 24
					|| runs[start + 13] > total / 12 || runs[start + 13] < total / 24;
				if (!guardTooWide) {
					int guard = MatchGuardPattern(runs, start);
					if (guard >= 0) {
						BarEdge startEdge = CreateEdge(x, y, runs, start, 14, direction, guard, true, threshold);
						BarEdge endEdge = CreateEdge(x, y, runs, start, 14, direction, guard, false, threshold);
						// Links in both directions, checking first, so that a repeat hit on the
						// same pair adds no duplicate link.
						if (!(startEdge.GetLinkedEdges() != null && startEdge.GetLinkedEdges().Contains(endEdge))) {
							startEdge.AddLinkedEdge(endEdge);
						}
						if (!(endEdge.GetLinkedEdges() != null && endEdge.GetLinkedEdges().Contains(startEdge))) {
							endEdge.AddLinkedEdge(startEdge);
						}
						if (total < minTotal) {
							minTotal = total;
						}
					}
				}
				total -= runs[start];
				total -= runs[start + 1];
				start += 2;
				total += runs[start + 12];
				total += runs[start + 13];
			}
			// Returns the smallest matched window width in pixels, or int.MaxValue if no window
			// matched.
			return minTotal;
		}

		internal override bool LinkEdges(int count, int[] runs, BarEdge left, BarEdge right) {
			// Each edge's Value is character × 100 + checksum. The two checksums added modulo 89
			// must equal the guard index stored on both edges, otherwise the pair is rejected.
			int check = left.Value % 100 + right.Value % 100;
			check %= 89;
			if (check != left.GetPatternValue() || check != right.GetPatternValue()) {
				return false;
			}
			long leftValue = left.Value / 100;
			long rightValue = right.Value / 100;
			// Left character × 2013571 + right character forms the payload, and results at or
			// above the limit are reduced by it once. The decimal string goes into a new BarCode
			// spanning both edges.
			long code = 2013571L * leftValue + rightValue;
			if (code >= 2015133531096L) {
				code -= 2015133531096L;
			}
			string data = code.ToString();
			ArrayList barCodes = GetBarCodes();
			barCodes.Add(new BarCode(data, 13, -1, left, right, GetSymbology(), base.Diagnostics));
			return true;
		}

		/// <summary>
		/// After the base pruning, each remaining code's two edge lines are merged and the edges
		/// are pushed outward.
		/// </summary>
		internal override void PruneBarCodes() {
			base.PruneBarCodes();
			foreach (BarCode barCode in GetBarCodes()) {
				BarEdge startEdge = barCode.GetStartEdge();
				BarEdge endEdge = barCode.GetEndEdge();
				ConnectEdges(startEdge, endEdge);
			}
		}

		private void ConnectEdges(BarEdge startEdge, BarEdge endEdge) {
			var startLine = startEdge.GetLine();
			var endLine = endEdge.GetLine();
			startLine.ExtendWith(endLine);
			endLine.ExtendWith(startLine);
			OffsetEdge(startEdge, true);
			OffsetEdge(endEdge, false);
		}

		private void OffsetEdge(BarEdge edge, bool isStart) {
			double slope = edge.GetSlope();
			// Scales the edge length by 28/18 to get the offset distance. The offset is width·cos²
			// and width·cos·sin, i.e. (cos, sin) scaled by width·cos. For slope 0 and an edge of
			// length 18, width is 28, so dx = 28 and dy = 0.
			int width = edge.Length() * 28 / 18;
			int direction = edge.GetOrientation();
			double length = Math.Sqrt(slope * slope + 1d);
			double sine = slope / length;
			double cosine = 1d / length;
			int dx = (int)(width * cosine * cosine);
			int dy = (int)(width * cosine * sine);
			int swap;
			// Orientation picks the axis and sign: 90 keeps x and flips y, 270 flips x, and 180
			// and 360 rotate the vector by 90° in opposite senses. A start edge then moves the
			// opposite way from an end edge.
			switch (direction) {
			case 90:
				dy = -dy;
				break;
			case 270:
				dx = -dx;
				break;
			case 180:
				swap = dx;
				dx = -dy;
				dy = swap;
				break;
			case 360:
				swap = dx;
				dx = dy;
				dy = -swap;
				break;
			}
			if (isStart) {
				dx = -dx;
				dy = -dy;
			}
			edge.Offset(dx, dy);
		}

		/// <summary>
		/// Keeps only the edges whose neighbouring character decodes. ReadEdgeValue writes Value on
		/// success, which is what LinkEdges later reads.
		/// </summary>
		internal void FilterCandidates(BarReader reader) {
			ArrayList kept = new ArrayList();
			foreach (BarEdge edge in base.Edges) {
				if (ReadEdgeValue(edge, true, reader)) {
					kept.Add(edge);
				}
			}
			base.Edges = kept;
			kept = new ArrayList();
			foreach (BarEdge edge in base.OtherEdges) {
				if (ReadEdgeValue(edge, false, reader)) {
					kept.Add(edge);
				}
			}
			base.OtherEdges = kept;
		}

		private bool ReadEdgeValue(BarEdge edge, bool isStart, BarReader reader) {
			// The sampling line is the edge's own line shifted by its length, toward one side for
			// start edges and the other for end edges, along the axis chosen by orientation.
			int offset = edge.Length();
			if (!isStart) {
				offset = -offset;
			}
			int direction = edge.GetOrientation();
			Point2 start = edge.GetLine().StartPoint();
			Point2 end = edge.GetLine().EndPoint();
			double startX = start.GetX();
			double startY = start.GetY();
			double endX = end.GetX();
			double endY = end.GetY();
			Point2 from = null;
			Point2 to = null;
			switch (direction) {
			case 90:
				from = new Point2(startX + offset, startY);
				to = new Point2(endX + offset, endY);
				break;
			case 270:
				from = new Point2(startX - offset, startY);
				to = new Point2(endX - offset, endY);
				break;
			case 180:
				from = new Point2(startX, startY + offset);
				to = new Point2(endX, endY + offset);
				break;
			case 360:
				from = new Point2(startX, startY - offset);
				to = new Point2(endX, endY - offset);
				break;
			}
			Point2 projectedFrom = edge.GetLine().ProjectPoint(from);
			Point2 projectedTo = edge.GetLine().ProjectPoint(to);
			int value = SampleAlongLine(projectedFrom, projectedTo, isStart, edge, reader);
			if (value == -1) {
				return false;
			}
			edge.Value = value;
			return true;
		}

		private int SampleAlongLine(Point2 from, Point2 to, bool isStart, BarEdge edge, BarReader reader) {
			int direction = edge.GetOrientation();
			FrequencyCounter counter = new FrequencyCounter();
			double fromX = from.GetX();
			double fromY = from.GetY();
			double toX = to.GetX();
			double toY = to.GetY();
			// For the 90/270 orientations the line is walked one pixel per y with x computed from
			// x = intercept + y·slope. For the others it is walked per x. Each position reads one
			// character across the line, and the value seen most often wins.
			if (direction == 90 || direction == 270) {
				double slope = (toX - fromX) / (toY - fromY);
				double intercept = fromX - fromY * slope;
				int stepX = isStart ? -1 : 1;
				stepX *= direction == 90 ? 1 : -1;
				int stepY = 0;
				int increment = toY > fromY ? 1 : -1;
				for (int y = (int)fromY; y != (int)toY + increment; y += increment) {
					int x = (int)(intercept + y * slope + 0.5);
					int value = ReadCharacterAt(x, stepX, y, stepY, isStart, reader, edge);
					if (value != -1) {
						counter.Increment(value);
					}
				}
			} else {
				double slope = (toY - fromY) / (toX - fromX);
				double intercept = fromY - fromX * slope;
				int stepY = isStart ? -1 : 1;
				stepY *= direction == 180 ? 1 : -1;
				int stepX = 0;
				int increment = toX > fromX ? 1 : -1;
				for (int x = (int)fromX; x != (int)toX + increment; x += increment) {
					int y = (int)(intercept + x * slope + 0.5);
					int value = ReadCharacterAt(x, stepX, y, stepY, isStart, reader, edge);
					if (value != -1) {
						counter.Increment(value);
					}
				}
			}
			// Any exception from the counter, such as none arising when no read succeeded, becomes
			// -1, which makes ReadEdgeValue drop the edge.
			try {
				return counter.GetMostFrequent();
			} catch (Exception) {
				return -1;
			}
		}

		private int ReadCharacterAt(int x, int stepX, int y, int stepY, bool isStart, BarReader reader, BarEdge edge) {
			int threshold = edge.GetThreshold();
			int width = edge.Length();
			// Start edges look for a dark pixel (0) and end edges for a light one (255), both
			// judged against the edge's own threshold.
			int target = isStart ? 0 : 255;
			int steps = 0;
			int color = reader.GetSafeIntensity(x, y) < threshold ? 0 : 255;
			// Aligns to the first pixel of the target colour. If the current pixel is off-colour
			// it steps forward; if it is on-colour it backs up while the previous pixel still
			// matches. Either search gives up after width/8 steps.
			if (color != target) {
				while (true) {
					x += stepX;
					y += stepY;
					color = reader.GetSafeIntensity(x, y) < threshold ? 0 : 255;
					if (color == target) {
						break;
					}
					if (++steps > width / 8) {
						return -1;
					}
				}
			} else {
				while (true) {
					color = reader.GetSafeIntensity(x - stepX, y - stepY) < threshold ? 0 : 255;
					if (color != target) {
						break;
					}
					x -= stepX;
					y -= stepY;
					if (++steps > width / 8) {
						return -1;
					}
				}
			}
			steps = 0;
			// Start edges fill the 14 counts from index 13 down and end edges from 0 up, so index
			// 0 is always the same end of the character. The 15th colour change stops the loop,
			// and going past 2·width pixels fails.
			int index = isStart ? 13 : 0;
			elementCounts[index] = 0;
			int current = target;
			while (true) {
				color = reader.GetSafeIntensity(x, y) < threshold ? 0 : 255;
				if (color != current) {
					if (isStart && --index < 0) {
						break;
					}
					if (!isStart && ++index > 13) {
						break;
					}
					elementCounts[index] = 1;
					current = color;
				} else {
					elementCounts[index]++;
				}
				if (++steps > 2 * width) {
					return -1;
				}
				x += stepX;
				y += stepY;
			}
			return DecodeCharacter(26, isStart);
		}

		private int DecodeCharacter(int modules, bool isStart) {
			for (int i = 0; i < 14; i++) {
				elementWidths[i] = elementCounts[i];
			}
			int total = elementWidths[0];
			for (int i = 1; i < 14; i++) {
				total += elementWidths[i];
			}
			for (int i = 0; i < 12; i++) {
				pairSums[i] = elementWidths[i] + elementWidths[i + 1];
				// Each sum of two adjacent elements is rounded to modules out of 26. For 52 pixels
				// in total, a 9-pixel pair gives 234/52 = 4 remainder 26, and since 26 is not
				// above 26 it stays 4. Any pair outside 2..9 modules rejects the read.
				pairModules[i] = pairSums[i] * modules / total;
				if (pairSums[i] * modules % total > total / 2) {
					pairModules[i]++;
				}
				if (pairModules[i] < 2 || pairModules[i] > 9) {
					return -1;
				}
			}
			ReconstructWidths(modules, pairModules, elementWidths);
			int[] oddWidths = new int[7];
			int[] evenWidths = new int[7];
			int oddSum = 0;
			int evenSum = 0;
			for (int i = 0; i < 7; i++) {
				oddWidths[i] = elementWidths[i * 2];
				evenWidths[i] = elementWidths[i * 2 + 1];
				oddSum += oddWidths[i];
				evenSum += evenWidths[i];
			}
			// Both the odd-position and the even-position module totals must be odd. If either is
			// even, the widths are recomputed by direct rounding, and the read fails if the parity
			// is still wrong.
			if (oddSum % 2 == 0 || evenSum % 2 == 0) {
				NormalizeWidths(modules, elementWidths, elementCounts);
				oddSum = 0;
				evenSum = 0;
				for (int i = 0; i < 7; i++) {
					oddWidths[i] = elementWidths[i * 2];
					evenWidths[i] = elementWidths[i * 2 + 1];
					oddSum += oddWidths[i];
					evenSum += evenWidths[i];
				}
				if (oddSum % 2 == 0 || evenSum % 2 == 0) {
					return -1;
				}
			}
			int oddMaxWidth, evenMaxWidth, groupOffset, multiplier;
			// The odd-position total selects a group, which gives each side's widest allowed
			// element, the multiplier for the odd-side value and the group's starting offset. Any
			// other total fails.
			switch (oddSum) {
			case 17:
				oddMaxWidth = 6;
				evenMaxWidth = 3;
				groupOffset = 0;
				multiplier = 28;
				break;
			case 13:
				oddMaxWidth = 5;
				evenMaxWidth = 4;
				groupOffset = 183064;
				multiplier = 728;
				break;
			case 9:
				oddMaxWidth = 3;
				evenMaxWidth = 6;
				groupOffset = 820064;
				multiplier = 6454;
				break;
			case 15:
				oddMaxWidth = 5;
				evenMaxWidth = 4;
				groupOffset = 1000776;
				multiplier = 203;
				break;
			case 11:
				oddMaxWidth = 4;
				evenMaxWidth = 5;
				groupOffset = 1491021;
				multiplier = 2408;
				break;
			case 19:
				oddMaxWidth = 8;
				evenMaxWidth = 1;
				groupOffset = 1979845;
				multiplier = 1;
				break;
			case 7:
				oddMaxWidth = 1;
				evenMaxWidth = 8;
				groupOffset = 1996939;
				multiplier = 16632;
				break;
			default:
				return -1;
			}
			int oddValue = GetRssValue(oddWidths, 7, oddMaxWidth, 1);
			int evenValue = GetRssValue(evenWidths, 7, evenMaxWidth, 0);
			int value = oddValue * multiplier + evenValue + groupOffset;
			if (value != -1) {
				int checksum = 0;
				int row = isStart ? 0 : 1;
				for (int i = 0; i < 14; i++) {
					checksum += elementWidths[i] * ChecksumWeights[row, i];
				}
				checksum %= 89;
				// Appends the two-digit checksum, so a character value 5 with checksum 12 becomes
				// 512 in Value.
				value = value * 100 + checksum;
			}
			return value;
		}

		private void ReconstructWidths(int modules, int[] pairs, int[] widths) {
			int minOdd = 10;
			// Assumes the first element is one module wide and derives each following width from
			// the pair sums. For pairs 3 and 4 this gives widths 1, 2 and 2. The last element
			// takes whatever remains of the module total.
			int sum = widths[0] = 1;
			for (int i = 1; i < 12; i += 2) {
				widths[i] = pairs[i - 1] - widths[i - 1];
				widths[i + 1] = pairs[i] - widths[i];
				sum += widths[i] + widths[i + 1];
				if (widths[i] < minOdd) {
					minOdd = widths[i];
				}
			}
			widths[13] = modules - sum;
			if (widths[13] < minOdd) {
				minOdd = widths[13];
			}
			int shift = 0;
			// Shifts even-index widths up and odd-index widths down by (smallest odd-index width −
			// 1), so that the narrowest odd-index element becomes one module. Every pair sum and
			// the total are unchanged, and the shift is negative if that minimum came out below
			// one.
			if (minOdd != 1) {
				shift = minOdd - 1;
			}
			if (shift != 0) {
				for (int i = 0; i < 14; i += 2) {
					widths[i] += shift;
					widths[i + 1] -= shift;
				}
			}
		}

		/// <summary>
		/// Scales counts by modules in place, which changes elementCounts, and rounds each element
		/// to the nearest module with a minimum of one. The rounding error is carried into the next
		/// element, so the rounded widths stay close to the module total.
		/// </summary>
		private void NormalizeWidths(int modules, int[] widths, int[] counts) {
			int total = 0;
			for (int i = 0; i < 14; i++) {
				total += counts[i];
				counts[i] *= modules;
			}
			for (int i = 0; i < 14; i++) {
				int whole = counts[i] / total;
				int rest = counts[i] % total;
				if (whole == 0 || rest > total / 2) {
					whole++;
					rest -= total;
				}
				if (i < 13) {
					counts[i + 1] += rest;
				}
				widths[i] = whole;
			}
		}

		/// <summary>
		/// Ranks the width pattern. For each element except the last, it counts the patterns with
		/// the same total that have a narrower element there. It subtracts patterns with an element
		/// wider than maxWidth and, when noNarrow is 0, patterns with no one-module element.
		/// narrowMask records whether every element so far has been one module wide.
		/// </summary>
		private int GetRssValue(int[] widths, int elements, int maxWidth, int noNarrow) {
			int value = 0;
			int narrowMask = 0;
			int total = 0;
			for (int i = 0; i < elements; i++) {
				total += widths[i];
			}
			for (int bar = 0; bar < elements - 1; bar++) {
				int width = 1;
				narrowMask |= 1 << bar;
				while (width < widths[bar]) {
					int remaining = elements - bar - 1;
					int subValue = Combinations(total - width - 1, elements - bar - 2);
					if (noNarrow == 0 && narrowMask == 0 && total - width - remaining >= remaining) {
						subValue -= Combinations(total - width - (elements - bar), elements - bar - 2);
					}
					if (remaining > 1) {
						int lessValue = 0;
						int largest = total - width - (elements - bar - 2);
						while (largest > maxWidth) {
							lessValue += Combinations(total - width - largest - 1, elements - bar - 3);
							largest--;
						}
						subValue -= lessValue * (elements - 1 - bar);
					} else if (total - width > maxWidth) {
						subValue--;
					}
					value += subValue;
					width++;
					narrowMask &= ~(1 << bar);
				}
				total -= width;
			}
			return value;
		}

		/// <summary>
		/// Computes count-choose-chosen, dividing as it multiplies to keep intermediate values
		/// small. For 5 choose 2: 5/1 = 5, then 20/2 = 10, giving 10.
		/// </summary>
		private int Combinations(int count, int chosen) {
			int smaller, larger;
			if (count - chosen > chosen) {
				smaller = chosen;
				larger = count - chosen;
			} else {
				smaller = count - chosen;
				larger = chosen;
			}
			int result = 1;
			int divisor = 1;
			for (int factor = count; factor > larger; factor--) {
				result *= factor;
				if (divisor <= smaller) {
					result /= divisor;
					divisor++;
				}
			}
			while (divisor <= smaller) {
				result /= divisor;
				divisor++;
			}
			return result;
		}

		private int MatchGuardPattern(int[] runs, int start) {
			int length = 14;
			int scale = 18;
			int total = 0;
			for (int i = 0; i < length; i++) {
				scaledWidths[i] = runs[start + i] * scale;
				total += runs[start + i];
			}
			for (int i = 0; i < 14; i++) {
				int run = runs[start + i];
				// Every run must be between 1/24 and 1/4 of the window width before module
				// rounding is tried.
				if (run < total / 24 || run > total / 4) {
					return -1;
				}
			}
			bool tooWide = false;
			for (int i = 0; i < length; i++) {
				moduleWidths[i] = scaledWidths[i];
			}
			// Rounds each run to modules out of 18, with a minimum of one and the error carried
			// forward. A rounded 5 or more rejects the window, and a 4 is clamped to 3 with the
			// difference carried on. For a 36-pixel window, a 6-pixel run gives 108/36 = 3
			// modules.
			for (int i = 0; i < length; i++) {
				int modules = moduleWidths[i] / total;
				int rest = moduleWidths[i] % total;
				if (modules == 0 || rest > total / 2) {
					modules++;
					rest -= total;
				}
				if (modules >= 5) {
					tooWide = true;
					break;
				}
				if (modules == 4) {
					modules = 3;
					rest += total;
				}
				remainders[i] = rest;
				if (i < length - 1) {
					moduleWidths[i + 1] += rest;
				}
				moduleWidths[i] = modules;
			}
			if (!tooWide) {
				long pattern = 0L;
				for (int i = 0; i < length; i++) {
					pattern = pattern * 10L + moduleWidths[i];
				}
				object index = PatternLookup[pattern];
				if (index != null) {
					return (int)index;
				}
			}
			return -1;
		}

		internal override string ConvertText(string text) {
			StringBuilder builder = new StringBuilder();
			// Left-pads to 13 digits and appends a mod-10 check digit, weighting even positions by
			// 3. For "1" the last padded digit sits at position 12, so the sum is 3, the check
			// digit is 7, and the result is "00000000000017".
			int padding = 13 - text.Length;
			for (int i = 0; i < padding; i++) {
				builder.Append('0');
			}
			builder.Append(text);
			int sum = 0;
			for (int i = 0; i < 13; i++) {
				int digit = builder[i] - '0';
				if (i % 2 == 0) {
					digit *= 3;
				}
				sum += digit;
			}
			sum %= 10;
			if (sum != 0) {
				sum = 10 - sum;
			}
			builder.Append((char)('0' + sum));
			return builder.ToString();
		}
	}
}
