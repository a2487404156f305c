/*
 * Supplies the option lists, a capped customer search and the report rows for the customer
 * open-accounts screen. Each entry point validates the mode first. In demo state it returns empty
 * or placeholder data without touching the database, and the report is refused with a 409.
 * Otherwise Access loads the menu state and resolves the user's customer access for the mode's
 * program. It then denies non-admin users whose amount fields are closed. Company queries are
 * narrowed by the predicate CustomerOpenAccountsStore.CardScope builds from that access. Read
 * collects rows inside a serializable transaction into a one-table snapshot, which Present
 * reshapes for JSON.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed class CustomerOpenAccountsService
{
    private FormMenu _menu;
    private ErpIdentityService _identities;
    private ErpDatabaseSettings _settings;
    private Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private ReportDataCatalog _catalog;

    public CustomerOpenAccountsService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, ReportDataCatalog catalog)
    {
        _menu = menu;
        _identities = identities;
        _settings = settings;
        _configuration = configuration;
        _catalog = catalog;
    }

    /// <summary>
    /// Single throws unless the snapshot holds exactly one table, which is what Read builds.
    /// Decimal cells become invariant-culture strings, so 1234.5 is sent as "1234.5" whatever the
    /// server culture.
    /// </summary>
    internal static object Present(BrivoVel.Application.ReportDataSnapshot snapshot)
    {
        var rows = System.Linq.Enumerable.Single(snapshot.Tables).Rows;
        var data = snapshot with
        {
            Tables = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(snapshot.Tables, table => table with
            {
                Rows = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(table.Rows, row => System.Linq.Enumerable.ToDictionary(
                    row,
                    p => p.Key,
                    p => p.Value is decimal value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : p.Value)))
            }))
        };
        // The counts and total come from the unconverted rows. A null CariKodu counts as one
        // distinct customer. The total sums KalanTutar for the CariOdemeRaporu member and
        // AcikTutar otherwise, and a missing key reads as null, which Convert.ToDecimal turns into
        // 0.
        return new
        {
            data = data,
            cariSayisi = System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(rows, r => r.GetValueOrDefault("CariKodu")))),
            kayitSayisi = rows.Count,
            kalanToplam = System.Linq.Enumerable.Sum(rows, r => System.Convert.ToDecimal(r.GetValueOrDefault(snapshot.DataMember == "CariOdemeRaporu" ? "KalanTutar" : "AcikTutar"))).ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }
    /// <summary>
    /// A missing Platform:ForceDemo key reads as false, so demo depends only on the database
    /// settings then.
    /// </summary>
    private bool Demo => !_settings.Configured || Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(_configuration, "Platform:ForceDemo");

    internal async Task<CustomerAccess> Access(string mode, CancellationToken ct)
    {
        var kind = CustomerOpenAccountsRules.Type(mode);
        await _menu.YukleAsync(ct);
        // Access is resolved for mode 2 of the rule type, the same catalog mode Read uses to shape
        // its snapshot.
        var access = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, ReportDataCatalog.Mode(2, kind).Program);
        using var connection = _menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var row = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
            _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifKullanici.Id));
        // Access is denied when the user row isn't found exactly once, or when a non-admin has the
        // flag set to true. A null flag does not deny.
        if (row.Count != 1 || (!_menu.AktifKullanici.Admin && (row[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed) && closed))
            throw new ErpAccessDeniedException();
        return access;
    }

    internal async Task<object> Customers(string mode, string? search, CancellationToken ct)
    {
        // A null search counts as length 0, and this check runs before the mode is validated.
        if ((search?.Length ?? 0) > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        CustomerOpenAccountsRules.Type(mode);
        if (Demo) return new { items = Array.Empty<object>() };
        var access = await Access(mode, ct);
        using var connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var q = new SqlCommand { Connection = connection, CommandTimeout = _settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", _menu.SirketNo);
        q.Parameters.AddWithValue("@search", search ?? "");
        // CardScope adds its parameters to this command and returns a SQL predicate, so it must be
        // called on the same command the text is set on.
        var scope = CustomerOpenAccountsStore.CardScope(q, access);
        // An empty search matches every card in scope. Otherwise the text must occur inside the
        // code or the name. At most 101 rows come back, ordered by code and then id.
        q.CommandText = "SELECT TOP(101) CAR.CariId id,CAR.Kodu code,CAR.Adi name FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND (" + scope + ") AND (@search=N'' OR CHARINDEX(@search,CAR.Kodu)>0 OR CHARINDEX(@search,CAR.Adi)>0) ORDER BY CAR.Kodu,CAR.CariId";
        var items = new List<object>();
        using var r = await q.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) items.Add(new { id = r.GetInt32(0), code = r.IsDBNull(1) ? "" : r.GetString(1), name = r.IsDBNull(2) ? "" : r.GetString(2) });
        return new { items };
    }

    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        CustomerOpenAccountsRules.Type(mode);
        if (Demo) return new { demo = true, choices = new Dictionary<string, object>(), useTypes = CustomerCardFields.All.Single(f => f.Key == "KullanimTuru").Options, sectors = CustomerSectorOptions.All, fulfilmentVisible = false };
        var access = await Access(mode, ct);
        using var connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var choices = new Dictionary<string, object>();
        // Each column gets its own command because the scope parameters are bound per command.
        // Column names come only from this fixed list before they are spliced into the SQL.
        foreach (var (key, column) in new[] { ("groups", "GrupKodu"), ("subgroups", "AltGrupKodu"), ("special1", "Ozelkod1"), ("special2", "Ozelkod2"), ("special3", "Ozelkod3"), ("special4", "Ozelkod4"), ("special5", "Ozelkod5") })
        {
            using var q = new SqlCommand();
            q.Connection = connection;
            q.CommandTimeout = _settings.CommandTimeoutSeconds;
            q.Parameters.AddWithValue("@company", _menu.SirketNo);
            var scope = CustomerOpenAccountsStore.CardScope(q, access);
            // Group and subgroup names are looked up in their own tables and fall back to the
            // code. Special codes use the code itself as the name.
            var label = column switch
            {
                "GrupKodu" => "COALESCE((SELECT g.Adi FROM dbo.CariGruplari g WHERE g.SirketKodu=CAR.SirketKodu AND g.GrupKodu=CAR.GrupKodu),CAR.GrupKodu)",
                "AltGrupKodu" => "COALESCE((SELECT g.Adi FROM dbo.CariAltGruplari g WHERE g.SirketKodu=CAR.SirketKodu AND g.AltGrupKodu=CAR.AltGrupKodu),CAR.AltGrupKodu)",
                _ => "CAR.[" + column + "]"
            };
            // Null, empty and whitespace-only codes are left out of the choices.
            q.CommandText = $"SELECT DISTINCT CAR.[{column}] code,{label} name FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND ({scope}) AND NULLIF(LTRIM(RTRIM(CAR.[{column}])),N'') IS NOT NULL ORDER BY code";
            var values = new List<object>();
            using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) values.Add(new { code = r.GetString(0), name = r.IsDBNull(1) ? r.GetString(0) : r.GetString(1) });
            choices[key] = values;
        }
        // The salespeople list is filtered by company only, not by the card scope.
        choices["salespeople"] = await SqlRowReader.Read(connection, null, "SELECT PlasiyerId code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo));
        return new { demo = false, choices, useTypes = CustomerCardFields.All.Single(f => f.Key == "KullanimTuru").Options, sectors = CustomerSectorOptions.All, fulfilmentVisible = await _menu.FiiliGercekBelgeYapisiAsync(ct) };
    }

    internal async Task<BrivoVel.Application.ReportDataSnapshot> Read(CustomerOpenAccountsFilter f, CancellationToken ct)
    {
        CustomerOpenAccountsRules.Validate(f);
        if (Demo) throw new CardRuleException("Örnek ortamda mali rapor üretilmez.", 409);
        var access = await Access(f.Mode, ct);
        // Every requested department must be within the user's access unless access is
        // unrestricted. A null or empty list skips this check.
        if (f.Departments is { Length: > 0 } && !access.Unrestricted && f.Departments.Any(d => !access.Departments.Contains(d))) throw new ErpAccessDeniedException();
        using var connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the store's reads consistent with each other. The commit
        // comes only after the snapshot is built.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await new CustomerOpenAccountsStore(connection, tx, _menu.SirketNo, _settings.CommandTimeoutSeconds, access)
            .Read(f, _menu.AktifKullanici.DisplayName, await _menu.FiiliGercekBelgeYapisiAsync(ct), ct);
        var mode = ReportDataCatalog.Mode(2, CustomerOpenAccountsRules.Type(f.Mode));
        // The snapshot always holds exactly one table, which Present's Single depends on.
        var result = new BrivoVel.Application.ReportDataSnapshot(mode.DataSet, mode.Member, mode.ReportClass, [_catalog.Table(mode.DataSet, mode.Member, rows)]);
        await tx.CommitAsync(ct);
        return result;
    }
}
