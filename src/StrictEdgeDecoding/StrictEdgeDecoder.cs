/*
 * Finds and reads Code 128 symbols whose start code is immediately followed by FNC1. FindBestMatch
 * slides a six-element window over the run widths of a scan line, turns each start-plus-FNC1 or
 * stop pattern it recognises into an edge through CreateEdge, and returns the smallest window
 * width sum among the edges it made. DecodeText then translates the symbol values read between
 * those edges into text, checking the checksum first unless the base class's ignoreChecksum flag
 * is set.
 */
using ChecksumDecoding;

namespace StrictEdgeDecoding 
{
    /// <summary>This class implements a decoder for Code 128 bar codes that start
    /// with FNC1.</summary>
    internal class StrictEdgeDecoder : ChecksumDecoderBase 
    {

        /// <summary>Construct a strict edge decoder.</summary>
        /// <param name="debugger">debugger flag</param>
        /// <param name="noChecksum">ignore the checksum flag</param>
        /// <param name="quietZoneReducer">reduce the size of the quiet zone required</param>
        /// <param name="strictEdges">must the four corners alignment marks exist</param>
        internal StrictEdgeDecoder(Diagnostics.DecoderDebugger debugger, bool noChecksum,
            int quietZoneReducer, bool strictEdges)
            : base(debugger, noChecksum, quietZoneReducer, strictEdges)
        {
        }

        /// <summary>Get the symbology for this edge.</summary>
        /// <returns>Type of symbology this edge represents</returns>
        internal override Obralio.Bars.Symbologies GetSymbology()
        {
            // Reads are reported as Code128 whatever code set they start in.
            return Obralio.Bars.Symbologies.Code128;
        }

        /// <summary>Determine the quality of this edge.</summary>
        /// <returns>Quality measurement for this edge</returns>
        /// <param name="x">X coordinate of the scan line</param>
        /// <param name="y">Y coordinate of the scan line</param>
        /// <param name="runCount">Number of run widths in bars</param>
        /// <param name="bars">Bars to measure</param>
        /// <param name="orientation">Direction of the scan line in degrees</param>
        /// <param name="threshold">Threshold the runs were measured with</param>
        internal override int FindBestMatch(int x, int y, int runCount, int[] bars, int orientation, int threshold)
        {
            int runningEnergy, pos;
            int bar;
            // Starting at index 1 or 3 puts the window on the same parity every time, and each
            // slide moves it two elements, so that parity holds for the whole scan.
            if ((bars[0] == 0))
            {
                bar = 3;
            }
            else
            {
                bar = 1;
            }
            // runningEnergy is the summed width of the six elements bars[bar] through bars[bar +
            // 5].
            runningEnergy = bars[bar];
            for (pos = 1; (pos < 6); pos++)
            {
                runningEnergy += bars[(bar + pos)];
            }
            int bestEnergy = int.MaxValue;
            // Sets the quiet-zone test. With quietZoneReducer 5 and a window energy of 110, the
            // element before a start must be wider than 110 / 10 = 11.
            int doubleQuietZone = 2 * quietZoneReducer;
            while ((bar + 6) <= runCount)
            {
                // A start needs either the first window or a wide enough element in front of it,
                // and the element just after the six must be narrower than half their sum.
                if ((((bar == 1) || (bars[(bar - 1)] > (runningEnergy / doubleQuietZone))) && (bars[(bar + 6)] < (runningEnergy / 2))))
                {
                    int digit = DecodeSymbol(bars, bar, 6, 11, ChecksumDecoderBase.StartCodeA, ChecksumDecoderBase.StartCodeC, 0);
                    if ((digit >= ChecksumDecoderBase.StartCodeA) && (digit <= ChecksumDecoderBase.StartCodeC))
                    {
                        // A start code counts as a start edge only when the next six elements
                        // decode as FNC1, so ordinary Code 128 starts without FNC1 make no edge.
                        if ((((bar + 12) <= runCount) && (DecodeSymbol(bars, (bar + 6), 6, 11, ChecksumDecoderBase.Fnc1, ChecksumDecoderBase.Fnc1, 0) == ChecksumDecoderBase.Fnc1)))
                        {
                            CreateEdge(x, y, bars, bar, 6, orientation, digit, true, threshold);
                            if ((runningEnergy < bestEnergy))
                            {
                                bestEnergy = runningEnergy;
                            }
                        }
                    }
                }
                // A stop is tested over seven elements. It must be followed either by the end of
                // the runs or by an element wider than the seven-element sum divided by
                // doubleQuietZone.
                if (((bars[(bar - 1)] < runningEnergy) && (((bar + 7) == (runCount - 1)) || (bars[(bar + 7)] > ((runningEnergy + bars[(bar + 6)]) / doubleQuietZone)))))
                {
                    int digit = DecodeSymbol(bars, bar, 7, 13, ChecksumDecoderBase.StopCode, ChecksumDecoderBase.StopCode, 0);
                    if ((digit == ChecksumDecoderBase.StopCode))
                    {
                        CreateEdge(x, y, bars, bar, 7, orientation, digit, false, threshold);
                        if ((runningEnergy < bestEnergy))
                        {
                            bestEnergy = runningEnergy;
                        }
                    }
                }
                // Slides the window two elements: after bar += 2, bars[bar + 4] and bars[bar + 5]
                // are the two elements that were just past its old end.
                runningEnergy -= bars[bar] + bars[(bar + 1)];
                bar += 2;
                runningEnergy += bars[(bar + 4)] + bars[(bar + 5)];
            }
            // Stays int.MaxValue when no start or stop edge was created.
            return bestEnergy;
        }

