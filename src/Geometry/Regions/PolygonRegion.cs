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
			int num = 2147483647;
			int num2 = 2147483647;
			int num3 = -2147483648;
			int num4 = -2147483648;
			PointCount = numbPoints;
			Point[] array = new Point[numbPoints];
			byte[] array2 = new byte[numbPoints];
			XCoords = new int[numbPoints];
			YCoords = new int[numbPoints];
			for (int i = 0; i < numbPoints; i++)
			{
				array[i] = new Point(xPoints[i], yPoints[i]);
				array2[i] = 1;
				if (xPoints[i] < num)
				{
					num = xPoints[i];
				}
				if (yPoints[i] < num2)
				{
					num2 = yPoints[i];
				}
				if (xPoints[i] > num3)
				{
					num3 = xPoints[i];
				}
				if (yPoints[i] > num4)
				{
					num4 = yPoints[i];
				}
				XCoords[i] = xPoints[i];
				YCoords[i] = yPoints[i];
			}
			array2[0] = 0;
			array2[numbPoints - 1] |= 128;
			GraphicsPath path = new GraphicsPath(array, array2);
			region = new Region(path);
			path.Dispose();
			bounds = new Rectangle(num, num2, num3 - num, num4 - num2);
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
