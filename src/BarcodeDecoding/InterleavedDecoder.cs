using System;
using System.Collections;
using Bars.Scanning;
using Obralio.Bars;

#pragma warning disable 1591

namespace BarcodeDecoding 
{
    /// <summary>This class extends the <see cref="SymbolDecoder"/> class to 
    /// implement interleaved 2 of 5 decoding. </summary>
    /// <remarks>
    /// <para>2 of 5 (or I2of5) is a bar code that encodes only digits, in pairs: the
    /// bars hold one digit and the interleaved spaces the next. ITF-14 is its 14 digit
    /// form.</para>
    /// </remarks>
    internal class InterleavedDecoder : SymbolDecoder 
    {
        private static string[] patterns = new string[] {
            TextHelpers.DecodeBase64Text("MAAwADEAMQAwAA=="),
            TextHelpers.DecodeBase64Text("MQAwADAAMAAxAA=="),
            TextHelpers.DecodeBase64Text("MAAxADAAMAAxAA=="),
            TextHelpers.DecodeBase64Text("MQAxADAAMAAwAA=="),
            TextHelpers.DecodeBase64Text("MAAwADEAMAAxAA=="),
            TextHelpers.DecodeBase64Text("MQAwADEAMAAwAA=="),
            TextHelpers.DecodeBase64Text("MAAxADEAMAAwAA=="),
            TextHelpers.DecodeBase64Text("MAAwADAAMQAxAA=="),
            TextHelpers.DecodeBase64Text("MQAwADAAMQAwAA=="),
            TextHelpers.DecodeBase64Text("MAAxADAAMQAwAA==") };
        private static System.Collections.Hashtable patternValues;

        private ArrayList digits; // The ArrayList holds all found digits
        private bool checksumRequired;  // Does the decoder enforce the checksum digit?
        private int quietZoneReduction; 
        private bool readsI2of5;
        private bool readsItf14;

        static InterleavedDecoder()
        {
            patternValues = new System.Collections.Hashtable();
            for (int i = 0; i < patterns.Length; ++i)
            {
                // Maps each 5-flag wide/narrow pattern to its index, so a lookup gives the digit
                // directly. A pattern not in the table looks up as null.
                patternValues[patterns[i]] = i;
            }
        }

        /// <summary>Bar code currently being decoded.</summary>
        private Symbologies symbology = Symbologies.I2of5;

        // Wide/narrow flags of the elements
        private char[] wideFlags = new char[14];
        private char[] barPattern = new char[5]; // the 5 bars to decode
        private char[] spacePattern = new char[5];	// the 5 spaces to decode

        private int[] widths = new int[14]; // the temporary widths of an entire digit

        /// <summary>Construct a 2 of 5 decoder.</summary>
        /// <param name="debugger">Display debugging information.</param>
        /// <param name="enforceChecksum">True if checksum is enforced.</param>
        /// <param name="bI2of5">Should 2 of 5 be read.</param>
        /// <param name="bITF14">Should ITF 14 be read.</param>
        /// <param name="quietZoneReducer">Quiet zone reducer to apply.</param>
        internal InterleavedDecoder(Diagnostics.DecoderDebugger debugger, bool enforceChecksum, bool bI2of5, bool bITF14, int quietZoneReducer)
            : base(debugger)
        {
            digits = new ArrayList();
            checksumRequired = enforceChecksum;
            readsI2of5 = bI2of5;
            readsItf14 = bITF14;
            quietZoneReduction = quietZoneReducer;
        }

        /// <summary>Get the symbology currently being read by this decoder.</summary>
        /// <returns>Symbology currently being decoded</returns>
        internal override Symbologies GetSymbology()
        {
            return symbology;
        }

