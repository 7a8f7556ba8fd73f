/*
 * Validates and normalizes request input so that bad values are rejected before a request is sent.
 * Each check throws a ValidationException that names the field at fault. Small helpers trim text,
 * parse dates and times, and check licenses and file IDs. Search and Reconciliation combine these
 * helpers to build the values a request needs.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ECMessenger.Core.Models;

namespace ECMessenger.Core.Services;

/// <summary>
/// From and To are preformatted strings, not dates, and Types holds only values found in
/// SearchableTypes.
/// </summary>
public sealed record ValidSearch(string? EPartnerId, string? FileName, string From, string To,
    int Status, IReadOnlyList<int> Types);

/// <summary>
/// Validation applied before any request is sent. Rejections are validation errors that carry
/// the offending field.
/// </summary>
public static class RequestValidation
{
    /// <summary>
    /// The limit applies to the difference in day numbers, so a range of exactly 90 days is
    /// allowed.
    /// </summary>
    public const int MaxSearchDays = 90;

    /// <summary>
    /// The pattern only has to match uppercase because License upper-cases its input before testing
    /// it.
    /// </summary>
    private static readonly Regex LicensePattern = new(@"^[A-Z0-9._-]{1,30}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The {1,64} quantifier means an empty string never matches.
    /// </summary>
    private static readonly Regex FileIdPattern = new(@"^[A-Za-z0-9-]{1,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // The four searchable transaction classes, one bit each.
    public const int Submission = 2, RemittanceAdvice = 8, PriorRequest = 16, PriorAuthorization = 32;
    /// <summary>
    /// The order of this array sets the order of Types in ValidSearch.
    /// </summary>
    private static readonly int[] SearchableTypes = [Submission, RemittanceAdvice, PriorRequest, PriorAuthorization];

    /// <summary>
    /// Trims the value and rejects over-long values and control characters.
    /// </summary>
    public static string? Optional(string? value, string field, int max)
    {
        // The value is trimmed before anything else, so a whitespace-only value counts as absent
        // and the length limit applies to the trimmed text.
        var s = value?.Trim();
        if (string.IsNullOrEmpty(s)) return null;

        if (s.Length > max)
            throw new ValidationException($"{field} must be {max} characters or fewer.", error: field);

        if (s.Any(char.IsControl))
            throw new ValidationException($"{field} contains invalid characters.", error: field);

        return s;
    }

    public static string Required(string? value, string field, int max)
        => Optional(value, field, max) ?? throw new ValidationException($"{field} is required.", error: field);

    public static string License(string? value)
    {
        // The limit of 30 matches the upper bound in LicensePattern, so any over-long input fails
        // here with the clearer message.
        var license = Required(value, "License ID", 30).ToUpperInvariant();

        if (!LicensePattern.IsMatch(license))
            throw new ValidationException("License ID may contain only letters, digits, dot, dash and underscore.", error: "licenseId");

        return license;
    }

    public static string FileId(string? value)
    {
        // A null value becomes an empty string, which fails the pattern and reports "not valid"
        // rather than "required".
        var s = value?.Trim() ?? "";
        if (!FileIdPattern.IsMatch(s))
            throw new ValidationException("File ID is not valid.", error: "fileId");
        return s;
    }

    public static DateOnly Date(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ValidationException($"{field} is required.", error: field);

        // For example, both "2024-03-05" and "05/03/2024" parse to the 5th of March 2024.
        var formats = new[] { "yyyy-MM-dd", "dd/MM/yyyy" };

        // A date that parses but falls before the year 2000 is rejected with the same message.
        if (!DateOnly.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            || parsed.Year < 2000)
            throw new ValidationException($"{field} must be a valid date.", error: field);

        return parsed;
    }

    public static TimeOnly Time(string? value, string field, TimeOnly fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;

        // The H:mm format accepts a single-digit hour, such as "9:30".
        if (!TimeOnly.TryParseExact(value.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            throw new ValidationException($"{field} must be a time (HH:mm).", error: field);

        return parsed;
    }

    /// <summary>
    /// Checks the date range (at most 90 days, not reversed), the status and the transaction
    /// types, then renders the bounds as dd/MM/yyyy HH:mm:00 and dd/MM/yyyy HH:mm:59 strings.
    /// </summary>
    public static ValidSearch Search(SearchRequest r)
    {
        var from = Date(r.DateFrom, "Date From");
        var to = Date(r.DateTo, "Date To");
        // An unspecified bound covers the whole day; seconds are rendered as 00 and 59 below.
        var timeFrom = Time(r.TimeFrom, "Time From", new TimeOnly(0, 0));
        var timeTo = Time(r.TimeTo, "Time To", new TimeOnly(23, 59));

        // Times are not used here. For example, 2024-01-01 to 2024-03-31 gives 90 days and passes,
        // while ending on 2024-04-01 gives 91 and fails.
        var days = to.DayNumber - from.DayNumber;
        if (days > MaxSearchDays)
            throw new ValidationException($"Days should not be greater than {MaxSearchDays}.", error: "dateTo");
        if (days < 0)
            throw new ValidationException("Date To must be on or after Date From.", error: "dateTo");

        if (r.TransactionStatus is not (-1 or 1 or 2))
            throw new ValidationException("Transaction status is not valid.", error: "transactionStatus");

        // Unknown values and duplicates are dropped, so Types [32, 2, 2, 4] becomes [2, 32].
        var types = SearchableTypes.Where(r.Types.Contains).ToList();
        if (types.Count == 0)
            throw new ValidationException("Validation - Atleast one transaction type is required.", error: "types");

        return new ValidSearch(
            Optional(r.EPartnerId, "ePartner ID", 30),
            Optional(r.FileName, "File Name", 200),
            From: string.Create(CultureInfo.InvariantCulture, $"{from:dd/MM/yyyy} {timeFrom:HH:mm}:00"),
            To: string.Create(CultureInfo.InvariantCulture, $"{to:dd/MM/yyyy} {timeTo:HH:mm}:59"),
            r.TransactionStatus,
            types);
    }

    /// <summary>
    /// The name must match one of these exactly, including case.
    /// </summary>
    private static readonly string[] ReconciliationNames =
        ["Claim.Submission", "Prior.Request", "Prior.Authorization", "Remittance.Advice"];

    // The transaction name must be one of the four names the gateway accepts.
    public static (string Name, string Date) Reconciliation(string? name, string? date)
    {
        if (name is null || !ReconciliationNames.Contains(name))
            throw new ValidationException("Transaction Name is not valid.", error: "transactionName");

        var day = Date(date, "Transaction Date");
        // The date is rendered again in dd/MM/yyyy form, so "2024-03-05" is returned as
        // "05/03/2024".
        return (name, day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
    }
}
