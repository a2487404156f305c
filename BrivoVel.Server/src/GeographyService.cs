using System.Data;
using System.Data.Common;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Serves geography lists and changes for the kind given in the route. It gates every call on
/// company access and per-program rights, and answers reads with empty data in demo mode. A list
/// returns the rows, a version computed from them, readable parent rows, and add, update and delete
/// flags. A write sends that version back together with a callback that the store uses to demand
/// rights inside its transaction.
/// </summary>
internal sealed class GeographyService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, IConfiguration configuration,
    IWebHostEnvironment environment)
{
    /// <summary>
    /// Demo mode applies when the ERP database is not configured, or when Platform:ForceDemo is set
    /// to true.
    /// </summary>
    private bool Demo => !settings.Configured
        || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Dereferences the active user and company with !, so it relies on the menu having been loaded
    /// by an earlier permission check.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:" +
        $"{menu.SirketNo}:geography";

    /// <summary>
    /// In demo mode only "Oku" returns true, and nothing is checked. Otherwise a user without
    /// company access causes a throw rather than a false result. Only the final program-specific
    /// check can return false.
    /// </summary>
    private async Task<bool> Permission(GeographyMode m, string field,
        CancellationToken ct)
    {
        if (Demo)
        {
            return field == "Oku";
        }
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var allowed = await identities.CanUseCompanyAsync(user, menu.SirketNo, ct);
        if (!allowed)
        {
            throw new ErpAccessDeniedException();
        }
        return await identities.CustomerPermission(user, field, ct, m.Program);
    }

    private async Task Demand(GeographyMode m, string field, CancellationToken ct)
    {
        if (!await Permission(m, field, ct)) throw new ErpAccessDeniedException();
    }

    private GeographyStore Store(SqlConnection c) => new(c, menu.SirketNo,
        settings.CommandTimeoutSeconds, Scope);

    internal async Task<object> List(string kind, CancellationToken ct)
    {
        var m = GeographyRules.Mode(kind);
        await Demand(m, "Oku", ct);
        if (Demo)
        {
            // Demo: veritabanı yok, üst kayıt yok, yazma yetkisi yok.
            return new { mode = m, demo = true, version = "", rows = Array.Empty<object>(),
                parents = Array.Empty<object>(),
                permissions = new { add = false, update = false, delete = false } };
        }
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = Store(connection);
        var rows = await store.Read(m, null, ct);
        // Districts take cities as parents, and cities take countries. Every other kind has no
        // parent.
        var parent = kind == "districts" ? GeographyRules.Mode("cities")
            : kind == "cities" ? GeographyRules.Mode("countries") : null;
        var parents = new List<Dictionary<string, object?>>();
        // If the parent program is not readable, the list of parents stays empty and the call does
        // not fail.
        if (parent != null && await Permission(parent, "Oku", ct))
        {
            parents = await store.Read(parent, null, ct);
        }
        return new { mode = m, demo = false, rows, version = store.Version(m, rows),
            parents,
            permissions = new { add = await Permission(m, "Ekle", ct),
            update = await Permission(m, "Duzenle", ct),
            delete = await Permission(m, "Cikar", ct) } };
    }

    internal async Task<object> Write(string kind, string? version,
        GeographyChange[]? rows, int? deleteId, bool defaults, CancellationToken ct)
    {
        var m = GeographyRules.Mode(kind);
        // Only the read right is demanded up front. Add, update and delete rights are checked
        // through the callback inside the store.
        await Demand(m, "Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        // A mode marked Company is rejected when defaults are requested.
        if (defaults && m.Company)
        {
            throw new ArgumentException("Mahalle için standart oluşturma komutu yok.");
        }
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var system = menu.SistemBaglantisiOlustur();
        if (defaults)
        {
            var file = Path.Combine(environment.ContentRootPath, "Configuration",
                "geography-defaults.json");
            var assets = JsonSerializer.Deserialize<Dictionary<string,
                Dictionary<string, JsonElement>[]>>(await File.ReadAllTextAsync(file, ct));
            // This callback receives a program code, so the defaults step can demand rights on
            // programs other than m.Program.
            await Store(connection).Defaults(m, version, assets!,
                menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName,
                (tx, prog, fld) => ErpProgramAuthorization.Demand(connection, tx,
                    system.Database, menu.AktifKullanici!.Id, menu.SirketNo,
                    prog, fld, settings.CommandTimeoutSeconds, ct), ct);
        }
        else
        {
            // Unlike the defaults path, this callback always checks against m.Program.
            await Store(connection).Mutate(m, version, rows, deleteId,
                menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName,
                (tx, fld) => ErpProgramAuthorization.Demand(connection, tx,
                    system.Database, menu.AktifKullanici!.Id, menu.SirketNo,
                    m.Program, fld, settings.CommandTimeoutSeconds, ct), ct);
        }
        return new { ok = true };
    }
}
