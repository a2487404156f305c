/*
 * Serves list, detail and delete endpoints for expense distribution vouchers of types 51 and 52.
 * ExpenseVoucherReader checks program access, opens a new company connection for each call and
 * hands it to an ExpenseVoucherStore bound to the caller's company and department access. The
 * store builds every header query from one shared projection and FROM clause, so all three
 * operations apply the same company, type and department filter. A client lists vouchers, keeps
 * each row's Version and the returned Scope, then sends both back to delete a voucher.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Delete request body; Scope and Version are expected to be the values the list call returned.
/// </summary>
internal sealed record ExpenseVoucherDelete(int Id, string Scope, string Version);

internal sealed class ExpenseVoucherReader(
    FormMenu menu,
    AccountingAuditService authorization,
    ErpDatabaseSettings settings,
    ErpIdentityService identities)
{
    private const string Program = "20-2-1";

    internal async Task<object> List(CancellationToken ct)
    {
        // Demo mode returns an empty, non-creatable list without checking access or opening a
        // connection.
        if (authorization.Demo) return new { VirmanMessaraf = true, Scope = "demo", Create = false, Items = Array.Empty<object>() };
        var (context, _) = await authorization.Access(Program, ct, true);
        await using var conn = menu.SirketBaglantisiOlustur(); await conn.OpenAsync(ct);
        var store = new ExpenseVoucherStore(conn, settings.CommandTimeoutSeconds, context);
        var items = await store.Headers(null, null, ct);
        // Headers asks for Limit + 1 rows (50001), so a count above 50000 means the list would be
        // cut off; it is refused instead of being returned partially.
        if (items.Count > 50000) throw new CardRuleException("Fiş listesi 50.000 kaydı aşıyor.");
        // The stamp is stored on each row so the client can send it back to Delete, which
        // recomputes it from the locked row and compares.
        foreach (var item in items) item["Version"] = CardRecordValues.Version(item);
        // Detail and Delete refuse any request whose scope differs from this value, so a stale
        // client cannot act under different access.
        var scope = InvoiceTaxReportService.Scope(context);
        // Create reflects the user's "Ekle" permission on this program and is only a flag for the
        // client.
        var create = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, Program);
        return new { VirmanMessaraf = false, Scope = scope, Create = create, Items = AccountingAuditService.Wire(items) };
    }

    internal async Task<object> Detail(int id, string scope, CancellationToken ct)
    {
        // Bad ids are rejected before any access check or database work.
        if (id <= 0) throw new ArgumentException("Fiş seçin.");
        var (context, _) = await authorization.Access(Program, ct, true);
        if (scope != InvoiceTaxReportService.Scope(context)) throw new ErpAccessDeniedException();
        await using var conn = menu.SirketBaglantisiOlustur(); await conn.OpenAsync(ct);
        return await new ExpenseVoucherStore(conn, settings.CommandTimeoutSeconds, context).Detail(id, ct);
    }

    internal async Task<object> Delete(ExpenseVoucherDelete input, CancellationToken ct)
    {
        // A missing Version is rejected because Delete relies on it to detect concurrent changes.
        if (input.Id <= 0 || string.IsNullOrWhiteSpace(input.Version)) throw new ArgumentException("Silinecek fişi seçin.");
        var (context, _) = await authorization.Access(Program, ct, true);
        // Deleting requires the "Cikar" permission on the program.
        if (input.Scope != InvoiceTaxReportService.Scope(context) || !await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, Program)) throw new ErpAccessDeniedException();
        await using var conn = menu.SirketBaglantisiOlustur(); await conn.OpenAsync(ct);
        return await new ExpenseVoucherStore(conn, settings.CommandTimeoutSeconds, context).Delete(input, ct);
    }

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/expense-vouchers", (ExpenseVoucherReader reader, CancellationToken ct) => AccountingAuditService.Result(() => reader.List(ct)));
        // scope is not a route value, so minimal APIs bind it from the query string.
        app.MapGet("/api/expense-vouchers/{id:int}", (int id, string scope, ExpenseVoucherReader reader, CancellationToken ct) => AccountingAuditService.Result(() => reader.Detail(id, scope, ct)));
        app.MapPost("/api/expense-vouchers/delete", (ExpenseVoucherDelete input, ExpenseVoucherReader reader, CancellationToken ct) => AccountingAuditService.Result(() => reader.Delete(input, ct)));
    }
}

internal sealed class ExpenseVoucherStore(SqlConnection connection, int timeout, BankContext context)
{
    /// <summary>
    /// Every query fetches one row more than this, so exceeding it can be detected without counting
    /// separately.
    /// </summary>
    internal const int Limit = 50000;
    /// <summary>
    /// Turu values other than 51 or 52 would give a NULL TurAdi, and a Durumu other than 0 or 1
    /// gives an empty DurumuYazi.
    /// </summary>
    private const string Projection = """
f.Id, f.Tarih, f.No, f.BelgeNo, f.Ozelkod, f.Turu, f.Durumu, f.Aciklama, f.Tutar, f.UretimId,
b.Adi Bolum, w.AmbarKodu, target.AmbarKodu HedefAmbarKodu,
CASE f.Turu WHEN 51 THEN N'Masraf Dağılım Fişi(Virman)' WHEN 52 THEN N'Demirbaş Masraf Dağılım Fişi(Virman)' END TurAdi,
CASE f.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END DurumuYazi
""";
    /// <summary>
    /// The inner join to Bolumler drops vouchers whose department has no row for the company, and
    /// unrestricted users skip the department list check.
    /// </summary>
    private static readonly string From = $"""
FROM dbo.MasrafDagilimFisleri f
JOIN dbo.Bolumler b ON b.SirketKodu=f.SirketKodu AND b.BolumKodu=f.BolumKodu
LEFT JOIN dbo.MalzemeAmbarlari w ON w.SirketKodu=f.SirketKodu AND w.ID=f.AmbarId
LEFT JOIN dbo.MalzemeAmbarlari target ON target.SirketKodu=f.SirketKodu AND target.ID=f.HedefAmbarId
WHERE f.SirketKodu=@company AND f.Turu IN(51,52)
    AND (@admin=1 OR f.BolumKodu IN(SELECT value FROM {SqlXmlList.Rows("@departments")}))
""";

    internal async Task<List<Dictionary<string, object?>>> Headers(SqlTransaction? transaction, int? id, CancellationToken ct, bool forDelete = false)
    {
        // COL_LENGTH returns NULL when the column does not exist, so the query then selects a NULL
        // bit under the same name.
        var mark = await SqlRowReader.Read(connection, transaction, "SELECT COL_LENGTH(N'dbo.MasrafDagilimFisleri',N'Muhasebelesti') size", timeout, ct);
        var markedColumn = mark[0]["size"] == null ? "CAST(NULL AS bit)" : "f.Muhasebelesti";
        // For deletes the header read takes update and range locks that stay held until the
        // transaction ends.
        var from = forDelete ? From.Replace("MasrafDagilimFisleri f", "MasrafDagilimFisleri f WITH(UPDLOCK,HOLDLOCK)") : From;
        // An id of null becomes 0, which matches every voucher; a positive id limits the result to
        // at most one row.
        return await SqlRowReader.Read(connection, transaction,
            $"SELECT TOP({Limit + 1}) {Projection}, {markedColumn} Muhasebelesti {from} AND (@id=0 OR f.Id=@id) ORDER BY f.Id", timeout, ct,
            ("@company", context.Company), ("@admin", context.Access.Unrestricted),
            ("@departments", SqlXmlList.Serialize(context.Access.Departments)), ("@id", id ?? 0));
    }

    /// <summary>
    /// Only types 51 and 52 pass the header filter, so 52 reads asset detail rows and 51 reads the
    /// general table.
    /// </summary>
    private static string DetailTable(int type) => type == 52 ? "DemirbasBelgeDetaylari" : "BelgeDetaylari";

    internal async Task<object> Detail(int id, CancellationToken ct)
    {
        // RepeatableRead keeps the header row read below locked while the detail rows are read.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        // A voucher that is missing, of another company or outside the user's departments is
        // refused the same way.
        var header = (await Headers(transaction, id, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var type = Convert.ToInt32(header["Turu"]);
        var advance = type == 52;
        var detailTable = DetailTable(type);
        // Type 52 joins asset cards by their Id through DemirbasId; type 51 joins material cards
        // by MalzemeId.
        var cards = advance ? "Demirbaslar" : "Malzemeler";
        var codeColumn = advance ? "DemirbasId" : "MalzemeId";
        var cardKey = advance ? "Id" : "MalzemeId";
        // This command is never executed; it only collects the parameters MaterialService.Scope
        // adds for its filter on alias c, which are copied into queryParameters below.
        using var cardParameters = new SqlCommand();
        var cardScope = advance ? "1=1" : MaterialService.Scope(cardParameters, context.Access, "c");
        var queryParameters = new List<(string Name, object? Value)> { ("@company", context.Company), ("@id", id), ("@type", type),
            ("@admin", context.Access.Unrestricted), ("@departments", SqlXmlList.Serialize(context.Access.Departments)) };
        queryParameters.AddRange(cardParameters.Parameters.Cast<SqlParameter>().Select(p => ((string)p.ParameterName, p.Value)));
        // The card scope sits in the LEFT JOIN's ON clause, so a row whose card is out of scope
        // still appears with null Kodu and Adi; rows flagged AmbarFisAltSatiri are left out.
        var rows = await SqlRowReader.Read(connection, transaction, $"""
SELECT TOP({Limit + 1}) d.ID Id, c.Kodu, c.Adi, d.Brm, d.Miktar, d.AnaMiktari, d.BrmFiyati, d.Brut,
    d.Net, d.Kdv, d.GenelTutar, d.Aciklama, m.Kodu MasrafMerkezi, target.Kodu HedefMasrafMerkezi, p.Kodu Proje
FROM dbo.[{detailTable}] d
LEFT JOIN dbo.[{cards}] c ON c.SirketKodu=d.SirketKodu AND c.[{cardKey}]=d.[{codeColumn}] AND {cardScope}
LEFT JOIN dbo.MasrafMerkezleri m ON m.SirketKodu=d.SirketKodu AND m.Id=d.MasrafMerkeziId
LEFT JOIN dbo.MasrafMerkezleri target ON target.SirketKodu=d.SirketKodu AND target.Id=d.MasrafMerkeziIdKarsi
LEFT JOIN dbo.ProjeKodlari p ON p.SirketKodu=d.SirketKodu AND p.Id=d.ProjeId
WHERE d.SirketKodu=@company AND d.BelgeId=@id AND d.Turu=@type AND ISNULL(d.AmbarFisAltSatiri,0)=0
    AND (@admin=1 OR d.BolumKodu IN(SELECT value FROM {SqlXmlList.Rows("@departments")}))
ORDER BY d.ID
""", timeout, ct, queryParameters.ToArray());
        if (rows.Count > Limit) throw new CardRuleException("Fiş ayrıntısı 50.000 satırı aşıyor.");
        await transaction.CommitAsync(ct);
        return new { Header = AccountingAuditService.Wire(header), Rows = AccountingAuditService.Wire(rows) };
    }

    internal async Task<object> Delete(ExpenseVoucherDelete input, CancellationToken ct)
    {
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var row = (await Headers(transaction, input.Id, ct, true)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A different stamp means the voucher changed since the client listed it, so the user must
        // refresh.
        if (CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Fiş başka bir işlemde değişti. Listeyi yenileyin.");
        // Convert.ToInt32 turns a null UretimId into 0, so only vouchers with a positive
        // production id are blocked.
        if (Convert.ToInt32(row["UretimId"]) > 0) throw new CardRuleException("Üretim modülünden oluşturulan fişi üretim modülünden silin.");
        var type = Convert.ToInt32(row["Turu"]);
        var detailTable = DetailTable(type);
        // The batch first refuses when any foreign key referencing either table has a cascading
        // delete action, then, for restricted users, when any detail row belongs to a department
        // outside their list, and only then deletes detail rows followed by the header.
        await using var command = new SqlCommand(SqlXmlList.Materialize("@departments") + $"""
IF EXISTS (SELECT 1 FROM sys.foreign_keys WHERE delete_referential_action<>0
    AND referenced_object_id IN (OBJECT_ID(N'dbo.MasrafDagilimFisleri'),OBJECT_ID(N'dbo.{detailTable}')))
    THROW 51002, 'Beklenmeyen otomatik silme ilişkisi.', 1;
IF EXISTS (SELECT 1 FROM dbo.[{detailTable}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company
    AND BelgeId=@id AND Turu=@type AND @admin=0
    AND NOT EXISTS (SELECT 1 FROM {SqlXmlList.Rows("@departments")} WHERE xmlValues.value=BolumKodu))
    THROW 51001, 'Fiş satırının bölümü yetki dışında.', 1;
DELETE FROM dbo.[{detailTable}] WHERE SirketKodu=@company AND BelgeId=@id AND Turu=@type;
DELETE FROM dbo.MasrafDagilimFisleri WHERE SirketKodu=@company AND Id=@id AND Turu=@type;
""", connection, transaction) { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@company", context.Company);
        command.Parameters.AddWithValue("@id", input.Id);
        command.Parameters.AddWithValue("@type", type);
        command.Parameters.AddWithValue("@admin", context.Access.Unrestricted);
        command.Parameters.Add("@departments", System.Data.SqlDbType.Xml).Value = SqlXmlList.Serialize(context.Access.Departments).Xml;
        // 51001 and 51002 are the numbers thrown by the batch above; 547 is SQL Server's
        // constraint conflict error, raised when other records still reference the voucher.
        try { await command.ExecuteNonQueryAsync(ct); }
        catch (SqlException ex) when (ex.Number == 51001) { throw new ErpAccessDeniedException(); }
        catch (SqlException ex) when (ex.Number == 51002) { throw new CardRuleException("Fiş tablosunda doğrulanmamış otomatik silme ilişkisi var."); }
        catch (SqlException ex) when (ex.Number == 547) { throw new CardRuleException("Fiş bağlı kayıtlarda kullanıldığı için silinemiyor."); }
        // The log entry is written inside the same transaction, so if logging fails the
        // transaction is disposed without commit and the delete is rolled back.
        await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName,
            20, 1, input.Id, "Masraf dağılım fişi silme", false, ct, true, null, ErpBusinessLog.Document(
                row["Tarih"], row["No"], row["TurAdi"], row["Tutar"] == null ? null : Convert.ToDecimal(row["Tutar"]), null, null, null, row["Aciklama"], "Tutar (TL)"));
        await transaction.CommitAsync(ct);
        return new { Id = input.Id };
    }
}
