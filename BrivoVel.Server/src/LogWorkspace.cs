/*
 * Serves a log workspace over HTTP and reads its rows from a company's ERP database. Each route
 * hands its inputs to LogWorkspaceService and passes the call through Result, which turns known
 * exceptions into HTTP problem responses. SQL errors become 503 responses with text from SqlError.
 * LogWorkspaceStore holds one connection, a company code and a command timeout. Each of its
 * queries goes through Read and returns rows as column-name dictionaries, newest first.
 */
namespace BrivoVel.Server;

using Contracts;
using BrivoVel.Application;

internal static class LogWorkspaceEndpoints
{
    /// <summary>
    /// Registers four routes, where the {mode} segment reaches the service as a plain string; only
    /// the unlock route adds WebLoginAttemptFilter and the "login" rate-limit policy.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/log-workspace/{mode}/options", (string mode, LogWorkspaceService service, CancellationToken ct) => Result(() => service.Options(mode, ct)));
        app.MapPost("/api/log-workspace/navigation/unlock", (LogWorkspaceUnlock input, LogWorkspaceService service, CancellationToken ct) => Result(() => service.Unlock(input, ct))).AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");
        app.MapPost("/api/log-workspace/{mode}/read", (string mode, LogWorkspaceQuery input, LogWorkspaceService service, CancellationToken ct) => Result(() => service.List(mode, input, ct)));
        app.MapPost("/api/log-workspace/{mode}/detail", (string mode, LogWorkspaceDetail input, LogWorkspaceService service, CancellationToken ct) => Result(() => service.Detail(mode, input, ct)));
    }
    /// <summary>
    /// The action is awaited inside the try, so exceptions raised after an await are mapped too.
    /// ArgumentNullException and other ArgumentException subtypes also become 400, and any
    /// exception type not listed here propagates unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new ApiMessage<string>(ex.Message)); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Log ekranı yetkisi veya ek parola doğrulaması bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: 503, detail: SqlError(ex.Number)); }
    }
    /// <summary>
    /// 207 and 208 are SQL Server's invalid column and invalid object errors, and -2 is the client
    /// timeout; any other number, for example 1205, falls to the default text that shows the
    /// number.
    /// </summary>
    internal static string SqlError(int number) => number switch
    {
        207 => "Web App · Log ekranının sorguladığı bir alan veritabanında bulunamadı (SQL 207). Uygulama ile ERP tablo alanlarının uyumu kontrol edilmelidir.",
        208 => "Web App · Bu log ekranı için gereken veritabanı tablosu bulunamadı (SQL 208). Seçili şirketin ERP tablo kurulumu kontrol edilmelidir.",
        -2 => "Web App · Log kayıtları okunurken süre aşıldı. Tarih aralığını daraltıp yeniden deneyin.",
        _ => $"Web App · Log kayıtları okunamadı (SQL {number}). Sorun sürerse bu hata kodunu sistem yöneticinize iletin."
    };
}

internal sealed class LogWorkspaceStore
{
    private readonly Microsoft.Data.SqlClient.SqlConnection connection;
    private readonly string company;
    private readonly int timeout;

    public LogWorkspaceStore(Microsoft.Data.SqlClient.SqlConnection connection, string company, int timeout)
    { this.connection = connection; this.company = company; this.timeout = timeout; }

    /// <summary>
    /// Every store query uses the one connection and the timeout given at construction, with
    /// parameters passed as name/value pairs.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object?)[] values) => SqlRowReader.Read(connection, null, sql, timeout, ct, values);

