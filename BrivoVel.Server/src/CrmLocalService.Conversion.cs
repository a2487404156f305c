/*
 * Builds a new customer card from a CRM meeting record and then saves it. CustomerDraft reads the
 * meeting row and a blank "new" customer card, fills in the name, email and phone from the
 * meeting, and returns the card with a source token holding the meeting id, its row version and
 * the access scope. ConvertCustomer takes that token back with the edited card and saves it
 * through CustomerCardService.Save. Two hooks share the save's connection and transaction: one
 * rereads the meeting and checks its version, and the other records the conversion against the new
 * customer id. MapCustomerConversion exposes both steps as a GET and a POST endpoint.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class CrmLocalService
{
    internal async Task<object> CustomerDraft(int id, CustomerCardService customers, CancellationToken ct)
    {
        // A non-positive id is rejected as an ArgumentException, which Result turns into a 400
        // response.
        if (id <= 0) throw new ArgumentException("Bir görüşme seçin.");
        var scope = await access.FreshCustomers("26-1-2", "Oku", ct); await customers.DemandNewConversion(ct);
        var connection = menu.SirketBaglantisiOlustur(); Dictionary<string, object?> source; CustomerCard card; Dictionary<string, string> values;
        // Adi is CariAdi, a space, then GorusulenKisi, so a missing part leaves a leading or
        // trailing space; for example CariAdi "Acme" with no contact person gives "Acme ".
        try { await connection.OpenAsync(ct); source = await Store(connection, scope).Open("meetings", id, null, ct); card = await customers.Load("new", 0, ct); values = new Dictionary<string, string>(card.Values) { ["Adi"] = (Convert.ToString(source.GetValueOrDefault("CariAdi")) ?? string.Empty) + " " + (Convert.ToString(source.GetValueOrDefault("GorusulenKisi")) ?? string.Empty), ["Email"] = Convert.ToString(source.GetValueOrDefault("Email")), ["Tel1"] = Convert.ToString(source.GetValueOrDefault("Tel")) }; await access.FreshCustomers("26-1-2", "Oku", ct); await customers.DemandNewConversion(ct); }
        finally { await connection.DisposeAsync(); }
        // The meeting's row version goes into the source token so ConvertCustomer can detect a
        // meeting that was changed after the draft was read.
        return new { source = new CrmCustomerConversionSource(id, CardRecordValues.Version(source), access.Scope), customer = card with { Values = values } };
    }

    internal async Task<CardSaveResult> ConvertCustomer(CrmCustomerConversionSave input, CustomerCardService customers, CancellationToken ct)
    {
        // Only a brand-new card (mode "new", id 0) may be created from a meeting; editing an
        // existing customer this way is refused.
        if (input.Source == null || input.Customer == null || input.Customer.Values == null || input.Source.Id <= 0 || input.Customer.Mode != "new" || input.Customer.Id != 0) throw new ArgumentException("Görüşmeden yalnız yeni cari kartı oluşturulabilir.");
        // The scope sent back by the client from the draft is passed to access.Write for checking.
        await access.Write("26-1-2", "Oku", input.Source.Scope, ct); await customers.DemandNewConversion(ct);
        var result = await customers.Save(input.Customer, ct, new CustomerCardSaveHooks(async (connection, transaction, token) =>
        {
            var scope = await access.FreshCustomers("26-1-2", "Oku", token);
            // The meeting is reread inside the save transaction and CrmLocalStore.Check compares
            // it with the version from the draft.
            var row = await Store(connection, scope).Open("meetings", input.Source.Id, transaction, token); CrmLocalStore.Check(row, input.Source.Version);
        }, async (connection, transaction, receipt, token) =>
        {
            var scope = await access.FreshCustomers("26-1-2", "Oku", token); await customers.DemandConversionRecord(connection, transaction, receipt.Id, token);
            // receipt.Id is the saved customer's id; the meeting is marked converted with it, the
            // draft's version and the current user, and the null-forgiving operator assumes a
            // signed-in user.
            await Store(connection, scope).CompleteCustomerConversion(input.Source.Id, input.Source.Version, receipt.Id, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, transaction, token);
            await access.FreshCustomers("26-1-2", "Oku", token); await customers.DemandConversionRecord(connection, transaction, receipt.Id, token);
        }));
        return result;
    }

    private static void MapCustomerConversion(WebApplication app)
    {
        // no-store keeps the prefilled draft out of client and proxy caches.
        app.MapGet("/api/crm/meetings/{id:int}/customer-draft", async (int id, HttpContext context, CrmLocalService service, CustomerCardService customers, CancellationToken ct) => { context.Response.Headers.CacheControl = "no-store"; return await Result(() => service.CustomerDraft(id, customers, ct)); });
        app.MapPost("/api/crm/meetings/customer", async (CrmCustomerConversionSave input, CrmLocalService service, CustomerCardService customers, CancellationToken ct) => await Result(async () => await service.ConvertCustomer(input, customers, ct)));
    }
}
