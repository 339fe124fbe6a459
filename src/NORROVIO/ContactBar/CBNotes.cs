/*
 * Declares a class with a private cbID field and a static SaveContact(CBContact) method.
 */
namespace NORROVIO.ContactBar
{
    public class CBNotes
    {
        private string cbID;
        public CBNotes()
        {
        }

		public static void SaveContact(CBContact cbContact)
		{
		}
    }
}
