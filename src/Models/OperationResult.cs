/*
 * Immutable result of a named operation, with a required success flag, operation, status and
 * message, plus an optional code and description, transaction id, elapsed milliseconds, payload,
 * technical details and reason.
 */
using System.Text.Json.Serialization;

namespace ECMessenger.Core.Models;

public sealed record OperationResult
{
    public required bool Ok { get; init; }
    public required string Operation { get; init; }
    public required string Status { get; init; }
    public int? Code { get; init; }
    public string? CodeDescription { get; init; }
    public required string Message { get; init; }
    public string? TransactionId { get; init; }
    public long DurationMs { get; init; }
    /// <summary>
    /// Data, Technical and Reason are left out of System.Text.Json output whenever they are null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Data { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<TechnicalDetails>? Technical { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }
}
