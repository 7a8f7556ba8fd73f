using System.Net.Sockets;
using System.Security.Authentication;
using Microsoft.Extensions.Logging;

namespace ECMessenger.Core.Soap;

/// <summary>
/// Groups connection and server failures by the layer where they occurred.
/// </summary>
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
}
