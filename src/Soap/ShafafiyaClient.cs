/*
 * Builds SOAP 1.1 envelopes for Shafafiya's operations, posts them to one endpoint and turns each
 * answer into a small result record. Every instance operation goes through CallAsync, which puts
 * login and pwd ahead of the operation's members and sends under a timeout linked to the caller's
 * token. CallAsync then reads the body through ReadCappedAsync, parses it with SoapResponseReader
 * and demands an integer {operation}Result code. It appends one TechnicalDetails per attempt,
 * failed or not, to the instance's list, which Calls copies. Uploads are size-checked before
 * sending and use UploadTimeout, while the other operations use RequestTimeout. FetchWsdlAsync
 * stands apart as a credential-free GET that is not recorded.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ECMessenger.Core.Models;
using ECMessenger.Core.Xml;

namespace ECMessenger.Core.Soap;

/// <summary>
/// SearchTransactions criteria: direction 1 sent, 2 received, -1 both; the file type; status 1 not
/// yet downloaded, 2 downloaded, -1 both; the dates as RequestValidation.Search renders them.
/// </summary>
public sealed record SearchParameters(
    int Direction, string CallerLicense, string? EPartner, int TransactionType,
    int Status, string? FileName, string From, string To);

/// <summary>
/// Code is the parsed {operation}Result value; each optional member is null when the answer lacks
/// it.
/// </summary>
public sealed record UploadResult(int Code, string? ErrorMessage, byte[]? ErrorReport, string? TransactionId);
public sealed record SearchResult(int Code, string? FoundTransactions, string? ErrorMessage);
public sealed record DownloadResult(int Code, string? FileName, byte[]? File, string? ErrorMessage);
public sealed record ReconciliationResult(int Code, IReadOnlyList<ReconciliationRow> Rows, string? ErrorMessage);
public sealed record CallResult(int Code, string? ErrorMessage);

/// <summary>
/// SOAP 1.1 (document/literal) client for Shafafiya's web service. Every call is recorded in Calls.
/// </summary>
public sealed class ShafafiyaClient(HttpClient http, Uri endpoint, ShafafiyaCredentials credentials, ClientLimits limits)
{
    /// <summary>
    /// Serves both as the namespace of every body element and as the start of the SOAPAction
    /// header, which is this value followed by the operation name, in double quotes.
    /// </summary>
    private const string Namespace = "https://www.shafafiya.org/v2/";
    private static readonly XNamespace Ns = Namespace;
    private static readonly XNamespace Envelope = "http://schemas.xmlsoap.org/soap/envelope/";
    /// <summary>
    /// Answer members named in these sets are handed to SoapResponseReader as binaries and then
    /// looked up in SoapResponse.Binary; other plain members are read from Text.
    /// </summary>
    private static readonly IReadOnlySet<string> UploadBinaries = new HashSet<string> { "errorReport" };
    private static readonly IReadOnlySet<string> DownloadBinaries = new HashSet<string> { "file" };
    private static readonly IReadOnlySet<string> NoBinaries = new HashSet<string>();

    /// <summary>
    /// Grows by one entry per CallAsync attempt and is never cleared, so it covers the instance's
    /// whole life.
    /// </summary>
    private readonly List<TechnicalDetails> _calls = [];

    /// <summary>A copy, so a result keeps the calls made up to the moment it was built.</summary>
    public IReadOnlyList<TechnicalDetails> Calls => [.. _calls];

    public Task<UploadResult> UploadTransactionAsync(byte[] fileContent, string fileName, CancellationToken ct) =>
        UploadAsync("UploadTransaction", fileContent, fileName, ct);

    public Task<UploadResult> ClaimCheckerAsync(byte[] fileContent, string fileName, CancellationToken ct) =>
        UploadAsync("ClaimChecker", fileContent, fileName, ct);

    public async Task<SearchResult> SearchTransactionsAsync(SearchParameters p, CancellationToken ct)
    {
        // Both record counts are sent as -1 on every search, and the other members come from p. A
        // null ePartner or FileName goes out as an empty element.
        var (code, r) = await CallAsync("SearchTransactions", limits.RequestTimeout, NoBinaries, ct,
            ("direction", p.Direction), ("callerLicense", p.CallerLicense), ("ePartner", p.EPartner),
            ("transactionID", p.TransactionType), ("TransactionStatus", p.Status),
            ("transactionFileName", p.FileName), ("transactionFromDate", p.From), ("transactionToDate", p.To),
            ("minRecordCount", -1), ("maxRecordCount", -1));
        // foundTransactions stays raw text here; TransactionSummary.ParseFiles turns it into
        // files.
        return new SearchResult(code, Text(r, "foundTransactions"), Text(r, "errorMessage"));
    }

    public async Task<DownloadResult> DownloadTransactionFileAsync(string fileId, CancellationToken ct)
    {
        var (code, r) = await CallAsync("DownloadTransactionFile", limits.RequestTimeout, DownloadBinaries, ct,
            ("fileId", fileId));
        return new DownloadResult(code, Text(r, "fileName"), r.Binary.GetValueOrDefault("file"), Text(r, "errorMessage"));
    }

    public async Task<CallResult> SetTransactionDownloadedAsync(string fileId, CancellationToken ct)
    {
        var (code, r) = await CallAsync("SetTransactionDownloaded", limits.RequestTimeout, NoBinaries, ct,
            ("fileId", fileId));
        return new CallResult(code, Text(r, "errorMessage"));
    }

    public async Task<ReconciliationResult> GetClaimCountReconciliationAsync(string transactionName, string transactionDate, CancellationToken ct)
    {
        var (code, r) = await CallAsync("GetClaimCountReconciliation", limits.RequestTimeout, NoBinaries, ct,
            ("transactionName", transactionName), ("transactionDate", transactionDate));
        // A missing reconciliation member gives no rows rather than an error. Only children whose
        // local name is Record are read, whatever their namespace.
        var records = r.Elements.GetValueOrDefault("reconciliation")?.Elements().Where(e => e.Name.LocalName == "Record") ?? [];
        try
        {
            // A missing count reads as "" and fails int.Parse like a non-numeric one. For example,
            // UploadCount "7" gives 7, while an absent UploadCount ends in the Protocol error
            // below.
            var rows = records.Select(e => new ReconciliationRow(
                Member(e, "SenderID"), Member(e, "ReceiverID"),
                int.Parse(Member(e, "UploadCount"), CultureInfo.InvariantCulture),
                int.Parse(Member(e, "DownloadCount"), CultureInfo.InvariantCulture))).ToList();
            return new ReconciliationResult(code, rows, Text(r, "errorMessage"));
        }
        catch (FormatException exception)
        {
            throw new ShafafiyaException(ErrorCategory.Protocol, "The reconciliation answer holds a count that is not a number.",
                innerExceptionForLogging: exception);
        }

        static string Member(XElement record, string name) =>
            record.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
    }

    public async Task<CallResult> CheckForNewPriorAuthorizationTransactionsAsync(string callerLicense, CancellationToken ct)
    {
        var (code, r) = await CallAsync("CheckForNewPriorAuthorizationTransactions", limits.RequestTimeout, NoBinaries, ct,
            ("callerLicense", callerLicense));
        return new CallResult(code, Text(r, "errorMessage"));
    }

    /// <summary>
    /// Fetches the service description only, with no credentials, and returns a short message for
    /// the connection test.
    /// </summary>
    public static async Task<string> FetchWsdlAsync(HttpClient http, Uri endpoint, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source cancels on either the caller's token or the timeout; FromTransport is
        // handed the caller's own ct alongside the exception.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timer.CancelAfter(timeout);
        int? status = null;
        try
        {
            // Setting Query replaces any query the endpoint had, so the request goes to the same
            // path with ?WSDL.
            using var response = await http.GetAsync(new UriBuilder(endpoint) { Query = "WSDL" }.Uri, timer.Token);
            // Declared outside the try so that every exception thrown after the response arrived
            // carries the status.
            status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
                throw ErrorClassification.Http(status);
            var root = SafeXml.Load(await response.Content.ReadAsStringAsync(timer.Token)).Root;
            // Only the root's local name is checked; its namespace and content are not.
            if (root?.Name.LocalName != "definitions")
                throw new ShafafiyaException(ErrorCategory.Protocol, "The service description is not a WSDL document.", httpStatus: status);
            return $"Service description loaded (HTTP {status}).";
        }
        catch (XmlException exception)
        {
            throw new ShafafiyaException(ErrorCategory.Protocol, "The service description could not be parsed as XML.",
                httpStatus: status, innerExceptionForLogging: exception);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException)
        {
            throw ErrorClassification.FromTransport(exception, ct, status);
        }
    }

    private async Task<UploadResult> UploadAsync(string operation, byte[] fileContent, string fileName, CancellationToken ct)
    {
        // Checked before any network call. The MB figure uses integer division, so a
        // 5,000,000-byte limit shows as 4 MB.
        if (fileContent.LongLength > limits.MaxUploadBytes)
            throw new ValidationException($"The file is larger than the {limits.MaxUploadBytes / (1024 * 1024)} MB upload limit.", error: "file");
        var (code, r) = await CallAsync(operation, limits.UploadTimeout, UploadBinaries, ct,
            ("fileContent", fileContent), ("fileName", fileName));
        return new UploadResult(code, Text(r, "errorMessage"), r.Binary.GetValueOrDefault("errorReport"), Text(r, "transactionID"));
    }

    private async Task<(int Code, SoapResponse Response)> CallAsync(
        string operation, TimeSpan timeout, IReadOnlySet<string> binaries, CancellationToken ct,
        params (string Name, object? Value)[] members)
    {
        // Members go out in the order given, after login and pwd. byte[] is matched before
        // IFormattable so that files become base64, and numbers are written invariantly, e.g. -1
        // as "-1". Strings fall to the last arm, and null becomes an empty element.
        var body = new XElement(Ns + operation,
            new XElement(Ns + "login", credentials.Login),
            new XElement(Ns + "pwd", credentials.Password),
            members.Select(m => new XElement(Ns + m.Name, m.Value switch
            {
                byte[] bytes => Convert.ToBase64String(bytes),
                IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
                _ => m.Value ?? "",
            })));
        var envelope = new XElement(Envelope + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Envelope), new XElement(Envelope + "Body", body));

        using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timer.CancelAfter(timeout);
        var watch = Stopwatch.StartNew();
        int? status = null;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"),
            };
            request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{Namespace}{operation}\"");
            // ResponseHeadersRead leaves the body unbuffered, so ReadCappedAsync can stop at
            // MaxResponseBytes instead of the whole body being read into memory first.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timer.Token);
            status = (int)response.StatusCode;
            // The body is read whatever the status: a non-success response whose body parses as
            // this operation's answer is used like a success.
            var answer = await ReadCappedAsync(response.Content, timer.Token);
            SoapResponse r;
            try
            {
                r = SoapResponseReader.Read(answer, operation, binaries, status);
            }
            catch (ShafafiyaException exception) when (exception.Category == ErrorCategory.Protocol && !response.IsSuccessStatusCode)
            {
                // A failing status with no SOAP answer is an HTTP error, not a protocol one.
                throw ErrorClassification.Http(status, exception);
            }
            // Every answer must carry an integer code in a member named after the operation, e.g.
            // UploadTransactionResult; without one the call is a Protocol failure.
            if (!int.TryParse(Text(r, operation + "Result"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
                throw new ShafafiyaException(ErrorCategory.Protocol,
                    $"The Shafafiya response has no {operation}Result code.", httpStatus: status);
            return (code, r);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException)
        {
            // Timeouts arrive here as OperationCanceledException from the linked source. A
            // ShafafiyaException from the size cap or the reader falls outside this filter and
            // propagates as it is.
            throw ErrorClassification.FromTransport(exception, ct, status);
        }
        finally
        {
            // Runs for successes and failures alike. status stays null when no response arrived,
            // and the duration covers sending, reading and parsing.
            _calls.Add(new TechnicalDetails(operation, endpoint.Host, status, watch.ElapsedMilliseconds));
        }
    }

    /// <summary>
    /// The caller owns the returned stream; it is rewound to the start so the reader sees the whole
    /// body.
    /// </summary>
    private async Task<MemoryStream> ReadCappedAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        var memory = new MemoryStream();
        var buffer = new byte[81920];
        int count;
        while ((count = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The cap is checked before each write, so a body of exactly MaxResponseBytes passes.
            // With a 1000-byte cap, holding 990 and reading 20 more gives 1010 and throws.
            if (memory.Length + count > limits.MaxResponseBytes)
                throw new ShafafiyaException(ErrorCategory.Protocol, "The Shafafiya response is larger than the allowed size.");
            memory.Write(buffer, 0, count);
        }
        memory.Position = 0;
        return memory;
    }

    /// <summary>
    /// null when the answer had no such text member.
    /// </summary>
    private static string? Text(SoapResponse response, string name) => response.Text.GetValueOrDefault(name);
}
