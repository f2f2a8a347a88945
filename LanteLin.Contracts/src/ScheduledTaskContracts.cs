using System;
using System.Collections.Generic;

namespace LanteLin.Contracts;

/// <summary>
/// One schedule entry for the Tasks page.
/// </summary>
/// <param name="Id">The stable task id.</param>
/// <param name="Title">The display title.</param>
/// <param name="Type">The task kind.</param>
/// <param name="Target">The default target.</param>
/// <param name="Frequency">How often the task runs when due.</param>
/// <param name="Hour">The hour of day at which the task runs.</param>
/// <param name="Enabled">Whether the schedule is active.</param>
/// <param name="LastRunUtc">When the task last ran, or null if it never has.</param>
/// <param name="LastStatus">The last result label.</param>
/// <param name="NextRunUtc">When the task is next due, or null.</param>
/// <param name="ReadOnly">True for tasks that cannot be run automatically.</param>
public sealed record ScheduledTaskDto(
    string Id,
    string Title,
    ScheduledTaskType Type,
    string Target,
    ScheduleFrequency Frequency,
    int Hour,
    bool Enabled,
    DateTimeOffset? LastRunUtc,
    string LastStatus,
    DateTimeOffset? NextRunUtc,
    bool ReadOnly);

/// <summary>
/// Request for the list of schedule entries.
/// </summary>
public sealed record GetScheduledTasksRequest;

/// <summary>
/// Response carrying the saved schedule entries.
/// </summary>
/// <param name="Tasks">The schedule entries.</param>
public sealed record GetScheduledTasksResponse(IReadOnlyList<ScheduledTaskDto> Tasks);

/// <summary>
/// Request to update one schedule entry.
/// </summary>
/// <param name="Task">The updated entry.</param>
public sealed record SaveScheduledTaskRequest(ScheduledTaskDto Task);
