using System;
using System.Drawing;
using System.Drawing.Imaging;
using Obralio.Bars;

namespace Bars
{
	namespace Imaging
	{
		/// <summary>
		/// Provides an approach to processing images without using the System.Drawing.Graphics interface
		/// </summary>
		abstract internal class BitmapBarImage : BarImageable
		{
			protected Bitmap Source;
			protected BitmapData LockedData;
			private IntPtr iPtr;
			protected long BaseAddress;
			protected int Stride;

			internal  BitmapBarImage(Bitmap image)
			{
				this.Source = image;
			}			

			/// <summary>
			/// Locks the bitmap for reading and records where its pixel data starts.
			/// </summary>
			public virtual unsafe void Lock()
			{
				// The source pixel format is kept, so whatever reads from BaseAddress must decode
				// that layout; Unlock must come before the bitmap is locked again, since LockBits
				// on a locked bitmap throws.
				LockedData = Source.LockBits(new Rectangle(0, 0, Source.Width, Source.Height), ImageLockMode.ReadOnly, Source.PixelFormat);

				iPtr = LockedData.Scan0;

				// Stride is the byte distance between rows; it can exceed the pixel bytes of a row
				// and is negative for bottom-up bitmaps.
				Stride = LockedData.Stride;

				BaseAddress = (long)iPtr.ToPointer();
			}

			/// <summary>
			/// Releases the locked bitmap.
			/// </summary>
			public virtual void Unlock()
			{
				Source.UnlockBits(LockedData);
			}

			/// <summary>
			/// The height of this image.
			/// </summary>
			public int Height
			{
				get
				{
					return Source.Height;
				}
			}

			/// <summary>
			/// The width of this image.
			/// </summary>
			public int Width
			{
				get
				{
					return Source.Width;
				}
			}

			/// <summary>
			/// Retrieves the intensity for a particular pixel.
			/// </summary>
			public abstract int GetIntensity(int xCoordinate, int row);

			/// <summary>
			/// Retrieves the intensity for a series of pixels.
			/// </summary>
			public virtual void GetRowIntensities(int row, int[] intensities)
			{
				// intensities must hold at least Width elements.
				int horizontalLength = Width;
				for (int position = 0; position < horizontalLength; ++position)
				{
					intensities[position] = GetIntensity(position, row);
				}
			}        

			/// <summary>
			/// Retrieves the intensity for a series of pixels.
			/// </summary>
			public virtual void GetColumnIntensities(int column, int[] intensities)
			{
				// intensities must hold at least Height elements.
				int length = Height;
				for (int row = 0; row < length; ++row)
				{
					intensities[row] = GetIntensity(column, row);
				}
			}        

		}

	}

}
