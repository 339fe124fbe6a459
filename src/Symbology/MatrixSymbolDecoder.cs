/*
 * Decodes a Data Matrix symbol from a four-corner outline polygon and the pixels inside it, which
 * are indexed by x and then y. TryDecode runs the whole process. LocateGrid scores each side for
 * an alternating timing pattern to choose the size and orientation, then splits the outline into
 * data regions. The regions refine their corners and boundaries, and ReadCodewords samples modules
 * through a placement map that BuildPlacementMap creates once per size and caches statically.
 * Error correction runs next, and DecodeCodewords turns the data codewords into DecodedText. Every
 * static table shares one size index: 0 to 23 are square sizes and 24 to 29 are rectangular.
 */
using System;
using System.Drawing;
using System.Text;

namespace Symbology {
	/// <summary>
	/// State belongs to one candidate symbol: LocateGrid sets StartCorner and Regions, TryDecode
	/// sets the mapping dimensions, and DecodeCodewords sets DecodedText, and StructuredAppend when
	/// it applies, only on the path where TryDecode returns true.
	/// </summary>
	internal class MatrixSymbolDecoder {

		/// <summary>
		/// Bounds comes from the polygon so that pixel lookups can subtract its origin;
		/// ScoreTimingPattern indexes Pixels[x][y] after that subtraction.
		/// </summary>
		internal MatrixSymbolDecoder(Geometry.Regions.PolygonRegion poly, byte[][] polyPixels, bool isRectangularSymbol, Diagnostics.DecoderDebugger debugger)
		{
			polygon = poly;
			Bounds = poly.GetBounds();
			Pixels = polyPixels;
			IsRectangular = isRectangularSymbol;
			this.Trace = debugger;
		}

		/// <summary>
		/// Resets each boundary region before dropping it, then clears every reference. Because
		/// polygon becomes null, a later TryDecode on this instance would have no outline to work
		/// from.
		/// </summary>
		internal void Reset()
		{
			Pixels = null;
			if (Regions != null)
			{
				for (int i = 0; i < Regions.Length; i++)
				{
					for (int j = 0; j < Regions[0].Length; j++)
					{
						Regions[i][j].Reset();
						Regions[i][j] = null;
					}
				}
			}
			Regions = null;
			polygon = null;
			DecodedText = null;
			errorCorrector = null;
			Trace = null;
		}

		internal bool TryDecode()
		{
			// LocateGrid builds the Regions grid as a side effect and returns the size index; a
			// result of -1 ends the attempt before any region is touched.
			int sizeIndex = LocateGrid();
			if (sizeIndex == -1)
			{
				return false;
			}
			int regionColumns = RegionSizes[sizeIndex][1];
			int regionRows = RegionSizes[sizeIndex][0];
			// The module size estimate takes the dominant axis of the span from corner 0 to corner
			// 1 of the first region and divides it by the region's module rows. The cast truncates
			// before the integer division, so 100.7 px with 14 rows gives 100 / 14 = 7.
			double deltaX = Math.Abs(Regions[0][0].Edges[0].GetX() - Regions[0][0].Edges[1].GetX());
			double deltaY = Math.Abs(Regions[0][0].Edges[0].GetY() - Regions[0][0].Edges[1].GetY());
			int moduleSize = (int)Math.Max(deltaX, deltaY) / regionRows;
			for (int i = 0; i < Regions.Length; i++)
			{
				for (int j = 0; j < Regions[i].Length; j++)
				{
					GridGeometry.BoundaryRegion region = Regions[i][j];
					region.OptimizeEdges(regionColumns, regionRows, moduleSize);
					// Regions are visited with the across index i outermost and the down index j
					// inner. Each region's refined corner 2 is copied into later regions that
					// share that grid point: it is corner 0 of [i+1][j+1], corner 3 of [i][j+1]
					// and corner 1 of [i+1][j], so neighbours start their optimization from the
					// moved point.
					if (j < Regions[0].Length - 1 && i < Regions.Length - 1)
					{
						GridGeometry.BoundaryRegion neighbour = Regions[i + 1][j + 1];
						neighbour.Edges[0].SetX(region.Edges[2].GetX());
						neighbour.Edges[0].SetY(region.Edges[2].GetY());
						// In the first across column, corner 1 of [0][j] is the same grid point as
						// corner 0 of [0][j+1]. In the first down row, corner 3 of [i][0] is
						// corner 0 of [i+1][0].
						if (i == 0)
						{
							neighbour = Regions[0][j + 1];
							neighbour.Edges[0].SetX(region.Edges[1].GetX());
							neighbour.Edges[0].SetY(region.Edges[1].GetY());
						}
						if (j == 0)
						{
							neighbour = Regions[i + 1][0];
							neighbour.Edges[0].SetX(region.Edges[3].GetX());
							neighbour.Edges[0].SetY(region.Edges[3].GetY());
						}
					}
					if (j < Regions[0].Length - 1)
					{
						GridGeometry.BoundaryRegion lower = Regions[i][j + 1];
						lower.Edges[3].SetX(region.Edges[2].GetX());
						lower.Edges[3].SetY(region.Edges[2].GetY());
					}
					if (i < Regions.Length - 1)
					{
						GridGeometry.BoundaryRegion right = Regions[i + 1][j];
						right.Edges[1].SetX(region.Edges[2].GetX());
						right.Edges[1].SetY(region.Edges[2].GetY());
					}
				}
			}
			this.mappingColumns = SymbolSizes[sizeIndex][1];
			this.mappingRows = SymbolSizes[sizeIndex][0];
			for (int i = 0; i < Regions.Length; i++)
			{
				for (int j = 0; j < Regions[0].Length; j++)
				{
					GridGeometry.BoundaryRegion region = Regions[i][j];
					// Boundaries are traced only after the whole corner pass, so each region
					// traces between corners that earlier regions may already have moved.
					region.TraceBoundary(true, regionColumns, regionRows);
					region.TraceBoundary(false, regionColumns, regionRows);
				}
			}
			this.mappingColumns = SymbolSizes[sizeIndex][1];
			this.mappingRows = SymbolSizes[sizeIndex][0];
			// The map depends only on the size, so it is built once and kept in the static
			// PlacementMaps that every decoder shares. mappingRows and mappingColumns must already
			// match sizeIndex, because BuildPlacementMap sizes the map from them.
			if (PlacementMaps[sizeIndex] == null)
			{
				BuildPlacementMap(sizeIndex);
			}
			if (errorCorrector == null)
			{
				errorCorrector = new ErrorCorrection.GaloisField(Obralio.Bars.Symbologies.Datamatrix);
			}
			// The first read uses plain module sampling. If correction reports a negative result,
			// sampling is repeated with the traced boundaries and correction runs again; a second
			// failure rejects the symbol.
			int[] codewords = this.ReadCodewords(sizeIndex, regionColumns, regionRows, false);
			int corrected = errorCorrector.Decode(codewords, sizeIndex);
			if (corrected < 0)
			{
				codewords = this.ReadCodewords(sizeIndex, regionColumns, regionRows, true);
				corrected = errorCorrector.Decode(codewords, sizeIndex);
				if (corrected < 0)
				{
					return false;
				}
			}
			// The array that was passed to Decode is the one interpreted here.
			this.DecodeCodewords(sizeIndex, codewords);
			return true;
		}

