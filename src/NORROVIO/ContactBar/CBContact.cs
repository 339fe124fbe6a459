namespace NORROVIO.ContactBar
{
    // The contact that CBNotes.SaveContact takes: the ContactBar part's vCard record.
    public class CBContact : NORROVIO.vCard.VCard
    {
    }
}
