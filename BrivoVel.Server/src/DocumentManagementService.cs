/*
 * Serves the document management API, covering folder listing, commands, uploads and downloads,
 * backed by DocumentManagementStore. Each operation first checks the user's rights for program
 * "23" through the identity service. WithStore then opens the company connection and hands the
 * store a callback. The store calls it inside its transaction to confirm the active user and
 * company are unchanged and to demand the named right against the database. Result turns the
 * returned values and known exceptions into HTTP results, and the endpoint mappings send every
 * route through it.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class DocumentManagementService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILogger<DocumentManagementService> _logger;

    public DocumentManagementService(FormMenu menu, ErpIdentityService identities,
        ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config,
        ILogger<DocumentManagementService> logger)
        => (_menu, _identities, _settings, _configuration, _logger) =
            (menu, identities, settings, config, logger);

    /// <summary>
    /// Demo mode applies when the ERP database is not configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Pairs the active user, company id and company number. WithStore captures it once and
    /// compares it later to detect a switch of user or company while a request runs.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}:document-management";

    /// <summary>
    /// Loads the menu before reading the active user. In demo only "Oku" is granted. A user that
    /// cannot be found, or that cannot use the current company, raises access denied instead of
    /// returning false.
    /// </summary>
    private async Task<bool> Permission(string field, CancellationToken ct)
    {
        await _menu.YukleAsync(ct);
        if (Demo) return field == "Oku";
        var user = await _identities.FindAsync(_menu.AktifKullanici.Id, ct)
            ?? throw new ErpAccessDeniedException();
        if (!await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct))
        {
            throw new ErpAccessDeniedException();
        }
        return await _identities.CustomerPermission(user, field, ct, "23");
    }

    /// <summary>
    /// Refuses demo mode and users without read rights before opening anything. The system
    /// connection is not opened here; only its Database name is passed to
    /// ErpProgramAuthorization.Demand. Both connections are disposed when the action's task
    /// completes.
    /// </summary>
    private async Task<object> WithStore(
        Func<DocumentManagementStore, Func<SqlTransaction, string, Task>, Task<object>> action,
        CancellationToken ct)
    {
        if (Demo || !await Permission("Oku", ct)) throw new ErpAccessDeniedException();
        var scope = Scope;
        using var connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var system = _menu.SistemBaglantisiOlustur();
        return await action(
            new DocumentManagementStore(connection, _menu.SirketNo,
                _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, scope,
                _settings.CommandTimeoutSeconds),
            (transaction, field) =>
            {
                // A different Scope means the menu now points at another user or company, so the
                // operation is stopped with 409.
                if (Scope != scope)
                {
                    throw new CardRuleException("Kullanıcı/şirket değişti. Ekranı yeniden açın.", 409);
                }
                return ErpProgramAuthorization.Demand(connection, transaction, system.Database,
                    _menu.AktifKullanici.Id, _menu.SirketNo, "23", field, _settings.CommandTimeoutSeconds, ct);
            });
    }

    /// <summary>
    /// Read rights are required. The add, edit and delete flags go back with the data so the client
    /// can show or hide actions. Demo returns an empty listing without touching the store.
    /// </summary>
    internal async Task<object> List(int folder, CancellationToken ct)
    {
        if (!await Permission("Oku", ct)) throw new ErpAccessDeniedException();
        var add = await Permission("Ekle", ct);
        var edit = await Permission("Duzenle", ct);
        var delete = await Permission("Cikar", ct);
        var permissions = new { add, edit, delete };
        if (Demo)
        {
            return new { demo = true, permissions,
                data = new { total = 0, folderName = "demo", folders = Array.Empty<object>(),
                    files = Array.Empty<object>() } };
        }
        var data = await WithStore((s, a) => s.List(folder, a, ct), ct);
        return new { demo = false, permissions, data };
    }

    /// <summary>
    /// Commands carry no file content, so null is passed as the bytes.
    /// </summary>
    internal Task<object> Command(DocumentManagementCommand input, CancellationToken ct)
        => WithStore(async (s, a) =>
            new { ok = true, id = await s.Mutate(input, null, a, ct) }, ct);

    internal async Task<object> Upload(HttpRequest request, CancellationToken ct)
    {
        // Needs "Ekle" rights. Demo is refused even if that check passed.
        if (!await Permission("Ekle", ct) || Demo) throw new ErpAccessDeniedException();
        if (!request.HasFormContentType)
        {
            throw new ArgumentException("Dosya yükleme isteği geçersiz.");
        }
        var form = await request.ReadFormAsync(ct);
        if (form.Files.Count != 1 || !int.TryParse(form["folder"], out var folder))
        {
            throw new ArgumentException("Her istekte bir dosya ve hedef klasör gönderin.");
        }
        var file = form.Files[0];
        // Accepts 1 to 20971520 bytes (20 × 1024 × 1024), so an empty file or one of 20971521
        // bytes is rejected.
        if (file.Length is < 1 or > 20971520)
        {
            throw new ArgumentException("Her dosya 1 bayt–20 MB aralığında olmalıdır.");
        }
        // The name is passed through DocumentManagementRules.Name before any content is read. The
        // whole file is then buffered in memory and sent as an "upload" command with id 0.
        var name = DocumentManagementRules.Name(file.FileName);
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream, ct);
        return await WithStore(async (s, a) => new { ok = true, id = await s.Mutate(
            new DocumentManagementCommand("upload", 0, folder,
            form["version"].ToString(), name, form["description"].ToString(), 0,
            form["uploadId"].ToString()), stream.ToArray(), a, ct) }, ct);
    }

    /// <summary>
    /// Responses are marked no-store and nosniff. A preview needs a MIME type from PreviewMime,
    /// otherwise 415, and is served under a sandboxing CSP. A normal download is sent as
    /// octet-stream with the stored name as the attachment name.
    /// </summary>
    internal Task<object> Download(int id, bool preview, HttpResponse response, CancellationToken ct)
        => WithStore(async (s, a) =>
        {
            var (bytes, name) = await s.Download(id, a, ct);
            response.Headers.CacheControl = "no-store";
            response.Headers["X-Content-Type-Options"] = "nosniff";
            if (preview)
            {
                var mime = DocumentManagementRules.PreviewMime(name, bytes) ?? throw new CardRuleException(
                    "Bu dosya türünde önizleme kullanılamıyor. Dosyayı indirebilirsiniz.", 415);
                response.Headers["Content-Security-Policy"] =
                    "sandbox; default-src 'none'; frame-ancestors 'self'";
                return Results.File(bytes, mime);
            }
            return Results.File(bytes, "application/octet-stream", name);
        }, ct);

    /// <summary>
    /// Values that are already IResult, such as file downloads, are returned as is; anything else
    /// is wrapped in 200 OK. ArgumentException and InvalidDataException become 400,
    /// CardRuleException keeps its own status, and access and company problems become 403 and 409.
    /// SQL errors log only the user, company and error number and answer 409.
    /// </summary>
    internal async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            var value = await action();
            return value as IResult ?? Results.Ok(value);
        }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (InvalidDataException) { return Results.BadRequest(new { error = "Yükleme isteği geçersiz veya dosya boyutu sınırı aşıldı." }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: "Belge yönetimi işlemi için yetkiniz bulunmuyor.", statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (SqlException ex)
        {
            _logger.LogWarning("Web App | Belge yönetimi | Kullanici {UserId} | Sirket {CompanyId} | SQL {Number}",
                _menu.AktifKullanici?.Id, _menu.AktifSirket?.Id, ex.Number);
            return Results.Problem(title: "Belge işlemi tamamlanamadı. Değişiklikler geri alındı; listeyi yenileyin.",
                statusCode: 409);
        }
    }
}

internal static class DocumentManagementEndpoints
{
    internal static void Map(WebApplication app)
    {
        // A missing folder query value lists folder 0.
        app.MapGet("/api/document-management", (int? folder, DocumentManagementService s, CancellationToken ct) =>
            s.Result(() => s.List(folder ?? 0, ct)));
        app.MapPost("/api/document-management/command",
            (DocumentManagementCommand input, DocumentManagementService s, CancellationToken ct)
                => s.Result(() => s.Command(input, ct)));
        app.MapPost("/api/document-management/upload",
            (HttpRequest request, DocumentManagementService s, CancellationToken ct)
                => s.Result(() => s.Upload(request, ct)));
        // Preview applies only when the query value is explicitly true; missing or false gives a
        // download.
        app.MapGet("/api/document-management/files/{id:int}",
            (int id, bool? preview, HttpResponse response, DocumentManagementService s, CancellationToken ct)
                => s.Result(() => s.Download(id, preview == true, response, ct)));
    }
}
