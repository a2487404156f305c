/*
 * Gates currency type operations behind demo mode and permission checks, then opens the company
 * connection for CurrencyTypeStore. List returns the rows, a version hash and per-action
 * permission flags. Write sends that version back to the store, along with a callback that
 * re-checks program authorization inside the store's transaction. Scope places the active user,
 * company and company number in the hash, so a version taken under another user or company will
 * not match.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
 using System.Data;
using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace BrivoVel.Server;
internal sealed class CurrencyTypeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    private readonly FormMenu _menu = menu;
    private readonly ErpIdentityService _identities = identities;
    private readonly ErpDatabaseSettings _settings = settings;
    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true.
    /// </summary>
    private bool Demo => !_settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    private string Scope => $"{_menu.AktifKullanici!.Id}:{_menu.AktifSirket!.Id}:{_menu.SirketNo}:currency-types";
    private async Task<bool> Permission(string field, CancellationToken ct)
    {
        // In demo mode only "Oku" is granted, without loading the menu or checking identities.
        // List therefore works there and every other field is refused.
        if (Demo) return field == "Oku";
        // The menu must be loaded before reading the active user. The user must also be allowed
        // the company number before the field is checked under "4-1-8".
        await _menu.YukleAsync(ct);
        var user = _menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await _identities.CustomerPermission(user, field, ct, "4-1-8"); }
    private async Task Demand(string field, CancellationToken ct) { if (!await Permission(field, ct)) throw new ErpAccessDeniedException(); }
    private CurrencyTypeStore Store(SqlConnection c) => new(c, _menu.SirketNo, _settings.CommandTimeoutSeconds, Scope);
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku", ct);
        // The demo response carries no version, and Write refuses demo mode anyway.
        if (Demo) return new { demo = true, reason = "", customers = Array.Empty<object>(), permissions = new { add = false, edit = false, remove = false } };
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c);
        var rows = await store.Read(null, ct);
        return new { demo = false, customers = rows, version = store.Version(rows),
            permissions = new { add = await Permission("Ekle", ct), edit = await Permission("Duzenle", ct), remove = await Permission("Cikar", ct) } };
    }
    internal async Task<object> Write(string version, CurrencyTypeChange[]? rows, int? id, bool reset, CancellationToken ct)
    {
        await Demand("Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var system = _menu.SistemBaglantisiOlustur();
        // Only the system connection's Database name is passed to authorization, which runs on the
        // company connection inside the store's transaction.
        await Store(c).Mutate(version, rows, id, reset, _menu.AktifKullanici!.Id, _menu.AktifKullanici.DisplayName,
            (tx, field) => ErpProgramAuthorization.Demand(c, tx, system.Database, _menu.AktifKullanici!.Id, _menu.SirketNo, "4-1-8", field, _settings.CommandTimeoutSeconds, ct), ct);
        return new { success = true };
    }
}
