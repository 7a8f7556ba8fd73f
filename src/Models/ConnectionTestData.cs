/*
 * Records a connection test: an endpoint and per-stage results with millisecond durations.
 */
namespace ECMessenger.Core.Models;

public sealed record ConnectionStage(string Stage, string Status, string Message, long DurationMs);

public sealed record ConnectionTestData(
    string EndpointId,
    string EndpointHost,
    IReadOnlyList<ConnectionStage> Stages);
