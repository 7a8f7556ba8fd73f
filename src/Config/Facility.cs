/*
 * Defines the persisted facility, subscription and paired-browser records. A facility keeps its
 * password only in protected form and points at an endpoint by id, defaulting to production.
 */
namespace ECMessenger.Core.Config;

public sealed class Subscription
{
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset End { get; set; }
    public string Plan { get; set; } = "";

    /// <summary>
    /// Rounds partial days up and clamps at zero: an End 1.2 days ahead gives 2, and an End already
    /// passed gives 0.
    /// </summary>
    public int DaysRemaining(DateTimeOffset now) => Math.Max(0, (int)Math.Ceiling((End - now).TotalDays));
}

public sealed class Facility
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string EndpointId { get; set; } = ClientConfig.Production;
    public string LicenseId { get; set; } = "";
    public string Username { get; set; } = "";
    public string? ProtectedPassword { get; set; }
    public DateTimeOffset? TermsAcceptedAt { get; set; }
    public Subscription? Subscription { get; set; }
}

public sealed class PairedBrowser
{
    public string KeyId { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Label { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
}
