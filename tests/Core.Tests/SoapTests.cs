/*
 * Exercises ShafafiyaClient and its helpers at the HTTP level, with Answering handlers standing in
 * for the network. The tests check the SOAP request the client writes, how SoapResponseReader
 * turns answers into results or categorized ShafafiyaExceptions, and how ErrorClassification sorts
 * transport failures by layer. The fixed Endpoint is never contacted because handlers answer
 * in-process; only the last test touches a real socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Xml.Linq;
using ECMessenger.Core.Config;
using ECMessenger.Core.Models;
using ECMessenger.Core.Soap;

namespace ECMessenger.Core.Tests;

/// <summary>The SOAP client's wire, its answers and its failures.</summary>
public sealed class SoapTests
{
    /// <summary>
    /// This is the SOAP 1.1 envelope namespace, used to find the Body and to build answers.
    /// </summary>
    private const string Envelope = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly Uri Endpoint = new("http://127.0.0.1:9/v3/webservices.asmx");

    private static HttpResponseMessage Answer(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "text/xml") };

    private static string Soap(string inner) =>
        $"""<soap:Envelope xmlns:soap="{Envelope}"><soap:Body>{inner}</soap:Body></soap:Envelope>""";

    /// <summary>
    /// Each client gets its own HttpClient over the given handler; limits default to those of a
    /// fresh ClientConfig.
    /// </summary>
    private static ShafafiyaClient Client(Answering handler, ClientLimits? limits = null) =>
        new(new HttpClient(handler), Endpoint, new ShafafiyaCredentials("clinic", "secret"), limits ?? new ClientConfig().Limits);

    [Fact]
    public async Task UploadSendsTheWireRequestAndReadsItsAnswer()
    {
        var report = Convert.ToBase64String([1, 2, 3]);
        var handler = new Answering(_ => Answer(Soap($"""
            <UploadTransactionResponse xmlns="https://www.shafafiya.org/v2/"><UploadTransactionResult>-2</UploadTransactionResult>
            <errorMessage>bad</errorMessage><errorReport>{report}</errorReport></UploadTransactionResponse>
            """)));
        var client = Client(handler);

        // The four bytes are the ASCII text <a/>, whose Base64 form PGEvPg== is checked in the
        // body below.
        var result = await client.UploadTransactionAsync([0x3c, 0x61, 0x2f, 0x3e], "a.xml", CancellationToken.None);

        // A -2 answer carries the message and the decoded error report, but no transaction id.
        Assert.Equal((-2, "bad", null), (result.Code, result.ErrorMessage, result.TransactionId));
        Assert.Equal([1, 2, 3], result.ErrorReport);
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal((HttpMethod.Post, Endpoint), (request.Method, request.RequestUri));
        // SOAPAction is the operation's namespace followed by its name, wrapped in double quotes.
        Assert.Equal("\"https://www.shafafiya.org/v2/UploadTransaction\"", request.Headers.GetValues("SOAPAction").Single());
        Assert.Equal("text/xml; charset=utf-8", request.Content!.Headers.ContentType!.ToString());
        // The Body holds exactly one element, the operation, whose children must appear in the
        // order login, pwd, fileContent, fileName.
        var operation = XDocument.Parse(body).Root!.Element(XName.Get("Body", Envelope))!.Elements().Single();
        Assert.Equal(XName.Get("UploadTransaction", "https://www.shafafiya.org/v2/"), operation.Name);
        Assert.Equal(["login:clinic", "pwd:secret", "fileContent:PGEvPg==", "fileName:a.xml"],
            operation.Elements().Select(e => e.Name.LocalName + ":" + e.Value));
        // Every call is logged on client.Calls with its operation, host and HTTP status.
        var call = Assert.Single(client.Calls);
        Assert.Equal(("UploadTransaction", "127.0.0.1", 200), (call.Operation, call.Host, call.HttpStatus));
    }

    [Fact]
    public async Task FaultsNonSoapAnswersMissingCodesAndOversizedFilesAreErrors()
    {
        // A SOAP fault becomes a Soap-category exception carrying the faultcode and the HTTP
        // status that was passed in.
        var fault = Assert.Throws<ShafafiyaException>(() => SoapResponseReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(Soap(
            "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Server was unable to process request.</faultstring></soap:Fault>"))),
            "SearchTransactions", new HashSet<string>(), 500));
        Assert.Equal((ErrorCategory.Soap, "soap:Server", 500), (fault.Category, fault.Code, fault.HttpStatus));
        Assert.Equal("SOAP fault (soap:Server): Server was unable to process request.", fault.Message);

        // An HTML body is a Protocol error even with status 200.
        var html = Assert.Throws<ShafafiyaException>(() => SoapResponseReader.Read(
            new MemoryStream("<html><body>Gateway</body></html>"u8.ToArray()), "SearchTransactions", new HashSet<string>(), 200));
        Assert.Equal(ErrorCategory.Protocol, html.Category);

        // A failing status with a non-SOAP body is classified Http and keeps the 503.
        var http = await Assert.ThrowsAsync<ShafafiyaException>(() => Client(new Answering(_ =>
            Answer("<html>Service Unavailable</html>", HttpStatusCode.ServiceUnavailable))).SetTransactionDownloadedAsync("1", default));
        Assert.Equal((ErrorCategory.Http, 503), (http.Category, http.HttpStatus));

        // A response element with no result child is a Protocol error.
        var noCode = await Assert.ThrowsAsync<ShafafiyaException>(() => Client(new Answering(_ => Answer(Soap(
            """<SetTransactionDownloadedResponse xmlns="https://www.shafafiya.org/v2/"><errorMessage>x</errorMessage></SetTransactionDownloadedResponse>"""))))
            .SetTransactionDownloadedAsync("1", default));
        Assert.Equal(ErrorCategory.Protocol, noCode.Category);

        // The handler throws if it is ever called, and Requests stays empty. Four bytes over a
        // three-byte limit are therefore refused before anything is sent.
        var handler = new Answering(_ => throw new InvalidOperationException("not sent"));
        var limits = new ClientConfig().Limits with { MaxUploadBytes = 3 };
        await Assert.ThrowsAsync<ValidationException>(() => Client(handler, limits).UploadTransactionAsync([1, 2, 3, 4], "a.xml", default));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task TransportFailuresAreClassifiedByLayer()
    {
        // callerCancelled builds an already-cancelled token, which is what separates a caller's
        // cancel from a timeout for the same TaskCanceledException.
        static ErrorCategory Of(Exception e, bool callerCancelled = false) =>
            ErrorClassification.Classify(e, new CancellationToken(callerCancelled));
        Assert.Equal(ErrorCategory.Dns, Of(new HttpRequestException(HttpRequestError.NameResolutionError)));
        Assert.Equal(ErrorCategory.Tls, Of(new HttpRequestException("ssl", new AuthenticationException())));
        Assert.Equal(ErrorCategory.Tcp, Of(new HttpRequestException("x", new SocketException((int)SocketError.ConnectionRefused))));
        Assert.Equal(ErrorCategory.Timeout, Of(new TaskCanceledException()));
        Assert.Equal(ErrorCategory.Cancelled, Of(new TaskCanceledException(), callerCancelled: true));

        // Binding to port 0 finds a free port; stopping the listener afterwards makes a connection
        // there get refused, so the failure is classified Tcp.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/v3/webservices.asmx");
        listener.Stop();
        var refused = await Assert.ThrowsAsync<ShafafiyaException>(() =>
            ShafafiyaClient.FetchWsdlAsync(new HttpClient(), closed, TimeSpan.FromSeconds(10), default));
        Assert.Equal(ErrorCategory.Tcp, refused.Category);
    }
}
