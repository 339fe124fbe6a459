/*
 * Decodes Code 39 barcodes from scanlines given as arrays of alternating bar and space widths. A
 * static constructor indexes the nine-digit width patterns by character index. CalculateRun slides
 * a nine-element window along a scanline and reports each guard character that sits beside a wide
 * gap as a leading or trailing edge through CreateEdge. LinkEdges then checks the elements between
 * two edges: widths must be even, the ends must be guards, and the decoded indexes go into the
 * shared characters list and on to AddBarCode. ConvertText turns those indexes into text,
 * optionally after a mod-43 checksum test, and DecodeCharacter overwrites the shared bars buffer
 * on each call.
 */
#region Using Directives

using System;
using System.Collections;
using System.Text;

using _Debug = Diagnostics.DecoderDebugger;
using Obralio.Bars;

#endregion

namespace Barcodes.Code39
{
	/// <summary>
	/// Encapsulates the 'Code 39' symbology.
	/// </summary>
	internal class Code39Decoder : Bars.Scanning.SymbolDecoder
	{
		#region S Y M B O L   C O N S T A N T S :-------------------------------------
		/// <summary>
		/// Used as the stride between characters: a symbol of n characters spans 10n - 1 elements,
		/// because the last character has no trailing gap.
		/// </summary>
		private const int ElementsPerCharacter = ( 9 + 1 );
		// Code 39 characters consist of nine elements followed by one inter-character gap.
		private const int StartStopCharacter = 39;	 // index of the start/stop character
		#endregion S Y M B O L   C O N S T A N T S :-------------------------------------

		/// <summary>
		/// Static and false, so every diagnostic write below is skipped unless this is changed.
		/// </summary>
		private static bool tracing = false;

		#region P U B L I C :---------------------------------------------------------
		#region B A R C O D E   D E F I N I T I O N :---------------------------------
		/// <summary>
		/// A pattern's position in this array is the character index that DecodeCharacter returns
		/// and ConvertText maps to text; position 39 is the start/stop guard.
		/// </summary>
		private static int[] patterns = { 
												111221211,211211112,112211112,212211111,111221112,211221111,
												112221111,111211212,211211211,112211211,211112112,112112112,
												212112111,111122112,211122111,112122111,111112212,211112211,
												112112211,111122211,211111122,112111122,212111121,111121122,
												211121121,112121121,111111222,211111221,112111221,111121221,
												221111112,122111112,222111111,121121112,221121111,122121111,
												121111212,221111211,122111211,121121211,121212111,121211121,
												121112121,111212121 };
			// the nine element width values of each Code 39 character are encoded into a single integer value
			// by concatenating them together, allowing quick lookup during decoding via a Hashtable.

		private static Hashtable patternIndex = null;
			// hash table of encodings for quick decoding

		private ArrayList characters;
		/// <summary>
		/// Per-instance decoding options, stored by the constructor and only read afterwards.
		/// </summary>
		private bool enforceChecksum;
		private bool noGuard;
		private bool noGuardFirstAndFinalNotExtended;
		private int quietZoneReducer;

		/// <summary>
		/// Builds the reverse lookup once per type, so each pattern value maps to its array
		/// position.
		/// </summary>
		static Code39Decoder()
		{
			patternIndex = new Hashtable();
			for (int i = 0; i < patterns.Length; ++i)
			{
				patternIndex[patterns[i]] = i;
			}
		}

		/// <summary>
		/// Scratch buffer that DecodeCharacter fills with raw widths and then overwrites with
		/// normalized 1/2 widths, so it is reused across calls on one instance.
		/// </summary>
		private int[] bars = new int[9];
		#endregion B A R C O D E   D E F I N I T I O N :---------------------------------

		#region  M E T H O D S :------------------------------------------------------
		internal Code39Decoder( _Debug debugger,
				bool enforceChecksum, bool noGuard, bool noGuardFirstAndFinalNotExtended,
				int quietZoneReducer, bool strictEdges ):base( debugger,
						strictEdges )
		//-------------------------------------------------------------------------
		{
			// Reused for every candidate: LinkEdges clears it at each start guard and hands it to
			// AddBarCode.
			characters = new ArrayList();
			
			this.enforceChecksum = enforceChecksum;
			this.noGuard = noGuard;
			this.noGuardFirstAndFinalNotExtended = noGuardFirstAndFinalNotExtended;
			this.quietZoneReducer = quietZoneReducer;
		}

