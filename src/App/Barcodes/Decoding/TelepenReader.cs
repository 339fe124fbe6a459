/*
 * Recognises Telepen symbols in run-length rows. CalculateRun slides a window over a row's runs,
 * looks for the start and stop characters next to a quiet zone, and reports each one as an edge.
 * LinkEdges walks a candidate's runs from its start character through variable-length body
 * characters to a stop character that must end exactly at the row end. Both rely on
 * DecodeCharacter, which classes each run as narrow (1) or wide (3) against a unit width and looks
 * the resulting digit string up in the static patterns table. ConvertText then checks the
 * modulo-127 check character and strips the framing characters.
 */
using System;
using System.Collections;
using System.Text;
using Bars.Scanning;
using Diagnostics;
using Obralio.Bars;

namespace App.Barcodes.Decoding
{
	/// <summary>
	/// Decoder for Telepen symbols.
	/// </summary>
	internal class TelepenReader : SymbolDecoder
	{
	/// <summary>
	/// Both constants are indexes into patterns. The decoders compare them with DecodeCharacter's
	/// result taken modulo 256.
	/// </summary>
	private const int StartPattern = 95;
	private const int StopPattern = 128;
	private static long[] patterns;
	private static Hashtable patternLookup;

	/// <summary>
	/// Holds the decoded character values for the candidate being linked. It is an instance field,
	/// cleared only when LinkEdges finds a start character and handed to AddBarCode once the stop
	/// character is read.
	/// </summary>
	private ArrayList characters;
	/// <summary>
	/// Twice this value divides the window sum in CalculateRun's quiet-zone tests, so it must not
	/// be zero.
	/// </summary>
	private int quietZoneReducer;

        static TelepenReader()
		{
			// Each entry is a string of 1 and 3 digits written as a number, one digit per run. Its
			// position in the array is the character value that DecodeCharacter returns.
			patterns = new long[] {	31313131,
										1131313111,		33313111,		1111313131,
										3111313111,		11333131,		13133131,
										111111313111,	31333111,		1131113131,
										33113131,		1111333111,		3111113131,
										1113133111,		1311133111,		111111113131,
										3131113111,		11313331,		333331,
										111131113111,	31113331,		1133113111,
										1313113111,		1111113331,		31131331,
										113111113111,	3311113111,		1111131331,
										311111113111,	1113111331,		1311111331,
										11111111113111,	31313311,		1131311131,
										33311131,		1111313311,		3111311131,
										11333311,		13133311,		111111311131,
										31331131,		1131113311,		33113311,
										1111331131,		3111113311,		1113131131,
										1311131131,		111111113311,	3131111131,
										1131131311,		33131311,		111131111131,
										3111131311,		1133111131,		1313111131,
										111111131311,	3113111311,		113111111131,
										3311111131,		111113111311,	311111111131,
										111311111311,	131111111311,	11111111111131,
										3131311111,		11313133,		333133,
										111131311111,	31113133,		1133311111,
										1313311111,		1111113133,		313333,
										113111311111,	3311311111,		11113333,
										311111311111,	11131333,		13111333,
										11111111311111,	31311133,		1131331111,
										33331111,		1111311133,		3111331111,
										11331133,		13131133,		111111331111,
										3113131111,		1131111133,		33111133,
										111113131111,	3111111133,		111311131111,
										131111131111,	111111111133,	31311313,
										113131111111,	3331111111,		1111311313,
										311131111111,	11331313,		13131313,
										11111131111111,	3133111111,		1131111313,
										33111313,		111133111111,	3111111313,
										111313111111,	131113111111,	111111111313,
										313111111111,	1131131113,		33131113,
										11113111111111,	3111131113,		113311111111,
										131311111111,	111111131113,	3113111113,
										11311111111111,	331111111111,	111113111113,
										31111111111111, 111311111113,   131111111113,
										1111111111111111, 33111111111};

			patternLookup = new Hashtable();

			for (int i = 0; i < patterns.Length; i += 1)
			{
				// Maps each pattern back to its index. The keys are boxed longs, so lookups must
				// also use a long key, and a pattern listed twice would keep its later index.
				patternLookup[patterns[i]] = i;
			}
		}

        internal TelepenReader(DecoderDebugger debugger, int quietZoneReducer) : base(debugger)
		{
			characters = new ArrayList();
			this.quietZoneReducer = quietZoneReducer;
		}

