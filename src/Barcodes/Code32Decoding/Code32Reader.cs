/*
 * Recognises a barcode whose characters are nine bar and space widths, three of them wide, framed
 * by a start/stop character with code 32. CalculateRun slides a nine-run window along a scan line
 * to find that start/stop character forwards or upside down, and reports edges. LinkEdges checks a
 * 79-run span of eight characters for even character widths and narrow gaps, then decodes each
 * character and passes the code list to AddBarCode. ConvertText reads the inner codes as a base-32
 * number, pads it to nine decimal digits, verifies the last digit with CheckSum and prefixes "A".
 * DecodeCharacter reuses the instance arrays codingSet and minIndex on every call.
 */
using System;
using System.Collections;
using Bars.Scanning;

namespace Barcodes.Code32Decoding
{
	internal class Code32Reader : SymbolDecoder
	{
		/// <summary>
		/// Multiplies the 4 in CalculateRun's divisor, so a larger value accepts a smaller gap as a
		/// quiet zone.
		/// </summary>
		private int quietZoneReducer;
		/// <summary>
		/// Codes of the span being linked; cleared when a new start character is read, so it holds
		/// one span at a time.
		/// </summary>
		private ArrayList characters;

		/// <summary>
		/// Used both as the run stride per character (nine elements plus one gap) and as the
		/// decimal base in pattern encoding and CheckSum.
		/// </summary>
		const int IC_BARCODE_12_DIGITS = 10;
		/// <summary>
		/// Code of the start/stop pattern and also the base used by ConvertText.
		/// </summary>
		const int IC_BARCODE_WIDTH = 32;

		/// <summary>
		/// Each entry spells a character's nine widths as decimal digits, 1 narrow and 2 wide; its
		/// index is the character code returned by DecodeCharacter.
		/// </summary>
		static int [] patterns = {111221211, 211211112, 112211112, 212211111, 111221112, 211221111, 112221111,
			111211212, 211211211, 112211211, 112112112, 212112111, 111122112, 112122111, 111112212, 211112211, 111122211, 211111122, 112111122, 212111121, 111121122,
			112121121, 111111222, 211111221, 112111221, 111121221, 221111112, 122111112, 222111111, 121121112, 221121111, 122121111, 121121211};

		static Hashtable codingTable = null;

		int [] codingSet	= new int [IC_BARCODE_12_DIGITS-1];
		int [] minIndex		= new int [4];

		/// <summary>
		/// Builds the reverse map from pattern value to index; a repeated pattern would keep the
		/// later index.
		/// </summary>
		static Code32Reader()
		{

			codingTable = new Hashtable();

			for (int i = 0; i < patterns.Length; i++)
				codingTable[patterns[i]] = i;

		}


		// Constructor
		internal Code32Reader(Diagnostics.DecoderDebugger debugger, int quietZoneReducer) : base (debugger)
		{
			characters = new ArrayList();
			this.quietZoneReducer = quietZoneReducer;

		}


		internal override Obralio.Bars.Symbologies GetSymbology()
		{
			return Obralio.Bars.Symbologies.Code32;
		}


		internal override int GetModuleWidth(int runCount)
		{
			// Eight characters of ten runs each, minus the gap after the last one, make 79 runs;
			// any other count yields -1.
			return runCount == 79 ? 8 : -1;
		}


		internal override bool HasQuietZone()
		{
			return true;
		}

		internal override double GetBarUnit()
		{
			return 8;
		}

		internal override double GetSpaceUnit()
		{
			return 8;
		}