		/// <summary>
		/// Builds CodewordCounts[sizeIndex] values by visiting every mapping cell. Map entries 0
		/// and 1 carry no codeword bit; any other entry is 10 × codeword number + bit number, where
		/// codewords count from 1 and bit 1 is the most significant. For example, entry 153 ORs 256
		/// &gt;&gt; 3 = 32 into codewords[14].
		/// </summary>
		private int[] ReadCodewords(int sizeIndex, int regionColumns, int regionRows, bool useBoundaries)
		{
			int[] codewords = new int[CodewordCounts[sizeIndex]];
			for (int row = 0; row < mappingRows; row++)
			{
				for (int column = 0; column < mappingColumns; column++)
				{
					// Map rows are read mirrored: loop row r uses map row mappingRows − 1 − r,
					// while the region and the local module position come from r itself.
					short placement = PlacementMaps[sizeIndex][mappingRows - row - 1][column];
					if (placement != 0 && placement != 1)
					{
						int codewordIndex = placement / 10;
						int bit = placement % 10;
						// The cell splits into a region and a local module. With 14×14 regions,
						// row 20 and column 5 read Regions[0][1] at local row 6, column 5. Only a
						// module value of exactly 1 sets the bit.
						int module = Regions[column / regionColumns][row / regionRows].ReadModule(row % regionRows, column % regionColumns, regionColumns, regionRows, useBoundaries);
						if (module == 1)
						{
							codewords[codewordIndex - 1] |= 256 >> bit;
						}
					}
				}
			}
			return codewords;
		}

		/// <summary>
		/// Each read of a following codeword goes through this call with a pre-incremented i in the
		/// caller, so the main loop skips the codewords already consumed.
		/// </summary>
		private int GetCodeword(int index, int[] data)
		{
			return data[index];
		}

