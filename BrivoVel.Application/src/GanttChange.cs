using System;

namespace BrivoVel.Application;

/// <summary>
/// Represents a change to a task.
/// </summary>
/// <param name="Id">The id of the task.</param>
/// <param name="Start">The new planned start of the task.</param>
/// <param name="StationId">The id of the new station resource to be used for the task.</param>
/// <param name="MachineId">The id of the new machine resource to be used for the task.</param>
public sealed record GanttChange(int Id, DateTime Start, int StationId, int MachineId);