		internal override int CalculateRun(int x, int y, int length, int [] widths, int direction, int threshold)
		{
			int	start = 0;

			// A zero first width means the scan began on an empty run, so the window starts at
			// index 3 instead of 1.
			if (widths[0] == 0)
				start = 3;
			else
				start = 1;

			int workout_total = widths[start];
			for (int workout = 1; workout < 9; workout++)
				workout_total += widths[start + workout];
			int min = int.MaxValue;
			// Example: a window total of 160 with quietZoneReducer 1 gives 40, so a preceding gap
			// over 40 counts as a quiet zone.
			int divisions = 4 * quietZoneReducer;
			while (start + 9 <= length)
			{
				// A quiet zone before and a narrow gap after mark a start character read in normal
				// orientation.
				if ((start == 1 || widths[start-1] > workout_total / divisions) && (widths[start + 9] < (workout_total / 2)))
				{  // Normal start character
					int	startCode = DecodeCharacter(widths, start, 9, 12);
					if (startCode == IC_BARCODE_WIDTH)
					{
						CreateEdge(x, y, widths, start, 9, direction, startCode, true, threshold);
						if (workout_total < min)
							min = workout_total;
					}
				}
				else
				{
					// A narrow gap before and a quiet zone or line end after mark the mirrored
					// case, passed to CreateEdge as false.
					if ((widths[start-1] < workout_total / 2) && (start+9 == length-1 || widths[start+9] > workout_total / divisions))
					{  // Upside down start character
						int startCode = DecodeCharacter(widths, start, 9, 12);
						if (startCode == IC_BARCODE_WIDTH)
						{
							CreateEdge(x, y, widths, start, 9, direction, startCode, false, threshold);
							if (workout_total < min)
								min = workout_total;
						}
					}
				}
				// Advances by one bar and space pair, dropping the first two widths and adding the
				// next two so the total stays the sum of nine.
				workout_total -= widths[start] + widths[start + 1];
				start += 2;
				workout_total += widths[start + 7] + widths[start + 8];

			}

			// Returns the narrowest matching window total, or int.MaxValue when none matched.
			return min;
		}


		internal override bool LinkEdges(int runCount, int [] widths, Obralio.Bars.BarEdge startEdge, Obralio.Bars.BarEdge endEdge)
		{
			int	start = 0;
			int	stop;
			int	lengthCheck = 0;

			int length = GetModuleWidth(runCount);

			int sum = 0;
			for (int workout = 0; workout < runCount; workout++)
				sum += widths[workout];
			int avgCharWidth = sum / length;

			for (int workout = 0; workout < length; workout++)
			{
				int charWidth = 0;

				for (int workout_inner = 0; workout_inner < IC_BARCODE_12_DIGITS-1; workout_inner++)
					charWidth += widths[IC_BARCODE_12_DIGITS * workout + workout_inner];

				// Each character's nine widths must lie within 20% of the average, e.g. 160 allows
				// 128 to 192.
				if (Math.Abs(charWidth - avgCharWidth) > (avgCharWidth / 5))
					return false;

				// Gaps between characters must stay under a quarter of the average; the last
				// character has no trailing gap.
				if ((workout < length-1) && (widths[IC_BARCODE_12_DIGITS * workout + 9] > avgCharWidth / 4))
					return false;
			}

			bool carryOn = true;
			while (carryOn)
			{
				if (lengthCheck == 0)
				{  // Get the start character
					stop = DecodeCharacter(widths, start, 9, 12);
					start += IC_BARCODE_12_DIGITS;

					lengthCheck = 1;
					if (stop == IC_BARCODE_WIDTH)
					{
						characters.Clear();
						characters.Add(stop);
					}
					else
						return false;
				}
				else
				{
					if (runCount - start > 9)
					{  // Not yet finished
						stop = DecodeCharacter(widths, start, 9, 12);
						if (stop == IC_BARCODE_WIDTH)
							return false;
						// Code 65535 marks an unrecognised pattern and is kept rather than
						// rejected.
						if ((stop >= 0 && stop <= 43) || (stop == 65535))
						{
							start += IC_BARCODE_12_DIGITS;
							lengthCheck++;
							characters.Add(stop);
						}
						else
							return false;
					}
					else
					{  // End character
						stop = DecodeCharacter(widths, start, 9, 12);
						if (stop == IC_BARCODE_WIDTH)
						{
							characters.Add(stop);
							// For 79 runs the end character must begin at run 70.
							if (start != runCount - 9)
								return false;
							AddBarCode(characters, -1, -1, startEdge, endEdge);
							return true;
						}
						else
							return false;
					}
				}
			}

			return false;
		}

