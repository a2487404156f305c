/*
 * Records that describe work-planning fields and modes, with optional lookups, sharing, deletion
 * and column lists.
 */
namespace BrivoVel.Application;

public sealed record WorkPlanningField(string Field, string Title, string Type = "text", string? Lookup = null);

public sealed record WorkPlanningMode(string Kind, string Title, string Program, string Table, string Key, string Form,
    WorkPlanningField[] Fields, bool Shared = false, bool Delete = true, WorkPlanningField[]? Columns = null);