    /// <summary>
    /// The mode picks the table and its column list, and an unknown mode throws ArgumentException,
    /// which Result reports as 400. Both date bounds are inclusive here, and a user of 0 disables
    /// the user filter.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Classic(string mode, DateTime from, DateTime to, int user, CancellationToken ct)
    {
        var (table, columns) = mode switch {
            "users" => ("Log", "Id,Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,KayitId,Silme,Ekleme,Degistirme"),
            "errors" => ("LogHataBilgi", "Id,Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi"),
            "commerce" => ("LogEticaret", "Id,Tarih,Rapor,KullaniciAdiSoyadi,LogPlatformu,LogTuru"),
            _ => throw new ArgumentException("Geçersiz log türü.")
        };
        // The commerce query ignores the user argument and has no KullaniciId condition.
        if (mode == "commerce") return Read($"SELECT {columns} FROM dbo.[{table}] WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<=@to ORDER BY Tarih DESC,Id DESC", ct, ("@company", company), ("@from", from), ("@to", to));
        // COL_LENGTH returns NULL when dbo.LogHataBilgi has no FormAdi column, so @form records
        // whether that column exists.
        string pre = mode == "errors" ? "DECLARE @form bit=CASE WHEN COL_LENGTH('dbo.LogHataBilgi','FormAdi') IS NULL THEN 0 ELSE 1 END; " : "";
        // The FormAdi query runs through sp_executesql, so the batch still compiles where the
        // column is missing. The fallback returns a NULL FormAdi so both branches yield the same
        // row shape.
        if (mode == "errors") return Read(pre + "IF @form=1 EXEC sp_executesql N'SELECT " + columns + ",FormAdi FROM dbo.LogHataBilgi WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<=@to AND (@user=0 OR KullaniciId=@user) ORDER BY Tarih DESC,Id DESC',N'@company nvarchar(100),@from datetime2,@to datetime2,@user int',@company,@from,@to,@user; ELSE SELECT " + columns + ",CAST(NULL AS nvarchar(250)) FormAdi FROM dbo.LogHataBilgi WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<=@to AND (@user=0 OR KullaniciId=@user) ORDER BY Tarih DESC,Id DESC", ct, ("@company", company), ("@from", from), ("@to", to), ("@user", user));
        return Read($"SELECT {columns} FROM dbo.[{table}] WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<=@to AND (@user=0 OR KullaniciId=@user) ORDER BY Tarih DESC,Id DESC", ct, ("@company", company), ("@from", from), ("@to", to), ("@user", user));
    }
    /// <summary>
    /// Unlike the classic logs, the upper bound is exclusive and only the date range filters the
    /// rows.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Navigation(DateTime from, DateTime to, CancellationToken ct) => Read("SELECT Id,Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,KayitId,CalismaZamaniSaniye,MenuFormAdi,MenuFormText FROM dbo.LogGezinme WHERE Tarih>=@from AND Tarih<@to ORDER BY Tarih DESC,Id DESC", ct, ("@from", from), ("@to", to));
    internal Task<List<Dictionary<string, object?>>> Users(CancellationToken ct) => Read("SELECT ID id,AdiSoyadi name FROM dbo.Kullanicilar ORDER BY AdiSoyadi", ct);
    /// <summary>
    /// Types that are NULL, empty or only spaces are left out of the list.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> PassageTypes(CancellationToken ct) => Read("SELECT DISTINCT IslemTipi name FROM dbo.PlakaGecisLog WHERE NULLIF(LTRIM(RTRIM(IslemTipi)),'') IS NOT NULL ORDER BY IslemTipi", ct);
    internal async Task<List<Dictionary<string, object?>>> Passages(DateTime from, DateTime to, string plate, string type, CancellationToken ct)
    {
        // The LEFT JOIN keeps log rows without a matching reading, and ISNULL gives them empty
        // Plaka and KameraIp values instead of NULL.
        var rows = await Read("SELECT l.Id,l.PlakaOkumaId,l.IslemTarihi,l.IslemTipi,l.Aciklama,ISNULL(o.Plaka,'') Plaka,ISNULL(o.KameraIp,'') KameraIp FROM dbo.PlakaGecisLog l LEFT JOIN dbo.PlakaOkumalar o ON o.Id=l.PlakaOkumaId WHERE l.IslemTarihi>=@from AND l.IslemTarihi<@to ORDER BY l.IslemTarihi DESC,l.Id DESC", ct, ("@from", from), ("@to", to));
        // Type and plate filters run in memory after the date query. An empty type keeps all rows,
        // and otherwise the match ignores case. The plate match is an ordinal substring test, with
        // both sides first passed through LogWorkspaceRules.Plate.
        return rows.Where(r => (string.IsNullOrWhiteSpace(type) || string.Equals(Convert.ToString(r["IslemTipi"]), type, StringComparison.OrdinalIgnoreCase)) && LogWorkspaceRules.Plate(Convert.ToString(r["Plaka"])).Contains(LogWorkspaceRules.Plate(plate), StringComparison.Ordinal)).ToList();
    }
    /// <summary>
    /// Records of the ERP tables in LogWorkspaceRules.Sources (or only the named one) added or
    /// changed in [from, until). A table or column this company's database lacks puts the source
    /// in the unavailable list instead of failing the read. Names come from the fixed source list.
    /// </summary>
    internal async Task<(List<Dictionary<string, object?>>, List<string>)> Records(DateTime from, DateTime until, string source, bool add, bool edit, CancellationToken ct)
    {
        // An empty source means every entry, and otherwise the name must match exactly, case
        // included.
        var sources = source == "" ? LogWorkspaceRules.Sources : LogWorkspaceRules.Sources.Where(s => s.Name == source).ToArray();
        if (sources.Length == 0) throw new ArgumentException("Geçersiz kayıt kaynağı.");
        // Asking for neither added nor edited records is treated as asking for both.
        if (!add && !edit) add = edit = true;
        var rows = new List<Dictionary<string, object?>>(); var unavailable = new List<string>();
        foreach (var s in sources)
        {
            // Null (unused) field slots are dropped, but Tarih and SirketKodu are required for
            // every source.
            var fields = new[] { s.Key, s.Amount, s.Customer, s.Document, s.Created, s.Modified, s.CreatedId, s.ModifiedId, s.CreatedName, s.ModifiedName, "Tarih", "SirketKodu" }.Where(f => f is not null).ToArray();
            // If the table is missing, OBJECT_ID gives NULL and no names come back, so every field
            // counts as absent.
            var present = (await Read("SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@table)", ct, ("@table", "dbo." + s.Table))).Select(r => Convert.ToString(r["name"])).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (fields.Any(f => !present.Contains(f))) { unavailable.Add(s.Name); continue; }
            var created = ColumnReference(s.Created); var modified = ColumnReference(s.Modified);
            // A record matches when its creation time falls in [from, until) with add set, or its
            // modification time does with edit set. A source column left null reads as NULL and
            // never matches a date bound.
            var found = await Read($"SELECT {ColumnReference(s.Key)} Id,r.Tarih,{ColumnReference(s.Document)} BelgeNo,{ColumnReference(s.Customer)} CariId,{ColumnReference(s.Amount)} Tutar,{created} EklemeZamani,{modified} DuzeltmeZamani,{ColumnReference(s.CreatedId)} EkleyenKullaniciId,{ColumnReference(s.ModifiedId)} DuzeltenKullaniciId,{ColumnReference(s.CreatedName)} EkleyenKullanici,{ColumnReference(s.ModifiedName)} DuzeltenKullanici FROM dbo.[{s.Table}] r WHERE r.SirketKodu=@company AND ((@add=1 AND {created}>=@from AND {created}<@until) OR (@edit=1 AND {modified}>=@from AND {modified}<@until))", ct, ("@company", company), ("@from", from), ("@until", until), ("@add", add), ("@edit", edit));
            foreach (var row in found)
            {
                var createdAt = row["EklemeZamani"] as DateTime?; var (days, description) = LogWorkspaceRules.Backdated(createdAt, row["Tarih"] as DateTime?);
                // Each row gets its source name, the operation derived from both timestamps and
                // flags, and the backdating day gap and text.
                row["Kaynak"] = s.Name; row["Islem"] = LogWorkspaceRules.Operation(createdAt, row["DuzeltmeZamani"] as DateTime?, from, until, add, edit); row["GunFarki"] = days; row["GeriTarihAciklama"] = description;
                rows.Add(row);
            }
        }
        // Rows sort by the later of the two timestamps. When DuzeltmeZamani is NULL the lifted
        // comparison is false, so EklemeZamani is used.
        return (rows.OrderByDescending(r => (r["DuzeltmeZamani"] as DateTime?) > (r["EklemeZamani"] as DateTime?) ? r["DuzeltmeZamani"] : r["EklemeZamani"]).ToList(), unavailable);
    }
    internal Task<List<Dictionary<string, object?>>> Reading(int id, CancellationToken ct) => Read("SELECT Id,Plaka,OkumaTarihi,GuvenOrani,AracTipi,AracRengi,KameraIp,Yon,Hiz,IslemDurumu,KayitTarihi,Notlar FROM dbo.PlakaOkumalar WHERE Id=@id", ct, ("@id", id));
    internal async Task<byte[]?> Previous(int id, CancellationToken ct)
    {
        var rows = await Read("SELECT OncekiHaliHtml FROM dbo.Log WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company));
        // SingleOrDefault throws if several rows match; no row or a non-byte[] value such as
        // DBNull yields null.
        return rows.SingleOrDefault()?.GetValueOrDefault("OncekiHaliHtml") as byte[];
    }
    /// <summary>
    /// Closing brackets are doubled so the name stays inside one quoted identifier: "a]b" becomes
    /// r.[a]]b]. A null field becomes the literal NULL.
    /// </summary>
    internal static string ColumnReference(string field) => field is null ? "NULL" : "r.[" + field.Replace("]", "]]") + "]";
}
