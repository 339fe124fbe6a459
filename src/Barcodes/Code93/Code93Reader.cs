using System;
using System.Collections;
using System.Text;
using Obralio.Bars;
using Bars.Scanning;


namespace Barcodes.Code93
{
	#region __Usings__
	
	using Debugger = Diagnostics.DecoderDebugger;
	
	#endregion
	
    /// <summary>
    /// For Code 93 reading.
    /// </summary>
	internal class Code93Reader : SymbolDecoder
	{
	#region Constants

		private const int PatternLength = 6;
		/// <summary>
		/// 47 is also the modulus of both check characters in VerifyChecksum.
		/// </summary>
		private const int StartCode = 0x002F;
		private const int StopCode = 0x0030;

		#endregion
		#region Private Fields

		/// <summary>
		/// The index is the character value. Each six-digit entry lists module widths summing to 9.
		/// Index 47 is the start, and index 48 is the seven-element stop summing to 10, which is
		/// why MatchPattern is called with (6, 9) or (7, 10).
		/// </summary>
		private static int[] CharacterPatterns =
           new int[] {
        /*0*/131112, 111213, 111312, 111411, 121113,
        /*5*/121212, 121311, 111114, 131211, 141111,
        /*10*/211113, 211212, 211311, 221112, 221211,
        /*15*/231111, 112113, 112212, 112311, 122112,
        /*20*/132111, 111123, 111222, 111321, 121122,
        /*25*/131121, 212112, 212211, 211122, 211221,
        /*30*/221121, 222111, 112122, 112221, 122121,
        /*35*/123111, 121131, 311112, 311211, 321111,
        /*40*/112131, 113121, 211131, 121221, 312111,
        /*45*/311121, 122211, 111141, 1111411
        };
		private static Hashtable PatternLookup = null;
		private ArrayList codes;

		#endregion
		
		/// <summary>
		/// MatchPattern work buffers, sized for the seven-element stop pattern.
		/// </summary>
		private int[] scaledCounters =
			new int[7];
        private int[] moduleCounts =
            new int[7];
        private int[] roundingErrors =
            new int[7];
        private bool enforceChecksum;
        private int quietZoneReducer;

        /// <summary>
        /// The row is the letter A..Z (values 10..35) following a shift. The column is 0, 1, 2 or 3
        /// for shift value 46, 45, 44 or 43.
        /// </summary>
        private static char[,] ExtendedChars =
	        new char[26, 4] {
						{'a','!','\u001b','\u0001'},
						{'b','\"','\u001c','\u0002'},
						{'c','#','\u001d','\u0003'},
						{'d','$','\u001e','\u0004'},
						{'e','%','\u001f','\u0005'},
						{'f','&',';','\u0006'},
						{'g','\'','<','\u0007'},
						{'h','(','=','\u0008'},
						{'i',')','>','\t'},
						{'j','*','?','\n'},
						{'k','+','[','\u000B'},
						{'l',',','\\','\u000C'},
						{'m','-',']','\r'},
						{'n','.','^','\u000E'},
						{'o','/','_','\u000F'},
						{'p',' ','{','\u0010'},
						{'q',' ','|','\u0011'},
						{'r',' ','}','\u0012'},
						{'s',' ','~','\u0013'},
						{'t',' ','\u007f','\u0014'},
						{'u',' ','\0','\u0015'},
						{'v',' ','@','\u0016'},
						{'w',' ','`','\u0017'},
						{'x',' ','\u007f','\u0018'},
						{'y',' ','\u007f','\u0019'},
						{'z',':','\u007f','\u001a'} };
		#region Constructors

		internal Code93Reader(
                Debugger debugger, bool enforceChecksum, int quietZoneReducer)
                : base(debugger)
		{
            this.codes = new ArrayList();
            this.enforceChecksum = enforceChecksum;
            this.quietZoneReducer = quietZoneReducer;
		}

		static Code93Reader()
		{
            Code93Reader.PatternLookup = new Hashtable();
			for (int i=0; i<CharacterPatterns.Length; i++)
			{
                Code93Reader.PatternLookup[CharacterPatterns[i]] = i;
			}
		}
		#endregion Constructors
		#region Internal Overriden-overloaded Methods

		internal override Symbologies GetSymbology()
		{
            Symbologies result = Symbologies.Code93;
            return result;
        }

