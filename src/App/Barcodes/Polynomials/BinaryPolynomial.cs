using System;
using System.Text;
namespace App.Barcodes.Polynomials
{
	/// <summary>
	/// Represents a big integer, implemented as an array length 104 of bits.
	/// </summary>
	internal class BinaryPolynomial
	{
		/// <summary>
		/// Always 104, set by the static constructor before any instance exists.
		/// </summary>
		private static int bitCount;

		/// <summary>
		/// Little-endian: bits[0] is the least significant bit, and every entry is 0 or 1.
		/// </summary>
		private int[] bits;
			
		private BinaryPolynomial() 
		{
			bits = new int[bitCount];
		}

		/// <summary>
		/// Initializes a BinaryPolynomial from an integer.
		/// </summary>
		/// <param name="numb"> the numb to init with </param>
		internal BinaryPolynomial(int numb) : this()
		{
			// int's >> copies the sign bit, so a negative numb fills all upper bits with 1, giving
			// a 104-bit two's complement value.
			for(int i = 0; i < bitCount; i++)
			{
				bits[i] = numb & 0x01;
				numb >>= 1;
			}
		}

		/// <summary>
		/// Copy-cstor for a multiple-precision integer.
		/// </summary>
		/// <param name="big"> </param>
		private BinaryPolynomial(BinaryPolynomial big) : this()
		{
			for (int i = 0; i < bitCount; i++)
				bits[i] = big.bits[i];
		}		
		
		static BinaryPolynomial()
		{
			bitCount = 104;
		}

		/// <summary>
		/// Adds a number, shifted left by the given count of bits, to the current number.
		/// </summary>
		/// <param name="addend"> the number to add. </param>
		/// <param name="shift"> the position of the least-significant bit (0-relative). </param>
		internal BinaryPolynomial AddShifted(BinaryPolynomial addend, int shift)
		{
			// Returns a new value and leaves this one unchanged. Addend bits shifted past bit 103
			// and the final carry are dropped, so sums wrap modulo 2^104.
			BinaryPolynomial sum = new BinaryPolynomial();

			// perform the addition
			int carry = 0;
			
			for(int w = 0; w < bitCount; w++) 
			{
				int x = w - shift; 
				int y = bits[w] + carry;

				if (x >= 0)
					y += addend.bits[x];

				// The bit plus carry plus addend bit is at most 3.
				if ((y == 2) || (y == 3))
				{
					y -= 2;
					carry = 1;
				} 
				else 
				{
					carry = 0;
				}

				sum.bits[w] = y;
			}

			return sum;
		}

		/// <summary>
		/// Divides the current number by a constant by long division.
		/// The quotient is placed first in the resulting array, the remainder second.
		/// </summary>
		/// <param name="divisor"> the constant. </param>
		/// <returns> quotient, followed by remainder. </returns>
		internal BinaryPolynomial[] Split(int divisor)
		{
			// divisor must be positive: this loop shifts it right until it reaches zero, which a
			// negative int never does.
			int remainder = divisor;

			int width = 0;

			while(remainder != 0)
			{
				remainder >>= 1;
				width++;
			}
		
			// The window is one bit wider than the divisor. After a subtraction it is below
			// divisor, and shifting in the next bit keeps it below 2 * divisor. For example,
			// divisor 5 (3 bits) gives width 4.
			width += 1;
			
			BinaryPolynomial quotient = new BinaryPolynomial();

			BinaryPolynomial two = new BinaryPolynomial(2);

			BinaryPolynomial current = new BinaryPolynomial(this);

			// Restoring long division. Each step reads the width-bit window ending just below bit
			// i and shifts the quotient left. If the window is at least divisor, it sets the low
			// quotient bit and writes the difference back.
			for(int i = bitCount; i >= width; i--)
			{
				int count = 0, shift = 1;
				for(int j = 0; j < width; j++)
				{
					if(current.bits[i - width + j] != 0)
						count += shift;
					
					shift <<= 1;
				}
					
				quotient = quotient.Multiply(two);

				if(count >= divisor)
				{
					remainder = count - divisor;
					quotient.bits[0] = 1;
					
					count -= divisor;

					for(int j = 0; j < width; j++)
					{
						if((count & 0x01) != 0)
						{
							current.bits[i - width + j] = 1;
						} 
						else 
						{
							current.bits[i - width + j] = 0;
						}
							
						count >>= 1;
					}
				} 
				else 
				{
					remainder = count;
				}
			}

			BinaryPolynomial[] ret = new BinaryPolynomial[2];
			
			ret[0] = quotient;
			
			// The remainder is the window value left after the last step.
			ret[1] = new BinaryPolynomial(remainder);
			
			return ret;
		}

