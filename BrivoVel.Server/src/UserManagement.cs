/*
 * Reads and writes one ERP user's card and the permission lists attached to it, using SQL Server
 * through a caller-supplied connection and optional transaction. Every query goes through Read or
 * Execute, so all of them share the configured command timeout. State gathers the user row, the
 * rows of each Relations table and the program rights, and Version hashes that snapshot.
 * RelationLists builds the editable permission lists, and SaveRelations writes them back after
 * checking them against the same catalogs. Audit writes a line to the Log table of a business
 * database named by the caller.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class UserManagementStore
{
    /// <summary>
    /// Supplies CommandTimeoutSeconds for every command this store runs.
    /// </summary>
    private ErpDatabaseSettings databaseSettings;
    public UserManagementStore(ErpDatabaseSettings settings) { databaseSettings = settings; }
    /// <summary>
    /// Returns each result row as a dictionary keyed by column name or alias, which is why the SQL
    /// below aliases columns to id, label and allowed.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(c, t, sql, databaseSettings.CommandTimeoutSeconds, ct, args);
    /// <summary>
    /// Null argument values are sent as DBNull.Value, so a parameter is never left without a value.
    /// Returns the affected row count.
    /// </summary>
    internal async Task<int> Execute(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) { using var q = new SqlCommand(sql, c, t) { CommandTimeout = databaseSettings.CommandTimeoutSeconds }; foreach (var a in args) q.Parameters.AddWithValue(a.Item1, a.Item2 ?? DBNull.Value); return await q.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// Lists the columns of dbo.Kullanicilar with their type name, max_length and nullability.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Schema(SqlConnection c, SqlTransaction? t, CancellationToken ct) => Read(c, t, "SELECT c.name,TYPE_NAME(c.system_type_id) type,c.max_length length,c.is_nullable nullable FROM sys.columns c WHERE c.object_id=OBJECT_ID(N'dbo.Kullanicilar')", ct);
    /// <summary>
    /// Each Kodu is passed through UserManagementRules.DepartmentCode, and rows where that returns
    /// null are dropped rather than sent with an empty id.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Departments(SqlConnection c, SqlTransaction? t, CancellationToken ct) { var raw = await Read(c, t, "SELECT Kodu,Adi label FROM dbo.PersonelDepertman ORDER BY Adi", ct); var rows = new List<Dictionary<string, object?>>(); foreach (var r in raw) { int? id = UserManagementRules.DepartmentCode(Convert.ToString(r["Kodu"])); if (id != null) rows.Add(new() { ["id"] = id.Value, ["label"] = r["label"] }); } return rows; }
    /// <summary>
    /// Inside a transaction, UPDLOCK and HOLDLOCK keep the user row locked until the transaction
    /// ends. SingleOrDefault returns null when the user is missing.
    /// </summary>
    internal async Task<Dictionary<string, object?>?> Row(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct) { var r = await Read(c, t, "SELECT * FROM dbo.Kullanicilar " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE ID=@user", ct, ("@user", id)); return r.SingleOrDefault(); }
    /// <summary>
    /// Throws 404 for an unknown user. Each list has a fixed ORDER BY, so the same data always
    /// yields the same snapshot, and therefore the same Version hash.
    /// </summary>
    internal async Task<Dictionary<string, object?>> State(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct) { var state = new Dictionary<string, object?>(); var u = await Row(c, t, id, ct) ?? throw new CardRuleException("Kullanıcı bulunamadı.", 404); state["user"] = u; foreach (var rel in Relations) state[rel.Key] = await Read(c, t, $"SELECT * FROM dbo.[{rel.Table}] WHERE KullaniciId=@user ORDER BY [{rel.ForeignKey}],Id", ct, ("@user", id)); state["programs"] = await Read(c, t, "SELECT * FROM dbo.KullaniciYetkileri WHERE KullaniciId=@user ORDER BY Program,Id", ct, ("@user", id)); return state; }
    /// <summary>
    /// Serializes the snapshot to UTF-8 JSON and returns its SHA-256 as 64 uppercase hex
    /// characters. A change to any value or row order gives a different string.
    /// </summary>
    internal static string Version(Dictionary<string, object?> state) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(state)));
    /// <summary>
    /// Ids are compared as strings. For customerTypes, an item is allowed unless a stored row says
    /// false. For other relations, a missing row gives false, or null for departments and codes.
    /// Dashboard labels become folder paths: a dashboard "Sales" in folder 5 "Reports", whose
    /// parent is 2 "Main", becomes "Main \ Reports \ Sales". The seen set and the limit of 50 stop
    /// a folder cycle from looping. The list is then re-sorted with a case-sensitive tr-TR
    /// comparer.
    /// </summary>
    internal async Task<Dictionary<string, object?>> RelationLists(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct) { var output = new Dictionary<string, object?>(); foreach (var r in Relations) { var catalog = await Read(c, t, r.CatalogSql, ct); var selected = await Read(c, t, $"SELECT [{r.ForeignKey}] id,[{r.Allowed}] allowed FROM dbo.[{r.Table}] WHERE KullaniciId=@user ORDER BY Id", ct, ("@user", id)); foreach (var item in catalog) { var match = selected.FirstOrDefault(s => Convert.ToString(s["id"]) == Convert.ToString(item["id"])); item["allowed"] = r.OpenByDefault ? !selected.Any(s => Convert.ToString(s["id"]) == Convert.ToString(item["id"]) && s["allowed"] is bool rule && !rule) : (match == null ? (r.Key is "departments" or "codes" ? null : (object?)false) : match["allowed"]); } if (r.Key == "dashboards") { var folders = await Read(c, t, "SELECT Id,KlasorAdi,ParentKlasorId FROM dbo.DasboardLayoutKlasorleri WHERE Silindi IS NULL OR Silindi=0", ct); foreach (var item in catalog) { var path = new List<string>(); var seen = new HashSet<int>(); int? folder = Convert.ToInt32(item["folderId"] ?? 0); while (folder is > 0 && seen.Add(folder.Value) && path.Count < 50) { var current = folders.FirstOrDefault(f => Convert.ToInt32(f["Id"]) == folder); if (current == null) break; path.Insert(0, Convert.ToString(current["KlasorAdi"]) ?? ""); folder = Convert.ToInt32(current["ParentKlasorId"] ?? 0); } path.Add(Convert.ToString(item["label"]) ?? "#" + item["id"]); item["label"] = string.Join(" \\ ", path); } catalog = catalog.OrderBy(x => Convert.ToString(x["label"]), StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), false)).ToList(); } output[r.Key] = catalog; } return output; }
    /// <summary>
    /// The input needs exactly one list per relation (otherwise 400), and each list's keys must
    /// match the current catalog ids exactly (otherwise 409). Each key's old row is deleted first.
    /// A null value leaves no row and is accepted only for departments and codes. For
    /// customerTypes, only false is stored, since a missing row already means allowed.
    /// </summary>
    internal async Task SaveRelations(SqlConnection c, SqlTransaction? t, int id, Dictionary<string, Dictionary<string, bool?>> input, CancellationToken ct) { if (input.Count != Relations.Length || Relations.Any(r => !input.ContainsKey(r.Key))) throw new CardRuleException("Tüm yetki listeleri gereklidir.", 400); foreach (var r in Relations) { var catalog = await Read(c, t, r.CatalogSql, ct); var keys = catalog.Select(x => Convert.ToString(x["id"])).ToHashSet(StringComparer.Ordinal); var rows = input[r.Key]; if (rows.Count != keys.Count || rows.Keys.Any(k => !keys.Contains(k))) throw new CardRuleException("Yetki listesi değişmiş veya geçersiz. Formu yenileyin.", 409); foreach (var pair in rows) { await Execute(c, t, $"DELETE dbo.[{r.Table}] WHERE KullaniciId=@user AND [{r.ForeignKey}]=@key", ct, ("@user", id), ("@key", pair.Key)); if (pair.Value is not { } allowed) { if (r.Key is not ("departments" or "codes")) throw new CardRuleException("Bu yetkide belirsiz seçim kullanılamaz.", 400); continue; } if (r.OpenByDefault && allowed) continue; await Execute(c, t, r.SaveSql, ct, ("@user", id), ("@key", pair.Key), ("@allowed", allowed)); } } }
    /// <summary>
    /// The early return matters because the DELETE runs first: with source equal to target, it
    /// would wipe the rows before copying them. Otherwise the target's program rights are replaced
    /// by the source's.
    /// </summary>
    internal async Task CopyPrograms(SqlConnection c, SqlTransaction? t, int source, int target, CancellationToken ct) { if (source == target) return; await Execute(c, t, "DELETE dbo.KullaniciYetkileri WHERE KullaniciId=@target; INSERT dbo.KullaniciYetkileri(KullaniciId,Program,Oku,Ekle,Duzenle,Cikar) SELECT @target,Program,Oku,Ekle,Duzenle,Cikar FROM dbo.KullaniciYetkileri WHERE KullaniciId=@source", ct, ("@source", source), ("@target", target)); }
    /// <summary>
    /// The database name is bracket-quoted with any ] doubled, so it stays a single identifier. The
    /// user row is optional here, and on delete its Not1 value is added as the description. Exactly
    /// one of the add, edit and delete flags is true when add and delete are not both set.
    /// </summary>
    internal async Task Audit(SqlConnection c, SqlTransaction? t, ErpIdentity actor, string company, string businessDatabase, int id, bool add, CancellationToken ct, string? action = null, bool delete = false) { if (string.IsNullOrWhiteSpace(businessDatabase)) throw new CardRuleException("İşlem günlüğü veritabanı belirlenemedi.", 409); var logTable = "[" + businessDatabase.Replace("]", "]]") + "].dbo.Log"; var u = (await Read(c, t, "SELECT KullaniciAdi,AdiSoyadi,Not1 FROM dbo.Kullanicilar WHERE ID=@user", ct, ("@user", id))).SingleOrDefault(); var details = "Web App · " + (action ?? (add ? "Kullanıcı kartı oluşturuldu; seçilen izinler kaydedildi." : "Kullanıcı kartı ve seçilen izinler güncellendi.")) + " · " + BusinessAuditText.Fields(("Kullanıcı", BusinessAuditText.RecordName(u?.GetValueOrDefault("KullaniciAdi"), u?.GetValueOrDefault("AdiSoyadi"))), ("Kullanıcı ID", id)); if (delete) details += " · " + BusinessAuditText.Fields(("Açıklama", u?.GetValueOrDefault("Not1"))); await Execute(c, t, "INSERT " + logTable + "(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,@header,@details,@actor,@name,99,1,@id,@company,@add,@edit,@delete)", ct, ("@date", DateTime.Now), ("@header", "Web App · " + (action ?? "Kullanıcı yönetimi")), ("@details", details), ("@actor", actor.Id), ("@name", actor.DisplayName + " · Web App"), ("@id", id), ("@company", company), ("@add", add), ("@edit", !add && !delete), ("@delete", delete)); }
    internal sealed record Relation(string Key, string Table, string ForeignKey, string Allowed, string CatalogSql, string SaveSql, bool OpenByDefault = false);
    /// <summary>
    /// Table and column names are spliced into SQL inside brackets, so they come only from this
    /// array. The departments insert copies SirketKodu and BolumKodu from Bolumler, so an unknown
    /// ID inserts nothing. Only customerTypes is open by default, and its catalog is a fixed VALUES
    /// list.
    /// </summary>
    internal static readonly Relation[] Relations = [new("departments", "KullaniciBolumYetki", "BolumId", "YetkiVar", "SELECT ID id, SirketKodu+N' - '+BolumKodu+N' - '+COALESCE(Adi,N'') label FROM dbo.Bolumler ORDER BY SirketKodu,BolumKodu,ID", "INSERT dbo.KullaniciBolumYetki(KullaniciId,BolumId,SirketNo,BolumNo,YetkiVar) SELECT @user,ID,SirketKodu,BolumKodu,@allowed FROM dbo.Bolumler WHERE ID=@key"), new("codes", "KullaniciYetkiKodlari", "YetkiKodu", "YetkiVar", "SELECT Kodu id,Kodu+N' - '+COALESCE(Aciklama,N'') label FROM dbo.YetkiKodlari ORDER BY Kodu", "INSERT dbo.KullaniciYetkiKodlari(KullaniciId,YetkiKodu,YetkiVar) VALUES(@user,@key,@allowed)"), new("schemas", "KullaniciMenuSemaYetkisi", "MenuSemaId", "YetkiVar", "SELECT Id id,Adi label FROM dbo.MenuSemasi ORDER BY Adi,Id", "INSERT dbo.KullaniciMenuSemaYetkisi(KullaniciId,MenuSemaId,YetkiVar) VALUES(@user,@key,@allowed)"), new("dashboards", "DashboardYetkileri", "DashboardId", "YetkisiVar", "SELECT ID id,Adi label,KlasorId folderId FROM dbo.DasboardLayout WHERE Silindi IS NULL OR Silindi=0 ORDER BY Adi,ID", "INSERT dbo.DashboardYetkileri(KullaniciId,DashboardId,YetkisiVar) VALUES(@user,@key,@allowed)"), new("customerTypes", "KullaniciCariTuruYetki", "CariTuru", "YetkiVar", "SELECT * FROM (VALUES (0,N'Alıcı+Satıcı'),(1,N'Alıcı'),(2,N'Satıcı'),(3,N'E-Ticaret'),(4,N'Toptancı'),(5,N'Kefil'),(6,N'Müstahsil'),(7,N'Avukat'),(8,N'Diğer'),(10,N'Potansiyel Müşteri'),(90,N'Arşiv')) t(id,label) ORDER BY id", "INSERT dbo.KullaniciCariTuruYetki(KullaniciId,CariTuru,YetkiVar) VALUES(@user,@key,@allowed)", true)];
}
/// <summary>
/// Carries a single password value; no code in this file reads it.
/// </summary>
internal sealed record UserTrackingUnlock(string Password);