		internal override Obralio.Bars.Symbologies GetSymbology()
		{
			return Obralio.Bars.Symbologies.Code39;
		}
		
		/// <summary>
		/// Returns the number of characters held by the given number of elements,
		/// or -1 if the element count does not fit a Code 39 barcode.
		/// </summary>
		/// <param name="elementCount">The number of bar and space elements.</param>
		internal override int GetModuleWidth( int elementCount )
		{
			// With guards, 29 elements is the smallest accepted count (29 % 10 == 9, 29 / 10 + 1 =
			// 3 characters: start, one data character, stop); without guards the smallest is 19
			// (two characters).
			if ( elementCount <= ( noGuard ? ElementsPerCharacter : 20 )
				|| ( elementCount % ElementsPerCharacter ) != 9 )
			{
				return -1;
			}
			else
			{
				return ( ( elementCount / ElementsPerCharacter ) + 1 );
			}
		}

		internal override bool HasQuietZone()
		{
			return enforceChecksum;
		}

		internal override double GetBarUnit()
		{
			return 0.0;
		}

		
		internal override double GetSpaceUnit()
		{
			return 0.0;
		}

		internal override int CalculateRun(int x, int y, int elementCount, int[] elements,
				int direction, int threshold)
		{
			int lineSegmentLength;

			int startIndex;

			// A zero first width shifts the scan by two elements, and starting at an odd index
			// keeps each window on the same element kind as it advances by two.
			if ( elements[0] == 0 )
			{
				startIndex = 3;
			}
			else
			{
				startIndex = 1;
			}

			// Width of the first nine-element window, kept as a running sum as the window slides.
			lineSegmentLength = elements[startIndex];

			for ( int k = 1; k < 9; k++ )
			{
				lineSegmentLength += elements[ startIndex + k];
			}
			int minLineSegmentLength = int.MaxValue;
			
			int quietDivisor;
			// A gap counts as a quiet zone when it is wider than a quarter of the window divided
			// by this reducer; e.g. width 120 with reducer 1 needs a gap over 30.
			quietDivisor = 4 * quietZoneReducer;
			
			for ( ; ( startIndex + 9 ) <= elementCount; ) // test each set of nine elements
			{
				// Leading edge: a quiet gap (or the start of the array) before the window, and a
				// following gap narrower than half a character, as an inter-character gap would
				// be.
				if ( ( startIndex == 1 || elements[startIndex - 1] > ( lineSegmentLength / quietDivisor ) )
					&& ( elements[ startIndex + 9 ] < ( lineSegmentLength / 2 ) ) )
				{
					int character = DecodeCharacter( elements,
							startIndex, true );
							
					// Without guards, any index up to 38 (0x26) is accepted as an edge, or up to
					// 43 (0x2B) when noGuardFirstAndFinalNotExtended is false.
					if ( character == StartStopCharacter || ( 
						noGuard && character >= 0 && character <= (
						noGuardFirstAndFinalNotExtended ? 0x26 : 0x2B ) ) )
					{
						CreateEdge(x, y, elements, startIndex,
								9, direction, character, true,
								threshold);
					
						if ( lineSegmentLength < minLineSegmentLength )
						{
							minLineSegmentLength = lineSegmentLength;
						}
					}
				}
				else if ( elements[startIndex - 1] < ( lineSegmentLength / 2 ) && ( ( startIndex
					+ 9 ) == ( elementCount - 1 )
					|| ( elements[ startIndex + 9 ] > ( lineSegmentLength / quietDivisor ) ) ) )
				{
					int character = DecodeCharacter( elements,
							startIndex, true );
							
					if ( character == StartStopCharacter || ( 
						noGuard && character >= 0 && character <= (
						noGuardFirstAndFinalNotExtended ? 0x26 : 0x2B ) ) )
					{
						CreateEdge(x, y, elements, startIndex,
								9, direction, character, false, threshold);
					
						if ( lineSegmentLength < minLineSegmentLength )
						{
							minLineSegmentLength = lineSegmentLength;
						}
					}
				}
			
				// Slide the window by two: drop its first two widths and add the two that now end
				// it, so window s..s+8 becomes s+2..s+10.
				lineSegmentLength -= ( elements[ startIndex ] + elements[startIndex
					+ 0x1] );
				startIndex += 2;
				lineSegmentLength += ( elements[ startIndex + 7 ]
					+ elements[startIndex + 8] );
			}
			
			// Smallest width among the windows that produced an edge, or int.MaxValue when none
			// did.
			return minLineSegmentLength;
		}

