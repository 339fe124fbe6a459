/*
 * Helpers that build test images and read them with BarReader. Render draws a ZXing.Net symbol and
 * converts it to 24bpp RGB. Convert and Join redraw images onto new bitmaps that are cleared to
 * white.
 */
using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;

namespace Obralio.Bars.Tests
{
    /// <summary>Test images: codes rendered by ZXing.Net, and format conversions.</summary>
    internal static class Images
    {
        /// <summary>
        /// PureBarcode draws the bars without human-readable text; margin is in the writer's units.
        /// </summary>
        internal static Bitmap Render(BarcodeFormat format, string text, int width = 300, int height = 80, int margin = 20)
        {
            var writer = new BarcodeWriter
            {
                Format = format,
                Options = new EncodingOptions { Width = width, Height = height, Margin = margin, PureBarcode = true }
            };
            return To24(writer.Write(text));
        }

        /// <summary>A copy in 24bpp RGB.</summary>
        internal static Bitmap To24(Bitmap source)
        {
            return Convert(source, PixelFormat.Format24bppRgb);
        }

        internal static Bitmap Convert(Bitmap source, PixelFormat format)
        {
            // Clearing to white first means any transparent source pixels come out white after
            // DrawImage.
            var copy = new Bitmap(source.Width, source.Height, format);
            using (var g = Graphics.FromImage(copy))
            {
                g.Clear(Color.White);
                g.DrawImage(source, 0, 0, source.Width, source.Height);
            }
            return copy;
        }

        /// <summary>Two images side by side (or stacked), on white.</summary>
        internal static Bitmap Join(Bitmap a, Bitmap b, bool stacked = false)
        {
            // Side by side, 300×80 and 200×80 give 500×80; stacked, they give 300×160.
            var joined = new Bitmap(stacked ? System.Math.Max(a.Width, b.Width) : a.Width + b.Width,
                stacked ? a.Height + b.Height : System.Math.Max(a.Height, b.Height), PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(joined))
            {
                g.Clear(Color.White);
                g.DrawImage(a, 0, 0, a.Width, a.Height);
                // b goes below a when stacked and to its right otherwise; any area that neither
                // covers stays white.
                g.DrawImage(b, stacked ? 0 : a.Width, stacked ? a.Height : 0, b.Width, b.Height);
            }
            return joined;
        }

        internal static BarCode[] Read(Bitmap image, Symbologies symbology, Directions direction = Directions.East)
        {
            // Reads a single symbology in one direction, East unless the caller passes another.
            return new BarReader(image).Read(new ReadOpts { Symbology = symbology, Direction = direction });
        }
    }
}
