namespace ECMessenger.Core;

/// <summary>
/// How a process was launched, by the supervisor. A pure decision over the
/// launch arguments and the mutex state; testable headless.
/// </summary>
public enum LaunchKind
{
    /// <summary>No startup arguments → the settings surface, if allowed.</summary>
    Interactive,

    /// <summary>Started with the background-mode argument → progressive mode.</summary>
    Background,

    /// <summary>The internal restart argument (the single-restart family).</summary>
    Restart,

    /// <summary>Process-activation has no argument strings — the signal is in the activation arguments.</summary>
    Protocol,

    /// <summary>Attempted second instance — it yields to the running process.</summary>
    Rejected,
}
