/*
 * Registers the HTTP routes for operational work orders, all under one root path. Every handler
 * takes the same path: ProductionResults.Run wraps a call to
 * ProductionDocumentService.WithProgram. That call is given this file's program code, a permission
 * name and a callback. WithProgram supplies the connection, context and timeout that the callback
 * uses to build a new store for the request. Reads mostly ask for "Oku". Writes ask for "Ekle",
 * "Duzenle" or "Cikar", and some routes pick the name from the request body. Since each request
 * builds its own store, no store state is shared between routes or requests.
 */
using Microsoft.AspNetCore.Builder;

namespace BrivoVel.Server;

internal static class OperationalWorkOrderEndpoints
{
    /// <summary>
    /// Program code passed to every WithProgram and Permission call below, so all of these routes
    /// check rights against the same program. Changing it moves every route at once.
    /// </summary>
    internal const string Program = "5-2-15";
    /// <summary>
    /// Routes under this root use the {id:int} constraint, so a non-integer id segment matches no
    /// route here rather than reaching a handler.
    /// </summary>
    internal const string Root = "/api/production/operational-work-orders";

    /// <summary>
    /// Adds every route to the given application. The order of the calls does not decide matching,
    /// because each template here is distinct.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // The same GeneralProduction call serves three routes, told apart by its last two
        // arguments: here no input and false, calculate passes the body and false, save passes the
        // body and true. All three require "Ekle", this read included.
        app.MapGet(
            Root + "/{id:int}/production",
            (int id, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Ekle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .GeneralProduction(id, null, false, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Differs from the save route below only in passing false as the third argument to
        // GeneralProduction.
        app.MapPost(
            Root + "/{id:int}/production/calculate",
            (int id, TreeProductionWrite input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Ekle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .GeneralProduction(id, input, false, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Passes true to GeneralProduction, the only difference from the calculate route above.
        app.MapPost(
            Root + "/{id:int}/production/save",
            (int id, TreeProductionWrite input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Ekle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .GeneralProduction(id, input, true, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Department is a non-nullable string, so minimal API binding treats it as a required
        // query value. It is passed to GeneralNumbers unchanged.
        app.MapGet(
            Root + "/{id:int}/production/numbers",
            (int id, string department, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Ekle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .GeneralNumbers(id, department, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Kind comes from the path and search from the query. A missing search becomes "", so
        // GeneralLookup never receives null for it.
        app.MapGet(
            Root + "/{id:int}/production/lookup/{kind}",
            (int id, string kind, string? search, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Ekle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .GeneralLookup(id, kind, search ?? "", ct)
                        .ConfigureAwait(true),
                    ct)));
        // Serial options need only "Oku", unlike the production lookups above, which need "Ekle".
        app.MapGet(
            Root + "/{id:int}/serials",
            (int id, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .SerialOptions(id, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Both optional query values get defaults before the store sees them. For example,
        // ?search=ab with no customer calls SerialLookup(id, kind, "ab", 0).
        app.MapGet(
            Root + "/{id:int}/serial-lookup/{kind}",
            (int id, string kind, string? search, int? customer, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .SerialLookup(id, kind, search ?? "", customer ?? 0, ct)
                        .ConfigureAwait(true),
                    ct)));
        // The permission depends on input.Mode: only the exact, case-sensitive string "edit" asks
        // for "Duzenle". Any other value, including "Edit" or null, asks for "Ekle". The same
        // Serials call then runs either way.
        app.MapPost(
            Root + "/{id:int}/serials",
            (int id, OperationalSerialWrite input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    input.Mode == "edit" ? "Duzenle" : "Ekle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Serials(id, input, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Deletion is a POST that carries a ProductionDocumentCommand body, with the serial number
        // taken from the path as an int. It requires "Cikar".
        app.MapPost(
            Root + "/{id:int}/serials/{serial:int}/delete",
            (int id, int serial, ProductionDocumentCommand input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Cikar",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .DeleteSerial(id, serial, input, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Takes no work order id, so it is not tied to one order. The literal "lookup" segment
        // cannot collide with the {id:int} routes, because it is not an integer.
        app.MapGet(
            Root + "/lookup/materials",
            (string? search, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .MaterialLookup(search ?? "", ct)
                        .ConfigureAwait(true),
                    ct)));
        // Loads editor data under "Oku". The POST to the same path below writes it.
        app.MapGet(
            Root + "/{id:int}/editor",
            (int id, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Editor(id, ct)
                        .ConfigureAwait(true),
                    ct)));
        // input.Add true asks for "Ekle", and false asks for "Duzenle". Edit receives the whole
        // input in both cases.
        app.MapPost(
            Root + "/{id:int}/editor",
            (int id, OperationalEdit input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    input.Add ? "Ekle" : "Duzenle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Edit(id, input, ct)
                        .ConfigureAwait(true),
                    ct)));
        // The list route returns an envelope around the rows. It includes the caller's scope,
        // three permission flags fetched one after another in initializer order, a fixed grid
        // flag, and serial labels derived from context.Policy. When the query has no filter, List
        // gets 2.
        app.MapGet(
            Root,
            (int? filter, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) =>
                        new
                        {
                            scope = context.Scope,
                            permissions = new
                            {
                                create = await service.Permission("Ekle", ct, Program).ConfigureAwait(true),
                                edit = await service.Permission("Duzenle", ct, Program).ConfigureAwait(true),
                                delete = await service.Permission("Cikar", ct, Program).ConfigureAwait(true)
                            },
                            editing = await service.Permission("Ekle", ct, Program).ConfigureAwait(true),
                            grid = true,
                            serialLabels = OperationalWorkOrderStore.SerialLabels(context.Policy),
                            result = await new OperationalWorkOrderStore(c, context, timeout)
                                .List(filter ?? 2, ct)
                                .ConfigureAwait(true)
                        },
                    ct)));
        // Opens a single work order by id under "Oku".
        app.MapGet(
            Root + "/{id:int}",
            (int id, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Open(id, ct)
                        .ConfigureAwait(true),
                    ct)));
        // The file list calls Files with no file id and image false. The single-file route below
        // reuses the same method with both values set.
        app.MapGet(
            Root + "/{id:int}/files",
            (int id, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Files(id, null, false, ct)
                        .ConfigureAwait(true),
                    ct)));
        // image is a non-nullable bool, so binding requires it in the query string. It goes to
        // Files together with the file id from the path.
        app.MapGet(
            Root + "/{id:int}/files/{file:int}",
            (int id, int file, bool image, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Files(id, file, image, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Returns the movements for the work order under "Oku".
        app.MapGet(
            Root + "/{id:int}/movements",
            (int id, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Movements(id, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Unlike every other route here, this one builds a ProductionDocumentStore, with false as
        // its fourth argument, and calls OperationalDelete. The path has no id, so the body alone
        // says what to delete.
        app.MapPost(
            Root + "/productions/delete",
            (ProductionDocumentCommand input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Cikar",
                    async (c, context, timeout) => await new ProductionDocumentStore(c, context, timeout, false)
                        .OperationalDelete(input, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Only an Action of exactly "delete" asks for "Cikar". Every other action, null included,
        // asks for "Duzenle" before Command runs.
        app.MapPost(
            Root + "/command",
            (OperationalWorkOrderCommand input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    input.Action == "delete" ? "Cikar" : "Duzenle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Command(input, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Entry options are a read under "Oku". Posting to the same path below records an entry
        // under "Ekle".
        app.MapGet(
            Root + "/{id:int}/entry",
            (int id, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Oku",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .EntryOptions(id, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Records an entry for the work order. This write requires "Ekle".
        app.MapPost(
            Root + "/{id:int}/entry",
            (int id, OperationalEntry input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Ekle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Entry(id, input, ct)
                        .ConfigureAwait(true),
                    ct)));
        // Completion takes a ProductionDocumentCommand body and requires "Duzenle", not "Cikar".
        app.MapPost(
            Root + "/{id:int}/complete",
            (int id, ProductionDocumentCommand input, ProductionDocumentService service, CancellationToken ct) =>
                ProductionResults.Run(() => service.WithProgram(
                    Program,
                    "Duzenle",
                    async (c, context, timeout) => await new OperationalWorkOrderStore(c, context, timeout)
                        .Complete(id, input, ct)
                        .ConfigureAwait(true),
                    ct)));
    }
}

/// <summary>
/// Positional record pairing an id with a version string. As a record, it compares equal only when
/// both values match.
/// </summary>
internal sealed record OperationalWorkOrderSelection(int Id, string Version);
