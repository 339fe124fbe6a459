/*
 * Reads 16-bit grayscale pixels directly from the base class's pixel memory. Each pixel is scaled
 * to the range 0 to 255 by keeping its high byte, and can be read alone, as a whole row or as a
 * whole column.
 */
using System;

using System.Drawing;
using Bars.Imaging;

namespace Intensity {
// ---------------------------------------------------------------------------
/// <summary>
///		For UInt16 bitmaps (no palette)
/// </summary>
// ---------------------------------------------------------------------------
internal sealed class BitmapIntensityReader: BitmapBarImage {

	// -----------------------------------------------------------------------
	// Constructor
	internal BitmapIntensityReader (Bitmap img) : base (img) {
	}


	// -----------------------------------------------------------------------
	public override unsafe int GetIntensity (int x, int y) {
		double intens;

		// Each pixel takes two bytes, so x << 1 is its byte offset within the row; y is widened to
		// long before multiplying by Stride so that large images cannot overflow int.
		byte *row = (byte*)BaseAddress + (long)y * Stride + (x << 1);

		intens = *((UInt16*)(row));
		
		// Shifting right by 8 keeps the high byte, e.g. 51200 becomes 200.
		int v = ((int)(intens)) >> 8;

		return v;
	}

	// -----------------------------------------------------------------------
	public override unsafe void GetRowIntensities (int y, int[] data) {
		// data must hold at least Width entries.
		int w = Width, i;
		UInt16 v;

		byte *row = (byte*)BaseAddress + (long)y * Stride;
		for (i = 0; i < w; i ++) {
			v = (*((UInt16*)(row)));
			data [i] = (int)(v) >> 8;
			row += 2;
		}
	}


	// -----------------------------------------------------------------------
	public override unsafe void GetColumnIntensities (int x, int[] data) {
		int h = Height;
		int i;

		UInt16 v;

		// Starts at column x of the first row and advances one Stride per pixel, so it stays in
		// that column; data must hold at least Height entries.
		byte *row = (byte*)BaseAddress + (x << 1);
		for (i = 0; i < h; i ++) {
			v = (*((UInt16*)(row)));
			data [i] = (int)(v) >> 8;
			row += Stride;
		}
	}
}

}
