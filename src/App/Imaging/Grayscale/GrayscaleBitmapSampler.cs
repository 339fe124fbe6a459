using System.Drawing;
using Bars.Imaging;

namespace App.Imaging.Grayscale
{
	/// <summary>
	///  A bitmap sampler for 24-bit RGB color bitmaps.
	/// </summary>
	internal sealed class GrayscaleBitmapSampler : BitmapBarImage
	{
		/// <summary>
		///  Constructs a sampler that can read intensities
		///  from the given Bitmap.
		/// </summary>
		///  <param name="img"></param> 
		internal GrayscaleBitmapSampler(Bitmap img) : base(img)
		{}

		/// <summary>
		///  Returns the intensity of the specified pixel.
		/// </summary>
		///  <param name="x"> x-coordinate </param> 
		/// <param name="y"> y-coordinate </param>
		/// <returns> the intensity at (x, y), between 0 and 255 inclusive </returns>
		public override unsafe int GetIntensity(int x, int y)
		{
			// Pixels are 3 bytes in blue, green, red order; rows begin Stride bytes apart, which
			// can exceed Width * 3.
			byte* pixel = (byte*)BaseAddress + y * Stride + x * 3;
			
			int blue, green, red;
			blue = *(pixel++);
			green = *(pixel++);
			red = *pixel;
			
			// Truncated plain mean: (10 + 20 + 31) / 3 gives 20, always within 0 to 255.
			int intensity = (blue + green + red) / 3;
			
			return intensity;
		}

		/// <summary>
		///  Fills the intensities array with the intensities of row
		///  y of this image.
		/// </summary>
		///  <param name="y"> row to fill into intensities </param> <param name="intensities"> the array that
		///  will hold the row
		/// </param>
		public override unsafe void GetRowIntensities(int y, int[] intensities)
		{
			int width = Width;
			int red, green, blue;
			
			// intensities needs at least Width entries.
			byte* pixel = (byte*)BaseAddress + y * Stride;
			for (int x = 0; x < width; x += 1)
			{
				blue = *(pixel++);
				green = *(pixel++);
				red = *(pixel++);
				
				intensities[x] = (blue + green + red) / 3;
			}
		}

		/// <summary>
		///  Fills the intensities array with the intensities of column
		///  x of this image.
		/// </summary>
		///  <param name="x"> column to fill into intensities </param> <param name="intensities"> the array
		///  that will hold the column
		/// </param>
		public override unsafe void GetColumnIntensities(int x, int[] intensities)
		{
			int height = Height;
			int red, green, blue;
			
			byte* pixel = (byte*)BaseAddress + x * 3;
			for (int y = 0; y < height; y += 1)
			{
				// Get pixel from top of column
				blue = *pixel; // Blue
				green = *(pixel+1); // Green
				red = *(pixel+2); // Red

				intensities[y] = (blue + green + red) / 3;
				// Adding Stride moves to this column in the next row; intensities needs at least
				// Height entries.
				pixel += Stride;
			}
		}
	}
}
