/*
 * Builds a closed GDI+ region from parallel x and y arrays and keeps its own copies of the
 * coordinates. It also stores the axis-aligned bounding rectangle and answers point and rectangle
 * hit tests against the region.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Geometry.Regions
{
	internal class PolygonRegion
	{
		private Region region;

		private Rectangle bounds;

		internal int[] XCoords;

		internal int[] YCoords;

		internal int PointCount;

		internal PolygonRegion(int[] xPoints, int[] yPoints, int numbPoints)
		{
			int minX = int.MaxValue;
			int minY = int.MaxValue;
			int maxX = int.MinValue;
			int maxY = int.MinValue;
			PointCount = numbPoints;
			Point[] points = new Point[numbPoints];
			byte[] types = new byte[numbPoints];
			XCoords = new int[numbPoints];
			YCoords = new int[numbPoints];
			for (int i = 0; i < numbPoints; i++)
			{
				points[i] = new Point(xPoints[i], yPoints[i]);
				// Each point starts as a line endpoint. The first is then marked as the start, and
				// the last also closes the subpath back to it, so numbPoints must be at least one.
				types[i] = (byte)PathPointType.Line;
				if (xPoints[i] < minX)
				{
					minX = xPoints[i];
				}
				if (yPoints[i] < minY)
				{
					minY = yPoints[i];
				}
				if (xPoints[i] > maxX)
				{
					maxX = xPoints[i];
				}
				if (yPoints[i] > maxY)
				{
					maxY = yPoints[i];
				}
				XCoords[i] = xPoints[i];
				YCoords[i] = yPoints[i];
			}
			types[0] = (byte)PathPointType.Start;
			types[numbPoints - 1] |= (byte)PathPointType.CloseSubpath;
			// The path is needed only to build the region, so it is disposed as soon as the region
			// exists.
			GraphicsPath path = new GraphicsPath(points, types);
			region = new Region(path);
			path.Dispose();
			// Width and height are max minus min, so points (2,3), (10,3) and (10,7) give a
			// rectangle at (2,3) that is 8 wide and 4 high.
			bounds = new Rectangle(minX, minY, maxX - minX, maxY - minY);
		}

		internal Rectangle GetBounds()
		{
			return bounds;
		}

		internal bool IsRectangleVisible(Rectangle h)
		{
			return region.IsVisible(h);
		}

		internal bool IsPointVisible(int h, int n)
		{
			return region.IsVisible(new Point(h, n));
		}
	}
}
