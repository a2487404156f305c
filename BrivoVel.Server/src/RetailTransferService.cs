/*
 * Serves the web API for sending retail device transfer files (modes "hugin" and "scale") to a
 * local service on a till computer. Each endpoint first goes through Access, which maps the mode
 * to an ERP program code, checks company and program permissions, and builds the user/company
 * context. Settings and prepared files come from RetailTransferStore on a company connection. Jobs
 * are handed to RetailAgentQueue. Validate and Complete take a queued job, map its program code
 * back to a mode, and repeat the same checks against current data before the job is acted on or
 * recorded.
 */
namespace BrivoVel.Server;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;

internal sealed class RetailTransferService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, RetailAgentQueue queue)
{
    /// <summary>
    /// Only "hugin" and "scale" are accepted; any other mode throws ArgumentException before any
    /// database or permission work.
    /// </summary>
    static string Program(string mode) => mode == "hugin" ? "10-2-1" : mode == "scale" ? "10-2-7" : throw new ArgumentException("Aktarım türü geçersiz.");
    /// <summary>
    /// Reverse of Program, used for queued jobs; an unknown program code is treated as an access
    /// failure, not as bad input.
    /// </summary>
    static string Mode(string program) => program switch { "10-2-1" => "hugin", "10-2-7" => "scale", _ => throw new ErpAccessDeniedException() };
    async Task<RetailLabelContext> Access(string mode, string operation, CancellationToken ct)
    {
        // Demo or unconfigured installs are refused here, so every endpoint except Open fails in
        // that state.
        var program = Program(mode); if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Cihaz aktarımı gerçek ERP bağlantısı gerektirir.");
        await menu.YukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Because && binds tighter than ||, read permission is always required, and the requested
        // operation is checked separately only when it is not "Oku". For example, "Duzenle" needs
        // both "Oku" and "Duzenle".
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program) || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, program)) throw new ErpAccessDeniedException();
        // The empty string stands in for a user without a default department code.
        return new(new(user.Id, menu.AktifSirket!.Id, menu.SirketNo), user.DisplayName, user.DefaultDepartmentCode ?? "", await identities.CustomerScopeAsync(user, menu.SirketNo, ct), program);
    }
    async Task<Dictionary<string, object?>> Company(CancellationToken ct)
    {
        // Company settings live in the system database, not the company database opened by the
        // other methods.
        using var sys = menu.SistemBaglantisiOlustur();
        await sys.OpenAsync(ct);
        // Single throws unless exactly one company row matches the active company id.
        return (await SqlRowReader.Read(sys, null, "SELECT SirketKodu,SatisFiyatListesiTipi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id))).Single();
    }
    internal async Task<object> Open(string mode, CancellationToken ct)
    {
        // Called only for its validation, so an invalid mode fails even in demo mode.
        Program(mode);
        // The demo payload is returned without loading the menu or checking any permission.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) return new { scope = "demo", settings = new RetailTransferSettings(0, "", null, ""), machines = Array.Empty<object>(), demo = true, permissions = new { editable = false, viewable = false } };
        var context = await Access(mode, "Oku", ct);
        using var con = menu.SirketBaglantisiOlustur();
        await con.OpenAsync(ct);
        var scope = RetailLabelService.Scope(context);
        var saved = await new RetailTransferStore(con, context, settings.CommandTimeoutSeconds).Settings(null, ct);
        var machines = queue.Machines(context.Scope);
        // Access only proved read rights, so edit rights are queried separately to tell the client
        // whether saving is allowed.
        return new { scope, settings = saved, machines, demo = false, permissions = new { editable = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, context.Program), viewable = true } };
    }
    internal async Task<object> Save(string mode, RetailTransferSave input, CancellationToken ct)
    {
        var context = await Access(mode, "Duzenle", ct);
        // Rejects a save built for a different user/company session than the current one.
        if (input.Scope != RetailLabelService.Scope(context)) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.");
        using var con = menu.SirketBaglantisiOlustur();
        await con.OpenAsync(ct);
        await new RetailTransferStore(con, context, settings.CommandTimeoutSeconds).Save(input, ct);
        return new { saved = true };
    }
    internal async Task<object> Run(string mode, RetailTransferRun input, CancellationToken ct)
    {
        var context = await Access(mode, "Oku", ct);
        if (input.RequestId == Guid.Empty || input.Scope != RetailLabelService.Scope(context)) throw new CardRuleException("İstek veya kullanıcı/şirket oturumu değişti.");
        // The machine name is matched case-insensitively among machines registered for this scope.
        // SingleOrDefault throws if two names match.
        var machine = queue.Machines(context.Scope).SingleOrDefault(m => m.Name.Equals(input.Machine, StringComparison.OrdinalIgnoreCase)) ?? throw new CardRuleException("Kasa bilgisayarındaki yerel servis bağlı değil.");
        using var con = menu.SirketBaglantisiOlustur();
        await con.OpenAsync(ct);
        var store = new RetailTransferStore(con, context, settings.CommandTimeoutSeconds);
        var setting = await store.Settings(null, ct);
        // The version is compared here and again after Prepare, so a definition saved between the
        // two reads is rejected too.
        if (setting.Version != input.Version) throw new CardRuleException("Aktarım tanımı değişti. Ekranı yenileyin.");
        // The saved path must be absolute, either a drive path such as C:\ or C:/ or a UNC share
        // such as \\server\share. Relative paths fail.
        if (!Regex.IsMatch(setting.Path, "^(?:[A-Za-z]:[\\\\/]|\\\\\\\\[^\\\\]+\\\\[^\\\\]+)")) throw new ArgumentException("Kasa bilgisayarındaki tam aktarım klasörünü tanımlayıp kaydedin.");
        var prepared = await store.Prepare(await Company(ct), input.Type, input.ChangedOnly, ct);
        if (prepared.Version != input.Version) throw new CardRuleException("Aktarım tanımı hazırlanırken değişti. Yeniden deneyin.");
        // The job records the request id as 32 hex digits, a SHA-256 hex of the serialized input,
        // and the prepared version, variant and changed-only flag. Validate later compares against
        // these.
        var job = await queue.Enqueue(new(Guid.NewGuid(), context.Scope, context.Program, "files", machine.Name, "", setting.Path, prepared.Files, 0, 0, "", input.RequestId.ToString("N"), false, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(input))), prepared.Version, input.Type, input.ChangedOnly, ""), ct);
        return new { status = RetailAgentQueue.Status(job), count = prepared.Count, warnings = prepared.Warnings, files = prepared.Files.Select(f => new { f.Name, bytes = f.Content.Length }) };
    }
    internal async Task<object> Preview(string mode, RetailTransferRun input, CancellationToken ct)
    {
        var context = await Access(mode, "Oku", ct);
        if (input.Scope != RetailLabelService.Scope(context)) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.");
        using var con = menu.SirketBaglantisiOlustur();
        await con.OpenAsync(ct);
        var prepared = await new RetailTransferStore(con, context, settings.CommandTimeoutSeconds).Prepare(await Company(ct), input.Type, input.ChangedOnly, ct);
        if (prepared.Version != input.Version) throw new CardRuleException("Aktarım tanımı değişti. Ekranı yenileyin.");
        // Raw files are shown as UTF-8 text and "xls-table" files as parsed JSON. Any other format
        // gets null in both fields.
        return new { prepared.Count, prepared.Warnings, files = prepared.Files.Select(f => new { f.Name, f.Format, raw = f.Format == "raw" ? System.Text.Encoding.UTF8.GetString(f.Content) : null, table = f.Format == "xls-table" ? (object)System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(f.Content) : null }) };
    }
    internal async Task<object> Folder(string mode, RetailTransferRun input, CancellationToken ct)
    {
        var context = await Access(mode, "Duzenle", ct);
        if (input.RequestId == Guid.Empty || input.Scope != RetailLabelService.Scope(context)) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.");
        var machine = queue.Machines(context.Scope).SingleOrDefault(m => m.Name.Equals(input.Machine, StringComparison.OrdinalIgnoreCase)) ?? throw new CardRuleException("Kasa bilgisayarındaki yerel servis bağlı değil.");
        using var con = menu.SirketBaglantisiOlustur();
        await con.OpenAsync(ct);
        var setting = await new RetailTransferStore(con, context, settings.CommandTimeoutSeconds).Settings(null, ct);
        // A folder job carries no files. The machine name goes where Run puts the input hash, and
        // the version is empty.
        var job = await queue.Enqueue(new(Guid.NewGuid(), context.Scope, context.Program, "folder", machine.Name, "", setting.Path, Array.Empty<RetailAgentFile>(), 0, 0, "", input.RequestId.ToString("N"), false, input.Machine, "", 0, false, ""), ct);
        return RetailAgentQueue.Status(job);
    }
    internal async Task Validate(RetailAgentJob job, CancellationToken ct)
    {
        // Permissions are rechecked for the current session rather than trusted from the stored
        // job.
        var mode = Mode(job.Program);
        var context = await Access(mode, "Oku", ct);
        if (job.Kind is not ("files" or "folder") || context.Scope != job.Scope) throw new ErpAccessDeniedException();
        using var con = menu.SirketBaglantisiOlustur();
        await con.OpenAsync(ct);
        // A folder job needs edit rights and has nothing to compare, so it returns before any file
        // preparation.
        if (job.Kind == "folder") { await Access(mode, "Duzenle", ct); return; }
        var store = new RetailTransferStore(con, context, settings.CommandTimeoutSeconds);
        var changed = await store.Prepare(await Company(ct), job.Variant, job.ChangedOnly, ct);
        // Files are compared by position: same count, then name, format and SHA-256 of content at
        // each index. Any reordering, price or material change, or version change fails the job.
        if (changed.Version != job.SourceVersion || changed.Files.Length != job.Files.Length || changed.Files.Where((f, i) => f.Name != job.Files[i].Name || f.Format != job.Files[i].Format || !System.Linq.Enumerable.SequenceEqual(System.Security.Cryptography.SHA256.HashData(f.Content), System.Security.Cryptography.SHA256.HashData(job.Files[i].Content))).Any()) throw new CardRuleException("Malzeme, fiyat veya aktarım tanımı değişti. Dosyalar yeniden hazırlanmalıdır.");
    }
    internal async Task Complete(RetailAgentJob job, CancellationToken ct)
    {
        // Folder jobs need edit rights; file jobs need read rights.
        var context = await Access(Mode(job.Program), job.Kind == "folder" ? "Duzenle" : "Oku", ct);
        if (job.Kind is not ("files" or "folder") || context.Scope != job.Scope) throw new ErpAccessDeniedException();
        // Only file jobs are recorded in the store.
        if (job.Kind == "folder") return;
        using var con = menu.SirketBaglantisiOlustur();
        await con.OpenAsync(ct);
        await new RetailTransferStore(con, context, settings.CommandTimeoutSeconds).Complete(job, ct);
    }
    internal static void Map(WebApplication app)
    {
        // Every route runs through RetailAgentService.Result. Validate and Complete are not
        // exposed as routes here.
        app.MapGet("/api/retail-transfer/{mode}", (string mode, RetailTransferService service, CancellationToken ct) => RetailAgentService.Result(() => service.Open(mode, ct)));
        app.MapPost("/api/retail-transfer/{mode}/save", (string mode, RetailTransferSave input, RetailTransferService service, CancellationToken ct) => RetailAgentService.Result(() => service.Save(mode, input, ct)));
        app.MapPost("/api/retail-transfer/{mode}/run", (string mode, RetailTransferRun input, RetailTransferService service, CancellationToken ct) => RetailAgentService.Result(() => service.Run(mode, input, ct)));
        app.MapPost("/api/retail-transfer/{mode}/preview", (string mode, RetailTransferRun input, RetailTransferService service, CancellationToken ct) => RetailAgentService.Result(() => service.Preview(mode, input, ct)));
        app.MapPost("/api/retail-transfer/{mode}/folder", (string mode, RetailTransferRun input, RetailTransferService service, CancellationToken ct) => RetailAgentService.Result(() => service.Folder(mode, input, ct)));
    }
}
