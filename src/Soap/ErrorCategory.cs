/*
 * Sorts transport failures into error categories and wraps them in a ShafafiyaException with a
 * fixed message. FromTransport calls Classify, then hands the Http category to Http so every
 * status failure gets the same wording. Find walks the InnerException chain, so a socket or
 * authentication error nested under another exception still decides the category.
 */
using System.Net.Sockets;
using System.Security.Authentication;

namespace ECMessenger.Core.Soap;

public enum ErrorCategory
{
    Config,
    Dns,
    Tcp,
    Tls,
    Timeout,
    Cancelled,
    Http,
    Soap,
    Protocol,
    Validation,
}

/// <summary>
/// Sorts a transport failure into the layer where it occurred.
/// </summary>
public static class ErrorClassification
{
    /// <summary>
    /// A cancellation counts as Cancelled only when the caller's own token fired; any other
    /// cancellation is the call's timeout.
    /// </summary>
    public static ErrorCategory Classify(Exception error, CancellationToken caller)
    {
        // A TimeoutException also becomes Cancelled when the caller's token has fired.
        if (error is OperationCanceledException or TimeoutException)
            return caller.IsCancellationRequested ? ErrorCategory.Cancelled : ErrorCategory.Timeout;
        var request = error as HttpRequestException;
        var socket = Find<SocketException>(error);
        // DNS is tested before TLS, so a name-resolution failure wins over any nested
        // authentication error.
        if (request?.HttpRequestError == HttpRequestError.NameResolutionError ||
            socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain)
            return ErrorCategory.Dns;
        if (request?.HttpRequestError == HttpRequestError.SecureConnectionError || Find<AuthenticationException>(error) is not null)
            return ErrorCategory.Tls;
        // What remains is decided by the status code: an HttpRequestException carrying StatusCode
        // 503 becomes Http, and a bare IOException becomes Tcp.
        return request?.StatusCode is not null ? ErrorCategory.Http : ErrorCategory.Tcp;
    }

    /// <summary>A failing HTTP status with no SOAP answer.</summary>
    public static ShafafiyaException Http(int? httpStatus, Exception? error = null) =>
        new(ErrorCategory.Http, $"Shafafiya answered HTTP {httpStatus}.", httpStatus: httpStatus, innerExceptionForLogging: error);

    public static ShafafiyaException FromTransport(Exception error, CancellationToken caller, int? httpStatus = null)
    {
        var category = Classify(error, caller);
        if (category == ErrorCategory.Http) return Http(httpStatus, error);
        var message = category switch
        {
            ErrorCategory.Dns => "The Shafafiya host name could not be resolved.",
            ErrorCategory.Tls => "The secure connection to Shafafiya could not be established.",
            ErrorCategory.Timeout => "Shafafiya did not answer in time.",
            ErrorCategory.Cancelled => "The request was cancelled.",
            _ => "Could not connect to Shafafiya.",
        };
        // httpStatus is passed through for every category and stays null when the caller supplies
        // none.
        return new ShafafiyaException(category, message, httpStatus: httpStatus, innerExceptionForLogging: error);
    }

    private static T? Find<T>(Exception? error) where T : Exception
    {
        // Checks the outermost exception first and returns the first match, or null when the chain
        // has none.
        for (; error is not null; error = error.InnerException)
            if (error is T found) return found;
        return null;
    }
}
