/*
 * Reads intensities from a one-byte-per-pixel palette bitmap by looking up each byte in a
 * brightness table built once from the palette. Coordinates are not bounds-checked, so callers
 * must stay inside the image.
 */
using System.Drawing;

namespace PaletteImaging
{
	sealed class PaletteIntensityMap : Bars.Imaging.BitmapBarImage
	{
		int[] brightness;

		internal PaletteIntensityMap(Bitmap img) : base(img)
		{
			System.Drawing.Imaging.ColorPalette palette = img.Palette;
			Color[] entries = palette.Entries;
			int count = entries.Length;
			brightness = new int[count];
			for (int i = 0; i < count; i++)
			{
				// GetBrightness returns a value from 0 to 1, and the scaling truncates, so 0.5
				// becomes 127.
				brightness[i] = (int) ( entries[i].GetBrightness() * 255 );
			}
		}

		public unsafe override int GetIntensity(int x, int y) 
		{
			byte* pixel = (byte*) (BaseAddress + y * Stride + x);
			return brightness[*pixel];
		}

		public unsafe override void GetRowIntensities(int row, int[] values) 
		{
			int width = Width;
			byte* pixel = (byte*) (BaseAddress + row * Stride);
			for (int i = 0; i < width; i ++)
			{
				values[i] = brightness[*(pixel ++)];
			}
		}

		public unsafe override void GetColumnIntensities(int column, int[] values) 
		{
			int height = Height;
			// Moves down the column one Stride per row.
			byte* pixel = (byte*) BaseAddress + column;
			for (int i = 0; i < height; i ++)
			{
				values[i] = brightness[*pixel];
				pixel += Stride;
			}
		}
	}
}
