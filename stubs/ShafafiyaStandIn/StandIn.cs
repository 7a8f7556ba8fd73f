// Part of the stand-in for the regulator's services (see Program.cs): the app and its endpoints.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace ShafafiyaStandIn;

/// <summary>
/// Runs a local web app that answers the client's SOAP operations, with accounts taken from
/// --account arguments and uploaded files kept in memory. Build maps a POST and a ?WSDL GET for
/// each of two paths, plus a usage endpoint that records each report's licenseId and replies with
/// an empty JSON object. Service.HandleAsync parses the envelope and answers with a SOAP fault and
/// status 500 for unparsable XML or an unknown operation. It then checks login and pwd and runs
/// Answer under one lock, so the shared file list is read and changed by one request at a time.
/// Answers are written with status 200 and a numeric {operation}Result code. Input that fails to
/// parse becomes -3, and uploads failing Check return -2 with a zipped CSV report.
/// </summary>
public static class StandIn
{
    /// <summary>Builds the app from the command line: --urls and each --account LOGIN:PASSWORD:LICENSE.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var accounts = args.Zip(args.Skip(1)).Where(p => p.First == "--account")
            .Select(p => p.Second.Split(':', 3)).ToDictionary(a => a[0], a => (Password: a[1], License: a[2]));
        var service = new Service(accounts);
        foreach (var (path, operations) in new[] { ("/v3/webservices.asmx", Service.Operations), ("/v1/ClaimCheckerService", ["ClaimChecker"]) })
        {
            app.MapPost(path, context => service.HandleAsync(context, operations));
            app.MapGet(path, async context =>
            {
                if (context.Request.Query.Keys.Any(k => k.Equals("WSDL", StringComparison.OrdinalIgnoreCase)))
                    await Xml(context, 200, Service.Wsdl(operations));
                else context.Response.StatusCode = 404;
            });
        }
        app.MapPost("/api/usage", async context =>
        {
            using var report = await JsonDocument.ParseAsync(context.Request.Body);
            service.UsageReports.Add(report.RootElement.GetProperty("licenseId").GetString() ?? "");
            // No subscription: the stand-in answers unpaid.
            await context.Response.WriteAsJsonAsync(new { });
        });
        return app;
    }

    internal static Task Xml(HttpContext context, int status, XElement root)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/xml; charset=utf-8";
        return context.Response.WriteAsync(root.ToString(SaveOptions.DisableFormatting));
    }
}

internal sealed class Service(Dictionary<string, (string Password, string License)> accounts)
{
    private static readonly XNamespace Ns = "https://www.shafafiya.org/v2/";
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly string[] DateFormats = ["dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy"];
    private static readonly Dictionary<int, string> Types = new()
    {
        [2] = "Claim.Submission", [8] = "Remittance.Advice", [16] = "Prior.Request", [32] = "Prior.Authorization",
    };

    public static readonly string[] Operations =
        ["UploadTransaction", "SearchTransactions", "DownloadTransactionFile", "SetTransactionDownloaded",
         "GetClaimCountReconciliation", "CheckForNewPriorAuthorizationTransactions"];

    private readonly List<StoredFile> _files = [];
    private readonly Lock _lock = new();
    public System.Collections.Concurrent.ConcurrentBag<string> UsageReports { get; } = [];

    private sealed class StoredFile
    {
        public required string Id, FileName, Sender, Receiver, Type;
        public required DateTime Date;
        public required int RecordCount;
        public required byte[] Bytes;
        public bool Downloaded;
    }

    public static XElement Wsdl(string[] operations)
    {
        XNamespace wsdl = "http://schemas.xmlsoap.org/wsdl/";
        return new XElement(wsdl + "definitions", new XAttribute("targetNamespace", Ns.NamespaceName),
            new XElement(wsdl + "portType", new XAttribute("name", "ServiceSoap"),
                operations.Select(o => new XElement(wsdl + "operation", new XAttribute("name", o)))));
    }