		private void DecodeCodewords(int sizeIndex, int[] data)
		{
			// Decoding starts in ASCII mode. shiftSet holds the pending C40/Text shift set, or -1
			// when none is pending, and upperShift is 128 while an upper shift is pending; both
			// persist across codeword pairs.
			int mode = MatrixSymbolDecoder.AsciiMode;
			int shiftSet = -1;
			int upperShift = 0;
			int macro = 0;
			StringBuilder stringBuilder = new StringBuilder();
			// For the 144 size, 156 × 10 = 1560 is two more than its data codewords, so 1558 are
			// read. Together with 62 × 10 error codewords this makes CodewordCounts[23] = 2178.
			int dataLength = DataCodewordsPerBlock[sizeIndex] * BlockCounts[sizeIndex];
			if (sizeIndex == MatrixSymbolDecoder.Size144Index)
			{
				dataLength -= 2;
			}
			for (int i = 0; i < dataLength; i++)
			{
				int codeword = this.GetCodeword(i, data);
				// C40, Text and X12 consume codewords in pairs and EDIFACT consumes them in
				// threes. A lone last codeword, or the last two in EDIFACT, is therefore read as
				// ASCII.
				if (mode == MatrixSymbolDecoder.AsciiMode || (mode == MatrixSymbolDecoder.C40Mode && i == dataLength - 1) || (mode == MatrixSymbolDecoder.TextMode && i == dataLength - 1) || (mode == X12Mode && i == dataLength - 1) || (mode == MatrixSymbolDecoder.EdifactMode && i >= dataLength - 2))
				{
					// Values 1–128 give the character one lower, so 66 gives 'A'. Codeword 129
					// stops decoding, and values matched by no branch, such as 0 or 242–255, are
					// skipped.
					if (codeword > 0 && codeword <= 128)
					{
						stringBuilder.Append((char)(codeword - 1));
					}
					else if (codeword == 129)
					{
						break;
					}
					else if (codeword >= 130 && codeword <= 229)
					{
						// Values 130–229 each hold two digits, so 175 gives 45 and appends "45".
						int digits = codeword - 130;
						stringBuilder.Append((char)(48 + digits / 10));
						stringBuilder.Append((char)(48 + digits % 10));
					}
					else if (codeword == 230)
					{
						mode = MatrixSymbolDecoder.C40Mode;
						shiftSet = -1;
					}
					else if (codeword == 231)
					{
						mode = MatrixSymbolDecoder.Base256Mode;
					}
					else if (codeword == 232)
					{
						// Codeword 232 appends character 232, the same character that C40/Text
						// shift-set 1 value 27 appends.
						stringBuilder.Append((char)codeword);
					}
					else if (codeword == 233)
					{
						// The high nibble of the next codeword goes to [0] and 17 minus its low
						// nibble goes to [1], so 0x21 gives 2 and 16. The two codewords after that
						// form [2] = first × 254 + second.
						this.StructuredAppend = new int[3];
						int sequence = this.GetCodeword(++i, data);
						this.StructuredAppend[0] = sequence >> 4;
						this.StructuredAppend[1] = 17 - (sequence & 15);
						sequence = this.GetCodeword(++i, data) * 254;
						this.StructuredAppend[2] = sequence + this.GetCodeword(++i, data);
					}
					else if (codeword == 234)
					{
						stringBuilder.Append((char)codeword);
					}
					else if (codeword == 235)
					{
						// Upper shift adds 127 to the next codeword, so 66 becomes 193, which is
						// 128 above the 'A' that 66 gives alone.
						int shifted = this.GetCodeword(++i, data);
						stringBuilder.Append((char)(shifted + 127));
					}
					else if (codeword == 236)
					{
						// Codewords 236 and 237 count only at the first position. There they
						// append a fixed header text and set macro so that a fixed trailer is
						// added at the end; elsewhere they are ignored.
						if (i == 0)
						{
							stringBuilder.Append(TextHelpers.DecodeBase64Text("WwApAD4AHgAwADUAHQA="));
							macro = 5;
						}
					}
					else if (codeword == 237)
					{
						if (i == 0)
						{
							stringBuilder.Append(TextHelpers.DecodeBase64Text("WwApAD4AHgAwADYAHQA="));
							macro = 6;
						}
					}
					else if (codeword == 238)
					{
						mode = X12Mode;
					}
					else if (codeword == 239)
					{
						mode = MatrixSymbolDecoder.TextMode;
						shiftSet = -1;
					}
					else if (codeword == 240)
					{
						mode = MatrixSymbolDecoder.EdifactMode;
					}
					else if (codeword == 241)
					{
						// Marker character 241 is appended, followed by raw following codewords:
						// one always, a second when the first is at least 128, and a third when it
						// is at least 192.
						stringBuilder.Append((char)codeword);
						int first = this.GetCodeword(++i, data);
						stringBuilder.Append((char)first);
						if (first >= 128)
						{
							int second = this.GetCodeword(++i, data);
							stringBuilder.Append((char)second);
							if (first >= 192)
							{
								int value = this.GetCodeword(++i, data);
								stringBuilder.Append((char)value);
							}
						}
					}
				}
				else if (mode == MatrixSymbolDecoder.C40Mode || mode == MatrixSymbolDecoder.TextMode)
				{
					// C40 and Text differ only in which letter case the basic set and shift-set 2
					// produce.
					char baseCharacter;
					char shiftedBaseCharacter;
					if (mode == MatrixSymbolDecoder.C40Mode)
					{
						baseCharacter = 'A';
						shiftedBaseCharacter = 'a';
					}
					else
					{
						baseCharacter = 'a';
						shiftedBaseCharacter = 'A';
					}
					if (codeword == 254)
					{
						mode = MatrixSymbolDecoder.AsciiMode;
					}
					else
					{
						int second = this.GetCodeword(++i, data);
						// A pair unpacks into three base-40 values. For example, codewords 89 and
						// 233 give 89 × 256 + 233 − 1 = 23016 = 14 × 1600 + 15 × 40 + 16, which
						// C40 turns into "ABC".
						int packed = codeword * 256 + second - 1;
						int[] triplet = new int[3];
						triplet[2] = packed % 40;
						packed /= 40;
						triplet[1] = packed % 40;
						triplet[0] = packed / 40;
						for (int j = 0; j < 3; j++)
						{
							int value = triplet[j];
							// In the basic set, values 0–2 choose the shift set for the next value
							// only, 3 is a space, 4–13 are digits and 14–39 are letters counted
							// from baseCharacter. A pending upper shift adds 128 to one character
							// and is then cleared.
							if (shiftSet == -1)
							{
								if (value <= 2)
								{
									shiftSet = value;
								}
								else if (value == 3)
								{
									stringBuilder.Append((char)(32 + upperShift));
									upperShift = 0;
								}
								else if (value >= 4 && value <= 13)
								{
									stringBuilder.Append((char)(48 + value - 4 + upperShift));
									upperShift = 0;
								}
								else
								{
									stringBuilder.Append((char)(baseCharacter + value - 14 + upperShift));
									upperShift = 0;
								}
							}
							else if (shiftSet == 0)
							{
								// Shift set 0 appends the value itself as a character code.
								stringBuilder.Append((char)(value + upperShift));
								shiftSet = -1;
								upperShift = 0;
							}
							else if (shiftSet == 1)
							{
								// Shift set 1 maps 0–14 to codes 33–47, 15–21 to 58–64, 22–26 to
								// 91–95 and 27 to character 232. Value 30 arms the upper shift,
								// while 28 and 29 only clear the shift.
								if (value <= 14)
								{
									stringBuilder.Append((char)(33 + value + upperShift));
									upperShift = 0;
								}
								else if (value <= 21)
								{
									stringBuilder.Append((char)(43 + value + upperShift));
									upperShift = 0;
								}
								else if (value <= 26)
								{
									stringBuilder.Append((char)(69 + value + upperShift));
									upperShift = 0;
								}
								else if (value == 27)
								{
									stringBuilder.Append('è');
									upperShift = 0;
								}
								else if (value == 30)
								{
									upperShift = 128;
								}
								shiftSet = -1;
							}
							else if (shiftSet == 2)
							{
								// Shift set 2 maps 0 to code 96, 1–26 to letters in the other
								// case, and higher values to 96 + value.
								if (value == 0)
								{
									stringBuilder.Append((char)(96 + upperShift));
								}
								else if (value <= 26)
								{
									stringBuilder.Append((char)(shiftedBaseCharacter + value - 1 + upperShift));
								}
								else
								{
									stringBuilder.Append((char)(96 + value + upperShift));
								}
								shiftSet = -1;
								upperShift = 0;
							}
						}
					}
				}
				else if (mode == X12Mode)
				{
					// In X12, codeword 254 returns to ASCII. Otherwise the same base-40 unpacking
					// maps 0 to carriage return, 1 to '*', 2 to '>', 3 to a space, 4–13 to digits
					// and the rest to capitals counted from 'A'.
					if (codeword == 254)
					{
						mode = MatrixSymbolDecoder.AsciiMode;
					}
					else
					{
						int second = this.GetCodeword(++i, data);
						int packed = codeword * 256 + second - 1;
						int[] triplet = new int[3];
						triplet[2] = packed % 40;
						packed /= 40;
						triplet[1] = packed % 40;
						triplet[0] = packed / 40;
						for (int k = 0; k < 3; k++)
						{
							if (triplet[k] == 0)
							{
								stringBuilder.Append('\r');
							}
							else if (triplet[k] == 1)
							{
								stringBuilder.Append('*');
							}
							else if (triplet[k] == 2)
							{
								stringBuilder.Append('>');
							}
							else if (triplet[k] == 3)
							{
								stringBuilder.Append(' ');
							}
							else if (triplet[k] <= 13)
							{
								stringBuilder.Append((char)(48 + triplet[k] - 4));
							}
							else
							{
								stringBuilder.Append((char)(65 + triplet[k] - 14));
							}
						}
					}
				}
				else if (mode == MatrixSymbolDecoder.EdifactMode)
				{
					// Three codewords carry four 6-bit values: the top 6 bits of the first, then
					// its low 2 bits with the second's top 4, then the second's low 4 with the
					// third's top 2, then the third's low 6. Value 31 returns to ASCII and drops
					// the rest of the current codewords. Values 32–63 are kept as they are and
					// 0–30 get 64 added, so 1 gives 'A'.
					int value = codeword >> 2;
					if (value == 31)
					{
						mode = MatrixSymbolDecoder.AsciiMode;
					}
					else
					{
						stringBuilder.Append((char)((value > 31) ? value : (value + 64)));
						int second = this.GetCodeword(++i, data);
						value = (codeword & 3) * 16 + (second >> 4);
						if (value == 31)
						{
							mode = MatrixSymbolDecoder.AsciiMode;
						}
						else
						{
							stringBuilder.Append((char)((value > 31) ? value : (value + 64)));
							int third = this.GetCodeword(++i, data);
							value = (second & 15) * 4 + (third >> 6);
							if (value == 31)
							{
								mode = MatrixSymbolDecoder.AsciiMode;
							}
							else
							{
								stringBuilder.Append((char)((value > 31) ? value : (value + 64)));
								value = (third & 63);
								if (value == 31)
								{
									mode = MatrixSymbolDecoder.AsciiMode;
								}
								else
								{
									stringBuilder.Append((char)((value > 31) ? value : (value + 64)));
								}
							}
						}
					}
				}
				else if (mode == MatrixSymbolDecoder.Base256Mode)
				{
					int length = codeword;
					// Each Base256 codeword is unrandomized by subtracting 149 × position mod 255
					// + 1, with 1-based positions and wrap-around below 0. At i = 4, for example,
					// 745 mod 255 = 235 gives 236, so codeword 240 yields a length of 4.
					int randomizer = 149 * (i + 1) % 255 + 1;
					length -= randomizer;
					if (length < 0)
					{
						length += 256;
					}
					// Length 0 means the field runs to the end of the data. A length of 250 or
					// more reads a second codeword, so 250 followed by 10 gives (250 − 249) × 250
					// + 10 = 260.
					if (length == 0)
					{
						length = dataLength - i - 1;
					}
					else if (length >= 250)
					{
						int secondLength = this.GetCodeword(++i, data);
						secondLength -= 149 * (i + 1) % 255 + 1;
						if (secondLength < 0)
						{
							secondLength += 256;
						}
						length = (length - 249) * 250 + secondLength;
					}
					for (int k = 0; k < length; k++)
					{
						int value = this.GetCodeword(++i, data);
						value -= 149 * (i + 1) % 255 + 1;
						if (value < 0)
						{
							value += 256;
						}
						stringBuilder.Append((char)value);
					}
					// After the field ends, decoding continues in ASCII without any latch
					// codeword.
					mode = MatrixSymbolDecoder.AsciiMode;
				}
			}
			// A fixed trailer closes the text whenever a macro header was appended at the start.
			if (macro != 0)
			{
				stringBuilder.Append(TextHelpers.DecodeBase64Text("HgAEAA=="));
			}
			this.DecodedText = stringBuilder.ToString();
		}

