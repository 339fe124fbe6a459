using System;
using System.Collections;
using System.Drawing;
using System.Text.RegularExpressions;
using Obralio.Bars;
using Bars.Scanning;
using Diagnostics;
using Analysis.Histogram;
using Barcodes;
using Barcodes.QrCode;

namespace Scanners {

// ---------------------------------------------------------------------------
// Very fast QR barcode reader
// ---------------------------------------------------------------------------
	internal class QrScanner: SymbolDecoder {
		/// <summary>
		/// CheckFinderPattern returns this value on a match and -1 otherwise.
		/// </summary>
		static int finderMatch = 1;
		int width, height; // Size of scanned area (in pixels - dots on page)
		int[] history = new int[9];
		int[] ahistory = new int[4];

		internal QrScanner (int width, int height, int scanInterval,
					 DecoderDebugger debugger)
					 : base (debugger) {
			this.width = width;
			this.height = height;
		}


		// -----------------------------------------------------------------------
		// Id
		internal override Symbologies GetSymbology () {
			return Obralio.Bars.Symbologies.Qr;
		}


		// -----------------------------------------------------------------------
		// Quiet zone required
		internal override bool HasQuietZone () {
			return true;
		}


		// -----------------------------------------------------------------------
		// Bar unit
		internal override double GetBarUnit () {
			return 0;
		}


		// -----------------------------------------------------------------------
		// Space unit
		internal override double GetSpaceUnit () {
			return 0.0;
		}


		// -----------------------------------------------------------------------
		// No fixed module width
		internal override int GetModuleWidth (int runCount) {
			return -1;
		}


		// -----------------------------------------------------------------------
		// Strict edges
		internal override bool IsStrictEdges () {
			return true;
		}


		// -----------------------------------------------------------------------
		// No text conversion for this symbology
		internal override string ConvertText (string s) {
			return "";
		}


		// -----------------------------------------------------------------------
		// Scan a line across the barcode
		internal override int CalculateRun (int x, int y, int n, int[] data,
						int dir, int thresh) {
			int maxSize = int.MaxValue;

			// Sum of a window of five runs
			int i = data [0] != 0 ? 1 : 3;
			// The window starts at index 1, or at 3 when data[0] is zero. It covers five runs and
			// advances by two, so it stays on runs of the same parity.
			int size = data [i];
			for (int k = 1; k < 5; k++)
				size += data [i + k];

			while (i + 5 <= n) {
				// A window is skipped only when runs narrower than one seventh of its size lie on
				// both sides of it and it touches neither end of the line. With size 70,
				// neighbours under 10 count as narrow.
				if (!(i != 1 && data [i - 1] < size / 7
					&& i + 5 != n - 1 && data [i + 5] < size / 7)) {
                
					// Check the QR code proportions
					int match;
					if ((match = CheckFinderPattern (data, i, 5, 7)) == finderMatch) {
						CreateEdge (x, y, data, i, 5, dir, match,
							   dir == 90, thresh);
                        
						// Remember the smallest pattern size
						if (size < maxSize)
							maxSize = size;
					}
				}

				// Move the window two runs forward
				size -= data [i] + data [i + 1];
				i += 2;
				size += data [i + 3] + data [i + 4];
			}

			// The result stays int.MaxValue when no finder pattern matched on the line.
			return maxSize;
		}

		// -----------------------------------------------------------------------
		// No edge linking for this symbology
		internal override bool LinkEdges (int runCount, int[] runs, BarEdge startEdge,
						BarEdge endEdge) {
			return false;
		}


