/*
 * Finds and decodes UPC-E symbols from run-length scans of bar and space widths. MatchDigitPattern
 * turns each candidate group of runs into whole module counts and looks them up in a static
 * pattern table that the static constructor builds once. CalculateRun slides a window along a scan
 * line and marks edges wherever a leading or trailing group matches. LinkEdges then walks a 33-run
 * sequence: a 7-run start group, four 4-run digits and a 10-run end group, and it hands the six
 * collected values to AddBarCode. ConvertText turns those values into an E/O letter order, looks
 * up the leading and trailing digits in the parity table, expands the digits into a longer number
 * and keeps it only if its check digit verifies.
 */
using System;
using System.Text;

namespace Barcodes.Upce
{

    /// <summary>
    /// Decodes UPC-E symbols.
    /// </summary>
    internal class UpceReader : Bars.Scanning.SymbolDecoder
    {
        private static long[] _rgLAllLeft;
        private static long[] _rgLAllLeftFlagOn;
        private static long[] _rgLAllLeftFlagOff;
        private static long[] _rgLAllRight;
        private static long[] _rgLEvenLeft;
        private static long[] _rgLEvenRight;
        private static string[] _rgS_ParitySymbology;
        private static string[] _rgS_ParitySymbology1;
        /// <summary>
        /// Maps a pattern key (run widths in modules written as decimal digits, first run most
        /// significant) to a code. Codes 0–9 and 10–19 come from the two 4-run sets, 20–29 and
        /// 30–39 from the 7-run sets, and 40–49 and 50–59 from the 10-run sets; within each range
        /// the units digit is the decoded digit.
        /// </summary>
        private static System.Collections.Hashtable _htblPatterns;
        /// <summary>
        /// Looked up with the letter order built by ConvertText; the code found (0–19) supplies the
        /// leading digit as its tens place and the trailing check digit as its units place.
        /// </summary>
        private static System.Collections.Hashtable _htblParity;

        /// <summary>
        /// Holds the values LinkEdges gathers for the symbol being linked; it is cleared when a new
        /// start group matches, so the same list is reused from call to call on this instance.
        /// </summary>
        private System.Collections.ArrayList _intTempList = new System.Collections.ArrayList();

        /// <summary>
        /// Divisor for the limit that the run just outside a candidate group must exceed in
        /// CalculateRun; a larger value lowers that limit, and zero would make the division throw.
        /// </summary>
        private int QUIET_ZONE_REDUCED;