		/// <summary>
		/// Converts the lowest 4 bits of a BinaryPolynomial to an integer.
		/// </summary>
		/// <returns> integer representation of the lowest 4 bits </returns>
		internal int ToNibble()
		{
			int value = 0;
			
			int weight = 1;

			for(int p = 0; p < 4; p++)
			{
				if(bits[p] != 0)
					value += weight;
				
				weight <<= 1;
			}

			return value;
		}

		/// <summary>
		/// Converts the lowest 40 bits of a BinaryPolynomial to a long.
		/// </summary>
		/// <returns> long representation of the lowest 40 bits </returns>
		internal long ToLong()
		{
			long value = 0;
			
			long weight = 1;

			for(int p = 0; p < 40; p++)
			{
				if(bits[p] != 0)
					value += weight;
				
				weight <<= 1;
			}

			return value;
		}

		/// <summary>
		/// Multiplies the current number by n.
		/// </summary>
		/// <param name="factor"> the number to multply by. </param>
		/// <returns> the product of the current big and n. </returns>
		internal BinaryPolynomial Multiply(BinaryPolynomial factor)
		{
			BinaryPolynomial product = new BinaryPolynomial();
			
			for(int p = 0; p < bitCount; p++)
			{
				if(bits[p] != 0)
					product = product.AddShifted(factor, p); //add to the existing number
			}

			return product;
		}

		/// <summary>
		/// Computes an 11-bit CRC over the 13 bytes of the current BinaryPolynomial,
		/// highest byte first, and compares it with the expected value.
		/// </summary>
		/// <returns> true if the CRC matches the expected value. </returns>
		internal bool CheckCrc(int expected)
		{
			int[] bytes = new int[13];

			int p = 0;

			// bytes[0] holds bits 96..103, the highest byte.
			for(int end = bitCount; end > 0; end -= 8)
			{
				int value = 0, weight = 1;

				for(int bit = 0; bit < 8; bit++)
				{
					if(bits[end-8 + bit] != 0)
					{
						value += weight;
					}
					
					weight <<= 1;
				}

				bytes[p++] = value;
			}

			int crc = 0x7FF;
			
			int poly = 0xF35;
			
			// Only the low 6 bits of the first byte enter the CRC: the shift puts bit 5 at the
			// 0x400 test, followed by six steps. That makes 6 + 12 * 8 = 102 bits in all.
			int data = bytes[0] << 5;

			for (int bit = 2; bit < 8; bit++)
			{
				if(((crc ^ data) & 0x400) != 0)
				{
					crc = (crc << 1) ^ poly;
				}
				else
				{
					crc <<= 1;
				}

				// Keeps the register at 11 bits.
				crc &= 0x7FF;

				data <<= 1;
			}

			for (p = 1; p < 13; p++)
			{
				// The other bytes enter most significant bit first: a shift of 3 puts bit 7 at
				// 0x400.
				data = bytes[p] << 3;

				for (int bit = 0; bit < 8; bit++)
				{
					if(((crc ^ data) & 0x400) != 0)
					{
						crc = (crc << 1) ^ poly;
					}
					else
					{
						crc <<= 1;
					}

					crc &= 0x7FF;

					data <<= 1;
				}
			}

			return crc == expected;
		}

		/// <summary>
		/// Converts the bits to hex
		/// </summary>
		/// <returns>hex representation</returns>
		public string ToHexString()
		{
			StringBuilder str = new StringBuilder();

			// 104 is a multiple of 4, so this yields 26 hex digits, most significant first, and i
			// - 3 never goes below 0.
			for (int i = bitCount-1; i >= 0; i -= 4)
			{
				int v = 0;

				if (bits[i - 3] != 0) { v = 1; }
				if (bits[i - 2] != 0) { v += 2;}
				if (bits[i - 1] != 0) { v += 4;}
				if (bits[i] != 0) { v += 8;}

				str.Append((char)(v > 9 ? 'A' + v - 10 : '0' + v));
			}

			return str.ToString();
		}
	}
}
