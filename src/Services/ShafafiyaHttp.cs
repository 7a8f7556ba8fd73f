using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ECMessenger.Core.Config;

namespace ECMessenger.Core.Services;

public static class ShafafiyaHttp
{
    public static string Version { get; } = typeof(ShafafiyaHttp).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public static HttpClient Create(ClientConfig config)
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(config.ConnectTimeoutSeconds),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
            // Redirects are never followed automatically (off here), so a 301 from a mistakenly
            // used portal host cannot move the X-License-Key header to another host.
            AllowAutoRedirect = false,
            // Cookies off here: a stray Set-Cookie can never be replayed on a later request.
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseProxy = true,
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                      System.Security.Authentication.SslProtocols.Tls13
            }
        };

        // A configured path that does not exist is ignored, and only the platform trust store
        // applies.
        if (!string.IsNullOrWhiteSpace(config.ShafafiyaCaFile) && File.Exists(config.ShafafiyaCaFile))
        {
            var roots = new X509Certificate2Collection();
            roots.ImportFromPemFile(config.ShafafiyaCaFile);
            handler.SslOptions.RemoteCertificateValidationCallback = TrustAdditionalCa(roots);
        }

        // An infinite client timeout leaves every caller to supply its own cancellation, as
        // UsageReporter does with its 15-second token.
        var http = new HttpClient(handler)
        {
            // No client-wide timeout.
            Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("eCMessengerClient/" + Version);
        return http;
    }

    /// <summary>
    /// Extra-CA validation. A certificate whose only fault is its chain is accepted when the
    /// chain builds to the configured roots alone, without revocation checks; the platform
    /// store is not consulted for that.
    /// </summary>
    public static RemoteCertificateValidationCallback TrustAdditionalCa(X509Certificate2Collection roots) =>
        (_, certificate, _, errors) =>
        {
            if (errors == SslPolicyErrors.None) return true;
            // Only a chain error is retried against the configured roots; a name mismatch is not.
            if (errors != SslPolicyErrors.RemoteCertificateChainErrors || certificate is null) return false;

            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            // CustomRootTrust builds the chain only against these roots, so a certificate that
            // chains to a platform root but not to them fails here.
            chain.ChainPolicy.CustomTrustStore.AddRange(roots);
            // No revocation fetch.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The certificate is wrapped in an X509Certificate2 because X509Chain.Build needs that
            // type. The chain is disposed after each handshake.
            return chain.Build(new X509Certificate2(certificate));
        };
}
