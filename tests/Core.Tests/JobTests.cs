/*
 * Drives each MessengerService job end to end against the StandIn server that Peer hosts. Through
 * IAsyncLifetime, xUnit starts a fresh Peer before every test and disposes it after, so
 * submissions never carry over between tests. Connect and Search wrap the calls that several tests
 * repeat. Tests that need existing files first submit through Peer.SubmitAsync, then search,
 * fetch, mark, view or reconcile using the returned TransactionId, and cast each OperationResult's
 * Data to that job's data type.
 */
using ECMessenger.Core.Models;
using ECMessenger.Core.Services;
using ECMessenger.Core.Soap;

namespace ECMessenger.Core.Tests;

/// <summary>One test a job, through MessengerService against the stand-in.</summary>
public sealed class JobTests : IAsyncLifetime
{
    /// <summary>
    /// InitializeAsync assigns this before any test body runs; null! only quiets the nullable
    /// warning until then.
    /// </summary>
    private Peer _peer = null!;
    private static readonly CancellationToken None = CancellationToken.None;

    public async Task InitializeAsync() => _peer = await Peer.StartAsync();
    public async Task DisposeAsync() => await _peer.DisposeAsync();

    /// <summary>
    /// The clinic license is passed only together with credentials. A null-credential call
    /// therefore sends neither, and the first test shows it stopping after the WSDL stage.
    /// </summary>
    private Task<OperationResult> Connect(ShafafiyaCredentials? credentials) =>
        MessengerService.TestConnectionAsync(_peer.Http, "stand-in", new Uri(_peer.Endpoint.Url), "Stand-in",
            credentials, credentials is null ? null : Peer.Clinic, _peer.Limits, None);

    /// <summary>
    /// The password follows the login: "clinic" gets its own password and any other login gets the
    /// payer's, matching the two accounts Peer.StartAsync registers. DateTo defaults to DateFrom,
    /// so the range is one day. Tests pass status 1 or 2 to filter by transaction status.
    /// </summary>
    private Task<OperationResult> Search(int status = -1, string login = "clinic", string license = Peer.Clinic, string? to = null) =>
        MessengerService.SearchAsync(_peer.Client(login, login == "clinic" ? "secret" : "paid"), license,
            RequestValidation.Search(new SearchRequest
            {
                Types = [RequestValidation.Submission], DateFrom = "2026-03-15", DateTo = to ?? "2026-03-15", TransactionStatus = status,
            }), None);

    [Fact]
    public async Task ConnectionTestFetchesOnlyTheWsdlWithoutCredentialsAndReportsAWrongPassword()
    {
        var wsdl = await Connect(null);
        Assert.True(wsdl.Ok);
        // Three stages are reported; without credentials the last one is skipped, and a successful
        // result carries no technical detail.
        Assert.Equal(["ok", "ok", "skipped"], ((ConnectionTestData)wsdl.Data!).Stages.Select(s => s.Status));
        Assert.Null(wsdl.Technical);

        var rejected = await Connect(new ShafafiyaCredentials("clinic", "wrong"));
        Assert.False(rejected.Ok);
        // A wrong password gives Code -1 and marks the last stage failed.
        Assert.Equal(-1, rejected.Code);
        Assert.Equal("failed", ((ConnectionTestData)rejected.Data!).Stages[^1].Status);
    }

    [Fact]
    public async Task SubmitAcceptsAGoodFileAndReadsTheErrorReportOfAFaultyOne()
    {
        var accepted = await _peer.SubmitAsync(Peer.Claim());
        Assert.True(accepted.Ok);
        Assert.False(string.IsNullOrEmpty(accepted.TransactionId));

        // Both the record count (3 against two claims) and the sender are altered, and the report
        // is expected to hold two rows, one of them naming Header/RecordCount.
        var refused = await _peer.SubmitAsync(Peer.Claim(recordCount: 3, sender: "OTHER"));
        Assert.False(refused.Ok);
        Assert.Equal(-2, refused.Code);
        var report = ((SubmitData)refused.Data!).ErrorReport;
        Assert.Equal(2, report.Rows.Count);
        Assert.Contains(report.Rows, row => row.Contains("Header/RecordCount"));
    }

    [Fact]
    public async Task ClaimCheckReturnsTheReportOfAFaultyFile()
    {
        // ClaimCheckerUri aims this client at the endpoint's separate claim checker service
        // instead of the main web service URL.
        var checker = _peer.Client(endpoint: _peer.Endpoint.ClaimCheckerUri());
        // Only the record count is wrong here (5 against two claims), so a single report row is
        // expected.
        var result = await MessengerService.ClaimCheckAsync(checker, Peer.Info("c.xml"), Peer.Claim(recordCount: 5),
            "c.xml", _peer.Limits, None);
        Assert.Equal("ClaimChecker", result.Operation);
        Assert.Equal(-2, result.Code);
        Assert.Single(((SubmitData)result.Data!).ErrorReport.Rows);
    }

