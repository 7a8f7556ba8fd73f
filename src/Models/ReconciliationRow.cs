/*
 * Pairs a sender and receiver with their upload and download counts.
 */
namespace ECMessenger.Core.Models;

public sealed record ReconciliationRow(
    string SenderId,
    string ReceiverId,
    int UploadCount,
    int DownloadCount);
