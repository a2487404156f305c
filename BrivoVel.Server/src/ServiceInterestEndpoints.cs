/*
 * Reads and writes the service-interest data in two modes: "settings", a single parameter row
 * whose secret fields are blanked on output, and "rates", a list of rate rows. Two HTTP routes
 * pass each call to ServiceInterestService, and Result turns its known exceptions into status
 * codes. ServiceInterestStore does the SQL work. Each write runs in one serializable transaction:
 * it locks and re-reads the rows, checks the client's version hash against them, authorizes each
 * action, and then saves and logs. Nothing is committed unless every step succeeds.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Http;
using BrivoVel.Application;

internal static class ServiceInterestEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The service's result is returned as the 200 body, so any exception Result does not catch
        // is not turned into a status code here.
        app.MapGet("/api/service-interest/{mode}", (string mode, ServiceInterestService s, CancellationToken ct) => Result(() => s.List(mode, ct)));
        app.MapPost("/api/service-interest/{mode}/{action}", (string mode, string action, ServiceInterestCommand input, ServiceInterestService s, CancellationToken ct) => Result(() => s.Write(mode, action, input, ct)));
    }

    /// <summary>
    /// Exception types not listed here propagate unchanged. ArgumentException subclasses also land
    /// in the 400 branch. The CardRuleException branch uses the exception's own Status, which Write
    /// sets to 409.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        catch (CardRuleException exception) { return Results.Problem(statusCode: exception.Status, detail: exception.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "İşlem yetkiniz bulunmuyor. Email/SMS ayarları için yönetici yetkisi gerekir."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException exception) { return Results.Problem(statusCode: 503, detail: $"Web App · İşlem geri alındı (SQL {exception.Number}). Ekranı yenileyin."); }
    }
}

internal sealed class ServiceInterestStore(Microsoft.Data.SqlClient.SqlConnection c, string company, int timeout, string scope)
{
    /// <summary>
    /// Settings mode selects only the lowest-Id row (TOP(1) with ORDER BY Id), and rates mode
    /// selects every row. The fixed order keeps the version hash stable. Inside a transaction,
    /// UPDLOCK,HOLDLOCK hold the rows read until commit, so they cannot change between the version
    /// check and the save.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(string mode, Microsoft.Data.SqlClient.SqlTransaction? tx, CancellationToken ct) =>
        SqlRowReader.Read(c, tx, $"SELECT {(mode == "settings" ? "TOP(1)" : "")} Id id,{string.Join(",", (mode == "settings" ? ServiceInterestRules.Fields.Select(f => f.Field) : ServiceInterestRules.RateFields).Select(f => $"[{f}]"))} FROM dbo.[{ServiceInterestRules.Table(mode)}] {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} ORDER BY Id", timeout, ct);

    /// <summary>
    /// Hashes the scope, the mode and the rows as JSON. A row change or a different scope gives a
    /// different value, and Write rejects that value with 409.
    /// </summary>
    internal string Version(string mode, IEnumerable<Dictionary<string, object?>> rows) =>
        Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(VersionKey, System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { scope, mode, rows }))));

    /// <summary>
    /// In settings mode a Secret field is sent as null rather than its value. Decimals are sent as
    /// invariant strings, for example 12.50m becomes "12.50", and dates become "yyyy-MM-dd".
    /// </summary>
    internal static List<Dictionary<string, object?>> PublicRows(string mode, IEnumerable<Dictionary<string, object?>> rows) => [.. rows.Select(row => row.ToDictionary(p => p.Key, p =>
        mode == "settings" && ServiceInterestRules.Secret(p.Key) ? null : p.Value is decimal value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : p.Value is DateTime date ? date.ToString("yyyy-MM-dd") : p.Value))];

    internal async Task Write(string mode, string action, ServiceInterestCommand input, int user, string name, Func<Microsoft.Data.SqlClient.SqlTransaction, string, Task> authorize, Dictionary<string, System.Text.Json.JsonElement>[] defaults, CancellationToken ct)
    {
        var table = ServiceInterestRules.Table(mode);
        // A failure at any later step leaves the transaction uncommitted, and disposing it in
        // finally rolls it back.
        var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            await authorize(tx, "Oku");
            var rows = await Read(mode, tx, ct);
            // Optimistic concurrency: the client must send back the version of the rows it was
            // shown.
            if (Version(mode, rows) != input.Version) throw new CardRuleException("Kayıt veya kullanıcı/şirket oturumu değişti. Ekranı yenileyin.", 409);
            // Only a rates row with an Id of at least 1 can be deleted.
            if (action == "delete" && (mode != "rates" || !input.Id.HasValue || input.Id.Value < 1)) throw new ArgumentException("Silinecek faiz kaydını seçin.");
            if (action == "delete")
            {
                await authorize(tx, "Cikar");
                // Looks the Id up in the rows locked above, so the log can record the deleted
                // values.
                var row = rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == input.Id) ?? throw new CardRuleException("Kayıt bulunamadı.", 409);
                await using var cmd = new Microsoft.Data.SqlClient.SqlCommand("DELETE dbo.FaizOranlari WHERE Id=@id", c, tx) { CommandTimeout = timeout };
                cmd.Parameters.AddWithValue("@id", input.Id);
                // An affected count other than 1 aborts the whole transaction.
                if (await cmd.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Kayıt silinemedi.", 409);
                await Log(mode, tx, input.Id!.Value, user, name, false, true, ErpBusinessLog.Fields(("Yürürlük Tarihi", row["BaslangicTarih"]), ("Gecelik Alış (%)", row["GeccelikFaizOraniAlis"]), ("Gecelik Satış (%)", row["GeccelikFaizOraniSatis"]), ("Reeskont (%)", row["ReeskontOrani"]), ("Avans (%)", row["AvansFaizOrani"])), ct);
            }
            else if (action == "defaults")
            {
                // Defaults need both "Ekle" and "Duzenle", because each default either updates an
                // existing row or adds a new one.
                if (mode != "rates") throw new ArgumentException("Bu ayarlarda standart oluşturulamaz.");
                await authorize(tx, "Ekle");
                await authorize(tx, "Duzenle");
                foreach (var d in defaults)
                {
                    var valuesRow = ServiceInterestRules.Rate(new ServiceInterestChange(0, d), DateTime.Today);
                    var date = valuesRow["BaslangicTarih"];
                    // When a row already has the same BaslangicTarih, it is updated. Otherwise
                    // Save gets id 0, and Log records the write as an addition.
                    var current = rows.FirstOrDefault(r => Equals(r["BaslangicTarih"], date));
                    await Save(mode, tx, current == null ? 0 : Convert.ToInt32(current["id"]), valuesRow, user, name, ct);
                }
            }
            else if (action != "save") { throw new ArgumentException("İşlem geçersiz."); }
            else
            {
                // Rejects an empty list, null rows, negative Ids and a repeated positive Id.
                // Several rows with Id 0 are allowed, since each is a new record.
                if (input.Rows == null || input.Rows.Length == 0 || input.Rows.Any(r => r == null || r.Id < 0) || input.Rows.Where(r => r.Id > 0).GroupBy(r => r.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Kaydedilecek satırlar geçersiz.");
                foreach (var row in input.Rows)
                {
                    await authorize(tx, row.Id == 0 ? "Ekle" : "Duzenle");
                    if (row.Id > 0 && !rows.Any(r => Convert.ToInt32(r["id"]) == row.Id)) throw new CardRuleException("Kayıt bulunamadı.", 409);
                }
                if (mode == "settings")
                {
                    // Exactly one row is accepted. Its Id must equal the existing row's Id, or be
                    // 0 when the table is empty, so settings stay a single record.
                    if (input.Rows.Length != 1 || input.Rows[0].Id != (rows.Count == 0 ? 0 : Convert.ToInt32(rows[0]["id"]))) throw new ArgumentException("Parametre kaydı geçersiz.");
                    var current = rows.FirstOrDefault();
                    var values = ServiceInterestRules.Settings(input.Rows[0].Values, current, input.ClearSecrets);
                    await Save(mode, tx, input.Rows[0].Id, values, user, name, ct);
                }
                else
                {
                    // New rows take today's date in the Turkey Standard Time zone, not the
                    // server's local date.
                    var prepared = input.Rows.Select(r => (id: r.Id, values: ServiceInterestRules.Rate(r, TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time").Date))).ToArray();
                    ServiceInterestRules.UniqueDates(rows, prepared);
                    // Updated rows drop BaslangicTarih, so an update never moves an existing row's
                    // date.
                    foreach (var r in prepared) { if (r.id > 0) r.values.Remove("BaslangicTarih"); await Save(mode, tx, r.id, r.values, user, name, ct); }
                }
            }
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }

    private async Task Save(string mode, Microsoft.Data.SqlClient.SqlTransaction tx, int id, Dictionary<string, object?> values, int user, string name, CancellationToken ct)
    {
        var table = ServiceInterestRules.Table(mode);
        // The table schema is read again on every save. Validate gets id == 0 so that it can apply
        // the rules for a new record.
        var schema = await SqlRecordSchema.Read(c, tx, table, timeout, ct); SqlRecordSchema.Validate(schema, values, id == 0);
        // The log uses the Id the writer returns, so new rows are logged under their new Id.
        var saved = await SqlRecordWriter.Write(c, tx, table, "Id", id, values, timeout, ct); await Log(mode, tx, saved, user, name, id == 0, false, null, ct);
    }

    /// <summary>
    /// The log message is chosen by mode and, for rates, by whether the row was deleted.
    /// </summary>
    private Task Log(string mode, Microsoft.Data.SqlClient.SqlTransaction tx, int id, int user, string name, bool added, bool deleted, string? details, CancellationToken ct) =>
        ErpBusinessLog.Write(c, tx, timeout, company, user, name, 99, mode == "settings" ? 6 : 17, id, mode == "settings" ? "Email ve SMS servisi ayarları kaydedildi" : deleted ? "Faiz oranı silindi" : "Faiz oranı kaydedildi", added, ct, deleted, details: details);

    /// <summary>
    /// The key is random and held only by this process. Versions issued before a restart, or by
    /// another process, will not match and end in 409.
    /// </summary>
    private static readonly byte[] VersionKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
}
