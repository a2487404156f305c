using System;

namespace BrivoVel.Application;

/// <summary>
/// Represents a task to be scheduled in a Gantt chart.
/// </summary>
/// <param name="Id">The id of the work order task (0 for items that are excluded from the schedule).</param>
/// <param name="OrderId">The id of the work order.</param>
/// <param name="Sequence">The sequence of the operation in the work order.</param>
/// <param name="OrderNo">The number of the work order.</param>
/// <param name="MaterialCode">The material of the work order.</param>
/// <param name="Material">The description of the material.</param>
/// <param name="Tree">The product tree of the work order.</param>
/// <param name="Operation">The name of the operation.</param>
/// <param name="OrderDate">The date of the order.</param>
/// <param name="Due">The due date of the work order.</param>
/// <param name="Status">The current lifecycle status of the work order task.</param>
/// <param name="Quantity">The planned quantity of products of the work order.</param>
/// <param name="CompletedQuantity">The quantity of products already completed in the work order task.</param>
/// <param name="Duration">The duration of the task in minutes.</param>
/// <param name="Progress">The progress of the task in the range 0-1.</param>
/// <param name="Completed">True if the task was completed successfully or the quantity was reported.</param>
/// <param name="Planned">True for planned items; false for released items.</param>
/// <param name="Start">The start of the task.</param>
/// <param name="StationId">The id of the station where the task is planned to be executed.</param>
/// <param name="Station">The name of the station where the task is planned to be executed.</param>
/// <param name="MachineId">The id of the machine where the task is planned to be executed.</param>
/// <param name="Machine">The name of the machine where the task is planned to be executed.</param>
/// <param name="Version">The version of the schedule of this item.</param>
public sealed record GanttTask(
    int Id,
    int OrderId,
    int Sequence,
    string? OrderNo,
    string MaterialCode,
    string? Material,
    string Tree,
    string? Operation,
    DateTime? OrderDate,
    DateTime? Due,
    int Status,
    decimal Quantity,
    decimal CompletedQuantity,
    decimal Duration,
    decimal Progress,
    bool Completed,
    bool Planned,
    DateTime Start,
    int StationId,
    string Station,
    int MachineId,
    string? Machine,
    string Version)
{
    /// <summary>
    /// Gets the end time of the task.
    /// </summary>
    public DateTime End => Start.AddMinutes((double)Duration);

    /// <summary>
    /// Gets a flag indicating whether the task is late compared to its due date.
    /// </summary>
    public bool Late => !Completed && Due.HasValue && End.Date > Due.Value.Date;
}
