using System.Collections;
using Obralio.Bars;

namespace ChecksumDecoding
{
	/// <summary>
	/// Reads Code 128 (code sets A, B and C, shift); a symbol that starts with FNC1 is GS1-128, read by
	/// StrictEdgeDecoder.
	/// </summary>
	internal class ChecksumDecoderBase : BarcodeDecoding.BarcodeDecoder
	{
		/// <summary>Symbol values of the start patterns of code sets A, B and C.</summary>
		internal const int StartCodeA = 103, StartCodeB = 104, StartCodeC = 105;
		/// <summary>Symbol value of the stop pattern.</summary>
		internal const int StopCode = 106;
		/// <summary>Symbol value of function code 1.</summary>
		internal const int Fnc1 = 102;

		// Bar and space widths in modules of the symbol values 0 to 106 (stop has seven elements).
		private static int[] patterns = {
			212222, 222122, 222221, 121223, 121322, 131222, 122213, 122312, 132212, 221213, 221312, 231212,
			112232, 122132, 122231, 113222, 123122, 123221, 223211, 221132, 221231, 213212, 223112, 312131,
			311222, 321122, 321221, 312212, 322112, 322211, 212123, 212321, 232121, 111323, 131123, 131321,
			112313, 132113, 132311, 211313, 231113, 231311, 112133, 112331, 132131, 113123, 113321, 133121,
			313121, 211331, 231131, 213113, 213311, 213131, 311123, 311321, 331121, 312113, 312311, 332111,
			314111, 221411, 431111, 111224, 111422, 121124, 121421, 141122, 141221, 112214, 112412, 122114,
			122411, 142112, 142211, 241211, 221114, 413111, 241112, 134111, 111242, 121142, 121241, 114212,
			124112, 124211, 411212, 421112, 421211, 212141, 214121, 412121, 111143, 111341, 131141, 114113,
			114311, 411113, 411311, 113141, 114131, 311141, 411131, 211412, 211214, 211232, 2331112 };

		/// <summary>Divides the quiet zone required.</summary>
		internal int quietZoneReducer;
		/// <summary>Reads symbols whose check character is wrong.</summary>
		internal bool ignoreChecksum;
		private bool strictEdges;
		private ArrayList symbols = new ArrayList();

		/// <summary>Construct a Code 128 decoder.</summary>
		/// <param name="debugger">debugger flag</param>
		/// <param name="noChecksum">ignore the checksum flag</param>
		/// <param name="quietZoneReducer">reduce the size of the quiet zone required</param>
		/// <param name="strictEdges">must the four corners alignment marks exist</param>
		internal ChecksumDecoderBase(Diagnostics.DecoderDebugger debugger, bool noChecksum, int quietZoneReducer, bool strictEdges)
			: base(PatternTable(), debugger)
		{
			ignoreChecksum = noChecksum;
			this.quietZoneReducer = quietZoneReducer;
			this.strictEdges = strictEdges;
		}

		private static Hashtable PatternTable()
		{
			Hashtable table = new Hashtable();
			for (int i = 0; i < patterns.Length; ++i)
			{
				// Keys are the width digits, so a run of widths maps back to its symbol value.
				table[patterns[i]] = i;
			}
			return table;
		}

		internal override bool IsStrictEdges()
		{
			return strictEdges;
		}

		internal override Symbologies GetSymbology()
		{
			return Symbologies.Code128;
		}

		/// <summary>The number of symbols (start to stop) in the element count, or -1 if it does not fit Code 128.</summary>
		internal override int GetModuleWidth(int elementCount)
		{
			// Start and data symbols take six elements each and stop takes seven, so counts are 6n
			// + 1; 19 (start, check, stop) gives 3.
			return elementCount >= 19 && elementCount % 6 == 1 ? elementCount / 6 : -1;
		}

		internal override bool HasQuietZone()
		{
			// The quiet zone is required only while the check character is checked.
			return !ignoreChecksum;
		}

		internal override double GetBarUnit()
		{
			return 0.0;
		}

		internal override double GetSpaceUnit()
		{
			return 0.0;
		}

		/// <summary>The value of the symbol of the given elements and modules, or -1 if it is not within min and max.</summary>
		/// <param name="extra">Not used: the callers pass 0</param>
		internal int DecodeSymbol(int[] runs, int offset, int elements, int modules, int min, int max, int extra)
		{
			return DecodeBarSequence(runs, offset, elements, modules, min, max);
		}

		/// <summary>Whether the check character (before the stop) is the mod 103 weighted sum of start and data.</summary>
		internal bool IsChecksumValid(string text)
		{
			// Start weighs 1 and the i-th data symbol weighs i; text ends with check then stop.
			// Start 104 with data 33 and 34 gives 104 + 33 + 68 = 205, and 205 % 103 = 102.
			int sum = text[0];
			for (int i = 1; i < text.Length - 2; ++i)
			{
				sum += i * text[i];
			}
			return sum % 103 == text[text.Length - 2];
		}

		internal override int CalculateRun(int x, int y, int runCount, int[] runs, int orientation, int threshold)
		{
			return FindBestMatch(x, y, runCount, runs, orientation, threshold);
		}

