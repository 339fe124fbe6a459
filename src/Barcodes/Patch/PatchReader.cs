/*
 * Recognizes a seven-run symbol by classing each run as narrow or wide and looking the resulting
 * digit pattern up among six known patterns. CalculateRun slides a seven-run window along a scan
 * line, keeps only windows whose outer neighbours are wide enough compared with the window, and
 * reports each match through CreateEdge. LinkEdges later decodes the runs between two linked edges
 * through the same ToNumeric lookup and passes the code to AddBarCode. The static lookup table is
 * built once, in the static constructor, and shared by all instances.
 */
using Obralio ;
using Obralio.Bars ;
using Bars.Scanning ;
using Diagnostics ;

namespace Barcodes.Patch
{
	internal class PatchReader : SymbolDecoder 
	{
		/// <summary>
		/// Number of runs in one symbol: GetModuleWidth accepts only this run count, and ToNumeric
		/// reads exactly this many widths.
		/// </summary>
		private const int	kMaxPatchHeight = 7;
		private const string kPatchCodeset = "12346T";

		/// <summary>
		/// Each entry writes one pattern as seven decimal digits, 1 for a narrow run and 2 for a
		/// wide one, in the form ToNumeric builds; the entry's position in the array is the code
		/// ToNumeric returns for it.
		/// </summary>
		private static readonly int[] kPatchCodes = {	2121111,
														2111112,
														2111211,
														1121211,
														1111212,
														1121112 } ;
		/// <summary>
		/// Maps each pattern value to its position in kPatchCodes.
		/// </summary>
		private static System.Collections.Hashtable patchCodeIndex = null ;

		// The bars beside the reading window are compared with the window's
		// total width divided by twice this value.
		int quietZoneReducer ;

		// ----------------------------------------------------------------

		internal PatchReader(DecoderDebugger debugger,int quietZoneReducer)
		:	base(debugger)
		{
			// Must be nonzero, since CalculateRun divides the window total by twice this value.
			this.quietZoneReducer = quietZoneReducer ;
		}

		// ----------------------------------------------------------------

		static PatchReader()
		{
			patchCodeIndex = new System.Collections.Hashtable() ;
			for (int i = 0 ; i < kPatchCodes.Length ; i++)
				PatchReader.patchCodeIndex[PatchReader.kPatchCodes[i]] = i ;
		}

		// ----------------------------------------------------------------

		internal override Symbologies GetSymbology()
		{
			return Symbologies.Patch ;
		}

		// ----------------------------------------------------------------

		internal override int GetModuleWidth( int runCount )
		{
			// Returns 1 only for exactly seven runs and -1 for any other count.
			return (runCount != kMaxPatchHeight) ? -1 : 1 ;
		}

		// ----------------------------------------------------------------

		internal override bool HasQuietZone() { return false ; }

		// ----------------------------------------------------------------

		internal override double GetBarUnit()
		{
			return 1.0 ;
		}

		// ----------------------------------------------------------------

		internal override double GetSpaceUnit()
		{
			return 1.0 ;
		}

		// ----------------------------------------------------------------