        /// <summary>
        /// Builds both lookup tables once for the type; each loop writes through the indexer, so a
        /// key present in two sets would keep the value from the later loop.
        /// </summary>
        static UpceReader()
        {
            // Each digit of an entry is one run's width in modules; the 4-digit sets sum to 7
            // modules, the 7-digit sets to 10 and the 10-digit sets to 13, which is why
            // MatchDigitPattern is called with scale 7, 10 and 13 for those lengths.
            _rgLAllLeft = new long[] { 3211, 2221, 2122, 1411, 1132, 1231, 1114, 1312, 1213, 3112 };
            _rgLAllLeftFlagOn = new long[] { 1113211L, 1112221L, 1112122L, 1111411L, 1111132L, 1111231L, 1111114L, 1111312L, 1111213L, 1113112L };
            _rgLAllLeftFlagOff = new long[] { 3211111111L, 2221111111L, 2122111111L, 1411111111L, 1132111111L, 1231111111L, 1114111111L, 1312111111L, 1213111111L, 3112111111L };
            _rgLAllRight = new long[] { 1123, 1222, 2212, 1141, 2311, 1321, 4111, 2131, 3121, 2113 };
            _rgLEvenLeft = new long[] { 1111123, 1111222, 1112212, 1111141, 1112311, 1111321, 1114111, 1112131, 1113121, 1112113 };
            _rgLEvenRight = new long[] { 1123111111L, 1222111111L, 2212111111L, 1141111111L, 2311111111L, 1321111111L, 4111111111L, 2131111111L, 3121111111L, 2113111111L };

            // These keys receive parity codes 0–9 and the next array's keys receive 10–19; two
            // entries of the next array are plain letters, the rest pass through
            // TextHelpers.DecodeBase64Text.
            _rgS_ParitySymbology = new string[]
            {
                TextHelpers.DecodeBase64Text("RQBFAEUATwBPAE8A"),
                TextHelpers.DecodeBase64Text("RQBFAE8ARQBPAE8A"),
                TextHelpers.DecodeBase64Text("RQBFAE8ATwBFAE8A"),
                TextHelpers.DecodeBase64Text("RQBFAE8ATwBPAEUA"),
                TextHelpers.DecodeBase64Text("RQBPAEUARQBPAE8A"),
                TextHelpers.DecodeBase64Text("RQBPAE8ARQBFAE8A"),
                TextHelpers.DecodeBase64Text("RQBPAE8ATwBFAEUA"),
                TextHelpers.DecodeBase64Text("RQBPAEUATwBFAE8A"),
                TextHelpers.DecodeBase64Text("RQBPAEUATwBPAEUA"),
                TextHelpers.DecodeBase64Text("RQBPAE8ARQBPAEUA")
            };
            _rgS_ParitySymbology1 = new string[]
            {
                TextHelpers.DecodeBase64Text("TwBPAE8ARQBFAEUA"),
                TextHelpers.DecodeBase64Text("TwBPAEUATwBFAEUA"),
                TextHelpers.DecodeBase64Text("TwBPAEUARQBPAEUA"),
                TextHelpers.DecodeBase64Text("TwBPAEUARQBFAE8A"),
                "OEOOEE",
                TextHelpers.DecodeBase64Text("TwBFAEUATwBPAEUA"),
                TextHelpers.DecodeBase64Text("TwBFAEUARQBPAE8A"),
                TextHelpers.DecodeBase64Text("TwBFAE8ARQBPAEUA"),
                TextHelpers.DecodeBase64Text("TwBFAE8ARQBFAE8A"),
                "OEEOEO"
            };
            _htblPatterns = null;
            _htblParity = null;

            _htblPatterns = new System.Collections.Hashtable();
            _htblParity = new System.Collections.Hashtable();

            int intTemp;
            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblPatterns[_rgLAllLeft[intTemp]] = intTemp;
            }
            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblPatterns[_rgLAllRight[intTemp]] = intTemp + 10;
            }
            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblPatterns[_rgLAllLeftFlagOn[intTemp]] = intTemp + 20;
            }

            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblPatterns[_rgLEvenLeft[intTemp]] = intTemp + 30;
            }
            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblPatterns[_rgLAllLeftFlagOff[intTemp]] = intTemp + 40;
            }
            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblPatterns[_rgLEvenRight[intTemp]] = intTemp + 50;
            }

            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblParity[_rgS_ParitySymbology[intTemp]] = intTemp;
            }
            for (intTemp = 0; intTemp < 10; intTemp++)
            {
                _htblParity[_rgS_ParitySymbology1[intTemp]] = intTemp + 10;
            }
        }

        internal UpceReader(Diagnostics.DecoderDebugger debugger, int quietZoneReducer)
            : base(debugger)
        {
            QUIET_ZONE_REDUCED = quietZoneReducer;
        }

        internal override Obralio.Bars.Symbologies GetSymbology()
        {
            return Obralio.Bars.Symbologies.Upce;
        }

        /// <summary>
        /// Returns 33 only for a scan of exactly 33 runs, the 7 + 4×4 + 10 runs LinkEdges consumes;
        /// any other count gives -1.
        /// </summary>
        internal override int GetModuleWidth(int runCount)
        {
            if (runCount == 33)
                return 33;
            else
                return -1;
        }

        internal override bool HasQuietZone()
        {
            return true;
        }

        internal override double GetBarUnit()
        {
            return 5.1;
        }

        internal override double GetSpaceUnit()
        {
            return 3.923076923076923;
        }

        /// <summary>
        /// Slides a 7-run window two runs at a time (one bar plus one space) and, where the window
        /// looks like a leading or trailing group, matches it and records an edge through
        /// CreateEdge. Returns the smallest window width among matched groups, or int.MaxValue when
        /// nothing matched.
        /// </summary>
        internal override int CalculateRun(int x, int y, int runCount, int[] runs, int direction, int threshold)
        {
            int sum = 0;  //sum
            int guardSum = 0; //new sum
            int position;
            // A zero-width first run moves the start to run 3, otherwise it is run 1.
            if (runs[0] == 0)
                position = 3;
            else
                position = 1;
            sum = runs[position];
            for (int i = 1; i < 7; i++)
                sum += runs[position + i];

            //find min value
            int zMinValue = int.MaxValue;

            int leftLimit, rightLimit, leftValue, rightValue;
            // For Upce:
            //    0-6 are on the left
            //    7-13 are on the right

            while (position + 7 <= runCount)
            {
                // guardSum covers the 10 runs from three before the window to its end, the span of
                // a trailing group; it is built fresh only at position 3 and afterwards kept
                // current by the sliding updates below.
                if (position == 3)
                {
                    guardSum = 0;
                    for (int i = -3; i < 7; i++)
                        guardSum += runs[position + i];
                }

                // Example: a window summing to 100 pixels for a 10-module group gives leftLimit
                // 70, the width of 7 modules; with QUIET_ZONE_REDUCED 2 the run before must exceed
                // 35 and the run after must be under 70. rightLimit does the same for the
                // 13-module trailing span.
                leftLimit = (sum * 7) / 10;
                rightLimit = (guardSum * 7) / 13;

                // Leading-group test: the first window at position 1 skips the check on the run
                // before it; otherwise that run must be wide, and the run after the window must be
                // narrower than seven modules.
                if ((position == 1 || runs[position - 1] > leftLimit / QUIET_ZONE_REDUCED) && runs[position + 7] < leftLimit)
                {
                    //left half
                    leftValue = MatchDigitPattern(runs, position, 7, 10, 20, 39);
                    if (leftValue >= 0)
                    {
                        CreateEdge(x, y, runs, position, 7, direction, leftValue, true, threshold);
                        if (sum < zMinValue)
                            zMinValue = sum;
                    }
                }
                else if (position > 3 && position + 7 <= runCount && runs[position - 4] < rightLimit && (position + 7 == runCount - 1 || runs[position + 7] > rightLimit / QUIET_ZONE_REDUCED))
                {
                    //right half
                    rightValue = MatchDigitPattern(runs, position - 3, 10, 13, 40, 59);
                    if (rightValue >= 0)
                    {
                        CreateEdge(x, y, runs, position - 3, 10, direction, rightValue, false, threshold);

                        if (sum < zMinValue)
                            zMinValue = sum;
                    }
                }

                // Moves the window by one bar-space pair: drops the two oldest runs, advances
                // position by 2, then adds the two new runs at position+5 and +6. guardSum is
                // adjusted only once it exists, from position 3 onward.
                sum -= runs[position] + runs[position + 1];  //subtract the first two out (scroll the mask by 1)
                if (position >= 3)
                    guardSum -= runs[position - 3] + runs[position - 2];
                position += 2;  //compensate for the value removed and move add two
                sum += runs[position + 5] + runs[position + 6];  //add the last two on
                if (position >= 5)
                    guardSum += runs[position + 5] + runs[position + 6];
            }
            return zMinValue;
        }

        /// <summary>
        /// Reads the starting sequence, the middle digits and the ending sequence and adds the barcode when all of them were found.
        /// </summary>
        internal override bool LinkEdges(int runCount, int[] runs, Obralio.Bars.BarEdge startEdge, Obralio.Bars.BarEdge endEdge)
        {
            // State 0 expects the 7-run leading group at run 0, states 1–4 one 4-run digit each
            // and state 5 the 10-run trailing group; any failed match leaves the loop and returns
            // false.
            int position = 0;
            int value;
            int state = 0;
            while (true)
            {
                if (state == 0)  //starting sequence
                {
                    // Codes 20–39 are the 7-run sets; subtracting 20 leaves 0–9 for one set and
                    // 10–19 for the other, the same digit-plus-ten form the other groups store.
                    // Example: a match of 33 is stored as 13.
                    value = MatchDigitPattern(runs, position, 7, 10, 20, 39);
                    if (value >= 20 && value < 40)
                    {
                        position += 7;
                        state = 1;
                        _intTempList.Clear();
                        _intTempList.Add(value -= 20);
                    }
                    else
                        break;
                }
                else if (state > 0 && state < 5)  //middle
                {
                    // Scale 7 because each 4-run digit spans 7 modules; codes 0–19 cover both
                    // 4-run sets and are stored unchanged.
                    value = MatchDigitPattern(runs, position, 4, 7, 0, 19);
                    if (value >= 0 && value < 20)
                    {
                        position += 4;
                        state++;
                        _intTempList.Add(value);
                    }
                    else
                        break;
                }
                else if (state == 5)        //ending sequence
                {
                    // MatchDigitPattern returns either -1 or a code from 40 to 59 here, so value
                    // >= 40 means a match; afterwards the list holds six values below 20.
                    value = MatchDigitPattern(runs, position, 10, 13, 40, 59);
                    if (value >= 40)
                    {
                        _intTempList.Add(value -= 40);
                        AddBarCode(_intTempList, 11, -1, startEdge, endEdge);
                        return true;
                    }
                    else
                        break;
                }
            }


            return false;
        }

        /// <summary>
        /// Weights the characters at even positions 0–10 by 3 and those at odd positions 1–9 by 1,
        /// then requires position 11 to hold the amount that lifts the total to a multiple of ten.
        /// Example: even positions summing to 20 and odd ones to 15 give 75, so position 11 must be
        /// '5'. Needs at least 12 characters.
        /// </summary>
        private bool VerifyCheckDigit(string Data)
        {
            int iOdd = 0, iEven = 0;
            int i;
            for (i = 0; i <= 10; i += 2)
                iOdd += (Data[i] - '0');
            for (i = 1; i <= 10; i += 2)
                iEven += (Data[i] - '0');

            iEven = (iOdd * 3) + iEven;
            //now find the mod the number again.  Then compare.

            if (iEven % 10 == 0)
                iEven = 0;
            else
                iEven = 10 - (iEven % 10);

            return (Data[11] == ('0' + iEven));
        }


        /// <summary>
        /// Each of the first six characters of text carries a number 0–19 as its code point, not a
        /// digit character; values of 10 or more lose 10 and add an 'E', the others add an 'O'.
        /// Example: values 1, 12, 3 give digits 1, 2, 3 and the letters O, E, O.
        /// </summary>
        internal override string ConvertText(string text)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbOrder = new StringBuilder();

            int intTemp;
            for (int i = 0; i < 6; i++)
            {
                intTemp = text[i];
                if (intTemp >= 10)
                {
                    intTemp -= 10;
                    sbOrder.Append('E');
                }
                else
                    sbOrder.Append('O');
                sb.Append(intTemp);
            }

            // A letter order with no entry in the parity table rejects the symbol with null.
            object parityEntry = _htblParity[sbOrder.ToString()];
            if (parityEntry == null)
                return null;
            int systemAndCheckDigit = (int)parityEntry;

            StringBuilder sb_ = new StringBuilder();
            sb_.Append(systemAndCheckDigit / 10);
            sb_.Append(sb[0]);
            sb_.Append(sb[1]);

            // The sixth digit decides where the fixed filler from TextHelpers goes. For 0–2 that
            // digit follows the first two and the filler comes before digits three to five. For 3
            // the filler follows three digits and for 4 it follows four, and the sixth digit is
            // dropped in both. For 5–9 the filler follows all five and the sixth digit ends the
            // block.
            char cTemp = sb[5];
            if (cTemp == '0' || cTemp == '1' || cTemp == '2')
            {
                sb_.Append(cTemp);
                sb_.Append(TextHelpers.DecodeBase64Text("MAAwADAAMAA="));
                sb_.Append(sb[2]);
                sb_.Append(sb[3]);
                sb_.Append(sb[4]);
            }
            else if (cTemp == '3')
            {
                sb_.Append(sb[2]);
                sb_.Append(TextHelpers.DecodeBase64Text("MAAwADAAMAAwAA=="));
                sb_.Append(sb[3]);
                sb_.Append(sb[4]);
            }
            else if (cTemp == '4')
            {
                sb_.Append(sb[2]);
                sb_.Append(sb[3]);
                sb_.Append(TextHelpers.DecodeBase64Text("MAAwADAAMAAwAA=="));
                sb_.Append(sb[4]);
            }
            else
            {
                sb_.Append(sb[2]);
                sb_.Append(sb[3]);
                sb_.Append(sb[4]);
                sb_.Append(TextHelpers.DecodeBase64Text("MAAwADAAMAA="));
                sb_.Append(cTemp);
            }

            sb_.Append(systemAndCheckDigit % 10); //tack on last digit

            string sRtn = sb_.ToString();
            // The check runs on the full expanded string; a failure returns null just as an
            // unknown letter order does.
            return VerifyCheckDigit(sRtn) ? sRtn : null;
        }

        /// <summary>
        /// Converts length runs into whole module counts, where scale is the module total the group
        /// should span, builds a decimal key from them and returns the pattern code if it lies in
        /// [minValue, maxValue], otherwise -1. Up to four rounding passes are tried, each
        /// restarting from the scaled widths.
        /// </summary>
        protected int MatchDigitPattern(int[] runs, int start, int length, int scale, int minValue, int maxValue)
        {
            int total = 0;
            int[] scaled = new int[length];
            int index = 0;  //used for the for loops
            for (index = 0; index < length; index++)
            {
                // A run times the module count, later divided by the total pixel width, gives that
                // run's width in modules. Example: runs 3,2,1,1 with scale 7 total 7, so scaled
                // values 21,14,7,7 divide to 3,2,1,1 with no remainder, giving key 3211, which the
                // table maps to 0.
                scaled[index] = runs[start + index] * scale;
                total += runs[start + index];
            }

            int modules;
            int remainder;

            int[] widths = new int[length];
            int[] remainders = new int[length];

            for (index = 0; index < length; index++)
            {
                widths[index] = scaled[index];
            }

            for (index = 0; index < length; index++)
            {
                modules = widths[index] / total; //whole number

                remainder = widths[index] % total; //remainder
                // Rounds half up, forces at least one module and carries the signed remainder into
                // the next run so rounding error does not pile up across the group; remainders
                // keeps each carry for the later passes.
                if (modules == 0 || (remainder > total / 2))
                {
                    modules += 1;
                    remainder -= total;
                }
                remainders[index] = remainder; //set the others to the changed value
                if (index < length - 1)
                {
                    widths[index + 1] += remainder; //offset the next spot by the remainder
                }

                widths[index] = modules;
            }


            object found;
            int value = 0;

            found = null;
            value = 0;
            //compare now
            long power = 1;
            long key = 0;
            // The key puts widths[0] in the highest decimal place, the same order the pattern
            // constants are written in, so widths 3,2,1,1 give 3211.
            for (int digit = 0; digit < length; digit++)
            {
                key += widths[length - digit - 1] * power;
                power *= 10;
            }

            found = _htblPatterns[key];
            if (found == null)
                value = -1;
            else
                value = (int)found;

            if (value >= minValue && value <= maxValue)
                return value;

            //First pass failed, round the spot with the largest remainder the other way.
            int intHighestValueSpot;
            int highestValue;

            intHighestValueSpot = 0;
            highestValue = Math.Abs(remainders[0]);
            for (index = 1; index < length - 1; index++)
            {
                if (Math.Abs(remainders[index]) > highestValue)
                {
                    highestValue = Math.Abs(remainders[index]);
                    intHighestValueSpot = index;
                }
            }


            for (index = 0; index < length; index++)
            {
                widths[index] = scaled[index];
            }
            for (index = 0; index < length; index++)
            {
                modules = widths[index] / total; //whole number

                remainder = widths[index] % total; //remainder
                if (modules == 0)
                {
                    modules += 1;
                    remainder -= total;
                }
                else if (index == intHighestValueSpot)
                {
                    if (remainder <= total / 2)
                    {
                        modules += 1;
                        remainder -= total;
                    }
                }
                else if (remainder > total / 2)
                {
                    modules += 1;
                    remainder -= total;
                }

                if (index < length - 1)
                {
                    widths[index + 1] += remainder; //offset the next spot by the remainder
                }

                widths[index] = modules;
            }

            //compare now
            power = 1;
            key = 0;
            for (int digit = 0; digit < length; digit++)
            {
                key += widths[length - digit - 1] * power;
                power *= 10;
            }

            found = _htblPatterns[key];
            if (found == null)
                value = -1;
            else
                value = (int)found;

            if (value >= minValue && value <= maxValue)
                return value;

            //Second pass failed, try rounding from the end.
            for (index = 0; index < length; index++)
            {
                widths[index] = scaled[index];
            }
            for (index = length - 1; index >= 0; index--)
            {
                modules = widths[index] / total; //whole number

                remainder = widths[index] % total; //remainder
                if (modules == 0 || remainder > total / 2)
                {
                    modules += 1;
                    remainder -= total;
                }
                remainders[index] = remainder; //set the others to the changed value
                if (index > 0)
                {
                    widths[index - 1] += remainder; //offset the next spot by the remainder
                }

                widths[index] = modules;
            }


            //compare now
            power = 1;
            key = 0;
            for (int digit = 0; digit < length; digit++)
            {
                key += widths[length - digit - 1] * power;
                power *= 10;
            }

            found = _htblPatterns[key];
            if (found == null)
                value = -1;
            else
                value = (int)found;

            if (value >= minValue && value <= maxValue)
                return value;

            //Third pass failed, round the spot with the largest remainder the other way, starting from the end.
            intHighestValueSpot = length - 1;
            highestValue = Math.Abs(remainders[length - 1]);
            for (index = length - 1; index > 0; index--)
            {
                if (Math.Abs(remainders[index]) > highestValue)
                {
                    highestValue = Math.Abs(remainders[index]);
                    intHighestValueSpot = index;
                }
            }


            for (index = 0; index < length; index++)
            {
                widths[index] = scaled[index];
            }
            for (index = length - 1; index >= 0; index--)
            {
                modules = widths[index] / total; //whole number

                remainder = widths[index] % total; //remainder
                if (modules == 0)
                {
                    modules += 1;
                    remainder -= total;
                }
                else if (index == intHighestValueSpot)
                {
                    if (remainder <= total / 2)
                    {
                        modules += 1;
                        remainder -= total;
                    }
                }
                else if (remainder > total / 2)
                {
                    modules += 1;
                    remainder -= total;
                }

                if (index > 0)
                {
                    widths[index - 1] += remainder; //offset the next spot by the remainder
                }

                widths[index] = modules;
            }

            //compare now
            power = 1;
            key = 0;
            for (int digit = 0; digit < length; digit++)
            {
                key += widths[length - digit - 1] * power;
                power *= 10;
            }

            found = _htblPatterns[key];
            if (found == null)
                value = -1;
            else
                value = (int)found;

            if (value >= minValue && value <= maxValue)
                return value;


            return -1;

        }
    }
}
