namespace ECMessenger.Core.Services;

/// <summary>
/// Tracked-deployment usage registration. A registration is a single wire
/// exchange: the call returns once the server has acknowledged it; the
/// response value carries no meaning and is ignored. <c>RegisterAsync</c>
/// surfaces failures the same way every other wire exchange does
/// (<see cref="Soap.EcmException"/>); the fire-and-forget launch/restart calls
/// swallow their own failures — a failed registration never blocks startup.
/// </summary>
public interface IUsageReporter
{
    /// <summary>
    /// Fire-and-forget registration for the new-instance and post-update
    /// relaunch events. Never throws; never gates any other activity.
    /// </summary>
    void Report(string license);

    /// <summary>
    /// Awaitable registration for the background-service start event. Throws
    /// <see cref="Soap.EcmException"/> on any transport/server failure so
    /// callers (the service host) can log how the attempt ended.
    /// </summary>
    Task RegisterAsync(string license);
}
