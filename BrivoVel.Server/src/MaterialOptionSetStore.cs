/*
 * Reads and writes option-set groups, the features under each group and each feature's detail
 * rows, all filtered to one company code, on a connection and optional transaction supplied by the
 * caller. The readers `List`, `Group` and `Editor` return rows as dictionaries along with version
 * strings computed from those rows. The writers recompute the version from the current rows and
 * reject the call with 409 when the client's version differs. A group or feature that does not
 * resolve for the company raises `ErpAccessDeniedException`, and each mutation writes one `Log`
 * row as its last step.
 */
namespace BrivoVel.Server;
/// <summary>
/// The actor name and the `now` timestamp are fixed when the instance is built. Every row written
/// by one instance therefore carries the same audit user and time.
/// </summary>
internal sealed class MaterialOptionSetStore
{
    private readonly Microsoft.Data.SqlClient.SqlConnection connection;
    private readonly Microsoft.Data.SqlClient.SqlTransaction? transaction;
    private readonly string company;
    private readonly int userId;
    private readonly int timeout;
    private readonly System.Threading.CancellationToken cancellationToken;
    private const string Groups = "MalzemeOzellikOpsiyonSetGrubu";
    private const string Features = "MalzemeOzellikOpsiyonSetleri";
    private const string Details = "MalzemeOzellikOpsiyonSetDetayi";
    private const string AuditColumns = "EklemeTarihi,EkleyenKullanici,DuzenleyenKullanici,DuzenlemeTarihi";
    private const string DetailColumns = "d.Id,d.OzellikSetId,d.Ozellik,d.Varsayilan,d.ExtraFiyat,d.ExtraFiyatDovizTuru,d.ExtraFiyatAlim,d.ExtraFiyatAlimDovizTuru";
    private readonly string actor;
    private readonly DateTime now;
    /// <summary>
    /// Caches column schemas per table name, so `Write` reads each table's schema at most once per
    /// instance.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>> schemas;

    public MaterialOptionSetStore(Microsoft.Data.SqlClient.SqlConnection connection, Microsoft.Data.SqlClient.SqlTransaction? transaction, string company, int userId,
        string userName, int timeout, System.Threading.CancellationToken cancellationToken)
    {
        this.connection = connection; this.transaction = transaction; this.company = company; this.userId = userId;
        // `DateTime.Now` is local server time. It is reused for the insert and edit stamps and for
        // the log's `Tarih`.
        this.timeout = timeout; this.cancellationToken = cancellationToken; actor = userName + " · Web App"; now = DateTime.Now;
        schemas = new();
    }

