/*
 * Serves HTTP endpoints that list, open, save and delete work type definitions and their stages
 * for the active user and company. Each route in Map calls a WorkTypeService method through
 * Result. Each method first passes permission checks in Allowed or Demand, then opens a company
 * connection and hands the work to a WorkTypeStore. Result turns the returned object into JSON, or
 * the thrown exceptions into problem responses. In demo mode, reads return empty data and writes
 * are refused.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed record WorkTypeStage(int Id, Dictionary<string, JsonElement> Values);
internal sealed record WorkTypeWrite(string Scope, int Id, string Version, Dictionary<string, JsonElement> Values, WorkTypeStage[] Stages);
internal sealed record WorkTypeDelete(string Scope, int Id, string Version, int StageId = 0);

internal sealed class WorkTypeService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    public WorkTypeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
    { _menu = menu; _identities = identities; _settings = settings; _config = config; }
    /// <summary>
    /// Demo mode holds when the database settings are not configured or when the Platform:ForceDemo
    /// flag is true.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The client sends this user:company:company-number string back with writes, so Save and
    /// Delete can tell that the session changed since the form was opened.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}";
    private async Task<bool> Allowed(string operation, CancellationToken ct)
    {
        // In demo only the read operation "Oku" is granted, with no menu load or identity lookup.
        if (Demo) return operation == "Oku";
        // Loads the menu before the company and permission checks that read the active user and
        // company.
        await _menu.YukleAsync(ct);
        // Lost company access throws rather than returning false, so even List's flag probes end
        // as a 403.
        if (!await _identities.CanUseCompanyAsync(_menu.AktifKullanici, _menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await _identities.CustomerPermission(_menu.AktifKullanici, operation, ct, "44-003-001");
    }
    private async Task Demand(string operation, CancellationToken ct) { if (!await Allowed(operation, ct)) throw new ErpAccessDeniedException(); }
    private WorkTypeStore Store(SqlConnection c) => new(c, new SectoralDefinitionContext(_menu.SirketNo, _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, Scope), _settings.CommandTimeoutSeconds);
    /// <summary>
    /// Read access is required, while the add, edit and delete results are only returned as flags
    /// for the client to use.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku", ct); var add=await Allowed("Ekle",ct);var edit=await Allowed("Duzenle",ct);var delete=await Allowed("Cikar",ct);
        if(Demo)return new{scope="demo",demo=true,permissions=new{add,edit,delete},rows=Array.Empty<object>()};
        using var cn=_menu.SirketBaglantisiOlustur(); await cn.OpenAsync(ct); return new{scope=Scope,demo=false,permissions=new{add,edit,delete},rows=await Store(cn).List(ct)};
    }
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // The demo reply keeps the shape of a real record, with blank header fields and empty
        // lists.
        await Demand("Oku", ct); if(Demo)return new{id=0,scope="demo",header=new{Kodu="",Adi="",Birim=""},stages=Array.Empty<object>(),products=Array.Empty<object>(),message=(string?)null};
        using var cn=_menu.SirketBaglantisiOlustur(); await cn.OpenAsync(ct); return await Store(cn).Open(id,ct);
    }
    internal async Task<object> Save(WorkTypeWrite input, CancellationToken ct)
    {
        // An Id of 0 marks a new record and needs "Ekle", any other Id needs "Duzenle". Demo mode
        // or a stale scope gives 409.
        await Demand("Oku", ct); await Demand(input.Id==0?"Ekle":"Duzenle",ct); if(Demo||input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.",409);
        using var cn=_menu.SirketBaglantisiOlustur(); await cn.OpenAsync(ct); var id=await Store(cn).Save(input,ct);return new{id};
    }
    internal async Task<object> Delete(WorkTypeDelete input, bool stage, CancellationToken ct)
    {
        // Deleting a stage counts as editing the type, while deleting the whole type needs
        // "Cikar".
        await Demand("Oku", ct);await Demand(stage?"Duzenle":"Cikar",ct); if(Demo||input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.",409);
        using var cn=_menu.SirketBaglantisiOlustur(); await cn.OpenAsync(ct); return await Store(cn).Delete(input,stage,ct);
    }
    internal static void Map(WebApplication app) {
        app.MapGet("/api/workflow/types", (WorkTypeService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/workflow/types/{id:int}", (int id, WorkTypeService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapPost("/api/workflow/types/save", (WorkTypeWrite input, WorkTypeService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/workflow/types/delete", (WorkTypeDelete input, WorkTypeService s, CancellationToken ct) => Result(() => s.Delete(input, false, ct)));
        app.MapPost("/api/workflow/types/stage-delete", (WorkTypeDelete input, WorkTypeService s, CancellationToken ct) => Result(() => s.Delete(input, true, ct)));
    }
    /// <summary>
    /// CardRuleException keeps its own status, ArgumentException gives 400, and SQL errors give
    /// 503. SQL Server errors 207 and 208 (invalid column or object name) get a message asking for
    /// a database update. Other exceptions are not caught.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action){try{return Results.Json(await action(),ErpDecimalJson.Api);}catch(CardRuleException e){return Results.Problem(e.Message,statusCode:e.Status);}catch(ArgumentException e){return Results.Problem(e.Message,statusCode:400);}catch(ErpAccessDeniedException){return Results.Problem("İş tanım tipi için yetkiniz bulunmuyor.",statusCode:StatusCodes.Status403Forbidden);}catch(CompanySelectionRequiredException){return Results.Problem("Önce şirket seçin.",statusCode:409);}catch(SqlException e){return Results.Problem(e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : $"Web App · İş tanım tipi işlemi tamamlanamadı (SQL {e.Number}). İşlem geri alındı.",statusCode:503);}}
}
