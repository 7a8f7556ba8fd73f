namespace ECMessenger.Core.Xml;

public static class TransactionInspector
{
    private static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// The last path segment, with every character a Windows file name can't hold replaced by '_';
    /// never empty.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        var last = name.Split('/', '\\')[^1];
        var safe = new string(last.Select(c => char.IsControl(c) || Invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length > 0 ? safe : "file";
    }
}
