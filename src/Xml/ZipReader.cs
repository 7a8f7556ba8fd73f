using System.IO.Compression;
using ECMessenger.Core.Models;

namespace ECMessenger.Core.Xml;

public static class ZipReader
{
    /// <summary>A local file header, or the end record of an empty archive.</summary>
    public static bool IsZip(byte[] bytes) =>
        bytes.Length >= 4 && bytes[0] == 'P' && bytes[1] == 'K' && (bytes[2], bytes[3]) is (3, 4) or (5, 6);

    public static bool LooksLikeZip(string name, byte[] bytes) =>
        IsZip(bytes) || name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first file entry's name and unpacked bytes. A broken zip, one with no file entry, or an
    /// entry larger than maxBytes once unpacked is a ValidationException.
    /// </summary>
    public static (string Name, byte[] Bytes) FirstEntry(byte[] bytes, long maxBytes)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            var entry = archive.Entries.FirstOrDefault(e => e.Name.Length > 0)
                ?? throw new ValidationException("The zip file holds no file.", error: "file");
            using var stream = entry.Open();
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            int count;
            // The declared size can lie, so the cap is checked on what is actually unpacked.
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (output.Length + count > maxBytes)
                    throw new ValidationException("The file in the zip is too large.", error: "file");
                output.Write(buffer, 0, count);
            }
            return (entry.Name, output.ToArray());
        }
        catch (InvalidDataException)
        {
            throw new ValidationException("The zip file could not be read.", error: "file");
        }
    }
}
