namespace ECMessenger.Core.Updates;

/// <summary>
/// The platform's verification of the Authenticode signature on the
/// downloaded file set. Core never links a platform API; the desktop supplies
/// the Windows implementation.
/// </summary>
public interface ISignatureVerifier
{
    /// <summary>True only when the file carries the one trusted signature.</summary>
    bool IsTrusted(string filePath);
}
