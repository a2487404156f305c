/*
 * Exposes the production Gantt planning endpoints. The GET route reports whether the caller may
 * edit under program "5-4-5" and loads the plan through a store opened under that program's read
 * right. The preview and save POST routes both run the same store Apply call under the edit right.
 * They differ only in the write flag passed to it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Gantt planlama uclari: GET api/production/gantt-planning (plan + duzenleme
/// yetkisi), POST preview|save.
/// </summary>
internal static class GanttPlanningEndpoints
{
    /// <summary>
    /// Program code that every route here passes to the permission and connection helpers, so read
    /// and edit rights are judged against one program.
    /// </summary>
    internal const string Program = "5-4-5";

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/production/gantt-planning", async (
            ProductionDocumentService service, CancellationToken ct) => await ProductionResults.Run(async () =>
        {
            // The edit check runs separately from the load so the client learns whether it may
            // edit while still receiving the plan.
            var allowed = await service.Permission("Duzenle", ct, GanttPlanningEndpoints.Program);
            var dto = await service.WithProgram(GanttPlanningEndpoints.Program, "Oku", (connection, context, sirketNo) =>
                new GanttPlanningStore(connection, context, sirketNo).Load(ct), ct);
            return new { allowed, dto };
        }));

        foreach (var verb in new[] { "preview", "save" })
        {
            // Declared inside the loop, so each mapped lambda captures its own flag: true for
            // save, false for preview.
            var write = verb == "save";
            app.MapPost($"/api/production/gantt-planning/{verb}", async (GanttPlanRequest input,
                ProductionDocumentService service, CancellationToken ct) => await ProductionResults.Run(async () =>
            {
                return await service.WithProgram(
                    GanttPlanningEndpoints.Program, "Duzenle",
                    (connection, context, sirketNo) =>
                        new GanttPlanningStore(connection, context, sirketNo).Apply(input, write, ct),
                    ct);
            }));
        }
    }
}