        internal override int GetModuleWidth(int length)
		{
            int result;
            // n characters take 6n + 1 elements, since the stop has one extra element. The minimum
            // is 3 characters; for example, 31 elements give 5.
            if (length >= 6 * 3 + 1 && length % 6 == 1)
            {
                result = length / 6;
            }
            else
            {
                result = -1;
            }
            return result;
		}

        internal override bool HasQuietZone()
		{
            bool result = this.enforceChecksum;
            return result;
		}

		internal override double GetBarUnit()
		{
            double result = 0.0;
            return result;
		}
		internal override double GetSpaceUnit()
		{
            double result = 0.0;
            return result;
		}
		
		internal override int CalculateRun(
                int x,
                int y,
                int runCount,
                int[] counters,
                int direction,
                int threshold)
        {
			int i;
			int start;
			if (counters[0] == 0)
			{
				start = 3;
			}
			else
			{
				start = 1;
			}
			int total = counters[start];
			for (i=1; i<6; i++)
			{
				total += counters[start+i];
			}

			int smallestModuleWidth = int.MaxValue;
			// The quiet zone must exceed total / (2 × quietZoneReducer).
			int divisor = 2*this.quietZoneReducer;
			for(; start+PatternLength <= runCount;)
			{
				// Forward: a quiet zone before the six-element start pattern, and a narrower
				// element after it.
				if ((start == 1 || counters[start-1] > total/divisor)
					&& counters[start+PatternLength] < total/2)
				{
					int code =
					  MatchPattern(counters, start, PatternLength, 9,
					             StartCode, StartCode);
					if (code == StartCode)
					{
						CreateEdge(x,y,counters,
								start,PatternLength,direction,code,true,threshold);
						if (total < smallestModuleWidth)
							smallestModuleWidth=total;
					} 
				}
				else if (counters[start-1] < total/2
					&& (start+7 == runCount-1 || counters[start+7] > total/divisor))
				{
					int code =
								MatchPattern(counters, start, 7, 10,
										  StopCode, StopCode);
					if (code == StopCode)
					{
						CreateEdge(x,y,counters,
						             start,7,direction,code,false,threshold);
						if (total < smallestModuleWidth)
							smallestModuleWidth=total;
					}
				}
				// Moving by two keeps the window on the same element type; total keeps covering
				// six elements.
				total -= counters[start]+counters[start+1];
				start+=2;
				total += counters[start+4]+counters[start+5];
			}
			// int.MaxValue when neither guard matched.
			int result = smallestModuleWidth;
			return result;
		}

