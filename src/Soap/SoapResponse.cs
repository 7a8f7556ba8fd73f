using System.Xml.Linq;

namespace ECMessenger.Core.Soap;

/// <summary>
/// The members of one operation's answer, by local name: plain text, base64 binaries, and members
/// that hold child elements.
/// </summary>
public sealed class SoapResponse
{
    public Dictionary<string, string> Text { get; } = [];
    public Dictionary<string, byte[]> Binary { get; } = [];
    public Dictionary<string, XElement> Elements { get; } = [];
}
