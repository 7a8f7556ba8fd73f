namespace ECMessenger.Core.Models;

/// <summary>
/// Holds metadata about an uploaded file.
/// </summary>
public sealed record UploadFileInfo(
    string FileName,
    long FileSize,
    string Sha256,
    bool IsZip,
    string? ZipEntryName,
    string? TransactionType,
    string? SenderId,
    string? ReceiverId,
    string? TransactionDate,
    string? RecordCount,
    string? DispositionFlag,
    int RecordsFound,
    IReadOnlyList<string> Warnings);

/// <summary>
/// An error report for a file, with its columns, rows and CSV text.
/// </summary>
public sealed record ErrorReport(
    string FileName,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    string Csv);

/// <summary>
/// Combines all data needed to submit a transaction.
/// </summary>
public sealed record SubmitData(
    UploadFileInfo File,
    string TransactionId,
    ErrorReport ErrorReport);

/// <summary>
/// Represents a single claim row.
/// </summary>
public sealed record ClaimRow(
    string Id,
    string PayerId,
    string Start,
    string End,
    decimal Gross,
    decimal PatientShare,
    decimal Net);