		// -----------------------------------------------------------------------
		// Main QR code recognition routine
		internal void Decode (BarReader reader, int thresh,
				      BarcodeAccumulator checker, FrequencyModel histogram, string pattern, int minBarLen) {
			// The run buffer has at least 100 entries, otherwise width + height.
			int[] data = new int [width + height > 100
					     ? width + height : 100];
			int[] lineBuffer = new int [Math.Max (width, height)];

			int y = 0;
			while (y < height) {
				// Scan line from left to right
				int n = reader.BuildRunLengths (0, y, data, thresh, 90, lineBuffer);
				// Rows are scanned left to right. If more than 100000 edges accumulate, Decode
				// returns without decoding and without clearing the edge lists.
				int size = CalculateRun (0, y, n, data, 90, thresh);

				// Update edges of this line
				RemoveEdges (y, true);

				// Give up on too many candidates
				if (GetEdges ().Count > 100000)
					return;

				y ++;
			}

			if (!histogram.IsAnalyzed ()) {
				histogram.Analyze ();
				// The rows are scanned again only when the narrowed threshold differs from the
				// current one. That threshold then also applies to the column pass.
				if (histogram.HasTwoLevels () && histogram.NarrowToMidpoint (thresh) != thresh) {
					thresh = histogram.NarrowToMidpoint (thresh);
					for (y = 0; y < height; y++) {
						int n = reader.BuildRunLengths (0, y, data, thresh, 90, lineBuffer);
						int size = CalculateRun (0, y, n, data, 90, thresh);
						RemoveEdges (y, true);
					}
				}
			}

			// Build a row lookup table of finder pattern candidates
			ArrayList[] lut = new ArrayList [height];
			ArrayList rawPatterns = new ArrayList ();
            
			// Load up lookup table
			foreach (BarEdge rowEdge in GetEdges ()) {
				// The number of scan lines covering an edge must lie between size/7 and size*5/7.
				// With size 70 that is 10..50. Failures are dropped and their links cleared.
				int size = rowEdge.Length (), rows = rowEdge.GetRectangles () == null
								 ? 0 : rowEdge.GetRectangles ().Count;

				// Reject anything not within the proportions and
				// blink filter
				if (rows < size / 7 || rows > size * 5 / 7) {
					rowEdge.ClearLinks (); // Discard lists as a whole
					continue;
				}

				rawPatterns.Add (rowEdge);
				Rectangle roi = rowEdge.GetBounds ();
				// Every row covered by the bounds is indexed, so the bounds must lie within
				// 0..height-1.
				for (int i = 0; i < roi.Height; i++) {
					int yI = roi.Y + i;
					if (lut [yI] == null)
						lut [yI] = new ArrayList ();
					lut [yI].Add (rowEdge);
				}
			}
			Edges = rawPatterns;
            
			// Now look into X direction
			for (int x = 0; x < width; x++) {
				// Scan column from top to bottom
				int n = reader.BuildRunLengths (x, 0, data, thresh, 180, lineBuffer);
				int size = CalculateRun (x, 0, n, data, 180, thresh);

				// Update edges of this column
				RemoveEdges (x, false);
			}

			rawPatterns = new ArrayList ();
			foreach (BarEdge columnEdge in GetOtherEdges ()) {
				int size = columnEdge.Length (), rows = columnEdge.GetRectangles () == null
								 ? 0 : columnEdge.GetRectangles ().Count;

				// Reject anything not within the proportions and
				// blink filter
				if (rows < size / 7 || rows > size * 5 / 7) {
					columnEdge.ClearLinks ();
					continue;
				}

				// Find concurrences within found Y points
				ArrayList matches = new ArrayList ();
				Rectangle roi = columnEdge.GetBounds ();
				for (int yI = roi.Y; yI < roi.Y + roi.Height; yI++) {
					if (lut [yI] == null)
						continue;
					foreach (BarEdge rowEdge in
						lut [yI]) {
						// Skip already checked ones
						if (matches.Contains (rowEdge))
							continue;
						// A row edge appears under every row it covers; this list keeps it from
						// being tested twice against the same column edge.
						matches.Add (rowEdge);
                        
						Rectangle rowRoi = rowEdge.GetBounds ();
						int rowSize = rowEdge.Length ();
						// Sizes must differ by less than one eighth of their sum. 70 and 80 pass,
						// since 10 < 150/8 = 18.
						if (Math.Abs (rowSize - size) >=
							(rowSize + size) / 8
							|| !rowRoi.IntersectsWith (roi))
							continue;
                        
						Rectangle inter =
							Rectangle.Intersect (rowRoi, roi);
						int sixfoldOverlap = inter.Width *
								  inter.Height * 6;
						int roiArea = roi.Width * roi.Height;
						int rowRoiArea = rowRoi.Width * rowRoi.Height;

						// The overlap must exceed one sixth of both rectangles' areas.
						if ((sixfoldOverlap > roiArea && sixfoldOverlap > rowRoiArea)) {
							// Stick to this pattern
							columnEdge.AddLinkedEdge (rowEdge);

							// And add to the lineset
							if (!rawPatterns.Contains (columnEdge))
								rawPatterns.Add (columnEdge);
						}
					}
				}
			}
			OtherEdges = rawPatterns;

			// Now find the arrangements of finder patterns possible
			// Do a flat search, and try to find a fit by elimination
			ArrayList cand = new ArrayList ();
			foreach (BarEdge columnEdge in GetOtherEdges ()) {
				ArrayList rowEdges = columnEdge.GetLinkedEdges ();

				foreach (BarEdge rowEdge in rowEdges) {
					cand.Add (new CandidateGroup (rowEdge,
									   columnEdge, Diagnostics));
				}
			}

			int candCount = cand.Count;
			if (candCount >= 3) {
				for (int topLeftIndex = 0; topLeftIndex < candCount; topLeftIndex++) {
					CandidateGroup topLeft =
						(CandidateGroup)cand [topLeftIndex];
					if (topLeft.IsUsed ())
						continue;

					// Now try to find a sqare triplet out of
					// components
					for (int topRightIndex = 0; topRightIndex < candCount; topRightIndex++) {
						if (topLeftIndex == topRightIndex)
							continue;
						CandidateGroup topRight =
							(CandidateGroup)cand [topRightIndex];
						if (topRight.IsUsed ())
							continue;

						// The MayPairWith prefilter is only applied above 64 candidates, where the
						// triple loop grows large.
						if (candCount > 64 && !topLeft.MayPairWith (topRight, cand))
							continue;

						int bottomLeftIndex;
						for (bottomLeftIndex = 0; bottomLeftIndex < candCount; bottomLeftIndex++)
						{
							if (topLeftIndex == bottomLeftIndex || topRightIndex == bottomLeftIndex)
								continue;
							CandidateGroup bottomLeft =
								(CandidateGroup)cand [bottomLeftIndex];
							if (bottomLeft.IsUsed ())
								 continue;
							int triple = topLeft.FormsTriple (topRight, bottomLeft);
							if (triple != 1)
								continue;
							try {
								BarCodeBuilder builder =
										new BarCodeBuilder (reader,
													thresh, topLeft, topRight, bottomLeft,
													Diagnostics);
								try {
									// The pattern is tested before the candidates are marked used,
									// so a code that does not match leaves its three candidates
									// available.
									if (pattern != null && pattern.Length > 0
										&& !System.Text.RegularExpressions.Regex.IsMatch(builder.GetBarCode().DataString, pattern))
									{
										continue;
									}
								}
								catch (DecodeException) { continue; }

								// Used candidates are skipped by all later iterations, so each
								// finder pattern joins at most one decoded code.
								topLeft.MarkUsed ();
								topRight.MarkUsed ();
								bottomLeft.MarkUsed ();

								BarCode symbol = builder.GetBarCode ();

								// Only codes that TryAddBar accepts are reported to the listener.
								if (checker.TryAddBar (symbol))
									reader.ReadListener (symbol);
							} catch (DecodeException) {
								continue;
							}
							// Breaking here leaves bottomLeftIndex below candCount, which the
							// outer loop uses to detect a decoded triplet.
							break;
						}

						// Triplet found, go on with the next candidate
						if (bottomLeftIndex < candCount)
							break;
					}
				}
			}
			// Both lists are cleared so the next call starts without leftover edges.
			OtherEdges.Clear ();
			Edges.Clear ();
		}

