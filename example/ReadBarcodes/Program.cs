using System;
using System.Drawing;
using Obralio.Bars;

// Reads the barcodes in the image file named on the command line and prints each code's symbology and text.
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: ReadBarcodes <image file>");
            return 2;
        }
        try
        {
            var reader = new BarReader(new Bitmap(args[0]));
            foreach (BarCode code in reader.ReadBarCodes(new ReadOpts { ScanBarsToRead = 100 }))
            {
                Console.WriteLine(code.Symbology + ": " + code.DataString);
            }
            return 0;
        }
        catch (ArgumentOutOfRangeException refusal)
        {
            Console.Error.WriteLine(refusal.Message);
            return 1;
        }
    }
}
