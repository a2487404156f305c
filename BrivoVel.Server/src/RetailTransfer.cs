/*
 * Builds export files that push product and price data from the ERP database to a retail device: a
 * scale when the context program is "10-2-7", otherwise a Hugin POS. RetailTransferStore reads and
 * saves one per-company settings row in YazarKasaPos, which holds the device path and, for scales,
 * the scale type. Prepare reads active materials and their barcodes, prices each material and
 * formats the files. Complete writes one business-log entry per agent job. Each write runs in its
 * own serializable transaction that is rolled back and rethrown on any failure.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

/// <summary>
/// Save input; Version must match the stored row's version or the save is refused.
/// </summary>
sealed record RetailTransferSave(string Scope, string Version, string Path, int? Type);
/// <summary>
/// Count is the number of exported rows or lines, and Version is the settings version read while
/// preparing.
/// </summary>
sealed record RetailTransferPrepared(RetailAgentFile[] Files, int Count, string[] Warnings, string Version);
sealed class RetailTransferStore(SqlConnection c, RetailLabelContext context, int timeout) {
  /// <summary>
  /// Picks the scale columns, log codes and file formats; any other program value takes the Hugin
  /// path.
  /// </summary>
  bool Scale => context.Program == "10-2-7";
  internal async Task<RetailTransferSettings> Settings(SqlTransaction t, CancellationToken ct) {
    // The UPDLOCK,HOLDLOCK hints are added only when a transaction is given, so a caller's later
    // write to this row cannot race with another reader.
    var rows = await SqlRowReader.Read(c, t, "SELECT TOP(1) * FROM dbo.YazarKasaPos " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE SirketNo=@company ORDER BY Id", timeout, ct, ("@company", context.Scope.Company));
    var row = rows.SingleOrDefault();
    // When the company has no row, this returns Id 0, empty path, null type and empty version,
    // which Save treats as an insert.
    return row is null ? new(0, "", null, "") : new(Convert.ToInt32(row["Id"]), Convert.ToString(row[Scale ? "TeraziYolu" : "HuginUrunYol"]) ?? string.Empty, row.GetValueOrDefault("TeraziTuru") is null ? null : Convert.ToInt32(row["TeraziTuru"]), RetailPosStore.Version(row));
  }
  internal async Task Save(RetailTransferSave input, CancellationToken ct) {
    await using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
    await using var t = (SqlTransaction)tx;
    try {
      var old = await Settings(t, ct);
      // Optimistic concurrency: if another user saved since the screen loaded, the versions differ
      // and a 409 is raised before anything is written.
      if (old.Version != input.Version) throw new CardRuleException("Aktarım tanımı değişti. Ekranı yenileyin.", 409);
      // An out-of-range type such as 5 is rejected only when it differs from the stored type; null
      // skips the check.
      if (Scale && input.Type is int type && type is < 0 or > 4 && old.Type != type) throw new ArgumentException("Geçerli terazi türünü seçin.");
      var values = new Dictionary<string, object?> { [Scale ? "TeraziYolu" : "HuginUrunYol"] = input.Path ?? string.Empty };
      if (Scale) values["TeraziTuru"] = input.Type;
      // Company number is set only on insert, since an existing row already carries it.
      if (old.Id == 0) values["SirketNo"] = context.Scope.Company;
      SqlRecordSchema.Validate(await SqlRecordSchema.Read(c, t, "YazarKasaPos", timeout, ct), values, old.Id == 0);
      await ErpBusinessLog.Write(c, t, timeout, context.Scope.Company, context.Scope.UserId, context.UserName, 10, Scale ? 7 : 1, await SqlRecordWriter.Write(c, t, "YazarKasaPos", "Id", old.Id, values, timeout, ct), Scale ? "Terazi Aktarım Tanımı" : "Hugin POS Aktarım Tanımı", old.Id == 0, ct, false);
      await t.CommitAsync(ct);
    } catch {
      // The connection is null once the transaction has ended, so rollback is skipped then;
      // CancellationToken.None lets it run even after ct is cancelled.
      if (t.Connection is not null) await t.RollbackAsync(CancellationToken.None);
      throw;
    }
  }
  internal async Task<RetailTransferPrepared> Prepare(Dictionary<string, object?>? company, int type, bool changedOnly, CancellationToken ct) {
    // Only scale types 0, 3 and 4 have an output format here, and others fail with 409 before a
    // transaction is opened.
    if (Scale && type is not (0 or 3 or 4)) throw new CardRuleException("Bu terazi türünün çalışan çıktı formatı ERP kaynağında bulunmuyor. Başka bir terazi türüne dönüştürülmedi.", 409);
    await using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
    await using var t = (SqlTransaction)tx;
    try {
      var setting = await Settings(t, ct);
      await using var q = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = timeout };
      var access = SqlAccessScope.Material(q, context.Access, "m");
      q.Parameters.AddWithValue("@company", context.Scope.Company);
      // The join yields one row per barcode, so a material with three barcodes appears three
      // times; the scale filter keeps only weighed products with a non-empty barcode.
      q.CommandText = "SELECT m.*,b.Barkod ExportBarcode,b.ID ExportBarcodeId FROM dbo.Malzemeler m JOIN dbo.MalzemeBarkodlari b ON b.MalzemeId=m.MalzemeId AND b.SirketKodu=m.SirketKodu WHERE m.SirketKodu=@company AND m.Aktif=1 AND " + access + (Scale ? " AND m.TaritiliUrun=1 AND b.Barkod IS NOT NULL AND b.Barkod<>N''" : "") + " ORDER BY m.MalzemeId,b.ID";
      var rows = await MaterialService.Read(q, ct);
      var price = new ErpPricingService(c, context.Scope.Company, timeout);
      var prices = new Dictionary<int, decimal>();
      var warnings = new List<string>();
      var lines = new List<string>();
      var table = new List<string[]>();
      // One timestamp is shared so every price is evaluated for the same moment.
      var now = DateTime.Now;
      foreach (var row in rows) {
        var id = Convert.ToInt32(row["MalzemeId"]);
        // Row errors become "code: message" warnings instead of aborting the export, and an
        // overflow gets a fixed message.
        try {
          if (row.GetValueOrDefault("Kdv") is null) throw new ArgumentException("KDV oranı tanımlı değil.");
          if (Scale && row.GetValueOrDefault("Adi") is null) throw new ArgumentException("Malzeme adı tanımlı değil.");
          // Caches the price per material so extra barcode rows reuse it; a failed pricing is not
          // cached and is retried on the next barcode row.
          if (!prices.TryGetValue(id, out var amount)) prices[id] = amount = await price.RetailTransferPrice(row, company, Scale, now, t, ct);
          var product = new RetailTransferProduct(id, Convert.ToString(row["ExportBarcode"])!, Convert.ToString(row["Adi"])!, Convert.ToString(row.GetValueOrDefault("Brm1")) ?? string.Empty, Convert.ToString(row.GetValueOrDefault("GrupKodu")), row.GetValueOrDefault("TaritiliUrun") is true, amount, Convert.ToDecimal(row["Kdv"]));
          if (Scale && type == 4) {
            table.Add(RetailTransferFormats.ScaleNewRow(product));
            continue;
          }
          var line = Scale ? RetailTransferFormats.Scale(type, product) : RetailTransferFormats.Hugin(product);
          // A null result from the formatter drops the product without a warning.
          if (line is not null) lines.Add(line);
        } catch (ArgumentException e) { warnings.Add(Convert.ToString(row["Kodu"]) + ": " + e.Message); } catch (CardRuleException e) { warnings.Add(Convert.ToString(row["Kodu"]) + ": " + e.Message); } catch (OverflowException) { warnings.Add(Convert.ToString(row["Kodu"]) + ": Fiyat veya KDV değeri sayısal sınırı aşıyor."); }
      }
      // Lines are CRLF-separated with a trailing CRLF; no lines gives an empty body.
      var body = lines.Count == 0 ? string.Empty : string.Join("\r\n", lines) + "\r\n";
      // Scale type 4 gives one JSON table with headers; types 3 and 0 give one raw file each;
      // Hugin gives URUN.DAT plus a Mesaj.001 file whose fixed code depends on changedOnly.
      var files = Scale ? type == 4 ? new[] { new RetailAgentFile("PLUData1.xls", JsonSerializer.SerializeToUtf8Bytes(new { Headers = RetailTransferFormats.ScaleNewHeaders, Rows = table }), "xls-table") } : new[] { new RetailAgentFile(type == 3 ? "CASLP.PLU" : "PLU.Txt", Encoding.UTF8.GetBytes(body), "raw") } : new[] { new RetailAgentFile("URUN.DAT", Encoding.UTF8.GetBytes(body), "raw"), new RetailAgentFile("Mesaj.001", Encoding.UTF8.GetBytes((changedOnly ? "107200000000000" : "107100000000000") + "\r\n"), "raw") };
      await t.CommitAsync(ct);
      return new(files, Scale && type == 4 ? table.Count : lines.Count, [.. warnings], setting.Version);
    } catch {
      if (t.Connection is not null) await t.RollbackAsync(CancellationToken.None);
      throw;
    }
  }
  internal async Task Complete(RetailAgentJob job, CancellationToken ct) {
    await using var tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
    await using var t = (SqlTransaction)tx;
    try {
      // Makes completion idempotent: with serializable isolation and range locks, two concurrent
      // calls for one job cannot both find no entry and both log it.
      await using var q = new SqlCommand("SELECT COUNT(*) FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND SirketKodu=@company AND Header=@header AND Details LIKE @marker", c, t) { CommandTimeout = timeout };
      var title = Scale ? "Yerel Terazi Aktarımı" : "Yerel Hugin POS Aktarımı";
      q.Parameters.AddWithValue("@user", context.Scope.UserId);
      q.Parameters.AddWithValue("@company", context.Scope.Company);
      q.Parameters.AddWithValue("@header", "Web App · " + title);
      // The job id inside % wildcards matches the marker anywhere in Details.
      q.Parameters.AddWithValue("@marker", "%Yerel İş: " + job.Id.ToString("N") + "%");
      var exists = Convert.ToInt32(await q.ExecuteScalarAsync(ct)) > 0;
      if (!exists) await ErpBusinessLog.Write(c, t, timeout, context.Scope.Company, context.Scope.UserId, context.UserName, 10, Scale ? 7 : 1, 0, title, false, ct, details: "Yerel İş: " + job.Id.ToString("N"));
      await t.CommitAsync(ct);
    } catch {
      if (t.Connection is not null) await t.RollbackAsync(CancellationToken.None);
      throw;
    }
  }
}
