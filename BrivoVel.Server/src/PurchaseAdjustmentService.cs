/*
 * Serves purchase adjustment screens over HTTP for three modes: "difference", "costs" and
 * "income". Each mode maps to a program code that permission checks use. Every service method
 * except List's demo branch first calls Access, which validates the mode, blocks demo mode, checks
 * rights and builds a BankContext. Save, Command, Calculation, SaveInvoice and Parameters (when
 * writing) then call Check, which compares the client's scope string with the current one. Each
 * call opens its own company connection and hands off to a PurchaseAdjustmentStore for that mode.
 * The endpoints run every call through Result, which turns known exceptions into problem
 * responses.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed class PurchaseAdjustmentService
{
    FormMenu menu;
    ErpIdentityService identities;
    ErpDatabaseSettings settings;
    Microsoft.Extensions.Configuration.IConfiguration configuration;
    InvoiceEditorService invoiceEditor;

    public PurchaseAdjustmentService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, InvoiceEditorService invoiceEditor) { this.menu = menu; this.identities = identities; this.settings = settings; this.configuration = configuration; this.invoiceEditor = invoiceEditor; }
    /// <summary>
    /// True when database settings are not configured or Platform:ForceDemo is set;
    /// GetValue&lt;bool&gt; yields false for a missing key.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Calling this doubles as mode validation: any unknown mode throws ArgumentException, which
    /// Result reports as 400.
    /// </summary>
    static string Program(string mode) => mode switch { "difference" => "3-2-7", "costs" => "3-2-8", "income" => "3-2-9", _ => throw new ArgumentException("Alım düzeltme modu geçersiz.") };
    /// <summary>
    /// Joins user id, active company id, company number and program code; for example user 5,
    /// company 2, number 1 in "costs" mode gives "5:2:1:3-2-8". A client that opened the screen
    /// under another user or company sends a different string, and Check rejects it.
    /// </summary>
    string Scope(string mode) => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:{Program(mode)}";
    async Task<BankContext> Access(string mode, string action, CancellationToken ct)
    {
        // Validates the mode and refuses demo mode before the menu is loaded, so no ERP state is
        // touched in demo.
        string program = Program(mode); if (Demo) throw new CardRuleException("Örnek ortamda mali kayıt yapılmaz.", 409);
        // Besides the company check, "Oku" is always required, and the requested action is checked
        // on top of it, so a write needs both rights.
        await menu.YukleAsync(ct); var u=menu.AktifKullanici??throw new ErpAccessDeniedException(); if(!await identities.CanUseCompanyAsync(u,menu.SirketNo,ct)||!await identities.CustomerPermission(u,"Oku",ct,program)||!await identities.CustomerPermission(u,action,ct,program))throw new ErpAccessDeniedException();
        // Non-admins need exactly one user row whose DigerYetkiFiyatTutarsalAlanlarKapali is not
        // true. A missing row, a duplicate row or a true value all deny; null passes because of
        // the "is true" test.
        if(!u.Admin){using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);var rows=await SqlRowReader.Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",u.Id));if(rows.Count!=1||rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)throw new ErpAccessDeniedException();}
        // The context, including the customer scope from CustomerScopeAsync, is what every store
        // call receives.
        return new BankContext(menu.SirketNo,menu.AktifSirket.Id,u.Id,u.DisplayName,await identities.CustomerScopeAsync(u,menu.SirketNo,ct));
    }
    /// <summary>
    /// Throws 409 instead of 403 so the client knows to reopen the screen rather than treat it as a
    /// rights problem.
    /// </summary>
    void Check(string mode, string scope) { if(scope!=Scope(mode))throw new CardRuleException("Kullanıcı veya şirket değişti. Ekranı yeniden açın.",409); }
    /// <summary>
    /// A new store is built per request on the connection opened just before; it does not outlive
    /// that connection.
    /// </summary>
    PurchaseAdjustmentStore Store(SqlConnection c, BankContext ctx, string mode) => new(c,ctx,mode,settings.CommandTimeoutSeconds);

    internal async Task<object> List(string mode, CancellationToken ct)
    {
        // The mode is validated before the demo check, so a bad mode is still a 400 in demo. Demo
        // returns an empty, read-only list with all permissions false instead of throwing as
        // Access would.
        Program(mode); if (Demo) return new { data = Array.Empty<object>(), scope = "demo", readOnly = true, permissions = new { create = false, edit = false, delete = false, admin = false } };
        var ctx = await Access(mode, "Oku", ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var rows = await Store(c,ctx,mode).List(ct);
        // Rows go through PalletReportStore.Wire. Each permission flag is a separate
        // CustomerPermission call against the mode's program code.
        return new { data = rows.Select(PalletReportStore.Wire), scope = Scope(mode), readOnly = false, permissions = new { create = await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,Program(mode)), edit = await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,Program(mode)), delete = await identities.CustomerPermission(menu.AktifKullanici,"Cikar",ct,Program(mode)), admin = menu.AktifKullanici.Admin } };
    }
    internal async Task<object?> Open(string mode,int id,CancellationToken ct)
    {
        var ctx = await Access(mode,"Oku",ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c,ctx,mode).Open(id,Scope(mode),ct);
    }
    internal async Task<object?> Candidates(string mode,string kind,string search,CancellationToken ct)
    {
        // The length limit applies only after Access succeeds. A null search passes the check and
        // reaches the store as an empty string.
        var ctx = await Access(mode,"Oku",ct); if(search?.Length>100) throw new ArgumentException("Arama en fazla 100 karakter olabilir."); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c,ctx,mode).Candidates(kind,search??"",ct);
    }
    internal async Task<object> Save(string mode,PurchaseAdjustmentSave input,CancellationToken ct,bool save=true)
    {
        // "difference" has no plain save and is rejected before any rights check. With save false
        // (allocation preview) only "Oku" is needed, but the scope is still checked.
        if(mode=="difference")throw new ArgumentException("Yansıtma modu seçin."); var ctx = await Access(mode,save?"Ekle":"Oku",ct); Check(mode,input.Scope); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c,ctx,mode).Save(input,ct,save);
    }
    internal async Task<object> Command(string mode,PurchaseAdjustmentCommand input,CancellationToken ct)
    {
        // "delete" and "unlink" need "Cikar", and any other action needs "Duzenle". Checks run in
        // order: rights, scope, confirmation, then admin-only actions (approve, reject, clear).
        var ctx = await Access(mode,input.Action is "delete" or "unlink"?"Cikar":"Duzenle",ct);Check(mode,input.Scope);if(!input.Confirmed)throw new ArgumentException("İşlemi onaylayın.");if(input.Action is "approve" or "reject" or "clear" && !menu.AktifKullanici.Admin)throw new ErpAccessDeniedException();using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c,ctx,mode).Command(input,ct);
    }
    internal async Task<object> Calculation(PurchaseDifferenceCalculate input,bool save,CancellationToken ct)
    {
        // Preview (save false) needs only "Oku"; calculate needs "Duzenle".
        var ctx=await Access("difference",save?"Duzenle":"Oku",ct);Check("difference",input.Scope);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx,"difference").Calculate(input,save,ct);
    }
    internal async Task<object> Parameters(PurchaseDifferenceParameters? input,CancellationToken ct)
    {
        // A null input means a read and skips Check. The current scope is passed so the response
        // can carry it back to the client.
        var ctx=await Access("difference",input==null?"Oku":"Duzenle",ct);if(input!=null)Check("difference",input.Scope);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx,"difference").Parameters(input,Scope("difference"),ct);
    }
    internal async Task<object> PrepareInvoice(int id,CancellationToken ct)
    {
        // Needs "Duzenle" and admin but no scope check. The blank invoice from the invoice editor
        // is turned into a mutable JsonObject so its fields can be overwritten below.
        var ctx = await Access("difference","Duzenle",ct); if(!menu.AktifKullanici.Admin)throw new ErpAccessDeniedException(); var data = JsonSerializer.SerializeToNode(await invoiceEditor.Open("sales",0,9,ct))!.AsObject();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var seed = await Store(c,ctx,"difference").PrepareInvoice(id,ct);
        // "header" is assumed present. For FisNo 42, No becomes "AUTOFFARK42" and Aciklama starts
        // with "42".
        var header = data["header"]!.AsObject(); header["No"]="AUTOFFARK"+Convert.ToString(seed.Difference["FisNo"]); header["CariId"]=Convert.ToInt32(seed.Customer["CariId"]); header["Aciklama"]=Convert.ToString(seed.Difference["FisNo"])+" Nolu Alım Fatura Fiyat Farkı"; header["Ozelkod"]="Fiyat Farkı";
        data["customer"]=JsonSerializer.SerializeToNode(new { id=seed.Customer["CariId"], code=seed.Customer["Kodu"], name=seed.Customer["Adi"] });
        data["lines"]=JsonSerializer.SerializeToNode(seed.Lines.Select(PalletReportStore.Wire));
        // Kdv is read with GetValueOrDefault, while the other material keys are indexed directly.
        data["materials"]=JsonSerializer.SerializeToNode(seed.Materials.Select(m=>new { id=m["MalzemeId"],code=m["Kodu"],name=m["Adi"],unit=m["Brm1"],vatTag=m.GetValueOrDefault("Kdv"),units=InvoiceUnits.Read(m) }));
        // Gives the client the id, scope and version to send back with SaveInvoice, where the
        // scope goes through Check.
        data["purchaseDifference"]=JsonSerializer.SerializeToNode(new { id, scope=Scope("difference"), version=seed.Version });
        return data;
    }
    internal async Task<object> SaveInvoice(PurchaseDifferenceInvoice input,CancellationToken ct)
    {
        // The invoice editor's Save is passed as a delegate, so it runs on the store's connection
        // and transaction, at the point the store chooses.
        var ctx = await Access("difference","Duzenle",ct);Check("difference",input.Scope);if(!menu.AktifKullanici.Admin)throw new ErpAccessDeniedException();using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c,ctx,"difference").SaveInvoice(input,(document,connection,transaction)=>invoiceEditor.Save(document,ct,false,null,connection,transaction),ct);
    }
}

static class PurchaseAdjustmentEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/purchase-adjustments/{mode}",(string mode,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.List(mode,ct)));
        app.MapGet("/api/purchase-adjustments/{mode}/{id:int}",(string mode,int id,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Open(mode,id,ct)));
        // search is not a route segment, so it binds from the query string and may be absent.
        app.MapGet("/api/purchase-adjustments/{mode}/candidates/{kind}",(string mode,string kind,string? search,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Candidates(mode,kind,search,ct)));
        app.MapPost("/api/purchase-adjustments/{mode}/save",(string mode,PurchaseAdjustmentSave input,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Save(mode,input,ct)));
        // Same service call as save, with save false, so the store computes the allocation without
        // persisting it.
        app.MapPost("/api/purchase-adjustments/{mode}/allocation-preview",(string mode,PurchaseAdjustmentSave input,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Save(mode,input,ct,false)));
        app.MapPost("/api/purchase-adjustments/{mode}/command",(string mode,PurchaseAdjustmentCommand input,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Command(mode,input,ct)));
        app.MapPost("/api/purchase-adjustments/difference/preview",(PurchaseDifferenceCalculate input,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Calculation(input,false,ct)));
        app.MapPost("/api/purchase-adjustments/difference/calculate",(PurchaseDifferenceCalculate input,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Calculation(input,true,ct)));
        app.MapGet("/api/purchase-adjustments/difference/parameters",(PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Parameters(null,ct)));
        app.MapPost("/api/purchase-adjustments/difference/parameters",(PurchaseDifferenceParameters input,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.Parameters(input,ct)));
        app.MapGet("/api/purchase-adjustments/difference/{id:int}/invoice",(int id,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.PrepareInvoice(id,ct)));
        app.MapPost("/api/purchase-adjustments/difference/invoice",(PurchaseDifferenceInvoice input,PurchaseAdjustmentService s,CancellationToken ct)=>Result(()=>s.SaveInvoice(input,ct)));
    }
    /// <summary>
    /// Any exception type not caught here propagates out of the endpoint unchanged. SqlException is
    /// reported as 503 with its error number.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "İşlem veya bağlı kayıtlar için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"Alım düzeltme işlemi tamamlanamadı (SQL {e.Number}). Kayıt yapılmadı.", statusCode: 503); }
    }
}
