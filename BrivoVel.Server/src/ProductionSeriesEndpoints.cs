/*
 * Exposes the production series routes: list series, list one series' orders, transfer, and
 * delete. Each handler builds a store call and runs it through the service's WithProgram under
 * program code "5-2-8" with an operation name. The outcome then passes through
 * ProductionResults.Run.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ProductionSeriesEndpoints
{
    private const string Program = "5-2-8";

    /// <summary>
    /// Builds a fresh ProductionDocumentStore per request from the connection, context and timeout
    /// that WithProgram supplies. The operation name defaults to "Oku"; only the transfer route
    /// passes "Duzenle".
    /// </summary>
    private static Task<object> Work(ProductionDocumentService service, Func<ProductionDocumentStore, Task<object>> work, CancellationToken ct, string op = "Oku") =>
        service.WithProgram(Program, op, (SqlConnection c, ProductionDocumentContext x, int timeout) => work(new ProductionDocumentStore(c, x, timeout, false)), ct);

    internal static void Map(WebApplication app)
    {
        // Omitted state or order query values become 0 before reaching SeriesList.
        app.MapGet("/api/production/series", (int? state, int? order, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => Work(s, x => x.SeriesList(state ?? 0, order ?? 0, ct), ct)));

        app.MapGet("/api/production/series/{id:int}/orders", (int id, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => Work(s, x => x.SeriesOrders(id, ct), ct)));

        // The transfer body binds to ProductionSeriesTransfer, defined at the end of this file.
        app.MapPost("/api/production/series/transfer", (ProductionSeriesTransfer input, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => Work(s, x => x.SeriesTransfer(input, ct), ct, "Duzenle")));

        app.MapPost("/api/production/series/delete", (ProductionDocumentCommand input, ProductionDocumentService s, CancellationToken ct) =>
            ProductionResults.Run(() => Work(s, x => x.SeriesDelete(input, ct), ct)));
    }
}

/// <summary>
/// Transfer request body: a series identified by scope, id and version, plus the target order id.
/// </summary>
internal sealed record ProductionSeriesTransfer(string Scope, int Id, string Version, int OrderId);