    public async Task HandleAsync(HttpContext context, string[] operations)
    {
        XElement call;
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, Async = true };
            using var reader = XmlReader.Create(context.Request.Body, settings);
            var envelope = await XElement.LoadAsync(reader, LoadOptions.None, context.RequestAborted);
            call = envelope.Element(Soap + "Body")?.Elements().FirstOrDefault() ?? throw new XmlException("No SOAP Body.");
        }
        catch (XmlException e)
        {
            await Fault(context, "soap:Client", "The request is not a SOAP message: " + e.Message);
            return;
        }
        var operation = call.Name.LocalName;
        if (call.Name.Namespace != Ns || !operations.Contains(operation))
        {
            await Fault(context, "soap:Client", "Server did not recognize the operation " + operation + ".");
            return;
        }
        var members = call.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
        string Member(string name) => members.GetValueOrDefault(name, "").Trim();

        (int Code, object?[] Members) answer;
        if (!accounts.TryGetValue(Member("login"), out var account) || account.Password != members.GetValueOrDefault("pwd"))
            answer = (-1, [Out("errorMessage", "Login failed for the user.")]);
        else
        {
            try
            {
                lock (_lock) answer = Answer(operation, account.License, Member);
            }
            catch (FormatException)
            {
                answer = (-3, [Out("errorMessage", "A required input parameter is empty or not valid.")]);
            }
        }
        await StandIn.Xml(context, 200, new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XElement(Soap + "Body", new XElement(Ns + operation + "Response",
                new XElement(Ns + operation + "Result", answer.Code), answer.Members))));
    }

    private (int, object?[]) Answer(string operation, string caller, Func<string, string> member)
    {
        switch (operation)
        {
            case "UploadTransaction":
            case "ClaimChecker":
            {
                var fileName = member("fileName");
                var bytes = Convert.FromBase64String(member("fileContent"));
                if (fileName.Length == 0 || bytes.Length == 0) throw new FormatException();
                var (file, findings) = Check(bytes, fileName, caller);
                if (findings.Count > 0)
                    return (-2, [Out("errorMessage", $"The file has {findings.Count} error(s)."),
                                 Out("errorReport", Convert.ToBase64String(Report(fileName, findings)))]);
                if (operation == "ClaimChecker") return (0, []);
                _files.Add(file!);
                return (0, [Out("transactionID", file!.Id)]);
            }
            case "SearchTransactions":
            {
                if (!Types.TryGetValue(Number(member("transactionID")), out var type) ||
                    !member("callerLicense").Equals(caller, StringComparison.OrdinalIgnoreCase))
                    throw new FormatException();
                if (!TryDate(member("transactionFromDate"), out var from) || !TryDate(member("transactionToDate"), out var to))
                    return (-15, [Out("errorMessage", "Invalid date format.")]);
                var (direction, status, min, max) = (Number(member("direction")), Number(member("TransactionStatus")),
                    Number(member("minRecordCount")), Number(member("maxRecordCount")));
                var partner = member("ePartner");
                var found = _files.Where(f => f.Type == type
                    && (direction == 1 && f.Sender == caller || direction == 2 && f.Receiver == caller
                        || direction == -1 && (f.Sender == caller || f.Receiver == caller))
                    && (status == -1 || status == 1 && !f.Downloaded || status == 2 && f.Downloaded)
                    && (partner.Length == 0 || (f.Sender == caller ? f.Receiver : f.Sender).Equals(partner, StringComparison.OrdinalIgnoreCase))
                    && f.FileName.Contains(member("transactionFileName"), StringComparison.OrdinalIgnoreCase)
                    && f.Date >= from && f.Date <= to
                    && (min < 0 || f.RecordCount >= min) && (max < 0 || f.RecordCount <= max));
                var list = new XElement("Files", found.Select(f => new XElement("File",
                    new XAttribute("FileID", f.Id), new XAttribute("FileName", f.FileName),
                    new XAttribute("SenderID", f.Sender), new XAttribute("ReceiverID", f.Receiver),
                    new XAttribute("TransactionDate", f.Date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)),
                    new XAttribute("RecordCount", f.RecordCount), new XAttribute("IsDownloaded", f.Downloaded ? "True" : "False"))));
                return (0, [Out("foundTransactions", list.ToString(SaveOptions.DisableFormatting))]);
            }
            case "DownloadTransactionFile":
            {
                var file = _files.FirstOrDefault(f => f.Id == member("fileId") && (f.Sender == caller || f.Receiver == caller));
                return file is null ? (-6, [Out("errorMessage", "The specified file is not found.")])
                    : (0, [Out("fileName", file.FileName), Out("file", Convert.ToBase64String(file.Bytes))]);
            }
            case "SetTransactionDownloaded":
            {
                var file = _files.FirstOrDefault(f => f.Id == member("fileId") && f.Receiver == caller);
                if (file is null) return (-6, [Out("errorMessage", "The specified file is not found.")]);
                file.Downloaded = true;
                return (0, []);
            }
            case "GetClaimCountReconciliation":
            {
                var name = member("transactionName");
                if (!Types.ContainsValue(name)) return (-17, [Out("errorMessage", "Invalid transaction name.")]);
                if (!DateTime.TryParseExact(member("transactionDate"), "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    return (-15, [Out("errorMessage", "Invalid date format, date has to be provided in format dd/MM/yyyy.")]);
                var records = _files.Where(f => f.Type == name && f.Date.Date == day && (f.Sender == caller || f.Receiver == caller))
                    .GroupBy(f => (f.Sender, f.Receiver))
                    .Select(g => new XElement(Ns + "Record", new XElement(Ns + "SenderID", g.Key.Sender),
                        new XElement(Ns + "ReceiverID", g.Key.Receiver), new XElement(Ns + "UploadCount", g.Count()),
                        new XElement(Ns + "DownloadCount", g.Count(f => f.Downloaded))));
                return (0, [new XElement(Ns + "reconciliation", records)]);
            }
            default: // CheckForNewPriorAuthorizationTransactions
                if (!member("callerLicense").Equals(caller, StringComparison.OrdinalIgnoreCase)) throw new FormatException();
                return (_files.Any(f => f.Type == "Prior.Authorization" && f.Receiver == caller && !f.Downloaded) ? 0 : 2, []);
        }
    }

    /// <summary>The upload checks of wire.md; each failed one is a finding.</summary>
    private static (StoredFile?, List<(string Field, string Description)>) Check(byte[] bytes, string fileName, string caller)
    {
        XElement root;
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            root = XElement.Load(reader);
        }
        catch (XmlException e)
        {
            return (null, [("File", "The file is not well-formed XML: " + e.Message)]);
        }
        List<(string, string)> findings = [];
        var type = root.Name.LocalName;
        if (!Types.ContainsValue(type)) findings.Add(("Root", $"{type} is not a known transaction type."));
        var header = root.Element("Header");
        string Header(string name) => header?.Element(name)?.Value.Trim() ?? "";
        if (!Header("SenderID").Equals(caller, StringComparison.OrdinalIgnoreCase))
            findings.Add(("Header/SenderID", $"SenderID '{Header("SenderID")}' is not the caller's license {caller}."));
        var record = type.StartsWith("Prior.") ? "Authorization" : "Claim";
        var records = root.Elements(record).Count();
        if (Header("RecordCount") != records.ToString(CultureInfo.InvariantCulture))
            findings.Add(("Header/RecordCount", $"RecordCount '{Header("RecordCount")}' does not equal the {records} {record} record(s)."));
        if (findings.Count > 0) return (null, findings);
        return (new StoredFile
        {
            Id = Guid.NewGuid().ToString("N"), FileName = fileName, Sender = caller, Receiver = Header("ReceiverID"), Type = type,
            // An unreadable header date files the transaction under the time it arrived.
            Date = TryDate(Header("TransactionDate"), out var date) ? date : DateTime.Now,
            RecordCount = records, Bytes = bytes,
        }, findings);
    }

    /// <summary>A zip whose one entry is a CSV: a header row, then a row per finding.</summary>
    private static byte[] Report(string fileName, List<(string Field, string Description)> findings)
    {
        var csv = new StringBuilder("No,Field,Description\r\n");
        foreach (var (finding, index) in findings.Select((f, i) => (f, i + 1)))
            csv.Append($"{index},{Quote(finding.Field)},{Quote(finding.Description)}\r\n");
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(Path.GetFileNameWithoutExtension(fileName) + "_errors.csv").Open()))
            writer.Write(csv);
        return memory.ToArray();

        static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static Task Fault(HttpContext context, string code, string message) =>
        StandIn.Xml(context, 500, new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XElement(Soap + "Body", new XElement(Soap + "Fault",
                new XElement("faultcode", code), new XElement("faultstring", message)))));

    private static XElement Out(string name, string value) => new(Ns + name, value);

    private static int Number(string value) => int.Parse(value, CultureInfo.InvariantCulture);

    private static bool TryDate(string value, out DateTime date) =>
        DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
