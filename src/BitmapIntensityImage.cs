using System.Drawing;
using System.Drawing.Imaging;

using Bars.Imaging ;

/// <summary>
/// Reads grayscale intensities from 32-bit bitmap data.
/// </summary>
internal sealed class BitmapIntensityImage : BitmapBarImage
{
	internal BitmapIntensityImage(Bitmap bitmap) : base( bitmap )
	{
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Grayscale as the mean of the blue, green and red bytes
	/// </summary>
	unsafe public override int GetIntensity(int x, int y)
	{
		// Each pixel takes four bytes, so this holds only for 32-bit data; Stride covers any row
		// padding.
		byte* p = (byte*)(BaseAddress + (y * Stride) + (x << 2)) ;

		/* Note: Bitmap data is very odd: Blue, Green, Red, Alpha */
		
		byte blue, green, red ;
		blue = *p++ ;
		green = *p++ ;
		red = *p ;
		// Integer mean in 0..255, rounded down: blue 10, green 20 and red 31 give 61 / 3 = 20.
		return (blue + green + red) / 3 ;
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Grayscale as the mean of the blue, green and red bytes
	/// </summary>
	unsafe public override void GetRowIntensities(int rowIndex, int[] intensities)
	{
		int w = Width ;
		
		// Bitmap data is very odd: Blue, Green, Red, Alpha
		byte* p = (byte*)(BaseAddress + (rowIndex * Stride)) ;
		for (int i = 0; i < w; i++)
		{
			byte blue, green, red ;
			blue = *p++ ;
			green = *p++ ;
			red = *p++ ;
			// Skips alpha so p reaches the next pixel's blue byte.
			++p;
			intensities[i] = (red + green + blue) / 3 ;
		}
	}

	// ----------------------------------------------------------------

	/// <summary>
	/// Grayscale as the mean of the blue, green and red bytes
	/// </summary>
	unsafe public override void GetColumnIntensities(int columnIndex, int[] intensities)
	{
		int h = Height ;
		
		// Bitmap data is very odd: Blue, Green, Red, Alpha
		byte* p = (byte*)(BaseAddress + (columnIndex << 2)) ;
		for (int i = 0; i < h; i++)
		{
			byte blue, green, red ;
			blue = *p ;
			green = *(p + 1) ;
			red = *(p + 2) ;
			intensities[i] = (red + green + blue) / 3 ;
			// Stride moves to the same column in the next row.
			p += Stride ;
		}
	}

	// ----------------------------------------------------------------

}
