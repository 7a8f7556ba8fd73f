/*
 * Turns Shafafiya SOAP calls into uniform OperationResult values for upload, claim check, search,
 * download, mark-downloaded, preview, reconciliation and connection tests. Most public methods
 * start a Stopwatch and call the client once. They then map the return code through ReturnCodes
 * and pack the message, elapsed time and the client's recorded calls into the result. SubmitAsync
 * and ClaimCheckAsync share ValidatedFile, which also decodes any error report. FetchAsync and
 * ViewAsync share DownloadRawAsync, which downloads a file and unpacks a zip to its first entry.
 */
using System.Diagnostics;
using ECMessenger.Core.Models;
using ECMessenger.Core.Soap;
using ECMessenger.Core.Xml;

namespace ECMessenger.Core.Services;

/// <summary>Search criteria as sent by a client.</summary>
public sealed class SearchRequest
{
    /// <summary>
    /// Starts as an empty list, so a request that names no types gives an empty list rather than
    /// null.
    /// </summary>
    public List<int> Types { get; set; } = new();

    public string? FacilityId { get; set; }
    public string? EPartnerId { get; set; }
    public string? FileName { get; set; }
    public string? DateFrom { get; set; }
    public string? TimeFrom { get; set; }
    public string? DateTo { get; set; }
    public string? TimeTo { get; set; }

    /// <summary>
    /// Defaults to -1 when the client does not send a value.
    /// </summary>
    public int TransactionStatus { get; set; } = -1;
}

public static class MessengerService
{
    /// <summary>Safety rail on how many files a single search may return per file type.</summary>
    public const int SearchResultCap = 1000;

    /// <summary>
    /// Supplies the direction argument of SearchParameters for each of the four request types:
    /// Submission and PriorRequest use 1, the other two use 2. SearchAsync indexes this table
    /// directly, so a type missing here throws KeyNotFoundException; a new type must also be added
    /// to ErrorPrefix.
    /// </summary>
    private static readonly Dictionary<int, int> DirectionForType = new()
    {
        [RequestValidation.Submission] = 1,
        [RequestValidation.RemittanceAdvice] = 2,
        [RequestValidation.PriorRequest] = 1,
        [RequestValidation.PriorAuthorization] = 2
    };

    /// <summary>
    /// Label put in front of search error messages, so a RemittanceAdvice failure with no server
    /// text reads "RA - No Records Found".
    /// </summary>
    private static readonly Dictionary<int, string> ErrorPrefix = new()
    {
        [RequestValidation.Submission] = "Submission",
        [RequestValidation.RemittanceAdvice] = "RA",
        [RequestValidation.PriorRequest] = "Prior Request",
        [RequestValidation.PriorAuthorization] = "Prior Authorization"
    };

    /// <summary>
    /// Decodes an Error Report payload. A zip is unpacked to its first entry; the bytes are then decoded
    /// and read as CSV. The decoded text is kept alongside the parsed rows.
    /// </summary>
    public static ErrorReport? DecodeErrorReport(byte[]? report, long maxBytes)
    {
        // A null payload and an empty payload both mean no report.
        if (report is null || report.Length == 0) return null;

        string? fileName = null;
        var bytes = report;
        // Zip detection works on the bytes. Only a zip sets fileName, taken from its first entry,
        // and maxBytes bounds the unpacked size; plain bytes keep fileName null.
        if (ZipReader.IsZip(report))
        {
            (fileName, bytes) = ZipReader.FirstEntry(report, maxBytes);
        }

        var text = SafeXml.Decode(bytes);
        var (headers, rows) = Csv.Parse(text);
        return new ErrorReport(fileName, headers, rows, text);
    }

    public static async Task<OperationResult> SubmitAsync(
        ShafafiyaClient client,
        UploadFileInfo info,
        byte[] bytes,
        ClientLimits limits,
        CancellationToken ct)
    {
        // Started before the upload, so DurationMs covers the round trip and the error-report
        // decoding in ValidatedFile.
        var watch = Stopwatch.StartNew();
        var result = await client.UploadTransactionAsync(bytes, info.FileName, ct);
        return ValidatedFile("UploadTransaction", result, info, client, limits, watch);
    }

    public static async Task<OperationResult> ClaimCheckAsync(
        ShafafiyaClient client,
        UploadFileInfo info,
        byte[] xml,
        string fileName,
        ClientLimits limits,
        CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var result = await client.ClaimCheckerAsync(xml, fileName, ct);
        return ValidatedFile("ClaimChecker", result, info, client, limits, watch);
    }

