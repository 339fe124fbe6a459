using System.IO;

namespace Diagnostics
{
	/// <summary>
	/// Receives the decoders' trace text and writes it to a text writer.
	/// </summary>
	internal class DecoderDebugger
	{
		/// <summary>
		/// Every method writes straight through and this class buffers nothing, so Show only
		/// flushes the writer.
		/// </summary>
		private readonly TextWriter output;

		internal DecoderDebugger(TextWriter output)
		{
			this.output = output;
		}

		internal void Write(string text)
		{
			output.Write(text);
		}

		internal void WriteLine()
		{
			output.WriteLine();
		}

		internal void WriteLine(string text)
		{
			output.WriteLine(text);
		}

		/// <summary>Adds text to the current trace line.</summary>
		internal void Add(string text)
		{
			Write(text);
		}

		/// <summary>Adds a line to the trace.</summary>
		internal void AddLine(string text)
		{
			WriteLine(text);
		}

		/// <summary>Adds a line to the trace.</summary>
		internal void Log(string text)
		{
			// Same as AddLine.
			WriteLine(text);
		}

		/// <summary>Shows what the trace holds so far.</summary>
		internal void Show()
		{
			Flush();
		}

		internal void Flush()
		{
			output.Flush();
		}
	}
}
