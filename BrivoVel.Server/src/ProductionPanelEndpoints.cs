/*
 * Registers the production panel HTTP routes and sends each one to ProductionResults.Run. Every
 * route except the panel definition goes through With, so its work runs inside WithProgram under
 * this module's program code with "Oku". With gives the route a fresh ProductionDocumentStore
 * built from the connection, context and timeout, with false as the last argument. Query values
 * that are left out default to 0.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ProductionPanelEndpoints
{
    /// <summary>
    /// The program code that With passes to WithProgram for every wrapped route.
    /// </summary>
    internal const string Program = "5-2-6";
    private static Task<object> With(ProductionDocumentService service, Func<ProductionDocumentStore, Task<object>> action, CancellationToken ct)
        => service.WithProgram(Program, "Oku", (c, context, timeout) => action(new(c, context, timeout, false)), ct);
    internal static void Map(WebApplication app)
    {
        // The panel definition calls the service directly, without With and without a store.
        app.MapGet("/api/production/panel", (int? mode, int? machine, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.PanelDefinition(mode ?? 0, machine ?? 0, ct)));
        app.MapGet("/api/production/panel/{order:int}/stages", (int order, int? machine, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => With(s, x => x.PanelStages(order, machine ?? 0, ct), ct)));
        app.MapGet("/api/production/panel/{order:int}/stages/{stage:int}", (int order, int stage, int? serial, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => With(s, x => x.PanelDetail(order, stage, serial ?? 0, ct), ct)));
        // Only "image" and "document" are accepted for kind, and the flag passed on is true for
        // images. Any other kind throws inside Run, before the store is opened.
        app.MapGet("/api/production/panel/{order:int}/stages/{stage:int}/{kind}/{id:int}", (int order, int stage, string kind, int id, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => kind is "image" or "document"
                ? With(s, x => x.PanelFile(order, stage, id, kind == "image", ct), ct)
                : throw new ArgumentException("Dosya türü geçersiz.")));
        // When size is left out, the page size is 100, and a missing search becomes an empty
        // string.
        app.MapGet("/api/production/panel/personnel", (string? search, int? page, int? size, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => With(s, x => x.PanelPeople(search ?? "", page ?? 0, ct, size ?? 100), ct)));
        app.MapPost("/api/production/panel/command", (ProductionPanelCommand input, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => With(s, x => x.PanelCommand(input, ct), ct)));
        // Serial and record default to 0 when they are not in the query.
        app.MapGet("/api/production/panel/measurement/{kind}", (string kind, int order, int stage, int? serial, int? record, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => With(s, x => x.PanelMeasurementOpen(kind, order, stage, serial ?? 0, record ?? 0, ct), ct)));
        app.MapPost("/api/production/panel/measurement/{kind}", (string kind, ProductionPanelMeasurement input, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => With(s, x => x.PanelMeasurementSave(kind, input, ct), ct)));
    }
}
