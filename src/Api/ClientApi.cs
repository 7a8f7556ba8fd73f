/*
 * ClientStatus holds mutable runtime state shared through ApiOptions: an activity tracker, the
 * last connection-test result (which starts as "not-tested") and an optional update notice.
 * ApiOptions bundles these with the config store, protector and pairing prompt, and takes an
 * optional logger, clock and usage reporter.
 */
using ECMessenger.Core.Config;
using ECMessenger.Core.Security;
using ECMessenger.Core.Services;

namespace ECMessenger.Core.Api;

public sealed class ClientStatus
{
    public ActivityTracker Activity { get; } = new();
    public string Shafafiya { get; set; } = "not-tested";
    public string? UpdateAvailable { get; set; }
}

public sealed record ApiOptions(
    string Version,
    ConfigStore Store,
    ICredentialProtector Protector,
    IPairingPrompt Prompt,
    ClientStatus Status,
    Microsoft.Extensions.Logging.ILoggerProvider? Log = null,
    TimeProvider? Clock = null,
    IUsageReporter? Usage = null);
