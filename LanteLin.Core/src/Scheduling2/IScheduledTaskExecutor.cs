using LanteLin.Contracts;

namespace LanteLin.Core.Scheduling2;

/// <summary>Carries out one saved task (a report or report pack export); the service supplies it.</summary>
public interface IScheduledTaskExecutor {
    Task<(bool Success, string? Error)> RunAsync(ScheduledTaskDto task, CancellationToken cancellationToken);
}
