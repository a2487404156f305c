/*
 * Serves customer bank account operations over HTTP. CustomerBankEndpoints maps six routes onto
 * CustomerBankService, and each route runs through Result, which turns known exceptions into
 * status codes. Every service method first demands a permission for the customer through
 * CustomerChildAccess. In demo mode it then answers from DemoCustomerBanks; otherwise it opens a
 * company connection and hands the work to a new CustomerBankStore. The Scope string is sent to
 * the client, and the store later compares it with the scope that save and delete requests send
 * back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class CustomerBankService
{
    private readonly CustomerChildAccess _childAccess;
    private readonly FormMenu _menu;
    private readonly ErpDatabaseSettings _settings;
    private readonly CustomerDeleteRules _deleteRules;
    public CustomerBankService(CustomerChildAccess access, FormMenu menu, ErpDatabaseSettings settings, CustomerDeleteRules deletion)
    { _childAccess = access; _menu = menu; _settings = settings; _deleteRules = deletion; }
    private string Scope => _childAccess.Scope("customer-banks");
    /// <summary>
    /// A new store is built for each opened connection. The delete rules are passed as a delegate,
    /// so the store checks them at the moment it calls the delegate, not when the store is created.
    /// </summary>
    private CustomerBankStore Store(SqlConnection c) => new(c, _menu.SirketNo, _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, Scope, _settings.CommandTimeoutSeconds, () => _deleteRules.Current());
    internal async Task<object> List(int customer, CancellationToken ct)
    {
        await _childAccess.Demand(customer, "Oku", ct);
        // These flags only tell the client which actions to offer. Each method that changes data
        // still demands its own permission.
        bool add = await _childAccess.Permission("Ekle", ct), edit = await _childAccess.Permission("Duzenle", ct), delete = await _childAccess.Permission("Cikar", ct);
        string deleteReason = null;
        // If the user may delete but the current delete rules throw a CardRuleException, the
        // Delete action is turned off and the rule's message is returned as DeleteReason. Demo
        // mode skips this check.
        if (!_childAccess.Demo && delete) { try { _deleteRules.Current(); } catch (CardRuleException failure) { delete = false; deleteReason = failure.Message; } }
        object rows;
        if (_childAccess.Demo) rows = DemoCustomerBanks.List(customer);
        else { using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); rows = await Store(c).List(customer, ct); }
        // ReadOnly follows demo mode, because demo answers come from DemoCustomerBanks and not
        // from the database.
        return new { Rows = rows, Fields = CustomerBankRules.Fields, Actions = new { Add = add, Edit = edit, Delete = delete }, Scope, ReadOnly = _childAccess.Demo, DeleteReason = deleteReason };
    }
    internal async Task<object> Open(int customer, int id, CancellationToken ct)
    {
        // Id 0 means a new account, so only negative ids are rejected here, before any permission
        // check.
        if (id < 0) throw new CardRuleException("Banka hesap kimliği geçersiz.", 400);
        // Opening id 0 needs "Ekle" and any other id needs "Duzenle", the same rule that Save
        // applies.
        await _childAccess.Demand(customer, id == 0 ? "Ekle" : "Duzenle", ct);
        Dictionary<string, object> row;
        if (_childAccess.Demo) row = id == 0 ? new Dictionary<string, object>() : DemoCustomerBanks.Open(customer, id);
        else { using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); row = id == 0 ? new Dictionary<string, object>() : await Store(c).Open(customer, id, null, ct); }
        // For a new account the version is taken from an empty row and the values come from the
        // rule defaults. Save compares this version with the one the client sends back.
        return new { Id = id, CustomerId = customer, Scope, Version = CardRecordValues.Version(row), Fields = CustomerBankRules.Fields, Values = id == 0 ? CustomerBankRules.Defaults() : CardRecordValues.Text(row), ReadOnly = _childAccess.Demo };
    }
    internal async Task<object> Banks(int customer, CancellationToken ct)
    {
        await _childAccess.Demand(customer, "Oku", ct);
        if (_childAccess.Demo) return new { Rows = DemoCustomerBanks.Banks(), ReadOnly = true };
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var rows = await Store(c).Banks(ct); return new { Rows = rows, ReadOnly = false };
    }
    internal async Task<object> Save(CustomerBankSave input, CancellationToken ct)
    {
        await _childAccess.Demand(input.CustomerId, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        // In demo mode the save goes to DemoCustomerBanks and never touches a connection.
        if (_childAccess.Demo) return new { Id = DemoCustomerBanks.Save(input) };
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Id = await Store(c).Save(input, _childAccess.Access, ct) };
    }
    internal async Task<object> Preview(int customer, int id, CancellationToken ct)
    {
        // Preview and Delete also reject id 0, since a record that is not yet saved cannot be
        // deleted.
        if (id <= 0) throw new CardRuleException("Banka hesabı seçin.", 400);
        await _childAccess.Demand(customer, "Cikar", ct);
        if (_childAccess.Demo) return DemoCustomerBanks.Preview(customer, id);
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await Store(c).Preview(customer, id, ct);
    }
    internal async Task<object> Delete(CustomerBankDelete input, CancellationToken ct)
    {
        if (input.Id <= 0) throw new CardRuleException("Banka hesabı seçin.", 400);
        await _childAccess.Demand(input.CustomerId, "Cikar", ct);
        if (_childAccess.Demo) { DemoCustomerBanks.Delete(input); return new { Id = input.Id }; }
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The requested id is echoed back once the store has removed exactly one row.
        await Store(c).Delete(input, _childAccess.Access, ct); return new { Id = input.Id };
    }
}
internal static class CustomerBankEndpoints
{
    internal static void Map(WebApplication app)
    {
        // customerId and id are bound from the query string by name; the save and delete routes
        // bind their input from the JSON body.
        app.MapGet("/api/customer-banks", async (int customerId, CustomerBankService s, CancellationToken ct) => await Result(() => s.List(customerId, ct)));
        app.MapGet("/api/customer-banks/open", async (int customerId, int id, CustomerBankService s, CancellationToken ct) => await Result(() => s.Open(customerId, id, ct)));
        app.MapGet("/api/customer-banks/banks", async (int customerId, CustomerBankService s, CancellationToken ct) => await Result(() => s.Banks(customerId, ct)));
        app.MapGet("/api/customer-banks/delete-preview", async (int customerId, int id, CustomerBankService s, CancellationToken ct) => await Result(() => s.Preview(customerId, id, ct)));
        app.MapPost("/api/customer-banks/save", async (CustomerBankSave input, CustomerBankService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
        app.MapPost("/api/customer-banks/delete", async (CustomerBankDelete input, CustomerBankService s, CancellationToken ct) => await Result(() => s.Delete(input, ct)));
    }
    /// <summary>
    /// A CardRuleException supplies its own message and status. Access denial maps to 403, a
    /// missing company selection to 409, and any SqlException to 503 with a generic message. Any
    /// other exception is not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException failure) { return Results.Json(new { Message = failure.Message }, statusCode: failure.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Cari banka hesap işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Banka hesap işlemi doğrulanamadı. Listeyi yenileyip ERP bağlantısını kontrol edin."); }
    }
}
