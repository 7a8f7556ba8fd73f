namespace ECMessenger.Core.Config;

/// <summary>
/// Seam over OS credential protection. The desktop supplies the platform
/// implementation, so Core never references the Windows-only DPAPI API.
/// </summary>
public interface ICredentialProtector
{
    /// <summary>
    /// The same scope value must be passed to Unprotect that was given to Protect.
    /// </summary>
    string Protect(string secret, string scope);
    string Unprotect(string protectedValue, string scope);
}
