/*
 * Holds the persisted client settings with their defaults: port, timeouts, size limits, update and
 * usage feeds, facilities and paired browsers. Endpoints and AllowedOrigins are recomputed on
 * every read. They merge fixed built-in values with user-added entries, and only entries that pass
 * the same scheme and loopback rule are kept. Limits turns the second and megabyte settings into
 * TimeSpan and byte values.
 */
using ECMessenger.Core.Models;

namespace ECMessenger.Core.Config;

public sealed class ClientConfig
{
    public const string Production = "production";
    public const string Staging = "staging";
    public const string ShadowBilling = "shadow-billing";
    public const string ApprovedOrigin = "https://ecmessenger.teltalio.com";
    /// <summary>The shipped update feed.</summary>
    public const string DefaultManifestUrl = "https://ecmessenger.teltalio.com/downloads/version.json";
    /// <summary>Where support usage reports are sent.</summary>
    public const string DefaultUsageLogUrl = "https://ecmessenger.teltalio.com/api/usage";
    public const string SupportEmail = "support@teltalio.com";
    public const string ClaimCheckerUatUrl = "https://ssfapi-uat.doh.gov.ae/v1/ClaimCheckerService";

    /// <summary>
    /// Also the default flag list of every EndpointDefinition, so the production endpoint and any
    /// added endpoint without flags start with these.
    /// </summary>
    public static readonly IReadOnlyList<string> ProductionDispositionFlags =
        ["PRODUCTION", "TEST"];

    /// <summary>
    /// The staging and shadow billing built-ins each get their own copy of this list.
    /// </summary>
    public static readonly IReadOnlyList<string> PteDispositionFlags =
        ["PTE_SUBMIT",
         "PTE_VALIDATE_ONLY",
         "PTE_RESPONSE",
         "PTE_SHADOW_NOT_FOR_PAYMENT_SUBMIT",
         "PTE_SHADOW_NOT_FOR_PAYMENT_VALIDATE_ONLY",
         "SHADOW_NOT_FOR_PAYMENT_SUBMIT",
         "SHADOW_NOT_FOR_PAYMENT_VALIDATE_ONLY"];

    public int Port { get; set; } = 18765;
    public int RequestTimeoutSeconds { get; set; } = 120;
    public int UploadTimeoutSeconds { get; set; } = 300;
    public int ConnectTimeoutSeconds { get; set; } = 20;
    public int MaxUploadMb { get; set; } = 10;
    public int MaxUnzippedMb { get; set; } = 10;
    public int MaxResponseMb { get; set; } = 200;
    /// <summary>Check the release feed for updates.</summary>
    public bool CheckForUpdates { get; set; } = true;
    public string UpdateManifestUrl { get; set; } = DefaultManifestUrl;
    public string? ClaimCheckerProductionUrl { get; set; }
    public string? ShafafiyaCaFile { get; set; }
    public string UsageLogUrl { get; set; } = DefaultUsageLogUrl;
    public List<string> AdditionalAllowedOrigins { get; set; } = [];
    public List<EndpointDefinition> AdditionalEndpoints { get; set; } = [];
    public List<Facility> Facilities { get; set; } = [];
    public List<PairedBrowser> PairedBrowsers { get; set; } = [];

    /// <summary>
    /// Built fresh on each access. Each megabyte value is multiplied by 1024L twice in long
    /// arithmetic, so MaxResponseMb 200 gives 209,715,200 bytes.
    /// </summary>
    public ClientLimits Limits => new(
        TimeSpan.FromSeconds(RequestTimeoutSeconds),
        TimeSpan.FromSeconds(UploadTimeoutSeconds),
        MaxUploadMb * 1024L * 1024L,
        MaxUnzippedMb * 1024L * 1024L,
        MaxResponseMb * 1024L * 1024L);

    public IEnumerable<EndpointDefinition> Endpoints
    {
        get
        {
            // A new list is built on every call, so changes made to the returned objects are never
            // saved. The production checker URL comes from ClaimCheckerProductionUrl and may be
            // null. Shadow billing sets no checker URL at all.
            var endpoints = new List<EndpointDefinition>
            {
                new() { Id = Production, Label = "Production",
                        Url = "https://shafafiya.doh.gov.ae/v3/webservices.asmx",
                        ClaimCheckerUrl = ClaimCheckerProductionUrl },
                new() { Id = Staging, Label = "Staging (PTE)",
                        Url = "https://shafafiyapte.doh.gov.ae/v3/webservices.asmx",
                        ClaimCheckerUrl = ClaimCheckerUatUrl,
                        DispositionFlags = [.. PteDispositionFlags] },
                new() { Id = ShadowBilling, Label = "Shadow Billing",
                        Url = "https://sffshadowbilling.doh.gov.ae/v3/webservices.asmx",
                        DispositionFlags = [.. PteDispositionFlags] }
            };
            // Added endpoints whose URL fails IsAllowedEndpoint are dropped silently. Duplicate
            // ids are kept, so an added entry reusing a built-in id is shadowed in FindEndpoint.
            endpoints.AddRange(AdditionalEndpoints.Where(e => IsAllowedEndpoint(e.Url)));
            return endpoints;
        }
    }

    /// <summary>
    /// Compares ids exactly and case-sensitively and returns the first match, or null when nothing
    /// matches.
    /// </summary>
    public EndpointDefinition? FindEndpoint(string? id) => Endpoints.FirstOrDefault(endpoint => endpoint.Id == id);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so http is accepted only for a loopback host, while https
    /// is accepted for any host. An http URL pointing at a non-loopback host is rejected.
    /// </summary>
    public static bool IsAllowedEndpoint(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    public static bool IsAllowedOrigin(string? origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) &&
        uri.GetLeftPart(UriPartial.Authority).Equals(origin!.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) &&
        !origin.EndsWith('/') &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// <summary>
    /// The approved origin always comes first, followed by the configured extras that pass
    /// IsAllowedOrigin. Duplicates are not removed.
    /// </summary>
    public IEnumerable<string> AllowedOrigins => AdditionalAllowedOrigins
        .Where(IsAllowedOrigin)
        .Prepend(ApprovedOrigin);
}
