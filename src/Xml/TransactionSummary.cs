/*
 * Reads Shafafiya XML into view models. ParseFiles loads a search answer's text and maps each File
 * element's attributes into a TransactionFile, rewriting the transaction date as sortable ISO text
 * and reading counts and flags leniently. Summarize decodes a downloaded file and, only for
 * Claim.Submission or Remittance.Advice roots, builds one row per Claim element plus totals.
 * Elements are matched by local name, so namespaces are ignored. Missing values come back as empty
 * text or 0 rather than throwing.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using ECMessenger.Core.Models;

namespace ECMessenger.Core.Xml;

public static class TransactionSummary
{
    /// <summary>
    /// Tried in order with exact matching, day before month, with hours and minutes, with seconds,
    /// or with no time. A TransactionDate matching none leaves TransactionDateIso empty.
    /// </summary>
    private static readonly string[] DateFormats = ["dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy"];

    /// <summary>
    /// The File elements of a search answer. TransactionDateIso is yyyy-MM-ddTHH:mm:ss so that
    /// ordinal order is time order; malformed XML throws XmlException.
    /// </summary>
    public static List<TransactionFile> ParseFiles(string foundTransactions, int type) =>
        SafeXml.Load(foundTransactions).Descendants().Where(e => e.Name.LocalName == "File")
            .Select(file => new TransactionFile(
                Attribute(file, "FileID"),
                Attribute(file, "FileName"),
                Attribute(file, "SenderID"),
                Attribute(file, "ReceiverID"),
                Attribute(file, "TransactionDate"),
                DateTime.TryParseExact(Attribute(file, "TransactionDate"), DateFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) ? date.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : "",
                int.TryParse(Attribute(file, "RecordCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? count : 0,
                bool.TryParse(Attribute(file, "IsDownloaded"), out var downloaded) && downloaded,
                type))
            .ToList();

    /// <summary>
    /// A Claim.Submission or Remittance.Advice file summarised for viewing; null for any other file.
    /// </summary>
    public static ViewFileData? Summarize(byte[] bytes, string fileName)
    {
        XElement root;
        // Malformed XML gives null, just like an unknown root. A document that loads always has a
        // root, hence the !.
        try { root = SafeXml.Load(SafeXml.Decode(bytes)).Root!; }
        catch (XmlException) { return null; }
        // The header may be absent; the helpers accept null and then give "" for each header
        // value.
        var header = Child(root, "Header");
        // Both file types keep their records in Claim elements directly under the root.
        var records = root.Elements().Where(e => e.Name.LocalName == "Claim").ToList();
        List<ClaimRow> claims = [];
        List<RemittanceRow> remittances = [];
        string type;
        switch (root.Name.LocalName)
        {
            case "Claim.Submission":
                type = "Claim";
                // IDs and encounter times stay as trimmed text; only the first Encounter child is
                // read for Start and End.
                claims = records.Select(c => new ClaimRow(
                    Value(c, "ID"), Value(c, "PayerID"),
                    Value(Child(c, "Encounter"), "Start"), Value(Child(c, "Encounter"), "End"),
                    Amount(c, "Gross"), Amount(c, "PatientShare"), Amount(c, "Net"))).ToList();
                break;
            case "Remittance.Advice":
                type = "Remittance";
                // Payment is summed over the claim's Activity elements, e.g. 100.50 and 20 give
                // 120.50. Denial codes are gathered from the claim and its activities, trimmed,
                // with blanks dropped and repeats removed, so " A " on the claim and A on an
                // activity give one A.
                remittances = records.Select(c => new RemittanceRow(
                    Value(c, "ID"), Value(c, "IDPayer"), Value(c, "PaymentReference"), Value(c, "DateSettlement"),
                    Children(c, "Activity").Sum(a => Amount(a, "PaymentAmount")),
                    Children(c, "DenialCode").Concat(Children(c, "Activity").SelectMany(a => Children(a, "DenialCode")))
                        .Select(d => d.Value.Trim()).Where(d => d.Length > 0).Distinct().ToList())).ToList();
                break;
            default:
                return null;
        }
        // Each total sums one list while the other list stays empty, so the claim totals are 0 for
        // a remittance file and Payment is 0 for a claim file.
        var totals = new ViewTotals(claims.Sum(c => c.Gross), claims.Sum(c => c.PatientShare),
            claims.Sum(c => c.Net), remittances.Sum(r => r.PaymentAmount));
        // The headline amount is the net total for claims and the paid total for remittances.
        // RecordCount is passed as the header's text, not as the number of Claim elements.
        return new ViewFileData(type, fileName,
            Value(header, "SenderID"), Value(header, "ReceiverID"), Value(header, "TransactionDate"),
            Value(header, "RecordCount"), Value(header, "DispositionFlag"),
            type == "Claim" ? totals.Net : totals.Payment,
            claims, remittances, totals);
    }

    /// <summary>
    /// Looks only among direct children, by local name. A null parent gives an empty sequence,
    /// which lets lookups chain through absent elements.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement? parent, string name) =>
        parent?.Elements().Where(e => e.Name.LocalName == name) ?? [];

    private static XElement? Child(XElement? parent, string name) => Children(parent, name).FirstOrDefault();

    private static string Value(XElement? parent, string name) => Child(parent, name)?.Value.Trim() ?? "";

    /// <summary>
    /// Attribute values are not trimmed, unlike element values read through Value.
    /// </summary>
    private static string Attribute(XElement element, string name) => element.Attribute(name)?.Value ?? "";

    /// <summary>Amounts are invariant-culture decimals; a missing or unreadable one counts as 0.</summary>
    private static decimal Amount(XElement parent, string name) =>
        decimal.TryParse(Value(parent, name), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;
}
