using System.Drawing;
using Bars.Imaging;


namespace Pixels.OneBitPalette
{
	#region __Usings__

    using Rectangle = System.Drawing.Rectangle;
    using Bitmap = System.Drawing.Bitmap;
    using ColorPalette = System.Drawing.Imaging.ColorPalette;

	#endregion

	/// <summary>
	/// Wraps a 1bpp indexed image and gives fast access to the brightness
	/// of each pixel.  It keeps a look-up table, built from the palette,
	/// that maps every byte and bit position to the brightness of the
	/// matching palette entry, so Bitmap.GetPixel() is not needed.
	/// </summary>
	internal sealed class BitmapIntensityReader : BitmapBarImage
	{
		/// <summary>
		/// Brightness per palette entry; the lookup reads entries 0 and 1, so the palette needs at
		/// least two.
		/// </summary>
		private int[] brightness;
		private byte[] bitMasks;
		private int[] intensityLookup;

		#region Constructors

		internal BitmapIntensityReader (Bitmap img)
			:base (img)
		{
			ColorPalette palette = img.Palette;
			Color[] entries = palette.Entries;
			int len = entries.Length;
			//get the Brightness of each of the color table entries
			this.brightness = new int[len];
			for (int i = 0; i < len; i++)
			{
				this.brightness[i] =
							(int) (entries[i].GetBrightness () * 255);
			}
			this.bitMasks = new byte[8];
			// Bit 0 of a row is the most significant bit of its byte (mask 0x80).
			byte mask = 0x80;
			for (int i = 0; i < 8; i++)
			{
				this.bitMasks[i] = mask;
				mask = (byte) (mask / 2);
			}
			//build the look-up array
			this.intensityLookup = new int[2048];
			for (int i = 0; i < 256; i++)
			{
				for (int j = 0; j < 8; j ++)
				{
          // map to 0 if zero, else 1
					this.intensityLookup[(i << 3) | j] = 
								this.brightness[
											(i & this.bitMasks[j & 7]) == 0 ? 0 : 1];
				}
			}
		}
		#endregion Constructors
		#region Public Overridden Methods

    static BitmapIntensityReader()
    {
    }

    public unsafe override int GetIntensity (int x, int y)
    {
      byte* colordata = (byte*) ((this.BaseAddress + (
                  y * this.Stride)) + (x >> 3));
      // x >> 3 is the byte of pixel x, x & 7 its bit within the byte.
      return this.intensityLookup[(*colordata << 3) | (x & 7)];
    }

    public unsafe override void GetRowIntensities (int y, int[] intensities)
    {
      int width = this.Width;
      byte* colordata = (byte*) (this.BaseAddress + (
                  y * this.Stride));
      for (int x = 0; x < width; x++)
      {
        intensities[x] = this.intensityLookup[
                (*(colordata + (x >> 3)) << 3) | (x & 7)];
      }
    }

    public unsafe override void GetColumnIntensities (int x, int[] intensities)
    {
      int height = this.Height;
      byte* colordata = ((byte*) this.BaseAddress) + (x >> 3);
      int bit = x & 7;
      for (int y = 0; y < height; y++)
      {
        intensities[y] = this.intensityLookup[
                (*colordata << 3) | bit];
        colordata += this.Stride;
      }
    }
		#endregion Public Overridden Methods
	}
}
