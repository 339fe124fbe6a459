/*
 * Maps pixels of a 4-bit indexed bitmap, two per byte, to 0–255 intensities: each read picks a
 * nibble from the base class's buffer and looks it up in a palette brightness table built once in
 * the constructor.
 */
namespace Pixels.FourBitPalette {
	internal sealed class FourBitPaletteIntensityReader : Bars.Imaging.BitmapBarImage {
		private int[] paletteIntensities;

		internal FourBitPaletteIntensityReader( System.Drawing.Bitmap img ) : base( img ) {
			System.Drawing.Imaging.ColorPalette palette = img.Palette;
			System.Drawing.Color[ ] entries = palette.Entries;
			int count = entries.Length;
			paletteIntensities = new int[count];

			for( int i = 0; i < count; i++ ) {
				// Brightness from 0 to 1 is scaled and truncated, so 0.5 gives 127.
				paletteIntensities [ i ] = ( int ) ( entries[ i ].GetBrightness() * 255.0f );
			}
		}

		public override unsafe int GetIntensity( int x, int y ) {
			int index;
			// Pixel x sits in byte x >> 1, so x = 5 reads byte 2, and odd x takes the low nibble.
			byte* pixel = ( byte* ) ( BaseAddress + ( long ) y * Stride + ( x >> 1 ) );
			byte value = *pixel;
			if( ( x & 1 ) == 0 ) {
				index = value >> 4;
			} else {
				index = value & 15;
			}
			return paletteIntensities[ index ];
		}

		public override unsafe void GetRowIntensities( int y, int[] intensities ) {
			int width = Width;
			int index;
			byte* row = ( byte* ) ( BaseAddress + ( long ) y * Stride );
			for( int x = 0; x < width; ++x ) {
				byte value = *(byte*) ( ( long ) row + ( x >> 1 ) );
				if( ( x & 1 ) == 0 ) {
					index = value >> 4;
				} else {
					index = value & 15;
				}
				intensities[ x ] = paletteIntensities[ index ];
			}
		}

		public override unsafe void GetColumnIntensities( int x, int[] intensities ) {
			int height = Height;
			int index;
			// The nibble side depends only on x, so it is fixed before stepping down one stride
			// per row.
			byte* pixel = ( byte* ) BaseAddress + ( x >> 1 );
			bool highNibble = ( x & 1 ) == 0;
			for( int y = 0; y < height; ++y ) {
				byte value = *pixel;
				if( highNibble ) {
					index = value >> 4;
				} else {
					index = value & 15;
				}
				intensities[ y ] = paletteIntensities[ index ];
				pixel += Stride;
			}
		}
	}
}