        /// <summary>This method prepares strings of ascii for use by the main parser.</summary>
        /// <returns>Readable ascii</returns>
        /// <param name="fData">String of bar segment data</param>
        internal override string DecodeText(string fData)
        {
            if (!ignoreChecksum && !(IsChecksumValid(fData)))
            {
                return (null);
            }
            System.Text.StringBuilder strBld = new System.Text.StringBuilder();
            int codeSet = fData[0];
            bool shifted = false;
            // The last two symbol values are never translated into text.
            for (int pos = 1; ((pos < (fData.Length - 2))); ++pos)
            {
                int digit = fData[pos];
                // Position 1 must hold FNC1. FNC1 itself produces no text, because no branch below
                // maps its value to a character.
                if (((pos == 1) && (digit != ChecksumDecoderBase.Fnc1)))
                {
                    return (null);
                }
                // A shift swaps sets A and B for one symbol. The flag is cleared on entry, so it
                // affects only the symbol after value 98.
                if (((!shifted && (codeSet == ChecksumDecoderBase.StartCodeA)) || (shifted && (codeSet == ChecksumDecoderBase.StartCodeB))))
                {
                    shifted = false;
                    if ((digit < 64))
                    {
                        // In set A, values below 64 map to characters 32 to 95, and values 64 to
                        // 95 map to control characters 0 to 31. For example, 65 gives char 1.
                        strBld.Append((char)(digit + 32));
                    }
                    else if ((digit < 96))
                    {
                        strBld.Append((char)(digit - 64));
                    }
                    else if ((digit == 98))
                    {
                        shifted = true;
                    }
                    else if ((digit == 99))
                    {
                        codeSet = ChecksumDecoderBase.StartCodeC;
                    }
                    else if ((digit == 100))
                    {
                        codeSet = ChecksumDecoderBase.StartCodeB;
                    }
                }
                else if (((!shifted && (codeSet == ChecksumDecoderBase.StartCodeB)) || (shifted && (codeSet == ChecksumDecoderBase.StartCodeA))))
                {
                    shifted = false;
                    if ((digit < 96))
                    {
                        // In set B, for example, value 33 gives char 65, which is 'A'.
                        strBld.Append((char)(digit + 32));
                    }
                    else if ((digit == 98))
                    {
                        shifted = true;
                    }
                    else if ((digit == 99))
                    {
                        codeSet = ChecksumDecoderBase.StartCodeC;
                    }
                    else if ((digit == 101))
                    {
                        codeSet = ChecksumDecoderBase.StartCodeA;
                    }
                }
                else if ((codeSet == ChecksumDecoderBase.StartCodeC))
                {
                    if ((digit < 100))
                    {
                        // Set C packs two decimal digits into each value: 42 appends "4" and then
                        // "2". Values that no branch handles are skipped and add no text.
                        strBld.Append((char)(48 + (digit / 10)));
                        strBld.Append((char)(48 + (digit % 10)));
                    }
                    else if ((digit == 100))
                    {
                        codeSet = ChecksumDecoderBase.StartCodeB;
                    }
                    else if ((digit == 101))
                    {
                        codeSet = ChecksumDecoderBase.StartCodeA;
                    }
                }
            }
            return (strBld.ToString());
        }
    }
}
