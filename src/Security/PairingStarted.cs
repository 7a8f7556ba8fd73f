using System.Collections.Concurrent;
using ECMessenger.Core.Models;

namespace ECMessenger.Core.Security;

/// <summary>Result of starting a pairing.</summary>
public sealed record PairingStarted(string PairingId, int ExpiresInSeconds);
