/*
 * Locates and decodes a Data Matrix symbol inside a four-cornered image region. The constructor
 * measures the quadrilateral. TryDecodeNextSymbol then asks CompleteSymbolIndices for size and
 * orientation guesses, ranked by sampling module colours along each side with
 * ScoreEqualSubdivisions, and tries them best first. For each guess, MakeCells lays a grid of
 * RegionGrid cells over the region, and CheckSymbol refines that grid, maps modules to codeword
 * bits through a per-size placement table that AssignCells builds once and caches statically, and
 * runs error correction. Decode then turns the data codewords into DecodedText through the ASCII,
 * C40, Text, X12, EDIFACT and Base 256 modes. CellMatrix, nRows and nCols are written by each
 * attempt and read by the later steps, so the calls must run in that order.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;

using Obralio.Bars;

using BarcodeScanning;
using Geometry;
using Geometry.Regions;

namespace Barcodes.DataMatrix
{
	/// <summary>
	/// Decodes a Datamatrix symbol found in a quadrilateral region of the image.
	/// </summary>
	class DataMatrixDecoder
	{
		/// <summary>
		/// When true, Decode and ScoreEqualSubdivisions write codewords and side scores to Logger,
		/// which must then be non-null.
		/// </summary>
		private static bool debug = false;

		/// <summary>
		/// One size-and-orientation guess: SymbolIndex selects a column of the per-symbol tables
		/// and Apex is the polygon corner where the grid starts.
		/// </summary>
		private class SymbolCandidate : IComparable
		{
			internal int SymbolIndex;
			internal int Apex;
			private int score;

			internal SymbolCandidate(int symbolIndex, int apex, int[] score, int size1, int size2)
			{
				SymbolIndex = symbolIndex;
				Apex = apex;
				// The solid sides (score[2], score[3]) should be near 1000 and the alternating
				// sides (score[0], score[1]) near 0, so both push the total up; e.g. 100, 200,
				// 900, 950 gives 900 + 800 + 900 + 950 = 3550.
				this.score = score[2] + score[3] + (1000 - score[0]) + (1000 - score[1]);
				// Scaling by 100 keeps the index in the low digits as a tie-breaker: 3550 with
				// index 5 becomes 355005, and equal sums favour the larger index.
				this.score = this.score * 100 + symbolIndex;
			}

			public int CompareTo(object obj)
			{
				// Subtracting this score from the other's makes ArrayList.Sort order candidates
				// from highest to lowest score.
				return ((DataMatrixDecoder.SymbolCandidate)obj).score - score;
			}
		};

		/// <summary>
		/// Index of the 144-module square symbol, whose data limit Decode trims by two.
		/// </summary>
		private const int Symbol144Index = 23;
		/// <summary>
		/// Number of symbol sizes (24 square, 6 rectangular) and the length of the per-symbol
		/// tables.
		/// </summary>
		private const int SymbolCount = 30;

		private Obralio.Bars.BarReader reader;
		/// <summary>
		/// Intensity threshold: a sample below this value counts as a dark module.
		/// </summary>
		int bwBound;

		/// <summary>
		/// Set by the constructor when one of two adjacent sides is more than 1.3 times the other;
		/// selects the rectangular branch of the candidate search.
		/// </summary>
		internal bool IsSkewed;
		/// <summary>
		/// Region grid of the attempt in progress, indexed as MakeCells builds it;
		/// GetSquareCodewords reads modules through it.
		/// </summary>
		internal RegionGrid[][] CellMatrix;
		/// <summary>
		/// Placement-map dimensions for the current symbol, set in CheckSymbol before AssignCells
		/// and GetSquareCodewords read them.
		/// </summary>
		int nRows;
		int nCols;

		private PolygonRegion poly;
		/// <summary>
		/// Polygon corner index where the current candidate's grid begins.
		/// </summary>
		internal int CurrentApex;
		internal Rectangle ImageBounds;

		internal string DecodedText;
		/// <summary>
		/// Set only when an ASCII-mode 233 codeword appears; holds three values taken from the
		/// codewords that follow it.
		/// </summary>
		internal int[] StructuredAppendInfo;
		internal int MatchedSymbolIndex;
		private ErrorCorrection.GaloisField eccDecoder;
		internal Diagnostics.DecoderDebugger Logger;

		/// <summary>
		/// Whole placement-map dimensions per symbol index; each equals the region count from
		/// MakeCells times the matching alignmentPositions entry, e.g. index 9 has 2 regions of 14,
		/// giving 28.
		/// </summary>
		static int[][] alignmentPositionsCorrected = new int[][]
			{
				new int[2]{8, 8}, // 1
				new int[2]{10, 10}, // 2
				new int[2]{12, 12}, // 3
				new int[2]{14, 14}, // 4
				new int[2]{16, 16}, // 5
				new int[2]{18, 18}, // 6
				new int[2]{20, 20}, // 7
				new int[2]{22, 22}, // 8
				new int[2]{24, 24}, // 9
				new int[2]{28, 28}, // 10
				new int[2]{32, 32}, // 11
				new int[2]{36, 36}, // 12
				new int[2]{40, 40}, // 13
				new int[2]{44, 44}, // 14
				new int[2]{48, 48}, // 15
				new int[2]{56, 56}, // 16
				new int[2]{64, 64}, // 17
				new int[2]{72, 72}, // 18
				new int[2]{80, 80}, // 19
				new int[2]{88, 88}, // 20
				new int[2]{96, 96}, // 21
				new int[2]{108, 108}, // 22
				new int[2]{120, 120}, // 23
				new int[2]{132, 132}, // 24
				new int[2]{6, 16}, // 25
				new int[2]{6, 28}, // 26
				new int[2]{10, 24}, // 27
				new int[2]{10, 32}, // 28
				new int[2]{14, 32}, // 29
				new int[2]{14, 44} // 30
			};

		/// <summary>
		/// Dimensions of one data region per symbol index; CheckSymbol uses them to split a map
		/// position into a region and a module inside that region.
		/// </summary>
		static int[][] alignmentPositions = new int[][]
			{
				new int[2]{8, 8}, // 1
				new int[2]{10, 10}, // 2
				new int[2]{12, 12}, // 3
				new int[2]{14, 14}, // 4
				new int[2]{16, 16}, // 5
				new int[2]{18, 18}, // 6
				new int[2]{20, 20}, // 7
				new int[2]{22, 22}, // 8
				new int[2]{24, 24}, // 9
				new int[2]{14, 14}, // 10
				new int[2]{16, 16}, // 11
				new int[2]{18, 18}, // 12
				new int[2]{20, 20}, // 13
				new int[2]{22, 22}, // 14
				new int[2]{24, 24}, // 15
				new int[2]{14, 14}, // 16
				new int[2]{16, 16}, // 17
				new int[2]{18, 18}, // 18
				new int[2]{20, 20}, // 19
				new int[2]{22, 22}, // 20
				new int[2]{24, 24}, // 21
				new int[2]{18, 18}, // 22
				new int[2]{20, 20}, // 23
				new int[2]{22, 22}, // 24
				new int[2]{6, 16}, // 25
				new int[2]{6, 14}, // 26
				new int[2]{10, 24}, // 27
				new int[2]{10, 16}, // 28
				new int[2]{14, 16}, // 29
				new int[2]{14, 22} // 30	
			};

		/// <summary>
		/// Side length in modules of the square symbols, indices 0 to 23.
		/// </summary>
		static int[] theSizes = new int[]
			{
				10, 12, 14, 16, 18, 20, 22, 24, 26, 32, 36, 
				40, 44, 48, 52, 64, 72, 80, 88, 96, 104, 120, 
				132, 144
			};
		/// <summary>
		/// Short-side module counts sampled when the region is treated as rectangular.
		/// </summary>
		static int[] rectangularLengths = new int[]
			{
				8, 12, 16
			};
		/// <summary>
		/// Long-side module counts for the rectangular branch; entries 0 to 4 serve symbol indices
		/// 24, 25, 26, 27 and 28, and 29 in that order.
		/// </summary>
		static int[] alternateLengths = new int[]
			{
				18, 32, 26, 36, 48
			};
		/// <summary>
		/// Length of the codeword array read from each symbol, data and error correction together.
		/// </summary>
		static int[] totalCodewords = new int[]
			{
				8, 12, 18, 24, 32, 40, 50, 60, 72, 98, 128, 
				162, 200, 242, 288, 392, 512, 648, 800, 968, 1152, 1458, 
				1800, 2178, 12, 21, 30, 40, 56, 77
			};
		/// <summary>
		/// Data codewords per block; Decode multiplies this by blockCounts to find where data ends,
		/// e.g. index 16 gives 92 x 4 = 368.
		/// </summary>
		static int[] codewordsPerBlock = new int[]
			{
				3, 5, 8, 12, 18, 22, 30, 36, 44, 62, 86, 
				114, 144, 174, 102, 140, 92, 114, 144, 174, 136, 175, 
				163, 156, 5, 10, 16, 22, 32, 49
			};
		/// <summary>
		/// For every index except 23, (data + error codewords per block) x blocks equals
		/// totalCodewords; index 23 gives 218 x 10 = 2180 against 2178.
		/// </summary>
		static int[] eccCodewordsPerBlock = new int[]
			{
				5, 7, 10, 12, 14, 18, 20, 24, 28, 36, 42, 
				48, 56, 68, 42, 56, 36, 48, 56, 68, 56, 68, 
				62, 62, 7, 11, 14, 18, 24, 28
			};
		static int[] blockCounts = new int[]
			{
				1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 
				1, 1, 1, 2, 2, 4, 4, 4, 4, 6, 6, 
				8, 10, 1, 1, 1, 1, 1, 1
			};

		private const short EMPTY = 0;
		private const short FOUND = 1;
		/// <summary>
		/// Static cache of placement maps, one per symbol index and filled on first use; each entry
		/// is 10 x codeword number + bit (1 to 8), and the largest, 21788, fits in a short.
		/// </summary>
		private static short[][][] symbolCells = new short[SymbolCount][][];

		/// <summary>
		/// Encodation states for Decode, which starts in ASCII.
		/// </summary>
		private const int modeAscii = 0;
		private const int modeC40 = 1;
		private const int modeText = 2;
		private const int modeX12 = 3;
		private const int modeEdifact = 4;
		private const int modeBase256 = 5;

		/// <summary>
		/// Stores the polygon, its bounds and the sampling settings, then compares sides A-B and
		/// B-C: e.g. lengths 100 and 140 give a ratio of 1.4, which marks the region as skewed.
		/// </summary>
		internal DataMatrixDecoder(PolygonRegion poly, Obralio.Bars.BarReader parser, int bwBound, Diagnostics.DecoderDebugger debugger)
		{
			this.poly = poly;
			ImageBounds = poly.GetBounds();
			reader = parser;
			this.bwBound = bwBound;
			Logger = debugger;

			Point2 A = new Point2(poly.XCoords[0], poly.YCoords[0]);
			Point2 B = new Point2(poly.XCoords[1], poly.YCoords[1]);
			Point2 C = new Point2(poly.XCoords[2], poly.YCoords[2]);
			double AB = A.DistanceTo(B);
			double BC = B.DistanceTo(C);

			double ratio = Math.Max(AB, BC) / Math.Min(AB, BC);
			IsSkewed = ratio > 1.3;

		}

		/// <summary>
		/// Square indices 0 to 23 return their side length; 24 to 29 return the long side of the
		/// rectangular symbol, and indices of 30 or more return -1.
		/// </summary>
		internal static int GetDataWidth(int symbolIndex)
		{
			if (symbolIndex < theSizes.Length)
			{
				return theSizes[symbolIndex];
			}
			switch (symbolIndex)
			{
				case 24:
					return 18;
				case 25:
					return 32;
				case 26:
					return 26;
				case 27:
					return 36;
				case 28:
					return 36;
				case 29:
					return 48;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Uses the same indexing as GetDataWidth but returns the short side for rectangular
		/// indices.
		/// </summary>
		internal static int GetDataHeight(int symbolIndex)
		{
			if (symbolIndex < theSizes.Length)
			{
				return theSizes[symbolIndex];
			}
			switch (symbolIndex)
			{
				case 24:
				case 25:
					return 8;
				case 26:
				case 27:
					return 12;
				case 28:
				case 29:
					return 16;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Clears each grid cell and drops the references; because poly becomes null, this instance
		/// cannot run the candidate search again.
		/// </summary>
		internal void ReleaseBuffers()
		{
			if (CellMatrix != null)
			{
				for (int i = 0; i < CellMatrix.Length; i++)
				{
					for (int j = 0; j < CellMatrix[0].Length; j++)
					{
						CellMatrix[i][j].Clear();
						CellMatrix[i][j] = null;
					}
				}
			}
			CellMatrix = null;
			poly = null;
			DecodedText = null;
			eccDecoder = null;
			Logger = null;
		}

		/// <summary>
		/// Tries the ranked candidates in order and stops at the first that passes CheckSymbol;
		/// with no candidates, or none passing, it returns false and CellMatrix keeps the last
		/// attempt's grid.
		/// </summary>
		internal bool TryDecodeNextSymbol()
		{
			var candidates = CompleteSymbolIndices();
			foreach (var bestFit in candidates)
			{
				CurrentApex = bestFit.Apex;
				var cells = MakeCells(bestFit);
				CellMatrix = cells;
				if (CheckSymbol(bestFit, cells))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Refines the grid for one candidate, reads its codewords, runs error correction and, on
		/// success, decodes the text; returns false only when error correction fails in both
		/// reading directions.
		/// </summary>
		private bool CheckSymbol(SymbolCandidate bestFit, RegionGrid[][] c)
		{
			int size1, size2;

			size1 = alignmentPositions[bestFit.SymbolIndex][1];
			size2 = alignmentPositions[bestFit.SymbolIndex][0];
			{
				double diagonalLength1 = Math.Abs(c[0][0].Corners[0].X - c[0][0].Corners[1].X);
				double diagonalLength2 = Math.Abs(c[0][0].Corners[0].Y - c[0][0].Corners[1].Y);

				// The integer cast applies before the division, so a first-cell edge of 140.7
				// pixels with size1 = 14 gives 140 / 14 = 10.
				int moduleSize = (int)Math.Max(diagonalLength1, diagonalLength2) / size1;
				// Each cell is visited after its neighbours above, to the left and diagonally
				// before it, so its corners 0, 1 and 3 already hold their adjusted corner 2 when
				// AdjustCorners runs.
				for (int j = 0; j < c.Length; j++)
				{
					for (int i = 0; i < c[0].Length; i++)
					{
						RegionGrid here = c[j][i];
						here.AdjustCorners(size1, size2, moduleSize);
						if (i < c[0].Length - 1 && j < c.Length - 1)
						{
							RegionGrid diag0 = c[j + 1][i + 1];
							diag0.Corners[0].X = here.Corners[2].X;
							diag0.Corners[0].Y = here.Corners[2].Y;
							if (j == 0)
							{
								diag0 = c[0][i + 1];
								diag0.Corners[0].X = here.Corners[1].X;
								diag0.Corners[0].Y = here.Corners[1].Y;
							}
							if (i == 0)
							{
								diag0 = c[j + 1][0];
								diag0.Corners[0].X = here.Corners[3].X;
								diag0.Corners[0].Y = here.Corners[3].Y;
							}
						}
						if (i < c[0].Length - 1)
						{
							RegionGrid rt = c[j][i + 1];
							rt.Corners[3].X = here.Corners[2].X;
							rt.Corners[3].Y = here.Corners[2].Y;
						}
						if (j < c.Length - 1)
						{
							RegionGrid dn = c[j + 1][i];
							dn.Corners[1].X = here.Corners[2].X;
							dn.Corners[1].Y = here.Corners[2].Y;
						}
					}
				}
			}
			// Recalculate number of columns and rows
			nRows = alignmentPositionsCorrected[bestFit.SymbolIndex][1];
			nCols = alignmentPositionsCorrected[bestFit.SymbolIndex][0];
			// Timing patterns are traced in both directions only after every corner has been
			// adjusted.
			for (int j = 0; j < c.Length; j++)
			{
				for (int i = 0; i < c[0].Length; i++)
				{
					RegionGrid here = c[j][i];
					here.TraceTimingPattern(true, size1, size2);
					here.TraceTimingPattern(false, size1, size2);
				}
			}
			// Recalculate number of columns and rows
			nRows = alignmentPositionsCorrected[bestFit.SymbolIndex][1];
			nCols = alignmentPositionsCorrected[bestFit.SymbolIndex][0];

			// AssignCells depends on nRows and nCols, so it must run after they are set; the map
			// is then reused for every later symbol of this size.
			if (symbolCells[bestFit.SymbolIndex] == null)
			{
				AssignCells(bestFit.SymbolIndex);
			}
			if (eccDecoder == null)
			{
				eccDecoder = new ErrorCorrection.GaloisField(Obralio.Bars.Symbologies.Datamatrix);
			}

			int[] codewords = GetSquareCodewords(bestFit.SymbolIndex, size1, size2, false);
			// A negative result from the error decoder counts as failure.
			int eccResult = eccDecoder.Decode(codewords, bestFit.SymbolIndex);

			if (eccResult < 0)	// if unsuccessful, try with x-view instead of y-view
			{
				codewords = GetSquareCodewords(bestFit.SymbolIndex, size1, size2, true);
				eccResult = eccDecoder.Decode(codewords, bestFit.SymbolIndex);
				if (eccResult < 0)
				{
					return false;
				}
			}

			MatchedSymbolIndex = bestFit.SymbolIndex;
			Decode(bestFit.SymbolIndex, codewords); // Sets DecodedText

			return true;
		}

		/// <summary>
		/// Builds each codeword bit by bit from the placement map; an entry of 145 means codeword
		/// 14, bit 5, so a dark module ORs 256 &gt;&gt; 5 = 8 into codewords[13]. The map's first
		/// axis is read mirrored.
		/// </summary>
		private int[] GetSquareCodewords(int symbolIdx, int size1, int size2, bool reversed)
		{
			int[] codewords = new int[totalCodewords[symbolIdx]];
			for (int j = 0; j < nCols; j++)
			{
				for (int i = 0; i < nRows; i++)
				{
					int cell = symbolCells[symbolIdx][nCols - j - 1][i];
					if (cell == EMPTY || cell == FOUND)
					{
						continue;
					}
					int codewordNumber = (cell / 10);
					int bit = cell % 10;	// bit number
					// The position is split into region and offset, e.g. size1 = size2 = 14, i =
					// 20, j = 3 reads region [1][0] at module offsets (3, 6).
					int module = CellMatrix[i / size1][j / size2].ReadModule(j % size2, i % size1, size1, size2, reversed);
					if (module == 1)
					{
						codewords[codewordNumber - 1] |= 256 >> bit;		// mask = 2^(8-bit)
					}
				}
			}
			return codewords;
		}

		private int Codeword(int i, int[] codewords)
		{
			return codewords[i];
		}

		/// <summary>
		/// Walks the data codewords once, with mode, the shift set (shiftLen) and the pending upper
		/// shift (shift) carried across iterations; several branches consume extra codewords by
		/// advancing i.
		/// </summary>
		private void Decode(int symbolIndex, int[] codewords)
		{
			if (debug)
			{
				Logger.AddLine(TextHelpers.DecodeBase64Text("UwB5AG0AYgBvAGwAOgBtAGEAawBlAFMAdAByAGkAbgBnACgAKQA6ACAAYwBvAGQAZQB3AG8AcgBkAHMAIAA9AA=="));
				for (int i = 0; i < codewords.Length; i++)
				{
					Logger.Add(TextHelpers.DecodeBase64Text("IAA=") + codewords[i]);
				}
				Logger.Show();
			}
			int mode = modeAscii;
			int shiftLen = -1;
			int shift = 0;
			int macroType = 0;
			StringBuilder result = new StringBuilder();

			// Data ends after blocks x data codewords per block; for index 23 that product is 2
			// more than the symbol holds, so the limit is cut by 2.
			int limit = codewordsPerBlock[symbolIndex] * blockCounts[symbolIndex];
			if (symbolIndex == Symbol144Index)
				limit -= 2;
			for (int i = 0; i < limit; i++)
			{
				int codeword = Codeword(i, codewords);
				// C40, Text and X12 take codewords in pairs and EDIFACT in threes, so codewords
				// left at the very end are read as ASCII.
				if (mode == modeAscii ||
					(mode == modeC40 && i == limit - 1) ||
					(mode == modeText && i == limit - 1) ||
					(mode == modeX12 && i == limit - 1) ||
					(mode == modeEdifact && i >= limit - 2))
				{
					if (codeword > 0 && codeword <= 128)	// ASCII character to be represented is codeword - 1 
					{
						result.Append((char)(codeword - 1));
					}
					else if (codeword == 129)			// Pad codeword - stop processing
					{
						break;
					}
					else if (codeword >= 130 && codeword <= 229)	// Two numeric digits
					{
						// For example, 172 gives k = 42 and appends "42".
						int k = codeword - 130;
						result.Append((char)('0' + k / 10));
						result.Append((char)('0' + k % 10));
					}
					else if (codeword == 230)			// Latch to C40 encodation
					{
						mode = modeC40;
						shiftLen = -1;
					}
					else if (codeword == 231)			// Latch to Base 256 encdg
					{
						mode = modeBase256;
					}
					else if (codeword == 232)			// FNC1
					{
						result.Append((char)codeword);
					}
					else if (codeword == 233)			// Structured Append
					{
						// Consumes three more codewords: e.g. a first codeword of 0x21 gives
						// values 2 and 17 - 1 = 16, and the next two combine as c1 x 254 + c2.
						i++;
						StructuredAppendInfo = new int[3];
						StructuredAppendInfo[0] = codewords[i] >> 4;
						StructuredAppendInfo[1] = 17 - (codewords[i] & 0x0F);
						i++;
						StructuredAppendInfo[2] = codewords[i] * 254;
						i++;
						StructuredAppendInfo[2] += codewords[i];
					}
					else if (codeword == 234)			// Reader programming
					{
						result.Append((char)codeword);
					}
					else if (codeword == 235)			// Upper shift
					{
						// The next codeword is shifted into the upper half, e.g. 66 becomes
						// character 193.
						int k = Codeword(++i, codewords);
						result.Append((char)(k + 127));
					}
					else if (codeword == 236)			// 05 Macro
					{
						// The macro header and its trailer are added only when this is the first
						// codeword; elsewhere the codeword produces nothing.
						if (i == 0)
						{
							result.Append(TextHelpers.DecodeBase64Text("WwApAD4AHgAwADUAHQA="));
							macroType = 5;
						}
					}
					else if (codeword == 237)			// 06 Macro
					{
						if (i == 0)
						{
							result.Append(TextHelpers.DecodeBase64Text("WwApAD4AHgAwADYAHQA="));
							macroType = 6;
						}
					}
					else if (codeword == 238)			// Latch to ANSI X12 encodation
					{
						mode = modeX12;
					}
					else if (codeword == 239)			// Latch to Text encodation
					{
						mode = modeText;
						shiftLen = -1;
					}
					else if (codeword == 240)			// Latch to EDIFACT encodation
					{
						mode = modeEdifact;
					}
					else if (codeword == 241)				// ECI designator: ECI value in next codeword
					{
						// Appends the marker and the ECI codewords as raw characters: one, a
						// second when the first is at least 128, and a third when it is at least
						// 192.
						result.Append((char)codeword);
						int k = Codeword(++i, codewords);
						result.Append((char)k);
						if (k >= 128)
						{
							int l = Codeword(++i, codewords);
							result.Append((char)l);
							if (k >= 192)
							{
								int m3 = Codeword(++i, codewords);
								result.Append((char)m3);
							}
						}
					}
				}
				else if (mode == modeC40 || mode == modeText)
				{
					char CA;
					char CL;
					if (mode == modeC40)
					{
						CA = 'A';
						CL = 'a';
					}
					else
					{
						CA = 'a';
						CL = 'A';
					}
					if (codeword == 254)			// Unlatch code end
					{
						mode = modeAscii;
					}
					else
					{
						// The pair is read as codeword x 256 + next - 1 and split into three
						// base-40 values: 91, 11 gives 23306, which becomes 14, 22, 26, or "AIM"
						// in C40.
						int c1 = Codeword(++i, codewords);
						int pre = codeword * 256 + c1 - 1;
						int[] three = new int[3];
						three[2] = pre % 40;
						pre /= 40;
						three[1] = pre % 40;
						pre /= 40;
						three[0] = pre;
						for (int k = 0; k < 3; k++)
						{
							int ck = three[k];
							// shiftLen of -1 means the basic set; 0, 1 or 2 names the shift set
							// that applies only to the next value.
							if (shiftLen == -1)
							{
								if (ck <= 2)
								{
									shiftLen = ck;
								}
								else if (ck == 3)	// Space
								{
									result.Append((char)(32 + shift));
									shift = 0;
								}
								else if (ck >= 4 && ck <= 13)	// Numbers
								{
									result.Append((char)('0' + ck - 4 + shift));
									shift = 0;
								}
								else	// Upper case letters
								{
									result.Append((char)(CA + ck - 14 + shift));
									shift = 0;
								}
							}
							else if (shiftLen == 0)
							{
								result.Append((char)(ck + shift));
								shiftLen = -1;
								shift = 0;
							}
							else if (shiftLen == 1)
							{
								// Set 1 maps 0-14 to 33-47, 15-21 to 58-64 and 22-26 to 91-95;
								// values 27 and 30 are handled below and the rest produce nothing.
								if (ck <= 14)	// Interpunction
								{
									result.Append((char)(33 + ck + shift));
									shift = 0;
								}
								else if (ck <= 21)	// Punctuation
								{
									result.Append((char)(43 + ck + shift));
									shift = 0;
								}
								else if (ck <= 26)
								{
									result.Append((char)(69 + ck + shift));
									shift = 0;
								}
								else if (ck == 27)	// Fnc1 code
								{
									result.Append('\xE8');
									shift = 0;
								}
								else if (ck == 30)	// Upper shift indicator
								{
									// The upper shift stays pending and adds 128 to the next
									// character appended.
									shift = 128;
								}
								shiftLen = -1;
							}
							else if (shiftLen == 2)
							{
								// In Text mode CL is 'A', so this set yields capitals while the
								// basic set yields lower case; values 27 to 31 map to 123 to 127.
								if (ck == 0)		// Back quote
								{
									result.Append((char)(96 + shift));
								}
								else if (ck <= 26)	// All lower case letters
								{
									result.Append((char)(CL + ck - 1 + shift));
								}
								else
								{
									result.Append((char)(96 + ck + shift));
								}
								shiftLen = -1;
								shift = 0;
							}
						}
					}
				}
				else if (mode == modeX12)
				{
					if (codeword == 254)			// Unlatch code end
					{
						mode = modeAscii;
					}
					else
					{
						int c1 = Codeword(++i, codewords);
						// X12 uses the same pair-to-three-values split as C40, but with a fixed
						// character set and no shifts.
						int pre = codeword * 256 + c1 - 1;
						int[] three = new int[3];
						three[2] = pre % 40;
						pre /= 40;
						three[1] = pre % 40;
						pre /= 40;
						three[0] = pre;
						for (int k = 0; k < 3; k++)
						{
							if (three[k] == 0)		// cr
							{
								result.Append('\xD');
							}
							else if (three[k] == 1)		// *
							{
								result.Append('*');
							}
							else if (three[k] == 2)		// >
							{
								result.Append('>');
							}
							else if (three[k] == 3)		// space
							{
								result.Append(' ');
							}
							else if (three[k] <= 13)	// digits
							{
								result.Append((char)(48 + three[k] - 4));
							}
							else						// uppercase letters
							{
								result.Append((char)(65 + three[k] - 14));
							}
						}
					}
				}

				else if (mode == modeEdifact)
				{
					// Three codewords carry four 6-bit values; a value of 31 ends EDIFACT, and
					// values up to 30 gain 64, so 1 becomes 'A' while 32 stays a space.
					int c = codeword >> 2;			// C1
					if (c == 31)				// 11111
					{
						mode = modeAscii;
					}
					else
					{
						result.Append((char)(c > 31 ? c : c + 64));

						int c1 = Codeword(++i, codewords);

						c = ((codeword & 0x03) << 4) + (c1 >> 4);		// c2
						if (c == 31)
						{
							mode = modeAscii;
						}
						else
						{
							result.Append((char)(c > 31 ? c : c + 64));
							int c2 = Codeword(++i, codewords);
							c = ((c1 & 0x0F) << 2) + (c2 >> 6);	// c3
							if (c == 31)
							{
								mode = modeAscii;
							}
							else
							{
								result.Append((char)(c > 31 ? c : c + 64));
								c = c2 & 0x3F;	// 6 bits			// c4
								if (c == 31)
								{
									mode = modeAscii;
								}
								else
								{
									result.Append((char)(c > 31 ? c : c + 64));
								}
							}
						}
					}
				}
				else if (mode == modeBase256)
				{
					int fieldLength = codeword;
					// Each byte is unrandomised with the 1-based position i + 1: at i = 0, d = 149
					// % 255 + 1 = 150, so a codeword of 160 gives 10.
					int d = 149 * (i + 1) % 255 + 1;
					fieldLength = fieldLength - d;
					if (fieldLength < 0)
					{
						fieldLength = fieldLength + 256;
					}

					// A length of 0 takes every remaining data codeword up to limit.
					if (fieldLength == 0)	// Process rest of codewords as ASCII
					{
						fieldLength = limit - i - 1;
					}
					else if (fieldLength >= 250)	// Split codeword into two
					{
						int j = Codeword(++i, codewords);
						d = 149 * (i + 1) % 255 + 1;
						j = j - d;
						if (j < 0)
						{
							j = j + 256;
						}
						fieldLength = (fieldLength - 249) * 250 + j;
					}
					for (int k = 0; k < fieldLength; k++)	// Copy substring of codewords as ASCII
					{
						int n = Codeword(++i, codewords);
						d = 149 * (i + 1) % 255 + 1;
						n = n - d;
						if (n < 0)
						{
							n = n + 256;
						}
						result.Append((char)n);
					}
					// After the field has been copied, decoding returns to ASCII.
					mode = modeAscii;
				}
			}
			// A macro header at the start requires the matching trailer at the end.
			if (macroType != 0)
			{
				result.Append(TextHelpers.DecodeBase64Text("HgAEAA=="));
			}
			DecodedText = result.ToString();
		}

		/// <summary>
		/// Fills symbolCells[h] with the diagonal placement walk: the outer loop moves a start
		/// point, and the two inner loops sweep diagonals in opposite directions, giving each
		/// still-empty position the next codeword number (from 1) through utahAssignment. The
		/// corner patterns are inserted at fixed start points chosen by nCols and nRows modulo 4 or
		/// 8.
		/// </summary>
		private void AssignCells(int h)
		{
			symbolCells[h] = new short[nCols][];

			for (int i = 0; i < nCols; i++)
			{
				symbolCells[h][i] = new short[nRows];
			}

			short k = 1;

			int i1 = 4;
			int j1 = 0;
			do
			{
				if (i1 == nCols && j1 == 0)
				{
					short g = k++;
					corner1(h, g);
				}
				if (i1 == nCols - 2 && j1 == 0 && nRows % 4 != 0)
				{
					short l = k++;
					corner2(h, l);
				}
				if (i1 == nCols - 2 && j1 == 0 && nRows % 8 == 4)
				{
					short l = k++;
					corner3(h, l);
				}
				if (i1 == nCols + 4 && j1 == 2 && nRows % 8 == 0)
				{
					short l = k++;
					corner4(h, l);
				}
				do
				{
					if (i1 < nCols && j1 >= 0 && symbolCells[h][i1][j1] == EMPTY)
					{
						short l = k++;
						utahAssignment(h, i1, j1, l);
					}
					i1 -= 2;
					j1 += 2;
				}
				while (i1 >= 0 && j1 < nRows);
				i1++;
				j1 += 3;
				do
				{
					if (i1 >= 0 && j1 < nRows && symbolCells[h][i1][j1] == EMPTY)
					{
						short l = k++;
						utahAssignment(h, i1, j1, l);
					}
					i1 += 2;
					j1 -= 2;
				}
				while (i1 < nCols && j1 >= 0);
				i1 += 3;
				j1++;
			}
			while (i1 < nCols || j1 < nRows);


			// The lower right hand corner is filled if it is still untouched
			if (symbolCells[h][nCols - 1][nRows - 1] == EMPTY)
			{
				// Marked with 1 (FOUND), so GetSquareCodewords skips both modules.
				symbolCells[h][nCols - 1][nRows - 1] = 1;
				symbolCells[h][nCols - 2][nRows - 2] = 1;
			}
		}

		/// <summary>
		/// Stores codeword i, bit k1, wrapping negative coordinates to the far side with an offset:
		/// with nCols = 10, i1 = -1 becomes 9 and j1 shifts by 4 - 14 % 8 = -2.
		/// </summary>
		private void variable(int h, int i1, int j1, int i, int k1)
		{
			if (i1 < 0)
			{
				i1 += nCols;
				j1 += 4 - (nCols + 4) % 8;
			}
			if (j1 < 0)
			{
				j1 += nRows;
				i1 += 4 - (nRows + 4) % 8;
			}
			symbolCells[h][i1][j1] = (short)(10 * i + k1);
		}

		/// <summary>
		/// Places the eight bits of one codeword in a fixed block whose lower-right bit 8 sits at
		/// (i1, j1).
		/// </summary>
		private void utahAssignment(int h, int i1, int j1, int i)
		{
			variable(h, i1 - 2, j1 - 2, i, 1);
			variable(h, i1 - 2, j1 - 1, i, 2);
			variable(h, i1 - 1, j1 - 2, i, 3);
			variable(h, i1 - 1, j1 - 1, i, 4);
			variable(h, i1 - 1, j1 - 0, i, 5);
			variable(h, i1 - 0, j1 - 2, i, 6);
			variable(h, i1 - 0, j1 - 1, i, 7);
			variable(h, i1 - 0, j1 - 0, i, 8);
		}

		/// <summary>
		/// Fixed bit positions for a codeword that wraps around the map's corners, used when the
		/// walk start reaches the first of the special positions.
		/// </summary>
		private void corner1(int h, int i)
		{
			variable(h, nCols - 1, 0, i, 1);
			variable(h, nCols - 1, 1, i, 2);
			variable(h, nCols - 1, 2, i, 3);
			variable(h, 0, nRows - 2, i, 4);
			variable(h, 0, nRows - 1, i, 5);
			variable(h, 1, nRows - 1, i, 6);
			variable(h, 2, nRows - 1, i, 7);
			variable(h, 3, nRows - 1, i, 8);
		}

		/// <summary>
		/// Corner pattern used when nRows is not a multiple of 4.
		/// </summary>
		private void corner2(int h, int i)
		{
			variable(h, nCols - 3, 0, i, 1);
			variable(h, nCols - 2, 0, i, 2);
			variable(h, nCols - 1, 0, i, 3);
			variable(h, 0, nRows - 4, i, 4);
			variable(h, 0, nRows - 3, i, 5);
			variable(h, 0, nRows - 2, i, 6);
			variable(h, 0, nRows - 1, i, 7);
			variable(h, 1, nRows - 1, i, 8);
		}

		/// <summary>
		/// Corner pattern used when nRows modulo 8 is 4.
		/// </summary>
		private void corner3(int h, int i)
		{
			variable(h, nCols - 3, 0, i, 1);
			variable(h, nCols - 2, 0, i, 2);
			variable(h, nCols - 1, 0, i, 3);
			variable(h, 0, nRows - 2, i, 4);
			variable(h, 0, nRows - 1, i, 5);
			variable(h, 1, nRows - 1, i, 6);
			variable(h, 2, nRows - 1, i, 7);
			variable(h, 3, nRows - 1, i, 8);
		}

		/// <summary>
		/// Corner pattern used when nRows is a multiple of 8.
		/// </summary>
		private void corner4(int h, int i)
		{
			variable(h, nCols - 1, 0, i, 1);
			variable(h, nCols - 1, nRows - 1, i, 2);
			variable(h, 0, nRows - 3, i, 3);
			variable(h, 0, nRows - 2, i, 4);
			variable(h, 0, nRows - 1, i, 5);
			variable(h, 1, nRows - 3, i, 6);
			variable(h, 1, nRows - 2, i, 7);
			variable(h, 1, nRows - 1, i, 8);
		}

		// Score in 1/1000 th of equal neighbouring samples along a side
		int[] ScoreEqualSubdivisions(int apex, int apex1, int[] idxs)
		{
			// One score per entry of idxs; entries after a break stay 0.
			int[] scores = new int[idxs.Length];
			// apex + 2 (mod 4) is the corner opposite apex, used to step inward from the side.
			int apexPoint0 = apex + 2;

			if (apexPoint0 > 3)
			{
				apexPoint0 -= 4;
			}

			int apexPoint1 = apex1 + 2;

			if (apexPoint1 > 3)
			{
				apexPoint1 -= 4;
			}

			int theSide = ApproximateLength(apex, apex1);
			int dx0, dy0, dx1, dy1;
			// For a square with n modules a side, moving (opposite - apex) / (2n) reaches the
			// centre of the corner module; the skewed case builds the step from half the side
			// vector plus that vector turned 90 degrees.
			if (!IsSkewed)
			{
				dx0 = (poly.XCoords[apexPoint0] - poly.XCoords[apex]) / 2;
				dy0 = (poly.YCoords[apexPoint0] - poly.YCoords[apex]) / 2;
				dx1 = (poly.XCoords[apexPoint1] - poly.XCoords[apex1]) / 2;
				dy1 = (poly.YCoords[apexPoint1] - poly.YCoords[apex1]) / 2;
			}
			else
			{
				int halfX = (poly.XCoords[apex] - poly.XCoords[apex1]) / 2;
				int halfY = (poly.YCoords[apex] - poly.YCoords[apex1]) / 2;
				dx0 = -halfX + halfY;
				dy0 = -halfX - halfY;
				dx1 = halfX + halfY;
				dy1 = -halfX + halfY;
			}

			for (int idx = 0; idx < idxs.Length; idx++)
			{
				int nInterpunct = idxs[idx];

				// Sides shorter than two pixels per sample are not scored, and neither is any
				// longer count.
				if (theSide < nInterpunct * 2)
				{
					break;
				}

				int startX = poly.XCoords[apex] + dx0 / nInterpunct;
				int startY = poly.YCoords[apex] + dy0 / nInterpunct;
				int endX = poly.XCoords[apex1] + dx1 / nInterpunct;
				int endY = poly.YCoords[apex1] + dy1 / nInterpunct;
				int sameCount = 0;
				bool interpunct = true;

				for (int i = 0; i < idxs[idx]; i++)
				{
					// Samples are spaced evenly from start to end; samples outside the bounds are
					// skipped and leave the previous colour unchanged.
					int px = (startX * (nInterpunct - 1 - i) + i * endX) / (nInterpunct - 1) - ImageBounds.X;

					if (px < 0 || px >= ImageBounds.Width)
					{
						continue;
					}

					int py = (startY * (nInterpunct - 1 - i) + i * endY) / (nInterpunct - 1) - ImageBounds.Y;

					if (py < 0 || py >= ImageBounds.Height)
					{
						continue;
					}

					// sameCount counts samples that match the previous sample's colour; the first
					// sample only sets the colour.
					if (reader.GetSafeIntensity(ImageBounds.X + px, ImageBounds.Y + py) < bwBound)
					{
						if (i > 0 && interpunct)
						{
							sameCount++;
						}
					
						interpunct = true;
					}
					else
					{
						if (i > 0 && !interpunct)
						{
							sameCount++;
						}

						interpunct = false;
					}
				}

				// A fully alternating timing side scores near 0 and a solid side near 1000, e.g.
				// 13 matches among 14 steps gives 928.
				scores[idx] = sameCount * 1000 / (nInterpunct - 1);

				if (debug)
				{
					Logger.AddLine("\t" + nInterpunct + TextHelpers.DecodeBase64Text("CQAgAHMAYwBvAHIAZQAgAD0AIAA=") + scores[idx]);
				}
			}

			if (debug)
			{
				Logger.Show();
			}

			return scores;
		}

		/// <summary>
		/// Distance from apex to apex0, truncated to an integer (dx 3, dy 4 gives 5); apex0 is
		/// wrapped by one step into 0 to 3.
		/// </summary>
		int ApproximateLength(int apex, int apex0)
		{
			if (apex0 < 0)
			{
				apex0 += 4;
			}
			else if (apex0 > 3)
			{
				apex0 -= 4;
			}

			int dx = poly.XCoords[apex] - poly.XCoords[apex0];
			int dy = poly.YCoords[apex] - poly.YCoords[apex0];
			int length = (int)Math.Sqrt(dx * dx + dy * dy);
			return length;
		}

		/// <summary>
		/// Returns candidates ordered by score, highest first; the list may be empty.
		/// </summary>
		private SymbolCandidate[] CompleteSymbolIndices()
		{
			ArrayList cl1 = new ArrayList();
			int[][] score = new int[4][];
			int[] subScore = new int[4];
			if (!IsSkewed)
			{
				score[0] = ScoreEqualSubdivisions(0, 1, theSizes);
				score[1] = ScoreEqualSubdivisions(1, 2, theSizes);
				score[2] = ScoreEqualSubdivisions(2, 3, theSizes);
				score[3] = ScoreEqualSubdivisions(3, 0, theSizes);

				for (int i = 0; i < score[0].Length; i++)
				{
					for (int apxIdx = 0; apxIdx < 4; apxIdx++)
					{
						// For each rotation the four sides are taken in order starting at side
						// apxIdx.
						int apxIdx1 = apxIdx == 3 ? 0 : apxIdx + 1;
						int apxIdx2 = apxIdx1 == 3 ? 0 : apxIdx1 + 1;
						int apxIdx3 = apxIdx2 == 3 ? 0 : apxIdx2 + 1;
						subScore[0] = score[apxIdx][i];
						subScore[1] = score[apxIdx1][i];
						subScore[2] = score[apxIdx2][i];
						subScore[3] = score[apxIdx3][i];
						// A square match needs at least one of the first two sides alternating
						// (below 400) and both following sides solid (above 800).
						if ((Math.Abs(subScore[0]) < 400 || Math.Abs(subScore[1]) < 400)
							&& subScore[2] > 800 && subScore[3] > 800)
						{
							// apxIdx1 + 2 (mod 4) is the corner shared by the two solid sides.
							int apex = apxIdx1 + 2;
							if (apex > 3)
							{
								apex -= 4;
							}
							cl1.Add(new SymbolCandidate(i, apex, subScore, theSizes[i], theSizes[i]));
						}
					}
				}
			}
			else
			{
				// The shorter pair of sides is scored against the short counts and the longer pair
				// against the long counts; offset records which pair was short.
				int side01 = ApproximateLength(0, 1);
				int side12 = ApproximateLength(1, 2);

				int offset;
				if (side01 < side12)
				{
					offset = 1;
					score[0] = ScoreEqualSubdivisions(0, 1, rectangularLengths);
					score[1] = ScoreEqualSubdivisions(1, 2, alternateLengths);
					score[2] = ScoreEqualSubdivisions(2, 3, rectangularLengths);
					score[3] = ScoreEqualSubdivisions(3, 0, alternateLengths);
				}
				else
				{
					offset = 0;
					score[0] = ScoreEqualSubdivisions(1, 2, rectangularLengths);
					score[1] = ScoreEqualSubdivisions(2, 3, alternateLengths);
					score[2] = ScoreEqualSubdivisions(3, 0, rectangularLengths);
					score[3] = ScoreEqualSubdivisions(0, 1, alternateLengths);
				}

				// Each rectangular size is tested in two orientations, and both of its alternating
				// sides must be below 300 while both solid sides are above 700.
				subScore[0] = score[0][0];
				subScore[1] = score[3][0];
				subScore[2] = score[2][0];
				subScore[3] = score[1][0];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(24, 3 - offset, subScore, 8, 18));
				}
				subScore[0] = score[2][0];
				subScore[1] = score[1][0];
				subScore[2] = score[0][0];
				subScore[3] = score[3][0];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(24, 1 - offset, subScore, 8, 18));
				}
				subScore[0] = score[0][0];
				subScore[1] = score[3][1];
				subScore[2] = score[2][0];
				subScore[3] = score[1][1];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(25, 3 - offset, subScore, 8, 32));
				}
				subScore[0] = score[2][0];
				subScore[1] = score[1][1];
				subScore[2] = score[0][0];
				subScore[3] = score[3][1];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(25, 1 - offset, subScore, 8, 32));
				}
				subScore[0] = score[0][1];
				subScore[1] = score[3][2];
				subScore[2] = score[2][1];
				subScore[3] = score[1][2];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(26, 3 - offset, subScore, 12, 26));
				}
				subScore[0] = score[2][1];
				subScore[1] = score[1][2];
				subScore[2] = score[0][1];
				subScore[3] = score[3][2];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(26, 1 - offset, subScore, 12, 26));
				}
				subScore[0] = score[0][1];
				subScore[1] = score[3][3];
				subScore[2] = score[2][1];
				subScore[3] = score[1][3];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(27, 3 - offset, subScore, 12, 36));
				}
				subScore[0] = score[2][1];
				subScore[1] = score[1][3];
				subScore[2] = score[0][1];
				subScore[3] = score[3][3];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(27, 1 - offset, subScore, 12, 36));
				}
				subScore[0] = score[0][2];
				subScore[1] = score[3][3];
				subScore[2] = score[2][2];
				subScore[3] = score[1][3];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(28, 3 - offset, subScore, 16, 36));
				}
				subScore[0] = score[2][2];
				subScore[1] = score[1][3];
				subScore[2] = score[0][2];
				subScore[3] = score[3][3];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(28, 1 - offset, subScore, 16, 36));
				}
				subScore[0] = score[0][2];
				subScore[1] = score[3][4];
				subScore[2] = score[2][2];
				subScore[3] = score[1][4];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(29, 3 - offset, subScore, 16, 48));
				}
				subScore[0] = score[2][2];
				subScore[1] = score[1][4];
				subScore[2] = score[0][2];
				subScore[3] = score[3][4];
				if (Math.Abs(subScore[0]) < 300 && Math.Abs(subScore[1]) < 300
					&& subScore[2] > 700 && subScore[3] > 700)
				{
					cl1.Add(new SymbolCandidate(29, 1 - offset, subScore, 16, 48));
				}
			}

			// The candidates' CompareTo puts the highest score first.
			cl1.Sort();
			var bars = (SymbolCandidate[])cl1.ToArray(typeof(SymbolCandidate));
			return bars;
		}

		/// <summary>
		/// Builds the region grid for a candidate: it chooses the region counts and module
		/// dimensions, rotates the polygon corners to start at Apex, and intersects lines between
		/// opposite sides to find every region corner.
		/// </summary>
		private RegionGrid[][] MakeCells(SymbolCandidate match)
		{
			int cols, rows;				// Counts, not indices
			int width, height;
			// Square indices 0-8 use one region, 9-14 use 2 x 2, 15-20 use 4 x 4 and 21-23 use 6 x
			// 6; rectangular 24 and 26 use one region and the others use two.
			if (match.SymbolIndex < 9)
			{
				cols = rows = 1;
			}
			else if (match.SymbolIndex < 15)
			{
				cols = rows = 2;
			}
			else if (match.SymbolIndex < 21)
			{
				cols = rows = 4;
			}
			else if (match.SymbolIndex < 24)
			{
				cols = rows = 6;
			}
			else
			{
				cols = 2;
				rows = 1;
				if (match.SymbolIndex == 24 || match.SymbolIndex == 26)
					cols = 1;
			}
			switch (match.SymbolIndex)
			{
				case 24:
					width = 8;
					height = 18;
					break;
				case 25:
					width = 8;
					height = 32;
					break;
				case 26:
					width = 12;
					height = 26;
					break;
				case 27:
					width = 12;
					height = 36;
					break;
				case 28:
					width = 16;
					height = 36;
					break;
				case 29:
					width = 16;
					height = 48;
					break;
				default:
					height = width = theSizes[match.SymbolIndex];
					break;
			}
			double[] xCorner = new double[4];
			double[] yCorner = new double[4];
			for (int i = 0; i < 4; i++)
			{
				// Correct index
				int idx = match.Apex + i;
				// Wraps the corner index, e.g. Apex 3 with i = 2 selects corner 1.
				if(idx > 3)
				{
					idx += -4;
				}
				xCorner[i] = this.poly.XCoords[idx];	// Consecutive
				yCorner[i] = this.poly.YCoords[idx];	// Consecutive
			}

			// Half-module correction computed from the edge lengths divided by twice the module
			// counts.
			double dX = (xCorner[3] - xCorner[0]) / (2.0 * height) 
				- (xCorner[3] - xCorner[2]) / (2.0 * width);
			double dY = (yCorner[1] - yCorner[0]) / (2.0 * width) 
				- (yCorner[1] - yCorner[2]) / (2.0 * height);

			RegionGrid[][] cells = new RegionGrid[cols][];
			for (int i = 0; i < cells.Length; i++)
			{
				cells[i] = new RegionGrid[rows];
			}
			var gridSize = new System.Drawing.Size(cols, rows);
			var fourCrnrs = new Point2[cols + 1][];	// quadcorners

			for (int i = 0; i < fourCrnrs.Length; i++)
			{
				fourCrnrs[i] = new Point2[rows + 1];
			}

			// Grid point (i, j) is where the line joining points j/rows along sides 0-1 and 3-2
			// crosses the line joining points i/cols along sides 0-3 and 1-2.
			for (int j = 0; j <= rows; j++)
			{
				double x01 = xCorner[0] + (xCorner[1] - xCorner[0]) * j / rows;
				double y01 = yCorner[0] + (yCorner[1] - yCorner[0]) * j / rows;
				double x32 = xCorner[3] + (xCorner[2] - xCorner[3]) * j / rows;
				double y32 = yCorner[3] + (yCorner[2] - yCorner[3]) * j / rows;
				for (int i = 0; i <= cols; i++)
				{
					double x03 = xCorner[0] + (xCorner[3] - xCorner[0]) * i / cols;
					double y03 = yCorner[0] + (yCorner[3] - yCorner[0]) * i / cols;
					double x12 = xCorner[1] + (xCorner[2] - xCorner[1]) * i / cols;
					double y12 = yCorner[1] + (yCorner[2] - yCorner[1]) * i / cols;
					fourCrnrs[i][j] = CrossHair(x01, y01, x32, y32, x03, y03, x12, y12);
					Point2 p = fourCrnrs[i][j];
					// The loop adds dX and dY to the point fetched from fourCrnrs.
					p.X = p.X + dX;	// Adjust with cell size
					p = fourCrnrs[i][j];
					p.Y = p.Y + dY;
				}
			}

			for (int j = 0; j < rows; j++)
			{
				for (int i = 0; i < cols; i++)
				{
					// Corners run from the grid point, along the row direction, across the
					// diagonal, and back along the column direction; CheckSymbol relies on this
					// order.
					Point2[] corners = new Point2[4]
					{
						fourCrnrs[i][j],
						fourCrnrs[i][j + 1],
						fourCrnrs[i + 1][j + 1],
						fourCrnrs[i + 1][j]
					};
					cells[i][j] = new RegionGrid(this, reader, bwBound, corners, gridSize, i, j);
				}
			}
			return cells;
		}

		/// <summary>
		/// Returns (column, row) of the first strictly greatest value; only values above 0 count,
		/// so an array with no positive value gives (0, 0).
		/// </summary>
		private System.Drawing.Point ArgMax(int[,] array)
		{
			int width = array.GetLength(1);
			int height = array.GetLength(0);
			int max = 0, mc = 0, mr = 0;
			for (int row = 0; row < height; row++)
			{
				for (int column = 0; column < width; column++)
				{
					if (array[row, column] > max)
					{
						mr = row;
						mc = column;
						max = array[mr, mc];
					}
				}
			}
			Point index = new Point(mc, mr);
			return index;
		}

		/// <summary>
		/// Intersects line A1-A2 with line B1-B2 using determinants; parallel lines make Z zero, so
		/// the result is infinite or NaN.
		/// </summary>
		private Point2 CrossHair(double xA1, double yA1, double xA2, double yA2, 
			double xB1, double yB1, double xB2, double yB2)
		{
			double X = (xA2 - xA1) * (xB1 * yB2 - xB2 * yB1)
				- (xB2 - xB1) * (xA1 * yA2 - xA2 * yA1);
			double Y = (yB1 - yB2) * (xA1 * yA2 - xA2 * yA1)
				- (yA1 - yA2) * (xB1 * yB2 - xB2 * yB1);
			double Z = (xA1 - xA2) * (yB1 - yB2) - (yA1 - yA2) * (xB1 - xB2);
			X /= Z;
			Y /= Z;
			var center = new Point2(X, Y);
			return center;
		}
	}
}
