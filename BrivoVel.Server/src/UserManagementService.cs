/*
 * Backs an administrator's user-management screens against the ERP system database, with checks
 * for defaults, warehouses and personnel against the chosen company's own database. Every public
 * entry point first calls Demand; most then work inside one serializable transaction on a system
 * connection. Open returns a version and a scope that the caller must send back to Save, Delete or
 * PastePermissions, which reject a changed scope with 409 and pass both versions to
 * UserManagementRules.Version. Writes re-read the caller's own row inside the transaction to
 * require AdminYetki, then audit before committing.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// All collaborators come in through the primary constructor; the class keeps no mutable state of
/// its own, and the session identity comes from menu on each call.
/// </summary>
internal sealed class UserManagementService(FormMenu menu, UserManagementStore store, UserFieldCatalog catalog, SqlCompanyCatalog companies, LegacyPasswordVerifier crypto, IWebHostEnvironment environment, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Demo mode is on when ERP database settings are not configured or when the Platform:ForceDemo
    /// configuration flag is true; in that mode every management call is refused.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Session key made of active user id and active company id, for example "7:3"; it dereferences
    /// AktifKullanici and AktifSirket, so it is only read after Demand has loaded the menu.
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";

    /// <summary>
    /// Gate for all public operations: refuse demo mode with 409, load the menu for the current
    /// session, then require the active user's Admin flag to be exactly true (null counts as not
    /// admin).
    /// </summary>
    async Task Demand(CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Kullanıcı yönetimi ERP bağlantısı ve yönetici girişi gerektirir.", 409);
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException();
    }

    internal UserProgram[] Programs()
    {
        // The program list is read from Configuration/navigation.xml under the content root on
        // each call, with no caching.
        var doc = XDocument.Load(Path.Combine(environment.ContentRootPath, "Configuration", "navigation.xml"));
        // Every node element at any depth with a non-blank code attribute becomes a program; a
        // missing name becomes "", and for a repeated code DistinctBy keeps only the first node.
        return doc.Descendants("node").Where(x => !string.IsNullOrWhiteSpace((string?)x.Attribute("code")))
            .Select(x => new UserProgram((string)x.Attribute("code")!, (string?)x.Attribute("name") ?? "")).DistinctBy(x => x.Code).ToArray();
    }

    internal async Task<object> List(CancellationToken ct)
    {
        await Demand(ct);
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // hasImage is computed in SQL as a bit, so the list never carries image bytes; scope is
        // returned so later edits can prove they belong to this session.
        return new { rows = await store.Read(c, null, "SELECT ID id,KullaniciAdi,AdiSoyadi,AdminYetki,Adres,Ilce,Il,Tel1,CepTel,Tckno,Not1,FormFiltreleriSakla,YetkiGrubuId,CAST(CASE WHEN Resim IS NULL THEN 0 ELSE 1 END AS bit) hasImage FROM dbo.Kullanicilar ORDER BY KullaniciAdi,ID", ct), scope = Scope, demo = false };
    }

    internal async Task<object> CompanyOptions(string code, CancellationToken ct)
    {
        await Demand(ct);
        // Company codes are matched exactly against the company catalog; an unknown code fails
        // before any business connection is opened.
        var company = (await companies.ListAsync(ct)).FirstOrDefault(x => x.Code == code) ?? throw new CardRuleException("Şirket bulunamadı.");
        return await CompanyOptions(company.Id, ct);
    }

    /// <summary>
    /// Private overload without its own Demand call; it is reached only through the public
    /// code-based overload, which performs the check.
    /// </summary>
    async Task<object> CompanyOptions(int id, CancellationToken ct)
    {
        // ResolveAsync yields the business connection string plus the company identity that scopes
        // warehouses and personnel in that database.
        var (connection, identity) = await companies.ResolveAsync(id, ct);
        await using var c = new SqlConnection(connection); await c.OpenAsync(ct);
        var warehouses = await store.Read(c, null, "SELECT AmbarKodu id,Adi label FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", identity));
        var personnel = await store.Read(c, null, "SELECT PersonelId id,COALESCE(Kodu,N'')+N' - '+COALESCE(Adi,N'') label FROM dbo.Personel WHERE SirketKodu=@company ORDER BY Adi,PersonelId", ct, ("@company", identity));
        return new { warehouses, personnel };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        await Demand(ct);
        // Id 0 opens an empty form for a new user; only negative ids are rejected here.
        if (id < 0) throw new CardRuleException("Kullanıcı kimliği geçersiz.");
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // Serializable isolation keeps schema, user state and lookup lists consistent with each
        // other for this single read.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var schema = await store.Schema(c, t, ct);
        var columns = schema.Select(x => Convert.ToString(x["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each catalog field is reported, even when its column is absent; available tells the form
        // whether the column exists, and maxLength comes from the live schema.
        var fields = catalog.Fields.Select(f => new { f.Key, f.Label, f.Kind, f.Tab, f.Default, available = columns.Contains(f.Key), maxLength = MaxLength(schema, f.Key) }).ToArray();
        var snapshot = id > 0 ? await store.State(c, t, id, ct) : null;
        var row = snapshot is null ? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) : (Dictionary<string, object?>)snapshot["user"]!;
        // Only fields with a real column get a value: an existing user uses the stored value (null
        // if absent), while a new user gets a boolean default from the field's JSON Default (true
        // only for a JSON true), "" for text, and null otherwise.
        var values = catalog.Fields.Where(f => columns.Contains(f.Key)).ToDictionary(f => f.Key, f => id > 0 ? row.GetValueOrDefault(f.Key) : f.Kind == "boolean" ? (object?)(f.Default.ValueKind == JsonValueKind.True) : f.Kind == "text" ? "" : null);
        var relations = await store.RelationLists(c, t, id, ct);
        var groups = await store.Read(c, t, "SELECT Id id,Kodu+N' - '+COALESCE(Adi,N'') label FROM dbo.KullaniciYetkiGruplari ORDER BY Kodu,Id", ct);
        var departments = await store.Departments(c, t, ct);
        var allCompanies = await store.Read(c, t, "SELECT ID id,SirketKodu code,SirketKodu+N' - '+COALESCE(Adi,N'') label,[Yıl] year FROM dbo.Sirketler ORDER BY [Yıl] DESC,SirketKodu,ID", ct);
        var divisions = await store.Read(c, t, "SELECT BolumKodu id,Adi label,SirketKodu company FROM dbo.Bolumler ORDER BY SirketKodu,BolumKodu", ct);
        // A missing or null group id counts as 0, meaning no group.
        var groupId = Convert.ToInt32(row.GetValueOrDefault("YetkiGrubuId") ?? 0);
        // With a group assigned, the group's permission rows are returned; otherwise the user's
        // own rows, so for a new user (id 0) the query reads rows with KullaniciId 0.
        var programValues = await store.Read(c, t, "SELECT Program,Oku,Ekle,Duzenle,Cikar FROM dbo.KullaniciYetkileri WHERE ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id", ct, ("@group", groupId), ("@user", id));
        await t.CommitAsync(ct);
        // groupAdmin is forced true whenever a group is assigned; the image is returned as Base64
        // only when the stored value is a byte array.
        return new { id, scope = Scope, version = snapshot is null ? null : UserManagementStore.Version(snapshot), fields, values, relations, groups, departments, companies = allCompanies, divisions, programs = Programs(), programValues, groupAdmin = groupId > 0 ? true : Convert.ToBoolean(row.GetValueOrDefault("AdminYetki") ?? false), image = row.GetValueOrDefault("Resim") is byte[] b ? Convert.ToBase64String(b) : null };
    }

    /// <summary>
    /// Returns the usable length of a column, or -1 when the column is unknown or its stored length
    /// is negative; the name match here is case-sensitive, unlike the column set in Open and Save.
    /// </summary>
    static int MaxLength(List<Dictionary<string, object?>> schema, string key)
    {
        var x = schema.FirstOrDefault(s => Convert.ToString(s["name"]) == key); if (x is null) return -1;
        var length = Convert.ToInt32(x["length"]); if (length < 0) return -1;
        // For nvarchar and nchar the schema length is halved, so a length of 100 gives 50
        // characters; other types return it unchanged.
        var type = Convert.ToString(x["type"]); return type is "nvarchar" or "nchar" ? length / 2 : length;
    }

    internal async Task<object> Delete(UserDelete input, CancellationToken ct)
    {
        await Demand(ct);
        // The scope check rejects a delete prepared under another user or company session with
        // 409.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yenileyin.", 409);
        if (input.Id <= 0) throw new CardRuleException("Kullanıcı kimliği geçersiz.");
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Admin rights are re-read from the database inside the transaction rather than trusted
        // from the menu loaded by Demand.
        var own = await store.Row(c, t, menu.AktifKullanici!.Id, ct);
        if (own?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException();
        var current = await store.State(c, t, input.Id, ct);
        // The state read under serializable isolation supplies the current version compared with
        // the one the client saw.
        UserManagementRules.Version(input.Version, UserManagementStore.Version(current));
        // Checks references to this Kullanicilar ID before deleting, with an empty list and a
        // predicate that matches nothing as the last arguments.
        await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "Kullanicilar", "ID", input.Id, [], (_, _, _) => false, ct);
        await using var business = menu.SirketBaglantisiOlustur();
        // The audit entry is written before the delete and in the same transaction; it names the
        // business database, or the system database when the business connection has no database
        // name.
        await store.Audit(c, t, menu.AktifKullanici!, menu.SirketNo, string.IsNullOrEmpty(business.Database) ? c.Database : business.Database, input.Id, false, ct, "Kullanıcı silindi", true);
        await store.Execute(c, t, "DELETE dbo.Kullanicilar WHERE ID=@user", ct, ("@user", input.Id));
        await t.CommitAsync(ct);
        return new { id = input.Id };
    }

    internal async Task<object> Save(UserSave input, CancellationToken ct)
    {
        await Demand(ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        if (input.Id < 0 || input.Values is null || input.Relations is null) throw new CardRuleException("Kullanıcı kaydı geçersiz.");
        // The user name is taken from the submitted values through UserManagementRules.UserName
        // before any connection is opened.
        var name = UserManagementRules.UserName(input.Values.GetValueOrDefault("KullaniciAdi"));
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var own = await store.Row(c, t, menu.AktifKullanici!.Id, ct);
        if (own?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException();
        Dictionary<string, object?>? old = null;
        // Existing users are version-checked and their old row is kept for the password and
        // department rules below; new users skip this and old stays null.
        if (input.Id > 0) { var current = await store.State(c, t, input.Id, ct); UserManagementRules.Version(input.Version, UserManagementStore.Version(current)); old = (Dictionary<string, object?>)current["user"]!; }
        UserManagementRules.Password(input.Id, name, Convert.ToString(old?.GetValueOrDefault("KullaniciAdi")), input.Password);
        var schema = await store.Schema(c, t, ct);
        var columns = schema.ToDictionary(x => Convert.ToString(x["name"])!, StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, object?>();
        foreach (var pair in input.Values)
        {
            // Each submitted key must match exactly one catalog field; an unknown key rejects the
            // whole save.
            var field = catalog.Fields.SingleOrDefault(x => x.Key == pair.Key) ?? throw new CardRuleException("Bilinmeyen kullanıcı alanı.");
            if (!columns.ContainsKey(field.Key)) throw new CardRuleException($"{field.Label}: veritabanında alan yok. Şemayı güncelleyin.", 409);
            // The submitted value goes through UserManagementRules.Value with the field kind,
            // label and schema length, and that result is what gets stored.
            values[field.Key] = UserManagementRules.Value(field.Kind, pair.Value, field.Label, MaxLength(schema, field.Key));
        }
        // Every bundled QKullanici column maps to one metadata field. A stale metadata catalog or schema
        // migration must not silently drop an ERP-managed user/personnel/warehouse preference.
        if (catalog.Fields.Any(f => columns.ContainsKey(f.Key) && !values.ContainsKey(f.Key))) throw new CardRuleException("Kullanıcı formunda eksik alan var. Formu yeniden açın.");
        // The name derived earlier overwrites whatever value arrived under this key.
        values["KullaniciAdi"] = name;
        // KeepOwnAdmin is given the acting user id, the target id and whether the new AdminYetki
        // is exactly true.
        UserManagementRules.KeepOwnAdmin(menu.AktifKullanici!.Id, input.Id, values.GetValueOrDefault("AdminYetki") is true);
        // UPDLOCK with HOLDLOCK keeps the range lock on this name until commit, so a concurrent
        // save of the same name waits here instead of passing the check too.
        var duplicate = await store.Read(c, t, "SELECT ID FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciAdi=@name AND ID<>@user", ct, ("@name", name), ("@user", input.Id));
        if (duplicate.Count > 0) throw new CardRuleException("Bu kullanıcı adı başka bir kartta kullanılıyor.", 409);
        await ValidateLookups(c, t, values, old, input.Relations, ct);
        // Empty text is the stable frontend encoding for "do not replace password"; a missing key is the same.
        if (!string.IsNullOrEmpty(input.Password)) values["ParolaKey"] = crypto.Encode(name, input.Password);
        if (input.ImageChanged)
        {
            byte[]? image = null;
            if (input.Image is not null)
            {
                // Invalid Base64 is reported as a rule error instead of a FormatException.
                try { image = Convert.FromBase64String(input.Image); }
                catch (FormatException) { throw new CardRuleException("Resim biçimi geçersiz."); }
                // SQL Server image columns are intentionally modest for this legacy table. Verify the decoded
                // byte pattern instead of trusting the request content type before accepting the replacement.
                if (image.Length > 2_000_000 || image.Length < 8 || (!image.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }) && (image[0] != 0xFF || image[1] != 0xD8 || image[2] != 0xFF) && (image[0] != 'B' || image[1] != 'M'))) throw new CardRuleException("En fazla 2 MB PNG/JPEG/BMP resim yükleyin.");
            }
            // With ImageChanged set and Image null, null is stored, which clears the picture.
            values["Resim"] = image;
        }
        // Parameters are numbered in dictionary order (@v0, @v1, ...); the column list below
        // enumerates the same unchanged dictionary, so the i-th column pairs with @vi, for example
        // [KullaniciAdi],[AdiSoyadi] with @v0,@v1.
        var p = values.Select((pair, i) => (Name: "@v" + i, pair.Value)).ToList();
        var id = input.Id;
        if (id == 0)
        {
            // UPDLOCK/HOLDLOCK above the set of id=0 duplicate readers makes first-save atomic even when two SQL connections race.
            var inserted = await store.Read(c, t, $"INSERT dbo.Kullanicilar ({string.Join(",", values.Keys.Select(k => "[" + k + "]"))}) OUTPUT INSERTED.ID id VALUES ({string.Join(",", p.Select(a => a.Name))})", ct, p.ToArray());
            id = Convert.ToInt32(inserted.Single()["id"]);
        }
        else
        {
            // @user is appended after the value parameters, so it cannot clash with any @v name.
            p.Add(("@user", id));
            await store.Execute(c, t, "UPDATE dbo.Kullanicilar SET " + string.Join(",", values.Keys.Select((k, i) => $"[{k}]=@v{i}")) + " WHERE ID=@user", ct, p.ToArray());
        }
        // Relations are saved with the final id, so a new user's relations use the identity just
        // inserted.
        await store.SaveRelations(c, t, id, input.Relations, ct);
        if (input.Programs is not null)
        {
            // Individual program rights are refused when the saved values make the user admin or
            // put them in a group.
            if (values.GetValueOrDefault("AdminYetki") is true || Convert.ToInt32(values.GetValueOrDefault("YetkiGrubuId") ?? 0) > 0)
                throw new CardRuleException("Admin veya yetki grubuna bağlı kullanıcının bireysel program yetkileri değiştirilemez.");
            var programs = Programs().Select(x => x.Code).ToHashSet(StringComparer.Ordinal);
            // Programs must be unique within the request and all must appear in navigation.xml;
            // for example, two entries for the same code fail.
            if (input.Programs.Count != input.Programs.Select(p => p.Program).Distinct().Count() || input.Programs.Any(p => !programs.Contains(p.Program))) throw new CardRuleException("Program yetki listesi geçersiz.");
            // A compare-and-sync over existing rows avoids deleting any additional legacy duplicates on a read-only save.
            foreach (var permission in input.Programs)
                await store.Execute(c, t, "UPDATE dbo.KullaniciYetkileri SET Oku=@read,Ekle=@add,Duzenle=@edit,Cikar=@delete WHERE Id=(SELECT TOP(1) Id FROM dbo.KullaniciYetkileri WHERE KullaniciId=@user AND Program=@program ORDER BY Id); IF @@ROWCOUNT=0 INSERT dbo.KullaniciYetkileri(KullaniciId,Program,Oku,Ekle,Duzenle,Cikar) VALUES(@user,@program,@read,@add,@edit,@delete)", ct, ("@user", id), ("@program", permission.Program), ("@read", permission.Oku), ("@add", permission.Ekle), ("@edit", permission.Duzenle), ("@delete", permission.Cikar));
        }
        await using var businessConnection = menu.SirketBaglantisiOlustur();
        // The last flag marks the audit as an insert when the request id was 0, even though id now
        // holds the new identity.
        await store.Audit(c, t, menu.AktifKullanici!, menu.SirketNo, string.IsNullOrEmpty(businessConnection.Database) ? c.Database : businessConnection.Database, id, input.Id == 0, ct);
        await t.CommitAsync(ct);
        return new { id };
    }

    async Task ValidateLookups(SqlConnection c, SqlTransaction t, Dictionary<string, object?> v, Dictionary<string, object?>? old, Dictionary<string, Dictionary<string, bool?>> relations, CancellationToken ct)
    {
        // Required checks only non-null values, so leaving an optional lookup empty passes; a
        // value with no matching row fails.
        async Task Required(string key, string sql) { if (v.GetValueOrDefault(key) is { } x && (await store.Read(c, t, sql, ct, ("@value", x))).Count == 0) throw new CardRuleException($"{key}: seçilen kayıt artık mevcut değil."); }
        await Required("YetkiGrubuId", "SELECT Id FROM dbo.KullaniciYetkiGruplari WHERE Id=@value");
        // PreserveDepartment receives the new and old DepartmanId; when it returns true, the
        // department is not checked against the current list.
        if (!UserManagementRules.PreserveDepartment(v.GetValueOrDefault("DepartmanId"), old?.GetValueOrDefault("DepartmanId")))
        {
            if (v.GetValueOrDefault("DepartmanId") is int department)
            {
                var options = await store.Departments(c, t, ct);
                // Equals compares boxed values, so the ids in the department list must also be int
                // to match.
                if (!options.Any(x => Equals(x["id"], department))) throw new CardRuleException("DepartmanId: seçilen kayıt artık mevcut değil.");
            }
        }
        await Required("OndegerSemaMenuId", "SELECT Id FROM dbo.MenuSemasi WHERE Id=@value");
        var code = Convert.ToString(v.GetValueOrDefault("AktifSirket")); var division = Convert.ToString(v.GetValueOrDefault("AktifBolum")); var warehouse = Convert.ToString(v.GetValueOrDefault("AktifAmbarKodu"));
        // Default company, division and warehouse are mandatory; null and empty strings are both
        // rejected.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(division) || string.IsNullOrEmpty(warehouse)) throw new CardRuleException("Öndeğer şirket, bölüm ve ambar zorunludur.");
        // The division must belong to the chosen company in the system database.
        var divisions = await store.Read(c, t, "SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@division", ct, ("@company", code), ("@division", division));
        if (divisions.Count == 0) throw new CardRuleException("Öndeğer bölüm seçilen şirkete ait değil.");
        if (v.GetValueOrDefault("AdminYetki") is not true)
        {
            // Non-admin users also need a true entry in the "departments" relation, keyed by the
            // matching Bolumler ID as a string.
            if (!relations.TryGetValue("departments", out var allowed) || !divisions.Any(x => allowed.GetValueOrDefault(Convert.ToString(x["ID"])!) == true)) throw new CardRuleException("Öndeğer şirket/bölüm için kullanıcıya bölüm yetkisi verin.");
        }
        var company = (await companies.ListAsync(ct)).FirstOrDefault(x => x.Code == code) ?? throw new CardRuleException("Öndeğer şirket bulunamadı.");
        var (businessConnection, identity) = await companies.ResolveAsync(company.Id, ct);
        await using var business = new SqlConnection(businessConnection);
        await business.OpenAsync(ct);
        // Warehouse and personnel are checked in the company's business database on a separate
        // connection with no transaction, outside the save's serializable transaction.
        var warehouses = await store.Read(business, null, "SELECT ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu=@warehouse", ct, ("@company", code), ("@warehouse", warehouse));
        if (warehouses.Count == 0) throw new CardRuleException("Öndeğer ambar seçilen şirkete ait değil.");
        // Linked personnel is checked only when a value is present, and it must belong to the
        // default company.
        if (v.GetValueOrDefault("BagliPersonelId") is not null && (await store.Read(business, null, "SELECT PersonelId FROM dbo.Personel WHERE SirketKodu=@company AND PersonelId=@personnel", ct, ("@company", code), ("@personnel", v["BagliPersonelId"]!))).Count == 0) throw new CardRuleException("Bağlı personel seçilen şirkete ait değil.");
    }

    internal async Task<object> History(int id, int page, CancellationToken ct)
    {
        await Demand(ct);
        // Pages run from 1 to 100000 with 50 rows each; page 3 gives offset (3-1)*50 = 100.
        if (id <= 0 || page is < 1 or > 100000) throw new CardRuleException("Geçerli kullanıcı ve sayfa seçin.");
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // History is read from the Log table of the current company's business database, filtered
        // by user and by the session's company number.
        var total = await store.Read(c, null, "SELECT COUNT_BIG(*) total FROM dbo.Log WHERE KullaniciId=@user AND SirketKodu=@company", ct, ("@user", id), ("@company", menu.SirketNo));
        var rows = await store.Read(c, null, "SELECT Id id,Tarih date,Header description,KullaniciAdiSoyadi actor,ModuleNo module,ProgramNo program,KayitId recordId,Ekleme added,Degistirme edited,Silme deleted FROM dbo.Log WHERE KullaniciId=@user AND SirketKodu=@company ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY", ct, ("@user", id), ("@company", menu.SirketNo), ("@offset", (page - 1) * 50));
        // COUNT_BIG yields a long total, which is returned next to the requested page.
        return new { rows, total = total.Single()["total"]!, page, company = menu.SirketNo };
    }

    internal async Task<object> PermissionSource(int id, CancellationToken ct)
    {
        await Demand(ct);
        if (id <= 0) throw new CardRuleException("Önce kullanıcı seçin.");
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await store.State(c, t, id, ct);
        var row = (Dictionary<string, object?>)state["user"]!;
        // IndividualPermissions receives the source user's group id (0 when none) before the
        // source's version and name are returned for a later paste.
        UserManagementRules.IndividualPermissions(Convert.ToInt32(row.GetValueOrDefault("YetkiGrubuId") ?? 0));
        await t.CommitAsync(ct);
        return new { id, name = BusinessAuditText.RecordName(row.GetValueOrDefault("KullaniciAdi"), row.GetValueOrDefault("AdiSoyadi")), version = UserManagementStore.Version(state), scope = Scope };
    }

    internal async Task<object> PastePermissions(UserPermissionPaste input, CancellationToken ct)
    {
        await Demand(ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yetkiyi yeniden kopyalayın.", 409);
        if (input.SourceId <= 0 || input.TargetId <= 0) throw new CardRuleException("Kaynak ve hedef kullanıcı seçin.");
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var own = await store.Row(c, t, menu.AktifKullanici!.Id, ct);
        if (own?.GetValueOrDefault("AdminYetki") is not true) throw new ErpAccessDeniedException();
        var states = new Dictionary<int, Dictionary<string, object?>>();
        // Distinct reads a source equal to the target only once, and Order reads states in
        // ascending id order, so concurrent pastes take their locks in the same order.
        foreach (var id in new[] { input.SourceId, input.TargetId }.Distinct().Order()) states[id] = await store.State(c, t, id, ct);
        UserManagementRules.Version(input.SourceVersion, UserManagementStore.Version(states[input.SourceId]));
        UserManagementRules.Version(input.TargetVersion, UserManagementStore.Version(states[input.TargetId]));
        // Both source and target go through the individual-permission rule before any program rows
        // are copied.
        foreach (var state in states.Values) UserManagementRules.IndividualPermissions(Convert.ToInt32(((Dictionary<string, object?>)state["user"]!).GetValueOrDefault("YetkiGrubuId") ?? 0));
        await store.CopyPrograms(c, t, input.SourceId, input.TargetId, ct);
        await using var business = menu.SirketBaglantisiOlustur();
        // The audit is recorded against the target user, and its text carries the source user id.
        await store.Audit(c, t, menu.AktifKullanici!, menu.SirketNo, string.IsNullOrEmpty(business.Database) ? c.Database : business.Database, input.TargetId, false, ct, $"Kullanıcı program yetkileri aktarıldı (kaynak kullanıcı ID: {input.SourceId})");
        await t.CommitAsync(ct);
        return new { id = input.TargetId };
    }
}