		// -----------------------------------------------------------------------
		int CheckFinderPattern (int[] runs, int start, int count, int modules) {
			// history[5..8] are never written here, so they stay 0 and never win the widest
			// search.
			int total = 0;
			for (int k = 0; k < 5; k ++) {
				history [k] = runs [start + k];
				total += runs [start + k];
			}

			int widest = 0;
			for (int pass = 0; pass < 4; pass++) {
				for (int x = 1; x < 9; x++) {
					// Strict > keeps the first maximum. The centre run must therefore be strictly
					// wider than runs 0 and 1, and at least as wide as runs 3 and 4.
					if (history [x] > history [widest])
						widest = x;
				}
			}

			int result;
			// For a 1:1:3:1:1 pattern with total 70: wide is 20 and narrow is 5. The centre must
			// be 20..40 and the other runs 5..20.
			int wide = total * 2 / 7, narrow = total / 14;
			if (widest != 2 || history [2] < wide || history [2] > wide * 2
				|| (history [0] > wide || history [1] > wide
				|| history [3] > wide || history [4] > wide)
				|| (history [0] < narrow || history [1] < narrow
				|| history [3] < narrow || history [4] < narrow)) {
				result = -1;
			} else {
				result = finderMatch;
			}
			return result;
		}
	}
}
