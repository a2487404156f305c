/*
 * Serves the CRM opportunity card over HTTP: reading a card, saving it, listing customer or
 * meeting choices, map options and attachment download. Each endpoint calls a service method that
 * starts with Demand, which checks permission, refuses demo mode and returns the caller's customer
 * scope. The method then opens a company connection and builds a CrmOpportunityStore bound to that
 * scope. Choices, MapOptions and Attachment also call DemandParent on the store before returning
 * data. Result wraps every handler and turns known exceptions into problem responses with status
 * codes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data.Common;

namespace BrivoVel.Server;

internal sealed class CrmOpportunityService
{
    private readonly FormMenu _menu;
    private readonly CrmAccess _access;
    private readonly ErpDatabaseSettings _settings;

    public CrmOpportunityService(FormMenu menu, CrmAccess access, ErpDatabaseSettings settings)
    {
        _menu = menu;
        _access = access;
        _settings = settings;
    }
    /// <summary>
    /// A new store is built for each connection and carries the company number, the configured
    /// command timeout and the caller's customer scope, so its queries stay inside that scope.
    /// </summary>
    private CrmOpportunityStore Store(SqlConnection c, CustomerAccess scope) => new(c, _menu.SirketNo, _settings.CommandTimeoutSeconds, scope);
    /// <summary>
    /// Validates the origin, parent and id through CrmOpportunity.Context, then checks the
    /// permission for the origin's code. Writes go through Write with writeScope, where null
    /// becomes an empty string; reads go through Demand. Demo mode is refused with 409. The method
    /// returns the scoped customers that the store filters on.
    /// </summary>
    private async Task<CustomerAccess> Demand(CrmOpportunityContext context, string? writeScope, CancellationToken ct, bool writing = false)
    {
        CrmOpportunity.Context(context.Origin, context.Parent, context.Id);
        string code = CrmOpportunity.Code(context.Origin);
        if (writing)
        {
            await _access.Write(code, "Oku", writeScope ?? string.Empty, ct);
        }
        else
        {
            await _access.Demand(code, "Oku", ct);
        }
        // The demo check is reached only after the permission call returns.
        if (_access.Demo)
        {
            throw new CardRuleException("Örnek ortamda gerçek fırsat kartı açılamaz.", 409);
        }
        return await _access.ScopedCustomers(ct);
    }

    internal async Task<object> Card(CrmOpportunityContext context, IErpEditionLicense edition, CancellationToken ct)
    {
        CustomerAccess scope = await Demand(context, null, ct);
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        object card = await Store(c, scope).Card(context.Id, context.Origin, context.Parent, ct);
        // canMap tells the client whether the Professional edition is active, and scope echoes the
        // access level.
        return new { card, scope = _access.Scope, canMap = edition.Professional() };
    }
    internal async Task<object> Save(CrmOpportunitySave input, CancellationToken ct)
    {
        // Save uses the same checks as reads, but in writing mode with the scope requested in the
        // input.
        CustomerAccess scope = await Demand(new CrmOpportunityContext(input.Origin, input.Parent, input.Id), input.Scope, ct, true);
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The active user's id and display name are passed to the store along with the input.
        int id = await Store(c, scope).Save(input, _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, ct);
        return new { id };
    }
    internal async Task<object> Choices(CrmOpportunityContext context, string kind, string search, CancellationToken ct)
    {
        CustomerAccess scope = await Demand(context, null, ct);
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        CrmOpportunityStore store = Store(c, scope);
        await store.DemandParent(context.Origin, context.Parent, null, ct);
        // An id of 0 or less is a card not saved yet, so only the parent is checked and choices
        // can still load.
        if (context.Id > 0)
        {
            await store.Open(context.Id, null, ct);
        }
        // "customers" reads customer cards on the same connection and scope. "meetings" comes from
        // the store. Any other kind raises ArgumentException, which Result maps to 400.
        return kind switch
        {
            "customers" => new
            {
                customers = await CustomerLookupReader.ReadCards(
                    c,
                    _menu.SirketNo,
                    scope,
                    search,
                    _settings.CommandTimeoutSeconds,
                    ct,
                    true)
            },
            "meetings" => await store.MeetingChoices(search, ct),
            _ => throw new ArgumentException("Fırsat seçim listesi geçersiz.")
        };
    }
    internal async Task<object> MapOptions(CrmOpportunityContext context, string link, int selected, IErpEditionLicense edition, Func<string> resolveFrame, CancellationToken ct)
    {
        CustomerAccess scope = await Demand(context, null, ct);
        // The edition check comes after Demand, so permission and demo rules apply first.
        if (!edition.Professional())
        {
            throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.", 403);
        }
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        CrmOpportunityStore store = Store(c, scope);
        await store.DemandParent(context.Origin, context.Parent, null, ct);
        if (context.Id > 0)
        {
            await store.Open(context.Id, null, ct);
        }
        // When selected is 0 or less, no lookup is made and the address is empty.
        string address = selected > 0 ? await store.MapAddress(link, selected, ct) : string.Empty;
        string key = await ErpMapCompanySettings.Read(_menu, _settings, ct);
        // The frame code is resolved only when a map key is set. With an empty key, resolveFrame
        // is never called.
        return new { address, scope = _access.Scope, mapKey = key, mapFrameCode = key.Length > 0 ? resolveFrame() : string.Empty };
    }
    internal async Task<byte[]> Attachment(CrmOpportunityContext context, string version, CancellationToken ct)
    {
        CustomerAccess scope = await Demand(context, null, ct);
        // An attachment needs a saved record. An id of 0 or less ends as a 400 response.
        if (context.Id <= 0)
        {
            throw new ArgumentException("Fırsat kaydı seçin.");
        }
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        CrmOpportunityStore store = Store(c, scope);
        await store.DemandParent(context.Origin, context.Parent, null, ct);
        return await store.Attachment(context.Id, version, ct);
    }

    /// <summary>
    /// Registers the card routes. Every GET sets Cache-Control to no-store, and the POST does not.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/crm/opportunity-card", async ([AsParameters] CrmOpportunityContext context, CrmOpportunityService service, IErpEditionLicense edition, HttpResponse response, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // ErpDecimalJson.Api supplies the serializer options for the card JSON.
            return await Result(async () => Results.Json(await service.Card(context, edition, ct), ErpDecimalJson.Api));
        });
        app.MapPost("/api/crm/opportunity-card", async (CrmOpportunitySave input, CrmOpportunityService service, CancellationToken ct) => await Result(async () => Results.Ok(await service.Save(input, ct))));
        app.MapGet("/api/crm/opportunity-card/choices/{kind}", async (string kind, string? search, [AsParameters] CrmOpportunityContext context, CrmOpportunityService service, HttpResponse response, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(async () => Results.Json(await service.Choices(context, kind, search ?? string.Empty, ct), ErpDecimalJson.Api));
        });
        app.MapGet("/api/crm/opportunity-card/map", async (string link, int selected, [AsParameters] CrmOpportunityContext context, CrmOpportunityService service, IErpEditionLicense edition, WebMapFrameHost frames, HttpContext http, CancellationToken ct) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            // The frame resolver is passed as a lambda, so frames.ForRequest runs only when
            // MapOptions needs it.
            return await Result(async () => Results.Ok(await service.MapOptions(context, link, selected, edition, () => frames.ForRequest(http.Request), ct)));
        });
        app.MapGet("/api/crm/opportunity-card/attachment", async (string version, [AsParameters] CrmOpportunityContext context, CrmOpportunityService service, HttpResponse response, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // The bytes are sent as octet-stream under a fixed download name.
            return await Result(async () => Results.File(await service.Attachment(context, version, ct), "application/octet-stream", "firsat-ek.bin"));
        });
    }
    /// <summary>
    /// Maps exceptions to problem responses. CardRuleException keeps its own status, for example
    /// 409 for demo mode or 403 for edition. ArgumentException gives 400, access denied gives 403
    /// and a missing company selection gives 409. SqlException gives 503 and shows only the SQL
    /// error number. Other exceptions propagate.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<IResult>> work)
    {
        try { return await work(); }
        catch (CardRuleException error) { return Results.Problem(error.Message, statusCode: error.Status); }
        catch (ArgumentException error) { return Results.Problem(error.Message, statusCode: 400); }
        catch (ErpAccessDeniedException) { return Results.Problem("Fırsat kaydı veya bağlantısına erişim yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
        catch (SqlException error) { return Results.Problem($"Web App · Fırsat işlemi tamamlanamadı (SQL {error.Number}).", statusCode: 503); }
    }
}