		internal override bool LinkEdges(int elementCount, int[] elements, BarEdge startEdge,
				BarEdge endEdge)
		{
			if ( tracing )
			{
				Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("SQBOACAAQwBPAEQARQAzADkALgBQAEEAUgBTAEUAUwBDAEEATgBMAEkATgBFACgAKQA="));
				Diagnostics.Write( TextHelpers.DecodeBase64Text("IABiAGEAcgBzADoA") + elementCount
					+ TextHelpers.DecodeBase64Text("OgA="));
				for ( int k = 0; k < elementCount; ++k )
				{
					Diagnostics.Write( TextHelpers.DecodeBase64Text("IAAgAA==") + elements[k]);
				}
				Diagnostics.WriteLine();
			}
			
			int position = 0;
			int guardState = 0;

			int characterCount = GetModuleWidth( elementCount );
			
			int totalWidth = 0;
			for ( int k = 0; k < elementCount; ++k )
			{
				totalWidth += elements[k];
			}
			// Average includes the gaps, so each character is measured below as its nine elements
			// plus half a neighbouring gap.
			int averageWidth = totalWidth / characterCount;

			// every character must be about as wide as the average character
			for ( int k = 0; k < characterCount; ++k )
			{
				int characterWidth = 0;
				for ( int m = 0; m < 9; ++m )
				{
					characterWidth += elements[ ElementsPerCharacter * k + m ];
				}

				if ( k < characterCount - 1 )
				{
					characterWidth += elements[ ElementsPerCharacter * k + 9 ] / 2;
				}
				else
				{
					// The last character has no trailing gap, so half of the gap before it is used
					// instead.
					characterWidth += elements[ ElementsPerCharacter * k - 1 ] / 2;
				}

				// Allows 20% deviation: with an average of 100, each character must measure 80 to
				// 120.
				if ( Math.Abs( characterWidth - averageWidth ) > averageWidth / 5 )
				{
					return false;
				}
			}

