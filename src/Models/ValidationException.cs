/*
 * Carries a message plus a Reason, defaulting to "validation", and an optional Field taken from
 * the error argument.
 */
namespace ECMessenger.Core.Models;

public sealed class ValidationException(string message, string reason = "validation", string? error = null) : Exception(message)
{
    public string Reason { get; } = reason;
    public string? Field { get; } = error;
}
