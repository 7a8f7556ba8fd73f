/*
 * Maps integer return codes from SOAP calls to readable descriptions and to a coarse status
 * string. Describe and StatusFor work independently: Describe looks a code up in the description
 * table, while StatusFor decides by sign and value alone, so both also handle codes missing from
 * the table.
 */
namespace ECMessenger.Core.Soap;

public static class ReturnCodes
{
    /// <summary>
    /// Same value as the "Login failed" entry in the table.
    /// </summary>
    public const int LoginFailed = -1;

    /// <summary>
    /// In this table, negative codes describe errors, and zero or positive codes describe success
    /// or informational outcomes.
    /// </summary>
    private static readonly Dictionary<int, string> Descriptions = new()
    {
        [0] = "Operation is successful",
        [1] = "e-claim transaction validation succeeded with warnings",
        [2] = "No new prior authorization transactions are available for download",
        [3] = "Member has no approved trade drugs, hence Prescription transaction is not returned",
        [4] = "DRG grouping is performed using default patient gender and age (female 21 years old)",

        [-1] = "Login failed for the user",
        [-2] = "e-claim transaction validation failed with errors",
        [-3] = "Required input parameter for the web service is empty, null, or contains an invalid value",
        [-4] = "Unexpected error occurred",
        [-5] = "Difference between date from and date to is longer than 100 days",
        [-6] = "The specified file is not found",
        [-7] = "Transaction is not supported",
        [-8] = "DRG Grouper is busy serving other requests; try again in 5-10 minutes",
        [-9] = "Error occurred while running DRG Grouper",
        [-10] = "No search criteria found",
        [-11] = "Get Person Insurance History is not available for the providers",
        [-12] = "This user does not have access for this transaction name",
        [-13] = "This user has reached the quota of requests for the claims reconciliation service",
        [-14] = "Reconciliation transaction failed with errors",
        [-15] = "Invalid date format, date has to be provided in format dd/MM/yyyy",
        [-16] = "Reconciliation statement cannot be provided for the given date; date range cannot be more than 6 months",
        [-17] = "Invalid transaction name",
        [-18] = "This service is not available for the providers",
        [-19] = "No reference number found",
        [-20] = "COC already cancelled",
    };

    /// <summary>
    /// A null code yields null; an unmapped code such as 99 yields "Unknown return code 99" instead
    /// of throwing.
    /// </summary>
    public static string? Describe(int? code) => code is null ? null
        : Descriptions.TryGetValue(code.Value, out var description) ? description
        : $"Unknown return code {code}";

    /// <summary>
    /// Only 1 maps to "warning"; 0, 2–4 and unmapped positives such as 99 all map to "success".
    /// </summary>
    public static string StatusFor(int? code) => code switch
    {
        null => "error",
        < 0 => "error",
        1 => "warning",
        _ => "success",
    };
}
