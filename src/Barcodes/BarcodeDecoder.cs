using System;
using System.Collections;
using System.Drawing;
using System.Text;
using Obralio.Bars;
using Bars.Scanning;
using App.Barcodes.Polynomials;
using App.Statistics.Regression;

namespace Barcodes {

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
		private int quietZoneReducer;
		private BarReader reader;
		private string customerTable;
		private char[] customerChars = new char[] { 'A', 'B', 'C', ' ', 'D', 'E', 'F', '#', 
											  'G', 'H', 'I', 'a', 'b', 'c', 'd', 'e', 
											  'J', 'K', 'L', 'f', 'M', 'N', 'O', 'g', 
											  'P', 'Q', 'R', 'h', 'i', 'j', 'k', 'l', 
											  'S', 'T', 'U', 'm', 'V', 'W', 'X', 'n', 
											  'Y', 'Z', '0', 'o', 'p', 'q', 'r', 's', 
											  '1', '2', '3', 't', '4', '5', '6', 'u', 
											  '7', '8', '9', 'v', 'w', 'x', 'y', 'z'};
		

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
		
		internal override int CalculateRun( int find, int srchStart, int len, int[] runs, int runs_len, int runs_bpp ) {
			int start = 1;
			if ( runs[0] == 0 ) {
				start = 3;
			}
			
			int total_width = 0;
			for ( int i = 0; i < 8; i++ ) {
				total_width += runs[start + i];
			}

			int num1 = int.MaxValue;
			int limit = 2 * this.quietZoneReducer;
			while ( start + 8 <= len ) {
				if ( ( start == 1 || runs[start - 1] > total_width / limit ) && runs[start + 8] < total_width / 4 ) {
					int val1 = this.CheckCharacter( runs, start, 8, 0 );
					if ( val1 > 0 ) {
						this.CreateEdge( find, srchStart, runs, start, 8, runs_len, val1, true, runs_bpp );
						if ( total_width < num1 ) {
							num1 = total_width / 8;
						}
					}
				}
				if ( runs[start - 1] < total_width / 4 &&
					 ( start + 9 == len - 1 || runs[start + 9] > ( total_width + runs[start + 8] ) / limit ) ) {
					int val2 = this.CheckCharacter( runs, start, 9, 0 );
					if ( val2 > 0 ) {
						this.CreateEdge( find, srchStart, runs, start, 9, runs_len, val2, false, runs_bpp );
						if ( total_width < num1 ) {
							num1 = total_width / 8;
						}
					}
				}
				total_width -= ( runs[start] + runs[start + 1] );
				start += 2;
				total_width += ( runs[start + 8 - 2] + runs[start + 8 - 1] );
			}
			return num1;
		}