			for ( ; ; )
			{
				int character;

				if ( guardState == 0 )
				{
					// The first character is decoded in guard mode and must be start/stop unless
					// guards are disabled; it restarts the characters list.
					character = DecodeCharacter( elements, position, true );
					position += ElementsPerCharacter;
					guardState = 1;
					
					if ( character == StartStopCharacter || noGuard )
					{
						characters.Clear();
						characters.Add( character );
					
						if ( tracing )
						{
							Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("RwBPAFQAIABTAFQAQQBSAFQAIABHAFUAQQBSAEQA"));
						}
					}
					else
					{
						return false;
					}
				}
				else if ( elementCount - position > 9 )
				{
					character = DecodeCharacter( elements, position, false );

					// 65535 (a valid shape with no table entry) is kept as a data character;
					// ConvertText later appends nothing for it.
					if ( ( character >= 0 && character <= 43 ) ||
						character == 65535 ) 
					{
						if ( tracing )
						{
							Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("")
								+ character);
						}
						position += ElementsPerCharacter;
						guardState++;
						characters.Add( character );
					}
					else
					{
						return false;
					}
				}
				else
				{
					character = DecodeCharacter( elements, position, true );

					if ( character != StartStopCharacter && !noGuard )
					{
						return false;
					}

					characters.Add( character );

					// The final guard must occupy exactly the last nine elements, otherwise the
					// run does not fit the character grid.
					if ( position != ( elementCount - 9 ) )
					{
						return false;
					}

					if ( tracing )
					{
						Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("RwBPAFQAIABGAEkATgBBAEwAIABHAFUAQQBSAEQACgA="));
					}
					AddBarCode( characters, -1, -1, startEdge, endEdge );
					return true;
				}
			}
		}

		private bool IsChecksumValid( string text )
		{
			int sum = 0;

			// Sums the data characters only, skipping the leading guard and the last two entries
			// (check character and stop guard).
			for ( int i = 1; i < text.Length - 2; ++i )
			{
				int someValue = text[i];
				// Indexes above 39 are shifted down one so the guard index is skipped and values
				// stay in 0..42; e.g. data 1 and 2 sum to 3, so the check character must be 3.
				if ( someValue > StartStopCharacter ) --someValue;
				sum += someValue;
			}

			int checkValue = text[ text.Length - 2 ];
			if ( checkValue > StartStopCharacter ) --checkValue;
			return ( sum % 43 == checkValue );
		}

		private int DecodeCharacter( int[] numbers,
				int startAddress, bool isGuard)
		{
			int sum = 0; 
			int min = int.MaxValue;
			int max = int.MinValue + 1;

			for ( int k = 0; k < 9; ++k )
			{
				bars[k] = numbers[ startAddress + k ];
				sum += numbers[ startAddress + k];

				if ( bars[k] < min )
				{
					min = bars[k];
				}

				if ( bars[k] > max )
				{
					max = bars[k];
				}
			}

			// reject the character if one element is far too wide or far too narrow
			if ( max > 4 * sum / 9 || min < sum / 9 / 4 )
			{
				if ( tracing )
				{
					Diagnostics.WriteLine( TextHelpers.DecodeBase64Text(""));
				}
				return -1;
			}

			// find the narrowest space
			int extremeWidth = int.MaxValue;
			int narrowestSpacePosition = -1;
			int i;

			for ( i = 1; i < 9; i += 2 )
			{
				if ( bars[i] < extremeWidth )
				{
					extremeWidth = bars[i];
					narrowestSpacePosition = i;
				}
			}

			// look for another space that is not wider than every bar
			for ( i = 1; i < 9; i += 2 )
			{
				if ( i != narrowestSpacePosition )
				{
					int j;
					for ( j = 0; j < 9; j += 2 )
					{
						if ( bars[j] >= bars[i] )
						{
							break;
						}
					}

					if ( j < 9 )
					{
						break;
					}
				}
			}

			if ( i < 9 )
			{
				// one wide space and two wide bars
				int maxValue = int.MinValue + 1;
				int leftPosition = -1;
				bool extraWide = false;

				// The widest space becomes wide; a tie clears extraWide, tolerated only in guard
				// mode when the first widest space is element 1.
				for ( int j = 1; j < 9; j += 2 )
				{
					if ( bars[j] > maxValue )
					{
						maxValue = bars[j];
						leftPosition = j;
						extraWide = true;
					}
					else if ( bars[j] == maxValue )
					{
						extraWide = false;
					}
				}

				if ( !extraWide && !( isGuard && leftPosition == 1 ) )
				{
					if ( tracing )
					{
						Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("ZABlAGMAbwBkAGUAQwBoAGEAcgAoACkAOgAgAG0AYQB4ACAAdwBoAGkAdABlACAAbgBvAHQAIAB1AG4AaQBxAHUAZQAuAA=="));
					}
					return -1;
				}

				int widestBar = int.MinValue + 1;
				int widestBarPosition = -1;
				for ( int j = 0; j < 9; j += 2 )
				{
					if ( bars[j] > widestBar )
					{
						widestBar = bars[j];
						widestBarPosition = j;
					}
				}

				// The widest bar is blanked so the next scan finds the second widest, which must
				// be unique.
				bars[widestBarPosition] = int.MinValue + 1;

				// find the second widest bar, which must be unique
				extremeWidth = int.MinValue + 1;
				int rightPosition = -1;
				bool secondUnique = false;
				for ( int j = 0; j < 9; j += 2 )
				{
					if ( bars[j] > extremeWidth )
					{
						extremeWidth = bars[j];
						rightPosition = j;
						secondUnique = true;
					}
					else if ( bars[j] == extremeWidth )
					{
						secondUnique = false;
					}
				}

				if ( !secondUnique )
				{
					if ( tracing )
					{
						Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("ZABlAGMAbwBkAGUAQwBoAGEAcgAoACkAOgAgAG0AYQB4ACAAYgBsAGEAYwBrACAAbgBvAHQAIAB1AG4AaQBxAHUAZQAuAA=="));
					}
					return -1;
				}

				for ( int j = 0; j < 9; ++j )
				{
					bars[j] = 1;
				}

				// Normalizes to exactly three wide elements: the widest space and the two widest
				// bars.
				bars[widestBarPosition] = bars[rightPosition] = bars[leftPosition]
						= 2;
			}
			else
			{
				// all bars are narrow, all spaces but the narrowest are wide
				for ( int j = 0; j < 9; j += 2 )
				{
					bars[j] = 1;
				}

				for ( int j = 1; j < 9; j += 2 )
				{
					if ( j == narrowestSpacePosition )
					{
						bars[j] = 1;
					}
					else
					{
						// extremeWidth still holds the narrowest space width here, so another
						// space equal to it is ambiguous and rejected.
						if ( bars[j] == extremeWidth )
						{
							if ( tracing )
							{
								Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("ZABlAGMAbwBkAGUAQwBoAGEAcgAoACkAOgAgAG0AaQBuACAAdwBoAGkAdABlACAAbgBvAHQAIAB1AG4AaQBxAHUAZQAuAA=="));
							}
							return -1;
						}
						bars[j] = 2;
					}
				}
			}

			sum = 0;
			
			for ( int j = 0; j < 9; ++j )
			{
				// Concatenates the normalized widths as decimal digits; e.g. 1,1,1,2,2,1,2,1,1
				// gives 111221211, the first table entry, so index 0.
				sum = sum * 10 + bars[j];
			}

			object theObject = patternIndex[ sum];

			if ( theObject == null )
			{
				if ( tracing )
				{
					Diagnostics.WriteLine( TextHelpers.DecodeBase64Text("ZABlAGMAbwBkAGUAQwBoAGEAcgAoACkAOgAgAFcASQBMAEQAXwBDAEgAQQBSAEEAQwBUAEUAUgAuAA=="));
				}
				// A well-formed but unlisted shape returns 65535, distinct from -1, which marks
				// rejected widths.
				return 65535;
			}

			int index = (int)theObject;

			return index;
		}

		internal override string ConvertText( string text )
		{
			// Returns null only when checksum enforcement is on, guards are on, and the mod-43
			// test fails.
			if ( !( !enforceChecksum || noGuard || IsChecksumValid( text ) ) )
			{
				return null;
			}

			StringBuilder stringBuilder = new StringBuilder();

			// Number of trailing entries dropped: the stop guard, plus the check character when
			// the checksum is enforced; none without guards.
			int guardOffset;
			if ( enforceChecksum )
			{
				guardOffset = 2;
			}
			else
			{
			  guardOffset = 1;
			}
			
			if ( noGuard )
			{
				guardOffset = 0;
			}

			// Each char of text is read as a character index; the leading guard (39) and any 65535
			// match no branch below and add nothing.
			for ( int i = 0; i < ( text.Length - guardOffset ); ++i )
			{
				int letter = text[i];

				if ( letter < 10 )
				{
					// Indexes 0..9 become '0'..'9', and 10..35 become 'A'..'Z' below.
					stringBuilder.Append( (char)( 0x0030 + letter ) );
				}
				else if ( letter < 36 )
				{
					stringBuilder.Append( (char)( 0x0041 + ( letter
						- 0x000A ) ) ); // use upper-case characters
				}
				else if ( letter == 36 )
				{
					stringBuilder.Append( '-' );
				}
				else if ( letter == 37 )
				{
					stringBuilder.Append( '.' );
				}
				else if ( letter == 38 )
				{
					stringBuilder.Append( ' ' );
				}
				else if ( letter == 40 )
				{
					stringBuilder.Append( '$' );
				}
				else if ( letter == 41 )
				{
					stringBuilder.Append( '/' );
				}
				else if ( letter == 42 )
				{
					stringBuilder.Append( '+' );
				}
				else if ( letter == 43 )
				{
					stringBuilder.Append( '%' );
				}
			}
			return stringBuilder.ToString();
		}
		#endregion  M E T H O D S :------------------------------------------------------
		#endregion P U B L I C :---------------------------------------------------------
		
	}
}
