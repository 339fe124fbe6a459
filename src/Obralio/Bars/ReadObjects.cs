/*
 * Holds reading options and the structured-append data of a QR code. ReadOpts is a plain property
 * bag with a default constructor and a copy constructor. StructuredAppend records a symbol's
 * position, its total symbol count and a list of identifiers.
 */
using System.Collections;
using System.Drawing;

namespace Obralio.Bars {
// ---------------------------------------------------------------------------
/// <summary>
///		This class used to as a parameter for ReadBarCode() and 
///			ReadBarCodes.
///		It contains some hints, that help reader read bar code faster.		
/// </summary>
// ---------------------------------------------------------------------------
public sealed class ReadOpts {

   private Symbologies sym;
   private Directions rdir;
   private bool checksum;
   private Rectangle roi;
   private object reserved;
   private int scaninterval;
   private int scanbarstoread;
   private Hashtable options;

   /// <summary>
   /// Sets the defaults: direction East, an empty rectangle of interest, a scan interval of 5, one
   /// bar to read and no extra options. Symbology, EnforceChecksum and Reserved keep their type
   /// defaults.
   /// </summary>
   public ReadOpts () {
      Direction = Directions.East;
      RectOfInterest = Rectangle.Empty;
      ScanInterval = 5;
      ScanBarsToRead = 1;
      XOptions = null;
   }

   /// <summary>
   /// Chains to the default constructor and then overwrites every field with the source's values.
   /// Reserved and XOptions are copied by reference, so the copy shares the same object and
   /// Hashtable as the source.
   /// </summary>
   public ReadOpts (ReadOpts opts) : this () {
      sym = opts.sym;
      EnforceChecksum = opts.EnforceChecksum;
      rdir = opts.rdir;
      roi = opts.roi;
      reserved = opts.reserved;
      ScanInterval = opts.ScanInterval;
      ScanBarsToRead = opts.ScanBarsToRead;
      XOptions = opts.XOptions;
   }

   //-------------------------------------------------------------------------
   // Properties
   //-------------------------------------------------------------------------

   public Symbologies Symbology {
      get {
         return sym;
      }
      set {
         sym = value;
      }
   }

   public Directions Direction {
      get {
         return rdir;
      }
      set {
         rdir = value;
      }
   }

   public bool EnforceChecksum {
      get {
         return checksum;
      }
      set {
         checksum = value;
      }
   }

   public Rectangle RectOfInterest {
      get {
         return roi;
      }
      set {
         roi = value;
      }
   }

   public object Reserved {
      get {
         return reserved;
      }
      set {
         reserved = value;
      }
   }

   public int ScanInterval {
      get {
         return scaninterval;
      }
      set {
         scaninterval = value;
      }
   }

   public int ScanBarsToRead {
      get {
         return scanbarstoread;
      }
      set {
         scanbarstoread = value;
      }
   }

   /// <summary>
   /// May be null, which is the default.
   /// </summary>
   public Hashtable XOptions {
      get {
         return options;
      }
      set {
         options = value;
      }
   }

}


// ---------------------------------------------------------------------------
/// <summary>
///		Save structured append information from QR code reader.
/// </summary>
// ---------------------------------------------------------------------------
public class StructuredAppend {

	/// <summary>
	/// In both constructors this is set to the first entry of identifierList.
	/// </summary>
	public int Identifier;
	internal ArrayList identifierList;
	public int Position;
	public int Symbols;

	internal StructuredAppend (int position, int symbols, int identifier)	{
		Identifier = identifier;
		Position = position;
		Symbols = symbols;
		identifierList = new ArrayList ();
		identifierList.Add (identifier);
	}

	/// <summary>
	/// aList must be non-null and non-empty, with a boxed int as its first item, or the indexing or
	/// cast throws. The list is kept by reference, not copied.
	/// </summary>
	internal StructuredAppend (int position, int symbols, ArrayList aList)	{
		Identifier = (int)aList [0];
		Position = position;
		Symbols = symbols;
		identifierList = aList;
	}
}

}
