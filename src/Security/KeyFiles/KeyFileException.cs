/*
 * Validates a key file. CheckKeyFile looks for the file by name, then beside the executing
 * assembly, then in the temp directory. It decodes the bytes after a 256-byte header with a key
 * cycling through header bytes 97 to 255 and checks a weighted checksum stored after the last
 * separator. It then rejects file write times more than a day ahead of now and enforces a 62-day
 * validity window from the issue time. It returns 0 on success or the codes 25, 30, 40 or 50.
 * Validate turns a nonzero code into errorDetail and Source.
 */
namespace Security.KeyFiles
{
    
internal class KeyFileException : System.ArgumentOutOfRangeException
{
  #region main

  private static int HeaderLength = 256; private static int KeyOffset = 97; static string FieldSeparator = TextHelpers.DecodeBase64Text("fAA=");
  private string errorDetail = "";
  private string keyFileName;
  internal KeyFileException(string jFile, string netFile, string message)
                              : base(null, message)
  {
    keyFileName = netFile;
  }

  #endregion

  #region methods

  public void PrintMessage()
  {
    System.Console.WriteLine(Message);
  }

  internal bool IsErrorEmpty()
  {
    bool empty = GetErrorDetail().Length == 0 ? true : false;
    return empty;
  }


  public string GetErrorDetail()
  {
    string detail = errorDetail;
    return detail;
  }

  public void Validate()
  {
    string detail = null;
    int code = 0;
    try
    {
      // If CheckKeyFile throws, for example on too few fields or an unparsable number, detail is
      // just the base message and code stays 0 in Source.
      code = CheckKeyFile();
      detail = code == 0 ? "" : base.Message + TextHelpers.DecodeBase64Text("WwBlAHIAcgBvAHIAOgAgAA==") + code + TextHelpers.DecodeBase64Text("XQA=");
    }
    catch (System.Exception)
    {
      detail = base.Message;
    }

    errorDetail = detail;
    Source = TextHelpers.DecodeBase64Text("WwBlAHIAcgBvAHIAOgAgAA==") + code + TextHelpers.DecodeBase64Text("XQA=");
  }

  private int CheckKeyFile()
  {
    // Current local time in milliseconds since the DateTime built on the next line; issue and
    // expiry use the same scale.
    long now = System.DateTime.Now.Ticks;
    long epochTicks = new System.DateTime(1970, 1, 1).Ticks;
    now = (now - epochTicks) / 10000;
    long dayMillis = 86400000;
    byte[] data;
    System.IO.FileStream stream;
    try
    {
      stream = new System.IO.FileStream(keyFileName, System.IO.FileMode.Open);
      int length = ((int)stream.Length);
      data = new byte[length];
      stream.Read(data, 0, length);
      stream.Close();
    }
    catch (System.Exception)
    {
      string codeBase = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
      string path = System.IO.Path.GetDirectoryName(codeBase);
      if (!codeBase.EndsWith(TextHelpers.DecodeBase64Text("XAA=")))
      {
        path += TextHelpers.DecodeBase64Text("XAA=");
      }

      path += keyFileName;
      try
      {
        stream = new System.IO.FileStream(path, System.IO.FileMode.Open);
        int length = ((int)stream.Length);
        data = new byte[length];
        stream.Read(data, 0, length);
        stream.Close();
      }
      catch (System.Exception)
      {
        string tempPath = System.IO.Path.GetTempPath();
        if (!tempPath.EndsWith(TextHelpers.DecodeBase64Text("XAA=")))
        {
          tempPath += TextHelpers.DecodeBase64Text("XAA=");
        }

        tempPath += keyFileName;
        try
        {
          stream = new System.IO.FileStream(tempPath, System.IO.FileMode.Open);
          int length = ((int)stream.Length);
          data = new byte[length];
          stream.Read(data, 0, length);
          stream.Close();
        }
        catch (System.Exception)
        {
          return 25;
        }
      }
    }

    int keyIndex = KeyOffset;
    int i = HeaderLength;
    while (i < data.Length)
    {
      // Subtracts the key character within the 94 printable codes starting at 32; e.g. data 66
      // with key 33 gives 34-1 = 33, which becomes 65.
      int keyChar = data[keyIndex] - 32;
      int dataChar = data[i] - 32;
      int decoded = dataChar - keyChar;
      if (decoded < 0)
      {
        decoded += 94;
      }

      decoded += 32;
      data[i] = (byte)decoded;
      // The key index wraps from 255 back to 97, so 159 key bytes repeat.
      if ((keyIndex = ++keyIndex) == HeaderLength)
      {
        keyIndex = KeyOffset;
      }

      ++i;
    }

    char[] chars = new char[data.Length];
    for (i = HeaderLength; i < data.Length; ++i)
    {
      chars[i] = (char)data[i];
    }

    string text = new string(chars, HeaderLength, data.Length - HeaderLength);
    // The checksum is the text after the last separator; with no separator, LastIndexOf gives -1
    // and the whole text is parsed.
    int checksumStart = text.LastIndexOf(FieldSeparator) + 1;
    long storedChecksum = System.Convert.ToInt64(text.Substring(checksumStart));
    long checksum = 0;
    // Weights cycle 1 to 11 over the raw header and the decoded body up to and including the last
    // separator.
    for (i = 0; i < HeaderLength; ++i)
    {
      checksum += (i % 11 + 1) * data[i];
    }

    for (i = 0; i < checksumStart; ++i)
    {
      checksum += (i % 11 + 1) * data[i + HeaderLength];
    }

    if (storedChecksum != checksum)
    {
      return 30;
    }

    char[] separators = new char[1];
    separators[0] = FieldSeparator[0];
    string[] fields = text.Split(separators);
    string[] directories = new string[2];
    directories[0] = System.Environment.CurrentDirectory;
    directories[1] = System.Environment.SystemDirectory;
    for (i = 0; i < directories.Length; ++i)
    {
      // Checks at most 100 files per directory; a write time more than one day after now yields
      // 40.
      string[] files = System.IO.Directory.GetFiles(directories[i]);
      int fileCount = files.Length;
      if (fileCount > 100)
      {
        fileCount = 100;
      }

      for (int fileIndex = 0; fileIndex < fileCount; ++fileIndex)
      {
        System.DateTime lastWrite = System.IO.File.GetLastWriteTime(files[fileIndex]);
        long lastWriteMillis = (lastWrite.Ticks - epochTicks) / 10000;
        if (lastWriteMillis > now + dayMillis)
        {
          return 40;
        }
      }
    }

    // Needs at least 13 fields; fewer throw, which Validate catches.
    string licenseLabel = fields[9];
    string expiryLabel = fields[10];
    string licensee = fields[11];
    string issuedText = fields[12];
    long issued = System.Convert.ToInt64(issuedText);
    long expiry = issued + dayMillis * 62;
    System.DateTime expiryDate = new System.DateTime(expiry * 10000 + epochTicks);
    // Valid from one day before the issue time until 62 days after it.
    if (now < issued - dayMillis || now > expiry)
    {
      return 50;
    }

    System.Console.WriteLine(licenseLabel + licensee);
    System.Console.WriteLine(expiryLabel + expiryDate);
    return 0;
  }

  #endregion
}
}
