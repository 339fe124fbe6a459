using System;

namespace Barcodes.QrCode
{
	/// <summary>
	/// Thrown by BarCodeBuilder when three finder-pattern candidates do not decode as a QR Code.
	/// </summary>
	internal class DecodeException : Exception
	{
		/// <summary>
		/// The message names the step that failed, such as an uncorrectable block or an unsupported
		/// mode.
		/// </summary>
		internal DecodeException(string message) : base(message)
		{
		}
	}
}
