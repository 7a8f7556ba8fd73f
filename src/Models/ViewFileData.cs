/*
 * Immutable records describing a viewed transaction file: header fields kept as strings, a decimal
 * amount, its claim and remittance rows, and summary totals.
 */
namespace ECMessenger.Core.Models;

public sealed record ViewTotals(decimal Gross, decimal PatientShare, decimal Net, decimal Payment);

public sealed record ViewFileData(
    string Type,
    string TransactionFile,
    string SenderId,
    string ReceiverId,
    string TransactionDate,
    string RecordCount,
    string DispositionFlag,
    decimal Amount,
    IReadOnlyList<ClaimRow> Claims,
    IReadOnlyList<RemittanceRow> Remittances,
    ViewTotals Totals);
