// The shortest caller of the library: test the connection, submit a file, search today's files of
// its type, view the first one. Arguments: endpoint id, license ID, login, password, file.
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using ECMessenger.Core.Config;
using ECMessenger.Core.Diagnostics;
using ECMessenger.Core.Models;
using ECMessenger.Core.Services;
using ECMessenger.Core.Soap;
using Microsoft.Extensions.Logging;

// Runs one pass against a configured endpoint: a connection test, an upload of the file guarded
// against repeats, a search for today's files of the same type, and a view of the first file
// found. Each OperationResult is printed as indented JSON. The exit code is 2 for wrong arguments,
// 1 for a missing endpoint or file or a caught failure, and 0 when every step finishes.
if (args.Length != 5)
{
    Console.Error.WriteLine("Usage: Example ENDPOINT-ID LICENSE-ID LOGIN PASSWORD FILE");
    return 2;
}
var store = new ConfigStore(ConfigStore.DefaultDataDirectory());
using var log = new FileLog(ConfigStore.DefaultDataDirectory());
var logger = log.CreateLogger("Example");
var endpoint = store.Current.FindEndpoint(args[0]);
if (endpoint is null || !File.Exists(args[4]))
{
    Console.Error.WriteLine(endpoint is null ? $"No endpoint '{args[0]}' in the settings." : $"No file '{args[4]}'.");
    return 1;
}

var license = RequestValidation.License(args[1]);
var credentials = new ShafafiyaCredentials(args[2], args[3]);
var limits = store.Current.Limits;
using var http = ShafafiyaHttp.Create(store.Current);
// A fresh client per operation, so each result's Calls list holds only the calls made for that
// operation, while all of them share one HttpClient.
ShafafiyaClient Client() => new(http, new Uri(endpoint.Url), credentials, limits);
var json = new JsonSerializerOptions { WriteIndented = true };
void Print(OperationResult result) => Console.WriteLine(JsonSerializer.Serialize(result, json));

try
{
    Print(await MessengerService.TestConnectionAsync(http, endpoint.Id, new Uri(endpoint.Url), endpoint.Label,
        credentials, license, limits, CancellationToken.None));

    var bytes = File.ReadAllBytes(args[4]);
    var sha256 = Convert.ToHexString(SHA256.HashData(bytes));
    var guard = new DuplicateGuard(TimeProvider.System, TimeSpan.FromMinutes(10));
    // A null lease means the guard refused the upload, and reason says why; the using block below
    // does nothing with a null lease.
    var (lease, reason) = guard.TryBegin(license, sha256, confirmed: false);
    using (lease)
    {
        if (lease is null) throw new InvalidOperationException(reason);
        var info = new UploadFileInfo(Path.GetFileName(args[4]), bytes.Length, sha256, false, null,
            null, null, null, null, null, null, 0, []);
        var submitted = await MessengerService.SubmitAsync(Client(), info, bytes, limits, CancellationToken.None);
        // Complete is reached only for a successful submission; otherwise the lease is only
        // disposed when the block ends.
        if (submitted.Ok) lease.Complete();
        Print(submitted);
    }

    string[] names = ["Claim.Submission", "Remittance.Advice", "Prior.Request", "Prior.Authorization"];
    int[] types = [RequestValidation.Submission, RequestValidation.RemittanceAdvice,
                   RequestValidation.PriorRequest, RequestValidation.PriorAuthorization];
    // A root name outside the list gives index -1, and ElementAtOrDefault then yields 0. For
    // example, a Prior.Request root gives index 2 and so RequestValidation.PriorRequest.
    var type = types.ElementAtOrDefault(Array.IndexOf(names, XDocument.Load(args[4]).Root?.Name.LocalName));
    // Local date, used as both ends of the search range.
    var today = DateTime.Now.ToString("yyyy-MM-dd");
    var search = RequestValidation.Search(new SearchRequest { Types = [type], DateFrom = today, DateTo = today });
    var found = await MessengerService.SearchAsync(Client(), license, search, CancellationToken.None);
    Print(found);
    // Matches only when Data is SearchData holding at least one file; only the first one is
    // viewed.
    if (found.Data is SearchData { Files: [var first, ..] })
        Print(await MessengerService.ViewAsync(Client(), first.FileId, null, limits, CancellationToken.None));
    return 0;
}
catch (Exception e) when (e is ShafafiyaException or ValidationException or ShafafiyaResultException)
{
    logger.LogWarning(e, "Example failed");
    Console.Error.WriteLine(e.Message);
    return 1;
}
