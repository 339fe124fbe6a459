/*
 * Decodes height-modulated (Postnet, Planet) and four-state (Rm4scc, AustraliaPost,
 * IntelligentMail) postal bar patterns from pixel intensities read through a BarReader.
 * CalculateRun slides an eight-run window along a scan line and creates candidate start and stop
 * edges where a regular bar pattern meets a wide gap. LinkEdges takes a pair of edges and grows
 * their bounds. It then counts dark pixels across the symbol into one profile, or two for
 * four-state symbols. FindPeaks reduces each profile to one peak per bar, and GetModuleWidth
 * checks the bar count before the symbology's decoder turns peak heights into text. A successful
 * decode adds a BarCode to the list from GetBarCodes and returns true; any failed check returns
 * false and adds nothing.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using Obralio.Bars;
using Bars.Scanning;
using App.Barcodes.Polynomials;
using App.Statistics.Regression;

namespace Barcodes {

	/// <summary>
	/// One instance serves one symbology, fixed at construction; nearly every step branches on it,
	/// and GetSymbology reports it on each BarCode produced.
	/// </summary>
	internal class BarcodeDecoder :
		SymbolDecoder {

		// Per bar: the character and bit set by one half of the bar, then the character and bit set by the other half.
		private static byte [,] barMap = new byte[65, 4] {
                                     { 72, 2, 69, 3 },
                                     { 66, 10, 65, 0 },
                                     { 74, 12, 67, 8 },
                                     { 70, 5, 71, 11 },
                                     { 73, 9, 68, 1 },
                                     { 65, 1, 70, 12 },
                                     { 67, 5, 66, 8 },
                                     { 69, 4, 74, 11 },
                                     { 71, 3, 73, 10 },
                                     { 68, 9, 72, 6 },
                                     { 70, 11, 66, 4 },
                                     { 73, 5, 67, 12 },
                                     { 74, 10, 65, 2 },
                                     { 72, 1, 71, 7 },
                                     { 68, 6, 69, 9 },
                                     { 65, 3, 73, 6 },
                                     { 71, 4, 67, 7 },
                                     { 66, 1, 74, 9 },
                                     { 72, 10, 70, 2 },
                                     { 69, 0, 68, 8 },
                                     { 71, 2, 65, 4 },
                                     { 73, 11, 66, 0 },
                                     { 74, 8, 68, 12 },
                                     { 67, 6, 72, 7 },
                                     { 70, 1, 69, 10 },
                                     { 66, 12, 71, 9 },
                                     { 72, 3, 73, 0 },
                                     { 70, 8, 74, 7 },
                                     { 69, 6, 67, 10 },
                                     { 68, 4, 65, 5 },
                                     { 73, 4, 70, 7 },
                                     { 72, 11, 66, 9 },
                                     { 71, 0, 74, 6 },
                                     { 65, 6, 69, 8 },
                                     { 67, 1, 68, 2 },
                                     { 70, 9, 73, 12 },
                                     { 69, 11, 71, 1 },
                                     { 74, 5, 72, 4 },
                                     { 68, 3, 66, 2 },
                                     { 65, 7, 67, 0 },
                                     { 66, 3, 69, 1 },
                                     { 71, 10, 68, 5 },
                                     { 73, 7, 74, 4 },
                                     { 67, 11, 70, 6 },
                                     { 65, 8, 72, 12 },
                                     { 69, 2, 73, 1 },
                                     { 70, 10, 68, 0 },
                                     { 74, 3, 65, 9 },
                                     { 71, 5, 67, 4 },
                                     { 72, 8, 66, 7 },
                                     { 70, 0, 69, 5 },
                                     { 67, 3, 65, 10 },
                                     { 71, 12, 74, 2 },
                                     { 68, 11, 66, 6 },
                                     { 73, 8, 72, 9 },
                                     { 70, 4, 65, 11 },
                                     { 66, 5, 67, 2 },
                                     { 74, 1, 69, 12 },
                                     { 73, 3, 71, 6 },
                                     { 72, 0, 68, 7 },
                                     { 69, 7, 72, 5 },
                                     { 65, 12, 66, 11 },
                                     { 67, 9, 74, 0 },
                                     { 71, 8, 70, 3 },
                                     { 68, 10, 73, 2 }
                                 };
		private ArrayList barCodes;
		private Obralio.Bars.Symbologies symbology;
		/// <summary>
		/// Doubled to form the divisor in CalculateRun's quiet-zone tests, so a larger value
		/// accepts narrower gaps; a value of zero would make that division fail.
		/// </summary>
		private int quietZoneReducer;
		private BarReader reader;
		/// <summary>
		/// Selects how DecodeAustraliaPost reads the customer field of 52- and 67-bar symbols; it
		/// must be non-null when such a symbol is decoded, because Equals is called on it.
		/// </summary>
		private string customerTable;
		/// <summary>
		/// 64 characters indexed by a 6-bit value built from three four-state bars as 16a + 4b + c,
		/// used by one of the customer field readings.
		/// </summary>
		private char[] customerChars = new char[] { 'A', 'B', 'C', ' ', 'D', 'E', 'F', '#', 
											  'G', 'H', 'I', 'a', 'b', 'c', 'd', 'e', 
											  'J', 'K', 'L', 'f', 'M', 'N', 'O', 'g', 
											  'P', 'Q', 'R', 'h', 'i', 'j', 'k', 'l', 
											  'S', 'T', 'U', 'm', 'V', 'W', 'X', 'n', 
											  'Y', 'Z', '0', 'o', 'p', 'q', 'r', 's', 
											  '1', '2', '3', 't', '4', '5', '6', 'u', 
											  '7', '8', '9', 'v', 'w', 'x', 'y', 'z'};
		

		/// <summary>
		/// parser supplies pixel intensities and line traces for every later step; ozTable becomes
		/// customerTable.
		/// </summary>
		internal BarcodeDecoder( Diagnostics.DecoderDebugger debugger, Obralio.Bars.Symbologies symbolType, 
			int quietZoneReducer, BarReader parser, string ozTable ) : base( debugger ) {

			symbology = symbolType;
			barCodes = new ArrayList();
			this.quietZoneReducer = quietZoneReducer;
			reader = parser;
			customerTable = ozTable;
		}

		// SymbolDecoder implementation
		internal override Obralio.Bars.Symbologies GetSymbology() {
			return symbology;
		}

		/// <summary>
		/// The base decoder is told that every symbol here needs a quiet zone and strict edges; bar
		/// and space units are left at 0.
		/// </summary>
		internal override bool HasQuietZone() {
			return true;
		}

		internal override double GetBarUnit() {
			return 0;
		}

		internal override double GetSpaceUnit() {
			return 0;
		}

		internal override bool IsStrictEdges() {
			return true;
		}

		/// <summary>
		/// The argument is a run count: N bars with a space between each pair give 2N - 1 runs, so
		/// 63 is a 32-bar Postnet symbol and 129 a 65-bar IntelligentMail symbol. Any count not
		/// listed for the symbology returns -1, which LinkEdges and ScanProfiles treat as a
		/// rejected bar count.
		/// </summary>
		internal override int GetModuleWidth( int Length ) {
			if ( symbology == Obralio.Bars.Symbologies.Postnet ) {
				if ( Length == 63 )
					return 6;
				else if ( Length == 103 )
					return 10;
				else if ( Length == 123 )
					return 12;
				else
					return -1;
			} else
			if ( symbology == Obralio.Bars.Symbologies.Planet ) {
				if ( Length == 123 )
					return 12;
				else if ( Length == 143 )
					return 14;
				else
					return -1;
			} else
			if ( symbology == Obralio.Bars.Symbologies.Rm4scc ) {
				if ( Length == 67 )
					return 8;
				else if ( Length == 75 )
					return 9;
				else if ( Length == 83 )
					return 10;
				else
					return -1;
			} else
			if ( symbology == Obralio.Bars.Symbologies.AustraliaPost ) {
				if ( Length == 73 )
					return 8;
				else if ( Length == 103 )
					return 9;
				else if ( Length == 133 )
					return 10;
				else
					return -1;
			} else
			if ( symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
				if ( Length == 129 )
					return 32;
				else
					return -1;
			} else
				return -1;
		}
		
		internal override string ConvertText( string str ) {
			return str;
		}
		
		/// <summary>
		/// runs holds alternating bar and space widths along a scan line; when runs[0] is 0 the
		/// window starts at 3 instead of 1. The window slides two runs at a time, so it stays on
		/// odd indexes, and total_width is kept as a running sum rather than recomputed. Returns a
		/// matched window's total_width / 8, or int.MaxValue when no window matched.
		/// </summary>
		internal override int CalculateRun( int x, int y, int runCount, int[] runs, int direction, int threshold ) {
			int start = 1;
			if ( runs[0] == 0 ) {
				start = 3;
			}
			
			int total_width = 0;
			for ( int i = 0; i < 8; i++ ) {
				total_width += runs[start + i];
			}

			int elementWidth = int.MaxValue;
			// With quietZoneReducer 1 the divisor is 2, so for a window with total_width 80 the
			// gap beside it must exceed 40.
			int quietZoneDivisor = 2 * this.quietZoneReducer;
			while ( start + 8 <= runCount ) {
				// Start edge: the run before the window is wide, or the window sits at the line's
				// start, and the run after it is narrower than a quarter of the window.
				if ( ( start == 1 || runs[start - 1] > total_width / quietZoneDivisor ) && runs[start + 8] < total_width / 4 ) {
					int edgeType = this.CheckCharacter( runs, start, 8, 0 );
					if ( edgeType > 0 ) {
						this.CreateEdge( x, y, runs, start, 8, direction, edgeType, true, threshold );
						if ( total_width < elementWidth ) {
							elementWidth = total_width / 8;
						}
					}
				}
				// Stop edge: the run before the window is narrow, and the run after the ninth run
				// is wide or is the line's last run; CreateEdge then gets nine runs and false.
				if ( runs[start - 1] < total_width / 4 &&
					 ( start + 9 == runCount - 1 || runs[start + 9] > ( total_width + runs[start + 8] ) / quietZoneDivisor ) ) {
					int edgeType = this.CheckCharacter( runs, start, 9, 0 );
					if ( edgeType > 0 ) {
						this.CreateEdge( x, y, runs, start, 9, direction, edgeType, false, threshold );
						if ( total_width < elementWidth ) {
							elementWidth = total_width / 8;
						}
					}
				}
				// Drops the window's first pair and adds the next pair; after start += 2 the added
				// runs are start + 6 and start + 7, the new window's last two.
				total_width -= ( runs[start] + runs[start + 1] );
				start += 2;
				total_width += ( runs[start + 8 - 2] + runs[start + 8 - 1] );
			}
			return elementWidth;
		}

		/// <summary>
		/// Returns 1 when the eight runs from start look like evenly spaced bars, else 0. Example:
		/// totalWidth 64 gives minPair 14 and maxPair 22, so each two-run sum must be 15 to 21 and
		/// each single run at most 12; eight runs of 8 pass.
		/// </summary>
		private int CheckCharacter( int[] runs, int start, int length, int none ) {
			int pair0 = runs[start] + runs[start + 1];
			int pair2 = runs[start + 2] + runs[start + 3];
			int pair4 = runs[start + 4] + runs[start + 5];
			int pair6 = runs[start + 6] + runs[start + 7];
			int totalWidth = pair0 + pair2 + pair4 + pair6;
			
			// No single bar or space may be wider than a fifth of the whole character.
			int i = start;
			while ( i < start + 8 ) {
				if ( runs [ i ] > ( totalWidth / 5 ) ) {
					return 0;
				}
				i++;
			}
			// The odd pairs catch skew the even pairs miss: runs 12,4,4,12,12,4,4,12 give even
			// pairs of 16 each but an odd pair of 8, which fails.
			int pair1 = ( runs[start + 1] + runs[start + 2] );
			int pair3 = ( runs[start + 3] + runs[start + 4] );
			int pair5 = ( runs[start + 5] + runs[start + 6] );
			int minPair = totalWidth * 7 / 32;
			int maxPair = totalWidth * 11 / 32;

			// Every pair of neighbouring runs must lie between 7/32 and 11/32 of the character width.
			return pair0 < maxPair && pair0 > minPair &&
				   pair2 < maxPair && pair2 > minPair &&
				   pair4 < maxPair && pair4 > minPair &&
				   pair6 < maxPair && pair6 > minPair &&
				   pair1 < maxPair && pair1 > minPair &&
				   pair3 < maxPair && pair3 > minPair &&
				   pair5 < maxPair && pair5 > minPair ? 1 : 0;
		}

		/// <summary>
		/// Does the same job as LinkEdges with simpler sampling: both rectangles grow by twice
		/// their size in fixed directions, and each profile slot counts dark pixels on one straight
		/// line across the symbol. Decoded text is added for Postnet, Planet, Rm4scc and
		/// AustraliaPost.
		/// </summary>
		internal bool ScanProfiles( int find, int[] runs, BarEdge edge1, BarEdge edge2 ) {
			int num = edge1.GetThreshold();
			int num2 = edge2.GetThreshold();
			int threshold = num;
			bool equalAddr = ( num == num2 );
			bool fourState = this.symbology == Obralio.Bars.Symbologies.Rm4scc ||
				this.symbology == Obralio.Bars.Symbologies.AustraliaPost ||
				this.symbology == Obralio.Bars.Symbologies.IntelligentMail;

			Rectangle rectangle = new Rectangle( edge1.GetBounds().X,
									   edge1.GetBounds().Y,
									   edge1.GetBounds().Width,
									   edge1.GetBounds().Height );
			Rectangle rectangle2 = new Rectangle( edge2.GetBounds().X,
									    edge2.GetBounds().Y,
									    edge2.GetBounds().Width,
									    edge2.GetBounds().Height );
			int[] sizes;
			int[] sizes2 = null;

			Rectangle arectangle = Rectangle.Empty;
			Rectangle arectangle2 = Rectangle.Empty;
			int num3 = edge1.GetOrientation();
			// At 90 and 270 the profile runs along x and each slot counts a vertical line; at the
			// other orientations it runs along y and counts a horizontal line.
			if ( num3 == 90 || num3 == 270 ) {
				int num5 = 2 * rectangle.Height;
				// For four-state symbols, arectangle keeps the original bounds and grows to the
				// other side: at 90 rectangle grows upward and arectangle downward, and at 270 the
				// reverse, giving one band per half of the bars.
				if ( fourState ) {
					arectangle  = new Rectangle( rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height );
					arectangle2 = new Rectangle( rectangle2.X, rectangle2.Y, rectangle2.Width, rectangle2.Height );
				}
				if ( num3 == 90 ) {
					rectangle.Y -= num5;
				}
				rectangle.Height += num5;
				if ( fourState ) {
					arectangle.Height += num5;
					if ( num3 == 270 ) {
						arectangle.Y -= num5;
					}
				}
				num5 = 2 * rectangle2.Height;
				if ( num3 == 90 ) {
					rectangle2.Y -= num5;
				}
				rectangle2.Height += num5;
				if ( fourState ) {
					arectangle2.Height += num5;
					if ( num3 == 270 ) {
						arectangle2.Y -= num5;
					}
				}
				int num6 = rectangle.X;
				if ( num3 == 270 ) {
					num6 += rectangle.Width;
				}
				// One slot per column, from edge1's left side to edge2's right side plus 2.
				int num7 = Math.Abs( ( rectangle2.X + rectangle2.Width ) - rectangle.X ) + 2;
				// The extra slot past the last sampled column stays zero, which lets FindPeaks
				// close a bar that touches the far end.
				sizes = new int[num7 + 1];
				if ( fourState ) {
					sizes2 = new int[num7 + 1];
				}

				// Line bounds and threshold are blended linearly: at num9 0 they are edge1's, and
				// they move toward edge2's as num9 nears num7. Example: thresholds 100 and 60 with
				// num7 40 give 60 + 40 * 30 / 40 = 90 at num9 10.
				for ( int num9 = 0; num9 < num7; num9++ ) {
					if ( !equalAddr ) {
						threshold = num2 + ( ( num - num2 ) * ( num7 - num9 ) ) / num7;
					}
					// At 90 the columns advance rightward from edge1's left side; at 270 they go
					// leftward from its right side.
					int column = num6 + ( ( num3 == 90 ) ? num9 : -num9 );

					int l = rectangle2.Y + ( ( rectangle.Y - rectangle2.Y ) * ( num7 - num9 ) ) / num7;
					int m = ( rectangle2.Y + rectangle2.Height ) +
						( ( rectangle.Y + rectangle.Height - rectangle2.Y - rectangle2.Height ) * ( num7 - num9 ) ) / num7;
					for ( int num12 = l; num12 < m; num12++ ) {
						if ( this.reader.GetSafeIntensity( column, num12 ) < threshold ) {
							sizes[num9]++;
						}
					}

					if ( fourState ) {
						l = arectangle2.Y + ( ( arectangle.Y - arectangle2.Y ) * ( num7 - num9 ) ) / num7;
						m = ( arectangle2.Y + arectangle2.Height ) +
							( ( arectangle.Y + arectangle.Height - arectangle2.Y - arectangle2.Height ) * ( num7 - num9 ) ) / num7;
						for ( int num12 = l; num12 < m; num12++ ) {
							if ( this.reader.GetSafeIntensity( column, num12 ) < threshold ) {
								sizes2[num9]++;
							}
						}
					}
				}
			} else {
				int num5 = 2 * rectangle.Width;
				if ( fourState ) {
					arectangle  = new Rectangle( rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height );
					arectangle2 = new Rectangle( rectangle2.X, rectangle2.Y, rectangle2.Width, rectangle2.Height );
				}
				if ( num3 == 360 ) {
					rectangle.X -= num5;
				}
				rectangle.Width += num5;
				if ( fourState ) {
					arectangle.Width += num5;
					if ( num3 == 180 ) {
						arectangle.X -= num5;
					}
				}
				num5 = 2 * rectangle2.Width;
				if ( num3 == 360 ) {
					rectangle2.X -= num5;
				}
				rectangle2.Width += num5;
				if ( fourState ) {
					arectangle2.Width += num5;
					if ( num3 == 180 ) {
						arectangle2.X -= num5;
					}
				}
				int num8 = rectangle.Y;
				if ( num3 == 360 ) {
					num8 += rectangle.Height;
				}
				int num7 = Math.Abs( ( rectangle2.Y + rectangle2.Height ) - rectangle.Y ) + 2;
				sizes = new int[num7 + 1];
				if ( fourState ) {
					sizes2 = new int[num7 + 1];
				}

				for ( int num15 = 0; num15 < num7; num15++ ) {
					if ( !equalAddr ) {
						threshold = num2 + ( ( num - num2 ) * ( num7 - num15 ) ) / num7;
					}
					int row = num8 + ( ( num3 == 360 ) ? -num15 : num15 );

					int min = rectangle2.X + ( ( rectangle.X - rectangle2.X ) * ( num7 - num15 ) ) / num7;
					int max = ( rectangle2.X + rectangle2.Width ) +
						( ( rectangle.X + rectangle.Width - rectangle2.X - rectangle2.Width ) * ( num7 - num15 ) ) / num7;
					for ( int num11 = min; num11 < max; num11++ ) {
						if ( this.reader.GetSafeIntensity( num11, row ) < threshold ) {
							sizes[num15]++;
						}
					}

					if ( fourState ) {
						min = arectangle2.X + ( ( arectangle.X - arectangle2.X ) * ( num7 - num15 ) ) / num7;
						max = ( arectangle2.X + arectangle2.Width ) +
							( ( arectangle.X + arectangle.Width - arectangle2.X - arectangle2.Width ) * ( num7 - num15 ) ) / num7;
						for ( int num11 = min; num11 < max; num11++ ) {
							if ( this.reader.GetSafeIntensity( num11, row ) < threshold ) {
								sizes2[num15]++;
							}
						}
					}
				}
			}

			// The arrays hold one more than the largest bar count allowed, so FindPeaks can record
			// a single surplus peak, which GetModuleWidth then rejects.
			int num10 = this.GetPeakCapacity();
			int[] numArray4 = new int[num10 + 1];
			int[] numArray5 = new int[num10 + 1];
			int index;
			if ( !this.FindPeaks( sizes, numArray4, numArray5, out index ) ) {
				return false;
			}
			// index bars imply index * 2 - 1 runs; a count that is not listed ends the decode.
			if ( this.GetModuleWidth( index * 2 - 1 ) == -1 ) {
				return false;
			}

			int[] numArray6 = null;
			int num30 = 0;
			if ( fourState ) {
				int[] positions2 = new int[num10 + 1];
				numArray6 = new int[num10 + 1];
				if ( !this.FindPeaks( sizes2, positions2, numArray6, out num30 ) ) {
					return false;
				}
				if ( this.GetModuleWidth( num30 * 2 - 1 ) == -1 ) {
					return false;
				}
			}

			StringBuilder builder1 = new StringBuilder();
			if ( ( this.symbology == Obralio.Bars.Symbologies.Postnet ) || ( this.symbology == Obralio.Bars.Symbologies.Planet ) ) {
				if ( !this.DecodeHeightModulated( numArray5, index, builder1 ) ) {
					return false;
				}
			} else if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ) {
				if ( !this.DecodeRoyalMail( numArray5, numArray6, index, builder1 ) ) {
					return false;
				}
			} else if ( this.symbology == Obralio.Bars.Symbologies.AustraliaPost ) {
				// Both profiles must show the same number of bars, so that peaks can be paired bar
				// by bar.
				if ( num30 != index ) {
					return false;
				}
				// Reference level: the mean of the first two and last two peaks of the second
				// profile, interpolated for each bar so the level follows a steady change across
				// the symbol.
				int num53 = ( numArray6[0] + numArray6[1] ) / 2;
				int num54 = ( numArray6[index - 1] + numArray6[index - 2] ) / 2;
				int[] numArray7 = new int[index];
				for ( int num31 = 0; num31 < index; num31++ ) {
					int num55 = ( ( num53 * ( index - num31 ) ) + ( num54 * num31 ) ) / index;
					// The state is 3 when neither profile is above the level, 2 when only the
					// second is, 1 when only the first is, and 0 when both are.
					int num56 = 3;
					if ( numArray5[num31] > num55 ) {
						num56 -= 2;
					}
					if ( numArray6[num31] > num55 ) {
						num56--;
					}
					numArray7[num31] = num56;
				}
				builder1 = this.DecodeAustraliaPost( numArray7 );
				if ( builder1 == null ) {
					return false;
				}
			}
			ArrayList array1 = this.GetBarCodes();
			array1.Add( new Obralio.Bars.BarCode( builder1.ToString(), -1, -1, edge1, edge2, this.GetSymbology(), this.Diagnostics ) );
			return true;
		}

		/// <summary>
		/// Pairs a start edge with a stop edge and tries to decode the symbol between them. The
		/// order matters: bounds are grown first, then the profiles are filled, and then peaks are
		/// found and the bar count is checked for every profile before any decoding starts.
		/// </summary>
		internal override bool LinkEdges( int runCount, int[] runs, BarEdge edge1, BarEdge edge2 ) {
			int startThreshold = edge1.GetThreshold();
			int endThreshold = edge2.GetThreshold();
			int threshold = startThreshold;
			bool sameThreshold = ( startThreshold == endThreshold );
			int orientation = edge1.GetOrientation();

			Rectangle rectangle = new Rectangle( edge1.GetBounds().X,
									   edge1.GetBounds().Y,
									   edge1.GetBounds().Width,
									   edge1.GetBounds().Height );
			Rectangle rectangle2 = new Rectangle( edge2.GetBounds().X,
									    edge2.GetBounds().Y,
									    edge2.GetBounds().Width,
									    edge2.GetBounds().Height );
			// Fails only when the IntelligentMail search finds no clear line on both sides within
			// its limit; for the other symbologies this step always succeeds.
			if ( !this.ExtendBounds( ref rectangle, ref rectangle2, orientation, runs, startThreshold, endThreshold ) ) {
				return false;
			}

			int[] sizes;
			int[] sizes2 = null;
			bool fourState = this.symbology == Obralio.Bars.Symbologies.Rm4scc ||
				this.symbology == Obralio.Bars.Symbologies.AustraliaPost ||
				this.symbology == Obralio.Bars.Symbologies.IntelligentMail;

			if ( orientation == 90 || orientation == 270 ) {
				int startColumn = rectangle.X;
				if ( orientation == 270 ) {
					startColumn += rectangle.Width;
				}
				int span = Rectangle.Union( rectangle, rectangle2 ).Width + 2; // from the outer side of one edge to that of the other, at 90 or 270
				sizes = new int[span + 1];
				if ( fourState ) {
					sizes2 = new int[span + 1];
				}

				double slope = 0;
				double intercept = 0;
				if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
					// Fit the centre line of the bars so slanted symbols split into halves correctly.
					LinearRegression centreLine = new LinearRegression();
					for ( int i = 0; i < span; i++ ) {
						if ( !sameThreshold ) {
							threshold = endThreshold + ( ( startThreshold - endThreshold ) * ( span - i ) ) / span;
						}
						int min = rectangle2.Y + ( ( rectangle.Y - rectangle2.Y ) * ( span - i ) ) / span;
						int max = ( rectangle2.Y + rectangle2.Height ) + 
							( ( rectangle.Y + rectangle.Height - rectangle2.Y - rectangle2.Height ) * ( span - i ) ) / span;
						for ( int j = min; j < max; j++ ) {
							if ( this.reader.GetSafeIntensity( startColumn + ( ( orientation == 90 ) ? i : -i ), j ) < threshold ) {
								// Every dark pixel becomes a sample (i, j), so the fitted line
								// runs through the middle of the dark mass and follows any slant
								// of the symbol.
								centreLine.Add( i, j );
							}
						}
					}

					slope = centreLine.GetSlope();
					intercept = centreLine.GetIntercept();
				}

				for ( int position = 0; position < span; position++ ) {
					if ( !sameThreshold ) {
						threshold = endThreshold + ( ( startThreshold - endThreshold ) * ( span - position ) ) / span;
					}

					int min = rectangle2.Y + ( ( rectangle.Y - rectangle2.Y ) * ( span - position ) ) / span;
					int max = ( rectangle2.Y + rectangle2.Height ) +
						( ( rectangle.Y + rectangle.Height - rectangle2.Y - rectangle2.Height ) * ( span - position ) ) / span;

					// Pixels before middle go into sizes and the rest into sizes2. For two-state
					// symbols middle is -int.MaxValue, no y equals it, and everything lands in
					// sizes. Four-state symbols split at the midpoint of the line, and
					// IntelligentMail splits at the fitted centre line.
					int middle = fourState ? ( ( min + max ) / 2 ) : -int.MaxValue;
					if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						middle = (int)( ( slope * position ) + intercept );
					}

					int[] profile = sizes;
					for ( int y = min; y < max; y++ ) {
						if ( y == middle ) {
							profile = sizes2;
						}
						if ( this.reader.GetSafeIntensity( startColumn + ( ( orientation == 90 ) ? position : -position ), y ) < threshold ) {
							// For IntelligentMail the slot shifts by the slope times the distance
							// from the centre line, so pixels of one slanted bar land in one slot;
							// with slope 0 the slot is position. Slots outside the profile are
							// dropped.
							int slot = position + (int)( ( y - middle ) * slope );
							if ( slot >= 0 && slot <= profile.Length - 1 ) {
								profile[slot]++;
							}
						}
					}
				}

				if ( orientation == 270 && fourState ) {
					int[] swap = sizes;
					sizes = sizes2;
					sizes2 = swap;
				}
			} else {
				int startRow = rectangle.Y;
				if ( orientation == 360 ) {
					startRow += rectangle.Height;
				}
				int span = Rectangle.Union( rectangle, rectangle2 ).Height + 2; // the same at 180 or 360
				sizes = new int[span + 1];
				if ( fourState ) {
					sizes2 = new int[span + 1];
				}

				double slope = 0;
				double intercept = 0;
				if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
					// Fit the centre line of the bars so slanted symbols split into halves correctly.
					LinearRegression centreLine = new LinearRegression();
					for ( int i = 0; i < span; i++ ) {
						if ( !sameThreshold ) {
							threshold = endThreshold + ( ( startThreshold - endThreshold ) * ( span - i ) ) / span;
						}
						int min = rectangle2.X + ( ( rectangle.X - rectangle2.X ) * ( span - i ) ) / span;
						int max = ( rectangle2.X + rectangle2.Width ) + 
							( ( rectangle.X + rectangle.Width - rectangle2.X - rectangle2.Width ) * ( span - i ) ) / span;
						for ( int j = min; j < max; j++ ) {
							if ( this.reader.GetSafeIntensity( j, startRow + ( ( orientation == 180 ) ? i : -i ) ) < threshold ) {
								centreLine.Add( i, j );
							}
						}
					}

					slope = centreLine.GetSlope();
					intercept = centreLine.GetIntercept();
				}

				for ( int position = 0; position < span; position++ ) {
					if ( !sameThreshold ) {
						threshold = endThreshold + ( ( startThreshold - endThreshold ) * ( span - position ) ) / span;
					}

					int min = rectangle2.X + ( ( rectangle.X - rectangle2.X ) * ( span - position ) ) / span;
					int max = ( rectangle2.X + rectangle2.Width ) + 
							( ( rectangle.X + rectangle.Width - rectangle2.X - rectangle2.Width ) * ( span - position ) ) / span;

					int middle = fourState ? ( ( min + max ) / 2 ) : -int.MaxValue;
					if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						middle = (int)( ( slope * position ) + intercept );
					}

					int[] profile = sizes;
					// Here x runs from max down to min + 1, so pixels on the higher-x side of
					// middle go into sizes; the slot is always position, with no slant correction.
					for ( int x = max; x > min; x-- ) {
						if ( x == middle ) {
							profile = sizes2;
						}
						if ( this.reader.GetSafeIntensity( x, startRow + ( ( orientation == 360 ) ? -position : position ) ) < threshold ) {
							profile[position]++;
						}
					}
				}

				if ( orientation == 360 && fourState ) {
					int[] swap = sizes;
					sizes = sizes2;
					sizes2 = swap;
				}
			}

			int capacity = this.GetPeakCapacity();
			int[] positions = new int[capacity + 1];
			int[] heights = new int[capacity + 1];
			int index;
			if ( !this.FindPeaks( sizes, positions, heights, out index ) ) {
				return false;
			}
			if ( this.GetModuleWidth( index * 2 - 1 ) == -1 ) {
				return false;
			}

			int[] heights2 = null;
			int count2 = 0;
			if ( fourState ) {
				int[] positions2 = new int[capacity + 1];
				heights2 = new int[capacity + 1];
				if ( !this.FindPeaks( sizes2, positions2, heights2, out count2 ) ) {
					return false;
				}
				if ( this.GetModuleWidth( count2 * 2 - 1 ) == -1 ) {
					return false;
				}
			}

			StringBuilder builder1 = new StringBuilder();
			if ( ( this.symbology == Obralio.Bars.Symbologies.Postnet ) || ( this.symbology == Obralio.Bars.Symbologies.Planet ) ) {
				if ( !this.DecodeHeightModulated( heights, index, builder1 ) ) {
					return false;
				}
			} else if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ) {
				if ( !this.DecodeRoyalMail( heights, heights2, index, builder1 ) ) {
					return false;
				}
			} else if ( this.symbology == Obralio.Bars.Symbologies.AustraliaPost ) {
				if ( count2 != index ) {
					return false;
				}
				// Unlike ScanProfiles, each profile gets its own level here: the first uses the
				// mean of its end peaks, and the second uses 1.5 times its own mean, because the
				// sum is multiplied by 3/4.
				int startLevel = ( heights[0] + heights[1] ) / 2;
				int endLevel = ( heights[index - 1] + heights[index - 2] ) / 2;
				int startLevel2 = ( heights2[0] + heights2[1] ) * 3 / 4;
				int endLevel2 = ( heights2[index - 1] + heights2[index - 2] ) * 3 / 4;
				int[] states = new int[index];
				for ( int bar = 0; bar < index; bar++ ) {
					int level = ( ( startLevel * ( index - bar ) ) + ( endLevel * bar ) ) / index;
					int level2 = ( ( startLevel2 * ( index - bar ) ) + ( endLevel2 * bar ) ) / index;
					int state = 3;
					if ( heights[bar] > level ) {
						state -= 2;
					}
					if ( heights2[bar] > level2 ) {
						state--;
					}
					states[bar] = state;
				}
				builder1 = this.DecodeAustraliaPost( states );
				if ( builder1 == null ) {
					return false;
				}
			} else {
				// IntelligentMail: both profiles must hold 65 peaks, the only count GetModuleWidth
				// accepts here, which matches the 65 rows of barMap.
				if ( count2 != index ) {
					return false;
				}
				// A bar counts as reaching into a half when its peak exceeds 3/4 of that profile's
				// tallest peak: a tallest peak of 40 gives a cutoff of 30, so 31 counts and 30
				// does not.
				int cutoff = 0;
				for ( int bar = 0; bar < index; bar++ ) {
					if ( heights[bar] > cutoff ) {
						cutoff = heights[bar];
					}
				}
				cutoff = ( cutoff * 3 ) / 4;
				int[] characters = new int[10];
				for ( int bar = 0; bar < index; bar++ ) {
					if ( heights[bar] > cutoff ) {
						// Subtracting 0x41 turns barMap's stored character into an index into
						// characters, and the bar sets that bit. The first profile uses columns 2
						// and 3, and the second uses columns 0 and 1. After both passes, each
						// entry holds a 13-bit pattern.
						int character = barMap[bar, 2] - 0x41;
						int bit = barMap[bar, 3];
						characters[character] |= 1 << bit;
					}
				}
				cutoff = 0;
				for ( int bar = 0; bar < index; bar++ ) {
					if ( heights2[bar] > cutoff ) {
						cutoff = heights2[bar];
					}
				}
				cutoff = ( cutoff * 3 ) / 4;
				for ( int bar = 0; bar < index; bar++ ) {
					if ( heights2[bar] > cutoff ) {
						int character = barMap[bar, 0] - 0x41;
						int bit = barMap[bar, 1];
						characters[character] |= 1 << bit;
					}
				}
				builder1 = this.DecodeIntelligentMail( characters );
				if ( builder1 == null ) {
					return false;
				}
			}
			this.GetBarCodes().Add( new Obralio.Bars.BarCode( builder1.ToString(), -1, -1, edge1, edge2, this.GetSymbology(), this.Diagnostics ) );
			return true;
		}

		/// <summary>
		/// This is the largest bar count that GetModuleWidth accepts for each symbology: Postnet 62
		/// (123 runs), Planet 72 (143), Rm4scc 42 (83), AustraliaPost 67 (133) and IntelligentMail
		/// 65 (129). Any other symbology gets 0.
		/// </summary>
		private int GetPeakCapacity() {
			int capacity = 0;
			if ( this.symbology == Obralio.Bars.Symbologies.Postnet ) {
				capacity = 62;
			} else if ( this.symbology == Obralio.Bars.Symbologies.Planet ) {
				capacity = 72;
			} else if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ) {
				capacity = 42;
			} else if ( this.symbology == Obralio.Bars.Symbologies.AustraliaPost ) {
				capacity = 67;
			} else if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
				capacity = 65;
			}
			return capacity;
		}

		// Reduces a profile of dark pixel counts to one peak per bar. Fails when a single
		// column is far taller than the average, which means no bars were crossed.
		private bool FindPeaks( int[] sizes, int[] positions, int[] heights, out int count ) {
			// Example: 100 columns, one at 2100 and the rest at 0, give an average of 21; 21 * 20
			// = 420 < 2100, so the profile is refused. Integer division rounds the average down.
			count = 0;
			int tallest = sizes[0];
			int average = sizes[0];
			int length = sizes.Length;
			for ( int i = 1; i < length; i++ ) {
				if ( sizes[i] > tallest ) {
					tallest = sizes[i];
				}
				average += sizes[i];
			}
			average = average / length;
			if ( average * 20 < tallest ) {
				return false;
			}

			// A peak is a run of columns at or above half the average, recorded at its highest
			// column, the first of equal maxima. With average 10, columns 2, 6, 9, 7, 3 give one
			// peak of height 9 at the middle column.
			int peakStart = -1;
			for ( int i = 0; i < length - 1; i++ ) {
				if ( ( i == 0 || sizes[i - 1] < average / 2 ) && sizes[i] >= average / 2 ) {
					peakStart = i;
				}
				// The second test closes a peak that runs into the last column.
				if ( ( sizes[i] >= average / 2 && sizes[i + 1] < average / 2 ) ||
					 ( i == length - 2 && sizes[i + 1] >= average / 2 ) ) {
					int peakHeight = sizes[peakStart];
					int peakPosition = peakStart;
					for ( int j = peakStart; j <= i; j++ ) {
						if ( sizes[j] > peakHeight ) {
							peakPosition = j;
							peakHeight = sizes[peakPosition];
						}
					}
					positions[count] = peakPosition;
					heights[count] = peakHeight;
					count++;
					// Stops once the arrays are full; callers size them one past the allowed bar
					// count.
					if ( count >= positions.Length ) {
						break;
					}
				}
			}
			return true;
		}

		// The two tallest bars of a group must clearly stand out from the others.
		private bool PickTallestPair( int[] heights, int offset, int span, out int first, out int second ) {
			// first is the tallest bar in the group and second the tallest of the rest; on ties
			// the earlier index wins. Every other bar must satisfy second >= 1.5 times its height,
			// in integers: with second 30, a bar of 20 passes and 21 fails. Both outputs are
			// offsets within the group.
			first = 0;
			second = 0;
			int firstHeight = 0;
			for ( int i = 0; i < span; i++ ) {
				if ( heights[offset + i] > firstHeight ) {
					firstHeight = heights[offset + ( first = i )];
				}
			}
			int secondHeight = 0;
			for ( int i = 0; i < span; i++ ) {
				if ( i != first && heights[offset + i] > secondHeight ) {
					secondHeight = heights[offset + ( second = i )];
				}
			}
			for ( int i = 0; i < span; i++ ) {
				if ( i != first && i != second && heights[offset + second] < ( 3 * heights[offset + i] ) / 2 ) {
					return false;
				}
			}
			return true;
		}

		// The two shortest bars of a group must clearly stand out from the others.
		private bool PickShortestPair( int[] heights, int offset, int span, out int first, out int second ) {
			// Mirror of PickTallestPair: with second 20, every other bar must be at least 30,
			// since 2 * 30 / 3 = 20 passes while 2 * 29 / 3 = 19 fails.
			first = 0;
			second = 0;
			int firstHeight = int.MaxValue;
			for ( int i = 0; i < span; i++ ) {
				if ( heights[offset + i] < firstHeight ) {
					firstHeight = heights[offset + ( first = i )];
				}
			}
			int secondHeight = int.MaxValue;
			for ( int i = 0; i < span; i++ ) {
				if ( i != first && heights[offset + i] < secondHeight ) {
					secondHeight = heights[offset + ( second = i )];
				}
			}
			for ( int i = 0; i < span; i++ ) {
				if ( i != first && i != second && heights[offset + second] > ( ( 2 * heights[offset + i] ) / 3 ) ) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads five-bar groups starting at bar 1. Postnet marks a digit by its two tallest bars
		/// and Planet by its two shortest. Every group's digit is summed, and the total must be a
		/// multiple of 10, else the decode fails.
		/// </summary>
		private bool DecodeHeightModulated( int[] heights, int index, StringBuilder builder2 ) {
			int sum = 0;
			// With 32 bars the groups start at 1, 6, 11, 16, 21 and 26, leaving bar 31 out. The
			// group at 26 is summed but not appended, because 26 < 32 - 6 fails.
			for ( int start = 1; start + 5 < index; start += 5 ) {
				int first;
				int second;
				bool valid;
				if ( this.symbology == Obralio.Bars.Symbologies.Postnet ) {
					valid = this.PickTallestPair( heights, start, 5, out first, out second );
				} else {
					valid = this.PickShortestPair( heights, start, 5, out first, out second );
				}
				if ( !valid ) {
					return false;
				}

				// Map bits to numbers
				first = 4 - first;
				if ( first == 3 ) {
					first = 4;
				} else if ( first == 4 ) {
					first = 7;
				}
				second = 4 - second;
				if ( second == 3 ) {
					second = 4;
				} else if ( second == 4 ) {
					second = 7;
				}
				int digit = first + second;
				if ( digit == 11 ) {
					digit = 0;
				}
				sum += digit;
				if ( start < index - 6 ) {
					builder2.Append( (char) ( 0x30 + digit ) );
				}
			}
			return sum % 10 == 0;
		}

		/// <summary>
		/// Reads four-bar groups from bar 1 in both profiles. In each group, the two tallest bars
		/// give a number from 1 to 6: the upper profile gives the row and the lower profile the
		/// column. The last group is a check: the earlier rows and columns, each summed mod 6 with
		/// 0 read as 6, must equal it.
		/// </summary>
		private bool DecodeRoyalMail( int[] upper, int[] lower, int index, StringBuilder builder2 ) {
			int upperSum = 0;
			int lowerSum = 0;
			for ( int start = 1; start + 4 < index; start += 4 ) {
				int upperFirst;
				int upperSecond;
				if ( !this.PickTallestPair( upper, start, 4, out upperFirst, out upperSecond ) ) {
					return false;
				}
				// Positions 0 to 3 weigh 4, 2, 1 and 0, so a pair sums to 1 through 6.
				upperFirst = 3 - upperFirst;
				upperSecond = 3 - upperSecond;
				if ( upperFirst == 3 ) {
					upperFirst = 4;
				}
				if ( upperSecond == 3 ) {
					upperSecond = 4;
				}
				int row = upperFirst + upperSecond;
				upperSum += row;

				int lowerFirst;
				int lowerSecond;
				if ( !this.PickTallestPair( lower, start, 4, out lowerFirst, out lowerSecond ) ) {
					return false;
				}
				lowerFirst = 3 - lowerFirst;
				lowerSecond = 3 - lowerSecond;
				if ( lowerFirst == 3 ) {
					lowerFirst = 4;
				}
				if ( lowerSecond == 3 ) {
					lowerSecond = 4;
				}
				int column = lowerFirst + lowerSecond;
				lowerSum += column;
				// value runs from 0 to 35: row 2 with column 3 gives 8, shown as '8', and row 3
				// with column 1 gives 12, shown as 'C'.
				int value = ( ( row - 1 ) * 6 ) + column - 1;
				char ch;
				if ( value < 10 ) {
					ch = (char) ( 0x30 + value );
				} else {
					ch = (char) ( ( 0x41 + value ) - 10 );
				}
				// With 34 bars the groups start at 1, 5, ..., 29; the group at 29 is the check
				// because 29 < 34 - 5 fails, leaving seven characters.
				if ( start < index - 5 ) {
					builder2.Append( ch );
				} else {
					// The check group's own values were already added to the sums, so they are
					// taken back out before comparing.
					upperSum -= row;
					lowerSum -= column;
					upperSum = upperSum % 6;
					if ( upperSum == 0 ) {
						upperSum = 6;
					}
					lowerSum = lowerSum % 6;
					if ( lowerSum == 0 ) {
						lowerSum = 6;
					}
					if ( upperSum != row || lowerSum != column ) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The other symbologies grow each rectangle by twice its own size across the bars: upward
		/// at 90, downward at 270, left at 360 and right at 180. Four-state symbols also grow by
		/// the same amount on the opposite side, so both halves of the bars are covered.
		/// </summary>
		private bool ExtendBounds( ref Rectangle rectangle_1, ref Rectangle rectangle_2, int find, int[] runs, int startThreshold, int endThreshold ) {
			bool extended;
			
			if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail )
				extended = this.ExtendIntelligentMailBounds( ref rectangle_1, ref rectangle_2, find, runs, startThreshold, endThreshold );
			else {
				if ( find == 90 || find == 270 ) {
					int startExtension = 2 * rectangle_1.Height;
					int endExtension = 2 * rectangle_2.Height;
					if ( find == 90 ) {
						rectangle_1.Y -= startExtension;
						rectangle_2.Y -= endExtension;
					}
					rectangle_1.Height += startExtension;
					rectangle_2.Height += endExtension;

					if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ||
						this.symbology == Obralio.Bars.Symbologies.AustraliaPost ||
						this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						
						if ( find == 270 ) {
							rectangle_1.Y -= startExtension;
							rectangle_2.Y -= endExtension;
						}
						rectangle_1.Height += startExtension;
						rectangle_2.Height += endExtension;
					}
				} else {
					int startExtension = 2 * rectangle_1.Width;
					int endExtension = 2 * rectangle_2.Width;
					if ( find == 360 ) {
						rectangle_1.X -= startExtension;
						rectangle_2.X -= endExtension;
					}
					rectangle_1.Width += startExtension;
					rectangle_2.Width += endExtension;

					if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ||
						this.symbology == Obralio.Bars.Symbologies.AustraliaPost ||
						this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						
						if ( find == 180 ) {
							rectangle_1.X -= startExtension;
							rectangle_2.X -= endExtension;
						}
						rectangle_1.Width += startExtension;
						rectangle_2.Width += endExtension;
					}
				}
	
				extended = true;
			}
			
			return extended;
		}

		/// <summary>
		/// Steps outward from each side, tracing a line along the symbol's length, until a trace
		/// crosses fewer than 8 runs. limit is 9/129 of the symbol's length, so 258 pixels give a
		/// limit of 18 and a step of 2. Reaching the limit on either side fails, even when the
		/// clear line falls exactly on it. On success, both rectangles grow by the two distances.
		/// </summary>
		private bool ExtendIntelligentMailBounds( ref Rectangle rectangle_1, ref Rectangle rectangle_2, int find, int[] runs, int startThreshold, int endThreshold ) {
			if ( find == 90 || find == 270 ) {
				int limit = Math.Abs( ( rectangle_2.Left + rectangle_2.Width ) - rectangle_1.Left ) * 9 / 129;
				int step = ( limit / 10 ) + 1;
				
				int above = 0;
				int runCount;
				do {
					above += step;
					runCount = this.reader.TraceLine( rectangle_1.Left, rectangle_1.Top - above, rectangle_2.Left + rectangle_2.Width, rectangle_2.Top - above, runs, startThreshold, endThreshold );
				} while ( runCount >= 8 && above < limit );

				if ( above >= limit ) {
					return false;
				}

				int below = 0;
				do {
					below += step;
					runCount = this.reader.TraceLine( rectangle_1.Left, ( rectangle_1.Top + rectangle_1.Height ) + below, rectangle_2.Left + rectangle_2.Width, ( rectangle_2.Top + rectangle_2.Height ) + below, runs, startThreshold, endThreshold );
				} while ( runCount >= 8 && below < limit );

				if ( below >= limit ) {
					return false;
				}

				rectangle_1.Height += above + below;
				rectangle_2.Height += above + below;
				rectangle_1.Y -= above;
				rectangle_2.Y -= above;
			} else {
				int limit = Math.Abs( ( rectangle_2.Top + rectangle_2.Height ) - rectangle_1.Top ) * 9 / 129;
				int step = ( limit / 10 ) + 1;
				
				int right = 0;
				int runCount;
				do {
					right += step;
					runCount = this.reader.TraceLine( ( rectangle_1.Left + rectangle_1.Width ) + right, rectangle_1.Top, ( rectangle_2.Left + rectangle_2.Width ) + right, rectangle_2.Top + rectangle_2.Height, runs, startThreshold, endThreshold );
				} while ( runCount >= 8 && right < limit );

				if ( right >= limit ) {
					return false;
				}

				int left = 0;
				do {
					left += step;
					runCount = this.reader.TraceLine( rectangle_1.Left - left, rectangle_1.Top, rectangle_2.Left - left, rectangle_2.Top + rectangle_2.Height, runs, startThreshold, endThreshold );
				} while ( runCount >= 8 && left < limit );

				if ( left >= limit ) {
					return false;
				}

				rectangle_1.Width += right + left;
				rectangle_2.Width += right + left;
				rectangle_1.X -= left;
				rectangle_2.X -= left;
			}
			return true;
		}

		/// <summary>
		/// Groups states three at a time from bar 2 into 6-bit symbols (16a + 4b + c), so 37 bars
		/// give (37 - 4) / 3 = 11 symbols. The GaloisField call gets the offset of the last four
		/// symbols and a count of 4. A negative result fails the decode, and a positive one writes
		/// the corrected symbols back into states before any reading.
		/// </summary>
		private StringBuilder DecodeAustraliaPost( int[] states ) {
			int symbolCount = ( ( states.Length - 4 ) / 3 );
			int[] symbols = new int[symbolCount];
			int i = 0;
			while ( i < symbolCount ) {
				symbols[i] = ( ( states[i * 3 + 2] << 4 ) + ( states[i * 3 + 3] << 2 ) ) + states[i * 3 + 4];
				i++;
			}
			ErrorCorrection.GaloisField field = new ErrorCorrection.GaloisField( Obralio.Bars.Symbologies.AustraliaPost );
			int corrected = field.CorrectErrorsAt( symbols, symbolCount - 4, 4 );
			if ( corrected < 0 ) {
				return null;
			}
			if ( corrected > 0 ) {
				i = 0;
				while ( i < symbolCount ) {
					states[i * 3 + 2] = symbols[i] >> 4;
					states[i * 3 + 3] = ( symbols[i] >> 2 ) & 3;
					states[i * 3 + 4] = symbols[i] & 3;
					i++;
				}
			}
			StringBuilder builder1 = new StringBuilder();
			// The field code comes from two base-3 pairs in bars 2 to 5: states 0, 1, 0, 1 give 1
			// and 1, so the code is 11, which requires exactly 37 bars.
			int fccTens = ( states[2] * 3 ) + states[3];
			int fccUnits = ( states[4] * 3 ) + states[5];
			builder1.Append( fccTens );
			builder1.Append( fccUnits );
			builder1.Append( " " );
			int fcc = ( fccTens * 10 ) + fccUnits;
			int parityStart = -1;
			int barCount = -1;
			// The code fixes both the bar count and where the four parity symbols start: 37 bars
			// put them at 23 to 34, 52 at 38 to 49, and 67 at 53 to 64. A code outside the list,
			// or a length that does not match, fails the decode.
			if ( ( fcc == 11 ) || ( fcc == 87 ) || ( fcc == 45 ) || ( fcc == 92 ) || ( fcc == 44 ) ) {
				parityStart = 23;
				barCount = 37;
			} else if ( fcc == 59 ) {
				parityStart = 38;
				barCount = 52;
			} else if ( fcc == 62 ) {
				parityStart = 53;
				barCount = 67;
			}
			if ( ( parityStart == -1 ) || ( states.Length != barCount ) ) {
				return null;
			}
			i = 0;
			// Eight base-3 pairs from bars 6 to 21, each appended as one value.
			while ( i < 8 ) {
				int digit = ( states[6 + ( i * 2 )] * 3 ) + states[7 + ( i * 2 )];
				builder1.Append( digit );
				i++;
			}
			builder1.Append( " " );
			// Only the longer formats carry a customer field starting at bar 22. customerTable
			// picks one of three readings: raw states, base-3 pairs that stop at the first value
			// above 9, or triples used as indexes into customerChars. With any other table text,
			// only the separator is appended.
			if ( ( barCount == 52 ) || ( barCount == 67 ) ) {
				if ( customerTable.Equals( TextHelpers.DecodeBase64Text( "QgA=" ) ) ) {
					int customerLength = ( barCount == 52 ) ? 16 : 31;
					i = 0;
					while ( i < customerLength ) {
						builder1.Append( states[22 + i] );
						i++;
					}
				} else if ( customerTable.Equals( TextHelpers.DecodeBase64Text( "TgA=" ) ) ) {
					int customerLength = ( barCount == 52 ) ? 8 : 15;
					i = 0;
					while ( i < customerLength ) {
						int value = ( states[22 + ( i * 2 )] * 3 ) + states[23 + ( i * 2 )];
						if ( value > 9 ) {
							break;
						}
						builder1.Append( value );
						i++;
					}
				} else if ( customerTable.Equals( TextHelpers.DecodeBase64Text( "QwA=" ) ) ) {
					int customerLength = ( barCount == 52 ) ? 5 : 10;
					i = 0;
					while ( i < customerLength ) {
						int value = ( ( states[22 + ( i * 3 )] * 16 ) + ( states[23 + ( i * 3 )] * 4 ) ) + states[24 + ( i * 3 )];
						builder1.Append( customerChars[value] );
						i++;
					}
				}
				builder1.Append( " " );
			}
			i = 0;
			while ( i < 4 ) {
				// Parity symbols are printed as two digits, from 00 to 63, so 7 becomes 07.
				int parity = ( ( states[parityStart + ( i * 3 )] * 16 ) + ( states[parityStart + 1 + ( i * 3 )] * 4 ) ) + states[parityStart + 2 + ( i * 3 )];
				if ( parity < 10 ) {
					builder1.Append( "0" );
				}
				builder1.Append( parity );
				i++;
			}
			return builder1;
		}

		/// <summary>
		/// Each of the ten 13-bit patterns must have 2, 5 or 8 set bits, and anything else fails.
		/// An 8-bit pattern is inverted: XOR with 0x1fff flips all 13 bits, leaving 5. Its index is
		/// then recorded as a bit in fcs, so inverting entry 3 sets 8.
		/// </summary>
		private StringBuilder DecodeIntelligentMail( int[] characters ) {
			int[] values = new int[10];
			int fcs = 0;
			int fcsBit = 1;
			int index = 0;
			while ( index < 10 ) {
				int mask = 1;
				int bitCount = 0;
				for ( int i = 0; i < 13; i++ ) {
					if ( ( characters[index] & mask ) != 0 ) {
						bitCount++;
					}
					mask = mask << 1;
				}
				if ( bitCount == 8 ) {
					characters[index] ^= 0x1fff;
					fcs |= fcsBit;
					bitCount = 13 - bitCount;
				} else if ( ( bitCount != 5 ) && ( bitCount != 2 ) ) {
					return null;
				}
				fcsBit = fcsBit << 1;
				values[index] = LookupCodeword( characters[index], bitCount );
				index++;
			}
			// A first value of 659 or more carries one more fcs bit, 0x400, and is reduced by 659.
			if ( values[0] >= 659 ) {
				values[0] = values[0] - 659;
				fcs |= 0x400;
			}
			values[9] = values[9] / 2;
			 
			// The values are folded in order: multiply by 1365 before adding each of values[1] to
			// values[8], then multiply by 636 before adding values[9]. CheckCrc compares the
			// result with the eleven collected fcs bits.
			BinaryPolynomial sum = new BinaryPolynomial( values[0] );
			BinaryPolynomial den = new BinaryPolynomial( 1365 );
			int k = 1;
			while ( k < 9 ) {
				sum = sum.Multiply( den );
				sum = sum.AddShifted( new BinaryPolynomial( values[k] ), 0 );
				k++;
			}
			sum = sum.Multiply( new BinaryPolynomial( 636 ) );
			sum = sum.AddShifted( new BinaryPolynomial( values[9] ), 0 );
			if ( !sum.CheckCrc( fcs ) ) {
				return null;
			}
			char[] digits = new char[20];
			k = 0;
			while ( k < 20 ) {
				digits[k] = '0';
				k++;
			}
			BinaryPolynomial[] parts = new BinaryPolynomial[2];
			parts[0] = sum;
			// Eighteen splits by 10 fill digits 19 down to 2, a split by 5 gives digit 1, and a
			// final split by 10 gives digit 0; what remains is the routing number.
			for ( k = 0; k < 18; k++ ) {
				parts = parts[0].Split( 10 );
				digits[19 - k] = (char) ( 0x30 + parts[1].ToNibble() );
			}
			parts = parts[0].Split( 5 );
			digits[1] = (char) ( 0x30 + parts[1].ToNibble() );
			parts = parts[0].Split( 10 );
			digits[0] = (char) ( 0x30 + parts[1].ToNibble() );
			long routing = parts[0].ToLong();
			int exponent;
			// The routing number's range sets its printed length: at least 1000100001 gives 11
			// digits, at least 100001 gives 9, at least 1 gives 5, and 0 gives none. Example:
			// 112346 minus 100001 leaves 12345, printed as 000012345 after the 20 digits.
			if ( routing >= 1000100001L ) {
				routing -= 1000100001L;
				exponent = 11;
			} else if ( routing >= 100001L ) {
				routing -= 100001L;
				exponent = 9;
			} else if ( routing >= 1L ) {
				routing--;
				exponent = 5;
			} else {
				routing = 0L;
				exponent = 0;
			}
			char[] output = new char[20 + exponent];
			k = 0;
			while ( k < output.Length ) {
				output[k] = '0';
				k++;
			}
			for ( k = 0; k < 20; k++ ) {
				output[k] = digits[k];
			}
			// The routing text is copied right-aligned into the zero-filled tail, so shorter
			// numbers keep their leading zeros.
			string routingText = string.Concat( "", routing );
			if ( exponent > 0 ) {
				k = 0;
				while ( k < routingText.Length ) {
					output[( output.Length - 1 ) - k] = routingText[( routingText.Length - 1 ) - k];
					k++;
				}
			}
			StringBuilder builder1 = new StringBuilder();
			k = 0;
			while ( k < output.Length ) {
				builder1.Append( output[k] ); 
				k++;
			}
			return builder1;
		}

		/// <summary>
		/// Enumerates the 13-bit values with exactly bits set bits in rising order and numbers
		/// them. A value and its bit reversal get consecutive numbers, the smaller value first,
		/// while values equal to their own reversal are numbered downward from the top. The
		/// five-bit table spans 0 to 1286; the two-bit table spans 0 to 77, shifted by 1287.
		/// Example with bits 2: 3 reverses to 6144, so 3 gets 1287 and 6144 gets 1288.
		/// </summary>
		private int LookupCodeword( int input, int bits ) {
			int pairIndex = 0;
			int palindromeIndex = bits == 2 ? 77 : 1286;
			int offset = bits == 2 ? 1287 : 0;
			for ( int i = 0; i < 8192; i++ ) {
				int ones = 0;
				int mask = 1;
				for ( int bit = 0; bit < 13; bit++ ) {
					if ( ( i & mask ) != 0 ) {
						ones++;
					}
					mask = mask << 1;
				}
				if ( ones != bits ) {
					continue;
				}
				int reversed = 0;
				int remaining = i;
				// Reversing 16 bits and then shifting right by 3 reverses the low 13 bits.
				for ( int k = 0; k < 16; k++ ) {
					reversed = reversed << 1;
					reversed = reversed | ( remaining & 1 );
					remaining = remaining >> 1;
				}
				reversed = reversed >> 3;
				// A value whose reversal is smaller was already numbered, together with that
				// reversal.
				if ( reversed < i ) {
					continue;
				}
				if ( i == reversed ) {
					if ( i == input ) {
						return palindromeIndex + offset;
					}
					palindromeIndex--;
					continue;
				}
				if ( i == input ) {
					return pairIndex + offset;
				}
				pairIndex++;
				if ( reversed == input ) {
					return pairIndex + offset;
				}
				pairIndex++;
			}
			return -1;
		}
	}
}
