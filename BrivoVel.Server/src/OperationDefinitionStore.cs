/*
 * Reads and writes production operation definitions and their machine links for the company in the
 * session context, using serializable transactions on the shared connection. Every query goes
 * through Rows, and Raw finds an operation only within the context company. Open returns a version
 * token and the session scope, and Save, Machine and Delete must send both back. Each write
 * re-reads the operation under update locks and compares the version, so a stale screen gets a 409
 * instead of overwriting newer data. Each write also records an audit entry in the same
 * transaction before committing.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using IsolationLevel = System.Data.IsolationLevel;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The context supplies Company, Scope, UserId and UserName. The department value is written as
/// BolumKodu only when a new operation is inserted.
/// </summary>
internal sealed class OperationDefinitionStore(SqlConnection connection, SectoralDefinitionContext context, int timeout, string department = "")
{
    private Task<List<Dictionary<string, object>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        return SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    }
    /// <summary>
    /// Lock hints are added only when a transaction is passed, so inside a write the read row stays
    /// locked until commit. A missing Id and another company's Id both raise access denied, never a
    /// not-found error.
    /// </summary>
    private async Task<Dictionary<string, object>> Raw(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var rows = await Rows(tx, "SELECT * FROM dbo.UretimOperasyonlari " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", context.Company));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Rows are ordered by Id so the version derived from them stays the same for unchanged data.
    /// </summary>
    private Task<List<Dictionary<string, object>>> Links(int id, SqlTransaction? tx, CancellationToken ct) => Rows(tx,
        "SELECT * FROM dbo.UretimOperasyonMakineTezgahBaglanti " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE OperasyonId=@id ORDER BY Id", ct, ("@id", id));
    /// <summary>
    /// The token covers the operation row and all its links, so changing a single machine link also
    /// makes an open screen stale.
    /// </summary>
    private async Task<string> Version(Dictionary<string, object> row, SqlTransaction? tx, CancellationToken ct) =>
        SectoralDefinitionStore.Version(new { row, links = await Links(Convert.ToInt32(row["Id"]), tx, ct) });
    /// <summary>
    /// A different scope means the user or company changed after the screen was opened, so the
    /// request is rejected with 409.
    /// </summary>
    private void Scope(string scope)
    {
        if (scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
    }
    private async Task<Dictionary<string, object>> Checked(int id, string version, SqlTransaction tx, CancellationToken ct)
    {
        var row = await Raw(id, tx, ct);
        if (await Version(row, tx, ct) != version) throw new CardRuleException("Operasyon veya makine bağlantıları değişmiş. Ekranı yeniden açın.", 409);
        return row;
    }
    /// <summary>
    /// Price columns are selected only with price rights. KullanimSayisi counts bill-of-material
    /// uses, and Delete refuses any operation whose count is above zero.
    /// </summary>
    internal async Task<List<Dictionary<string, object>>> List(bool prices, CancellationToken ct)
    {
        const string Fields = "o.Id id,o.Id,o.No,o.Adi,o.Aciklama,o.Aktif,o.MakineTezgahIsDagilimTipi,o.OperasyonTipiYazi,o.SonucOperasyonu,o.SecenekliOparasyon,o.OperasyonGrubu,o.Ekleyen,o.EkleyenAdiSoyadi,o.EklemeTarihi,o.Degistiren,o.DegistirenAdiSoyadi,o.DegistirmeTarihi";
        const string Price = ",o.DkBasiMaliyet,o.DkBasiMaliyetHazirlik";
        return await Rows(null, "SELECT " + Fields + (prices ? Price : "") + ",(SELECT COUNT(*) FROM dbo.UrunAgacOperasyonlari a WHERE a.OperasyonId=o.Id) KullanimSayisi FROM dbo.UretimOperasyonlari o WHERE o.SirketKodu=@company ORDER BY o.No,o.Id", ct, ("@company", context.Company));
    }
    internal async Task<object> Open(int id, bool prices, CancellationToken ct)
    {
        // Id 0 opens a blank new operation with defaults and a null version.
        if (id < 0) throw new ArgumentException("Operasyon kimliği geçersiz.");
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var row = id > 0 ? await Raw(id, tx, ct) : OperationDefinitions.Defaults();
            string? version = id > 0 ? await Version(row, tx, ct) : null;
            var machines = id > 0 ? await Rows(tx, "SELECT b.Id id,b.Id,b.SiraNo,b.HazirlikSuresiDk,b.BirimIslemSuresiDk,b.DagitimAgirligi,b.MakineTezgahId,m.Kodu,m.Adi FROM dbo.UretimOperasyonMakineTezgahBaglanti b "
                + "LEFT JOIN dbo.Makineler m ON m.Id=b.MakineTezgahId AND m.SirketKodu=@company WHERE b.OperasyonId=@id ORDER BY b.SiraNo,b.Id", ct, ("@company", context.Company), ("@id", id)) : [];
            // Removing financial fields here keeps cost values out of the response for callers
            // without price rights.
            if (!prices) foreach (var field in OperationDefinitions.Fields.Where(f => OperationDefinitions.Financial(f.Field))) row.Remove(field.Field);
            // The suggested No is the highest Id plus one as text; for example, a last Id of 41
            // gives "42", and an empty table gives "". It is only a suggestion, because Save
            // checks uniqueness again.
            if (id == 0) { var rows = await Rows(tx, "SELECT TOP(1) Id FROM dbo.UretimOperasyonlari WHERE SirketKodu=@company ORDER BY Id DESC", ct, ("@company", context.Company)); row["No"] = rows.Count == 0 ? "" : (Convert.ToInt32(rows[0]["Id"]) + 1).ToString(); }
            var groups = await Rows(tx, "SELECT DISTINCT OperasyonGrubu name FROM dbo.UretimOperasyonlari WHERE SirketKodu=@company AND OperasyonGrubu IS NOT NULL ORDER BY OperasyonGrubu", ct, ("@company", context.Company));
            // The transaction is committed even though it only reads, which ends it and releases
            // its locks.
            await tx.CommitAsync(ct);
            return new { id, version, scope = context.Scope, row, machines, groups };
        }
        finally { tx.Dispose(); }
    }
    /// <summary>
    /// An empty search returns every machine of the company; otherwise the text must appear in the
    /// code or the name.
    /// </summary>
    internal Task<List<Dictionary<string, object>>> Machines(string search, CancellationToken ct) => Rows(null,
        "SELECT Id id,Kodu code,Adi name,HazirlikSuresiDk FROM dbo.Makineler WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY Kodu,Id",
        ct, ("@company", context.Company), ("@search", search));
    internal async Task<int> Save(OperationWrite input, bool prices, CancellationToken ct)
    {
        // The scope is checked before any transaction starts.
        Scope(input.Scope); if (input.Id < 0 || input.Values is null) throw new ArgumentException("Operasyon kayıt isteği geçersiz.");
        // Any financial key sent without price rights is denied rather than silently dropped.
        if (!prices && input.Values.Keys.Any(OperationDefinitions.Financial)) throw new ErpAccessDeniedException();
        var values = ProductionDefinitions.Parse(OperationDefinitions.Fields, input.Values);
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // Existing operations are locked and version-checked; previous stays null for an
            // insert.
            Dictionary<string, object>? previous = input.Id > 0 ? await Checked(input.Id, input.Version, tx, ct) : null;
            // On insert, defaults fill only keys the client did not send, while company and
            // department are always forced.
            if (previous is null) { foreach (var item in OperationDefinitions.Defaults()) values.TryAdd(item.Key, item.Value); values["SirketKodu"] = context.Company; values["BolumKodu"] = department; }
            // A lookup index is validated only when it is sent and differs from the stored value.
            // For example, with three types an index of 3 fails. A valid type also stores its text
            // in OperasyonTipiYazi.
            foreach (var lookup in new[] { ("OperasyonTipi", OperationDefinitions.Types), ("MakineTezgahIsDagilimTipi", OperationDefinitions.Distributions) })
                if (values.TryGetValue(lookup.Item1, out var value) && (previous is null || !Equals(previous.GetValueOrDefault(lookup.Item1), value)))
                { int index = value is null ? -1 : Convert.ToInt32(value); if (index < 0 || index >= lookup.Item2.Length) throw new CardRuleException("Geçerli bir " + OperationDefinitions.Fields.Single(f => f.Field == lookup.Item1).Title + " seçin."); if (lookup.Item1 == "OperasyonTipi") values["OperasyonTipiYazi"] = lookup.Item2[index]; }
            // No may have at most 16 characters and must be unique within the company, excluding
            // this record. The lock makes a concurrent save with the same No wait.
            if (values.TryGetValue("No", out var no)) { if (Convert.ToString(no)!.Length > 16) throw new CardRuleException("No en fazla 16 karakter olabilir."); if ((previous is null || !Equals(previous["No"], no)) && (await Rows(tx, "SELECT TOP(1) Id FROM dbo.UretimOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE No=@no AND SirketKodu=@company AND Id<>@id", ct, ("@no", no), ("@company", context.Company), ("@id", input.Id))).Count > 0) throw new CardRuleException("Bu No başka bir operasyonda kullanılmış.", 409); }
            // Inserts stamp the Ekleyen fields and updates stamp the Degistiren fields, so
            // creation data is never overwritten.
            values[previous is null ? "Ekleyen" : "Degistiren"] = context.UserName + " · Web App";
            values[(previous is null ? "Ekleyen" : "Degistiren") + "AdiSoyadi"] = context.UserName + " · Web App";
            values[previous is null ? "EklemeTarihi" : "DegistirmeTarihi"] = DateTime.Now;
            // The values are validated against the table schema, and the last argument marks an
            // insert.
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, "UretimOperasyonlari", timeout, ct), values, previous is null);
            var id = await SqlRecordWriter.Write(connection, tx, "UretimOperasyonlari", "Id", input.Id, values, timeout, ct);
            // A new operation saved without a No gets its own Id as its No. If that number is
            // taken, the exception rolls back the insert as well, because the transaction is
            // disposed without a commit.
            if (previous is null && string.IsNullOrEmpty(Convert.ToString(values["No"])))
            {
                string auto = id.ToString();
                if ((await Rows(tx, "SELECT TOP(1) Id FROM dbo.UretimOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE No=@no AND SirketKodu=@company AND Id<>@id", ct, ("@no", auto), ("@company", context.Company), ("@id", id))).Count > 0) throw new CardRuleException("Önerilen numara kullanılmış. Elle farklı bir No girin.", 409);
                await SqlRecordWriter.Write(connection, tx, "UretimOperasyonlari", "Id", id, new() { ["No"] = auto }, timeout, ct);
            }
            // The audit uses the row re-read after all writes, so it shows the final No.
            await Audit(tx, id, await Raw(id, tx, ct), previous is null ? "Ekle" : "Düzenle", ct); await tx.CommitAsync(ct); return id;
        }
        finally { tx.Dispose(); }
    }
    internal async Task<string> Machine(OperationMachineCommand input, CancellationToken ct)
    {
        // Links need a saved operation, so Id 0 is rejected.
        Scope(input.Scope); if (input.Id <= 0) throw new ArgumentException("Önce operasyonu kaydedin.");
        if (input.Action is not "add" and not "remove") throw new ArgumentException("Makine bağlantı komutu geçersiz.");
        // Fields are parsed only for add; an add without values is rejected before any transaction
        // starts.
        var values = input.Action == "add" ? ProductionDefinitions.Parse(OperationDefinitions.MachineFields, input.Values ?? throw new ArgumentException("Makine alanları eksik.")) : null;
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var row = await Checked(input.Id, input.Version, tx, ct);
            if (values is not null)
            {
                // The machine must exist in this company, and HOLDLOCK keeps it from being removed
                // until commit.
                if (!values.TryGetValue("MakineTezgahId", out var machine) || Convert.ToInt32(machine ?? 0) <= 0 || (await Rows(tx, "SELECT Id FROM dbo.Makineler WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", machine), ("@company", context.Company))).Count == 0) throw new CardRuleException("Bu şirkete ait bir makine tezgah seçin.");
                // The default order number comes after existing links; for example, two links give
                // SiraNo 3. Times default to 0 and the weight defaults to 100.
                values.TryAdd("SiraNo", (await Links(input.Id, tx, ct)).Count + 1); values.TryAdd("HazirlikSuresiDk", 0m); values.TryAdd("BirimIslemSuresiDk", 0m); values.TryAdd("DagitimAgirligi", 100m); values["OperasyonId"] = input.Id;
                SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, "UretimOperasyonMakineTezgahBaglanti", timeout, ct), values, true);
                await SqlRecordWriter.Write(connection, tx, "UretimOperasyonMakineTezgahBaglanti", "Id", 0, values, timeout, ct);
            }
            else
            {
                // A link that does not belong to this operation is treated as access denied.
                if (!(await Links(input.Id, tx, ct)).Any(r => Convert.ToInt32(r["Id"]) == input.LinkId)) throw new ErpAccessDeniedException();
                await Rows(tx, "DELETE dbo.UretimOperasyonMakineTezgahBaglanti WHERE Id=@link AND OperasyonId=@id", ct, ("@link", input.LinkId), ("@id", input.Id));
            }
            await Audit(tx, input.Id, row, input.Action == "add" ? "Makine Ekle" : "Makine Kaldır", ct);
            // The new version includes the changed links, so the client can keep editing without
            // reopening the screen.
            var version = await Version(row, tx, ct);
            await tx.CommitAsync(ct); return version;
        }
        finally { tx.Dispose(); }
    }
    internal async Task Delete(SectoralDefinitionDelete input, CancellationToken ct)
    {
        Scope(input.Scope); var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var row = await Checked(input.Id, input.Version, tx, ct);
            // An operation used in any bill of materials cannot be deleted.
            if ((await Rows(tx, "SELECT TOP(1) Id FROM dbo.UrunAgacOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE OperasyonId=@id", ct, ("@id", input.Id))).Count > 0) throw new CardRuleException("Ürün ağaçlarında kullanılan operasyon silinemez.", 409);
            // The audit runs before the deletes, using the row read under lock, so the log keeps
            // the card details.
            await Audit(tx, input.Id, row, "Sil", ct);
            // Links are deleted before the operation row.
            await Rows(tx, "DELETE dbo.UretimOperasyonMakineTezgahBaglanti WHERE OperasyonId=@id", ct, ("@id", input.Id));
            await Rows(tx, "DELETE dbo.UretimOperasyonlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", context.Company));
            await tx.CommitAsync(ct);
        }
        finally { tx.Dispose(); }
    }
    /// <summary>
    /// Audit details are taken from No, Adi and Aciklama. The two boolean arguments mark inserts
    /// and deletes.
    /// </summary>
    private Task Audit(SqlTransaction tx, int id, IReadOnlyDictionary<string, object> row, string action, CancellationToken ct) =>
        ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 9, 8, id, "Operasyon Tanımları · " + action, action == "Ekle", ct, action == "Sil", details: ErpBusinessLog.Card(row.GetValueOrDefault("No"), row.GetValueOrDefault("Adi"), row.GetValueOrDefault("Aciklama")));
}
