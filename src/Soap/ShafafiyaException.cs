namespace ECMessenger.Core.Soap;

/// <summary>
/// A failed call to Shafafiya, grouped by the layer where it failed. The inner exception is kept
/// for logging only; the message is safe to show.
/// </summary>
public sealed class ShafafiyaException(
    ErrorCategory category,
    string message,
    string? code = null,
    int? httpStatus = null,
    Exception? innerExceptionForLogging = null) : Exception(message, innerExceptionForLogging)
{
    public ErrorCategory Category { get; } = category;
    public string? Code { get; } = code;
    public int? HttpStatus { get; } = httpStatus;
}