		private int CheckCharacter( int[] array1, int source, int end, int none ) {
			int num2 = array1[source] + array1[source + 1];
			int num4 = array1[source + 2] + array1[source + 3];
			int num7 = array1[source + 4] + array1[source + 5];
			int num9 = array1[source + 6] + array1[source + 7];
			int totalWidth = num2 + num4 + num7 + num9;
			
			// No single bar or space may be wider than a fifth of the whole character.
			int int_2 = source;
			while ( int_2 < source + 8 ) {
				if ( array1 [ int_2 ] > ( totalWidth / 5 ) ) {
					return 0;
				}
				int_2++;
			}
			int bg = ( array1[source + 1] + array1[source + 2] );
			int num12 = ( array1[source + 3] + array1[source + 4] );
			int num13 = ( array1[source + 5] + array1[source + 6] );
			int num14 = totalWidth * 7 / 32;
			int num15 = totalWidth * 11 / 32;

			// Every pair of neighbouring runs must lie between 7/32 and 11/32 of the character width.
			return num2 < num15 && num2 > num14 &&
				   num4 < num15 && num4 > num14 &&
				   num7 < num15 && num7 > num14 &&
				   num9 < num15 && num9 > num14 &&
				   bg < num15 && bg > num14 &&
				   num12 < num15 && num12 > num14 &&
				   num13 < num15 && num13 > num14 ? 1 : 0;
		}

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
			if ( num3 == 90 || num3 == 270 ) {
				int num5 = 2 * rectangle.Height;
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
				int num7 = Math.Abs( ( rectangle2.X + rectangle2.Width ) - rectangle.X ) + 2;
				sizes = new int[num7 + 1];
				if ( fourState ) {
					sizes2 = new int[num7 + 1];
				}

				for ( int num9 = 0; num9 < num7; num9++ ) {
					if ( !equalAddr ) {
						threshold = num2 + ( ( num - num2 ) * ( num7 - num9 ) ) / num7;
					}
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

			int num10 = this.GetPeakCapacity();
			int[] numArray4 = new int[num10 + 1];
			int[] numArray5 = new int[num10 + 1];
			int index;
			if ( !this.FindPeaks( sizes, numArray4, numArray5, out index ) ) {
				return false;
			}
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
				if ( num30 != index ) {
					return false;
				}
				int num53 = ( numArray6[0] + numArray6[1] ) / 2;
				int num54 = ( numArray6[index - 1] + numArray6[index - 2] ) / 2;
				int[] numArray7 = new int[index];
				for ( int num31 = 0; num31 < index; num31++ ) {
					int num55 = ( ( num53 * ( index - num31 ) ) + ( num54 * num31 ) ) / index;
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

		internal override bool LinkEdges( int find, int[] runs, BarEdge edge1, BarEdge edge2 ) {
			int num = edge1.GetThreshold();
			int num2 = edge2.GetThreshold();
			int threshold = num;
			bool equalAddr = ( num == num2 );
			int num3 = edge1.GetOrientation();

			Rectangle rectangle = new Rectangle( edge1.GetBounds().X,
									   edge1.GetBounds().Y,
									   edge1.GetBounds().Width,
									   edge1.GetBounds().Height );
			Rectangle rectangle2 = new Rectangle( edge2.GetBounds().X,
									    edge2.GetBounds().Y,
									    edge2.GetBounds().Width,
									    edge2.GetBounds().Height );
			if ( !this.ExtendBounds( ref rectangle, ref rectangle2, num3, runs, num, num2 ) ) {
				return false;
			}

			int[] sizes;
			int[] sizes2 = null;
			bool fourState = this.symbology == Obralio.Bars.Symbologies.Rm4scc ||
				this.symbology == Obralio.Bars.Symbologies.AustraliaPost ||
				this.symbology == Obralio.Bars.Symbologies.IntelligentMail;

			if ( num3 == 90 || num3 == 270 ) {
				int num6 = rectangle.X;
				if ( num3 == 270 ) {
					num6 += rectangle.Width;
				}
				int num7 = Rectangle.Union( rectangle, rectangle2 ).Width + 2; // from the outer side of one edge to that of the other, at 90 or 270
				sizes = new int[num7 + 1];
				if ( fourState ) {
					sizes2 = new int[num7 + 1];
				}

				double rnd = 0;
				double devRnd = 0;
				if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
					// Fit the centre line of the bars so slanted symbols split into halves correctly.
					LinearRegression hasher = new LinearRegression();
					for ( int i = 0; i < num7; i++ ) {
						if ( !equalAddr ) {
							threshold = num2 + ( ( num - num2 ) * ( num7 - i ) ) / num7;
						}
						int min = rectangle2.Y + ( ( rectangle.Y - rectangle2.Y ) * ( num7 - i ) ) / num7;
						int max = ( rectangle2.Y + rectangle2.Height ) + 
							( ( rectangle.Y + rectangle.Height - rectangle2.Y - rectangle2.Height ) * ( num7 - i ) ) / num7;
						for ( int j = min; j < max; j++ ) {
							if ( this.reader.GetSafeIntensity( num6 + ( ( num3 == 90 ) ? i : -i ), j ) < threshold ) {
								hasher.Add( i, j );
							}
						}
					}

					rnd = hasher.GetSlope();
					devRnd = hasher.GetIntercept();
				}

				for ( int num9 = 0; num9 < num7; num9++ ) {
					if ( !equalAddr ) {
						threshold = num2 + ( ( num - num2 ) * ( num7 - num9 ) ) / num7;
					}

					int l = rectangle2.Y + ( ( rectangle.Y - rectangle2.Y ) * ( num7 - num9 ) ) / num7;
					int m = ( rectangle2.Y + rectangle2.Height ) +
						( ( rectangle.Y + rectangle.Height - rectangle2.Y - rectangle2.Height ) * ( num7 - num9 ) ) / num7;

					int num13 = fourState ? ( ( l + m ) / 2 ) : -0x7fffffff;
					if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						num13 = (int)( ( rnd * num9 ) + devRnd );
					}

					int[] numArray3 = sizes;
					for ( int num12 = l; num12 < m; num12++ ) {
						if ( num12 == num13 ) {
							numArray3 = sizes2;
						}
						if ( this.reader.GetSafeIntensity( num6 + ( ( num3 == 90 ) ? num9 : -num9 ), num12 ) < threshold ) {
							int num14 = num9 + (int)( ( num12 - num13 ) * rnd );
							if ( num14 >= 0 && num14 <= numArray3.Length - 1 ) {
								numArray3[num14]++;
							}
						}
					}
				}

				if ( num3 == 270 && fourState ) {
					int[] numArray2 = sizes;
					sizes = sizes2;
					sizes2 = numArray2;
				}
			} else {
				int num8 = rectangle.Y;
				if ( num3 == 360 ) {
					num8 += rectangle.Height;
				}
				int num7 = Rectangle.Union( rectangle, rectangle2 ).Height + 2; // the same at 180 or 360
				sizes = new int[num7 + 1];
				if ( fourState ) {
					sizes2 = new int[num7 + 1];
				}

				double rnd = 0;
				double devRnd = 0;
				if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
					// Fit the centre line of the bars so slanted symbols split into halves correctly.
					LinearRegression hasher = new LinearRegression();
					for ( int i = 0; i < num7; i++ ) {
						if ( !equalAddr ) {
							threshold = num2 + ( ( num - num2 ) * ( num7 - i ) ) / num7;
						}
						int min = rectangle2.X + ( ( rectangle.X - rectangle2.X ) * ( num7 - i ) ) / num7;
						int max = ( rectangle2.X + rectangle2.Width ) + 
							( ( rectangle.X + rectangle.Width - rectangle2.X - rectangle2.Width ) * ( num7 - i ) ) / num7;
						for ( int j = min; j < max; j++ ) {
							if ( this.reader.GetSafeIntensity( j, num8 + ( ( num3 == 180 ) ? i : -i ) ) < threshold ) {
								hasher.Add( i, j );
							}
						}
					}

					rnd = hasher.GetSlope();
					devRnd = hasher.GetIntercept();
				}

				for ( int num15 = 0; num15 < num7; num15++ ) {
					if ( !equalAddr ) {
						threshold = num2 + ( ( num - num2 ) * ( num7 - num15 ) ) / num7;
					}

					int min = rectangle2.X + ( ( rectangle.X - rectangle2.X ) * ( num7 - num15 ) ) / num7;
					int max = ( rectangle2.X + rectangle2.Width ) + 
							( ( rectangle.X + rectangle.Width - rectangle2.X - rectangle2.Width ) * ( num7 - num15 ) ) / num7;

					int num13 = fourState ? ( ( min + max ) / 2 ) : -0x7fffffff;
					if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						num13 = (int)( ( rnd * num15 ) + devRnd );
					}

					int[] numArray3 = sizes;
					for ( int num11 = max; num11 > min; num11-- ) {
						if ( num11 == num13 ) {
							numArray3 = sizes2;
						}
						if ( this.reader.GetSafeIntensity( num11, num8 + ( ( num3 == 360 ) ? -num15 : num15 ) ) < threshold ) {
							numArray3[num15]++;
						}
					}
				}

				if ( num3 == 360 && fourState ) {
					int[] numArray2 = sizes;
					sizes = sizes2;
					sizes2 = numArray2;
				}
			}

