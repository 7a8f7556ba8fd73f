namespace ECMessenger.Core.Security;

/// <summary>Result of starting a pairing.</summary>
public sealed record PairingStarted(string PairingId, int ExpiresInSeconds);
