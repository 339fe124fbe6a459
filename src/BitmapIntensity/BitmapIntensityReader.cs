using System.Drawing;

namespace BitmapIntensity
{
	internal sealed class BitmapIntensityReader : Bars.Imaging.BitmapBarImage
	{
		internal BitmapIntensityReader(Bitmap img)
			: base(img)
		{

		}

		public override unsafe int GetIntensity(int x, int y)
		{
			// Offset is y * Stride + 4x + 1, so x = 2 lands on byte 9 of row y.
			byte* ptr = (byte*)this.BaseAddress + y * Stride + (x << 2) + 1;
			int r = *ptr++;
			int g = *ptr++;
			int b = *ptr;

			return (r + g + b) / 3;
		}

		public override unsafe void GetRowIntensities(int y, int[] intensities)
		{
			int width = Width;

			byte* ptr = (byte*)this.BaseAddress + y * Stride + 1;

			for (int x = 0; x < width; x++)
			{
				int b1 = *ptr++;
				int b2 = *ptr++;
				int b3 = *ptr++;
				ptr++;

				intensities[x] = (b1 + b2 + b3) / 3;
			}
		}

		public override unsafe void GetColumnIntensities(int x, int[] intensities)
		{
			int height = Height;

			byte* ptr = (byte*)this.BaseAddress + (x << 2) + 1;

			for (int y = 0; y < height; y++)
			{
				int b1 = *ptr;
				int b2 = *(ptr + 1);
				int b3 = *(ptr + 2);

				intensities[y] = (b1 + b2 + b3) / 3;

				ptr += Stride;
			}
		}
	}
}
