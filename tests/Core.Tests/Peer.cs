/*
 * Hosts the StandIn web app in-process on a loopback port chosen by the OS, with one clinic and
 * one payer account. It then builds a ClientConfig from the bound address and joins it the way a
 * caller would, through FindEndpoint and ShafafiyaHttp. Tests take per-login clients from Client,
 * a ready claim from Claim, and submit through SubmitAsync. DisposeAsync releases the shared
 * HttpClient before stopping the app.
 */
using ECMessenger.Core.Config;
using ECMessenger.Core.Models;
using ECMessenger.Core.Services;
using ECMessenger.Core.Soap;
using Microsoft.AspNetCore.Builder;
using ShafafiyaStandIn;

namespace ECMessenger.Core.Tests;

/// <summary>
/// The stand-in hosted in-process on 127.0.0.1 with two accounts, a clinic and a payer, and the
/// library joined to it as a caller joins it: settings, ShafafiyaHttp, FindEndpoint.
/// </summary>
public sealed class Peer : IAsyncDisposable
{
    /// <summary>
    /// Day uses the day/month/year form that the claim XML carries.
    /// </summary>
    public const string Clinic = "MF1234", Payer = "A001", Day = "15/03/2026";
    private readonly WebApplication _app;

    private Peer(WebApplication app)
    {
        _app = app;
        // StartAsync binds port 0, so the actual root address is read back from the started app's
        // Urls.
        var root = app.Urls.First();
        Config = new ClientConfig
        {
            UsageLogUrl = root + "/api/usage",
            AdditionalEndpoints = [new() { Id = "stand-in", Url = root + "/v3/webservices.asmx", ClaimCheckerUrl = root + "/v1/ClaimCheckerService" }],
        };
        // The null-forgiving operator relies on FindEndpoint keeping this loopback http endpoint;
        // RuleTests shows it dropping http endpoints on other hosts.
        Endpoint = Config.FindEndpoint("stand-in")!;
        Http = ShafafiyaHttp.Create(Config);
    }

    public ClientConfig Config { get; }
    public EndpointDefinition Endpoint { get; }
    public HttpClient Http { get; }
    public ClientLimits Limits => Config.Limits;

    public static async Task<Peer> StartAsync()
    {
        // Each account argument is login:password:license.
        var app = StandIn.Build(["--urls", "http://127.0.0.1:0", "--account", "clinic:secret:" + Clinic, "--account", "payer:paid:" + Payer]);
        await app.StartAsync();
        return new Peer(app);
    }

    public ShafafiyaClient Client(string login = "clinic", string password = "secret", Uri? endpoint = null) =>
        new(Http, endpoint ?? new Uri(Endpoint.Url), new ShafafiyaCredentials(login, password), Limits);

    public async Task<OperationResult> SubmitAsync(byte[] file, string name = "claim.xml") =>
        await MessengerService.SubmitAsync(Client(), Info(name), file, Limits, CancellationToken.None);

    public static UploadFileInfo Info(string name) => new(name, 0, "", false, null, null, null, null, null, null, null, 0, []);

    /// <summary>A Claim.Submission from the clinic to the payer dated Day, two claims of 100/10/90 and 50.5/0/50.5.</summary>
    public static byte[] Claim(int recordCount = 2, string sender = Clinic) => System.Text.Encoding.UTF8.GetBytes($"""
        <Claim.Submission>
          <Header><SenderID>{sender}</SenderID><ReceiverID>{Payer}</ReceiverID><TransactionDate>{Day} 10:00</TransactionDate>
            <RecordCount>{recordCount}</RecordCount><DispositionFlag>TEST</DispositionFlag></Header>
          <Claim><ID>C1</ID><PayerID>{Payer}</PayerID><Gross>100</Gross><PatientShare>10</PatientShare><Net>90</Net>
            <Encounter><Start>{Day} 09:00</Start><End>{Day} 09:30</End></Encounter></Claim>
          <Claim><ID>C2</ID><PayerID>{Payer}</PayerID><Gross>50.5</Gross><PatientShare>0</PatientShare><Net>50.5</Net></Claim>
        </Claim.Submission>
        """);

    public async ValueTask DisposeAsync()
    {
        // The HttpClient is disposed before the app stops.
        Http.Dispose();
        await _app.DisposeAsync();
    }
}

/// <summary>An HTTP handler that answers each request with the test's own function.</summary>
public sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Records every request with its body read as a string, so tests can inspect the wire form
    /// after the call.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content is recorded with an empty body.
        Requests.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        return answer(request);
    }
}