    private static OperationResult ValidatedFile(
        string operation,
        UploadResult r,
        UploadFileInfo info,
        ShafafiyaClient client,
        ClientLimits limits,
        Stopwatch watch)
    {
        // Ok is derived from this status and is false only when it is "error".
        var status = ReturnCodes.StatusFor(r.Code);
        ErrorReport? report = null;
        string? reportError = null;
        // An unreadable error report does not fail the operation: only ValidationException is
        // caught, and it turns into a note appended to the message. Other exceptions propagate.
        try
        {
            report = DecodeErrorReport(r.ErrorReport, limits.MaxUnzippedBytes);
        }
        catch (ValidationException)
        {
            reportError = "Shafafiya returned an error report that could not be read.";
        }
        var detail = ReturnCodes.Describe(r.Code);
        // The server message, trimmed, wins over the code description, and the report note follows
        // after a space with nulls dropped. Blank ErrorMessage plus an unreadable report gives
        // "<description> Shafafiya returned an error report that could not be read."
        var message = string.Join(' ', new[] { Trimmed(r.ErrorMessage) ?? detail, reportError }
            .Where(s => s is not null));
        var transactionId = Trimmed(r.TransactionId);

        return new OperationResult
        {
            Ok = status != "error",
            Operation = operation,
            Status = status,
            Code = r.Code,
            CodeDescription = detail,
            Message = message,
            TransactionId = transactionId,
            DurationMs = watch.ElapsedMilliseconds,
            Data = new SubmitData(info, transactionId, report),
            Technical = client.Calls,
            Reason = r.Code == ReturnCodes.LoginFailed ? "login-failed" : null
        };
    }

    public static async Task<OperationResult> SearchAsync(
        ShafafiyaClient client,
        string licenseId,
        ValidSearch search,
        CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var files = new List<TransactionFile>();
        var truncated = new List<int>();
        // Holds the code of the last type searched. It stays null when Types is empty, and then
        // the success result carries a null Code.
        int? lastCode = null;

        // One SearchTransactions call per type.
        foreach (var type in search.Types)
        {
            // Every type shares the same license, partner, status, file name and date range; only
            // the direction and type differ.
            var p = new SearchParameters(
                DirectionForType[type], licenseId, search.EPartnerId, type,
                search.Status, search.FileName, search.From, search.To);
            var r = await client.SearchTransactionsAsync(p, ct);
            lastCode = r.Code;
            // A null list is treated as empty.
            var found = r.FoundTransactions ?? "";
            // A zero code with an empty list moves on to the next type. A non-blank list is parsed
            // whatever the code is. A non-zero code with no list ends the whole search with an
            // error, and files gathered from earlier types are dropped.
            if (r.Code != 0 || !string.IsNullOrWhiteSpace(found))
            {
                if (!string.IsNullOrWhiteSpace(found))
                {
                    try
                    {
                        var list = TransactionSummary.ParseFiles(found, type);
                        // Reaching the cap marks the type as truncated, so exactly 1000 files
                        // counts. The files are still kept.
                        if (list.Count >= SearchResultCap) truncated.Add(type);
                        files.AddRange(list);
                        // Skips the error return below once a list has been parsed.
                        continue;
                    }
                    catch (System.Xml.XmlException ex)
                    {
                        // Malformed list XML becomes a validation error naming the type, with the
                        // XmlException kept for logging.
                        throw new ShafafiyaException(ErrorCategory.Validation,
                            ErrorPrefix[type] + " - Shafafiya returned a transaction list that could not be parsed.",
                            innerExceptionForLogging: ex);
                    }
                }
                // Falls back from the trimmed server message, to the code description, to "No
                // Records Found".
                var msg = Trimmed(r.ErrorMessage) ?? ReturnCodes.Describe(r.Code) ?? "No Records Found";
                return new OperationResult
                {
                    Ok = false,
                    Operation = "SearchTransactions",
                    Status = "error",
                    Code = r.Code,
                    CodeDescription = ReturnCodes.Describe(r.Code),
                    Message = ErrorPrefix[type] + " - " + msg,
                    DurationMs = watch.ElapsedMilliseconds,
                    Technical = client.Calls,
                    Reason = r.Code == ReturnCodes.LoginFailed ? "login-failed" : null
                };
            }
        }

        // Oldest first, by transaction date.
        files.Sort((a, b) => string.CompareOrdinal(a.TransactionDateIso, b.TransactionDateIso));

        // Only the last type's code is reported, even when several types were searched.
        return new OperationResult
        {
            Ok = true,
            Operation = "SearchTransactions",
            Status = "success",
            Code = lastCode,
            CodeDescription = ReturnCodes.Describe(lastCode),
            Message = files.Count > 0 ? $"{files.Count} - Records Found." : "No Records Found.",
            DurationMs = watch.ElapsedMilliseconds,
            Data = new SearchData(files, truncated),
            Technical = client.Calls
        };
    }

