namespace ECMessenger.Core.Models;

/// <summary>A Shafafiya target as exposed to a browser.</summary>
public sealed record EndpointOption(string Id, string Label, string Host, bool Secure, string ClaimCheckerHost);