		internal override int CalculateRun(
			int			xOffset, 				int		yOffset, 
			int			runCount,				int[]	barWidths,
			int			direction,				int		threshold)
		{
			// The first loop sums the seven widths starting at lastElement, which is 3 instead of
			// 1 when the first width is zero; for example, widths 10,5,10,5,5,5,5 from there give
			// maxElement 45.
			int maxElement = 0 ;
			int lastElement ;
			int i ;
			for (
				lastElement = barWidths[0] == 0 ? 3 : 1,
				maxElement = barWidths[lastElement],
				i = 1 ;
				i < kMaxPatchHeight ;
				maxElement += barWidths[lastElement + i],
				i++ )
				;

			int maxBarWidth = int.MaxValue ;
			int quietZoneCheck = 2 * this.quietZoneReducer ;

			// Steps two runs at a time, so every window starts on the same parity as lastElement;
			// after the body subtracts the two leftmost widths, the increment adds the two widths
			// that now end the window, so maxElement stays the total of the seven widths from i.
			for (i = lastElement ;
				i + kMaxPatchHeight <= runCount ;
				i += 2,
				maxElement += barWidths[i + 5] + barWidths[i + 6]
				)
			{
				// A window counts only if each neighbour is at the end of the line or wider than
				// the window total over twice quietZoneReducer; with a reducer of 2 and a total of
				// 48, both neighbours must exceed 12.
				if (
					(i == 1 || barWidths[i - 1] > maxElement / quietZoneCheck) &&
					(i + kMaxPatchHeight == runCount - 1 || barWidths[i + kMaxPatchHeight] > maxElement / quietZoneCheck)
					)
				{
					int charCode = this.ToNumeric( barWidths, i, kMaxPatchHeight, kMaxPatchHeight + 5 ) ;
					
					if (charCode != -1)
					{
						// Each match is registered twice, once with the flag true and once with it
						// false; maxBarWidth ends as the smallest matched window total, or
						// int.MaxValue if no window matched.
						this.CreateEdge(
							xOffset, yOffset,
							barWidths, i, kMaxPatchHeight,
							direction, charCode, true, threshold ) ;
						if (maxElement < maxBarWidth)
							maxBarWidth = maxElement ;
						
						this.CreateEdge(
							xOffset, yOffset,
							barWidths, i, kMaxPatchHeight,
							direction, charCode, false, threshold ) ;	
						if (maxElement < maxBarWidth)
							maxBarWidth = maxElement ;
					}
				}
				maxElement -= barWidths[i] + barWidths[i + 1] ;
			}

			return maxBarWidth ;
		}

		// ----------------------------------------------------------------

		internal override bool LinkEdges(
			int					runCount,
			int[]				barWidths,
			BarEdge				leftCandidate,
			BarEdge				rightCandidate )
		{
			// Decodes the first seven widths; a recognized code is wrapped in a one-item list for
			// AddBarCode, and an unrecognized pattern makes the link fail.
			int charCode = this.ToNumeric( barWidths, 0, kMaxPatchHeight, kMaxPatchHeight + 5 ) ;
			if (charCode != -1)
			{
				System.Collections.ArrayList widths = new System.Collections.ArrayList( 1 ) ;
				widths.Add( charCode ) ;
				base.AddBarCode( widths, -1, -1, leftCandidate, rightCandidate ) ;
				return true ;
			}
			return false ;
		}

		// ----------------------------------------------------------------

		/// <summary>
		/// Converts the bar pattern into a numeric code by assigning 1 to narrow
		/// elements and 2 to wide ones; elements far too narrow or too wide give -1.
		/// The code is then looked up in the Hashtable patchCodeIndex, and the
		/// value -1 is returned if it was not found.
		/// </summary>
		private int ToNumeric( int[] barWidths, int startIndex, int span, int fingerprintIndex )
		{
			int total = 0 ;
			for (int i = 0 ; i < span ; i++)
				total += barWidths[startIndex + i] ;

			// Windows totalling under 40 are rejected as too small to classify.
			if (total >= 40)
			{
				// Divides by one less than span, which lifts the narrow/wide threshold above the
				// plain mean; widths 10,5,10,5,5,5,5 total 45, giving 7, so 10 becomes 2 and 5
				// becomes 1, and 2121111 maps to code 0.
				int averageBarWidth = total / (span - 1) ;
				int result = 0 ;
				for (int i = 0 ; i < span ; i++)
				{
					result *= 10 ;
					if (barWidths[startIndex + i] < averageBarWidth / 4)
						return -1 ;
					else if (barWidths[startIndex + i] <= averageBarWidth)
						++result ;
					else if (barWidths[startIndex + i] <= averageBarWidth * 4)
						result += 2 ;
					else
						return -1 ;
				}

				// Digit patterns absent from the table give -1 even when every width was classed.
				object patchCode = PatchReader.patchCodeIndex[result] ;
				if (patchCode == null)
					return -1 ;
				return (int) patchCode ;
			}
			return -1 ;
		}

		// ----------------------------------------------------------------

		internal override string ConvertText( string text )
		{
			// Appends, to a decoded prefix, the character of a decoded table at the position given
			// by the numeric value of text's first character; an empty text throws.
			return TextHelpers.DecodeBase64Text("UABhAHQAYwBoACAA") + TextHelpers.DecodeBase64Text("MQAyADMANAA2AFQA")[text[0]] ;
		}

		// ----------------------------------------------------------------

	}

}