        internal override Symbologies GetSymbology()
		{
            return Symbologies.Telepen;
		}

        internal override int GetModuleWidth(int runCount)
		{
			// Rows with fewer than 35 runs get -1; anything longer gets 0.
			if(runCount < 35)
			{
				return -1;
			}
			else
			{
				return 0;
			}
		}

        internal override bool HasQuietZone() { return true; }
        internal override double GetBarUnit() { return 0.0; }
        internal override double GetSpaceUnit() { return 0.0; }

        /// <summary>
		/// Searches the runs of a row for Telepen start and stop characters and 
		/// creates an edge for each one found. Returns the smallest sum of the 
		/// nine runs in front of a found character.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="runCount"></param>
		/// <param name="peaks"></param>
		/// <param name="direction"></param>
		/// <param name="threshold"></param>
		/// <returns></returns>
        internal override int CalculateRun(int x, int y, int runCount, int[] peaks, int direction, int threshold)
		{
			int start;
			// The window starts at run 1, or at run 3 when the first run is zero. It always moves
			// by two runs, so the parity of its first run index never changes.
			if(peaks[0] == 0)
				start = 3;
			else 
				start = 1;

			// windowSum is the total of the nine runs peaks[start..start+8] and is kept up to date
			// as the window slides.
			int windowSum = peaks[start];
			for (int i = 1; i < 9; i++)
			{
				windowSum += peaks[start + i];
			}

			// best so far row
			int smallestSum = int.MaxValue;

			// With quietZoneReducer 1 the divisor is 2, so the run before a start character must
			// exceed half the window sum; larger values accept narrower quiet zones.
			int quietZoneDivisor = 2 * quietZoneReducer;

            while (start + 9 <= runCount)
            {
                // this is CASE 1
                if ((start == 1 || peaks[start - 1] > windowSum / quietZoneDivisor) && peaks[start + 9] < windowSum / 2)
                {
                    // Case 1: a wide enough run before the window (or none, at start 1) and a
                    // short run right after the nine suggest a start character. So twelve runs are
                    // decoded with span 16, giving a unit of sum / 8.
                    int character = DecodeCharacter(peaks, start, 12, 16) % 256;
                    if (character == StartPattern)
                    {
                        CreateEdge(x, y, peaks, start, 12, direction, character, true, threshold);
                        // Only windows that actually decoded as the start or stop character affect
                        // the minimum.
                        if (windowSum < smallestSum)
                        {
                            smallestSum = windowSum;
                        }
                    }
                }
                else if (peaks[start - 1] < windowSum / 2 && (start + 11 == runCount - 1 || peaks[start + 11] > windowSum / quietZoneDivisor))
                { // this is CASE 2
                    // Case 2: a short run before the window, plus either a wide run two past the
                    // nine or the row ending there, suggest a stop character. It is decoded over
                    // eleven runs with span 15, a unit of sum / 7.
                    int character = DecodeCharacter(peaks, start, 11, 15) % 256;
                    if (character == StopPattern)
                    {
                        CreateEdge(x, y, peaks, start, 11, direction, character, false, threshold);
                        if (windowSum < smallestSum)
                        {
                            smallestSum = windowSum;
                        }
                    }				
                }

                // Slide by two runs: drop the first two and add the two that now end the window.
                windowSum -= (peaks[start] + peaks[start + 1]);
                start += 2;
                windowSum += (peaks[start + 7] + peaks[start + 8]);
            }

			// int.MaxValue means neither character was found in the row.
			return smallestSum;
		}

