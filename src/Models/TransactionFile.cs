/*
 * Immutable file entry with identifiers, sender and receiver, two date strings, record count,
 * download flag and type.
 */
namespace ECMessenger.Core.Models;

public sealed record TransactionFile(
    string FileId,
    string FileName,
    string SenderId,
    string ReceiverId,
    string TransactionDate,
    string TransactionDateIso,
    int RecordCount,
    bool IsDownloaded,
    int TransactionType);