    /// <summary>
    /// Raw is the downloaded payload. Inner is the first zip entry, or the same bytes when the file
    /// is not a zip.
    /// </summary>
    private static async Task<(string FileName, byte[] Raw, bool IsZip, byte[] Inner, int Code)> DownloadRawAsync(
        ShafafiyaClient client, string fileId, ClientLimits limits, CancellationToken ct)
    {
        var d = await client.DownloadTransactionFileAsync(fileId, ct);
        // A negative code or a missing file throws, carrying the code. Codes of zero or above go
        // on only when a file is present.
        if (d.Code < 0 || d.File is null)
            throw new ShafafiyaResultException(Trimmed(d.ErrorMessage) ?? ReturnCodes.Describe(d.Code) ?? "The file could not be downloaded.", d.Code);
        // When the server sends no name, fileId plus ".xml" is used, and either name is sanitized.
        var name = TransactionInspector.SanitizeFileName(Trimmed(d.FileName) ?? fileId + ".xml");
        // Zip detection here considers both the name and the bytes.
        var zip = ZipReader.LooksLikeZip(name, d.File);
        var inner = zip ? ZipReader.FirstEntry(d.File, limits.MaxUnzippedBytes).Bytes : d.File;
        return (name, d.File, zip, inner, d.Code);
    }

    public static async Task<FetchedFile> FetchAsync(
        ShafafiyaClient client, string fileId, ClientLimits limits, CancellationToken ct)
    {
        var d = await DownloadRawAsync(client, fileId, limits, ct);
        // Decodes the unpacked content for the marker search, but the raw download is what gets
        // returned.
        var text = SafeXml.Decode(d.Inner);
        // A plain text search, with no XML parsing, flags the file as eligible to mark downloaded
        // when it holds either marker.
        bool eligibleToMark = text.Contains("Remittance.Advice") || text.Contains("Prior.Authorization");
        // The content type follows the zip flag, so a zipped download is served as a zip.
        return new FetchedFile(
            d.FileName, d.Raw,
            d.IsZip ? "application/x-zip-compressed" : "application/xml",
            eligibleToMark, d.Code);
    }

    public static async Task<OperationResult> MarkDownloadedAsync(
        ShafafiyaClient client, string fileId, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var r = await client.SetTransactionDownloadedAsync(fileId, ct);
        // Ok follows the sign of the code alone. The server message is shown only on a negative
        // code.
        return new OperationResult
        {
            Ok = r.Code >= 0,
            Operation = "SetTransactionDownloaded",
            Status = ReturnCodes.StatusFor(r.Code),
            Code = r.Code,
            CodeDescription = ReturnCodes.Describe(r.Code),
            Message = r.Code >= 0 ? "Marked as downloaded on Shafafiya." : Trimmed(r.ErrorMessage) ?? ReturnCodes.Describe(r.Code),
            DurationMs = watch.ElapsedMilliseconds,
            Technical = client.Calls
        };
    }

    public static async Task<OperationResult> ViewAsync(
        ShafafiyaClient client, string fileId, string? displayName, ClientLimits limits, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var d = await DownloadRawAsync(client, fileId, limits, ct);
        // A caller-supplied display name replaces the downloaded name. A null summary means the
        // file type cannot be previewed.
        var data = TransactionSummary.Summarize(d.Inner, displayName ?? d.FileName);
        if (data is null)
        {
            return new OperationResult
            {
                Ok = false,
                Operation = "ViewFile",
                Status = "error",
                Code = d.Code,
                CodeDescription = ReturnCodes.Describe(d.Code),
                Message = "Only Claim Submission and Remittance Advice files can be previewed. Use Download to get this file.",
                DurationMs = watch.ElapsedMilliseconds,
                Technical = client.Calls,
                Reason = "unsupported"
            };
        }
        // Remittance files count remittances. Every other summary type counts claims.
        var count = data.Type == "Remittance" ? data.Remittances.Count : data.Claims.Count;
        return new OperationResult
        {
            Ok = true,
            Operation = "ViewFile",
            Status = ReturnCodes.StatusFor(d.Code),
            Code = d.Code,
            CodeDescription = ReturnCodes.Describe(d.Code),
            Message = $"{data.Type} file with {count} claim(s).",
            DurationMs = watch.ElapsedMilliseconds,
            Data = data,
            Technical = client.Calls
        };
    }

    public static async Task<OperationResult> ReconcileAsync(
        ShafafiyaClient client, string name, string date, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var r = await client.GetClaimCountReconciliationAsync(name, date, ct);
        // Success is any non-negative code. The rows are returned under a "records" property.
        var ok = r.Code >= 0;
        return new OperationResult
        {
            Ok = ok,
            Operation = "GetClaimCountReconciliation",
            Status = ReturnCodes.StatusFor(r.Code),
            Code = r.Code,
            CodeDescription = ReturnCodes.Describe(r.Code),
            Message = ok ? $"{r.Rows.Count} - Records Found." : "Reconciliation - " + (Trimmed(r.ErrorMessage) ?? ReturnCodes.Describe(r.Code)),
            DurationMs = watch.ElapsedMilliseconds,
            Data = new { records = r.Rows },
            Technical = client.Calls,
            Reason = r.Code == ReturnCodes.LoginFailed ? "login-failed" : null
        };
    }

