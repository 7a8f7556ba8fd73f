/*
 * One immutable remittance row; the settlement date stays a string.
 */
namespace ECMessenger.Core.Models;

public sealed record RemittanceRow(
    string Id,
    string IdPayer,
    string PaymentReference,
    string DateSettlement,
    decimal PaymentAmount,
    IReadOnlyList<string> DenialCodes);