    [Fact]
    public async Task SearchFindsWhatWasSubmittedAndA91DayRangeIsRefused()
    {
        var id = (await _peer.SubmitAsync(Peer.Claim(), "found.xml")).TransactionId;
        var found = await Search();
        Assert.True(found.Ok);
        var file = Assert.Single(((SearchData)found.Data!).Files);
        // The search returns the header's day/month/year date with its 10:00 time in ISO form.
        Assert.Equal((id, "found.xml", Peer.Payer, "2026-03-15T10:00:00"), (file.FileId, file.FileName, file.ReceiverId, file.TransactionDateIso));

        // A DateTo 91 days after DateFrom makes RequestValidation.Search throw while the arguments
        // are built, before SearchAsync sends anything, and the exception names dateTo as the
        // field.
        var refused = await Assert.ThrowsAsync<ValidationException>(() => Search(to: "2026-06-14"));
        Assert.Equal("dateTo", refused.Field);
    }

    [Fact]
    public async Task DownloadGivesBackTheUploadedBytes()
    {
        var bytes = Peer.Claim();
        var id = (await _peer.SubmitAsync(bytes, "down.xml")).TransactionId!;
        var fetched = await MessengerService.FetchAsync(_peer.Client(), id, _peer.Limits, None);
        Assert.Equal(("down.xml", "application/xml"), (fetched.FileName, fetched.MimeType));
        Assert.Equal(bytes, fetched.Bytes);
    }

    [Fact]
    public async Task MarkDownloadedMovesTheFileFromStatus1To2ForTheReceiver()
    {
        var id = (await _peer.SubmitAsync(Peer.Claim())).TransactionId!;
        // The clinic sent the file but is not its receiver, so its mark is refused; the payer
        // account, whose license is the receiver, succeeds.
        Assert.False((await MessengerService.MarkDownloadedAsync(_peer.Client(), id, None)).Ok); // not the receiver
        Assert.True((await MessengerService.MarkDownloadedAsync(_peer.Client("payer", "paid"), id, None)).Ok);

        // After the payer's mark, a status-1 search is empty and a status-2 search returns exactly
        // this file.
        Assert.Empty(((SearchData)(await Search(1)).Data!).Files);
        Assert.Equal(id, Assert.Single(((SearchData)(await Search(2)).Data!).Files).FileId);
    }

    [Fact]
    public async Task ViewSummarizesAClaimFile()
    {
        var id = (await _peer.SubmitAsync(Peer.Claim())).TransactionId!;
        var view = await MessengerService.ViewAsync(_peer.Client(), id, null, _peer.Limits, None);
        var data = (ViewFileData)view.Data!;
        // Amount 140.5 is the net sum 90 + 50.5; Totals holds 150.5 gross, 10 patient share and
        // 140.5 net, and its last value, which a remittance fills, stays 0.
        Assert.Equal(("Claim", "claim.xml", "2", 140.5m), (data.Type, data.TransactionFile, data.RecordCount, data.Amount));
        Assert.Equal(new ViewTotals(150.5m, 10m, 140.5m, 0m), data.Totals);
        // The first claim's encounter start comes back in the file's own day/month/year form.
        Assert.Equal("15/03/2026 09:00", data.Claims[0].Start);
    }

    [Fact]
    public async Task ReconciliationCountsTheDaysFilesPerPair()
    {
        var id = (await _peer.SubmitAsync(Peer.Claim())).TransactionId!;
        await _peer.SubmitAsync(Peer.Claim(), "second.xml");
        await MessengerService.MarkDownloadedAsync(_peer.Client("payer", "paid"), id, None);
        // Reconciliation turns the ISO date into the day/month/year form that the second reconcile
        // call below passes directly.
        var (name, date) = RequestValidation.Reconciliation("Claim.Submission", "2026-03-15");

        var result = await MessengerService.ReconcileAsync(_peer.Client(), name, date, None);
        Assert.True(result.Ok);
        var json = System.Text.Json.JsonSerializer.Serialize(result.Data);
        // Both uploads share the clinic and payer pair, so they fold into one record: two uploads,
        // one of them marked downloaded.
        Assert.Equal("""{"records":[{"SenderId":"MF1234","ReceiverId":"A001","UploadCount":2,"DownloadCount":1}]}""", json);
        var otherDay = await MessengerService.ReconcileAsync(_peer.Client(), name, "16/03/2026", None);
        // A day with no files still succeeds with a message, whose text starts with the count.
        Assert.Equal("0 - Records Found.", otherDay.Message);
    }

    [Fact]
    public async Task UsageReportReachesTheStandInWhichAnswersNoSubscription()
    {
        string? warning = null;
        var subscribed = false;
        // The StandIn server's usage endpoint answers with no subscription, so the subscription
        // callback never fires and no warning is raised.
        var reporter = new UsageReporter(_peer.Http, () => _peer.Config.UsageLogUrl, TimeProvider.System,
            w => warning = w, (_, _) => subscribed = true);
        await reporter.RegisterAsync(Peer.Clinic);
        Assert.Null(warning);
        Assert.False(subscribed);
    }
}
