/*
 * Serves sales and purchase condition records to callers, gating every operation on ERP
 * permissions before handing the work to SalesConditionStore over a company SQL connection. Each
 * public method first demands the "Oku" right and, where needed, a more specific one, then either
 * returns an empty or fixed demo result or opens a fresh company connection for the store call.
 * The Mode value, Sales by default or Purchasing through ForPurchase, travels into both the
 * permission check and the store, so one class serves both kinds of condition. Menu state, meaning
 * the active user and the company number, is loaded during the permission check and read by the
 * later steps.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class SalesConditionService
{
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration config;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment;

    /// <summary>
    /// Every instance built here runs in Sales mode; only ForPurchase produces a Purchasing one.
    /// </summary>
    public SalesConditionService(FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        Microsoft.Extensions.Configuration.IConfiguration config,
        Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.config = config;
        this.environment = environment;
        this.Mode = ConditionMode.Sales;
    }

    // Alış koşulu satış hizmetinin bütün koruma/geri çağrılarını satın alma olarak kurar.
    private ConditionMode Mode { get; init; }

    /// <summary>
    /// Shares the same dependencies but sets Mode through the init accessor, so the purchase copy
    /// differs only in program and approval column.
    /// </summary>
    internal SalesConditionService ForPurchase() => new(this.menu, this.identities, this.settings,
        this.config, this.environment) { Mode = ConditionMode.Purchasing };

    /// <summary>
    /// Demo mode is on when the database settings are not configured, or when the
    /// Platform:ForceDemo setting is true even though they are.
    /// </summary>
    private bool Demo => !this.settings.Configured || this.config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// In demo mode only "Oku" is granted, so add, edit and remove report false. Otherwise the menu
    /// is loaded, company access failure throws rather than returning false, and the answer comes
    /// from the mode's program.
    /// </summary>
    private async Task<bool> Permission(string operation, CancellationToken ct)
    {
        if (this.Demo)
        {
            return operation == "Oku";
        }

        await this.menu.YukleAsync(ct);
        if (!await this.identities.CanUseCompanyAsync(this.menu.AktifKullanici, this.menu.SirketNo, ct))
        {
            throw new ErpAccessDeniedException();
        }

        return await this.identities.CustomerPermission(this.menu.AktifKullanici, operation, ct, this.Mode.Program);
    }

    private async Task Demand(string operation, CancellationToken ct)
    {
        // Both rights are required, so "Oku" always acts as a base right. Each Permission call
        // reloads the menu, which means every Demand loads it twice.
        if (!await this.Permission("Oku", ct) || !await this.Permission(operation, ct))
        {
            throw new ErpAccessDeniedException();
        }
    }

    private void Verify()
    {
    }

    /// <summary>
    /// Decimals become invariant-culture strings that keep their scale, so 12.50m is sent as
    /// "12.50" rather than as a number that might lose its trailing zero.
    /// </summary>
    private static Dictionary<string, object?> Exact(Dictionary<string, object?> row) =>
        row.ToDictionary(p => p.Key, p => p.Value is decimal value ? value.ToString(CultureInfo.InvariantCulture) : p.Value);

    /// <summary>
    /// Only Save passes a department; every other caller leaves it null.
    /// </summary>
    private SalesConditionStore Store(SqlConnection connection, string? department = null) =>
        new(connection, this.menu.SirketNo, this.menu.AktifKullanici.Id, this.menu.AktifKullanici.DisplayName,
            this.settings.CommandTimeoutSeconds, this.Verify, department, this.Mode);

    /// <summary>
    /// Reads the user's active department from the system database and keeps it only if the company
    /// defines that code and the user holds an enabled right for it. An admin falls back to the
    /// lowest department code, and anyone else gets a 403.
    /// </summary>
    private async Task<string> Department(SqlConnection companyConnection, CancellationToken ct)
    {
        using var system = this.menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        using var actor = new SqlCommand("SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id", system)
        {
            CommandTimeout = this.settings.CommandTimeoutSeconds
        };
        actor.Parameters.AddWithValue("@id", this.menu.AktifKullanici.Id);
        string current = Convert.ToString(await actor.ExecuteScalarAsync(ct)) ?? "";
        var departments = await SqlRowReader.Read(companyConnection, null,
            "SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",
            this.settings.CommandTimeoutSeconds, ct, ("@company", this.menu.SirketNo));
        // Reuses the command that already carries @id, so only the company and department
        // parameters are added here.
        actor.CommandText = "SELECT COUNT(*) FROM dbo.KullaniciBolumYetki WHERE KullaniciId=@id AND SirketNo=@company AND BolumNo=@department AND YetkiVar=1";
        actor.Parameters.AddWithValue("@company", this.menu.SirketNo);
        actor.Parameters.AddWithValue("@department", current);
        if (departments.Any(d => Convert.ToString(d["BolumKodu"]) == current) &&
            Convert.ToInt32(await actor.ExecuteScalarAsync(ct)) > 0)
        {
            return current;
        }

        if (this.menu.AktifKullanici.Admin && departments.Count > 0)
        {
            return Convert.ToString(departments[0]["BolumKodu"])!;
        }

        throw new CardRuleException("Şirket bölüm yetkiniz yok veya aktif bölüm tanımlanmamış.", 403);
    }

    private async Task<bool> Approval(CancellationToken ct)
    {
        if (this.Demo)
        {
            return false;
        }

        using var connection = this.menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The column comes from the mode, so sales and purchasing approval rights are read from
        // different fields of the same user row. A null or DBNull value counts as no approval.
        using var query = new SqlCommand("SELECT [" + this.Mode.ApprovalField + "] FROM dbo.Kullanicilar WHERE ID=@id", connection)
        {
            CommandTimeout = this.settings.CommandTimeoutSeconds
        };
        query.Parameters.AddWithValue("@id", this.menu.AktifKullanici.Id);
        var value = await query.ExecuteScalarAsync(ct);
        return value is not null and not DBNull && Convert.ToBoolean(value);
    }

    internal async Task<object> List(CancellationToken ct)
    {
        await this.Demand("Oku", ct);
        List<Dictionary<string, object?>> rows = new();
        // In demo mode rows stay empty, but the flags below are still computed and all come out
        // false.
        if (!this.Demo)
        {
            using var connection = this.menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            rows = await this.Store(connection).List(ct);
        }

        var demo = this.Demo;
        var add = await this.Permission("Ekle", ct);
        var edit = await this.Permission("Duzenle", ct);
        var remove = await this.Permission("Cikar", ct);
        var approve = await this.Approval(ct);
        return new
        {
            rows,
            demo,
            applications = SalesConditionRules.ApplicationNames,
            materials = SalesConditionRules.MaterialNames,
            customers = SalesConditionRules.CustomerNames,
            permissions = new { add, edit, remove, approve }
        };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        await this.Demand("Oku", ct);
        if (id <= 0)
        {
            throw new CardRuleException("Koşul seçin.", 400);
        }

        if (this.Demo)
        {
            throw new CardRuleException("Örnek ortamda koşul kaydı bulunmuyor.", 404);
        }

        using var connection = this.menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Loads the header, lines, customers and version inside one serializable transaction so
        // they are read as a consistent set, then commits before any reshaping.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        var graph = await this.Store(connection).Open(id, transaction, ct);
        await transaction.CommitAsync(ct);
        // Lines with a missing or non-positive URUNLOGREF are dropped, and the rest collapse to
        // one row per product. The last row is the base, and ISK1 to ISK6 and ALTSINIR take the
        // group maximum, with nulls ignored. For example, ISK1 values of 5 and 7.5 give 7.5.
        var lines = graph.Lines
            .Where(r => Convert.ToInt32(r.GetValueOrDefault("URUNLOGREF") ?? 0) > 0)
            .GroupBy(r => Convert.ToInt32(r.GetValueOrDefault("URUNLOGREF") ?? 0))
            .Select(g =>
            {
                var line = new Dictionary<string, object?>(g.Last());
                foreach (var field in Enumerable.Range(1, 6).Select(i => "ISK" + i).Append("ALTSINIR"))
                {
                    line[field] = g.Max(r => r.GetValueOrDefault(field) is { } value ? Convert.ToDecimal(value) : (decimal?)null);
                }
                return Exact(line);
            })
            .ToArray();
        return new
        {
            header = Exact(graph.Header),
            lines,
            customers = graph.Customers,
            excluded = graph.Excluded,
            version = graph.Version
        };
    }

    internal async Task<object> Save(SalesConditionInput input, CancellationToken ct)
    {
        // An Id of 0 means a new record and needs "Ekle"; any other Id needs "Duzenle". The
        // permission check runs before the demo refusal.
        await this.Demand(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        if (this.Demo)
        {
            throw new CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        }

        using var connection = this.menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        string department = await this.Department(connection, ct);
        int id = await this.Store(connection, department).Save(input, ct);
        // Returns the saved record in the same shape as Open, which repeats the read permission
        // check.
        return await this.Open(id, ct);
    }

    internal async Task<object> Action(SalesConditionAction input, CancellationToken ct)
    {
        // Only delete needs "Cikar"; approve and unapprove need just "Oku" here plus the approval
        // flag below. An unknown action is rejected only after this check passes.
        await this.Demand(input.Action == "delete" ? "Cikar" : "Oku", ct);
        if (input.Action is not ("delete" or "approve" or "unapprove"))
        {
            throw new CardRuleException("Koşul işlemi geçersiz.", 400);
        }

        // Approval is always false in demo mode, so approve and unapprove in demo fail with access
        // denied before reaching the 409 below, while delete gets the 409.
        if (input.Action != "delete" && !await this.Approval(ct))
        {
            throw new ErpAccessDeniedException();
        }

        if (this.Demo)
        {
            throw new CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        }

        using var connection = this.menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The caller's version is passed along with the id, so the store can compare it against
        // the current record.
        await this.Store(connection).Mutate(input.Id, input.Version, input.Action, ct);
        return new { id = input.Id };
    }

    internal async Task<object> Lookup(bool customer, int field, CancellationToken ct)
    {
        await this.Demand("Oku", ct);
        if (this.Demo)
        {
            return new { rows = Array.Empty<object>() };
        }

        using var connection = this.menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await this.Store(connection).Lookup(customer, field, ct);
        return new { rows };
    }

    internal async Task<object> Groups(int field, CancellationToken ct)
    {
        await this.Demand("Oku", ct);
        if (this.Demo)
        {
            return new { rows = Array.Empty<object>() };
        }

        using var connection = this.menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await this.Store(connection).Groups(field, ct);
        return new { rows };
    }

    internal async Task<object> Materials(string search, int field, string group, bool entered, int id, CancellationToken ct)
    {
        await this.Demand("Oku", ct);
        if (this.Demo)
        {
            return new { rows = Array.Empty<object>() };
        }

        using var connection = this.menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Null search and group values become empty strings before reaching the store.
        var rows = await this.Store(connection).Materials(search ?? "", field, group ?? "", entered, id, ct);
        return new { rows };
    }

    internal async Task<object> Conflicts(SalesConditionInput input, CancellationToken ct)
    {
        await this.Demand("Oku", ct);
        if (this.Demo)
        {
            return new { rows = Array.Empty<object>() };
        }

        using var connection = this.menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await this.Store(connection).Conflicts(input, ct);
        return new { rows };
    }
}
