/*
 * Checks helper rules directly, without a server: zip and CSV reading, transaction summaries,
 * request validation, ClientConfig's endpoint and origin filtering, and the extra-CA certificate
 * callback. Each test builds its input inline and calls static helpers or a fresh ClientConfig, so
 * no state is shared between tests.
 */
using System.IO.Compression;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ECMessenger.Core.Config;
using ECMessenger.Core.Models;
using ECMessenger.Core.Services;
using ECMessenger.Core.Xml;

namespace ECMessenger.Core.Tests;

/// <summary>The rules the jobs rest on that no job test walks.</summary>
public sealed class RuleTests
{
    [Fact]
    public void ZipReaderCapsTheUnpackedEntryAndRefusesABrokenZip()
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            // A folder entry comes first, so FirstEntry has to skip it and return the file's name
            // without its folder.
            zip.CreateEntry("folder/");
            using var entry = zip.CreateEntry("folder/report.csv").Open();
            entry.Write(new byte[100]);
        }
        var bytes = memory.ToArray();

        Assert.True(ZipReader.IsZip(bytes));
        // A cap of 100 equals the unpacked size and passes, while 99 throws, so the cap is
        // inclusive.
        var (name, content) = ZipReader.FirstEntry(bytes, 100);
        Assert.Equal(("report.csv", 100), (name, content.Length));
        Assert.Throws<ValidationException>(() => ZipReader.FirstEntry(bytes, 99));
        // A zip signature followed by junk surfaces as a ValidationException, not as a raw archive
        // error.
        Assert.Throws<ValidationException>(() => ZipReader.FirstEntry([.. "PK\u0003\u0004broken"u8], 100));
    }

    [Fact]
    public void CsvReadsQuotedCommasQuotesAndLineBreaks()
    {
        // The quoted field holds a comma, doubled quotes and a CRLF. The blank line between
        // records is dropped, and the trailing comma yields an empty last field.
        var (header, rows) = Csv.Parse("No,Description\r\n1,\"a, \"\"b\"\"\r\nc\"\n\n2,\n");
        Assert.Equal(["No", "Description"], header);
        Assert.Equal([["1", "a, \"b\"\r\nc"], ["2", ""]], rows);
        // FF FE is the UTF-16 little-endian byte order mark, so E9 00 decodes as a single
        // character.
        Assert.Equal("é", SafeXml.Decode([0xFF, 0xFE, 0xE9, 0x00]));
    }

    [Fact]
    public void SummarizeSumsARemittanceAndSkipsOtherFiles()
    {
        var remittance = Encoding.UTF8.GetBytes("""
            <Remittance.Advice>
              <Header><SenderID>A001</SenderID><ReceiverID>MF1234</ReceiverID><TransactionDate>16/03/2026 08:00</TransactionDate>
                <RecordCount>1</RecordCount><DispositionFlag>TEST</DispositionFlag></Header>
              <Claim><ID>C1</ID><IDPayer>P1</IDPayer><DenialCode>D1</DenialCode><PaymentReference>R9</PaymentReference>
                <DateSettlement>16/03/2026</DateSettlement>
                <Activity><ID>1</ID><PaymentAmount>40.25</PaymentAmount><DenialCode>D2</DenialCode></Activity>
                <Activity><ID>2</ID><PaymentAmount>9.75</PaymentAmount><DenialCode>D1</DenialCode></Activity></Claim>
            </Remittance.Advice>
            """);
        // Amount 50 is the sum of the two activity payments, 40.25 + 9.75.
        var data = TransactionSummary.Summarize(remittance, "ra.xml")!;
        Assert.Equal(("Remittance", "A001", 50m), (data.Type, data.SenderId, data.Amount));
        var row = Assert.Single(data.Remittances);
        Assert.Equal(("P1", "R9", 50m), (row.IdPayer, row.PaymentReference, row.PaymentAmount));
        // Denial codes from the claim and its activities are merged, and the repeated D1 appears
        // once.
        Assert.Equal(["D1", "D2"], row.DenialCodes);
        Assert.Equal(new ViewTotals(0, 0, 0, 50m), data.Totals);

        // An unsummarized file type and non-XML input both give null rather than an error.
        Assert.Null(TransactionSummary.Summarize("<Prior.Request><Header/></Prior.Request>"u8.ToArray(), "p.xml"));
        Assert.Null(TransactionSummary.Summarize("not xml"u8.ToArray(), "p.xml"));
        // The directory part is dropped, colon and question mark become underscores, and the
        // trailing space is trimmed.
        Assert.Equal("a_b_.xml", TransactionInspector.SanitizeFileName(@"C:\in\a:b?.xml "));
    }

    [Fact]
    public void RequestValidationAcceptsOnlyItsFormatsAndNames()
    {
        // ISO and day/month/year inputs for the same day produce equal results.
        Assert.Equal(RequestValidation.Date("2024-01-31", "d"), RequestValidation.Date("31/01/2024", "d"));
        Assert.Throws<ValidationException>(() => RequestValidation.Date("01/01/1999", "d"));
        // Time refuses a single-digit hour when seconds are given, although Search below accepts
        // 9:05 for TimeFrom.
        Assert.Throws<ValidationException>(() => RequestValidation.Time("9:05:00", "t", default));
        // License trims and upper-cases its input; an inner space is refused, with licenseId as
        // the field.
        Assert.Equal("MF-1.2", RequestValidation.License(" mf-1.2 "));
        Assert.Equal("licenseId", Assert.Throws<ValidationException>(() => RequestValidation.License("MF 1")).Field);
        Assert.Throws<ValidationException>(() => RequestValidation.FileId("../1"));
        // Reconciliation names are case-sensitive, and the date comes back in day/month/year form.
        Assert.Throws<ValidationException>(() => RequestValidation.Reconciliation("claim.submission", "2024-01-01"));
        Assert.Equal(("Remittance.Advice", "01/02/2024"), RequestValidation.Reconciliation("Remittance.Advice", "2024-02-01"));

        var search = RequestValidation.Search(new SearchRequest
        {
            Types = [32, 4, 2, 2], DateFrom = "2024-01-01", TimeFrom = "9:05", DateTo = "31/03/2024",
        });
        // TimeFrom 9:05 becomes 09:05:00, a DateTo without a time ends at 23:59:59, and an unset
        // status becomes -1.
        Assert.Equal(("01/01/2024 09:05:00", "31/03/2024 23:59:59", -1), (search.From, search.To, search.Status));
        // Types [32, 4, 2, 2] come back as [2, 32]: the duplicate and the 4 are gone and the rest
        // are ascending.
        Assert.Equal([2, 32], search.Types);
        // A DateTo earlier than DateFrom is refused.
        Assert.Throws<ValidationException>(() => RequestValidation.Search(new SearchRequest { Types = [2], DateFrom = "2024-01-02", DateTo = "2024-01-01" }));
    }

    [Fact]
    public void ClientConfigKeepsOnlySafeEndpointsAndOrigins()
    {
        var config = new ClientConfig
        {
            AdditionalEndpoints =
            [
                new() { Id = ClientConfig.Production, Url = "http://127.0.0.1:5080/v3/webservices.asmx" },
                new() { Id = "remote-http", Url = "http://example.test/v3/webservices.asmx" },
                new() { Id = "local", Url = "http://localhost:5080/v3/webservices.asmx", ClaimCheckerUrl = "ftp://localhost/cc" },
            ],
            AdditionalAllowedOrigins = ["http://localhost:3000", "https://portal.test/", "https://portal.test/app"],
        };
        // An added endpoint that reuses the Production id does not replace the built-in one, which
        // still uses https.
        Assert.StartsWith("https://shafafiya.", config.FindEndpoint(ClientConfig.Production)!.Url);
        // Plain http to a non-loopback host is dropped. The localhost endpoint is kept, but its
        // non-http claim checker URL makes ClaimCheckerUri null.
        Assert.Null(config.FindEndpoint("remote-http"));
        Assert.Null(config.FindEndpoint("local")!.ClaimCheckerUri());
        Assert.Null(config.FindEndpoint(null));
        // ApprovedOrigin comes first and localhost http is kept, while both https portal entries,
        // one with a trailing slash and one with a path, are left out.
        Assert.Equal([ClientConfig.ApprovedOrigin, "http://localhost:3000"], config.AllowedOrigins);
    }

    [Fact]
    public void AnExtraCaPassesAChainErrorFromItsRootButNotANameMismatch()
    {
        static X509Certificate2 Root(string name)
        {
            // This builds a CA root: basic constraints mark it as an authority and key usage
            // limits it to signing certificates.
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        }
        var root = Root("Test Root");
        var leafRequest = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var leaf = leafRequest.Create(root, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(7), [1, 2, 3, 4]);
        // TrustAdditionalCa returns a callback in the shape of a server certificate validation
        // callback.
        var callback = ShafafiyaHttp.TrustAdditionalCa([root]);

        // A chain error alone passes when the leaf chains to the extra root. A name mismatch fails
        // even with that root, and a different root does not excuse the chain error.
        Assert.True(callback(this, leaf, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(callback(this, leaf, null, SslPolicyErrors.RemoteCertificateNameMismatch));
        Assert.False(ShafafiyaHttp.TrustAdditionalCa([Root("Other Root")])(this, leaf, null, SslPolicyErrors.RemoteCertificateChainErrors));
    }
}
