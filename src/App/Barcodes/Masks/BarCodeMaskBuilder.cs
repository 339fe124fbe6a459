/*
 * Blanks out barcodes that have already been found in scan lines. For each barcode whose bounding
 * rectangle crosses the given row or column, MaskRow and MaskColumn find the first and last points
 * inside the barcode's polygon along that line and set every sample between them to 255.
 * IntersectsAny reports whether any rectangle of a scan result is visible in any barcode polygon.
 * All three read the same barcode list that was passed to the constructor.
 */
using System.Collections;
using System.Drawing;
using Geometry.Regions;
using Scanning.Shapes;
using Obralio.Bars;

namespace App.Barcodes.Masks
{
    internal class BarCodeMaskBuilder
    {
        /// <summary>
        /// Holds the caller's list itself, so barcodes added to it later are masked too. Each entry
        /// is cast to BarCode.
        /// </summary>
        private ArrayList barCodes;

        internal BarCodeMaskBuilder(ArrayList barCodes)
        {
            this.barCodes = barCodes;
        }

        internal void MaskRow(int y, int[] row)
        {
            for (int i = 0; i < barCodes.Count; i++)
            {
                BarCode barCode = (BarCode)barCodes[i];

                Rectangle b = barCode.BoundingRect;

                // Only barcodes whose bounding rectangle covers row y are considered; b.Y +
                // b.Height itself is excluded.
                if (y >= b.Y && y < b.Y + b.Height)
                {
                    PolygonShape area = barCode.GetPolygon();

                    int start = b.X;

                    //find the start of the bubble (how far in it is)
                    for (; start < b.X + b.Width; start++)
                    {
                        // Scans inward from the rectangle's left side. With b.X 10, width 20 and
                        // the polygon covering x 14 to 25 on this row, start stops at 14 and end
                        // stops at 25.
                        if (area.IsPointVisible(start, y))
                        {
                            break;
                        }
                    }

                    // If no point of the row lies in the polygon, start runs to b.X + b.Width and
                    // end runs to b.X - 1, so the fill below writes nothing.
                    int end = b.X + b.Width - 1;

                    for (; end >= b.X; end--)
                    {
                        if (area.IsPointVisible(end, y))
                        {
                            break;
                        }
                    }

                    //bubbles shouldn't hang off the edge of the screen, but just in 
                    //case, let's be safe

                    if (start < 0)
                    {
                        start = 0;
                    }

                    if (end >= row.Length)
                    {
                        end = row.Length - 1;
                    }

                    // Everything from start to end inclusive is set to 255, including any points
                    // between them that lie outside the polygon.
                    for (; start <= end; )
                    {
                        row[start++] = 255;
                    }

                }

            }

        }


        internal void MaskColumn(int x, int[] column)
        {
            for (int i = 0; i < barCodes.Count; i++)
            {
                BarCode barCode = (BarCode) barCodes[i];

                Rectangle b = barCode.BoundingRect;

                // Same steps as MaskRow with the axes swapped.
                if (x >= b.X && x < b.X + b.Width)
                {

                    PolygonShape area = barCode.GetPolygon();

                    int start = b.Y;

                    //find the start of the bubble (how far in it is)
                    for (; start < b.Y + b.Height; start++)
                    {
                        if (area.IsPointVisible(x, start))
                        {
                            break;
                        }
                    }

                    int end = b.Y + b.Height - 1;

                    for (; end >= b.Y; end--)
                    {
                        if (area.IsPointVisible(x, end))
                        {
                            break;
                        }
                    }

                    //bubbles shouldn't hang off the edge of the screen, but just in 
                    //case, let's be safe

                    if (start < 0)
                    {
                        start = 0;
                    }

                    if (end >= column.Length)
                    {
                        end = column.Length - 1;
                    }

                    for (; start <= end; )
                    {
                        column[start++] = 255;
                    }

                }

            }
        }

        internal bool IntersectsAny(BarEdge scanData)
        {			
            for(int i = 0; i < barCodes.Count; i++)
            {
                BarCode barCode = (BarCode) barCodes[i];

                PolygonShape area = barCode.GetPolygon();

                // The rectangle list is fetched again for each barcode. The first visible
                // rectangle ends the search with true.
                ArrayList v = scanData.GetRectangles();

                System.Collections.IEnumerator ienum = v.GetEnumerator();

                while(ienum.MoveNext())
                {
                    Rectangle currRect = (Rectangle) ienum.Current;

                    if (area.IsRectangleVisible(currRect))
                    {
                        return true;
                    }
                }

            }

            return false;
        }
    }
}