		/// <summary>
		/// Fills the map by a diagonal walk from row 4, column 0. It sweeps up-right and then
		/// down-left, placing an eight-module block for each unplaced position and numbering
		/// codewords from 1 in placement order, and it inserts corner shapes where the walk reaches
		/// them.
		/// </summary>
		private void BuildPlacementMap(int sizeIndex)
		{
			PlacementMaps[sizeIndex] = new short[mappingRows][];
			for (int i = 0; i < mappingRows; i++)
			{
				PlacementMaps[sizeIndex][i] = new short[mappingColumns];
			}
			short codeword = 1;
			int row = 4;
			int column = 0;
			do
			{
				// Which corner shape applies depends on the column count: 10 columns (10 % 4 = 2)
				// use shape 2, 12 columns (12 % 8 = 4) use shape 3, and 8 columns (8 % 8 = 0) can
				// use shape 4.
				if (row == mappingRows && column == 0)
				{
					PlaceCorner1(sizeIndex, codeword++);
				}
				if (row == mappingRows - 2 && column == 0 && mappingColumns % 4 != 0)
				{
					PlaceCorner2(sizeIndex, codeword++);
				}
				if (row == mappingRows - 2 && column == 0 && mappingColumns % 8 == 4)
				{
					PlaceCorner3(sizeIndex, codeword++);
				}
				if (row == mappingRows + 4 && column == 2 && mappingColumns % 8 == 0)
				{
					PlaceCorner4(sizeIndex, codeword++);
				}
				do
				{
					// Only cells that are still 0 start a block, so a position already covered by
					// a corner or a wrapped block takes no codeword number.
					if (row < mappingRows && column >= 0 && PlacementMaps[sizeIndex][row][column] == 0)
					{
						PlaceUtah(sizeIndex, row, column, codeword++);
					}
					row -= 2;
					column += 2;
				}
				while (row >= 0 && column < mappingColumns);
				row++;
				column += 3;
				do
				{
					if (row >= 0 && column < mappingColumns && PlacementMaps[sizeIndex][row][column] == 0)
					{
						PlaceUtah(sizeIndex, row, column, codeword++);
					}
					row += 2;
					column -= 2;
				}
				while (row < mappingRows && column >= 0);
				row += 3;
				column++;
			}
			while (row < mappingRows || column < mappingColumns);
			// If the bottom-right cell is still empty, it and the cell diagonally above-left are
			// set to 1, which ReadCodewords skips. PlaceModule values are at least 11, so they
			// never collide with 0 or 1.
			if (PlacementMaps[sizeIndex][mappingRows - 1][mappingColumns - 1] == 0)
			{
				PlacementMaps[sizeIndex][mappingRows - 1][mappingColumns - 1] = 1;
				PlacementMaps[sizeIndex][mappingRows - 2][mappingColumns - 2] = 1;
			}
		}

		/// <summary>
		/// Positions above or left of the map wrap to the opposite edge with a shift. Row −1 with
		/// 10 rows becomes row 9, and its column moves by 4 − (14 % 8) = −2. The stored value for
		/// codeword 15, bit 3 is 153.
		/// </summary>
		private void PlaceModule(int sizeIndex, int row, int column, int codeword, int bit)
		{
			if (row < 0)
			{
				row += mappingRows;
				column += 4 - (mappingRows + 4) % 8;
			}
			if (column < 0)
			{
				column += mappingColumns;
				row += 4 - (mappingColumns + 4) % 8;
			}
			PlacementMaps[sizeIndex][row][column] = (short)(10 * codeword + bit);
		}

		/// <summary>
		/// The block puts bit 1, the most significant, two rows up and two columns left, and puts
		/// bit 8 at (row, column); parts that fall outside the top or left edge wrap through
		/// PlaceModule.
		/// </summary>
		private void PlaceUtah(int sizeIndex, int row, int column, int codeword)
		{
			PlaceModule(sizeIndex, row - 2, column - 2, codeword, 1);
			PlaceModule(sizeIndex, row - 2, column - 1, codeword, 2);
			PlaceModule(sizeIndex, row - 1, column - 2, codeword, 3);
			PlaceModule(sizeIndex, row - 1, column - 1, codeword, 4);
			PlaceModule(sizeIndex, row - 1, column, codeword, 5);
			PlaceModule(sizeIndex, row, column - 2, codeword, 6);
			PlaceModule(sizeIndex, row, column - 1, codeword, 7);
			PlaceModule(sizeIndex, row, column, codeword, 8);
		}

		/// <summary>
		/// Each corner shape places eight fixed positions split between the bottom-left and
		/// top-right edges, so one codeword spans both corners.
		/// </summary>
		private void PlaceCorner1(int sizeIndex, int codeword)
		{
			PlaceModule(sizeIndex, mappingRows - 1, 0, codeword, 1);
			PlaceModule(sizeIndex, mappingRows - 1, 1, codeword, 2);
			PlaceModule(sizeIndex, mappingRows - 1, 2, codeword, 3);
			PlaceModule(sizeIndex, 0, mappingColumns - 2, codeword, 4);
			PlaceModule(sizeIndex, 0, mappingColumns - 1, codeword, 5);
			PlaceModule(sizeIndex, 1, mappingColumns - 1, codeword, 6);
			PlaceModule(sizeIndex, 2, mappingColumns - 1, codeword, 7);
			PlaceModule(sizeIndex, 3, mappingColumns - 1, codeword, 8);
		}

		private void PlaceCorner2(int sizeIndex, int codeword)
		{
			PlaceModule(sizeIndex, mappingRows - 3, 0, codeword, 1);
			PlaceModule(sizeIndex, mappingRows - 2, 0, codeword, 2);
			PlaceModule(sizeIndex, mappingRows - 1, 0, codeword, 3);
			PlaceModule(sizeIndex, 0, mappingColumns - 4, codeword, 4);
			PlaceModule(sizeIndex, 0, mappingColumns - 3, codeword, 5);
			PlaceModule(sizeIndex, 0, mappingColumns - 2, codeword, 6);
			PlaceModule(sizeIndex, 0, mappingColumns - 1, codeword, 7);
			PlaceModule(sizeIndex, 1, mappingColumns - 1, codeword, 8);
		}