			int num10 = this.GetPeakCapacity();
			int[] numArray4 = new int[num10 + 1];
			int[] numArray5 = new int[num10 + 1];
			int index;
			if ( !this.FindPeaks( sizes, numArray4, numArray5, out index ) ) {
				return false;
			}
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
				if ( num30 != index ) {
					return false;
				}
				int num53 = ( numArray5[0] + numArray5[1] ) / 2;
				int num54 = ( numArray5[index - 1] + numArray5[index - 2] ) / 2;
				int num57 = ( numArray6[0] + numArray6[1] ) * 3 / 4;
				int num58 = ( numArray6[index - 1] + numArray6[index - 2] ) * 3 / 4;
				int[] numArray7 = new int[index];
				for ( int num31 = 0; num31 < index; num31++ ) {
					int num55 = ( ( num53 * ( index - num31 ) ) + ( num54 * num31 ) ) / index;
					int num59 = ( ( num57 * ( index - num31 ) ) + ( num58 * num31 ) ) / index;
					int num56 = 3;
					if ( numArray5[num31] > num55 ) {
						num56 -= 2;
					}
					if ( numArray6[num31] > num59 ) {
						num56--;
					}
					numArray7[num31] = num56;
				}
				builder1 = this.DecodeAustraliaPost( numArray7 );
				if ( builder1 == null ) {
					return false;
				}
			} else {
				if ( num30 != index ) {
					return false;
				}
				int lat = 0;
				for ( int num31 = 0; num31 < index; num31++ ) {
					if ( numArray5[num31] > lat ) {
						lat = numArray5[num31];
					}
				}
				lat = ( lat * 3 ) / 4;
				int[] numArray8 = new int[10];
				for ( int num31 = 0; num31 < index; num31++ ) {
					if ( numArray5[num31] > lat ) {
						int num60 = barMap[num31, 2] - 0x41;
						int num61 = barMap[num31, 3];
						numArray8[num60] |= 1 << num61;
					}
				}
				lat = 0;
				for ( int num31 = 0; num31 < index; num31++ ) {
					if ( numArray6[num31] > lat ) {
						lat = numArray6[num31];
					}
				}
				lat = ( lat * 3 ) / 4;
				for ( int num31 = 0; num31 < index; num31++ ) {
					if ( numArray6[num31] > lat ) {
						int num60 = barMap[num31, 0] - 0x41;
						int num61 = barMap[num31, 1];
						numArray8[num60] |= 1 << num61;
					}
				}
				builder1 = this.DecodeIntelligentMail( numArray8 );
				if ( builder1 == null ) {
					return false;
				}
			}
			ArrayList array1 = this.GetBarCodes();
			array1.Add( new Obralio.Bars.BarCode( builder1.ToString(), -1, -1, edge1, edge2, this.GetSymbology(), this.Diagnostics ) );
			return true;
		}

		private int GetPeakCapacity() {
			int num10 = 0;
			if ( this.symbology == Obralio.Bars.Symbologies.Postnet ) {
				num10 = 62;
			} else if ( this.symbology == Obralio.Bars.Symbologies.Planet ) {
				num10 = 72;
			} else if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ) {
				num10 = 42;
			} else if ( this.symbology == Obralio.Bars.Symbologies.AustraliaPost ) {
				num10 = 67;
			} else if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
				num10 = 65;
			}
			return num10;
		}

		// Reduces a profile of dark pixel counts to one peak per bar. Fails when a single
		// column is far taller than the average, which means no bars were crossed.
		private bool FindPeaks( int[] sizes, int[] positions, int[] heights, out int count ) {
			count = 0;
			int num17 = sizes[0];
			int num19 = sizes[0];
			int num20 = sizes.Length;
			for ( int num21 = 1; num21 < num20; num21++ ) {
				if ( sizes[num21] > num17 ) {
					num17 = sizes[num21];
				}
				num19 += sizes[num21];
			}
			num19 = num19 / num20;
			if ( num19 * 20 < num17 ) {
				return false;
			}

			int num23 = -1;
			for ( int num21 = 0; num21 < num20 - 1; num21++ ) {
				if ( ( num21 == 0 || sizes[num21 - 1] < num19 / 2 ) && sizes[num21] >= num19 / 2 ) {
					num23 = num21;
				}
				if ( ( sizes[num21] >= num19 / 2 && sizes[num21 + 1] < num19 / 2 ) ||
					 ( num21 == num20 - 2 && sizes[num21 + 1] >= num19 / 2 ) ) {
					int num26 = sizes[num23];
					int num27 = num23;
					for ( int num28 = num23; num28 <= num21; num28++ ) {
						if ( sizes[num28] > num26 ) {
							num27 = num28;
							num26 = sizes[num27];
						}
					}
					positions[count] = num27;
					heights[count] = num26;
					count++;
					if ( count >= positions.Length ) {
						break;
					}
				}
			}
			return true;
		}

		// The two tallest bars of a group must clearly stand out from the others.
		private bool PickTallestPair( int[] heights, int offset, int span, out int first, out int second ) {
			first = 0;
			second = 0;
			int num38 = 0;
			for ( int num21 = 0; num21 < span; num21++ ) {
				if ( heights[offset + num21] > num38 ) {
					num38 = heights[offset + ( first = num21 )];
				}
			}
			int num39 = 0;
			for ( int num21 = 0; num21 < span; num21++ ) {
				if ( num21 != first && heights[offset + num21] > num39 ) {
					num39 = heights[offset + ( second = num21 )];
				}
			}
			for ( int num21 = 0; num21 < span; num21++ ) {
				if ( num21 != first && num21 != second && heights[offset + second] < ( 3 * heights[offset + num21] ) / 2 ) {
					return false;
				}
			}
			return true;
		}

		// The two shortest bars of a group must clearly stand out from the others.
		private bool PickShortestPair( int[] heights, int offset, int span, out int first, out int second ) {
			first = 0;
			second = 0;
			int num40 = 0x7fffffff;
			for ( int num21 = 0; num21 < span; num21++ ) {
				if ( heights[offset + num21] < num40 ) {
					num40 = heights[offset + ( first = num21 )];
				}
			}
			int num41 = 0x7fffffff;
			for ( int num21 = 0; num21 < span; num21++ ) {
				if ( num21 != first && heights[offset + num21] < num41 ) {
					num41 = heights[offset + ( second = num21 )];
				}
			}
			for ( int num21 = 0; num21 < span; num21++ ) {
				if ( num21 != first && num21 != second && heights[offset + second] > ( ( 2 * heights[offset + num21] ) / 3 ) ) {
					return false;
				}
			}
			return true;
		}

		private bool DecodeHeightModulated( int[] heights, int index, StringBuilder builder2 ) {
			int num31 = 0;
			for ( int num32 = 1; num32 + 5 < index; num32 += 5 ) {
				int num36;
				int num37;
				bool valid;
				if ( this.symbology == Obralio.Bars.Symbologies.Postnet ) {
					valid = this.PickTallestPair( heights, num32, 5, out num36, out num37 );
				} else {
					valid = this.PickShortestPair( heights, num32, 5, out num36, out num37 );
				}
				if ( !valid ) {
					return false;
				}

				// Map bits to numbers
				num36 = 4 - num36;
				if ( num36 == 3 ) {
					num36 = 4;
				} else if ( num36 == 4 ) {
					num36 = 7;
				}
				num37 = 4 - num37;
				if ( num37 == 3 ) {
					num37 = 4;
				} else if ( num37 == 4 ) {
					num37 = 7;
				}
				int num42 = num36 + num37;
				if ( num42 == 11 ) {
					num42 = 0;
				}
				num31 += num42;
				if ( num32 < index - 6 ) {
					builder2.Append( (char) ( 0x30 + num42 ) );
				}
			}
			return num31 % 10 == 0;
		}

		private bool DecodeRoyalMail( int[] upper, int[] lower, int index, StringBuilder builder2 ) {
			int num43 = 0;
			int num44 = 0;
			for ( int num32 = 1; num32 + 4 < index; num32 += 4 ) {
				int num36;
				int num37;
				if ( !this.PickTallestPair( upper, num32, 4, out num36, out num37 ) ) {
					return false;
				}
				num36 = 3 - num36;
				num37 = 3 - num37;
				if ( num36 == 3 ) {
					num36 = 4;
				}
				if ( num37 == 3 ) {
					num37 = 4;
				}
				int num47 = num36 + num37;
				num43 += num47;

				int num38;
				int num39;
				if ( !this.PickTallestPair( lower, num32, 4, out num38, out num39 ) ) {
					return false;
				}
				num38 = 3 - num38;
				num39 = 3 - num39;
				if ( num38 == 3 ) {
					num38 = 4;
				}
				if ( num39 == 3 ) {
					num39 = 4;
				}
				int num51 = num38 + num39;
				num44 += num51;
				int num52 = ( ( num47 - 1 ) * 6 ) + num51 - 1;
				char ch;
				if ( num52 < 10 ) {
					ch = (char) ( 0x30 + num52 );
				} else {
					ch = (char) ( ( 0x41 + num52 ) - 10 );
				}
				if ( num32 < index - 5 ) {
					builder2.Append( ch );
				} else {
					num43 -= num47;
					num44 -= num51;
					num43 = num43 % 6;
					if ( num43 == 0 ) {
						num43 = 6;
					}
					num44 = num44 % 6;
					if ( num44 == 0 ) {
						num44 = 6;
					}
					if ( num43 != num47 || num44 != num51 ) {
						return false;
					}
				}
			}
			return true;
		}

		private bool ExtendBounds( ref Rectangle rectangle_1, ref Rectangle rectangle_2, int find, int[] runs, int num, int num2 ) {
			bool flag;
			
			if ( this.symbology == Obralio.Bars.Symbologies.IntelligentMail )
				flag = this.ExtendIntelligentMailBounds( ref rectangle_1, ref rectangle_2, find, runs, num, num2 );
			else {
				if ( find == 90 || find == 270 ) {
					int num_1 = 2 * rectangle_1.Height;
					int num_2 = 2 * rectangle_2.Height;
					if ( find == 90 ) {
						rectangle_1.Y -= num_1;
						rectangle_2.Y -= num_2;
					}
					rectangle_1.Height += num_1;
					rectangle_2.Height += num_2;

					if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ||
						this.symbology == Obralio.Bars.Symbologies.AustraliaPost ||
						this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						
						if ( find == 270 ) {
							rectangle_1.Y -= num_1;
							rectangle_2.Y -= num_2;
						}
						rectangle_1.Height += num_1;
						rectangle_2.Height += num_2;
					}
				} else {
					int num_1 = 2 * rectangle_1.Width;
					int num_2 = 2 * rectangle_2.Width;
					if ( find == 360 ) {
						rectangle_1.X -= num_1;
						rectangle_2.X -= num_2;
					}
					rectangle_1.Width += num_1;
					rectangle_2.Width += num_2;

					if ( this.symbology == Obralio.Bars.Symbologies.Rm4scc ||
						this.symbology == Obralio.Bars.Symbologies.AustraliaPost ||
						this.symbology == Obralio.Bars.Symbologies.IntelligentMail ) {
						
						if ( find == 180 ) {
							rectangle_1.X -= num_1;
							rectangle_2.X -= num_2;
						}
						rectangle_1.Width += num_1;
						rectangle_2.Width += num_2;
					}
				}
	
				flag = true;
			}
			
			return flag;
		}

		private bool ExtendIntelligentMailBounds( ref Rectangle rectangle_1, ref Rectangle rectangle_2, int find, int[] runs, int num, int num2 ) {
			if ( find == 90 || find == 270 ) {
				int num5 = Math.Abs( ( rectangle_2.Left + rectangle_2.Width ) - rectangle_1.Left ) * 9 / 129;
				int num7 = ( num5 / 10 ) + 1;
				
				int num9 = 0;
				int num12;
				do {
					num9 += num7;
					num12 = this.reader.TraceLine( rectangle_1.Left, rectangle_1.Top - num9, rectangle_2.Left + rectangle_2.Width, rectangle_2.Top - num9, runs, num, num2 );
				} while ( num12 >= 8 && num9 < num5 );

				if ( num9 >= num5 ) {
					return false;
				}

				int num11 = 0;
				do {
					num11 += num7;
					num12 = this.reader.TraceLine( rectangle_1.Left, ( rectangle_1.Top + rectangle_1.Height ) + num11, rectangle_2.Left + rectangle_2.Width, ( rectangle_2.Top + rectangle_2.Height ) + num11, runs, num, num2 );
				} while ( num12 >= 8 && num11 < num5 );

				if ( num11 >= num5 ) {
					return false;
				}

				rectangle_1.Height += num9 + num11;
				rectangle_2.Height += num9 + num11;
				rectangle_1.Y -= num9;
				rectangle_2.Y -= num9;
			} else {
				int num5 = Math.Abs( ( rectangle_2.Top + rectangle_2.Height ) - rectangle_1.Top ) * 9 / 129;
				int num7 = ( num5 / 10 ) + 1;
				
				int num9 = 0;
				int num12;
				do {
					num9 += num7;
					num12 = this.reader.TraceLine( ( rectangle_1.Left + rectangle_1.Width ) + num9, rectangle_1.Top, ( rectangle_2.Left + rectangle_2.Width ) + num9, rectangle_2.Top + rectangle_2.Height, runs, num, num2 );
				} while ( num12 >= 8 && num9 < num5 );

				if ( num9 >= num5 ) {
					return false;
				}

				int num11 = 0;
				do {
					num11 += num7;
					num12 = this.reader.TraceLine( rectangle_1.Left - num11, rectangle_1.Top, rectangle_2.Left - num11, rectangle_2.Top + rectangle_2.Height, runs, num, num2 );
				} while ( num12 >= 8 && num11 < num5 );

				if ( num11 >= num5 ) {
					return false;
				}

				rectangle_1.Width += num9 + num11;
				rectangle_2.Width += num9 + num11;
				rectangle_1.X -= num11;
				rectangle_2.X -= num11;
			}
			return true;
		}

		private StringBuilder DecodeAustraliaPost( int[] array1 ) {
			int low = ( ( array1.Length - 4 ) / 3 );
			int[] local_1 = new int[low];
			int num2 = 0;
			while ( num2 < low ) {
				local_1[num2] = ( ( array1[num2 * 3 + 2] << 4 ) + ( array1[num2 * 3 + 3] << 2 ) ) + array1[num2 * 3 + 4];
				num2++;
			}
			ErrorCorrection.GaloisField local_2 = new ErrorCorrection.GaloisField( Obralio.Bars.Symbologies.AustraliaPost );
			int num3 = local_2.CorrectErrorsAt( local_1, low - 4, 4 );
			if ( num3 < 0 ) {
				return null;
			}
			if ( num3 > 0 ) {
				num2 = 0;
				while ( num2 < low ) {
					array1[num2 * 3 + 2] = local_1[num2] >> 4;
					array1[num2 * 3 + 3] = ( local_1[num2] >> 2 ) & 3;
					array1[num2 * 3 + 4] = local_1[num2] & 3;
					num2++;
				}
			}
			StringBuilder builder1 = new StringBuilder();
			int num4 = ( array1[2] * 3 ) + array1[3];
			int num5 = ( array1[4] * 3 ) + array1[5];
			builder1.Append( num4 );
			builder1.Append( num5 );
			builder1.Append( " " );
			int num6 = ( num4 * 10 ) + num5;
			int num7 = -1;
			int num8 = -1;
			if ( ( num6 == 11 ) || ( num6 == 87 ) || ( num6 == 45 ) || ( num6 == 92 ) || ( num6 == 44 ) ) {
				num7 = 23;
				num8 = 37;
			} else if ( num6 == 59 ) {
				num7 = 38;
				num8 = 52;
			} else if ( num6 == 62 ) {
				num7 = 53;
				num8 = 67;
			}
			if ( ( num7 == -1 ) || ( array1.Length != num8 ) ) {
				return null;
			}
			num2 = 0;
			while ( num2 < 8 ) {
				int num9 = ( array1[6 + ( num2 * 2 )] * 3 ) + array1[7 + ( num2 * 2 )];
				builder1.Append( num9 );
				num2++;
			}
			builder1.Append( " " );
			if ( ( num8 == 52 ) || ( num8 == 67 ) ) {
				if ( customerTable.Equals( TextHelpers.DecodeBase64Text( "QgA=" ) ) ) {
					int num10 = ( num8 == 52 ) ? 16 : 31;
					num2 = 0;
					while ( num2 < num10 ) {
						builder1.Append( array1[22 + num2] );
						num2++;
					}
				} else if ( customerTable.Equals( TextHelpers.DecodeBase64Text( "TgA=" ) ) ) {
					int num10 = ( num8 == 52 ) ? 8 : 15;
					num2 = 0;
					while ( num2 < num10 ) {
						int num11 = ( array1[22 + ( num2 * 2 )] * 3 ) + array1[23 + ( num2 * 2 )];
						if ( num11 > 9 ) {
							break;
						}
						builder1.Append( num11 );
						num2++;
					}
				} else if ( customerTable.Equals( TextHelpers.DecodeBase64Text( "QwA=" ) ) ) {
					int num10 = ( num8 == 52 ) ? 5 : 10;
					num2 = 0;
					while ( num2 < num10 ) {
						int num11 = ( ( array1[22 + ( num2 * 3 )] * 16 ) + ( array1[23 + ( num2 * 3 )] * 4 ) ) + array1[24 + ( num2 * 3 )];
						builder1.Append( customerChars[num11] );
						num2++;
					}
				}
				builder1.Append( " " );
			}
			num2 = 0;
			while ( num2 < 4 ) {
				int num12 = ( ( array1[num7 + ( num2 * 3 )] * 16 ) + ( array1[num7 + 1 + ( num2 * 3 )] * 4 ) ) + array1[num7 + 2 + ( num2 * 3 )];
				if ( num12 < 10 ) {
					builder1.Append( "0" );
				}
				builder1.Append( num12 );
				num2++;
			}
			return builder1;
		}

		private StringBuilder DecodeIntelligentMail( int[] array1 ) {
			int[] values = new int[10];
			int num = 0;
			int num2 = 1;
			int index = 0;
			while ( index < 10 ) {
				int num4 = 1;
				int bitCount = 0;
				for ( int i = 0; i < 13; i++ ) {
					if ( ( array1[index] & num4 ) != 0 ) {
						bitCount++;
					}
					num4 = num4 << 1;
				}
				if ( bitCount == 8 ) {
					array1[index] ^= 0x1fff;
					num |= num2;
					bitCount = 13 - bitCount;
				} else if ( ( bitCount != 5 ) && ( bitCount != 2 ) ) {
					return null;
				}
				num2 = num2 << 1;
				values[index] = LookupCodeword( array1[index], bitCount );
				index++;
			}
			if ( values[0] >= 659 ) {
				values[0] = values[0] - 659;
				num |= 0x400;
			}
			values[9] = values[9] / 2;
			 
			BinaryPolynomial sum = new BinaryPolynomial( values[0] );
			BinaryPolynomial den = new BinaryPolynomial( 1365 );
			int num6 = 1;
			while ( num6 < 9 ) {
				sum = sum.Multiply( den );
				sum = sum.AddShifted( new BinaryPolynomial( values[num6] ), 0 );
				num6++;
			}
			sum = sum.Multiply( new BinaryPolynomial( 636 ) );
			sum = sum.AddShifted( new BinaryPolynomial( values[9] ), 0 );
			if ( !sum.CheckCrc( num ) ) {
				return null;
			}
			char[] chArray = new char[20];
			num6 = 0;
			while ( num6 < 20 ) {
				chArray[num6] = '0';
				num6++;
			}
			BinaryPolynomial[] parts = new BinaryPolynomial[2];
			parts[0] = sum;
			for ( num6 = 0; num6 < 18; num6++ ) {
				parts = parts[0].Split( 10 );
				chArray[19 - num6] = (char) ( 0x30 + parts[1].ToNibble() );
			}
			parts = parts[0].Split( 5 );
			chArray[1] = (char) ( 0x30 + parts[1].ToNibble() );
			parts = parts[0].Split( 10 );
			chArray[0] = (char) ( 0x30 + parts[1].ToNibble() );
			long routing = parts[0].ToLong();
			int exponent;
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
			char[] newchars = new char[20 + exponent];
			num6 = 0;
			while ( num6 < newchars.Length ) {
				newchars[num6] = '0';
				num6++;
			}
			for ( num6 = 0; num6 < 20; num6++ ) {
				newchars[num6] = chArray[num6];
			}
			string sb = string.Concat( "", routing );
			if ( exponent > 0 ) {
				num6 = 0;
				while ( num6 < sb.Length ) {
					newchars[( newchars.Length - 1 ) - num6] = sb[( sb.Length - 1 ) - num6];
					num6++;
				}
			}
			StringBuilder builder1 = new StringBuilder();
			num6 = 0;
			while ( num6 < newchars.Length ) {
				builder1.Append( newchars[num6] ); 
				num6++;
			}
			return builder1;
		}

		private int LookupCodeword( int input, int bits ) {
			int pairIndex = 0;
			int palindromeIndex = bits == 2 ? 77 : 1286;
			int offset = bits == 2 ? 1287 : 0;
			for ( int i = 0; i < 8192; i++ ) {
				int num3 = 0;
				int num4 = 1;
				for ( int num5 = 0; num5 < 13; num5++ ) {
					if ( ( i & num4 ) != 0 ) {
						num3++;
					}
					num4 = num4 << 1;
				}
				if ( num3 != bits ) {
					continue;
				}
				int num6 = 0;
				int num7 = i;
				for ( int k = 0; k < 16; k++ ) {
					num6 = num6 << 1;
					num6 = num6 | ( num7 & 1 );
					num7 = num7 >> 1;
				}
				num6 = num6 >> 3;
				if ( num6 < i ) {
					continue;
				}
				if ( i == num6 ) {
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
				if ( num6 == input ) {
					return pairIndex + offset;
				}
				pairIndex++;
			}
			return -1;
		}
	}
}
