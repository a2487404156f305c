/*
 * Keeps one JSON preferences document per active user and company in the SystemDb table
 * dbo.WebPreferences, guarded by a revision number for optimistic concurrency. Read loads and
 * caches a snapshot; in demo mode, or when the table is absent, the snapshot is marked
 * unavailable. Every writer ends in SaveCore, which checks scope and revision inside a
 * serializable transaction, upserts the JSON, adds an audit row and caches the new snapshot. The
 * single-field savers merge one value into the current snapshot, and two of them re-read and retry
 * after a revision conflict. Map exposes GET and POST endpoints, and Result turns the exceptions
 * into HTTP responses.
 */
using System.Data;
using System.Text.Json;
using BrivoVel.Application;
using BrivoVel.Application.PreAccounting;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class WebPreferencesStore(FormMenu menu,
        ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    private readonly FormMenu menu = menu;
    private readonly ErpDatabaseSettings settings = settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration = configuration;
    /// <summary>
    /// Web defaults give camelCase, case-insensitive names, and unknown members are refused. Stored
    /// JSON with an unrecognised property therefore throws JsonException in Read, which Result
    /// reports as 409.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Cached snapshot: Read returns it without querying, SaveCore replaces it, and the retry loops
    /// clear it to force a fresh database read.
    /// </summary>
    private PreferencesSnapshot? loaded;

    /// <summary>
    /// A missing ForceDemo key reads as false, so demo mode needs either unconfigured settings or
    /// the flag set explicitly.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    internal async Task<PreferencesSnapshot> Read(CancellationToken ct)
    {
        // Any cached snapshot is returned as is, including a demo or unavailable one.
        if (loaded != null)
            return loaded;
        if (Demo)
            return loaded = new(false, null, 0, new ErpPreferences(true, false, true, true, true, true, true, true, true,
                null, false, false, null), "Örnek ortam: ayarlar kaydedilemez.");
        // The connection and Scope are taken only after YukleAsync has run.
        await menu.YukleAsync(ct);
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        try
        {
            using var command = Command(connection);
            command.CommandText = "SELECT PreferencesJson,Revision FROM dbo.WebPreferences WHERE KullaniciId=@user AND SirketId=@company";
            using var reader = await command.ExecuteReaderAsync(ct);
            // No row yet gives an available snapshot at revision 0 with defaults. SaveCore also
            // reads a missing row as revision 0, so the first save passes the check and inserts.
            if (!await reader.ReadAsync(ct))
                return loaded = new(true, Scope, 0, new ErpPreferences(true, false, true, true, true, true, true, true, true, null, false, false, null), null);
            // Stored JSON "null" deserializes to null and is rejected as an ArgumentException,
            // which becomes a 400.
            return loaded = new(true, Scope, reader.GetInt64(1), JsonSerializer.Deserialize<ErpPreferences>(
                reader.GetString(0), Json) ?? throw new ArgumentException("Ayar kaydı geçersiz."), null);
        }
        catch (SqlException exception) when (exception.Number == 208)
        {
            return loaded = new(false, Scope, 0, new ErpPreferences(true, false, true, true, true, true, true, true,
                                true, null, false, false, null), "SystemDb için 008-WebPreferences.sql kurulumu gerekli.");
        }
    }

    /// <summary>
    /// For example, user 7 in company 3 gives "7:3". Clients send this back, and SaveCore refuses a
    /// save whose scope differs.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";

    internal async Task<PreferencesSnapshot> Save(PreferencesSave input, CancellationToken ct)
    {
        if (input.Values == null || input.Revision < 0)
            throw new ArgumentException("Ayarlar geçersiz.");
        if (input.Values.BandMenu != null)
        {
            // Each item needs a known kind, a non-blank name of up to 250 characters, and a
            // non-null code and module id of up to 100.
            if (input.Values.BandMenu.Count > 10)
                throw new ArgumentException("Bant menü en fazla 10 öğe içerebilir.");
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (var item in input.Values.BandMenu)
            {
                if (item == null || item.Kind is not ("module" or "folder" or "item") ||
                    string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 250 ||
                    item.Code == null || item.Code.Length > 100 || item.ModuleId == null || item.ModuleId.Length > 100)
                    throw new ArgumentException("Bant menü öğesi geçersiz.");
                // Items are identified by code, modules and folders by module id plus name:
                // "item:C1" or "folder:m1:Stock". Duplicates compare ordinally.
                var key = item.Kind + ":" + (item.Kind == "item" ? item.Code : item.ModuleId + ":" + item.Name);
                if (!names.Add(key))
                    throw new ArgumentException("Bant menüde aynı öğe tekrarlanamaz.");
            }
        }
        return await SaveCore(input, ct);
    }
    internal async Task<PreferencesSnapshot> SaveInflationPeriod(string year, string month, CancellationToken ct)
    {
        if (year is null || month is null || year.Length > 20 || month.Length > 20)
            throw new ArgumentException("Yıl/ay tercihi geçersiz.");
        // This may be the cached snapshot, so its revision can be stale; a resulting 409 is not
        // retried here.
        var current = await Read(ct);
        if (!current.Available)
            throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
        return await SaveCore(new(current.Values with { InflationYear = year, InflationMonth = month }, current.Revision, current.Scope), ct);
    }
    internal async Task<PreferencesSnapshot> SaveReportFilter(string key, JsonElement values, CancellationToken ct)
    {
        if (key.Length > 100 || (!key.StartsWith("nostalgic-report:", StringComparison.Ordinal) &&
            key != "purchase-console:warehouses") ||
            values.ValueKind != JsonValueKind.Object || values.GetRawText().Length > 50000)
            throw new ArgumentException("Rapor filtre hafızası geçersiz.");
        // The filter lets 409s through only while attempt is 0 or 1, so there are at most three
        // tries and the third conflict reaches the caller.
        for (int attempt = 0; ; attempt++)
        {
            // Clearing the cache makes Read fetch the revision now in the database.
            loaded = null;
            var current = await Read(ct);
            if (!current.Available)
                throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
            // A new dictionary is built, so the cached snapshot's map stays untouched if the save
            // fails.
            var memory = current.Values.ReportFilterMemory?.ToDictionary(p => p.Key, p => p.Value) ?? [];
            // Clone detaches the element from the request's JsonDocument, so it stays valid after
            // that document is disposed.
            memory[key] = values.Clone();
            try
            {
                return await SaveCore(new(current.Values with { ReportFilterMemory = memory }, current.Revision, current.Scope), ct);
            }
            catch (CardRuleException exception) when (exception.Status == 409 && attempt < 2) { }
        }
    }
    internal async Task SaveBrasarelCategory(string category, CancellationToken ct)
    {
        if (category.Length > 100)
            throw new ArgumentException("Kategori kodu geçersiz.");
        // Same three-try conflict retry as SaveReportFilter; break runs only after a successful
        // save.
        for (int attempt = 0; ; attempt++)
        {
            loaded = null;
            var current = await Read(ct);
            if (!current.Available)
                throw new CardRuleException(current.Reason ?? "Ayar deposu kullanılamıyor.", 409);
            try { await SaveCore(new(current.Values with { BrasarelCategory = category }, current.Revision, current.Scope), ct); }
            catch (CardRuleException exception) when (exception.Status == 409 && attempt < 2) { continue; }
            break;
        }
    }
    private async Task<PreferencesSnapshot> SaveCore(PreferencesSave input, CancellationToken ct)
    {
        // The ArgumentException becomes a 400, not the 409 used when reads are unavailable.
        if (Demo)
            throw new ArgumentException("Örnek ortamda ayarlar kaydedilemez.");
        await menu.YukleAsync(ct);
        if (input.Scope != Scope)
            throw new ErpAccessDeniedException();
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation plus UPDLOCK,HOLDLOCK holds the row, or the missing key range,
        // until commit. The compare-and-write cannot interleave with another save for the same
        // user and company.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var command = Command(connection);
        command.Transaction = transaction;
        command.CommandText = "SELECT Revision FROM dbo.WebPreferences WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketId=@company";
        // With no row, ExecuteScalarAsync returns null, so revision is 0.
        var revision = Convert.ToInt64(await command.ExecuteScalarAsync(ct) ?? 0L);
        // The retry loops catch this 409.
        if (revision != input.Revision)
            throw new CardRuleException("Ayarlar başka bir sekmede değişti. Yenileyip tekrar deneyin.", 409);
        // Size -1 maps to nvarchar(max).
        command.Parameters.Add("@json", SqlDbType.NVarChar, -1).Value = JsonSerializer.Serialize(input.Values, Json);
        command.Parameters.Add("@revision", SqlDbType.BigInt).Value = revision + 1;
        var name = menu.AktifKullanici.DisplayName;
        // 230 characters plus the 10-character suffix stays within the 250-character parameter.
        command.Parameters.Add("@name", SqlDbType.NVarChar, 250).Value = (name.Length > 230 ? name[..230] : name) + " · Web App";
        // The INSERT without a column list depends on the table's column order. An audit row is
        // written on every save, whether it updated or inserted.
        command.CommandText = "UPDATE dbo.WebPreferences SET PreferencesJson=@json,Revision=@revision,Kaynak=N'Web App'," +
            "DuzeltenKullaniciAdiSoyadi=@name,GuncellenmeZamaniUtc=SYSUTCDATETIME() WHERE KullaniciId=@user AND SirketId=@company; " +
            "IF @@ROWCOUNT=0 INSERT dbo.WebPreferences VALUES(@user,@company,@json,@revision,N'Web App',@name,SYSUTCDATETIME()); " +
            "INSERT dbo.WebPreferencesAudit(KullaniciId,SirketId,Revision,Kaynak,KullaniciAdiSoyadi,TarihUtc) VALUES(@user,@company,@revision,N'Web App',@name,SYSUTCDATETIME());";
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
        // The cache now holds exactly what was written, at the new revision.
        return loaded = new(true, Scope, revision + 1, input.Values, null);
    }
    internal async Task SaveReminder(string key, ReminderPreference value, long revision,
            string scope, CancellationToken ct)
    {
        // The client's scope and revision are checked against the possibly cached snapshot here,
        // and again against the database in SaveCore; no retry is made.
        var current = await Read(ct);
        if (!current.Available)
            throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409);
        if (current.Scope != scope || current.Revision != revision)
            throw new CardRuleException("Anımsatmalar başka bir sekmede değişti. Yenileyip tekrar deneyin.", 409);
        // A copy, so a failed save leaves the cached reminders unchanged.
        var states = current.Values.ReminderStates?.ToDictionary(p => p.Key, p => p.Value) ?? [];
        states[key] = value;
        await SaveCore(new(current.Values with { ReminderStates = states }, revision, scope), ct);
    }

    private SqlCommand Command(SqlConnection c)
    {
        // Every command is bound to the active user and company ids, so each query and write stays
        // within the current scope.
        var command = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.Add("@user", SqlDbType.Int).Value = menu.AktifKullanici.Id;
        command.Parameters.Add("@company", SqlDbType.Int).Value = menu.AktifSirket.Id;
        return command;
    }

    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // Only full read and full save are routed here.
        app.MapGet("/api/preferences", (WebPreferencesStore store, CancellationToken ct) =>
            Result(async () => await store.Read(ct)));
        app.MapPost("/api/preferences", (PreferencesSave input, WebPreferencesStore store, CancellationToken ct) =>
            Result(async () => await store.Save(input, ct)));
    }

    /// <summary>
    /// Maps access denial to 403, a missing company to 409, CardRuleException to its own status,
    /// ArgumentException to 400, JSON errors to 409 and SQL errors to 503. Other exceptions
    /// propagate.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<PreferencesSnapshot>> action)
    {
        try { return Microsoft.AspNetCore.Http.Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.StatusCode(403); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (CardRuleException exception) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: exception.Status, detail: exception.Message); }
        catch (ArgumentException exception) { return Microsoft.AspNetCore.Http.Results.BadRequest(new { exception.Message }); }
        catch (JsonException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Saklanan ayarlar okunamadı."); }
        catch (SqlException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 503, detail: "Ayar kaydına erişilemiyor. SystemDb ayar tablolarını kontrol edin."); }
    }
}
/// <summary>
/// Overriding ToString keeps Proof out of logs and string interpolation of this record.
/// </summary>
internal sealed record WebPublicIpSubmission(string Proof)
{
    public override string ToString() => "Web App public IP proof (hidden)";
}
