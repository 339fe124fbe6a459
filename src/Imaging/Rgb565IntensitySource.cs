/*
 * Supplies grey intensities from a 16-bit bitmap with 5 bits of blue in the low bits, then 6 of
 * green and 5 of red. Pixels are read through raw pointers from the base class's BaseAddress and
 * Stride, for a single pixel, a whole row or a whole column.
 */
namespace Imaging
{
    internal sealed class Rgb565IntensitySource : Bars.Imaging.BitmapBarImage
    {
        internal Rgb565IntensitySource(System.Drawing.Bitmap img) : base(img)
        {
        }

        public override unsafe int GetIntensity(int x, int y)
        {
            int b, g, r;

            byte* bitmapPtr = (byte*)BaseAddress + ((long)y *
                Stride) + (x * 2);

            // There is no bounds check, so x and y must lie inside the bitmap. Each channel is
            // shifted up to 8 bits, so white 0xFFFF gives 248, 252 and 248, which average to 249.
            int pixel = *((ushort*)bitmapPtr);

            // BGR 5:6:5 16-bit
            b = (pixel & (0x1F)) << 3;
            pixel = pixel >> 5;

            g = (pixel & (0x3F)) << 2;
            pixel = pixel >> 6;

            r = (pixel & (0x1F)) << 3;

            int intensity = (r + g + b) / 3;

            return intensity;
        }

        /// <summary>
        /// intensities must hold at least Width entries; the pointer advances 2 bytes per pixel.
        /// </summary>
        public override unsafe void GetRowIntensities(int row, System.Int32[] intensities)
        {
            int w = Width;
            int b, g, r, pixel;

            byte* bitmapPtr = (byte*)BaseAddress + ((long)row *
                Stride);

            int index = 0;

            while (index < w)
            {
                pixel = *((ushort*)bitmapPtr);

                b = (pixel & (0x1F)) << 3;
                pixel = pixel >> 5;

                g = (pixel & (0x3F)) << 2;
                pixel = pixel >> 6;

                r = (pixel & (0x1F)) << 3;

                intensities[index] = (r + g + b) / 3;

                bitmapPtr += 2;

                index++;
            }
        }

        public override unsafe void GetColumnIntensities(int col, System.Int32[] intensities)
        {
            int h = Height;
            int b, g, r, pixel;

            // Starts at row 0 and steps down one Stride per pixel; intensities needs at least
            // Height entries.
            byte* bitmapPtr = (byte*)BaseAddress + (col * 2);

            int index = 0;

            while (index < h)
            {
                pixel = *((ushort*)bitmapPtr);

                b = (pixel & (0x1F)) << 3;
                pixel = pixel >> 5;

                g = (pixel & (0x3F)) << 2;
                pixel = pixel >> 6;

                r = (pixel & (0x1F)) << 3;

                intensities[index] = (r + g + b) / 3;

                bitmapPtr += Stride;

                index++;
            }
        }
    }
}
