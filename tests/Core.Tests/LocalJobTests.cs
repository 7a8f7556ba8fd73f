/*
 * Tests the library's local pieces with no server: ConfigStore persistence, UsageReporter's retry
 * and subscription handling, DuplicateGuard leases and FileLog redaction. Each test instance gets
 * its own temporary home directory, which Dispose deletes recursively, so every store built on it
 * starts empty.
 */
using System.Net;
using ECMessenger.Core.Config;
using ECMessenger.Core.Diagnostics;
using ECMessenger.Core.Services;
using Microsoft.Extensions.Logging;

namespace ECMessenger.Core.Tests;

/// <summary>The settings, usage reporting, duplicate guard and log.</summary>
public sealed class LocalJobTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("ecm-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public void SettingsRoundTripAndACorruptFileIsSetAside()
    {
        // A second ConfigStore on the same directory proves the update reached disk rather than
        // staying only in memory.
        new ConfigStore(_home).Update(c => c.Facilities.Add(new Facility { Id = "f1", LicenseId = "MF1234" }));
        Assert.Equal("MF1234", Assert.Single(new ConfigStore(_home).Current.Facilities).LicenseId);

        // An unparsable config.json loads as empty defaults, and its original text is kept in
        // config.json.invalid.
        File.WriteAllText(Path.Combine(_home, "config.json"), "{ not json");
        Assert.Empty(new ConfigStore(_home).Current.Facilities);
        Assert.Equal("{ not json", File.ReadAllText(Path.Combine(_home, "config.json.invalid")));
    }

    [Fact]
    public async Task AFailedReportIsForgottenAndAnAnsweredSubscriptionReachesTheSettings()
    {
        var store = new ConfigStore(_home);
        store.Update(c => c.Facilities.AddRange([new Facility { LicenseId = "MF1234" }, new Facility { LicenseId = "A001" }]));
        var calls = 0;
        var handler = new Answering(_ =>
        {
            // The first request gets 503 and every later one gets 200 with a Gold plan body, so
            // the retry path can be observed.
            if (++calls == 1) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"plan":"Gold","start":"2026-01-01T00:00:00Z","end":"2027-01-01T00:00:00Z"}"""),
            };
        });
        var warnings = new List<string>();
        // The usage URL is never contacted, because the Answering handler replies to every request
        // in-process.
        var reporter = new UsageReporter(new HttpClient(handler), () => "http://127.0.0.1:9/api/usage", TimeProvider.System,
            warnings.Add, store.SetSubscription);

        // The license is given in lower case, yet the subscription later lands on the MF1234
        // facility, so facility matching ignores case.
        await reporter.RegisterAsync("mf1234");
        Assert.Equal(["Usage report failed: HttpRequestException"], warnings);
        // Report works in the background, so the test polls for up to ten seconds for the
        // subscription to appear.
        reporter.Report("mf1234");   // within the interval, but the failure was forgotten
        Assert.True(SpinWait.SpinUntil(() => store.Current.Facilities[0].Subscription is not null, TimeSpan.FromSeconds(10)));

        Assert.Equal("Gold", store.Current.Facilities[0].Subscription?.Plan);
        Assert.Null(store.Current.Facilities[1].Subscription);
        // A fresh store on the same directory sees the plan, so SetSubscription writes it to disk.
        Assert.Equal("Gold", new ConfigStore(_home).Current.Facilities[0].Subscription?.Plan);
    }

    [Fact]
    public void DuplicateGuardRefusesWhileRunningAndWithinTheWindowAfterComplete()
    {
        var guard = new DuplicateGuard(TimeProvider.System, TimeSpan.FromMinutes(10));
        var (lease, _) = guard.TryBegin("f1", "hash", confirmed: false);
        Assert.NotNull(lease);
        // While the lease is open, the same facility and hash are refused even when confirmed;
        // another facility with the same hash is allowed.
        Assert.Equal((null, "This file is already being submitted."), guard.TryBegin("f1", "hash", confirmed: true));
        Assert.NotNull(guard.TryBegin("f2", "hash", confirmed: false).Lease);

        lease.Complete();
        lease.Dispose();
        // Once completed and disposed, the same pair is refused within the ten-minute window
        // unless the caller confirms.
        Assert.Equal((null, "This exact file was submitted about 1 minute(s) ago."), guard.TryBegin("f1", "hash", confirmed: false));
        Assert.NotNull(guard.TryBegin("f1", "hash", confirmed: true).Lease);
    }

    [Fact]
    public void FileLogWritesWarningsAndAboveWithoutMessageText()
    {
        using var log = new FileLog(_home);
        var logger = log.CreateLogger("Submit");
        // Information is below the warning threshold, so only the error produces a line.
        logger.LogInformation("patient Jane Doe");
        logger.LogError(new EventId(7), new InvalidOperationException("member 98765"), "claim for {Member}", "Jane Doe");

        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_home, "logs"))));
        Assert.Single(text.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        // The line keeps level, category, event id and exception type, but none of the message
        // arguments or the exception message.
        Assert.Contains("ERROR Submit event 7 InvalidOperationException", text);
        Assert.DoesNotContain("Jane", text);
        Assert.DoesNotContain("98765", text);
    }
}
