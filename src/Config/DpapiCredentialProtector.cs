/*
 * Encrypts secrets with Windows DPAPI for the current user and stores the result as base64. The
 * scope, prefixed with a fixed string, is used as entropy, so unprotecting only works with the
 * same scope that was used to protect.
 */
using System.Security.Cryptography;
using System.Text;

namespace ECMessenger.Core.Config;

public sealed class DpapiCredentialProtector : ICredentialProtector
{
    public string Protect(string secret, string scope) => Convert.ToBase64String(ProtectedData.Protect(
        Encoding.UTF8.GetBytes(secret),
        Entropy(scope),
        DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedValue, string scope) => Encoding.UTF8.GetString(ProtectedData.Unprotect(
        Convert.FromBase64String(protectedValue),
        Entropy(scope),
        DataProtectionScope.CurrentUser));

    private static byte[] Entropy(string scope) => Encoding.UTF8.GetBytes("eCMessengerClient/" + scope);
}
