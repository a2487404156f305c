/*
 * Serves the number-template screen for the active user and company: listing templates with
 * previews, saving, deleting, renumbering records and loading catalog defaults. Every operation
 * except a demo List first calls Demand, which loads the menu state and checks rights. The write
 * operations then compare the client's scope token with Scope, so a request from a changed session
 * is refused. Template rows go through a NumberTemplateStore built on a company connection, the
 * user list comes from the system connection, and the JSON catalog supplies module lists and
 * defaults.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class NumberTemplateService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
{
    /// <summary>
    /// Demo holds when the database settings are not configured or Platform:ForceDemo is true, and
    /// Demand refuses every operation in that case.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The client sends this token back. For user 4 in company 2 it is "4:2:number-templates", so
    /// switching either the user or the company makes CheckScope fail with 409.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:number-templates";
    private System.Text.Json.JsonElement Catalog()
    {
        // The catalog file is read and parsed on each call, and Clone lets the returned element
        // outlive the disposed document.
        using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(env.ContentRootPath, "Configuration", "number-templates.json")));
        return document.RootElement.Clone();
    }
    private async Task<bool> Permission(string field, CancellationToken ct) =>
        await identities.CustomerPermission(menu.AktifKullanici!, field, ct, "99-004");
    private async Task Demand(string field, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        // YukleAsync loads the active user and company, so Scope and CheckScope are only
        // meaningful once Demand has run.
        await menu.YukleAsync(ct);
        // Passing requires access to the company, the read right, and the requested right on the
        // "99-004" program.
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici ?? throw new ErpAccessDeniedException(), menu.SirketNo, ct)
            || !await Permission("Oku", ct) || !await Permission(field, ct)) throw new ErpAccessDeniedException();
    }
    private NumberTemplateStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds);
    internal async Task<object> List(string mode, CancellationToken ct)
    {
        // An exception from this mode check stops the request before the catalog or any database
        // is touched.
        NumberTemplateRules.Table(mode);
        var catalog = Catalog();
        if (Demo) return new { demo = true, rows = Array.Empty<object>(), modules = catalog.GetProperty(mode == "dynamic" ? "dynamicModules" : "modules"), users = Array.Empty<object>(), scope = "demo", permissions = new { create = false, edit = false, delete = false }, message = "Örnek ortamda numara şablonları değiştirilmez." };
        await Demand("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c).List(mode, null, ct);
        foreach (var row in rows) {
            row["version"] = CardRecordValues.Version(row);
            // A missing counter or length counts as 0. A pattern that throws ArgumentException
            // shows a marker text for that row instead of failing the whole list.
            try { row["preview"] = ErpNumberPattern.Next(Convert.ToString(row["Onek"]), Convert.ToInt32(row["No"] is DBNull ? 0 : row["No"]), Convert.ToInt32(row["Uzunluk"] is DBNull ? 0 : row["Uzunluk"])); }
            catch (ArgumentException) { row["preview"] = "Geçersiz şablon"; }
        }
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var users = await SqlRowReader.Read(system, null, "SELECT ID id,KullaniciAdi name FROM dbo.Kullanicilar ORDER BY KullaniciAdi", settings.CommandTimeoutSeconds, ct);
        // The create, edit and delete flags are the user's own rights, so the screen can hide
        // actions that Demand would refuse.
        return new { demo = false, rows, modules = catalog.GetProperty(mode == "dynamic" ? "dynamicModules" : "modules"), users, scope = Scope, permissions = new { create = await Permission("Ekle", ct), edit = await Permission("Duzenle", ct), delete = await Permission("Cikar", ct) } };
    }
    private void CheckScope(string scope) { if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409); }
    internal async Task<object> Save(NumberTemplateSave input, CancellationToken ct)
    {
        // A new template (Id 0) needs the add right, and an existing one needs the edit right.
        await Demand(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        CheckScope(input.Scope);
        // A default user given as a positive id must match exactly one system user, and an id of 0
        // or less skips the lookup.
        if (input.UserId > 0) {
            await using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            if ((await SqlRowReader.Read(system, null, "SELECT ID FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", input.UserId))).Count != 1)
                throw new ArgumentException("Öndeğer kullanıcı bulunamadı.");
        }
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { ok = true, id = await Store(c).Save(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct) };
    }
    internal async Task<object> Delete(NumberTemplateCommand input, CancellationToken ct)
    {
        await Demand("Cikar", ct);
        CheckScope(input.Scope);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c).Delete(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }
    internal async Task<object> Renumber(NumberTemplateCommand input, CancellationToken ct)
    {
        await Demand("Duzenle", ct);
        CheckScope(input.Scope);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        int module;
        // store.Row takes a transaction, so a short one is opened just to read the module and is
        // then rolled back. This leaves the connection free for the serializable transaction that
        // Run begins.
        await using (var tx = c.BeginTransaction()) { module = Convert.ToInt32((await store.Row(input.Mode, input.Id, tx, ct))["ModulNo"]); tx.Rollback(); }
        // Only modules 11 and 7 map to a program code, and any other module is rejected with 400
        // before Run starts.
        var program = module == 11 ? "13-2-1" : module == 7 ? "4-2-3" : throw new ArgumentException("Bu modülde yeniden numaralama desteklenmiyor.");
        // Renumbering also needs the edit right on that program, and the customer access returned
        // for it decides which departments Run may touch.
        if (!await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, program)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(menu.AktifKullanici!, menu.SirketNo, ct, program);
        int count;
        count = await NumberTemplateRenumbering.Run(c, store, input, menu.SirketNo, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, access, settings.CommandTimeoutSeconds, ct);
        return new { ok = true, count };
    }
    internal async Task<object> Defaults(NumberTemplateCommand input, CancellationToken ct)
    {
        await Demand("Ekle", ct);
        // Reset additionally requires the edit right, so loading defaults without a reset needs
        // only the add right.
        if (input.Reset) await Demand("Duzenle", ct);
        CheckScope(input.Scope);
        // Defaults are written only for standard-mode templates, taken from the catalog's
        // "defaults" section.
        if (input.Mode != "standard") throw new ArgumentException("Standart şablon modu gereklidir.");
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c).Defaults(Catalog().GetProperty("defaults"), input.Reset, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }
}