    private Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>> Read(string sql,
        params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, transaction, sql, timeout, cancellationToken, args);
    private static int Id(System.Collections.Generic.Dictionary<string, object?> row) => Convert.ToInt32(row["Id"]);
    private static string Version(System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object?>> rows) => SqlMaterialCreationStore.Version(rows);
    /// <summary>
    /// The comparison is an ordinal string equality. A null or empty supplied version fails against
    /// any non-empty current version and produces a 409.
    /// </summary>
    private static void CheckVersion(string? supplied, string current)
    {
        if (supplied != current) throw new BrivoVel.Application.CardRuleException("Özellik opsiyon seti değişti. Ekranı yenileyin.", 409);
    }
    /// <summary>
    /// Copies the row so the added "version" key never reaches a dictionary that is later hashed.
    /// In `Group`, the header is versioned on its own and then again inside `cards`, so mutating it
    /// in place would change the second result.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object?> WithVersion(System.Collections.Generic.Dictionary<string, object?> row, string version)
    { var copy = new System.Collections.Generic.Dictionary<string, object?>(row); copy["version"] = version; return copy; }
    private Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>> GroupRows(int id) => Read("""
        SELECT Id,GrupAdi,EklemeTarihi,EkleyenKullanici,DuzenleyenKullanici,DuzenlemeTarihi
        FROM dbo.MalzemeOzellikOpsiyonSetGrubu WHERE SirketKodu=@company AND (@id=0 OR Id=@id) ORDER BY Id
        """, ("@company", company), ("@id", id));
    /// <summary>
    /// A non-positive id throws without running a query. An id with no row for this company throws
    /// the same way, so a foreign group and a missing group look alike to the caller.
    /// </summary>
    private async Task<System.Collections.Generic.Dictionary<string, object?>> GroupHeader(int group)
    {
        var rows = group <= 0 ? null : await GroupRows(group);
        return (group > 0 ? rows?.SingleOrDefault() : null) ?? throw new ErpAccessDeniedException();
    }
    private Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>> FeatureRows(int group, int feature) => Read("""
        SELECT Id,SetGrupId,OzellikBaslik,OzellikKategori,EklemeTarihi,EkleyenKullanici,DuzenleyenKullanici,DuzenlemeTarihi
        FROM dbo.MalzemeOzellikOpsiyonSetleri WHERE SirketKodu=@company AND SetGrupId=@group AND (@feature=0 OR Id=@feature) ORDER BY Id
        """, ("@company", company), ("@group", group), ("@feature", feature));
    /// <summary>
    /// Detail rows have no company column here, so the join to their parent feature applies the
    /// company and group filters.
    /// </summary>
    private Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>> DetailRows(int group, int feature) => Read("""
        SELECT d.Id,d.OzellikSetId,d.Ozellik,d.Varsayilan,d.ExtraFiyat,d.ExtraFiyatDovizTuru,d.ExtraFiyatAlim,d.ExtraFiyatAlimDovizTuru
        FROM dbo.MalzemeOzellikOpsiyonSetDetayi d JOIN dbo.MalzemeOzellikOpsiyonSetleri f ON f.Id=d.OzellikSetId
        WHERE f.SirketKodu=@company AND f.SetGrupId=@group AND (@feature=0 OR f.Id=@feature) ORDER BY d.Id
        """, ("@company", company), ("@group", group), ("@feature", feature));
    /// <summary>
    /// The same list feeds the editor's dropdown and the set of codes that `SaveFeature` accepts.
    /// </summary>
    private Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>> Currencies() => Read("""
        SELECT DovizTuru AS value,[MerkezBankasıKodu] AS label FROM dbo.Dovizturleri WHERE DovizTuru IS NOT NULL ORDER BY ID
        """);
    /// <summary>
    /// The group's ownership is checked before the feature lookup. Both a bad group and a feature
    /// outside that group end in access denied.
    /// </summary>
    private async Task<(System.Collections.Generic.Dictionary<string, object?> Header, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> Details)> Feature(int group, int feature)
    {
        if (group <= 0 || feature <= 0) throw new ErpAccessDeniedException();
        await GroupHeader(group);
        var feat = (await FeatureRows(group, feature)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return (feat, await DetailRows(group, feature));
    }
    /// <summary>
    /// The tree is read with three separate queries in header, features, details order. `Copy` and
    /// the group branch of `Delete` recompute the version in that same order.
    /// </summary>
    private async Task<(System.Collections.Generic.Dictionary<string, object?> Group, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> Features, System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> Details)> Tree(int group)
    {
        var header = await GroupHeader(group);
        return (header, await FeatureRows(group, 0), await DetailRows(group, 0));
    }
    /// <summary>
    /// Each group's version comes from its header row alone. Edits to its features or details do
    /// not change the version shown in the list.
    /// </summary>
    internal async Task<System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object?>>> List()
    {
        var rows = await GroupRows(0);
        return rows.Select(row => WithVersion(row, Version(new[] { row }))).ToArray();
    }
    /// <summary>
    /// Returns three kinds of version. One is header-only and is checked by `SaveGroup`. One covers
    /// the whole tree and is checked by `Copy` and group deletion. One per feature covers the
    /// feature plus its details and is checked by `SaveFeature` and feature or detail deletion.
    /// </summary>
    internal async Task<object> Group(int group)
    {
        var (header, features, details) = await Tree(group);
        // A lookup returns an empty sequence for a feature with no details, so a feature without
        // options is versioned from its own row alone.
        var byFeature = details.ToLookup(row => Convert.ToInt32(row["OzellikSetId"]));
        var cards = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> { header };
        cards.AddRange(features); cards.AddRange(details);
        return new
        {
            group = WithVersion(header, Version(new[] { header })),
            version = Version(cards),
            features = features.Select(feature =>
            {
                var group = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> { feature };
                group.AddRange(byFeature[Id(feature)]);
                return WithVersion(feature, Version(group));
            }).ToArray()
        };
    }
    internal async Task<object> Editor(int group, int feature)
    {
        // Feature 0 opens a form for a new feature. The group is still checked, and the version is
        // "" because `SaveFeature` checks no version for an insert.
        if (feature == 0)
        {
            await GroupHeader(group);
            var empty = new System.Collections.Generic.Dictionary<string, object?>();
            var emptyDetails = Array.Empty<System.Collections.Generic.Dictionary<string, object?>>();
            return new { feature = empty, details = emptyDetails, currencies = await Currencies(), version = "" };
        }
        var (feat, details) = await Feature(group, feature);
        var versionRows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>> { feat };
        versionRows.AddRange(details);
        // The version is taken before the price conversion below. It therefore reflects the stored
        // decimal values, matching what `SaveFeature` and `Delete` recompute.
        var version = Version(versionRows);
        // Decimal prices are rewritten in place as invariant strings, so 12.5m is sent as "12.5"
        // whatever the server culture. The conversion runs after the version is computed, so those
        // rows are not hashed again.
        foreach (var row in details)
            foreach (var name in new[] { "ExtraFiyat", "ExtraFiyatAlim" })
                if (row[name] is decimal v) row[name] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new { feature = feat, details, currencies = await Currencies(), version };
    }
    /// <summary>
    /// These are the detail columns that `Copy` carries over. `Id` is left out so the copies are
    /// inserted as new rows, and `OzellikSetId` is replaced with the new feature's id.
    /// </summary>
    private static readonly string[] DetailFields =
        { "Ozellik", "Varsayilan", "ExtraFiyat", "ExtraFiyatDovizTuru", "ExtraFiyatAlim", "ExtraFiyatAlimDovizTuru" };
    /// <summary>
    /// On the first write to a table, its schema is loaded and cached. The values are validated
    /// against it, with insert rules applied when id is 0. Callers use the writer's result as the
    /// row id, which is the new id for inserts.
    /// </summary>
    private async Task<int> Write(string table, int id, System.Collections.Generic.Dictionary<string, object?> values)
    {
        if (!schemas.TryGetValue(table, out var columns))
            schemas[table] = columns = await SqlRecordSchema.Read(connection, transaction, table, timeout, cancellationToken);
        SqlRecordSchema.Validate(columns, values, id == 0);
        return await SqlRecordWriter.Write(connection, transaction, table, "Id", id, values, timeout, cancellationToken);
    }
    /// <summary>
    /// Inserts are stamped with the company and creator. Updates get only the editor fields, so an
    /// update never rewrites `SirketKodu`. The same dictionary is filled and returned.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, object?> HeaderValues(int id, System.Collections.Generic.Dictionary<string, object?> values)
    {
        if (id == 0) { values["SirketKodu"] = company; values["EkleyenKullanici"] = actor; values["EklemeTarihi"] = now; }
        else { values["DuzenleyenKullanici"] = actor; values["DuzenlemeTarihi"] = now; }
        return values;
    }
    internal async Task<int> SaveGroup(MaterialOptionGroupInput input)
    {
        var name = BrivoVel.Application.MaterialOptionSetRules.GroupName(input.Name);
        // An update first loads the group through `GroupHeader`, which enforces company ownership.
        // It then compares against the header-only version that `List` and `Group` hand out.
        if (input.Id != 0) CheckVersion(input.Version, Version(new[] { await GroupHeader(input.Id) }));
        var id = await Write(Groups, input.Id, HeaderValues(input.Id, new() { ["GrupAdi"] = name }));
        await Log(id, input.Id == 0 ? "Grup ekleme" : "Grup başlığı düzenleme", input.Id == 0);
        return id;
    }
    internal async Task<int> SaveFeature(int group, MaterialOptionFeatureInput input)
    {
        // A null list, a null entry or a negative id is rejected with 400. An id of 0 marks a new
        // option row, and a positive id marks an existing one.
        if (input.Details is null || input.Details.Any(d => d is null || d.Id < 0))
            throw new BrivoVel.Application.CardRuleException("Özellik seçenek satırları geçersiz.", 400);
        var previous = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object?>>();
        // A new feature only requires its group to exist for the company. An existing feature must
        // belong to that group, and its feature-plus-details version must match.
        if (input.Id == 0) await GroupHeader(group);
        else
        {
            var existing = await Feature(group, input.Id);
            CheckVersion(input.Version, Version(new[] { existing.Header }.Concat(existing.Details)));
            previous = existing.Details;
        }
        // For a new feature `previous` is empty. Any positive detail id is then unknown to `byId`,
        // so the next check denies access.
        var byId = previous.ToDictionary(Id);
        var rowIds = input.Details.Where(d => d.Id > 0).Select(d => d.Id).ToArray();
        if (rowIds.Any(i => !byId.ContainsKey(i))) throw new ErpAccessDeniedException();
        // The submitted positive ids must be exactly the stored set. If stored ids are {5,6},
        // submitting {5} fails the length check and submitting {5,5} fails the distinct check,
        // both with 409. Rows cannot be dropped through a save; they are removed one at a time
        // through `Delete`.
        if (rowIds.Length != byId.Count || rowIds.Distinct().Count() != rowIds.Length)
            throw new BrivoVel.Application.CardRuleException("Özellik seçenek satırları değişti. Ekranı yenileyin.", 409);
        var currencies = (await Currencies()).Select(row => Convert.ToInt32(row["value"])).ToHashSet();
        var values = HeaderValues(input.Id, new() { ["OzellikBaslik"] = input.Title ?? "", ["OzellikKategori"] = input.Category ?? "" });
        // The group id is set only on insert, so a save never moves an existing feature to another
        // group.
        if (input.Id == 0) values["SetGrupId"] = group;
        var id = await Write(Features, input.Id, values);
        // Each submitted row is paired with the default flag computed over all submitted defaults
        // together. `Zip` stops at the shorter of the two sequences.
        foreach (var (detail, def) in input.Details.Zip(BrivoVel.Application.MaterialOptionSetRules.Defaults(input.Details.Select(d => d.Default))))
        {
            // For new rows the lookup returns null. Their currency must then be 1 or a listed
            // code.
            var original = byId.GetValueOrDefault(detail.Id);
            // Every submitted row is written: existing ids are updated and 0 ids are inserted. All
            // rows point to `id`, which is the new feature's id after an insert.
            await Write(Details, detail.Id, new()
            {
                ["OzellikSetId"] = id, ["Ozellik"] = detail.Label ?? "", ["Varsayilan"] = def,
                ["ExtraFiyat"] = BrivoVel.Application.MaterialOptionSetRules.Price(detail.SalePrice),
                ["ExtraFiyatDovizTuru"] = Currency(detail.SaleCurrency, original?["ExtraFiyatDovizTuru"], currencies),
                ["ExtraFiyatAlim"] = BrivoVel.Application.MaterialOptionSetRules.Price(detail.PurchasePrice),
                ["ExtraFiyatAlimDovizTuru"] = Currency(detail.PurchaseCurrency, original?["ExtraFiyatAlimDovizTuru"], currencies)
            });
        }
        await Log(id, input.Id == 0 ? "Özellik ekleme" : "Özellik düzenleme", input.Id == 0);
        return id;
    }
    /// <summary>
    /// A missing currency becomes 1, which is accepted without any lookup. Any other code must be
    /// in the current list, unless it equals the row's stored code. For example, with 7 stored but
    /// no longer listed, resubmitting 7 keeps it, while submitting an unlisted 8 gives 400.
    /// </summary>
    private static int Currency(int? value, object? original, System.Collections.Generic.HashSet<int> currencies)
    {
        var result = value ?? 1;
        if (result != 1 && !currencies.Contains(result) && (original == null || Convert.ToInt32(original) != result))
            throw new BrivoVel.Application.CardRuleException("Geçerli bir ERP döviz türü seçin.", 400);
        return result;
    }
    /// <summary>
    /// Finds features linked to the group whose company is null or different. The group-level copy
    /// and delete only touch rows of this company, so such rows block both operations with 409.
    /// </summary>
    private async Task CheckGroupChildren(int group)
    {
        var outside = await Read("""
            SELECT TOP (1) Id FROM dbo.MalzemeOzellikOpsiyonSetleri
            WHERE SetGrupId=@id AND (SirketKodu IS NULL OR SirketKodu<>@company)
            """, ("@id", group), ("@company", company));
        if (outside.Count > 0) throw new BrivoVel.Application.CardRuleException("Grup altında şirket kapsamı uyuşmayan bir ERP kaydı var.", 409);
    }
    internal async Task<int> Copy(int group, string version)
    {
        var (header, features, details) = await Tree(group);
        // The whole tree is versioned, so any change to the group, a feature or a detail since the
        // client loaded it stops the copy.
        CheckVersion(version, Version(new[] { header }.Concat(features).Concat(details)));
        await CheckGroupChildren(group);
        // The copy gets the source name plus " Kopya". `HeaderValues(0, …)` stamps it as a fresh
        // insert by the current actor.
        var id = await Write(Groups, 0, HeaderValues(0, new() { ["GrupAdi"] = (string)header["GrupAdi"]! + " Kopya" }));
        var byFeature = details.ToLookup(row => Convert.ToInt32(row["OzellikSetId"]));
        foreach (var feature in features)
        {
            var featureId = await Write(Features, 0, HeaderValues(0, new()
            {
                ["SetGrupId"] = id, ["OzellikBaslik"] = feature["OzellikBaslik"], ["OzellikKategori"] = feature["OzellikKategori"]
            }));
            // Details are copied through `DetailFields` only and get no audit stamps, since
            // `HeaderValues` is applied to groups and features alone.
            foreach (var detail in byFeature[Id(feature)])
            {
                var values = DetailFields.ToDictionary(field => field, field => detail[field]);
                values["OzellikSetId"] = featureId;
                await Write(Details, 0, values);
            }
        }
        // The log entry is recorded against the new group's id, and the source id goes in the
        // text.
        await Log(id, "Grup kopyalama · kaynak ID " + group, true);
        return id;
    }
    internal async Task<string> Delete(int group, int feature, int detail, string? version)
    {
        // Accepted shapes: feature 0 with detail 0 deletes the group, a feature with detail 0
        // deletes that feature, and a feature with a detail deletes one option row. A detail
        // without a feature, or any negative id, is denied.
        if (feature < 0 || detail < 0 || feature == 0 && detail > 0) throw new ErpAccessDeniedException();
        if (feature == 0)
        {
            var (header, features, details) = await Tree(group);
            CheckVersion(version, Version(new[] { header }.Concat(features).Concat(details)));
            await CheckGroupChildren(group);
            // A group referenced by any row in `Malzemeler` cannot be deleted. This lookup is not
            // filtered by company.
            var used = await Read("SELECT TOP (1) MalzemeId FROM dbo.Malzemeler WHERE OzellikOpsiyonSetId=@group", ("@group", group));
            if (used.Count > 0) throw new BrivoVel.Application.CardRuleException("Özellik opsiyon seti grubu malzemelerde kullanıldığı için silinemiyor.", 409);
            // Details are deleted first, then features, then the group, in one batch. Every
            // statement is limited to this company.
            await Execute("""
                DELETE d FROM dbo.MalzemeOzellikOpsiyonSetDetayi d JOIN dbo.MalzemeOzellikOpsiyonSetleri f ON f.Id=d.OzellikSetId
                WHERE f.SetGrupId=@group AND f.SirketKodu=@company;
                DELETE dbo.MalzemeOzellikOpsiyonSetleri WHERE SetGrupId=@group AND SirketKodu=@company;
                DELETE dbo.MalzemeOzellikOpsiyonSetGrubu WHERE Id=@group AND SirketKodu=@company;
                """, group, 0, 0);
            await Log(group, "Grup silme", delete: true);
            return "";
        }
        var mutation = await Feature(group, feature);
        CheckVersion(version, Version(new[] { mutation.Header }.Concat(mutation.Details)));
        // The detail must be among the feature's rows read just above, so a detail of another
        // feature is denied rather than silently skipped.
        if (detail > 0 && !mutation.Details.Any(row => Id(row) == detail)) throw new ErpAccessDeniedException();
        await Execute("""
            DELETE dbo.MalzemeOzellikOpsiyonSetDetayi WHERE OzellikSetId=@feature AND (@detail=0 OR Id=@detail);
            IF @detail=0 DELETE dbo.MalzemeOzellikOpsiyonSetleri WHERE Id=@feature AND SetGrupId=@group AND SirketKodu=@company;
            """, group, feature, detail);
        // A detail delete is logged under the detail's id, and a feature delete under the
        // feature's id.
        await Log(detail > 0 ? detail : feature, detail > 0 ? "Seçenek silme" : "Özellik silme", delete: true);
        // After a single-detail delete, returns the feature's new version, computed from the rows
        // already read minus the removed one, so the client can keep editing without a reload.
        // Group and feature deletes return "".
        return detail == 0 ? ""
            : Version(new[] { mutation.Header }.Concat(mutation.Details.Where(row => Id(row) != detail)));
    }
    /// <summary>
    /// All four parameters are always bound, whether or not the statement uses each of them.
    /// </summary>
    private async Task Execute(string sql, int group, int feature, int detail)
    {
        using var command = new Microsoft.Data.SqlClient.SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@group", group);
        command.Parameters.AddWithValue("@feature", feature);
        command.Parameters.AddWithValue("@detail", detail);
        command.Parameters.AddWithValue("@company", company);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// One `Log` row per mutation. `Degistirme` is true only when neither add nor delete is set,
    /// and `KayitId` repeats the id shown in `Details`.
    /// </summary>
    private async Task Log(int id, string action, bool add = false, bool delete = false) =>
        await SqlRecordWriter.Write(connection, transaction, "Log", "ID", 0, new()
        {
            ["Tarih"] = now, ["Header"] = "Web App · Malzeme Özellik Opsiyon Setleri",
            ["Details"] = "Web App · " + action + " · ID: " + id, ["KullaniciId"] = userId, ["KullaniciAdiSoyadi"] = actor,
            ["SirketKodu"] = company, ["ModuleNo"] = 1, ["ProgramNo"] = 1, ["KayitId"] = id, ["Silme"] = delete,
            ["Ekleme"] = add, ["Degistirme"] = !add && !delete
        }, timeout, cancellationToken);
}
