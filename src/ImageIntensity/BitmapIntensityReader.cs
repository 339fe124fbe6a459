/*
 * Reads grey intensities from a 16-bit-per-pixel bitmap. It takes three 5-bit channels from each
 * pixel, scales each by 8 and averages them, for a single pixel, a whole row or a whole column.
 */
using System.Drawing;
using Bars.Imaging;

namespace ImageIntensity {
	internal sealed class BitmapIntensityReader : BitmapBarImage {
		internal BitmapIntensityReader(Bitmap img) : base(img) { }
		public override unsafe int GetIntensity(int x, int y) {
			int red, green, blue, pixel;
			// Each pixel is two bytes, so the column offset is x shifted left by 1; nothing checks
			// bounds, so x and y must lie inside the image.
			byte* address = (byte*)BaseAddress + y * Stride + (x << 1);
			pixel = *(ushort*)address;
			// The lowest 5 bits are blue, then green, then red, and the top bit is ignored; all
			// bits set gives 31<<3 = 248 for each channel, so 248 overall.
			blue = (pixel & 31) << 3;
			pixel = pixel >> 5;
			green = (pixel & 31) << 3;
			pixel = pixel >> 5;
			red = (pixel & 31) << 3;
			return (blue + green + red) / 3;
		}
		/// <summary>
		/// values must hold at least Width entries; the pointer steps 2 bytes per pixel along the
		/// row.
		/// </summary>
		public override unsafe void GetRowIntensities(int y, int[] values) {
			int width = Width;
			int red, green, blue, pixel;
			byte* address = (byte*)BaseAddress + y * Stride;
			for (int i = 0; i < width; i++) {
				pixel = *(ushort*)address; blue = (pixel & 31) << 3; pixel = pixel >> 5;
				green = (pixel & 31) << 3; pixel = pixel >> 5; red = (pixel & 31) << 3;
				values[i] = (blue + green + red) / 3; address += 2;
			}
		}
		/// <summary>
		/// values must hold at least Height entries; the pointer steps one Stride per pixel down
		/// the column.
		/// </summary>
		public override unsafe void GetColumnIntensities(int x, int[] values) {
			int height = Height; int red, green, blue, pixel;
			byte* address = (byte*)BaseAddress + (x << 1);
			for (int i = 0; i < height; i++) {
				pixel = *(ushort*)address; blue = (pixel & 31) << 3; pixel >>= 5; green = (pixel & 31) << 3;
				pixel >>= 5; red = (pixel & 31) << 3; values[i] = (blue + green + red) / 3; address += Stride;
			}
		}
	}
}
