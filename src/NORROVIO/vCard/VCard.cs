/*
 * Builds a contact card as vCard-style text from settable string properties and writes it out.
 * ToString assembles the whole BEGIN/END block with CRLF line ends. Generate(Stream) writes that
 * text, and Generate(path, mode) opens a file and hands its stream to Generate(Stream). Properties
 * can be set in any order before generating, since nothing is read until ToString runs.
 */
using System.IO;
using System.Text;

namespace NORROVIO.vCard
{
    public class VCard
	{
        /// <summary>
        /// Backing fields start null, and ToString concatenates them directly, so any unset one
        /// becomes an empty value after its label.
        /// </summary>
        private string vcformattedName;
		private string vclastName;
		private string vcfirstName;
		private string vcmiddleName;
		private string vcnamePrefix;
        private string vctitle;
        private string vcorganization;
        private string vcTeleVOICE;
        private string vcTeleWORK;
        private string vcTeleCELL;
        private string vcFAX;
		private string vcemail;
        private string vcURL;
        private string vcNOTE;
		private string vcStreet;
		private string vcCity;
		private string vcState;
		private string vcZip;
		private string vcCountry;

		public string FormattedName
		{
			get
			{
				return vcformattedName;
			}
			set
			{
				vcformattedName = value;
			}
		}

		public string LastName
		{
			get
			{
				return vclastName;
			}
			set
			{
				vclastName = value;
			}
		}

		public string FirstName
		{
			get
			{
				return vcfirstName;
			}
			set
			{
				vcfirstName = value;
			}
		}

		public string MiddleName
		{
			get
			{
				return vcmiddleName;
			}
			set
			{
				vcmiddleName = value;
			}
		}

		public string NamePrefix
		{
			get
			{
				return vcnamePrefix;
			}
			set
			{
				vcnamePrefix = value;
			}
		}

		public string Title
		{
			get
			{
				return vctitle;
			}
			set
			{
				vctitle = value;
			}
		}

		public string Organization
		{
			get
			{
				return vcorganization;
			}
			set
			{
				vcorganization = value;
			}
		}

		public string TeleVoice
		{
			get
			{
				return vcTeleVOICE;
			}
			set
			{
				vcTeleVOICE = value;
			}
		}

		public string TeleWork
		{
			get
			{
				return vcTeleWORK;
			}
			set
			{
				vcTeleWORK = value;
			}
		}

		public string TeleCell
		{
			get
			{
				return vcTeleCELL;
			}
			set
			{
				vcTeleCELL = value;
			}
		}

		public string Fax
		{
			get
			{
				return vcFAX;
			}
			set
			{
				vcFAX = value;
			}
		}

		public string email
		{
			get
			{
				return vcemail;
			}
			set
			{
				vcemail = value;
			}
		}

		public string url
		{
			get
			{
				return vcURL;
			}
			set
			{
				vcURL = value;
			}
		}

		public string Note
		{
			get
			{
				return vcNOTE;
			}
			set
			{
				vcNOTE = value;
			}
		}

		public string Street
		{
			get
			{
				return vcStreet;
			}
			set
			{
				vcStreet = value;
			}
		}

        public string City
        {
            get
            {
                return vcCity;
            }
            set
            {
                vcCity = value;
            }
        }

		public string State
		{
			get
			{
				return vcState;
			}
			set
			{
				vcState = value;
			}
		}

		public string Zip
		{
			get
			{
				return vcZip;
			}
			set
			{
				vcZip = value;
			}
		}

		public string Country
		{
			get
			{
				return vcCountry;
			}
			set
			{
				vcCountry = value;
			}
		}

		public void Generate(string filePath, FileMode mode)
		{
			// The mode goes straight to FileStream, so Create replaces an existing file and
			// CreateNew throws if one already exists; the stream is closed when Generate(Stream)
			// disposes its writer.
			FileStream stream = new FileStream(filePath, mode);
			Generate(stream);
		}

		public void Generate(Stream outputStream)
		{
			// Disposing the writer flushes the text and also closes the caller's stream, so that
			// stream cannot be written again afterwards; the bytes follow Encoding.Default of the
			// running runtime.
			using (StreamWriter sw = new StreamWriter(outputStream, System.Text.Encoding.Default))
			{
				sw.Write(ToString());
			}
		}

		public override string ToString()
		{
			StringBuilder b = new StringBuilder();
			
				b.Append("BEGIN:VCARD\r\n");
                b.Append("VERSION:contactbar1.0\r\n");
				// The N line holds last;first;middle;prefix in that order; with only LastName Doe
				// and FirstName Jane set, it reads N:Doe;Jane;; followed by CRLF.
				b.Append("N:" + vclastName + ";");
				b.Append(vcfirstName + ";");
				b.Append(vcmiddleName + ";");
				b.Append(vcnamePrefix + "\r\n");
			
				// FN is left out only when null, so an empty string still emits a bare FN: line;
				// every other label is always emitted.
				if ( vcformattedName != null )
				{
					b.Append("FN:" + vcformattedName + "\r\n");
				}
				b.Append("ORG:" + vcorganization + "\r\n");
                b.Append("TITLE:" + vctitle + "\r\n");
                b.Append("NOTE;ENCODING=QUOTED-PRINTABLE:" + vcNOTE + "\r\n");
                b.Append("TEL;VOICE:" + vcTeleVOICE + "\r\n");
                b.Append("TEL;WORK;VOICE:" + vcTeleWORK + "\r\n");
                b.Append("TEL;CELL;VOICE:" + vcTeleCELL + "\r\n");
                b.Append("TEL;WORK;FAX:" + vcFAX + "\r\n");
                b.Append("EMAIL;PREF;INTERNET:" + vcemail + "\r\n");
				b.Append("URL;WORK:" + vcURL + "\r\n");
				// The address starts with two empty components before the street, then city,
				// state, zip and country, each separated by a semicolon.
				b.Append("ADR;WORK;ENCODING=QUOTED-PRINTABLE:;;" + vcStreet + ";");
				b.Append(vcCity + ";");
				b.Append(vcState + ";");
				b.Append(vcZip + ";");
				b.Append(vcCountry + "\r\n");
				b.Append("END:VCARD\r\n");

			return b.ToString();
		}
	}
}
