namespace ECMessenger.Core.Models;

/// <summary>
/// Time and size limits for the calls to Shafafiya, built from the settings by ClientConfig.Limits.
/// </summary>
public sealed record ClientLimits(
    TimeSpan RequestTimeout,
    TimeSpan UploadTimeout,
    long MaxUploadBytes,
    long MaxUnzippedBytes,
    long MaxResponseBytes);