        internal override bool LinkEdges(int length,
										int[] row,
										BarEdge scanData,
										BarEdge results)
		{
			int index = 0;
			int decoded;
			int startWidth = scanData.Length();

			while(true)
			{
				if(index == 0) 
				{
					// The first character must be a twelve-run start character; anything else
					// rejects the row.
					decoded = DecodeCharacter(row, index, 12, 16);
					decoded %= 256;
					
					index += 12;

					if(decoded == StartPattern)
					{
						characters.Clear();
						characters.Add(decoded);

						// startWidth becomes the start character's total width. Body characters
						// are decoded against startWidth / 8, the same unit the start character
						// used; for example, start runs summing 160 give a unit of 20.
						startWidth = 0;
						
						for (int i = 0; i < 12; i += 1)
						{
							startWidth += row[i];
						}
					}
					else 
					{
						return false;
					}
				}
				else // not the first char
				{
					// Fewer than 17 runs remain, so only the eleven-run stop character may follow,
					// and it must end exactly at length.
					if(index > length - 17) // check for stop char
					{
						if(index != length - 11)
						{
							return false;
						}

						decoded = DecodeCharacter(row, index, 11, 15);
						decoded %= 256;
						
						if(decoded == StopPattern)
						{
							characters.Add(decoded);
							AddBarCode(characters, -1, -1, scanData, results);
							return true;
						}
						else
						{
							return false;
						}
					}
					else // in the normal body of a barcode
					{
						// A negative length tells DecodeCharacter to read runs until they add up
						// to 16 units. A body character therefore spans a varying number of runs,
						// and the high part of the result gives that count.
						decoded = DecodeCharacter(row, index, -startWidth, 16);
						
						if(decoded == -1)
						{
							return false;
						}
						else 
						{
							index += decoded/256;

							characters.Add(decoded % 256);
						}
					}
				}
			}
		}

		/// <summary>
		/// Helper method to check the check character of a BarCode string.  
		/// The check character completes the sum of the data characters to a multiple of 127.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private bool IsChecksumValid(string value)
		{
			int sum = 0; 
			
			// The sum skips the first character and the last two; the one at Length-2 is the check
			// character.
			for (int i = 1; i < value.Length-2; i++)
				sum += value[i];

			// Example: a sum of 200 leaves 73 modulo 127, so the check character must be 54; a sum
			// that is a multiple of 127 needs 0.
			return (127 - sum % 127) % 127 == value[value.Length -2];
        }

        private int DecodeCharacter(int[] data, int offset, int length, int span)
        {
            StringBuilder sbd = new StringBuilder();

            if (length > 0)
            {
                int sum = 0;

                for (int i = 0; i < length; i += 1)
                {
                    sum += data[offset + i];
                }

                // Example: twelve runs summing 160 with span 16 give avg 20. Runs below 5 or above
                // 80 fail, runs up to 20 become '1', and runs from 21 to 80 become '3'.
                int avg = sum / (span / 2);

                for (int i = 0; i < length; i += 1)
                {
                    if (data[offset+i] < avg / 4)
                    {
                        return -1;
                    }
                    else if (data[offset+i] <= avg)
                    {
                        sbd.Append('1');
                    }
                    else if (data[offset + i] <= avg * 4)
                    {
                        sbd.Append('3');
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            else
            {
                // Variable-length mode: -length is the reference width, divided by 8 to get the
                // unit. Each narrow run counts 1 unit and each wide run counts 3.
                int neavg = -length;
                neavg = neavg / 8;
                int scanLocation = 0;
                int ones = 0;
                while (ones < 16)
                {
                    if (data[offset + scanLocation] < neavg / 4)
                    {
                        return -1;
                    }
                    else if (data[offset + scanLocation] <= neavg)
                    {
                        sbd.Append('1');
                        ones += 1;
                    }
                    else if (data[offset + scanLocation] <= neavg * 4)
                    {
                        sbd.Append('3');
                        ones += 3;
                    }
                    else
                    {
                        return -1;
                    }

                    scanLocation += 1;
                }

                // A last wide run that takes the total from 15 to 18 overshoots the 16 units, so
                // the character is rejected.
                if (ones > 16)
                {
                    return -1;
                }
            }

            String pattern = sbd.ToString();

            // Callers produce at most 16 digits, which fit in a long. A string that is not in the
            // table yields null.
            Object val = patternLookup[System.Convert.ToInt64(pattern)];

            if (val == null)
            {
                return -1;
            }

            int resolvedVal = (int) val;

            // Packs the number of runs consumed above the character value: 12 runs and index 95
            // give 12*256+95. Callers use % 256 for the value and / 256 for the run count.
            return (pattern.Length*256) + resolvedVal;
        }

        internal override string ConvertText(string readable)
        {
            string s;
            if (!IsChecksumValid(readable))
                return null;
            else
            {
                StringBuilder str = new StringBuilder();

                // Keeps only the characters between the leading character and the trailing check
                // and final characters.
                for (int i = 1; i < readable.Length - 2; i++)
                {
                    int c = readable[i];
                    str.Append((char)c);
                }

                s = str.ToString();
            }
            return s;
        }
	}
}