    /// <summary>Tests a service without submitting anything: the WSDL first, then a credential check.</summary>
    public static async Task<OperationResult> TestConnectionAsync(
        HttpClient http,
        string endpointId,
        Uri endpoint,
        string label,
        ShafafiyaCredentials? credentials,
        string? licenseId,
        ClientLimits limits,
        CancellationToken ct)
    {
        // Times the whole test. Each stage carries its own elapsed time.
        var watch = Stopwatch.StartNew();
        // The first stage reports the endpoint without its query string and takes no time.
        var stages = new List<ConnectionStage>
        {
            new("endpoint", "ok", $"{label}: {endpoint.GetLeftPart(UriPartial.Path)}", 0)
        };

        // Covers either the WSDL fetch or the SOAP call, whichever branch runs.
        var swHttp = Stopwatch.StartNew();
        // Without both credentials and a license ID, only the WSDL is fetched and authentication
        // is reported as skipped. Results on this path carry no technical details.
        if (credentials is null || licenseId is null)
        {
            try
            {
                var wsdl = await ShafafiyaClient.FetchWsdlAsync(http, endpoint, limits.RequestTimeout, ct);
                stages.Add(new ConnectionStage("http", "ok", wsdl, swHttp.ElapsedMilliseconds));
            }
            catch (ShafafiyaException e)
            {
                stages.Add(new ConnectionStage("http", "failed", e.Message, swHttp.ElapsedMilliseconds));
                stages.Add(new ConnectionStage("authentication", "skipped", "Skipped because the service could not be reached.", 0));
                // Result is the local function below. It captures stages and watch, so the stages
                // added so far go into the result.
                return Result(false, e.Message);
            }
            stages.Add(new ConnectionStage("authentication", "skipped",
                "Enter the License ID, user name and password to also test authentication.", 0));
            return Result(true, "Shafafiya endpoint is reachable.");
        }

        // A client is built only once credentials and a license ID are present.
        var client = new ShafafiyaClient(http, endpoint, credentials, limits);
        try
        {
            // A prior-authorization check call serves as the credential probe. Any code other than
            // LoginFailed counts as accepted.
            var r = await client.CheckForNewPriorAuthorizationTransactionsAsync(licenseId, ct);
            // Reads the HTTP status of the first call recorded by this client.
            stages.Add(new ConnectionStage("http", "ok",
                $"SOAP operation answered (HTTP {client.Calls[0].HttpStatus}).", swHttp.ElapsedMilliseconds));
            if (r.Code == ReturnCodes.LoginFailed)
            {
                stages.Add(new ConnectionStage("authentication", "failed",
                    Trimmed(r.ErrorMessage) ?? ReturnCodes.Describe(r.Code)!, 0));
                return Result(false, "Shafafiya rejected the credentials.", r.Code, client.Calls);
            }
            stages.Add(new ConnectionStage("authentication", "ok",
                $"Credentials accepted (result {r.Code}: {ReturnCodes.Describe(r.Code)}).", 0));
            return Result(true, "Connected to Shafafiya and credentials were accepted.", r.Code, client.Calls);
        }
        catch (ShafafiyaException e) when (e.Category != ErrorCategory.Cancelled)
        {
            // Cancellation is excluded by the filter and propagates. Other client failures become
            // a failed HTTP stage with authentication skipped.
            stages.Add(new ConnectionStage("http", "failed", e.Message, swHttp.ElapsedMilliseconds));
            stages.Add(new ConnectionStage("authentication", "skipped", "Skipped because the SOAP call failed.", 0));
            return Result(false, e.Message, null, client.Calls);
        }

        // DurationMs is read when the result is built, so it includes every stage before it.
        OperationResult Result(bool ok, string message, int? code = null,
            IReadOnlyList<TechnicalDetails>? technical = null)
            => new()
            {
                Ok = ok,
                Operation = "ConnectionTest",
                Status = ok ? "success" : "error",
                Code = code,
                CodeDescription = ReturnCodes.Describe(code),
                Message = message,
                DurationMs = watch.ElapsedMilliseconds,
                Data = new ConnectionTestData(endpointId, endpoint.Host, stages),
                Technical = technical
            };
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null so that ?? fallbacks apply; "  ok " becomes "ok".
    /// </summary>
    private static string? Trimmed(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
