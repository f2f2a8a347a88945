using System;

namespace LanteLin.Core.Hosting;

/// <summary>
/// Brackets <c>ServiceWorker.StopAsync</c> teardown with log lines so the log shows whether
/// shutdown began and whether the teardown completed.
/// </summary>
public static class ShutdownLifecycleLog
{
    public const string BeginMessage = "ServiceWorker.StopAsync: begin";
    public const string CompleteMessage = "ServiceWorker.StopAsync: complete";

    public static async System.Threading.Tasks.Task BracketAsync(
        IServiceLog log,
        Func<System.Threading.Tasks.Task> teardown)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(teardown);

        Emit(log, BeginMessage);
        // A teardown exception propagates to the caller and skips the complete line, so a missing
        // complete line in the log means the teardown failed or never finished.
        await teardown().ConfigureAwait(false);
        Emit(log, CompleteMessage);
    }

    private static void Emit(IServiceLog log, string message)
    {
        try
        {
            log.Info(message);
        }
        catch
        {
            // Diagnostics must never take the host down; this guards a misbehaving sink.
        }
    }
}