		private bool CheckSum(string decoded)
		{

			// Digits at odd positions are doubled and their tens and units added, e.g. 7 gives 14,
			// counted as 1 + 4 = 5; even positions are added plainly.
			int doubledFirst = 2 * (decoded[1] - '0');

			int doubledSum = doubledFirst / IC_BARCODE_12_DIGITS + 2 * (decoded[3] - '0') / IC_BARCODE_12_DIGITS + 2 * (decoded[5] - '0') / IC_BARCODE_12_DIGITS + 2 * (decoded[7] - '0') / IC_BARCODE_12_DIGITS +
				2 * (decoded[1] - '0') % IC_BARCODE_12_DIGITS + 2 * (decoded[3] - '0') % IC_BARCODE_12_DIGITS + 2 * (decoded[5] - '0') % IC_BARCODE_12_DIGITS + 2 * (decoded[7] - '0') % IC_BARCODE_12_DIGITS;

			int plainSum = decoded[0]	- '0'	+ decoded[2]	- '0'	+ decoded[4]	- '0'	+ decoded[6]	- '0';

			int check = (doubledSum		+ plainSum) % IC_BARCODE_12_DIGITS;

			// Example: "000000036" sums to 6 from the doubled 3, matching the last digit 6.
			return check == decoded[8]	- '0';
		}


		private int DecodeCharacter(int [] widths, int start, int length, int accuracy)
		{
			int workout;
			int total = 0;
			for (workout = 0; workout < IC_BARCODE_12_DIGITS - 1; workout++)
			{
				codingSet[workout] = widths[start + workout];
				total += widths[start + workout];
			}

			int encoded = 0;
			int invalid = -1;

			// Picks the four widest elements, widest first; ties keep the earlier index because
			// only a strictly larger width replaces it.
			for (int workout_outer = 0; workout_outer < 4; workout_outer++)
			{
				int i = 0;
				for (workout = 1; workout < 9; workout++)
				{
					if (codingSet[workout] > codingSet[i])
						i = workout;
				}
				minIndex[workout_outer] = i;
				codingSet[i] = invalid;
			}
			for (workout = 0; workout < 4; workout++)
				codingSet[minIndex[workout]] = widths[start + minIndex[workout]];

			// Rejects with -1 when the widest element exceeds twice the third widest.
			if (codingSet[minIndex[0]] > 2 * codingSet[minIndex[2]])
				return -1;

			// When the third and fourth are equal, parity of the top two decides which one becomes
			// the third wide element; other combinations give 65535.
			if (codingSet[minIndex[3]] == codingSet[minIndex[2]])
			{
				bool firstPairAlternates = ((minIndex[0]%2 == 1) && (minIndex[1]%2 == 0)) || ((minIndex[0]%2 == 0) && (minIndex[1]%2 == 1));
				bool firstPairSame = ((minIndex[0]%2 == 1) && (minIndex[1]%2 == 1)) || ((minIndex[0]%2 == 0) && (minIndex[1]%2 == 0));
				bool oddThenEven = (minIndex[2]%2 == 1) && (minIndex[3]%2 == 0);
				bool evenThenOdd = (minIndex[2]%2 == 0) && (minIndex[3]%2 == 1);

				if (firstPairAlternates)
				{
					if (oddThenEven)
						minIndex[2] = minIndex[3];
					else if (!evenThenOdd)
						return 65535;
				}
				else if (firstPairSame)
				{
					if (evenThenOdd)
						minIndex[2] = minIndex[3];
					else if (!oddThenEven)
						return 65535;
				}
				else
					return 65535;
			}

			codingSet = new int[IC_BARCODE_12_DIGITS-1];
			for (workout = 0; workout < IC_BARCODE_12_DIGITS - 1; workout++)
				codingSet[workout] = 1;

			for (workout = 0; workout < 3; workout++)
				codingSet[minIndex[workout]] = 2;

			// Example: wide elements at 3, 4 and 7 produce 111221211, found at index 0.
			for (workout = 0; workout < 9; workout++)
				encoded = IC_BARCODE_12_DIGITS * encoded + codingSet[workout];

			object charCode = codingTable[encoded];

			if (charCode == null)
				encoded = 65535;
			else
				encoded = Convert.ToInt32(charCode);

			return encoded;

		}



		internal override string ConvertText(string decoded)
		{
			int value = decoded[decoded.Length-2];
			int count = IC_BARCODE_WIDTH;

			// Codes from index 1 up to the one before the last form the number, most significant
			// first; e.g. inner codes 0,0,0,0,1,5 give 5 + 1×32 = 37, padded to "000000037".
			for (int workout = decoded.Length-3; workout >= 1; workout--)
			{
				int digit = decoded[workout];
				value += digit * count;
				count = count * IC_BARCODE_WIDTH;
			}

			string full = "" + value;

			while (full.Length < 9)
				full = "0" + full;


			if (!CheckSum(full))
				return null;

			return "A" + full;

		}
	}
}
