/*
 * Bundles a list of transaction files with an integer list named TruncatedTypes.
 */
namespace ECMessenger.Core.Models;

public sealed record SearchData(
    IReadOnlyList<TransactionFile> Files,
    IReadOnlyList<int> TruncatedTypes);
