/*
 * Lists, shows and changes rows of dbo.InsaatImalatlari for one company, showing only rows whose
 * department, customer and project pass the caller's customer scope. List and Detail go through
 * Read, which builds one SELECT from Fields, Joins and Predicate, and Wire adds a content hash as
 * "version" and a lowercase "id". Command opens a serializable transaction and runs the caller's
 * demand check. It then re-reads the row under update locks and compares its hash with the
 * caller's. It then deletes the row or validates and writes the changes, logs the action, and
 * checks demand again before committing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class ConstructionManufacturingStore(SqlConnection connection, ConstructionManufacturingContext context, int timeout)
{
    /// <summary>
    /// ImageVersion is the hex SHA2-256 of the image bytes, so the row hash changes when the
    /// picture changes even though List never loads Resim.
    /// </summary>
    private const string Fields = "h.Id,h.SirketKodu,h.BolumKodu,h.Tarih,h.ProjeId,h.CariId,h.ImalatTuruId,h.ImalatTuruAdi,h.Aciklama,h.Miktar,h.BirimFiyat,h.ToplamTutar,h.HesapGoruldu,h.HesapGormeTarihi,h.HesapGoren,h.Onaylandi,h.Onayalayan,h.OnayTarihi,h.Ekleyen,h.EklemeTarihi,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),h.Resim)),2) ImageVersion,p.Kodu ProjeKodu,p.Adi ProjeAdi,c.Kodu CariKodu,c.Adi CariHesapAdi,t.Kodu ImalatTuruKodu,t.Adi ImalatTuruGuncelAdi";
    /// <summary>
    /// LEFT JOINs keep rows with no matching customer, project or type. Predicate then tests the
    /// joined company, so a row with CariId above zero but no matching customer gets a NULL
    /// comparison and is filtered out.
    /// </summary>
    private const string Joins = " LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId LEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId LEFT JOIN dbo.InsaatImalatTurleri t ON t.Id=h.ImalatTuruId AND t.SirketKodu=h.SirketKodu ";
    private string Predicate =>
        "h.SirketKodu=@company AND " + Department("h") +
        " AND (ISNULL(h.CariId,0)<=0 OR (c.SirketKodu=@company AND " + Department("c") +
        " AND " + (context.Customers.Unrestricted ? "1=1" : $"(ISNULL(c.YetkiKodu,'')='' OR EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@codes")} WHERE xmlValues.value=c.YetkiKodu)) AND NOT EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@types")} WHERE xmlValues.value=CONVERT(nvarchar(10),ISNULL(c.Turu,0)))") +
        ")) AND (ISNULL(h.ProjeId,0)<=0 OR (p.SirketKodu=@company AND " + Department("p") + "))";
    /// <summary>
    /// Unrestricted scope turns every department test into 1=1. Otherwise an empty or NULL
    /// BolumKodu always passes.
    /// </summary>
    private string Department(string alias) => context.Customers.Unrestricted ? "1=1" : $"(ISNULL({alias}.BolumKodu,'')='' OR EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@departments")} WHERE xmlValues.value={alias}.BolumKodu))";
    /// <summary>
    /// Every parameter is sent on each call, even when Predicate does not reference it. Hidden
    /// types are serialized with the invariant culture so they match the nvarchar text of c.Turu.
    /// </summary>
    private (string, object)[] Args(int id = 0) => [("@company", context.Company), ("@id", id), ("@departments", SqlXmlList.Serialize(context.Customers.Departments)), ("@codes", SqlXmlList.Serialize(context.Customers.Codes)), ("@types", SqlXmlList.Serialize(context.Customers.HiddenTypes.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))))];
    /// <summary>
    /// locked adds UPDLOCK,HOLDLOCK so the row stays locked until the transaction ends. id above
    /// zero narrows to one row, and image appends the Resim column.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, bool locked, bool image, int id, CancellationToken ct) => SqlRowReader.Read(connection, tx, "SELECT " + Fields + (image ? ",h.Resim" : "") + " FROM dbo.InsaatImalatlari h" + (locked ? " WITH(UPDLOCK,HOLDLOCK)" : "") + Joins + " WHERE " + Predicate + (id > 0 ? " AND h.Id=@id" : "") + " ORDER BY h.Id", timeout, ct, Args(id));
    /// <summary>
    /// The hash leaves out Resim, id and version. A Detail row (with image), a Wire output and
    /// Command's locked re-read (without image) therefore hash alike.
    /// </summary>
    private static string Version(Dictionary<string, object?> row) => SectoralDefinitionStore.Version(row.Where(p => p.Key is not ("Resim" or "id" or "version")).ToDictionary(p => p.Key, p => p.Value));
    private static Dictionary<string, object?> Wire(Dictionary<string, object?> raw)
    {
        var output = new Dictionary<string, object?>(raw, StringComparer.Ordinal);
        // The hash is taken from raw before "version" and "id" are added to the copy.
        output["version"] = Version(raw); output["id"] = raw["Id"]; return output;
    }
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct) => (await Read(null, false, false, 0, ct)).Select(Wire).ToList();
    internal async Task<Dictionary<string, object?>> Detail(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("İmalat kaydı seçin.");
        // A missing row and a row hidden by the scope both surface as access denied.
        // SingleOrDefault throws if more than one row matches.
        return Wire((await Read(null, false, true, id, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException());
    }
    internal async Task<object> Command(string action, ConstructionManufacturingCommand input, Func<CancellationToken, Task> demand, CancellationToken ct)
    {
        // Scope must equal the context's scope. A mismatch is answered with 409 before anything is
        // read.
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        if (input.Id <= 0) throw new ArgumentException("İmalat kaydı seçin.");
        // Changes are built before the transaction opens, stamped with the local time of this
        // moment.
        Dictionary<string, object?>? values = action == "delete" ? null : ConstructionManufacturingRules.Changes(action, context.UserName, DateTime.Now);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // demand runs inside the transaction, here and again before commit, so a lost permission
        // aborts the work.
        await demand(ct);
        var before = (await Read(tx, true, false, input.Id, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // An optimistic concurrency check: a stale hash from the list or detail gets 409.
        if (Version(before) != input.Version) throw new CardRuleException("İmalat başka bir işlemde değişmiş. Listeyi yenileyin.", 409);
        if (values is null)
        {
            // The delete is also bound to the company. Any count other than one row throws, and
            // disposing the uncommitted transaction rolls it back.
            await using var deleteCommand = new SqlCommand("DELETE dbo.InsaatImalatlari WHERE Id=@id AND SirketKodu=@company", connection, tx) { CommandTimeout = timeout };
            deleteCommand.Parameters.AddWithValue("@id", input.Id); deleteCommand.Parameters.AddWithValue("@company", context.Company);
            if (await deleteCommand.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("İmalat silinemedi.", 409);
        }
        else { var schema = await SqlRecordSchema.Read(connection, tx, "InsaatImalatlari", timeout, ct); SqlRecordSchema.Validate(schema, values, false); await SqlRecordWriter.Write(connection, tx, "InsaatImalatlari", "Id", input.Id, values, timeout, ct); }
        // The log text is built from the row as it was before the change, so deletions still
        // record date, total, customer, project and type.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 17, 5, input.Id, "İnşaat İmalatları · " + action, false, ct, action == "delete", null, ErpBusinessLog.Document(before["Tarih"], input.Id, "İnşaat İmalatı", before["ToplamTutar"] as decimal?, ErpBusinessLog.RecordName(before["CariKodu"], before["CariHesapAdi"]), null, null, before["Aciklama"], "Toplam Tutar (ERP; para birimi alanı yok)") + " · " + ErpBusinessLog.Fields(("Proje", ErpBusinessLog.RecordName(before["ProjeKodu"], before["ProjeAdi"])), ("İmalat Türü", before["ImalatTuruAdi"])));
        await demand(ct); await tx.CommitAsync(ct); return new { ok = true };
    }
}
