namespace ECMessenger.Core.Services;

/// <summary>
/// Thrown when Shafafiya answers a call with a return code that gives no usable result; carries that code.
/// </summary>
public sealed class ShafafiyaResultException : Exception
{
    public ShafafiyaResultException(string message, int code) : base(message) => Code = code;
    public int Code { get; }
}
