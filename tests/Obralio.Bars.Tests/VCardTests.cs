/*
 * Fills some CBContact fields, generates the card to a stream and to a file, and checks both
 * outputs against ToString and against expected lines, including an empty line for an unfilled
 * field.
 */
using System.IO;
using NORROVIO.ContactBar;
using Xunit;

namespace Obralio.Bars.Tests
{
    public class VCardTests
    {
        [Fact]
        public void GenerateWritesTheFilledFieldsAndEmptyLinesForTheRest()
        {
            var card = new CBContact
            {
                FirstName = "Ada", LastName = "Lovelace", FormattedName = "Ada Lovelace",
                TeleWork = "555-0100", TeleCell = "555-0199",
                Street = "12 St James's Square", City = "London", Zip = "SW1Y 4JH", Country = "UK"
            };
            CBNotes.SaveContact(card);

            var stream = new MemoryStream();
            card.Generate(stream);
            // The bytes are read through a fresh MemoryStream, so the written stream's position at
            // its end does not matter.
            string written = new StreamReader(new MemoryStream(stream.ToArray())).ReadToEnd();
            Assert.Equal(card.ToString(), written);
            Assert.Contains("N:Lovelace;Ada;;\r\nFN:Ada Lovelace\r\n", written);
            Assert.Contains("TEL;WORK;VOICE:555-0100\r\nTEL;CELL;VOICE:555-0199\r\n", written);
            Assert.Contains("ADR;WORK;ENCODING=QUOTED-PRINTABLE:;;12 St James's Square;London;;SW1Y 4JH;UK\r\n", written);
            Assert.Contains("\r\nEMAIL;PREF;INTERNET:\r\n", written);

            // GetTempFileName creates the file; FileMode.Create then overwrites it.
            string path = Path.GetTempFileName();
            card.Generate(path, FileMode.Create);
            Assert.Equal(written, File.ReadAllText(path));
            File.Delete(path);
        }
    }
}
