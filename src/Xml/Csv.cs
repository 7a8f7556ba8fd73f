/*
 * Splits CSV text into records in one pass with a small state machine. quoted tracks whether the
 * scanner is inside quotes, and EndRecord closes the current record at each unquoted line break
 * and at the end.
 */
using System.Text;

namespace ECMessenger.Core.Xml;

public static class Csv
{
    /// <summary>
    /// The first record is the header. Quoted fields may hold commas, doubled quotes and line
    /// breaks; records end with CRLF or LF, and blank lines are skipped.
    /// </summary>
    public static (IReadOnlyList<string> Header, IReadOnlyList<IReadOnlyList<string>> Rows) Parse(string text)
    {
        var records = new List<IReadOnlyList<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        // content is set by any unquoted character other than a line break. An empty line is
        // therefore dropped, while a line holding only "" or a comma still yields a record.
        bool quoted = false, content = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // Inside quotes, line breaks and commas join the field, a doubled quote adds one
                // quote, and a single quote ends quoted mode. Later characters still join the same
                // field, so a"b"c reads as abc.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
                continue;
            }
            if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRecord();
                continue;
            }
            content = true;
            // A quote opens quoted mode even in the middle of a field.
            if (c == '"') quoted = true;
            else if (c == ',') { record.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        EndRecord();
        // Empty text gives an empty header and no rows; a row's field count is not checked against
        // the header's.
        return records.Count == 0 ? ([], []) : (records[0], records.Skip(1).ToList());

        void EndRecord()
        {
            if (content)
            {
                record.Add(field.ToString());
                records.Add(record);
            }
            record = [];
            field.Clear();
            content = false;
        }
    }
}
