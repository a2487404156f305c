/*
 * Serves the salesperson cards for the active user and company. Every action first checks
 * permissions per operation (read, insert, edit, remove). Open and DeleteCard hand out a scope
 * string and a version. Save and Delete reject a scope that no longer matches the current user and
 * company. In demo mode List returns empty data and no rights, and the other actions are refused.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SalespersonService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Demo mode applies when no database is configured or when Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The scope ties an open card to the user id and company id. A stale card from another session
    /// fails the check in Save and Delete.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:salespersons";
    /// <summary>
    /// Returns true for an admin who may use the company. Otherwise the answer comes from the first
    /// KullaniciYetkileri row for program "2-1-2": the group's row if GroupId is positive, else the
    /// user's own row. The operation names the column read, and only a literal true counts. It is
    /// always false in demo mode.
    /// </summary>
    private async Task<bool> Permission(string operation, CancellationToken ct)
    {
        if (Demo) return false;
        // The menu is loaded first so AktifKullanici and SirketNo reflect the current session.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        if (user.Admin) return true;
        await using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null, "SELECT TOP(1) [" + operation + "] allowed FROM dbo.KullaniciYetkileri WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id", settings.CommandTimeoutSeconds, ct, ("@program", "2-1-2"), ("@group", user.GroupId ?? 0), ("@user", user.Id));
        return rows.Count == 1 && rows[0]["allowed"] is true;
    }
    private async Task Demand(string operation, CancellationToken ct)
    {
        if (!await Permission(operation, ct)) throw new ErpAccessDeniedException();
    }
    private SalespersonStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds);
    internal async Task<object> List(CancellationToken ct)
    {
        if (Demo)
            return new
            {
                demo = true,
                rows = Array.Empty<object>(),
                fields = SalespersonRules.Fields,
                permissions = new
                {
                    update = false,
                    insert = false,
                    delete = false
                },
                message = "Örnek ortamda Satış Tems(Plasiyer) kayıtları değiştirilmez."
            };
        await Demand("Oku", ct);

        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await Store(connection).List(ct);
        // Editing needs both Duzenle and Ekle, matching Save, which demands Ekle for every save.
        var update = await Permission("Duzenle", ct) && await Permission("Ekle", ct);
        var insert = await Permission("Ekle", ct);
        var delete = await Permission("Cikar", ct);

        return new
        {
            demo = false,
            rows,
            fields = SalespersonRules.Fields,
            permissions = new
            {
                update,
                insert,
                delete
            }
        };
    }
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // Id 0 opens a blank new card and needs Ekle. A positive id needs Duzenle.
        if (id < 0) throw new ArgumentException("Satış Tems(Plasiyer) seçin.");
        await Demand("Oku", ct);
        await Demand(id == 0 ? "Ekle" : "Duzenle", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = Store(connection);
        var values = id == 0
            ? SalespersonRules.Fields.ToDictionary(f => f.Key, f => (object?)(f.Kind == "boolean" ? false : f.Kind == "integer" ? 0 : f.Kind == "lookup" ? null : ""))
            : await store.Row(id, null, ct);
        return new
        {
            id,
            scope = Scope,
            version = CardRecordValues.Version(values),
            values = CardRecordValues.Text(values),
            fields = SalespersonRules.Fields,
            choices = (await store.List(ct)).Select(r => new
            {
                value = r["id"],
                code = r["Kodu"],
                label = r["Adi"]
            })
        };
    }
    internal async Task<object> Save(SalespersonSave input, CancellationToken ct)
    {
        // Input is parsed before any permission check.
        var values = SalespersonRules.Parse(input);
        await Demand("Oku", ct);
        if (input.Id > 0) await Demand("Duzenle", ct);
        await Demand("Ekle", ct);
        // A changed user or company since Open rejects the save with a CardRuleException.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Kaydı yeniden açın.");
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { saved = true, id = await Store(connection).Save(input, values, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct) };
    }
    internal async Task<object> DeleteCard(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Satış Tems(Plasiyer) seçin.");
        await Demand("Oku", ct);
        await Demand("Cikar", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var row = await Store(connection).Row(id, null, ct);
        // The version and scope returned here are what the POST delete sends back.
        return new { id, scope = Scope, version = CardRecordValues.Version(row), code = row["Kodu"], name = row["Adi"] };
    }
    internal async Task<object> Delete(SalespersonDelete input, CancellationToken ct)
    {
        if (input.Id <= 0) throw new ArgumentException("Satış Tems(Plasiyer) seçin.");
        await Demand("Oku", ct);
        await Demand("Cikar", ct);
        // As in Save, a mismatched scope is rejected before any connection is opened.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yenileyin.");
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await Store(connection).Delete(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { deleted = true };
    }
}
