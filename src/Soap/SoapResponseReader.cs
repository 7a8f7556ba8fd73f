/*
 * Parses a SOAP response stream into a SoapResponse for one named operation. Read checks the
 * Envelope, the Body and the first Body element in that order, and turns a Fault into a
 * ShafafiyaException. It then sorts each child of the operation's Response element into the
 * binary, text or nested-element maps. Members named in binaryMembers are decoded from base64 in
 * chunks. XML or base64 errors are rethrown as protocol errors carrying the HTTP status.
 */
using System.Xml;
using System.Xml.Linq;
using ECMessenger.Core.Xml;

namespace ECMessenger.Core.Soap;

public static class SoapResponseReader
{
    public static SoapResponse Read(
        Stream stream,
        string operation,
        IReadOnlySet<string> binaryMembers,
        int? httpStatus)
    {
        try
        {
            using var reader = XmlReader.Create(stream, SafeXml.ReaderSettings());
            if (!MoveToElement(reader) || reader.LocalName != "Envelope")
            {
                throw new ShafafiyaException(ErrorCategory.Protocol,
                    "The Shafafiya response is not a SOAP message.", httpStatus: httpStatus);
            }
            if (!MoveToChild(reader, "Body"))
            {
                throw new ShafafiyaException(ErrorCategory.Protocol,
                    "The Shafafiya response has no SOAP Body.", httpStatus: httpStatus);
            }
            // Read steps off the Body start tag and MoveToElement skips whitespace. An empty Body
            // therefore lands on an end element and is rejected.
            if (!reader.Read() || !MoveToElement(reader))
            {
                throw new ShafafiyaException(ErrorCategory.Protocol,
                    $"The Shafafiya response does not contain {operation}Response.", httpStatus: httpStatus);
            }
            if (reader.LocalName == "Fault")
            {
                throw Fault(reader, httpStatus);
            }
            if (reader.LocalName != operation + "Response")
            {
                throw new ShafafiyaException(ErrorCategory.Protocol,
                    $"The Shafafiya response does not contain {operation}Response.", httpStatus: httpStatus);
            }

            var response = new SoapResponse();
            // A self-closing Response element has no children, so an empty response is returned.
            if (reader.IsEmptyElement) return response;

            int responseDepth = reader.Depth;
            reader.Read();
            // Stops once the reader climbs back to the Response element's depth, which is its end
            // tag. Only direct children become keys, because ReadFrom and ReadBase64 consume
            // deeper content whole.
            while (!reader.EOF && reader.Depth > responseDepth)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }
                string localName = reader.LocalName;
                if (binaryMembers.Contains(localName))
                {
                    byte[] bytes = ReadBase64(reader);
                    // Empty base64 members are left out of Binary rather than stored as
                    // zero-length arrays.
                    if (bytes.Length > 0) response.Binary[localName] = bytes;
                    continue;
                }
                if (reader.IsEmptyElement)
                {
                    response.Text[localName] = "";
                    reader.Read();
                    continue;
                }
                // ReadFrom consumes the whole element and leaves the reader on the following node,
                // so no extra Read is needed here.
                var element = (XElement)XNode.ReadFrom(reader);
                // An element with child elements is kept as XML, while a leaf contributes only its
                // text. A repeated name overwrites the earlier entry.
                if (element.HasElements) response.Elements[localName] = element;
                else response.Text[localName] = element.Value;
            }
            return response;
        }
        catch (XmlException exception)
        {
            throw new ShafafiyaException(ErrorCategory.Protocol,
                "The Shafafiya response could not be parsed as XML.", httpStatus: httpStatus,
                innerExceptionForLogging: exception);
        }
        catch (FormatException exception)
        {
            throw new ShafafiyaException(ErrorCategory.Protocol,
                "The Shafafiya response contains invalid base64 data.", httpStatus: httpStatus,
                innerExceptionForLogging: exception);
        }
    }

    private static byte[] ReadBase64(XmlReader reader)
    {
        if (reader.IsEmptyElement)
        {
            reader.Read();
            return [];
        }
        using var memory = new MemoryStream();
        byte[] buffer = new byte[64 * 1024];
        int count;
        // Each call returns up to 64 KiB of decoded bytes. Zero means the content is exhausted and
        // the reader has moved past the end tag.
        while ((count = reader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
        {
            memory.Write(buffer, 0, count);
        }
        return memory.ToArray();
    }

    private static ShafafiyaException Fault(XmlReader reader, int? httpStatus)
    {
        var fault = (XElement)XNode.ReadFrom(reader);
        // faultstring and faultcode are the SOAP 1.1 names, and Text and Value are the SOAP 1.2
        // ones. Find matches by local name only, so either version is read.
        string message = Find(fault, "faultstring") ?? Find(fault, "Text") ?? "Unknown SOAP fault";
        string? code = Find(fault, "faultcode") ?? Find(fault, "Value");
        string summary = code is null
            ? "SOAP fault: " + Clean(message, 1000)
            : $"SOAP fault ({Clean(code, 200)}): {Clean(message, 1000)}";
        return new ShafafiyaException(ErrorCategory.Soap, summary, code, httpStatus);
    }

    private static string? Find(XElement root, string localName)
        => root.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    private static string Clean(string value, int max)
    {
        // Strips control characters except tab and line breaks, then caps the length. A
        // 1,200-character message keeps its first 1,000 characters plus an ellipsis.
        var safe = new string(value.Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray()).Trim();
        return safe.Length <= max ? safe : safe[..max] + "…";
    }

    private static bool MoveToElement(XmlReader reader)
        => reader.MoveToContent() == XmlNodeType.Element;

    private static bool MoveToChild(XmlReader reader, string localName)
    {
        int parentDepth = reader.Depth;
        // Scans forward for a direct child with the given name, and gives up when the parent's end
        // tag is reached.
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Depth == parentDepth + 1 && reader.LocalName == localName)
                return true;
            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == parentDepth)
                return false;
        }
        return false;
    }
}
