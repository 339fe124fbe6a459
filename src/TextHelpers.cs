/// <summary>
/// Holds small static string helpers. One replaces each character with 255 minus its low byte, so
/// applying it twice restores characters below 256; another reads Base64 text into bytes and
/// decodes them as UTF-16 little-endian.
/// </summary>
internal class TextHelpers
{
    internal static void ApplyFlag(bool flag)
    {
    }

    internal static string InvertChars(string text)
    {
        string result = "";
        int index;

        for (index = 0; index < text.Length; index++)
        {
            result += (char)(255 - (byte)text[index]);
        }

        string inverted = result;
        return inverted;
    }

    internal static string DecodeBase64Text(string encoded)
    {
        byte[] bytes = System.Convert.FromBase64String(encoded);
        string text = System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length);
        return text;
    }

    internal static int ReturnZero()
    {
        return 0;
    }

    internal static object ReturnNull()
    {
        return null;
    }

    internal static void NoOp()
    {
    }
}
