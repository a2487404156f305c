/*
 * Reads the active materials visible to the current user, with their five fixed sale prices and
 * the latest purchase unit price, and saves edited prices back inside one serializable
 * transaction. Save re-reads each row through List with update locks, compares its version with
 * the one the client saw, writes the prices and a log row, and then returns the fresh rows.
 * FlowConsoleIds is a separate helper: it gathers integer ID sets into a session temp table, so
 * that queries can filter with IN subqueries instead of long literal lists.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using BrivoVel.Application;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal sealed record FixedPriceChange(int Id, string Version, Dictionary<string, string> Values);
/// <summary>
/// Scope must equal FixedPriceStore.Scope, or Save rejects the whole batch with 409 before touching
/// the database.
/// </summary>
internal sealed record FixedPriceSave(string Scope, FixedPriceChange[] Changes);
internal sealed record FixedPriceCalculation(string Margin, string Extra, string Target, Dictionary<string, string>[] Rows, bool Assign);

/// <summary>
/// All members share connection c, which must already be open, because Save begins its transaction
/// on it.
/// </summary>
internal sealed class FixedPriceStore(SqlConnection c, ErpDatabaseSettings settings, PriceRecordContext context)
{
    /// <summary>
    /// This is a version over the context scope plus a fixed tag, so a list opened under another
    /// company or user no longer matches at save time.
    /// </summary>
    internal string Scope => CardRecordValues.Version(new Dictionary<string, object?> { ["context"] = context.Scope(0), ["program"] = "1-2-13" });
    /// <summary>
    /// When a transaction is passed, the UPDLOCK,HOLDLOCK hints keep the read rows locked until
    /// that transaction ends; id narrows the result to one material.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct, SqlTransaction? transaction = null, int? id = null)
    {
        using var q = new SqlCommand { Connection = c, Transaction = transaction, CommandTimeout = settings.CommandTimeoutSeconds };
        // Scope adds its own parameters to q and returns a SQL condition on alias m, so it must
        // run on this same command.
        var filter = MaterialService.Scope(q, context.Access, "m"); q.Parameters.AddWithValue("@company", context.Company);
        // The last purchase price is Net divided by AnaMiktari from the newest matching detail
        // row, with a zero quantity treated as 1: Net 120 with AnaMiktari 12 gives 10, and with
        // AnaMiktari 0 gives 120.
        q.CommandText = $"""
SELECT m.MalzemeId AS id,m.MalzemeId,m.Kodu,m.Adi,m.Kategorikodu,m.AltKategorikodu,m.GrupKodu,m.Turu,m.Aktif,m.Kdv,
  m.FiyatS1,m.FiyatS2,m.FiyatS3,m.FiyatS4,m.FiyatS5,
  (SELECT TOP(1) d.Net / CASE WHEN d.AnaMiktari=0 THEN 1 ELSE d.AnaMiktari END
   FROM dbo.BelgeDetaylari d WHERE d.MalzemeId=m.MalzemeId AND d.Turu IN(1,26,90) AND d.GirisCikisKodu=1
   ORDER BY d.Tarih DESC) AS SonAlisGirisFiyati
FROM dbo.Malzemeler m {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")}
WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu IN(0,1,2,3,4,7,8,9,10) AND {filter}
{(id.HasValue ? "AND m.MalzemeId=@id" : "")} ORDER BY m.Kodu
""";
        if (id is not null) q.Parameters.AddWithValue("@id", id);
        var rows = await MaterialService.Read(q, ct);
        foreach (var row in rows)
        {
            // The version is computed before the decimals become strings, so a new purchase price
            // also changes it and makes a pending save fail.
            row["version"] = CardRecordValues.Version(row);
            // Decimals become invariant strings, so 12.50m becomes "12.50"; null or other values
            // stay as they are.
            foreach (var key in FixedPriceRules.Fields.Concat(new[] { "SonAlisGirisFiyati", "Kdv" }))
                if (row[key] is decimal value) row[key] = value.ToString(CultureInfo.InvariantCulture);
        }
        return rows;
    }
    /// <summary>
    /// Returns the distinct category, subcategory and group combinations of the visible materials;
    /// when a code has several names, TOP(1) picks any one of them.
    /// </summary>
    internal async Task<object> Choices(CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        var filter = MaterialService.Scope(q, context.Access, "m"); q.Parameters.AddWithValue("@company", context.Company);
        q.CommandText = "SELECT DISTINCT m.Kategorikodu,m.AltKategorikodu,m.GrupKodu,\r\n"
            + "(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.Kategorikodu=m.Kategorikodu AND k.SirketKodu=@company) AS KategoriAdi,\r\n"
            + "(SELECT TOP(1) k.Adi FROM dbo.MalzemeAltKategoriler k WHERE k.AltKategorikodu=m.AltKategorikodu AND k.SirketKodu=@company) AS AltKategoriAdi,\r\n"
            + "(SELECT TOP(1) k.Adi FROM dbo.MalzemeGruplari k WHERE k.GrupKodu=m.GrupKodu AND k.SirketKodu=@company) AS GrupAdi\r\n"
            + "FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + filter;
        return await MaterialService.Read(q, ct);
    }
    internal async Task<object> Save(FixedPriceSave input, CancellationToken ct)
    {
        if (input.Scope != Scope) throw new CardRuleException("Şirket veya kullanıcı değişti. Listeyi yeniden açın.", 409);
        // Duplicate ids are rejected: ids [5,5] give one distinct id against a length of 2.
        if (input.Changes is not { Length: > 0 } || input.Changes.Any(x => x is null) || input.Changes.Select(x => x.Id).Distinct().Count() != input.Changes.Length) throw new ArgumentException("Kaydedilecek fiyat satırları geçersiz.");
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Builds a checker from the declared scale of the five price columns, which is applied to
        // every parsed price below.
        var scale = SqlDecimalPrecision.Checker(await SqlRowReader.Read(c, tx, "SELECT name,scale FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Malzemeler') AND name IN('FiyatS1','FiyatS2','FiyatS3','FiyatS4','FiyatS5')", settings.CommandTimeoutSeconds, ct));
        var saved = new List<Dictionary<string, object?>>();
        // Processing in ascending id order locks the rows in the same order on every save.
        foreach (var change in input.Changes.OrderBy(x => x.Id))
        {
            // Exactly five keys are required, and none may fall outside FixedPriceRules.Fields.
            if (change.Id <= 0 || change.Values is null || change.Values.Count != 5 || change.Values.Keys.Except(FixedPriceRules.Fields).Any()) throw new ArgumentException("Yalnız beş sabit satış fiyatı kaydedilebilir.");
            // A locked re-read; a row that is missing, inactive or outside the user's filter is
            // reported as access denied.
            var row = (await List(ct, tx, change.Id)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Any version mismatch throws before commit, so the transaction is disposed and none
            // of the batch's prices stay written.
            if (!string.Equals(Convert.ToString(row["version"]), change.Version, StringComparison.Ordinal)) throw new CardRuleException("Malzeme veya maliyet değişti. Listeyi yenileyin; hiçbir fiyat kaydedilmedi.", 409);
            var values = change.Values.ToDictionary(x => x.Key, x => (object?)FixedPriceRules.Parse(x.Value));
            foreach (var item in values) scale((decimal)item.Value!, item.Key);
            // The audit fields are added after the scale check, so only the prices are checked.
            values["DuzeltenKullaniciId"] = context.UserId; values["DuzeltenKullaniciAdiSoyadi"] = context.UserName + " · Web App"; values["DuzeltmeZamani"] = DateTime.Now;
            await SqlRecordWriter.Write(c, tx, "Malzemeler", "MalzemeId", change.Id, values, settings.CommandTimeoutSeconds, ct);
            // One log row per saved material is written in the same transaction, so it commits or
            // rolls back together with the prices.
            await SqlRecordWriter.Write(c, tx, "Log", "ID", 0, new Dictionary<string, object?> { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · Hızlı Sabit Fiyat Güncelleme", ["Details"] = "Web App · Sabit satış fiyatları güncellendi", ["KullaniciId"] = context.UserId, ["KullaniciAdiSoyadi"] = context.UserName + " · Web App", ["SirketKodu"] = context.Company, ["KayitId"] = change.Id, ["ModuleNo"] = 1, ["ProgramNo"] = 13, ["Ekleme"] = false, ["Degistirme"] = true, ["Silme"] = false }, settings.CommandTimeoutSeconds, ct);
            // The re-read row carries the new version, which the client needs for its next save.
            saved.Add((await List(ct, tx, change.Id)).Single());
        }
        await tx.CommitAsync(ct); return new { count = input.Changes.Length, rows = saved };
    }
}
///<summary>Büyük ID listelerini tek komutta geçici tabloya alıp karşılaştırır.</summary>
internal sealed class FlowConsoleIds(SqlConnection connection, SqlTransaction? transaction, int timeout) : IAsyncDisposable
{
  /// <summary>
  /// The random suffix keeps each instance's table name distinct; the # prefix makes the table
  /// session-local.
  /// </summary>
  private readonly string table = "#FlowIds" + Guid.NewGuid().ToString("N");
  /// <summary>
  /// known maps each sorted id list to its set number, and pending holds the rows not yet inserted.
  /// </summary>
  private readonly Dictionary<string, int> known = new(StringComparer.Ordinal); private readonly List<(int Set, int Value)> pending = [];
  private bool created;
  /// <summary>
  /// Flush must run before any query that uses the returned condition. For example, [3,1,3,-2]
  /// gives key "1,3" and set 1 with rows (1,1) and (1,3); the same list again reuses set 1, and an
  /// empty list returns "1=0".
  /// </summary>
  internal string In(string field, IEnumerable<int> values)
  {
    var set = 0; int[] exact = [.. values.Where(v => v > 0).Distinct().Order()];
    if (exact.Length is 0) return "1=0";
    var key = string.Join(',', exact);
    if (!known.TryGetValue(key, out set)) { known.Add(key, set = known.Count + 1); pending.AddRange(exact.Select(v => (set, v))); }
    return $"{field} IN(SELECT Value FROM {table} WHERE SetId={set})";
  }
  internal async Task Flush(CancellationToken ct)
  {
    if (pending.Count is 0) return;
    if (!created)
    {
      // The table is created lazily on the first flush that has rows.
      using var create = new SqlCommand($"CREATE TABLE {table}(SetId int NOT NULL,Value int NOT NULL,PRIMARY KEY(SetId,Value))", connection, transaction) { CommandTimeout = timeout };
      await create.ExecuteNonQueryAsync(ct); created = true;
    }
    // All pending rows travel in one XML parameter, shredded by nodes(), rather than one parameter
    // per id.
    using var insert = new SqlCommand($"INSERT {table}(SetId,Value) SELECT n.r.value('@s','int'),n.r.value('@v','int') FROM @flowIds.nodes('/ids/r') n(r)", connection, transaction) { CommandTimeout = timeout };
    insert.Parameters.Add("@flowIds", SqlDbType.Xml).Value = new XElement("ids", pending.Select(p => new XElement("r", new XAttribute("s", p.Set), new XAttribute("v", p.Value)))).ToString(SaveOptions.DisableFormatting);
    await insert.ExecuteNonQueryAsync(ct); pending.Clear();
  }
  public async ValueTask DisposeAsync()
  {
    // The table is dropped only when it exists, the connection is open, and the transaction is
    // absent or already finished.
    if (!created || connection.State != ConnectionState.Open || transaction?.Connection is not null) return;
    using var drop = new SqlCommand($"IF OBJECT_ID('tempdb..{table}') IS NOT NULL DROP TABLE {table}", connection) { CommandTimeout = timeout };
    await drop.ExecuteNonQueryAsync();
  }
}
