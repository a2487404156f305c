/*
 * Reads and writes warehouse lot cards in dbo.TBL_DEPO_LOTURUNYERI and their movements in
 * dbo.TBL_DEPO_LOTHAREKET over one SQL Server connection and an optional transaction. Lot reads
 * are limited to the company and to the materials the caller's CustomerAccess allows. Most lot
 * queries get their WHERE clause from Scope and join materials through the shared Join text.
 * Movement methods call Card on the movement's lot as their access check. With a transaction,
 * single-row reads add UPDLOCK,HOLDLOCK so the rows stay locked until it ends, and Write refuses
 * to run without one.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class LotStore
{
    private readonly SqlConnection _connection;
    /// <summary>
    /// When null, lock hints are left out of the single-row reads and Write throws, so an instance
    /// without a transaction can only read.
    /// </summary>
    private readonly SqlTransaction? _transaction;
    private readonly string _company;
    private readonly int _timeout;
    private readonly CustomerAccess _access;
    /// <summary>
    /// LEFT JOIN keeps lots whose material is missing or belongs to another company, with null m
    /// columns; Scope then uses m.MalzemeId IS NOT NULL to decide whether such rows may appear.
    /// </summary>
    private const string Join = " FROM dbo.TBL_DEPO_LOTURUNYERI l LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeID AND m.SirketKodu=@company ";

    public LotStore(SqlConnection connection, SqlTransaction? transaction, string company, int timeout, CustomerAccess access)
    {
        _connection = connection;
        _transaction = transaction;
        _company = company;
        _timeout = timeout;
        _access = access;
    }

    /// <summary>
    /// Static variant that checks only the company, not CustomerAccess, and returns null instead of
    /// throwing when nothing matches. Its inner JOIN drops lots with no material row for the
    /// company, and a lot with an empty FIRMA still matches.
    /// </summary>
    internal static async Task<Dictionary<string, object?>?> DocumentCard(SqlConnection c, SqlTransaction? t, int id, string company, int timeout, CancellationToken ct)
    {
        // The hint goes right after the table alias so that it applies to the lot row only.
        var lockHint = t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        var rows = await SqlRowReader.Read(c, t, "SELECT l.* FROM dbo.TBL_DEPO_LOTURUNYERI l" + lockHint + " JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeID AND m.SirketKodu=@company WHERE l.ID=@id AND (l.FIRMA=@company OR ISNULL(l.FIRMA,'')='')", timeout, ct, ("@id", id), ("@company", company));
        return rows.SingleOrDefault();
    }

    /// <summary>
    /// Lists up to 101 lots for a document picker, either all lots (all=true) or those of one
    /// material, matching search inside the lot number or production batch.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> DocumentChoices(int material, bool all, string search, CancellationToken ct)
    {
        using var q = Command();
        var scope = Scope(q);
        q.Parameters.AddWithValue("@material", material);
        q.Parameters.AddWithValue("@all", all);
        q.Parameters.AddWithValue("@search", search);
        // Movements dated after this moment are left out of balance, so future-dated entries do
        // not count yet.
        q.Parameters.AddWithValue("@date", DateTime.Now);
        // balance is the signed sum ANAMIKTAR*TUR; for example, movements 10 with TUR 1 and 4 with
        // TUR -1 give 6, and a lot with no movements gets 0 through ISNULL.
        q.CommandText = "SELECT TOP(101) l.ID id,l.LOTNO code,m.Adi name,m.Kodu materialCode,l.URETIMPARTINO batch,l.SKTDATE expiry,CASE WHEN l.TURU=1 THEN N'Mamül Lotu' ELSE N'Hamm. Lotu' END kind,ISNULL((SELECT SUM(h.ANAMIKTAR*h.TUR) FROM dbo.TBL_DEPO_LOTHAREKET h WHERE h.LOTURUNYERIID=l.ID AND h.TARIH<=@date),0) balance" + Join + "WHERE " + scope + " AND m.MalzemeId IS NOT NULL AND (@all=1 OR l.MalzemeID=@material) AND (@search='' OR CHARINDEX(@search,l.LOTNO)>0 OR CHARINDEX(@search,l.URETIMPARTINO)>0) ORDER BY l.LOTNO,l.ID";
        var rows = await Read(q, ct);
        // Done after reading so that balance and any other decimal column reach the client as
        // invariant strings.
        foreach (var row in rows) ClientNumbers(row);
        return rows;
    }

    /// <summary>
    /// Bracket-quotes an identifier and doubles any closing bracket: "Parti No" becomes [Parti No]
    /// and a]b becomes [a]]b].
    /// </summary>
    internal static string Q(string value) => "[" + value.Replace("]", "]]") + "]";

    /// <summary>
    /// Decimals become invariant strings that keep their scale, so 1234.50m is sent as "1234.50"
    /// whatever the server culture is; other values pass through unchanged.
    /// </summary>
    internal static object? ClientValue(object? value) => value is decimal number ? number.ToString(CultureInfo.InvariantCulture) : value;

    internal static void ClientNumbers(Dictionary<string, object?> row)
    {
        // Keys are copied first because assigning to the dictionary while enumerating Keys would
        // throw.
        foreach (var key in row.Keys.ToArray()) row[key] = ClientValue(row[key]);
    }

    /// <summary>
    /// A missing key or null value reads as 0 here and in N, and as an empty string in S.
    /// </summary>
    internal static int I(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);

    internal static decimal N(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);

    internal static string S(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";

    internal Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(_connection, _transaction, sql, _timeout, ct, args);

    /// <summary>
    /// Keys the record by column ID. A missing transaction throws before anything is sent to the
    /// server.
    /// </summary>
    internal Task<int> Write(string table, int id, Dictionary<string, object?> values, CancellationToken ct) =>
        SqlRecordWriter.Write(_connection, _transaction ?? throw new InvalidOperationException("Lot write requires transaction"), table, "ID", id, values, _timeout, ct, null, null);

    /// <summary>
    /// Returns one row per column of dbo.&lt;table&gt; with the name, scale, max_length,
    /// system_type_id and nullability that List, Movements and the save methods use for filters and
    /// limits.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Schema(string table, CancellationToken ct) =>
        await Rows("SELECT name,scale,max_length,system_type_id,is_nullable FROM sys.columns WHERE object_id=OBJECT_ID(@table)", ct, ("@table", "dbo." + table));

    private SqlCommand Command() => new() { Connection = _connection, Transaction = _transaction, CommandTimeout = _timeout };

    private string Scope(SqlCommand q)
    {
        q.Parameters.AddWithValue("@company", _company);
        var materialScope = MaterialService.Scope(q, _access, "m");
        // A company lot may have no material or a joined company material, and a lot with no
        // company needs a joined material. Restricted access also requires the material to pass
        // MaterialService.Scope, which is called either way but whose text is used only when
        // access is restricted.
        return "((l.FIRMA=@company AND (ISNULL(l.MalzemeID,0)=0 OR m.MalzemeId IS NOT NULL)) OR (ISNULL(l.FIRMA,'')='' AND m.MalzemeId IS NOT NULL)) AND " + (_access.Unrestricted ? "1=1" : "m.MalzemeId IS NOT NULL AND " + materialScope);
    }

    /// <summary>
    /// Reads every result row into a dictionary keyed by column name, ignoring case, turning DBNull
    /// into null.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Read(SqlCommand q, CancellationToken ct)
    {
        using var reader = await q.ExecuteReaderAsync(ct);
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // If two columns share a name, ignoring case, the later one overwrites the earlier.
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader[i];
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Loads one scoped lot row. A lot that does not exist and one outside the caller's scope both
    /// raise ErpAccessDeniedException, so callers also use this as an access check.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Card(int id, CancellationToken ct)
    {
        using var q = Command();
        var scope = Scope(q);
        q.Parameters.AddWithValue("@id", id);
        // Replacing " l LEFT" inserts the lock hint directly after the lot alias inside the shared
        // Join text.
        q.CommandText = "SELECT l.*" + Join.Replace(" l LEFT", " l" + (_transaction is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " LEFT") + " WHERE l.ID=@id AND " + scope;
        var rows = await Read(q, ct);
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Loads one material of the company that passes the material scope, locking it under a
    /// transaction; no match throws ErpAccessDeniedException.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Material(int id, CancellationToken ct)
    {
        using var q = Command();
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", _company);
        q.CommandText = "SELECT m.* FROM dbo.Malzemeler m " + (_transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND " + MaterialService.Scope(q, _access, "m");
        var rows = await Read(q, ct);
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Searches company materials by code or name. all=true drops the 101-row cap; searches longer
    /// than 100 characters are rejected before any query.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Materials(string search, CancellationToken ct, bool all = false)
    {
        if (search.Length > 100) throw new ArgumentException("Malzeme araması çok uzun.");
        using var q = Command();
        q.Parameters.AddWithValue("@company", _company);
        q.Parameters.AddWithValue("@search", search);
        q.CommandText = "SELECT " + (all ? "" : "TOP(101) ") + "m.MalzemeId id,m.Kodu code,m.Adi name," + MaterialLookupPresentation.Columns("m") + ",m.OlcuMiktarHesaplasin dimension,m.OlcuDensity_kg_m3 density,m.KesimTipi cuttingType FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND (@search='' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0) AND " + MaterialService.Scope(q, _access, "m") + " ORDER BY m.Kodu,m.MalzemeId";
        return await Read(q, ct);
    }

    /// <summary>
    /// Picker for open lots: rows with KAPANDI set are excluded, and balance counts every movement
    /// regardless of date, unlike DocumentChoices.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Choices(string search, CancellationToken ct)
    {
        if (search.Length > 100) throw new ArgumentException("Lot araması çok uzun.");
        using var q = Command();
        var scope = Scope(q);
        q.Parameters.AddWithValue("@search", search);
        q.CommandText = "SELECT TOP(101) l.ID id,l.LOTNO code,m.Kodu materialCode,m.Adi name,l.URETIMPARTINO batch,ISNULL((SELECT SUM(h.ANAMIKTAR*h.TUR) FROM dbo.TBL_DEPO_LOTHAREKET h WHERE h.LOTURUNYERIID=l.ID),0) balance" + Join + "WHERE " + scope + " AND ISNULL(l.KAPANDI,0)=0 AND (@search='' OR CHARINDEX(@search,l.LOTNO)>0 OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0) ORDER BY l.LOTNO,l.ID";
        return await Read(q, ct);
    }

    /// <summary>
    /// Returns one page of lots of the kind mapped by LotCardRules.Type, together with the filtered
    /// row count as total.
    /// </summary>
    internal async Task<object> List(string kind, LotListRequest input, CancellationToken ct)
    {
        // Page size must be 1 to 1000 and the search at most 100 characters; any other input is
        // rejected before any SQL runs.
        if (input.Page < 1 || input.PageSize is < 1 or > 1000 || input.Search?.Length > 100)
            throw new ArgumentException("Lot sayfasını veya aramasını kontrol edin.");
        using var q = Command();
        var scope = Scope(q);
        q.Parameters.AddWithValue("@type", LotCardRules.Type(kind));
        q.Parameters.AddWithValue("@search", input.Search ?? "");
        q.Parameters.AddWithValue("@material", input.MaterialId);
        q.Parameters.AddWithValue("@unprinted", input.Unprinted);
        q.Parameters.AddWithValue("@hide", input.HideBalance);
        var schema = await Schema("TBL_DEPO_LOTURUNYERI", ct);
        // Columns whose system_type_id is 34, 165 or 173 are left out of both the select list and
        // the filterable types.
        var columns = schema.Where(s => Convert.ToInt32(s["system_type_id"]) is not (34 or 165 or 173));
        var types = columns.ToDictionary(
            s => S(s, "name"),
            s => Convert.ToInt32(s["system_type_id"]) switch
            {
                40 or 42 or 58 or 61 => "date",
                48 or 52 or 56 or 59 or 60 or 62 or 106 or 108 or 127 => "number",
                _ => "text",
            },
            StringComparer.OrdinalIgnoreCase);
        // Computed aliases from the query below are added so that GridSqlFilters and sorting
        // accept them too.
        foreach (var name in new[] { "Miktar", "Bakiye", "ParcaAdetStogu", "LotId", "Basim" }) types[name] = "number";
        foreach (var name in new[] { "MalzemeAdi", "MalzemeKodu", "TurAdi", "DokumanVar", "ResimVar", "Parti No" }) types[name] = "text";
        var filter = GridSqlFilters.Build(input.Filters, q, types);
        // Only known column or alias names can be sorted on; anything else falls back to LOTNO,
        // and Q quotes the name before it enters the SQL text.
        var sort = types.ContainsKey(input.Sort ?? "") ? input.Sort! : "LOTNO";
        var selected = string.Join(',', columns.Select(s => "l." + Q(S(s, "name"))));
        // With @hide=1 the amount, balance and piece columns are all 0; otherwise Miktar and
        // Bakiye both carry the signed movement total from the OUTER APPLY.
        var data = "SELECT " + selected + ",l.ID LotId,l.BARKODBASIM Basim,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,l.URETIMPARTINO [Parti No],CASE WHEN l.TURU=1 THEN N'Üretim Mamül Y.Mamül Lotu' ELSE N'Hammadde,Ticari Lot' END TurAdi,CASE WHEN l.Dokuman IS NULL THEN N'Döküman Yok' ELSE N'Döküman Var' END DokumanVar,CASE WHEN l.Resim IS NULL THEN N'Resim Yok' ELSE N'Resim Var' END ResimVar,CASE WHEN @hide=1 THEN 0 ELSE ISNULL(h.Balance,0) END Miktar,CASE WHEN @hide=1 THEN 0 ELSE ISNULL(h.Balance,0) END Bakiye,CASE WHEN @hide=1 THEN 0 ELSE ISNULL(h.Pieces,0) END ParcaAdetStogu" + Join + " OUTER APPLY(SELECT SUM(ANAMIKTAR*TUR) Balance,SUM(ParcaAdeti*TUR) Pieces FROM dbo.TBL_DEPO_LOTHAREKET WHERE LOTURUNYERIID=l.ID) h WHERE l.TURU=@type AND " + scope + " AND (@material=0 OR l.MalzemeID=@material) AND (@unprinted=0 OR ISNULL(l.BARKODBASIM,0)<>1) AND (@search='' OR CHARINDEX(@search,l.LOTNO)>0 OR CHARINDEX(@search,l.URETIMPARTINO)>0 OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0)";
        // checked makes an overflowing offset throw instead of wrapping; for example, page 3 with
        // page size 50 skips 100 rows.
        q.Parameters.AddWithValue("@skip", checked((input.Page - 1) * input.PageSize));
        q.Parameters.AddWithValue("@take", input.PageSize);
        // COUNT(*) OVER() runs after the grid filter but before OFFSET, so every returned row
        // carries the full filtered count. ID is the tie-breaker that keeps paging stable when
        // sort values repeat.
        q.CommandText = "WITH data AS(" + data + ") SELECT *,COUNT(*) OVER() WebTotal FROM data WHERE " + filter + " ORDER BY " + Q(sort) + (input.Descending ? " DESC" : " ASC") + ",ID OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
        var rows = await Read(q, ct);
        // A page past the last one returns no rows and so reports total 0.
        var total = rows.Count > 0 ? I(rows[0], "WebTotal") : 0;
        foreach (var row in rows)
        {
            row.Remove("WebTotal");
            // The case-insensitive dictionary treats ID and id as the same key, so the key is
            // removed and added again to send it under the lowercase name.
            var id = row["ID"];
            row.Remove("ID");
            row["id"] = id;
            ClientNumbers(row);
        }
        return new { rows, total };
    }

    /// <summary>
    /// Checks the lot number for duplicates and the values against column limits, then writes the
    /// card with FIRMA set to this company and KAPANDI cleared, whatever the caller sent.
    /// </summary>
    internal async Task<int> SaveCard(int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var number = S(values, "LOTNO");
        // The duplicate check covers all companies. Its locks keep the checked range held under
        // the transaction until the write below finishes.
        var duplicates = await Rows("SELECT TOP(1) ID FROM dbo.TBL_DEPO_LOTURUNYERI WITH(UPDLOCK,HOLDLOCK) WHERE LOTNO=@number AND ID<>@id", ct, ("@number", number), ("@id", id));
        if (duplicates.Count > 0) throw new CardRuleException("Lot numarası başka bir kartta kullanılıyor.", 409);
        var schema = await Schema("TBL_DEPO_LOTURUNYERI", ct);
        var check = SqlDecimalPrecision.Checker(schema);
        foreach (var pair in values)
        {
            if (pair.Value is decimal amount) check(amount, pair.Key);
            if (pair.Value is string text)
            {
                // Single throws if a string value's key is not a column of the table.
                var column = schema.Single(s => S(s, "name") == pair.Key);
                var length = I(column, "max_length");
                // For type ids 231 and 239, max_length is halved, so a max_length of 100 allows 50
                // characters. A max_length of 0 or below skips the check.
                var limit = I(column, "system_type_id") is 231 or 239 ? length / 2 : length;
                if (length > 0 && text.Length > limit) throw new ArgumentException(pair.Key + " alanı ERP uzunluğunu aşıyor.");
            }
        }
        values["FIRMA"] = _company;
        values["KAPANDI"] = false;
        return await Write("TBL_DEPO_LOTURUNYERI", id, values, ct);
    }

    /// <summary>
    /// Loads one movement by ID, locked under a transaction, then checks access through Card on its
    /// lot, so a movement of a hidden lot throws like a missing one.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Movement(int id, CancellationToken ct)
    {
        var rows = await Rows("SELECT * FROM dbo.TBL_DEPO_LOTHAREKET " + (_transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE ID=@id", ct, ("@id", id));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await Card(I(row, "LOTURUNYERIID"), ct);
        return row;
    }

    /// <summary>
    /// Returns one page of the movement ledger, joined to lot, material, account, machine and
    /// document data, with a running balance and a per-row version.
    /// </summary>
    internal async Task<object> Movements(LotListRequest input, CancellationToken ct)
    {
        if (input.Page < 1 || input.PageSize is < 1 or > 1000 || input.Search?.Length > 100 || input.MaterialCodes?.Length > 10000 || input.From > input.To)
            throw new ArgumentException("Lot hareket filtrelerini kontrol edin.");
        // Checking the requested lot first makes a hidden lot raise ErpAccessDeniedException
        // instead of returning an empty page.
        if (input.LotId > 0) await Card(input.LotId, ct);
        using var q = Command();
        var scope = Scope(q);
        (string, object?)[] args =
        [
            ("@lot", input.LotId),
            ("@material", input.MaterialId),
            ("@search", input.Search ?? ""),
            ("@from", input.From ?? new DateTime(1753, 1, 1)),
            ("@to", input.To?.Date.AddDays(1) ?? new DateTime(9999, 12, 31)),
            ("@codes", input.MaterialCodes ?? ""),
        ];
        // The date bounds default to the range of SQL Server datetime. @to is midnight after the
        // To date, used as an exclusive bound so every time on the To day is included.
        foreach (var (name, value) in args) q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var types = LotCatalog.Movements.ToDictionary(c => c.field, c => c.format, StringComparer.OrdinalIgnoreCase);
        foreach (var name in new[] { "ANAMIKTAR", "TUR", "ParcaAdeti", "Modul", "IlgiliFisId" }) types[name] = "number";
        var filter = GridSqlFilters.Build(input.Filters, q, types);
        var sort = types.ContainsKey(input.Sort ?? "") ? input.Sort! : "Tarih";
        var schema = await Schema("TBL_DEPO_LOTHAREKET", ct);
        // These columns are skipped because the query below selects them under its own aliases
        // (id, Tarih, EkAciklama, LotNo).
        var columns = schema.Where(s =>
            !new[] { "ID", "TARIH", "EKACIKLAMA", "LOTNO" }.Contains(S(s, "name"), StringComparer.OrdinalIgnoreCase)
            && I(s, "system_type_id") is not (34 or 165 or 173));
        var selected = string.Join(',', columns.Select(s => "h." + Q(S(s, "name"))));
        // Bakiye is computed in the CTE before the date and search filters, so it includes earlier
        // movements of the lot; movements +10, -4 and +3 give 10, 6 and 9. FisNo comes from
        // Belgeler for detail Turu below 10 and from MalzemeFisleri otherwise, and @codes holds
        // material codes split on line feeds.
        var ledger = "SELECT h.ID id," + selected + ",l.ID LotId,l.LOTNO LotNo,l.URETIMPARTINO PartiNo,l.SKTDATE SktDate,l.URETIMTARIHI UretimTarihi,l.En,l.Boy,l.Yukseklik,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,cu.Kodu CariHesapKodu,cu.Adi CariHesap,h.TARIH Tarih,h.TARIH islemTarihi,h.EKACIKLAMA EkAciklama,h.ANAMIKTAR Miktar,CASE WHEN h.TUR=1 THEN h.ANAMIKTAR ELSE 0 END Giren,CASE WHEN h.TUR=-1 THEN h.ANAMIKTAR ELSE 0 END Cikan,SUM(ISNULL(h.ANAMIKTAR*h.TUR,0)) OVER(PARTITION BY h.LOTURUNYERIID ORDER BY h.TARIH,h.ID ROWS UNBOUNDED PRECEDING) Bakiye,h.LantekYerlesimId YerlesimNo,ma.Adi MakineAdi,COALESCE(b.No,f.No,N'') FisNo" + Join + " JOIN dbo.TBL_DEPO_LOTHAREKET h ON h.LOTURUNYERIID=l.ID LEFT JOIN dbo.Cariler cu ON cu.CariId=h.CariId AND cu.SirketKodu=@company LEFT JOIN dbo.Makineler ma ON ma.Id=h.MakineId LEFT JOIN dbo.BelgeDetaylari d ON d.ID=h.BelgeDetayId AND d.SirketKodu=@company LEFT JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND d.Turu<10 AND b.SirketKodu=@company LEFT JOIN dbo.MalzemeFisleri f ON f.Id=d.BelgeId AND d.Turu>=10 AND f.SirketKodu=@company WHERE " + scope + " AND (@lot=0 OR l.ID=@lot) AND (@material=0 OR m.MalzemeId=@material) AND (@codes='' OR m.Kodu IN(SELECT value FROM STRING_SPLIT(@codes,CHAR(10))))";
        q.Parameters.AddWithValue("@skip", checked((input.Page - 1) * input.PageSize));
        q.Parameters.AddWithValue("@take", input.PageSize);
        // The date, search and grid filters run on the CTE output, so filter and sort names refer
        // to its aliases.
        q.CommandText = "WITH ledger AS(" + ledger + ") SELECT *,COUNT(*) OVER() WebTotal FROM ledger WHERE Tarih>=@from AND Tarih<@to AND (@search='' OR CHARINDEX(@search,LotNo)>0 OR CHARINDEX(@search,MalzemeKodu)>0 OR CHARINDEX(@search,MalzemeAdi)>0 OR CHARINDEX(@search,EkAciklama)>0) AND " + filter + " ORDER BY " + Q(sort) + (input.Descending ? " DESC" : " ASC") + ",id OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
        var rows = await Read(q, ct);
        var total = rows.Count > 0 ? I(rows[0], "WebTotal") : 0;
        foreach (var row in rows)
        {
            row.Remove("WebTotal");
            // Each row is read again through Movement, which also locks it under a transaction and
            // checks its lot again. Its version comes from the full stored row, which is the
            // version SaveMovement compares.
            row["version"] = CardRecordValues.Version(await Movement(I(row, "id"), ct));
            ClientNumbers(row);
        }
        return new { rows, total };
    }

    /// <summary>
    /// Handles the delete, realize and save actions for one movement after checking access to the
    /// target lot and, for an existing movement, its lot and version.
    /// </summary>
    internal async Task<int> SaveMovement(LotMovementSave input, string user, CancellationToken ct)
    {
        var lot = await Card(input.LotId, ct);
        var old = input.Id > 0 ? await Movement(input.Id, ct) : null;
        // A changed version or a movement that belongs to another lot raises 409 so the client
        // reloads before acting.
        if (old is not null && (CardRecordValues.Version(old) != input.Version || I(old, "LOTURUNYERIID") != input.LotId))
            throw new CardRuleException("Lot hareketi değişmiş; yeniden listeleyin.", 409);
        // These checks run for every action, delete included.
        if (input.Description?.Length > 2000 || input.Date.Year < 1753)
            throw new ArgumentException("Lot hareket tarihi veya açıklaması geçersiz.");
        var check = SqlDecimalPrecision.Checker(await Schema("TBL_DEPO_LOTHAREKET", ct));
        if (input.Action == "delete")
        {
            if (old is null || !input.Confirmed) throw new ArgumentException("Silinecek lot hareketi ve açık onay gerekir.");
            // The predicate given to the reference guard matches only
            // dbo.BelgeDetaylari.LotHareketId; the next two steps handle that reference
            // themselves.
            await SqlRecordReferenceGuard.DemandNone(_connection, _transaction, _timeout, "TBL_DEPO_LOTHAREKET", "ID", input.Id, new[] { "LotHareketId" },
                (schema, table, field) => schema == "dbo" && table == "BelgeDetaylari" && field == "LotHareketId", ct, null);
            // A document line of another company that points at this movement blocks the delete
            // with an access error, not a rule message.
            var foreign = await Rows("SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE LotHareketId=@id AND ISNULL(SirketKodu,'')<>@company", ct, ("@id", input.Id), ("@company", _company));
            if (foreign.Count > 0) throw new ErpAccessDeniedException();
            using var q = Command();
            // Document lines of this company are unlinked by setting LotHareketId to 0 in the same
            // batch as the delete.
            q.CommandText = "UPDATE dbo.BelgeDetaylari SET LotHareketId=0 WHERE LotHareketId=@id AND SirketKodu=@company;DELETE dbo.TBL_DEPO_LOTHAREKET WHERE ID=@id";
            q.Parameters.AddWithValue("@id", input.Id);
            q.Parameters.AddWithValue("@company", _company);
            await q.ExecuteNonQueryAsync(ct);
            return input.Id;
        }
        if (input.Action == "realize")
        {
            if (old is null || !input.Confirmed) throw new ArgumentException("Rezerveden gerçeğe dönüştürme onayı gerekir.");
            // Clears Rezerve and sets TUR to -1, so the entry counts as outgoing in every balance
            // sum above.
            return await Write("TBL_DEPO_LOTHAREKET", input.Id, new Dictionary<string, object?> { ["Rezerve"] = false, ["TUR"] = -1 }, ct);
        }
        if (input.Action != "save") throw new ArgumentException("Lot hareket işlemi geçersiz.");
        if (old is not null)
        {
            // Editing stores only the new amount; date, description and the stored TUR stay as
            // they were.
            var amount = LotCardRules.Movement(input.Incoming, input.Outgoing).Item1;
            check(amount, "ANAMIKTAR");
            return await Write("TBL_DEPO_LOTHAREKET", input.Id, new Dictionary<string, object?> { ["ANAMIKTAR"] = amount }, ct);
        }
        var movement = LotCardRules.Movement(input.Incoming, input.Outgoing);
        check(movement.Item1, "ANAMIKTAR");
        // A new movement takes its lot number, material id and URUNKODU from the lot card and
        // zeros for the account and loading fields. Passing id 0 asks Write for a new row, and the
        // author fields record the user with a Web App suffix.
        return await Write("TBL_DEPO_LOTHAREKET", 0, new Dictionary<string, object?>
        {
            ["TARIH"] = input.Date,
            ["LOTURUNYERIID"] = input.LotId,
            ["ANAMIKTAR"] = movement.Item1,
            ["TUR"] = movement.Item2,
            ["CariId"] = 0,
            ["CIKISYUKLEMENO"] = "0",
            ["EKACIKLAMA"] = input.Description,
            ["LOTNO"] = S(lot, "LOTNO"),
            ["URETILENLOTNO"] = "",
            ["URETILENLOTURUNYERIID"] = 0,
            ["URUNID"] = I(lot, "MalzemeID"),
            ["URUNKODU"] = S(lot, "URUNKODU"),
            ["YUKLEMEFISTURU"] = 0,
            ["YUKLEMEID"] = 0,
            ["IlgiliFisId"] = 0,
            ["Modul"] = 0,
            ["EkleyenKullanici"] = user + " · Web App",
            ["EkleyenTerminal"] = "Web App",
        }, ct);
    }
}