		private void PlaceCorner3(int sizeIndex, int codeword)
		{
			PlaceModule(sizeIndex, mappingRows - 3, 0, codeword, 1);
			PlaceModule(sizeIndex, mappingRows - 2, 0, codeword, 2);
			PlaceModule(sizeIndex, mappingRows - 1, 0, codeword, 3);
			PlaceModule(sizeIndex, 0, mappingColumns - 2, codeword, 4);
			PlaceModule(sizeIndex, 0, mappingColumns - 1, codeword, 5);
			PlaceModule(sizeIndex, 1, mappingColumns - 1, codeword, 6);
			PlaceModule(sizeIndex, 2, mappingColumns - 1, codeword, 7);
			PlaceModule(sizeIndex, 3, mappingColumns - 1, codeword, 8);
		}

		private void PlaceCorner4(int sizeIndex, int codeword)
		{
			PlaceModule(sizeIndex, mappingRows - 1, 0, codeword, 1);
			PlaceModule(sizeIndex, mappingRows - 1, mappingColumns - 1, codeword, 2);
			PlaceModule(sizeIndex, 0, mappingColumns - 3, codeword, 3);
			PlaceModule(sizeIndex, 0, mappingColumns - 2, codeword, 4);
			PlaceModule(sizeIndex, 0, mappingColumns - 1, codeword, 5);
			PlaceModule(sizeIndex, 1, mappingColumns - 3, codeword, 6);
			PlaceModule(sizeIndex, 1, mappingColumns - 2, codeword, 7);
			PlaceModule(sizeIndex, 1, mappingColumns - 1, codeword, 8);
		}

		/// <summary>
		/// For each candidate count, samples that many evenly spaced points along the side, moved
		/// inward, and counts zero pixels at even and odd positions. Score = |even − odd| × 200 /
		/// count, so an edge with 5 of 10 even samples zero and no odd ones scores 100, while a
		/// uniform edge scores near 0. Once a count needs fewer than two pixels per module, the
		/// loop stops and the remaining scores stay 0.
		/// </summary>
		private int[] ScoreTimingPattern(int startCorner, int endCorner, int[] counts)
		{
			int[] scores = new int[counts.Length];
			int oppositeStart = startCorner + 2;
			if (oppositeStart > 3)
			{
				oppositeStart -= 4;
			}
			int oppositeEnd = endCorner + 2;
			if (oppositeEnd > 3)
			{
				oppositeEnd -= 4;
			}
			int sideLength = GetSideLength(startCorner, endCorner);
			int startOffsetX;
			int startOffsetY;
			int endOffsetX;
			int endOffsetY;
			if (!IsRectangular)
			{
				// The inset is half the vector to the opposite corner, divided later by count. On
				// a 100-pixel square with count 10, (50, 50) / 10 = 5 px per axis, which is half
				// of a 10-px module.
				startOffsetX = (polygon.XCoords[oppositeStart] - polygon.XCoords[startCorner]) / 2;
				startOffsetY = (polygon.YCoords[oppositeStart] - polygon.YCoords[startCorner]) / 2;
				endOffsetX = (polygon.XCoords[oppositeEnd] - polygon.XCoords[endCorner]) / 2;
				endOffsetY = (polygon.YCoords[oppositeEnd] - polygon.YCoords[endCorner]) / 2;
			}
			else
			{
				// The inset combines the side vector with that vector turned a quarter turn, each
				// half the side long. After division by count, the sample line moves half a module
				// along the side and half a module across it.
				int halfX = (polygon.XCoords[startCorner] - polygon.XCoords[endCorner]) / 2;
				int halfY = (polygon.YCoords[startCorner] - polygon.YCoords[endCorner]) / 2;
				startOffsetX = -halfX + halfY;
				startOffsetY = -halfX - halfY;
				endOffsetX = halfX + halfY;
				endOffsetY = -halfX + halfY;
			}
			for (int i = 0; i < counts.Length; i++)
			{
				int count = counts[i];
				if (sideLength < count * 2)
				{
					break;
				}
				int startX = polygon.XCoords[startCorner] + startOffsetX / count;
				int startY = polygon.YCoords[startCorner] + startOffsetY / count;
				int endX = polygon.XCoords[endCorner] + endOffsetX / count;
				int endY = polygon.YCoords[endCorner] + endOffsetY / count;
				int evenCount = 0;
				int oddCount = 0;
				for (int j = 0; j < counts[i]; j++)
				{
					// Points outside Bounds are skipped and count toward neither parity.
					int x = startX + j * (endX - startX) / (count - 1) - Bounds.X;
					if (x >= 0 && x < Bounds.Width)
					{
						int y = startY + j * (endY - startY) / (count - 1) - Bounds.Y;
						if (y >= 0 && y < Bounds.Height && Pixels[x][y] == 0)
						{
							if (j % 2 == 0)
							{
								evenCount++;
							}
							else
							{
								oddCount++;
							}
						}
					}
				}
				scores[i] = Math.Abs(evenCount - oddCount) * 200 / count;
				// Logging depends on the static TraceScores flag, and the trace is flushed once
				// after all counts.
				if (MatrixSymbolDecoder.TraceScores)
				{
					this.Trace.Log("" + count + TextHelpers.DecodeBase64Text("CQAgAGUAdgBlAG4AQwBvAHUAbgB0ACAAPQAgAA==") + evenCount +
					               TextHelpers.DecodeBase64Text("CQAgAG8AZABkAGQAQwBvAHUAbgB0ACAAPQAgAA==") + oddCount + TextHelpers.DecodeBase64Text("CQAgAHMAYwBvAHIAZQAgAD0AIAA=") + scores[i]);
				}
			}
			if (MatrixSymbolDecoder.TraceScores)
			{
				this.Trace.Flush();
			}
			return scores;
		}

		/// <summary>
		/// endCorner is wrapped into 0–3, then the Euclidean distance is truncated, so corners 3 px
		/// and 4 px apart give 5.
		/// </summary>
		private int GetSideLength(int startCorner, int endCorner)
		{
			if (endCorner < 0)
			{
				endCorner += 4;
			}
			else if (endCorner > 3)
			{
				endCorner -= 4;
			}
			int deltaX = polygon.XCoords[startCorner] - polygon.XCoords[endCorner];
			int deltaY = polygon.YCoords[startCorner] - polygon.YCoords[endCorner];
			return (int)Math.Sqrt((double)(deltaX * deltaX + deltaY * deltaY));
		}

