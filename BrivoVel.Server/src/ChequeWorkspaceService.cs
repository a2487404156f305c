/*
 * Gates cheque and note workspace requests behind an ERP connection check, a per-program
 * permission test, and user and company settings, then runs the work on a company database
 * connection. Access builds the context, With opens the connection and hands a
 * ChequeWorkspaceStore to a lambda, and each public method only picks the mode, the permission
 * name and the store call. Card methods validate the mode with CardMode before any database
 * access.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ChequeWorkspaceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, IWebHostEnvironment environment)
{
    private readonly FormMenu _menu = menu;
    private readonly ErpIdentityService _identities = identities;
    private readonly ErpDatabaseSettings _settings = settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration = config;
    /// <summary>
    /// The menu must be loaded before the active user, company number and active company are read.
    /// The program comes from the tracking rules for tracking modes and from the workspace rules
    /// otherwise.
    /// </summary>
    private async Task<ChequeWorkspaceContext> Access(string mode, string permission, CancellationToken ct)
    {
        var program = ChequeTrackingRules.IsMode(mode) ? ChequeTrackingRules.Program(mode) : ChequeWorkspaceRules.Program(mode);
        // A forced demo setting is refused the same way as an unconfigured database, with a 409
        // rule error.
        if (!_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Çek/senet ekranları için ERP şirket bağlantısı gerekir.", 409, null);
        await _menu.YukleAsync(ct);
        var user = _menu.AktifKullanici;
        var access = await _identities.CustomersAsync(user, _menu.SirketNo, ct, program);
        if (!await _identities.CustomerPermission(user, permission, ct, program)) throw new ErpAccessDeniedException();
        using var system = _menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws when the user or company row is missing or duplicated, and Result does not
        // map that exception.
        var row = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifSirket.Id))).Single();
        var bank = new BankContext(_menu.SirketNo, _menu.AktifSirket.Id, user.Id, user.DisplayName, access);
        // Flags are tested with is true, so only a boolean true counts and null or DBNull columns
        // read as false. The GizliBelgeKullanimi setting is granted to admins regardless of the
        // user row.
        var ctx = new ChequeReceiptContext(bank, user.Admin || row.GetValueOrDefault("GizliBelgeKullanimi") is true, company.GetValueOrDefault("CekVeSenetlerCariHareketlereDetayliAktarilsin") is true, company.GetValueOrDefault("BelgelerdePlasiyerSecimiZorunlu") is true, company.GetValueOrDefault("AlisBelgelerindePlasiyerZorunlu") is true, Convert.ToString(company.GetValueOrDefault("Adi")) ?? "", Convert.ToString(row.GetValueOrDefault("AktifBolum")) ?? "", 2, row.GetValueOrDefault("GizliBelgeOndeger") is true, company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true, null, null, true, false);
        return new(ctx, company.GetValueOrDefault("CekVeSenetKartlarindaKartlardanDurumDegistirilemesin") is true, user.Admin);
    }
    private void Verify() { }
    private async Task<object> With(string mode, string permission, Func<ChequeWorkspaceStore, Task<object>> action, CancellationToken ct)
    {
        // Access runs first, so configuration and permission failures are thrown before the
        // company connection is opened.
        var ctx = await Access(mode, permission, ct); using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The connection is disposed when With returns, so the store call must finish its database
        // work inside the awaited task.
        return await action(new ChequeWorkspaceStore(connection, ctx, _settings.CommandTimeoutSeconds, Verify));
    }
    internal async Task<object> List(string mode, int type, int cardId, CancellationToken ct)
    {
        // The list result also carries add, edit and delete flags, each a separate permission
        // check against the workspace program for this mode.
        var data = await With(mode, "Oku", s => s.List(mode, type, cardId, ct), ct);
        var user = _menu.AktifKullanici; var program = ChequeWorkspaceRules.Program(mode);
        return new { data, permissions = new { add = await _identities.CustomerPermission(user, "Ekle", ct, program), edit = await _identities.CustomerPermission(user, "Duzenle", ct, program), delete = await _identities.CustomerPermission(user, "Cikar", ct, program) } };
    }
    /// <summary>
    /// cheques gives false, notes gives true, and any other mode throws an ArgumentException that
    /// the endpoints return as 400.
    /// </summary>
    private static bool CardMode(string mode) => mode switch { "cheques" => false, "notes" => true, _ => throw new ArgumentException("Kart menüsü seçin.") };
    /// <summary>
    /// Copying or id 0 needs Ekle, inspect needs Oku, and anything else needs Duzenle. For example,
    /// id 5 with inspect true and copy false checks Oku.
    /// </summary>
    internal Task<object> Open(string mode, int id, int type, bool copy, bool inspect, CancellationToken ct)
    { var note = CardMode(mode); return With(mode, copy || id == 0 ? "Ekle" : inspect ? "Oku" : "Duzenle", s => s.Open(note, id, type, copy, ct), ct); }
    internal Task<object> Save(string mode, ChequeCardInput input, CancellationToken ct)
    { var note = CardMode(mode); return With(mode, input.Id == 0 ? "Ekle" : "Duzenle", s => s.Save(note, input, ct), ct); }
    /// <summary>
    /// Only the exact action text delete needs Cikar; every other action, including other casings,
    /// needs Duzenle.
    /// </summary>
    internal Task<object> Command(string mode, ChequeCardCommand input, CancellationToken ct)
    { var note = CardMode(mode); return With(mode, input.Action == "delete" ? "Cikar" : "Duzenle", s=>s.Command(note,input,ct), ct); }
    internal Task<object> Numbers(string mode, int type, CancellationToken ct)
    { var note = CardMode(mode); return With(mode, "Ekle", s => s.Numbers(note, type, ct), ct); }
    internal Task<object> Customers(string mode, string search, CancellationToken ct) => With(mode, "Oku", s => s.Customers(search, ct), ct);
    internal Task<object> Related(string mode, int id, string kind, CancellationToken ct)
    { var note = CardMode(mode); return With(mode,"Oku",s=>s.Related(note,id,kind,ct),ct); }
    /// <summary>
    /// The options are wrapped with a readOnly flag that is true only for the partial-notes mode.
    /// </summary>
    internal async Task<object> TrackingOptions(string mode, CancellationToken ct)
    { ChequeTrackingRules.Program(mode);var data=await With(mode,"Oku",s=>s.TrackingOptions(ct),ct);return new{options=data,readOnly=mode=="partial-notes"}; }
    internal Task<object> Tracking(string mode,ChequeTrackingFilter filter,CancellationToken ct) => With(mode,"Oku",s=>s.Tracking(mode,filter,ct),ct);
    /// <summary>
    /// Both partial-note operations use the fixed partial-notes mode and need only Oku, the command
    /// included.
    /// </summary>
    internal Task<object> TrackingCommand(ChequeTrackingCommand input,CancellationToken ct)=>With("partial-notes","Oku",s=>s.TrackingCommand(input,ct),ct);
    internal Task<object> TrackingParts(int id,CancellationToken ct)=>With("partial-notes","Oku",s=>s.TrackingParts(id,ct),ct);
    internal Task<object> RecordInfo(string mode,int id,int page,string search,CancellationToken ct)=>With(mode,"Oku",s=>s.RecordInfo(mode,id,page,search,ct),ct);
    internal Task<object> RecordInfoDetail(string mode,int id,int logId,CancellationToken ct)=>With(mode,"Oku",s=>s.RecordInfoDetail(mode,id,logId,ct),ct);
    /// <summary>
    /// A null input is a review needing Oku; a repair input needs Duzenle.
    /// </summary>
    internal Task<object> StatusReview(string mode, ChequeStatusRepair input, CancellationToken ct) { var note = CardMode(mode); return With(mode, input is null ? "Oku" : "Duzenle", s => s.StatusReview(note, input, ct), ct); }
    internal Task<object> BankAudit(ChequeBankAudit input, CancellationToken ct) => With("notes", "Oku", s => s.BankAudit(input, ct), ct);
    /// <summary>
    /// Type 11 selects the notes program and any other type selects cheques. The store receives the
    /// Turkish amount-in-words function, and the cast throws if the store returns anything other
    /// than a ReportDataSnapshot.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    { var note = input.Type == 11;var data=await With(note?"notes":"cheques","Oku",async s=>await s.Report(input,catalog,new ErpAmountWords(_configuration).Turkish,ct),ct);return (ReportDataSnapshot)data; }
}
