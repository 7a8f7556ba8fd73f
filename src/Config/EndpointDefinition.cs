/*
 * Describes one target environment. New definitions copy the production disposition flags.
 * ClaimCheckerUri returns a Uri only when a checker URL is set and passes the client's endpoint
 * scheme rule.
 */
namespace ECMessenger.Core.Config;

public sealed class EndpointDefinition
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Null when this environment has no claim checker endpoint.</summary>
    public string? ClaimCheckerUrl { get; set; }
    public List<string> DispositionFlags { get; set; } = [.. ClientConfig.ProductionDispositionFlags];

    public Uri? ClaimCheckerUri() => ClaimCheckerUrl is not null && ClientConfig.IsAllowedEndpoint(ClaimCheckerUrl)
        ? new Uri(ClaimCheckerUrl) : null;
}
