using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using ECMessenger.Core.Config;

namespace ECMessenger.Core.Services;

/// <summary>
/// Tells the usage portal that a terminal polled for a license. Presence only: no file, no
/// transaction count, nothing shaped like a claim — this endpoint is not the transaction gateway.
/// </summary>
public sealed class UsageReporter(
    HttpClient http, Func<string> url, TimeProvider clock,
    Action<string>? warn = null, Action<string, Subscription>? subscribed = null) : IUsageReporter
{
    public static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ConcurrentDictionary<string, DateTimeOffset> _reported = new(StringComparer.OrdinalIgnoreCase);

    public void Report(string license)
    {
        var now = clock.GetUtcNow();
        var due = true;
        // The interval is checked and stamped in a single AddOrUpdate, so when polls arrive
        // together at most one of them sees due as true. An unseen license is always due.
        _reported.AddOrUpdate(license, now, (_, last) =>
        {
            due = now - last >= MinimumInterval;
            return due ? now : last;
        });
        if (!due) return;  // at most one report per license per interval

        // This is fire-and-forget. Failures are handled inside SendAsync, which never throws out
        // for the caught exception types.
        _ = SendAsync(license);
    }

    public Task RegisterAsync(string license)
    {
        // The entry is stamped before sending, so a Report call that arrives right after
        // registering does not send a second time within the interval.
        _reported[license] = clock.GetUtcNow();   // no register-then-report pair race
        return SendAsync(license);
    }

    private async Task SendAsync(string license)
    {
        try
        {
            var address = url();
            // The address is checked on every send because url() may return a different value each
            // time.
            if (!ClientConfig.IsAllowedEndpoint(address))
                throw new InvalidOperationException("Usage log address is not allowed");
            // A single 15-second token covers both the POST and reading the response body.
            using var timer = new CancellationTokenSource(Timeout);
            using var response = await http.PostAsJsonAsync(address, new { licenseId = license }, timer.Token);
            response.EnsureSuccessStatusCode();

            // Applied the moment the response lands, not at the next tick.
            var status = await ReadSubscriptionAsync(response, timer.Token);
            if (status is not null) subscribed?.Invoke(license, status);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            // Forget the attempt so the next poll can try again.
            _reported.TryRemove(license, out _);
            warn?.Invoke("Usage report failed: " + ex.GetType().Name);
        }
    }

    /// <summary>Tolerant: an answer without a plan and an end date yields no subscription.</summary>
    private static async Task<Subscription?> ReadSubscriptionAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var status = await response.Content.ReadFromJsonAsync<Subscription>(Json, ct);
            // A plan that is null or empty, or an End left at its default, yields null, and the
            // subscribed callback is not invoked.
            return status is { Plan.Length: > 0 } && status.End != default(DateTimeOffset) ? status : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
