using System;
using System.Drawing;
using System.Text;
using ErrorCorrection;
using GridInterpolation;
using Obralio.Bars;

namespace Barcodes.QrCode
{
	/// <summary>
	/// Decodes the QR Code whose finder patterns are A (top left), B (top right) and C (bottom left): samples its
	/// modules, reads the version and format information, unmasks, reads and corrects the codeword blocks and decodes
	/// the numeric, alphanumeric, byte and structured-append segments.
	/// </summary>
	internal class BarCodeBuilder
	{
		/// <summary>Error correction codewords per block, by level (L, M, Q, H) and version.</summary>
		private static readonly int[][] EccPerBlock =
		{
			new[] { 7, 10, 15, 20, 26, 18, 20, 24, 30, 18, 20, 24, 26, 30, 22, 24, 28, 30, 28, 28, 28, 28, 30, 30, 26, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
			new[] { 10, 16, 26, 18, 24, 16, 18, 22, 22, 26, 30, 22, 22, 24, 24, 28, 28, 26, 26, 26, 26, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28, 28 },
			new[] { 13, 22, 18, 26, 18, 24, 18, 22, 20, 24, 28, 26, 24, 20, 30, 24, 28, 28, 26, 30, 28, 30, 30, 30, 30, 28, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 },
			new[] { 17, 28, 22, 16, 22, 28, 26, 26, 24, 28, 24, 28, 22, 24, 24, 30, 28, 28, 26, 28, 30, 24, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30, 30 }
		};

		/// <summary>Reed-Solomon blocks, by level (L, M, Q, H) and version.</summary>
		private static readonly int[][] BlockCounts =
		{
			new[] { 1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25 },
			new[] { 1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16, 17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49 },
			new[] { 1, 1, 2, 2, 4, 4, 6, 6, 8, 8, 8, 10, 12, 16, 12, 17, 16, 18, 21, 20, 23, 23, 25, 27, 29, 34, 34, 35, 38, 40, 43, 45, 48, 51, 53, 56, 59, 62, 65, 68 },
			new[] { 1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18, 16, 19, 21, 25, 25, 25, 34, 30, 32, 35, 37, 40, 42, 45, 48, 51, 54, 57, 60, 63, 66, 70, 74, 77, 81 }
		};

		private const string AlphanumericSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";

		private BarCode barCode;
		private bool[,] dark;
		private int size;
		private int[] data;
		private int bitPosition;

		/// <summary>Decodes the symbol; throws DecodeException when the three candidates do not decode.</summary>
		internal BarCodeBuilder(BarReader reader, int threshold, CandidateGroup a, CandidateGroup b, CandidateGroup c, Diagnostics.DecoderDebugger debugger)
		{
			// The finder centres are 10 + 4 * version modules apart.
			double module = (a.GetModuleSize() + b.GetModuleSize() + c.GetModuleSize()) / 3;
			double distance = (a.GetCenter().DistanceTo(b.GetCenter()) + a.GetCenter().DistanceTo(c.GetCenter())) / 2;
			// For example, a module of 4 pixels and centres 120 pixels apart give 30 modules, so
			// the version is (30 - 10) / 4 = 5.
			int version = (int)Math.Round((distance / module - 10) / 4);
			Sample(reader, threshold, a, b, c, version, debugger);
			// From version 7 the symbol carries its own version. When that disagrees with the
			// estimate it wins, and the grid is sampled again because the size depends on the
			// version.
			if (version >= 7 && ReadVersion() != version)
			{
				version = ReadVersion();
				Sample(reader, threshold, a, b, c, version, debugger);
			}
			int format = ReadFormat();
			// Level bits M 0, L 1, H 2, Q 3 XOR 1 give L 0, M 1, Q 2, H 3, which is the row order
			// of the tables.
			ReadData(version, (format >> 3) ^ 1, format & 7);
			StructuredAppend append = null;
			string text = DecodeSegments(version, ref append);
			barCode = new BarCode(text, -1, -1, a.GetRowEdge(), null, Symbologies.Qr, debugger);
			barCode.BoundingRect = Rectangle.Union(a.GetBounds(), Rectangle.Union(b.GetBounds(), c.GetBounds()));
			barCode.StructuredAppend = append;
		}

		/// <summary>The decoded code.</summary>
		internal BarCode GetBarCode()
		{
			return barCode;
		}

		/// <summary>Reads every module's colour through the grid of the finder (and alignment) patterns.</summary>
		private void Sample(BarReader reader, int threshold, CandidateGroup a, CandidateGroup b, CandidateGroup c, int version, Diagnostics.DecoderDebugger debugger)
		{
			if (version < 1 || version > 40)
			{
				throw new DecodeException("No QR version " + version);
			}
			// This gives 21 modules for version 1 up to 177 for version 40.
			size = 17 + 4 * version;
			GridSolver solver = new GridSolver(version, reader, threshold, a, b, c, debugger);
			dark = new bool[size, size];
			for (int y = 0; y < size; ++y)
			{
				for (int x = 0; x < size; ++x)
				{
					Point p = solver.Locate(new Point(x, y), Point.Empty, Point.Empty);
					// dark is indexed [row, column], that is [y, x].
					dark[y, x] = reader.GetSafeIntensity(p.X, p.Y) < threshold;
				}
			}
		}

		private int Bit(int row, int column)
		{
			return dark[row, column] ? 1 : 0;
		}

		/// <summary>
		/// The data value of the BCH code nearest to either copy read, at most 3 bits away.
		/// </summary>
		/// <param name="generator">The code's generator polynomial, of degree shift</param>
		/// <param name="xor">The mask applied to the code</param>
		private static int NearestCode(int first, int second, int min, int max, int generator, int shift, int xor)
		{
			// A starting distance of 4 accepts only codes at most 3 bits from a copy. On a tie the
			// lower value stays, since only a strictly smaller distance replaces it.
			int best = -1, bestDistance = 4;
			for (int value = min; value <= max; ++value)
			{
				int code = value << shift;
				// Long division of value times x^shift by the generator leaves the check bits in
				// the low shift bits.
				for (int bit = 30; bit >= shift; --bit)
				{
					if ((code >> bit & 1) != 0)
					{
						code ^= generator << (bit - shift);
					}
				}
				code = (value << shift | code) ^ xor;
				int distance = Math.Min(BitCount(code ^ first), BitCount(code ^ second));
				if (distance < bestDistance)
				{
					best = value;
					bestDistance = distance;
				}
			}
			if (best < 0)
			{
				throw new DecodeException("Unreadable version or format information");
			}
			return best;
		}

		private static int BitCount(int value)
		{
			int count = 0;
			for (; value != 0; value &= value - 1)
			{
				++count;
			}
			return count;
		}

		/// <summary>The 18-bit version information: BCH(18,6), beside the top-right and the bottom-left finders.</summary>
		private int ReadVersion()
		{
			int upper = 0, lower = 0;
			// Bit 17 is read first and so ends up highest. The upper copy lies in rows 0 to 5,
			// columns size - 11 to size - 9; the lower copy is its transpose.
			for (int i = 17; i >= 0; --i)
			{
				upper = upper << 1 | Bit(i / 3, size - 11 + i % 3);
				lower = lower << 1 | Bit(size - 11 + i % 3, i / 3);
			}
			return NearestCode(upper, lower, 7, 40, 0x1F25, 12, 0);
		}

		/// <summary>
		/// The 15-bit format information around the top-left finder and split between the other two: BCH(15,5) masked
		/// with 0x5412, giving the level bits (M 0, L 1, H 2, Q 3) and the mask.
		/// </summary>
		/// <returns>The level bits times 8 plus the mask</returns>
		private int ReadFormat()
		{
			int first = 0, second = 0;
			for (int i = 0; i < 15; ++i)
			{
				// The first copy runs along row 8 and then up column 8, skipping the timing row
				// and column 6.
				first = first << 1 | Bit(i < 8 ? 8 : i == 8 ? 7 : 14 - i, i < 6 ? i : i == 6 ? 7 : 8);
				// The second copy runs up column 8 from the bottom for 7 bits, then along row 8
				// over the last 8 columns.
				second = second << 1 | (i < 7 ? Bit(size - 1 - i, 8) : Bit(8, size - 15 + i));
			}
			return NearestCode(first, second, 0, 31, 0x537, 10, 0x5412);
		}

		/// <summary>Whether the mask pattern inverts the module at row i, column j.</summary>
		private static bool Masked(int mask, int i, int j)
		{
			switch (mask)
			{
				case 0: return (i + j) % 2 == 0;
				case 1: return i % 2 == 0;
				case 2: return j % 3 == 0;
				case 3: return (i + j) % 3 == 0;
				case 4: return (i / 2 + j / 3) % 2 == 0;
				case 5: return i * j % 2 + i * j % 3 == 0;
				case 6: return (i * j % 2 + i * j % 3) % 2 == 0;
				// This is mask 7; the mask is always in 0..7 because it comes from format & 7.
				default: return ((i + j) % 2 + i * j % 3) % 2 == 0;
			}
		}

		/// <summary>
		/// Reads the codewords in placement order, unmasked, splits them into their interleaved blocks, corrects each
		/// block and keeps the data codewords in order.
		/// </summary>
		/// <param name="level">0 L, 1 M, 2 Q, 3 H</param>
		private void ReadData(int version, int level, int mask)
		{
			QrMatrixBuilder placement = new QrMatrixBuilder(version);
			// This is only an upper bound; count records the data modules actually placed.
			int[] codewords = new int[(size * size) / 8];
			int count = 0;
			for (Point p = placement.GetNextDataPosition(Point.Empty); p != Point.Empty; p = placement.GetNextDataPosition(p), ++count)
			{
				if (dark[p.Y, p.X] != Masked(mask, p.Y, p.X))
				{
					// Bits are packed first bit highest, 8 per codeword.
					codewords[count >> 3] |= 0x80 >> (count & 7);
				}
			}
			// Blocks: the short ones first, the last total % blocks ones one data codeword longer.
			int total = count / 8, ecc = EccPerBlock[level][version - 1], blocks = BlockCounts[level][version - 1];
			// total drops the remainder bits. For example, version 5 at level Q has 134 codewords
			// in 4 blocks with 18 check codewords each: shortData is 15 and firstLong is 2, so two
			// blocks carry 15 data codewords and two carry 16.
			int shortData = total / blocks - ecc, firstLong = blocks - total % blocks;
			int[][] block = new int[blocks][];
			for (int b = 0; b < blocks; ++b)
			{
				block[b] = new int[shortData + (b >= firstLong ? 1 : 0) + ecc];
			}
			int next = 0;
			// Data codewords are interleaved across blocks, and the extra row i == shortData
			// exists only in the long blocks. Check codewords follow, interleaved the same way.
			for (int i = 0; i <= shortData; ++i)
			{
				for (int b = 0; b < blocks; ++b)
				{
					if (i < shortData || b >= firstLong)
					{
						block[b][i] = codewords[next++];
					}
				}
			}
			for (int i = 0; i < ecc; ++i)
			{
				for (int b = 0; b < blocks; ++b)
				{
					block[b][block[b].Length - ecc + i] = codewords[next++];
				}
			}
			GaloisField field = new GaloisField(Symbologies.Qr);
			data = new int[total - ecc * blocks];
			next = 0;
			foreach (int[] words in block)
			{
				// A negative result is treated as an uncorrectable block.
				if (field.CorrectErrorsAt(words, words.Length - ecc, ecc) < 0)
				{
					throw new DecodeException("Too many errors in a block");
				}
				Array.Copy(words, 0, data, next, words.Length - ecc);
				next += words.Length - ecc;
			}
		}

		/// <summary>The next bits of the data codewords, first bit highest.</summary>
		private int Read(int bits)
		{
			// The check comes before reading, so a failed read leaves bitPosition unchanged.
			if (bitPosition + bits > data.Length * 8)
			{
				throw new DecodeException("Segment past the data");
			}
			int value = 0;
			for (int i = 0; i < bits; ++i, ++bitPosition)
			{
				value = value << 1 | data[bitPosition >> 3] >> (7 - (bitPosition & 7)) & 1;
			}
			return value;
		}

		private static char Alphanumeric(int value)
		{
			if (value >= AlphanumericSet.Length)
			{
				throw new DecodeException("Not an alphanumeric value: " + value);
			}
			return AlphanumericSet[value];
		}

		/// <summary>
		/// Decodes the segments up to the terminator: numeric (1), alphanumeric (2), byte (4, read as ISO 8859-1) and
		/// the structured-append header (3: position, count - 1, parity).
		/// </summary>
		private string DecodeSegments(int version, ref StructuredAppend append)
		{
			StringBuilder text = new StringBuilder();
			// Count fields widen for versions 10 to 26 and again for versions 27 to 40.
			int lengthClass = version < 10 ? 0 : version < 27 ? 1 : 2;
			// With fewer than 4 bits left, the text ends without a terminator.
			while (data.Length * 8 - bitPosition >= 4)
			{
				int mode = Read(4), count;
				switch (mode)
				{
					case 0:
						return text.ToString();
					case 1:
						// Three digits in 10 bits, the last two in 7 or one in 4.
						for (count = Read(10 + 2 * lengthClass); count > 0; count -= 3)
						{
							// Value widths are 10, 7 or 4 bits for 3, 2 or 1 digits.
							int digits = Math.Min(count, 3), value = Read(3 * digits + 1);
							if (value >= (digits == 3 ? 1000 : digits == 2 ? 100 : 10))
							{
								throw new DecodeException("Not a numeric value: " + value);
							}
							// Padding keeps leading zeros, so 7 in a three-digit group gives
							// "007".
							text.Append(value.ToString().PadLeft(digits, '0'));
						}
						break;
					case 2:
						// Two characters in 11 bits (45 * first + second), the last one in 6.
						for (count = Read(9 + 2 * lengthClass); count > 0; count -= 2)
						{
							if (count == 1)
							{
								text.Append(Alphanumeric(Read(6)));
							}
							else
							{
								int value = Read(11);
								// A value of 2025 or more gives a first index over 44, which
								// Alphanumeric rejects.
								text.Append(Alphanumeric(value / 45)).Append(Alphanumeric(value % 45));
							}
						}
						break;
					case 3:
						int position = Read(4), symbols = Read(4) + 1;
						// A later header replaces an earlier one.
						append = new StructuredAppend(position, symbols, Read(8));
						break;
					case 4:
						for (count = Read(lengthClass == 0 ? 8 : 16); count > 0; --count)
						{
							// Each byte becomes the character with the same code, 0 to 255.
							text.Append((char)Read(8));
						}
						break;
					default:
						throw new DecodeException("Unsupported QR mode " + mode);
				}
			}
			return text.ToString();
		}
	}
}