        internal override bool LinkEdges(
                int runCount,
                int[] counters,
                BarEdge firstEdge,
                BarEdge secondEdge)
        {
            // Reads the start, then six-element characters while more than 7 elements remain, then
            // a seven-element stop that must end the run exactly.
            int nextStart = 0;
            int countersValue;
            int lastPatternSize = 0;
            while (true)
            {
                if (lastPatternSize == 0)
                {
                    countersValue = MatchPattern(counters,
                        nextStart, 6, 9, StartCode, StartCode);
                    nextStart += 6;
                    lastPatternSize = 1;
                    // Any other first pattern falls through to return false.
                    if (countersValue == StartCode)
                    {
                        this.codes.Clear();
                        this.codes.Add(countersValue);
                        continue;
                    }
                }
                else if (runCount - nextStart > 7)
                {
                    countersValue = MatchPattern(counters,
                        nextStart, 6, 9, 0, 46);
                    nextStart += 6;
                    lastPatternSize += 1;

                    // Data is limited to 0..46, so the start and stop cannot appear inside. An
                    // unmatched character is recorded as 0xFFFF rather than failing the symbol.
                    if (countersValue >= 0 && countersValue <= 46)
                    {
                        this.codes.Add(countersValue);
                        continue;
                    }
                    else
                    {
                        this.codes.Add(0xFFFF);
                        continue;
                    }
                }
                else
                {
                    countersValue = MatchPattern(counters, nextStart, 7, 10,
                        StopCode, StopCode);
                    if (countersValue == StopCode)
                    {
                        this.codes.Add(countersValue);
                        if (nextStart == runCount - 7)
                        {
                            this.AddBarCode(this.codes, -1, -1, firstEdge, secondEdge);
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Text is start, data, C, K, stop. C weights data from the right by 1..20, restarting
        /// after 20, mod 47. K also covers C, with weights 1..15. For example, data 10, 11 gives C
        /// = 11 + 2 × 10 = 31 and K = 31 + 22 + 30 = 83, and 83 mod 47 = 36.
        /// </summary>
        private bool VerifyChecksum(string text)
        {
            int weight = 1;
            int sum = 0;
            for (int i = text.Length - 1 - 3; i > 0; i--)
            {
                int value = (int)text[i];
                sum += value * weight;
                if (++weight > 20)
                {
                    weight = 1;
                }
            }
            if (sum % StartCode != (int)text[text.Length - 3])
            {
                return false;
            }
            weight = 1;
            sum = 0;
            for (int i = text.Length - 1 - 2; i > 0; i--)
            {
                int value = (int)text[i];
                sum += value * weight;
                if (++weight > 15)
                {
                    weight = 1;
                }
            }
            if (sum % StartCode != (int)text[text.Length - 2])
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Converts widths to whole module counts summing about moduleCount. Each width is scaled
        /// by moduleCount and divided by the total, and the remainder is carried into the next
        /// element so errors do not pile up. For example, widths 30,10,10,10,20,10 (total 90, 9
        /// modules) give key 311121, index 45. Returns -1 if no attempt lands in
        /// minValue..maxValue.
        /// </summary>
        private int MatchPattern(int[] counters, int start, int length, int moduleCount,
                                     int minValue, int maxValue)
        {
            int total = 0;
            for (int i = 0; i < length; i++)
            {
                this.scaledCounters[i] = counters[start + i] * moduleCount;
                total += counters[start + i];
            }
            for (int i = 0; i < length; i++)
            {
                this.moduleCounts[i] = this.scaledCounters[i];
            }
            for (int i = 0; i < length; i++)
            {
                // Divide down:
                int k = this.moduleCounts[i] / total;
                int signedError = this.moduleCounts[i] % total;
                // A zero count is forced to one module. A remainder over half the total rounds up
                // and carries a negative error forward.
                if (k == 0 || signedError > total / 2)
                {
                    k++;
                    signedError -= total;
                }
                this.roundingErrors[i] = signedError;
                if (i < length - 1)
                {
                    // Try to distribute error toward higher bars:
                    this.moduleCounts[i + 1] += signedError;
                }
                this.moduleCounts[i] = k;
            }
            int key = 0;
            int value = -1;
            for (int i = 0; i < length; i++)
            {
                key = key * 10 + this.moduleCounts[i];
            }
            object found = PatternLookup[key];
            if (found != null)
            {
                value = (int)found;
            }
            int result;
            if (value >= minValue && value <= maxValue)
            {
                result = value;
            }
            else
            {
                // Second attempt: the element with the largest error from the first pass is
                // rounded the other way.
                int maxErrorIndex = 0;
                int maxError = Math.Abs(this.roundingErrors[0]);
                for (int i = 1; i < length; i++)
                {
                    if (Math.Abs(this.roundingErrors[i]) > maxError)
                    {
                        maxError = Math.Abs(this.roundingErrors[i]);
                        maxErrorIndex = i;
                    }
                }
                for (int i = 0; i < length; i++)
                {
                    this.moduleCounts[i] = this.scaledCounters[i];
                }
                for (int i = 0; i < length; i++)
                {
                    int k = this.moduleCounts[i] / total;
                    int signedError = this.moduleCounts[i] % total;
                    if (k == 0)
                    {
                        k++;
                        signedError -= total;
                    }
                    else if (i == maxErrorIndex)
                    {
                        if (signedError <= total / 2)
                        {
                            k++;
                            signedError -= total;
                        }
                    }
                    else if (signedError > total / 2)
                    {
                        k++;
                        signedError -= total;
                    }
                    if (i < length - 1)
                    {
                        this.moduleCounts[i + 1] += signedError;
                    }
                    this.moduleCounts[i] = k;
                }
                key = 0;
                value = -1;
                for (int i = 0; i < length; i++)
                {
                    key = key * 10 + this.moduleCounts[i];
                }
                object found2 = PatternLookup[key];
                if (found2 != null)
                {
                    value = (int)found2;
                }
                if (value >= minValue && value <= maxValue)
                {
                    result = value;
                }
                else
                {
                    // Third attempt: the same rounding from the last element back, carrying error
                    // leftwards.
                    for (int i = 0; i < length; i++)
                    {
                        this.moduleCounts[i] = this.scaledCounters[i];
                    }
                    for (int i = length - 1; i >= 0; i--)
                    {
                        int k = this.moduleCounts[i] / total;
                        int signedError = this.moduleCounts[i] % total;
                        if (k == 0 || signedError > total / 2)
                        {
                            k++;
                            signedError -= total;
                        }
                        this.roundingErrors[i] = signedError;
                        if (i > 0)
                        {
                            this.moduleCounts[i - 1] += signedError;
                        }
                        this.moduleCounts[i] = k;
                    }
                    key = 0;
                    value = -1;
                    for (int i = 0; i < length; i++)
                    {
                        key = key * 10 + this.moduleCounts[i];
                    }
                    object found3 = PatternLookup[key];
                    if (found3 != null)
                    {
                        value = (int)found3;
                    }
                    if (value >= minValue && value <= maxValue)
                    {
                        result = value;
                    }
                    else
                    {
                        // Fourth attempt: flips the rounding of the largest error from the
                        // backward pass.
                        int lastMaxErrorIndex = length - 1;
                        int lastMaxError = Math.Abs(this.roundingErrors[length - 1]);
                        for (int i = length - 1; i >= 0; i--)
                        {
                            if (Math.Abs(this.roundingErrors[i]) > lastMaxError)
                            {
                                lastMaxError = Math.Abs(this.roundingErrors[i]);
                                lastMaxErrorIndex = i;
                            }
                        }
                        for (int i = 0; i < length; i++)
                        {
                            this.moduleCounts[i] = this.scaledCounters[i];
                        }
                        for (int i = length - 1; i >= 0; i--)
                        {
                            int k = this.moduleCounts[i] / total;
                            int signedError = this.moduleCounts[i] % total;
                            if (k == 0)
                            {
                                k++;
                                signedError -= total;
                            }
                            else if (i == lastMaxErrorIndex)
                            {
                                if (signedError <= total / 2)
                                {
                                    k++;
                                    signedError -= total;
                                }
                            }
                            else if (signedError > total / 2)
                            {
                                k++;
                                signedError -= total;
                            }
                            if (i > 0)
                            {
                                this.moduleCounts[i - 1] += signedError;
                            }
                            this.moduleCounts[i] = k;
                        }
                        key = 0;
                        value = -1;
                        for (int i = 0; i < length; i++)
                        {
                            key = key * 10 + this.moduleCounts[i];
                        }
                        object found4 = PatternLookup[key];
                        if (found4 != null)
                        {
                            value = (int)found4;
                        }
                        if (value >= minValue && value <= maxValue)
                        {
                            result = value;
                        }
                        else
                        {
                            result = -1;
                        }
                    }
                }
            }
            return result;
        }

        internal override string ConvertText(string text)
		{
            string result;
            if (!this.enforceChecksum || this.VerifyChecksum(text))
			{
				StringBuilder sb = new StringBuilder();
				int lastDecode = -1;
				// Always skips the start and the last three characters (C, K, stop), even when the
				// checksum is not verified.
				int end = text.Length-3;
				for (int i = 1; i < end; i++)
				{
					int d = text[i];
					// A shift (43..46) applies to the next character only. A value 10..35 picks
					// from ExtendedChars; any other value is consumed silently. For example, 46
					// then 10 gives 'a'.
					if (lastDecode != -1)
					{
						if (d >= 10 && d < 36)
						{
							d -= 10;
							sb.Append(ExtendedChars[d,lastDecode]);
						}
						lastDecode = -1;
						continue;
					}
					// Values with no branch, such as 0xFFFF, add nothing.
					if (d < 10)
					{
						sb.Append((char)(48+d));
					}
					else if (d < 36)
					{
						sb.Append((char)('A'+d-10));
					}
					else if (d == 36)
					{
						sb.Append('-');
					}
					else if (d == 37)
					{
						sb.Append('.');
					}
					else if (d == 38)
					{
						sb.Append(' ');
					}
					else if (d == 39)
					{
						sb.Append('$');
					}
					else if (d == 40)
					{
						sb.Append('/');
					}
					else if (d == 41)
					{
						sb.Append('+');
					}
					else if (d == 42)
					{
						sb.Append('%');
					}
					else if (d == 43)
					{
						lastDecode = 3;
					}
					else if (d == 44)
					{
						lastDecode = 2;
					}
					else if (d == 45)
					{
						lastDecode = 1;
					}
					else if (d == 46)
					{
						lastDecode = 0;
					}
				}
				result=sb.ToString();
			}
			else
			{
				result = null;
            }
            return result;
        }

		#endregion
	}
}
