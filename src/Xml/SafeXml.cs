using System.Text;
using System.Xml;

namespace ECMessenger.Core.Xml;

/// <summary>
/// Reading XML that comes from outside: no DTD, no external resolution.
/// </summary>
public static class SafeXml
{
    public static XmlReaderSettings ReaderSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
    };

    /// <summary>A byte-order mark decides the encoding; without one the text is read as UTF-8.</summary>
    public static string Decode(byte[] bytes)
    {
        using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>Parses the text under the safe settings; malformed XML throws XmlException.</summary>
    public static System.Xml.Linq.XDocument Load(string text)
    {
        using var reader = XmlReader.Create(new StringReader(text), ReaderSettings());
        return System.Xml.Linq.XDocument.Load(reader);
    }
}