		/// <summary>Creates start edges (with a quiet zone before) and stop edges (with one after) on one scan line.</summary>
		/// <returns>The smallest width of a matched pattern, or int.MaxValue</returns>
		internal virtual int FindBestMatch(int x, int y, int runCount, int[] runs, int orientation, int threshold)
		{
			int bar = runs[0] == 0 ? 3 : 1;
			// energy is the width of the six runs from bar, one 11-module symbol.
			int energy = runs[bar];
			for (int pos = 1; pos < 6; pos++)
			{
				energy += runs[bar + pos];
			}
			int bestEnergy = int.MaxValue;
			// A zero quietZoneReducer makes the divisions below throw.
			int doubleQuietZone = 2 * quietZoneReducer;
			while (bar + 6 <= runCount)
			{
				// A start needs a space before it wider than energy / (2 * quietZoneReducer),
				// unless it opens the line, and a following space under half a symbol; energy 110
				// with reducer 1 needs a space above 55.
				if ((bar == 1 || runs[bar - 1] > energy / doubleQuietZone) && runs[bar + 6] < energy / 2)
				{
					int digit = DecodeSymbol(runs, bar, 6, 11, StartCodeA, StartCodeC, 0);
					if (digit >= StartCodeA && digit <= StartCodeC)
					{
						CreateEdge(x, y, runs, bar, 6, orientation, digit, true, threshold);
						bestEnergy = energy < bestEnergy ? energy : bestEnergy;
					}
				}
				// A stop needs a space before it narrower than energy and, unless it ends the
				// line, a space after it wider than its seven-run width over 2 * quietZoneReducer.
				if (runs[bar - 1] < energy && (bar + 7 == runCount - 1 || runs[bar + 7] > (energy + runs[bar + 6]) / doubleQuietZone))
				{
					if (DecodeSymbol(runs, bar, 7, 13, StopCode, StopCode, 0) == StopCode)
					{
						CreateEdge(x, y, runs, bar, 7, orientation, StopCode, false, threshold);
						bestEnergy = energy < bestEnergy ? energy : bestEnergy;
					}
				}
				energy -= runs[bar] + runs[bar + 1];
				bar += 2;
				// Slides one bar-space pair so energy stays the sum of runs[bar] to runs[bar + 5].
				energy += runs[bar + 4] + runs[bar + 5];
			}
			return bestEnergy;
		}

		/// <summary>Reads the symbols from the first bar of the start pattern to the last bar of the stop pattern.</summary>
		internal override bool LinkEdges(int elementCount, int[] runs, BarEdge startEdge, BarEdge endEdge)
		{
			int digit = DecodeSymbol(runs, 0, 6, 11, StartCodeA, StartCodeC, 0);
			if (digit == -1)
			{
				return false;
			}
			symbols.Clear();
			symbols.Add(digit);
			int position = 6;
			// Everything before the last seven elements is read as data or check symbols of six
			// elements.
			for (; elementCount - position > 7; position += 6)
			{
				digit = DecodeSymbol(runs, position, 6, 11, 0, Fnc1, 0);
				// An unreadable symbol keeps its slot so later positions and check weights stay
				// aligned.
				symbols.Add(digit == -1 ? (int)BarCode.Unread : digit);
			}
			if (DecodeSymbol(runs, position, 7, 13, StopCode, StopCode, 0) != StopCode)
			{
				return false;
			}
			symbols.Add(StopCode);
			AddBarCode(symbols, -1, -1, startEdge, endEdge);
			return true;
		}

		internal override string ConvertText(string text)
		{
			return DecodeText(text);
		}

		/// <summary>The text of the symbol values (start, data, check, stop); null if the check fails or the first data
		/// symbol is FNC1.</summary>
		internal virtual string DecodeText(string fData)
		{
			if (!ignoreChecksum && !IsChecksumValid(fData))
			{
				return null;
			}
			System.Text.StringBuilder strBld = new System.Text.StringBuilder();
			int codeSet = fData[0];
			bool shifted = false;
			// Reads from after the start to before the check; values matched by no branch below
			// add no text.
			for (int pos = 1; pos < fData.Length - 2; ++pos)
			{
				int digit = fData[pos];
				// FNC1 first marks GS1-128, which is left to StrictEdgeDecoder.
				if (pos == 1 && digit == Fnc1)
				{
					return null;
				}
				// A shift makes the next symbol alone read in the other of code sets A and B.
				if ((!shifted && codeSet == StartCodeA) || (shifted && codeSet == StartCodeB))
				{
					shifted = false;
					if (digit < 64)
					{
						// Values 0..63 are ASCII 32..95 (33 gives 'A'); 64..95 are control codes
						// 0..31.
						strBld.Append((char)(digit + 32));
					}
					else if (digit < 96)
					{
						strBld.Append((char)(digit - 64));
					}
					else if (digit == 98)
					{
						shifted = true;
					}
					else if (digit == 99)
					{
						codeSet = StartCodeC;
					}
					else if (digit == 100)
					{
						codeSet = StartCodeB;
					}
				}
				else if ((!shifted && codeSet == StartCodeB) || (shifted && codeSet == StartCodeA))
				{
					shifted = false;
					if (digit < 96)
					{
						// Values 0..95 are ASCII 32..127; 65 gives 'a'.
						strBld.Append((char)(digit + 32));
					}
					else if (digit == 98)
					{
						shifted = true;
					}
					else if (digit == 99)
					{
						codeSet = StartCodeC;
					}
					else if (digit == 101)
					{
						codeSet = StartCodeA;
					}
				}
				else if (codeSet == StartCodeC)
				{
					if (digit < 100)
					{
						// Each value gives two digits: 7 gives "07".
						strBld.Append((char)(48 + digit / 10));
						strBld.Append((char)(48 + digit % 10));
					}
					else if (digit == 100)
					{
						codeSet = StartCodeB;
					}
					else if (digit == 101)
					{
						codeSet = StartCodeA;
					}
				}
			}
			return strBld.ToString();
		}
	}
}
