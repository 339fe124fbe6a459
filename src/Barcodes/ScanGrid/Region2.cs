/*
 * Holds a rectangle as its center point plus width and height, all as doubles. The properties are
 * plain read/write with no validation, and the parameterless constructor leaves all four values at
 * zero.
 */
namespace Barcodes.ScanGrid
{
	internal class Region2
	{
		private double centerX;
		private double centerY;
		private double width;
		private double height;

		internal Region2()
		{
		}

		internal Region2(double xx, double yy, double ww, double hh)
		{
			centerX = xx;
			centerY = yy;
			width = ww;
			height = hh;
		}

		internal double CenterX
		{
			get
			{
				return centerX;
			}
			set
			{
				centerX = value;
			}
		}

		internal double CenterY
		{
			get
			{
				return centerY;
			}
			set
			{
				centerY = value;
			}
		}

		internal double Width
		{
			get
			{
				return width;
			}
			set
			{
				width = value;
			}
		}

		internal double Height
		{
			get
			{
				return height;
			}
			set
			{
				height = value;
			}
		}
	}
}