        /// <summary>Get the number of digits a run of the given length is expected to represent.</summary>
        /// <param name="elementCount">Number of elements (bars and spaces) in the run</param>
        /// <returns>Number of digits the run represents</returns>
        internal override int GetModuleWidth(int elementCount)
        {
            // Valid runs are a 4-element start, 10 elements per digit pair and a 3-element stop.
            // For example, 27 elements gives (27 - 7) / 5 = 4 digits. Any other count returns -1.
            if (elementCount >= 17 && (elementCount % 10) == 7)
            {
                return (elementCount - 7) / 5;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>Get this algorithm's setting for checksum requirement.</summary>
        /// <returns>This decoder's checksum requirement</returns>
        internal override bool HasQuietZone()
        {
            // Returns the checksum requirement flag, as the summary states.
            return checksumRequired;
        }

        /// <summary>Get modifier to apply to dark bars used to estimate input threhold
        /// for this decoder (to compensate for tolerance in this decoder).</summary>
        /// <returns>Modifier to apply to dark bars</returns>
        internal override double GetBarUnit()
        {
            return 0.0;
        }

        /// <summary>Get modifier to apply to light bars used to estimate input threhold
        /// for this decoder (to compensate for tolerance in this decoder).</summary>
        /// <returns>Modifier to apply to light bars</returns>
        internal override double GetSpaceUnit()
        {
            return 0.0;
        }

        /// <summary>Determine minimum allowable energy between dark bar patterns.</summary>
        /// <returns>Minimum allowable energy between dark barss</returns>
        /// <param name="x">X coordinate of the scan line</param>
        /// <param name="y">Y coordinate of the scan line</param>
        /// <param name="runCount">Number of run widths in bars</param>
        /// <param name="bars">Bars to check</param>
        /// <param name="direction">Direction of the scan line in degrees</param>
        /// <param name="threshold">Threshold the runs were measured with</param>
        internal override int CalculateRun(int x, int y, int runCount, int[] bars, int direction, int threshold)
        {
            // Slides a 14-element window (start pattern plus the first pair) two elements at a
            // time, looking for start or stop candidates. A zero first width moves the start to
            // index 3 instead of 1, which keeps the same parity and so the same colour.
            int runningEnergy, pos;
            int bar;
            if ((bars[0] == 0))
            {
                bar = 3;
            } else
            {
                bar = 1;
            }
            runningEnergy = bars[bar];
            for (pos = 1; (pos < 14); pos++)
            {
                runningEnergy += bars[(bar + pos)];
            }
            int minEnergy = int.MaxValue;
            // quietZoneReduction must be nonzero, or the divisions below throw.
            int doubleQuietZone = 2 * quietZoneReduction;
            while ((bar + 13) < runCount)
            {
                int barDiff = (runningEnergy - bars[(bar + 13)]);
                // Start candidate: the element before the window is wider than energy / (2 *
                // quietZoneReduction), unless the window begins at index 1, and the element after
                // it is narrower than half the window energy.
                if ((((bar + 14) < runCount) && ((bar == 1) || (bars[(bar - 1)] > (runningEnergy / doubleQuietZone))) && (bars[(bar + 14)] < (runningEnergy / 2))))
                {
                    // A result in 256..511 marks start-plus-pair. The high nibble is the bar
                    // digit, and 10 (a tie) is rejected.
                    int digit = DecodeDigitPair(bars, bar, 14, 18, runningEnergy, 256, 511);
                    if ((digit != -1))
                    {
                        digit -= 256;
                        digit /= 16;
                        if ((digit < 10))
                        {
                            CreateEdge(x, y, bars, bar, 14, direction, digit, true, threshold);
                            if ((runningEnergy < minEnergy))
                            {
                                minEnergy = runningEnergy;
                            }
                        }
                    }
                }
                else if (((bars[(bar - 1)] < (barDiff / 2)) && (((bar + 13) == (runCount - 1)) || (bars[(bar + 13)] > (barDiff / doubleQuietZone)))))
                {
                    // Stop candidate: the last 13 elements of the window, with energy excluding
                    // bars[bar + 13]. The following element must be the last run or wide enough
                    // for a quiet zone. The low nibble is the space digit.
                    int digit = DecodeDigitPair(bars, bar, 13, 18, barDiff, 512, 767);
                    if ((digit != -1))
                    {
                        digit -= 512;
                        digit %= 16;
                        if ((digit < 10))
                        {
                            CreateEdge(x, y, bars, bar, 13, direction, digit, false, threshold);
                            if ((runningEnergy < minEnergy))
                            {
                                minEnergy = runningEnergy;
                            }
                        }
                    }
                }
                // Advances by two so the window always starts on the same colour, swapping the two
                // oldest widths for the next two.
                runningEnergy -= bars[bar] + bars[(bar + 1)];
                bar += 2;
                runningEnergy += bars[(bar + 12)] + bars[(bar + 13)];
            }
            
            // Stays int.MaxValue when no candidate decoded.
            return minEnergy;
        }

        /// <summary>Decode a run of bars as interleaved 2 of 5 digit pairs.</summary>
        /// <returns>True is decoding is successful</returns>
        /// <param name="runCount">Number of run widths in bars</param>
        /// <param name="bars">Bars to be decoded</param>
        /// <param name="strictStart">Edge at the start</param>
        /// <param name="strictEnd">Edge at the end</param>
        internal override bool LinkEdges(int runCount, int[] bars, BarEdge strictStart, BarEdge strictEnd)
        {
            int digit;
            int esdigit;
            int edigit;
            // Decode the start pattern with the first digit pair, then digit pairs up to the stop pattern
            for (int pos = 0; ; )
            {
                if ((pos == 0))
                {
                    // The first 14 elements must decode as start pattern plus the first pair,
                    // giving 256..511.
                    digit = DecodeDigitPair(bars, pos, 14, 18, -1, 256, 511);
                    pos += 14;
                    if ((((digit < 256) || (digit >= 512))))
                    {
                        break;
                    }
                    // The list is cleared only once a start decodes, so a failed run leaves the
                    // previous digits in place.
                    digits.Clear();
                    digit -= 256;
                    // High nibble is the bar digit, low nibble the space digit. A tie value of 10
                    // is stored as 65535 instead of a digit.
                    esdigit = digit / 16;
                    edigit = digit % 16;
                    if ((esdigit == 10))
                    {
                        esdigit = 65535;
                    }
                    if ((edigit == 10))
                    {
                        edigit = 65535;
                    }
                    digits.Add(esdigit);
                    digits.Add(edigit);
                } 
                else
                {
                    // Exactly 13 remaining elements are the last pair plus the stop pattern. For
                    // example, with runCount 27: start+pair takes 0..13, and 14 + 12 = 26 ends the
                    // run.
                    if ((((pos + 12) == (runCount - 1))))
                    {
                        // Last digit pair, followed by the stop pattern
                        digit = DecodeDigitPair(bars, pos, 13, 18, -1, 512, 767);
                        if ((((digit < 512) || (digit >= 768))))
                        {
                            break;
                        }
                        digit -= 512;
                        esdigit = digit / 16;
                        edigit = digit % 16;
                        if ((esdigit == 10))
                        {
                            esdigit = 65535;
                        }
                        if ((edigit == 10))
                        {
                            edigit = 65535;
                        }
                        digits.Add(esdigit);
                        digits.Add(edigit);
                        // When a checksum is required it is the last digit; -1 means none.
                        int expectChecksum = checksumRequired ? digits.Count - 1 : -1;
                        AddBarCode(digits, expectChecksum, -1, strictStart, strictEnd);
                        return true;
                    }
                    // The remaining elements cannot form a whole 10-element pair before the stop,
                    // so the run is rejected.
                    if ((((pos + 12) > (runCount - 1))))
                    {
                        break;
                    }
                    // A middle pair is 10 elements spanning 14 narrow units, giving 0..255.
                    digit = DecodeDigitPair(bars, pos, 10, 14, -1, 0, 255);
                    pos += 10;
                    if ((((digit < 0) || (digit >= 256))))
                    {
                        break;
                    }
                    esdigit = digit / 16;
                    edigit = digit % 16;
                    if ((esdigit == 10))
                    {
                        esdigit = 65535;
                    }
                    if ((edigit == 10))
                    {
                        edigit = 65535;
                    }
                    digits.Add(esdigit);
                    digits.Add(edigit);
                }
            }

            // Any rejected step returns false without calling AddBarCode.
            return false;
        }

        /// <summary>Verify the checksum digit of decoded data.</summary>
        private bool IsChecksumValid(string g)
        {
            // Check checksum
            int oddSum = 0;
            int evenSum = 0;
            // Characters hold digit values 0..9, not ASCII. Weights alternate 3, 1, 3 ... leftward
            // from the digit before the check digit. Example: 1,2,3 gives 3*(3+1) + 2 = 14, so a
            // check digit of 6 makes 20 and passes.
            int checkDigit = g[g.Length - 1];
            int j = (g.Length - 2);
            while ((j >= 0))
            {
                oddSum += g[j];
                j -= 2;
            }
            j = (g.Length - 3);
            while ((j >= 0))
            {
                evenSum += g[j];
                j -= 2;
            }
            return (((oddSum * 3 + evenSum + checkDigit) % 10) == 0);
        }

        /// <summary>Decode interleaved bars and spaces as a pair of decimal digits in 2 of 5 code.</summary>
        /// <returns>Digit pair, or -1</returns>
        /// <param name="bars">Bars to decode</param>
        /// <param name="offset">Offset of bar to decode</param>
        /// <param name="inLen">Length of bar to decode</param>
        /// <param name="inNbBars">NarrowBars bars in two of five bar group</param>
        /// <param name="narrowEnergy">Test narrow average energy</param>
        /// <param name="LOW">Reject energy below this level</param>
        /// <param name="HIGH">Reject energy above this level</param>
        private int DecodeDigitPair(int[] bars, int offset, int inLen, int inNbBars, int narrowEnergy, int LOW, int HIGH)
        {
            int i;
            int average;
            int max = 0;
            int which = -1;
            bool barsTied = false;
            bool spacesTied = false;

            // Compute narrow energy if not supplied
            if (narrowEnergy == -1)
            {
                // Sums the element widths when the caller passed no energy.
                narrowEnergy = 0;
                for (i = 0; (i < inLen); ++i)
                    narrowEnergy += bars[(offset + i)];
            }
            // inNbBars is the group length in narrow units, so this is 1.5 narrow widths. Example:
            // 10 elements with energy 56 and inNbBars 14 give 56*3/28 = 6. Widths must then lie in
            // 2..24.
            average = narrowEnergy * 3 / (inNbBars * 2);

            // Validate that min and max widths are correct
            for (i = 0; (i < inLen); ++i)
            {
                int width = bars[(offset + i)];
                if ((width < (average / 3)))
                    return -1;

                if ((width > (average * 4)))
                    return -1;
            }

            // Copy widths to array
            for (i = 0; (i < inLen); ++i)
            {
                widths[i] = bars[(offset + i)];
                wideFlags[i] = '0';
            }

            // Start by converting the digit into wide/narrow characters
            int nbBars = (inLen == 13) ? 3 : 2;
            for (int numBar = 0; (numBar < nbBars); ++numBar)
            {
                max = 0;
                which = 0;
                for (i = 0; (i < inLen); i += 2)
                {
                    if (widths[i] > max)
                    {
                        max = widths[i];
                        which = i;
                    }
                }
                // Marking the pick as -1 lets the next pass find the next-widest. Strict > gives
                // ties to the earliest index.
                widths[which] = -1;
                wideFlags[which] = '1'; // Wide
            }
            // If an unpicked bar equals the last wide width, the choice was ambiguous. The bar
            // digit then becomes 10 instead of a table value.
            for (i = 0; (i < inLen); i += 2)
            {
                if (widths[i] == max)
                    barsTied = true;
            }
            nbBars = 0;
            // A pair always has exactly two wide spaces. Start and stop spaces must stay narrow
            // for the checks below to pass.
            while ((nbBars < 2))
            {
                which = 0;
                max = 0;
                for (i = 1; (i < inLen); i += 2)
                {
                    if (widths[i] > max)
                    {
                        max = widths[i];
                        which = i;
                    }
                }
                widths[which] = -1;
                wideFlags[which] = '1'; // Wide
                ++nbBars;
            }
            for (i = 1; (i < inLen); i += 2)
            {
                if (widths[i] == max)
                    spacesTied = true;
            }

            // Make sure that with 14 elements the first 4 are all narrow
            if (inLen == 14)
            {
                // The start pattern must be all narrow. The flags then shift left by 4 so the pair
                // sits at 0..9.
                for (i = 0; (i < 4); ++i)
                {
                    if (wideFlags[i] != '0')
                        return -1;
                }
                for (i = 4; (i < 14); ++i)
                    wideFlags[(i - 4)] = wideFlags[i];
            }
            else if (inLen == 13)
            {
                // The stop pattern must read wide, narrow, narrow.
                if ((wideFlags[10] != '1') || (wideFlags[11] != '0') || (wideFlags[12] != '0'))
                {
                    return -1;
                }
            }
            // Even positions are bars (first digit) and odd positions are spaces (second digit).
            for (i = 0; (i < 10); i += 2)
            {
                barPattern[(i/2)] = wideFlags[i];
                spacePattern[(i/2)] = wideFlags[(i + 1)];
            }

            string odd = new String(barPattern);
            string even = new String(spacePattern);
            object objectOdd;
            object objectEven;
            int oddValue;
            int evenValue;
            if (barsTied)
            {
                oddValue = 10;
            }
            else
            {
                objectOdd = patternValues[odd];
                if (objectOdd == null) return -1;
                oddValue = (int) objectOdd;
            }
            if (spacesTied)
            {
                evenValue = 10;
            }
            else
            {
                objectEven = patternValues[even];
                if (objectEven == null) return -1;
                evenValue = (int)objectEven;
            }
            // Example: bar digit 3 and space digit 7 in a 14-element group give 3*16 + 7 + 256 =
            // 311. The 256 and 512 offsets let callers tell start and stop groups apart by range.
            int result = oddValue * 16 + evenValue;
            if (inLen == 14)
                result += 256;
            else if (inLen == 13)
                result += 512;
            
            return result;
        }

        /// <summary>This method prepares strings of ascii for use by the main parser.</summary>
        /// <returns>Readable ascii</returns>
        /// <param name="fData">String of 2 of 5 data</param>
        internal override string ConvertText(String fData)
        {
            // Validate checksum
            if ((readsItf14 || checksumRequired) && !(IsChecksumValid(fData)))
            {
                return null;
            }
            System.Text.StringBuilder strBld = new System.Text.StringBuilder();
            for (int pos = 0; (pos < fData.Length); ++pos)
            {
                int c = (int)fData[pos];
                // Adds 48 to turn digit values into ASCII '0'..'9'.
                strBld.Append((char)(48 + c));
            }
            // Sets the symbology that GetSymbology later reports, so the last conversion
            // determines it.
            if (readsI2of5 && readsItf14)
            {
                if (fData.Length == 14)
                {
                    symbology = Symbologies.Itf14;
                }
                else
                {
                    symbology = Symbologies.I2of5;
                }
            }
            else if (readsI2of5)
            {
                symbology = Symbologies.I2of5;
            }
            else if (readsItf14)
            {
                if ((fData.Length == 14))
                {
                    symbology = Symbologies.Itf14;
                }
                else
                    return (null);
            }
            return strBld.ToString();
        }
    }
}
