namespace ECMessenger.Core.Models;

/// <summary>
/// One SOAP call as a result reports it. HttpStatus is null when no answer came back; no request
/// or response content is kept.
/// </summary>
public sealed record TechnicalDetails(string Operation, string Host, int? HttpStatus, long DurationMs);
