namespace ECMessenger.Core.Security;

/// <summary>
/// Only denial calls back; timeout and superseding stay silent, so the capture task owns the 60 s
/// clock and must time out itself.
/// </summary>
public interface IPairingPrompt
{
    /// <summary>
    /// Shows the prompt. Blocks only as long as the implementation requires;
    /// the owning capture task MUST time implementations out at the 60 s
    /// window (Pairing.AwaitUserAsync). On explicit user denial the prompt
    /// invokes <paramref name="denied"/> from whatever thread its UI uses,
    /// which resolves the waiting task to the Denied reason. Dismissing the
    /// prompt without an answer (timeout, or the prompt being superseded)
    /// must NOT invoke it — the waiting capture simply times out on its own
    /// clock.
    /// </summary>
    void Show(string code, string origin, string browserLabel, TimeSpan expiresIn, Action denied);

    /// <summary>Best-effort close; must never throw.</summary>
    void Close();
}