		/// <summary>
		/// Chooses the size index and StartCorner, then builds the Regions grid by cutting the
		/// outline at the region boundaries.
		/// </summary>
		private int LocateGrid()
		{
			int[][] scores = new int[4][];
			int sizeIndex = -1;
			int regionsAcross = -1;
			int regionsDown = -1;
			if (!IsRectangular)
			{
				scores[0] = ScoreTimingPattern(0, 1, SquareTimingCounts);
				scores[1] = ScoreTimingPattern(1, 2, SquareTimingCounts);
				scores[2] = ScoreTimingPattern(2, 3, SquareTimingCounts);
				scores[3] = ScoreTimingPattern(3, 0, SquareTimingCounts);
				int bestScore = -1;
				int bestSide = -1;
				// The strict comparison keeps the first maximum on ties, scanning sides in order
				// and counts within each side.
				for (int i = 0; i < 4; i++)
				{
					for (int j = 0; j < scores[0].Length; j++)
					{
						if (scores[i][j] > bestScore)
						{
							bestScore = scores[i][j];
							bestSide = i;
							sizeIndex = j;
						}
					}
				}
				// The best side and whichever of its neighbours scores higher at that size fix a
				// corner index. StartCorner is two steps on from it.
				int previousSide = (bestSide == 0) ? 3 : (bestSide - 1);
				int nextSide = (bestSide == 3) ? 0 : (bestSide + 1);
				if (scores[nextSide][sizeIndex] > scores[previousSide][sizeIndex])
				{
					StartCorner = bestSide + 1;
				}
				else
				{
					StartCorner = bestSide;
				}
				StartCorner += 2;
				if (StartCorner > 3)
				{
					StartCorner -= 4;
				}
				// Region layout by square size: indices 0–8 have one region, 9–14 have 2×2, 15–20
				// have 4×4 and 21–23 have 6×6. For example, index 9 has 28 mapping rows split into
				// two 14-row regions.
				if (sizeIndex < 9)
				{
					regionsAcross = (regionsDown = 1);
				}
				else if (sizeIndex < 15)
				{
					regionsAcross = (regionsDown = 2);
				}
				else if (sizeIndex < 21)
				{
					regionsAcross = (regionsDown = 4);
				}
				else if (sizeIndex < 24)
				{
					regionsAcross = (regionsDown = 6);
				}
			}
			else
			{
				// Comparing the first two side lengths decides which sides are scored with the
				// short counts and which with the long counts.
				int firstSide = GetSideLength(0, 1);
				int secondSide = GetSideLength(1, 2);
				scores[0] = ScoreTimingPattern(0, 1, (firstSide < secondSide) ? MatrixSymbolDecoder.RectangularShortCounts : MatrixSymbolDecoder.RectangularLongCounts);
				scores[1] = ScoreTimingPattern(1, 2, (firstSide < secondSide) ? MatrixSymbolDecoder.RectangularLongCounts : MatrixSymbolDecoder.RectangularShortCounts);
				scores[2] = ScoreTimingPattern(2, 3, (firstSide < secondSide) ? MatrixSymbolDecoder.RectangularShortCounts : MatrixSymbolDecoder.RectangularLongCounts);
				scores[3] = ScoreTimingPattern(3, 0, (firstSide < secondSide) ? MatrixSymbolDecoder.RectangularLongCounts : MatrixSymbolDecoder.RectangularShortCounts);
				int bestScore = -1;
				int bestSide = -1;
				for (int i = 0; i < 4; i++)
				{
					for (int j = 0; j < scores[i].Length; j++)
					{
						if (scores[i][j] > bestScore)
						{
							bestScore = scores[i][j];
							bestSide = i;
							sizeIndex = j;
						}
					}
				}
				// An array length of 3 identifies the short count set.
				int[] counts = (scores[bestSide].Length == 3) ? MatrixSymbolDecoder.RectangularShortCounts : MatrixSymbolDecoder.RectangularLongCounts;
				// Short counts 8, 12 and 16 each fit two sizes, so the previous long side's scores
				// decide; for 8, count 18 at index 0 against 32 at index 1 gives size 24 or 25.
				// Long count 36 fits two sizes, so the next short side compares 12 against 16.
				// StartCorner is two steps on from a short best side and three from a long one.
				switch (counts[sizeIndex])
				{
				case 8:
					StartCorner = bestSide + 2;
					if (StartCorner > 3)
					{
						StartCorner -= 4;
					}
					if (--bestSide < 0)
					{
						bestSide += 4;
					}
					if (scores[bestSide][0] > scores[bestSide][1])
					{
						sizeIndex = 24;
					}
					else
					{
						sizeIndex = 25;
					}
					break;
				case 12:
					StartCorner = bestSide + 2;
					if (StartCorner > 3)
					{
						StartCorner -= 4;
					}
					if (--bestSide < 0)
					{
						bestSide += 4;
					}
					if (scores[bestSide][2] > scores[bestSide][3])
					{
						sizeIndex = 26;
					}
					else
					{
						sizeIndex = 27;
					}
					break;
				case 16:
					StartCorner = bestSide + 2;
					if (StartCorner > 3)
					{
						StartCorner -= 4;
					}
					if (--bestSide < 0)
					{
						bestSide += 4;
					}
					if (scores[bestSide][3] > scores[bestSide][4])
					{
						sizeIndex = 28;
					}
					else
					{
						sizeIndex = 29;
					}
					break;
				case 18:
					StartCorner = bestSide + 3;
					if (StartCorner > 3)
					{
						StartCorner -= 4;
					}
					sizeIndex = 24;
					break;
				case 26:
					StartCorner = bestSide + 3;
					if (StartCorner > 3)
					{
						StartCorner -= 4;
					}
					sizeIndex = 26;
					break;
				case 32:
					StartCorner = bestSide + 3;
					if (StartCorner > 3)
					{
						StartCorner -= 4;
					}
					sizeIndex = 25;
					break;
				case 36:
					{
						StartCorner = bestSide + 3;
						if (StartCorner > 3)
						{
							StartCorner -= 4;
						}
						bestSide++;
						if (bestSide > 3)
						{
							bestSide -= 4;
						}
						if (scores[bestSide][1] > scores[bestSide][2])
						{
							sizeIndex = 27;
						}
						else
						{
							sizeIndex = 28;
						}
						break;
					}
				case 48:
					StartCorner = bestSide + 3;
					if (StartCorner > 3)
					{
						StartCorner -= 4;
					}
					sizeIndex = 29;
					break;
				}
				// Rectangular sizes use two regions across and one down, except sizes 24 and 26.
				// Size 25, for example, maps 6×28 as two 6×14 regions.
				regionsAcross = 2;
				regionsDown = 1;
				if (sizeIndex == 24 || sizeIndex == 26)
				{
					regionsAcross = 1;
				}
			}
			// These are full symbol dimensions in modules. Square sizes reuse SquareTimingCounts,
			// so index 9 gives 32.
			int symbolRows;
			int symbolColumns;
			switch (sizeIndex)
			{
			case 24:
				symbolRows = 8;
				symbolColumns = 18;
				break;
			case 25:
				symbolRows = 8;
				symbolColumns = 32;
				break;
			case 26:
				symbolRows = 12;
				symbolColumns = 26;
				break;
			case 27:
				symbolRows = 12;
				symbolColumns = 36;
				break;
			case 28:
				symbolRows = 16;
				symbolColumns = 36;
				break;
			case 29:
				symbolRows = 16;
				symbolColumns = 48;
				break;
			default:
				symbolColumns = (symbolRows = SquareTimingCounts[sizeIndex]);
				break;
			}
			double[] cornerX = new double[4];
			double[] cornerY = new double[4];
			for (int i = 0; i < 4; i++)
			{
				// Corners are renumbered from StartCorner so that cornerX[0] is the start and the
				// rest follow in polygon order.
				int corner = StartCorner + i;
				if (corner > 3)
				{
					corner -= 4;
				}
				cornerX[i] = (double)polygon.XCoords[corner];
				cornerY[i] = (double)polygon.YCoords[corner];
			}
			// The offset combines half-module steps along two sides. For an axis-aligned 100-px
			// square of 10 modules with corners (0,0), (0,100), (100,100) and (100,0), both
			// offsets are 5, and every grid point moves by them.
			double offsetX = (cornerX[3] - cornerX[0]) / (double)(2 * symbolColumns) - (cornerX[3] - cornerX[2]) / (double)(2 * symbolRows);
			double offsetY = (cornerY[1] - cornerY[0]) / (double)(2 * symbolRows) - (cornerY[1] - cornerY[2]) / (double)(2 * symbolColumns);
			this.Regions = new GridGeometry.BoundaryRegion[regionsAcross][];
			for (int i = 0; i < Regions.Length; i++)
			{
				Regions[i] = new GridGeometry.BoundaryRegion[regionsDown];
			}
			Size gridSize = new Size(regionsAcross, regionsDown);
			Geometry.Point2[][] gridPoints = new Geometry.Point2[regionsAcross + 1][];
			for (int i = 0; i < regionsAcross + 1; i++)
			{
				gridPoints[i] = new Geometry.Point2[regionsDown + 1];
			}
			// Each grid point is where the line between the left side (corner 0 to 1) and right
			// side (corner 3 to 2) at k/regionsDown meets the line between the top (corner 0 to 3)
			// and bottom (corner 1 to 2) at l/regionsAcross. On a 100-px square with 2×2 regions,
			// k = l = 1 gives (50, 50).
			for (int k = 0; k <= regionsDown; k++)
			{
				double leftX = cornerX[0] + (cornerX[1] - cornerX[0]) * (double)k / (double)regionsDown;
				double leftY = cornerY[0] + (cornerY[1] - cornerY[0]) * (double)k / (double)regionsDown;
				double rightX = cornerX[3] + (cornerX[2] - cornerX[3]) * (double)k / (double)regionsDown;
				double rightY = cornerY[3] + (cornerY[2] - cornerY[3]) * (double)k / (double)regionsDown;
				for (int l = 0; l <= regionsAcross; l++)
				{
					double topX = cornerX[0] + (cornerX[3] - cornerX[0]) * (double)l / (double)regionsAcross;
					double topY = cornerY[0] + (cornerY[3] - cornerY[0]) * (double)l / (double)regionsAcross;
					double bottomX = cornerX[1] + (cornerX[2] - cornerX[1]) * (double)l / (double)regionsAcross;
					double bottomY = cornerY[1] + (cornerY[2] - cornerY[1]) * (double)l / (double)regionsAcross;
					gridPoints[l][k] = this.GetIntersection(leftX, leftY, rightX, rightY, topX, topY, bottomX, bottomY);
					Geometry.Point2 pointX = gridPoints[l][k];
					pointX.SetX(pointX.GetX() + offsetX);
					Geometry.Point2 pointY = gridPoints[l][k];
					pointY.SetY(pointY.GetY() + offsetY);
				}
			}
			for (int k = 0; k < regionsDown; k++)
			{
				for (int l = 0; l < regionsAcross; l++)
				{
					// This corner order is what the corner copying in TryDecode relies on: corner
					// 2 is the point diagonally opposite corner 0.
					Geometry.Point2[] regionCorners = new Geometry.Point2[]
					{
						gridPoints[l][k],
						gridPoints[l][k + 1],
						gridPoints[l + 1][k + 1],
						gridPoints[l + 1][k]
					};
					Regions[l][k] = new GridGeometry.BoundaryRegion(this, regionCorners, gridSize, l, k);
				}
			}
			return sizeIndex;
		}

		/// <summary>
		/// Returns the column as X and the row as Y of the first strictly largest value above 0, or
		/// (0, 0) when no value exceeds 0.
		/// </summary>
		private Point FindMaximum(int[,] values)
		{
			int columns = values.GetLength(1);
			int rows = values.GetLength(0);
			int maximum = 0;
			int maximumColumn = 0;
			int maximumRow = 0;
			int row = 0;
			while (row < rows)
			{
				for (int i = 0; i < columns; i++)
				{
					if (values[row, i] > maximum)
					{
						maximum = values[maximumRow = row, maximumColumn = i];
					}
				}
				row++;
			}
			return new Point(maximumColumn, maximumRow);
		}

		/// <summary>
		/// Uses the determinant form of the intersection of two lines. Parallel lines give a zero
		/// denominator, and the double division then yields infinity or NaN instead of throwing.
		/// </summary>
		private Geometry.Point2 GetIntersection(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
		{
			double x = (x2 - x1) * (x3 * y4 - x4 * y3) - (x4 - x3) * (x1 * y2 - x2 * y1);
			double y = (y3 - y4) * (x1 * y2 - x2 * y1) - (y1 - y2) * (x3 * y4 - x4 * y3);
			double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
			x /= denominator;
			y /= denominator;
			return new Geometry.Point2(x, y);
		}

		/// <summary>
		/// Static switch for the per-count score logging in ScoreTimingPattern.
		/// </summary>
		private static bool TraceScores = false;

		internal static int ScanMargin;

		internal static double[] ScaleFactors;

		internal static double[] ModuleWidths;

		internal static double[] ModuleHeights;

		/// <summary>
		/// The size index whose data length DecodeCodewords trims by two.
		/// </summary>
		private static int Size144Index = 23;

		/// <summary>
		/// Number of size indices, used to size PlacementMaps.
		/// </summary>
		private static int SymbolSizeCount = 30;

		/// <summary>
		/// Mapping matrix {rows, columns} for each size index. Each equals the region size times
		/// the region counts, for example 108 = 18 × 6 for index 21.
		/// </summary>
		private static int[][] SymbolSizes = new int[][]
		{
			new int[]
			{
				8,
				8
			},
			new int[]
			{
				10,
				10
			},
			new int[]
			{
				12,
				12
			},
			new int[]
			{
				14,
				14
			},
			new int[]
			{
				16,
				16
			},
			new int[]
			{
				18,
				18
			},
			new int[]
			{
				20,
				20
			},
			new int[]
			{
				22,
				22
			},
			new int[]
			{
				24,
				24
			},
			new int[]
			{
				28,
				28
			},
			new int[]
			{
				32,
				32
			},
			new int[]
			{
				36,
				36
			},
			new int[]
			{
				40,
				40
			},
			new int[]
			{
				44,
				44
			},
			new int[]
			{
				48,
				48
			},
			new int[]
			{
				56,
				56
			},
			new int[]
			{
				64,
				64
			},
			new int[]
			{
				72,
				72
			},
			new int[]
			{
				80,
				80
			},
			new int[]
			{
				88,
				88
			},
			new int[]
			{
				96,
				96
			},
			new int[]
			{
				108,
				108
			},
			new int[]
			{
				120,
				120
			},
			new int[]
			{
				132,
				132
			},
			new int[]
			{
				6,
				16
			},
			new int[]
			{
				6,
				28
			},
			new int[]
			{
				10,
				24
			},
			new int[]
			{
				10,
				32
			},
			new int[]
			{
				14,
				32
			},
			new int[]
			{
				14,
				44
			}
		};

		/// <summary>
		/// Data region {rows, columns} for each size index; TryDecode uses it to split mapping
		/// cells among regions.
		/// </summary>
		private static int[][] RegionSizes = new int[][]
		{
			new int[]
			{
				8,
				8
			},
			new int[]
			{
				10,
				10
			},
			new int[]
			{
				12,
				12
			},
			new int[]
			{
				14,
				14
			},
			new int[]
			{
				16,
				16
			},
			new int[]
			{
				18,
				18
			},
			new int[]
			{
				20,
				20
			},
			new int[]
			{
				22,
				22
			},
			new int[]
			{
				24,
				24
			},
			new int[]
			{
				14,
				14
			},
			new int[]
			{
				16,
				16
			},
			new int[]
			{
				18,
				18
			},
			new int[]
			{
				20,
				20
			},
			new int[]
			{
				22,
				22
			},
			new int[]
			{
				24,
				24
			},
			new int[]
			{
				14,
				14
			},
			new int[]
			{
				16,
				16
			},
			new int[]
			{
				18,
				18
			},
			new int[]
			{
				20,
				20
			},
			new int[]
			{
				22,
				22
			},
			new int[]
			{
				24,
				24
			},
			new int[]
			{
				18,
				18
			},
			new int[]
			{
				20,
				20
			},
			new int[]
			{
				22,
				22
			},
			new int[]
			{
				6,
				16
			},
			new int[]
			{
				6,
				14
			},
			new int[]
			{
				10,
				24
			},
			new int[]
			{
				10,
				16
			},
			new int[]
			{
				14,
				16
			},
			new int[]
			{
				14,
				22
			}
		};

		/// <summary>
		/// Full side length in modules for square indices 0–23. These values are both the candidate
		/// timing counts and the symbol dimensions.
		/// </summary>
		private static int[] SquareTimingCounts = new int[]
		{
			10,
			12,
			14,
			16,
			18,
			20,
			22,
			24,
			26,
			32,
			36,
			40,
			44,
			48,
			52,
			64,
			72,
			80,
			88,
			96,
			104,
			120,
			132,
			144
		};

		/// <summary>
		/// Candidate counts for a rectangle's short sides; their positions are the indices compared
		/// in LocateGrid.
		/// </summary>
		private static int[] RectangularShortCounts = new int[]
		{
			8,
			12,
			16
		};

		/// <summary>
		/// Candidate counts for long sides, in the order LocateGrid's index comparisons expect: 18,
		/// 32, 26, 36, 48.
		/// </summary>
		private static int[] RectangularLongCounts = new int[]
		{
			18,
			32,
			26,
			36,
			48
		};

		/// <summary>
		/// Total codewords = (data + error per block) × blocks, for example (102 + 42) × 2 = 288 at
		/// index 14. Index 23 is two fewer than that product.
		/// </summary>
		private static int[] CodewordCounts = new int[]
		{
			8,
			12,
			18,
			24,
			32,
			40,
			50,
			60,
			72,
			98,
			128,
			162,
			200,
			242,
			288,
			392,
			512,
			648,
			800,
			968,
			1152,
			1458,
			1800,
			2178,
			12,
			21,
			30,
			40,
			56,
			77
		};

		/// <summary>
		/// Data codewords per block; multiplied by BlockCounts, this bounds how many codewords
		/// DecodeCodewords interprets.
		/// </summary>
		private static int[] DataCodewordsPerBlock = new int[]
		{
			3,
			5,
			8,
			12,
			18,
			22,
			30,
			36,
			44,
			62,
			86,
			114,
			144,
			174,
			102,
			140,
			92,
			114,
			144,
			174,
			136,
			175,
			163,
			156,
			5,
			10,
			16,
			22,
			32,
			49
		};

		/// <summary>
		/// Error codewords per block for each size index, matching the totals in CodewordCounts.
		/// </summary>
		private static int[] ErrorCodewordsPerBlock = new int[]
		{
			5,
			7,
			10,
			12,
			14,
			18,
			20,
			24,
			28,
			36,
			42,
			48,
			56,
			68,
			42,
			56,
			36,
			48,
			56,
			68,
			56,
			68,
			62,
			62,
			7,
			11,
			14,
			18,
			24,
			28
		};

		/// <summary>
		/// Number of interleaved blocks for each size index.
		/// </summary>
		private static int[] BlockCounts = new int[]
		{
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			1,
			2,
			2,
			4,
			4,
			4,
			4,
			6,
			6,
			8,
			10,
			1,
			1,
			1,
			1,
			1,
			1
		};

		/// <summary>
		/// Static cache of placement maps shared by every instance, indexed by size and filled on
		/// first use.
		/// </summary>
		private static short[][][] PlacementMaps = new short[SymbolSizeCount][][];

		/// <summary>
		/// Pixel values indexed [x][y] relative to Bounds; ScoreTimingPattern counts the zero
		/// values.
		/// </summary>
		internal byte[][] Pixels;

		internal bool IsRectangular;

		/// <summary>
		/// Grid of data regions indexed [across][down], built by LocateGrid.
		/// </summary>
		internal GridGeometry.BoundaryRegion[][] Regions;

		/// <summary>
		/// The mapping dimensions are set in TryDecode before BuildPlacementMap and ReadCodewords
		/// read them.
		/// </summary>
		private int mappingColumns;

		private int mappingRows;

		private Geometry.Regions.PolygonRegion polygon;

		/// <summary>
		/// Index 0–3 of the polygon corner from which LocateGrid numbers the grid corners.
		/// </summary>
		internal int StartCorner;

		internal Rectangle Bounds;

		internal string DecodedText;

		/// <summary>
		/// Holds position, total and file identifier, filled only when codeword 233 is decoded.
		/// </summary>
		internal int[] StructuredAppend;

		private ErrorCorrection.GaloisField errorCorrector;

		internal Diagnostics.DecoderDebugger Trace;

		/// <summary>
		/// Mode identifiers compared in DecodeCodewords; only their distinct values matter.
		/// </summary>
		private static int AsciiMode = 0;

		private static int C40Mode = 1;

		private static int TextMode = 2;

		private static int X12Mode = 3;

		private static int EdifactMode = 4;

		private static int Base256Mode = 5;
	}
}
