/*
 * Stores fixed-asset cards with their feature and picture rows, and fixed-asset documents with
 * their lines, account movements, payments and closures. Every query and command runs on one
 * SqlConnection and is bound to a single company code through an appended @company parameter. The
 * write methods FeatureCommand, SaveCard, SaveDocument and DeleteDocument each open a serializable
 * transaction and lock the rows they read with UPDLOCK/HOLDLOCK hints. Each compares the caller's
 * version string with one recomputed from those locked rows and only then writes, logs and
 * commits, so a client must send back the version it last read. A document save removes the old
 * document graph, which reverses its stock effect, and then writes the header, lines, movement and
 * payment again.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Holds the connection, company code and command timeout that every method uses. BeginTransaction
/// needs the connection to be open already.
/// </summary>
sealed class FixedAssetStore
{
    /// <summary>
    /// Field definitions used to parse each submitted feature row; the image-typed Resim is left
    /// out when features are copied.
    /// </summary>
    static readonly ErpField[] FeatureFields =
    [
        new("Ozellik", "Özellik", "", "text"),
        new("OzellikDeger", "Özellik Değeri", "", "text"),
        new("Aciklama", "Açıklama", "", "text"),
        new("Resim", "Resim", "", "image")
    ];
    /// <summary>
    /// Two picture slots parsed from the submitted pictures and written together into one
    /// DemirbasResimleri row per card.
    /// </summary>
    static readonly ErpField[] PictureFields =
    [
        new("img1", "Resim 1", "", "image"),
        new("img2", "Resim 2", "", "image")
    ];

    /// <summary>
    /// With copy true, appends or replaces the features of card input.Id on every target card; with
    /// copy false, deletes the one feature input.FeatureId. Returns the source card's new version,
    /// computed inside the transaction, so the client can keep editing without reloading.
    /// </summary>
    internal async Task<string> FeatureCommand(FixedAssetFeatureCommand input, bool copy, int user, string name,
        CancellationToken ct)
    {
        // Serializable isolation plus the lock hints in Card and Features keep the version check
        // and the writes atomic against concurrent saves of the same card.
        var tx = c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // Card throws access-denied when the id is not in this company, and it locks the row.
            var source = await Card(input.Id, tx, ct);
            // A stale version is refused as a 409 conflict before anything is written.
            if (await CardVersion(source, tx, ct) != input.Version)
                throw new CardRuleException("Demirbaş kartı değişti. Yeniden açın.", 409);
            var features = await Features(input.Id, tx, ct);
            if (copy)
            {
                // Targets must be non-empty, must not include the source and must not repeat. For
                // example, source 7 with targets [8, 8] is refused because the distinct count 1
                // differs from the length 2.
                if (input.Targets == null || input.Targets.Length < 1 || input.Targets.Contains(input.Id) ||
                    input.Targets.Distinct().Count() != input.Targets.Length)
                    throw new ArgumentException("Kopyalanacak demirbaşları seçin.");
                foreach (var id in input.Targets)
                {
                    // The result is discarded. The call only proves that the target belongs to
                    // this company and locks its row.
                    await Card(id, tx, ct);
                    // With Replace, the target's features are cleared first; without it, the
                    // copies are added next to the target's existing rows.
                    if (input.Replace)
                        await Execute("DELETE dbo.DemirBasOzellik WHERE DemirbasId=@id", tx, ct, ("@id", id));
                    // Id 0 makes Write insert a new row. The picture is set to null, so images are
                    // never copied.
                    foreach (var r in features)
                        await Write("DemirBasOzellik", "Id", 0, new()
                        {
                            ["DemirbasId"] = id,
                            ["Ozellik"] = r.GetValueOrDefault("Ozellik"),
                            ["OzellikDeger"] = r.GetValueOrDefault("OzellikDeger"),
                            ["Aciklama"] = r.GetValueOrDefault("Aciklama"),
                            ["Resim"] = null
                        }, tx, ct);
                    // One log entry is written per target card.
                    await Log(tx, user, name, id, "Demirbaş özelliklerini kopyaladı", false, ct);
                }
            }
            else
            {
                // The feature must be one of this card's rows, so a feature id belonging to
                // another card cannot be deleted through this card.
                if (!features.Any(r => N(r, "Id") == input.FeatureId)) throw new ErpAccessDeniedException();
                await Execute("DELETE dbo.DemirBasOzellik WHERE Id=@feature AND DemirbasId=@id", tx, ct,
                    ("@feature", input.FeatureId), ("@id", input.Id));
                // The trailing true marks the log entry as a deletion.
                await Log(tx, user, name, input.Id, "Demirbaş özelliğini sildi", false, ct, true);
            }
            // Recomputed after the changes. In copy mode the source's own rows are unchanged, so
            // this equals the version checked above.
            var version = await CardVersion(source, tx, ct);
            await tx.CommitAsync(ct);
            return version;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Inserts a card when input.Id is 0 and otherwise updates it. It validates the effective
    /// values, writes the pictures, syncs the full feature list and consumes a matching number.
    /// Returns the card id.
    /// </summary>
    internal async Task<int> SaveCard(FixedAssetSave input, IReadOnlyList<ErpField> fields, int user, string name,
        string department, CancellationToken ct)
    {
        var tx = c.BeginTransaction(IsolationLevel.Serializable);
        Dictionary<string, object?> old;
        ErpNumberScope ns;
        ErpNumberOption? number;
        List<Dictionary<string, object?>> existingFeatures;
        try
        {
            // A new card starts from an empty row, so every S(old, key) comparison below sees "".
            old = input.Id > 0
                ? await Card(input.Id, tx, ct)
                : [];
            // Only existing cards carry a version; a new card skips the check.
            if (input.Id > 0 && await CardVersion(old, tx, ct) != input.Version)
                throw new CardRuleException("Demirbaş kartı, özellikleri veya resimleri değişti. Yeniden açın.",
                    409);
            var values = ErpFieldValues.Parse(fields, input.Values);
            // Submitted values are overlaid on the stored row, so the code check sees the
            // effective Kodu even when the client did not send it.
            var merged = new Dictionary<string, object?>(old);
            foreach (var pair in values) merged[pair.Key] = pair.Value;
            var code = S(merged, "Kodu");
            if (code == "") throw new ArgumentException("Demirbaş Kodu Boş Olamaz");
            // The duplicate check runs only for new cards or changed codes. Its UPDLOCK/HOLDLOCK
            // keeps another transaction from taking the same code before this one commits.
            if (input.Id == 0 || S(old, "Kodu") != code)
            {
                var duplicate = await Read(
                    "SELECT TOP(1) Id FROM dbo.Demirbaslar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id",
                    tx, ct, ("@code", code), ("@id", input.Id));
                if (duplicate.Count > 0) throw new CardRuleException("Demirbaş kodu başka bir kartta kullanılmış.");
            }
            // Option fields store an index into Options and are checked only when the value
            // changed, so an already stored value passes untouched. With three options, 0 to 2 are
            // accepted and 3 or -1 is refused.
            foreach (var field in fields.Where(f => f.Options is { Length: > 0 } && values.ContainsKey(f.Key)))
                if (S(old, field.Key) != S(values, field.Key) &&
                    (N(values, field.Key) < 0 || N(values, field.Key) >= field.Options!.Length))
                    throw new ArgumentException(field.Label + " seçimi geçersiz.");
            // A newly set positive project id must exist in this company with Durumu 0; clearing
            // it or keeping the same one skips the check.
            if (values.ContainsKey("ProjeId") && D(values, "ProjeId") > 0 && S(old, "ProjeId") != S(values, "ProjeId") &&
                (await Read(
                    "SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Durumu=0",
                    tx, ct, ("@id", values["ProjeId"]))).Count != 1)
                throw new ErpAccessDeniedException();
            // On a changed useful-life code, the name is copied from the lowest-Id matching row.
            // If no row matches, the stored name is left as it was.
            if (values.ContainsKey("TurFaydaliOmurKodu") && S(values, "TurFaydaliOmurKodu") != S(old, "TurFaydaliOmurKodu"))
            {
                var kind = await Read(
                    "SELECT TOP(1) * FROM dbo.DemirbasFaydaliOmur WITH(HOLDLOCK) WHERE Kod=@code ORDER BY Id",
                    tx, ct, ("@code", values["TurFaydaliOmurKodu"]));
                var row = kind.FirstOrDefault();
                if (row != null) values["TurFaydaliOmurAdi"] = row.GetValueOrDefault("Adı");
            }
            // The company and the editor stamps are always written; the adder stamps are written
            // only on insert.
            values["SirketKodu"] = C;
            values["DuzeltenKullaniciId"] = user; values["DuzeltenKullaniciAdiSoyadi"] = name + " · Web App"; values["DuzeltmeZamani"] = DateTime.Now;
            if (input.Id == 0)
            {
                values["EkleyenKullaniciId"] = user; values["EkleyenKullaniciAdiSoyadi"] = name + " · Web App"; values["EklemeZamani"] = DateTime.Now;
            }
            // The numbering options are read before the card is written, so the preview compared
            // on the next line is the one the client saw.
            ns = new ErpNumberScope(C, user, department, 10, 110);
            var numbers = await ErpNumbering.Read(c, tx, ns, ct, true);
            // Only a standard option whose preview equals the saved code is consumed later. A code
            // typed by hand that matches no preview consumes nothing.
            number = numbers.FirstOrDefault(n => n.Mode == "standard" && n.Preview == code && code != "");
            // Returns the new identity on insert and input.Id on update; every later write links
            // to this id.
            var id = await Write("Demirbaslar", "Id", input.Id, values, tx, ct);
            // If a picture row exists, the first one is updated; otherwise a new row is inserted.
            var picturesBefore = await Pictures(id, tx, ct);
            var pictures = ErpFieldValues.Parse(PictureFields, input.Pictures);
            // When no picture values are submitted, the existing pictures are left alone.
            if (pictures.Count > 0)
            {
                var before = picturesBefore.FirstOrDefault();
                pictures["DemirbasId"] = id; pictures["SirketKodu"] = C;
                await Write("DemirbasResimleri", "ID", before == null ? 0 : N(before, "ID"), pictures, tx, ct);
            }
            // For a new card this list is empty, so any submitted positive feature id is refused
            // below.
            existingFeatures = await Features(id, tx, ct);
            var seen = new HashSet<int>();
            foreach (var feature in input.Features)
            {
                // A missing or non-numeric Id becomes 0, which inserts a new feature row.
                var featureId = int.TryParse(feature.GetValueOrDefault("Id"), out var parsed) ? parsed : 0;
                // A positive id must be one of this card's rows and may appear only once. seen.Add
                // runs only for ids that exist, and it also records them as kept.
                if (featureId > 0 &&
                    (!existingFeatures.Any(r => N(r, "Id") == featureId) || !seen.Add(featureId)))
                    throw new ErpAccessDeniedException();
                var value = ErpFieldValues.Parse(FeatureFields,
                    feature.Where(p => p.Key != "Id")
                        .ToDictionary());
                // A row with neither name nor value is skipped. If it carried an existing id, that
                // id is already in seen, so the stored row is neither rewritten nor deleted.
                if (S(value, "Ozellik") == "" && S(value, "OzellikDeger") == "") continue;
                value["DemirbasId"] = id;
                await Write("DemirBasOzellik", "Id", featureId, value, tx, ct);
            }
            // Stored features that the input did not mention are deleted, so input.Features must
            // hold the complete list.
            foreach (var omitted in existingFeatures.Where(r => !seen.Contains(N(r, "Id"))))
                await Execute("DELETE dbo.DemirBasOzellik WHERE Id=@id AND DemirbasId=@asset", tx, ct,
                    ("@id", N(omitted, "Id")), ("@asset", id));
            // Consumed after all writes, inside the same transaction, so a failure rolls the
            // number back too.
            if (number != null) await ErpNumbering.Consume(c, tx, ns, number.Mode, number.Id, code, ct);
            // input.Id == 0 flags the log entry as an insert.
            await Log(tx, user, name, id, "Demirbaş kartı kaydet", input.Id == 0, ct);
            await tx.CommitAsync(ct);
            return id;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// The connection shared by every read, command, schema lookup and numbering call.
    /// </summary>
    readonly SqlConnection c;
    readonly string C;
    /// <summary>
    /// Command timeout in seconds, passed to every SQL call.
    /// </summary>
    readonly int TimeoutSeconds;
    public FixedAssetStore(SqlConnection c, string company, int timeout) { this.c = c; C = company; TimeoutSeconds = timeout; }
    internal Task<List<Dictionary<string, object?>>> Read(string sql, SqlTransaction? tx, CancellationToken ct, params (string name, object? value)[] args) =>
        SqlRowReader.Read(c, tx, sql, TimeoutSeconds, ct, args.Concat([("@company", C)]).ToArray());

    /// <summary>
    /// Locks the row when called inside a transaction. Zero matching rows throw access-denied,
    /// which is also how ownership by the company is checked.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Card(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var rows = await Read("SELECT * FROM dbo.Demirbaslar " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id AND SirketKodu=@company", tx, ct,
            ("@id", id));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Lists every company card with its project code and name, summed depreciation and the custody
    /// quantity not yet returned. A SUM over no rows yields NULL.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Assets(SqlTransaction? tx, CancellationToken ct) =>
        Read(@"SELECT d.*,p.Kodu ProjeKodu,p.Adi ProjeAdi,
(SELECT SUM(a.Tutar) FROM dbo.DemirbasAmortisman a WHERE a.DemirBasId=d.Id AND a.SirketKodu=@company) Birikmisamortisman,
(SELECT SUM(z.Miktar) FROM dbo.DemirBasZimmetleri z WHERE z.DemirbasId=d.Id AND z.SirketKodu=@company AND z.GeriAlindi=0) ZimmetliMiktar
FROM dbo.Demirbaslar d " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + @"
LEFT JOIN dbo.ProjeKodlari p ON p.Id=d.ProjeId AND p.SirketKodu=@company
WHERE d.SirketKodu=@company ORDER BY d.Kodu,d.Id", tx, ct);
    /// <summary>
    /// Id 0 returns every depreciation row of the company; a positive id limits the rows to that
    /// asset. Ordered by date and then Id.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Depreciations(int id, SqlTransaction? tx, CancellationToken ct) =>
        Read(@"SELECT a.*,d.Kodu DemirbasKodu,d.Adi DemirbasAdi,d.Turu AssetType,d.Kategori DemirBasKategori,d.Grup DemirBasGrup,d.AlisFiyati DemirBasAlimFiyat,d.Stok DemirBasStok,d.AlisFiyati DemirbasAlim,d.Stok DemirbasMiktar,p.Kodu ProjeKodu,p.Adi ProjeAdi
FROM dbo.DemirbasAmortisman a " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + @"
LEFT JOIN dbo.Demirbaslar d ON d.Id=a.DemirBasId AND d.SirketKodu=@company
LEFT JOIN dbo.ProjeKodlari p ON p.Id=d.ProjeId AND p.SirketKodu=@company
WHERE a.SirketKodu=@company AND (@id=0 OR a.DemirBasId=@id) ORDER BY a.Tarih,a.Id", tx, ct, ("@id", id));
    /// <summary>
    /// Id 0 returns all revaluations. The company filter comes only through the inner join on the
    /// asset.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Revaluations(int id, SqlTransaction? tx, CancellationToken ct) =>
        Read(@"SELECT a.*,d.Kodu,d.Adi,d.Kategori,d.AlimTarihi,d.Kodu DemirbasKodu,d.Adi DemirbasAdi FROM dbo.DemirbasYenidenDegerleme a " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + @"
JOIN dbo.Demirbaslar d ON d.Id=a.DemirBasId AND d.SirketKodu=@company WHERE (@id=0 OR a.DemirBasId=@id) ORDER BY a.Tarih,a.Id", tx, ct, ("@id", id));
    /// <summary>
    /// Filtered by asset id only; callers reach these rows through a card that is already checked
    /// against the company.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Features(int id, SqlTransaction? tx, CancellationToken ct) =>
        Read("SELECT * FROM dbo.DemirBasOzellik " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE DemirbasId=@id ORDER BY Id", tx, ct, ("@id", id));
    internal Task<List<Dictionary<string,object?>>> Pictures(int id, SqlTransaction? tx, CancellationToken ct) =>
        Read("SELECT * FROM dbo.DemirbasResimleri " + (tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE DemirbasId=@id ORDER BY Id", tx, ct, ("@id", id));
    /// <summary>
    /// Combines the hashes of the card row, its feature rows and its picture rows, so a change to
    /// any of them changes the version. It reads inside tx, so those rows are locked too.
    /// </summary>
    internal async Task<string> CardVersion(Dictionary<string,object?> row, SqlTransaction tx, CancellationToken ct)
    {
        var id = N(row, "Id");
        return CardRecordValues.Version(new Dictionary<string,object?>
        {
            ["card"] = CardRecordValues.Version(row),
            ["features"] = Version(await Features(id, tx, ct)),
            ["pictures"] = Version(await Pictures(id, tx, ct))
        });
    }
    /// <summary>
    /// Hashes each row, joins the hashes with '|' and hashes the result. Row order matters, which
    /// is why the queries feeding it use ORDER BY.
    /// </summary>
    internal static string Version(IEnumerable<Dictionary<string,object?>> rows)
    {
        return CardRecordValues.Version(new Dictionary<string,object?> { ["rows"] = string.Join('|', rows.Select(CardRecordValues.Version)) });
    }
    /// <summary>
    /// S returns "" for a missing or null value. N and D return 0 for missing, null or DBNull
    /// values.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string,object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
    internal static int N(IReadOnlyDictionary<string,object?> row, string key) => row.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToInt32(row[key]);
    internal static decimal D(IReadOnlyDictionary<string,object?> row, string key) => row.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToDecimal(row[key]);
    /// <summary>
    /// A missing or non-date value is refused as a 409 conflict that names the key.
    /// </summary>
    internal static DateTime Date(IReadOnlyDictionary<string,object?> row, string key) => row.GetValueOrDefault(key) is DateTime d
        ? d : throw new CardRuleException("Demirbaş tarihi eksik: " + key, 409);

    /// <summary>
    /// Reads the table schema and validates the values against it before writing. Id 0 is validated
    /// and written as an insert. Returns the row key.
    /// </summary>
    internal async Task<int> Write(string table, string key, int id, Dictionary<string,object?> values,
        SqlTransaction tx, CancellationToken ct)
    {
        var row = await SqlRecordSchema.Read(c, tx, table, TimeoutSeconds, ct);
        SqlRecordSchema.Validate(row, values, id == 0);
        return await SqlRecordWriter.Write(c, tx, table, key, id, values, TimeoutSeconds, ct);
    }
    internal async Task Execute(string sql, SqlTransaction tx, CancellationToken ct, params (string name, object? value)[] args)
    {
        await using var cmd = new SqlCommand(sql, c, tx) { CommandTimeout = TimeoutSeconds };
        foreach (var (name, value) in args.Concat([("@company", C)])) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Writes a business log entry inside tx, so it commits or rolls back with the change it
    /// records. Module defaults to 10.
    /// </summary>
    internal Task Log(SqlTransaction tx, int user, string name, int id, string text, bool added, CancellationToken ct,
        bool deleted = false, int module = 10) =>
        ErpBusinessLog.Write(c, tx, TimeoutSeconds, C, user, name, module, 0, id, text, added, ct, deleted);

    /// <summary>
    /// Reads without a transaction or locks. Asset 0 means every asset. includeReturned false keeps
    /// only rows with GeriAlindi 0. The inner join drops custody rows whose personnel record is not
    /// in this company.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Custodies(int asset, bool includeReturned, CancellationToken ct)
    {
        if (asset < 0) throw new ArgumentException("Demirbaş kimliği geçersiz.");
        return Read(@"SELECT z.*,d.Kodu,d.Adi,p.Kodu PKodu,p.Adi PAdi,p.Soyad
FROM dbo.DemirBasZimmetleri z JOIN dbo.Demirbaslar d ON d.Id=z.DemirbasId AND d.SirketKodu=@company
JOIN dbo.Personel p ON p.PersonelId=z.PersonelId AND p.SirketKodu=@company
WHERE z.SirketKodu=@company AND (@asset=0 OR z.DemirbasId=@asset) AND (@returned=1 OR z.GeriAlindi=0)
ORDER BY p.Kodu,z.Id", null, ct, ("@asset", asset), ("@returned", includeReturned));
    }

    /// <summary>
    /// Every row that makes up one document. Version hashes the header, then the lines, movements,
    /// payments and closures, in that order.
    /// </summary>
    internal sealed record DocumentGraph(
        Dictionary<string,object?> Header,
        List<Dictionary<string,object?>> Lines,
        List<Dictionary<string,object?>> Movements,
        List<Dictionary<string,object?>> Payments,
        List<Dictionary<string,object?>> Closures)
    { internal string Version =>
        FixedAssetStore.Version([Header, .. Lines, .. Movements, .. Payments, .. Closures]); }

    /// <summary>
    /// Loads one document of the given type. Without a transaction it reads with no lock hints;
    /// inside one, every read takes UPDLOCK/HOLDLOCK.
    /// </summary>
    internal async Task<DocumentGraph> Document(int id, int type, SqlTransaction? tx, CancellationToken ct)
    {
        var hint = tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        var header = (await Read("SELECT * FROM dbo.DemirbasBelgeleri " + hint +
            " WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company", tx, ct, ("@id", id), ("@type", type)))
            .SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Lines are selected by BelgeId alone, so their company and type are checked afterwards.
        var lines = await Read("SELECT * FROM dbo.DemirbasBelgeDetaylari " + hint +
            " WHERE BelgeId=@id ORDER BY ID", tx, ct, ("@id", id));
        if (lines.Any(r => S(r, "SirketKodu") != C || N(r, "Turu") != type)) throw new ErpAccessDeniedException();
        // Movements are matched by Turu = type + 40; for example, type 5 reads movements with Turu
        // 45.
        var movements = await Read("SELECT * FROM dbo.CariHareketleri " + hint +
            " WHERE HareketBelgeId=@id AND HareketModul=10 AND Turu=@type ORDER BY ID",
            tx, ct, ("@id", id), ("@type", type + 40));
        if (movements.Any(r => S(r, "SirketKodu") != C)) throw new ErpAccessDeniedException();
        var payments = new List<Dictionary<string,object?>>();
        var closures = new List<Dictionary<string,object?>>();
        // Payments and closures are loaded per movement and then checked for company.
        foreach (var movement in movements)
        {
            payments.AddRange(await Read("SELECT * FROM dbo.OdemeHareketleri " + hint +
                " WHERE CariHareketId=@id ORDER BY ID", tx, ct, ("@id", N(movement, "ID"))));
            closures.AddRange(await Read("SELECT * FROM dbo.CariOzelHesap " + hint +
                " WHERE CariHareketBorcId=@id OR CariHareketAlacakId=@id ORDER BY Id",
                tx, ct, ("@id", N(movement, "ID"))));
        }
        if (payments.Any(r => S(r, "SirketKodu") != C) || closures.Any(r => S(r, "SirketKodu") != C))
            throw new ErpAccessDeniedException();
        // A closure that links two movements of the same document is fetched twice, so closures
        // are de-duplicated by Id.
        return new(header, lines, movements, payments, closures.DistinctBy(r => N(r, "Id")).ToList());
    }
    /// <summary>
    /// Enforces the date rules for a document period of module 10 at the given date.
    /// </summary>
    internal Task DemandDocumentDate(DateTime date, SqlTransaction tx, CancellationToken ct) =>
        ErpDocumentPeriodRules.DemandDate(c, tx, C, 10, date, TimeoutSeconds, ct);
    /// <summary>
    /// Undoes a document's stored effects: reverses stock per line, then deletes closures,
    /// payments, movements and lines. The header is left for the caller to rewrite or delete.
    /// </summary>
    internal async Task RemoveDocumentGraph(DocumentGraph graph, SqlTransaction tx, CancellationToken ct)
    {
        foreach (var line in graph.Lines)
        {
            // Reversal: a type 5 line adds its quantity back and any other type subtracts it. For
            // example, a type 1 line with AnaMiktari 3 on a card with Stok 10 leaves 7.
            var card = await Card(N(line, "DemirbasId"), tx, ct);
            await Stock(card, N(line, "Turu") == 5 ? D(line, "AnaMiktari") : -D(line, "AnaMiktari"), tx, ct);
        }
        foreach (var row in graph.Closures)
        {
            if (S(row, "SirketKodu") != C) throw new ErpAccessDeniedException();
            await Execute("DELETE dbo.CariOzelHesap WHERE Id=@id AND SirketKodu=@company", tx, ct, ("@id", N(row, "Id")));
        }
        foreach (var row in graph.Movements)
            await Execute("DELETE dbo.OdemeHareketleri WHERE CariHareketId=@id; DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company",
                tx, ct, ("@id", N(row, "ID")));
        await Execute("DELETE dbo.DemirbasBelgeDetaylari WHERE BelgeId=@id AND SirketKodu=@company", tx, ct, ("@id", N(graph.Header, "BelgeId")));
    }
    /// <summary>
    /// Updates only the Stok column. A card with a null Stok keeps null.
    /// </summary>
    Task Stock(Dictionary<string,object?> card, decimal delta, SqlTransaction tx, CancellationToken ct) =>
        Write("Demirbaslar", "Id", N(card, "Id"), new()
        { ["Stok"] = card.GetValueOrDefault("Stok") is null ? null : D(card, "Stok") + delta }, tx, ct);

    /// <summary>
    /// Inserts or replaces a document of the type derived from input.Program. It validates access,
    /// period, numbering and lines, removes the old graph, rewrites the header, lines, movement and
    /// payment, and returns the document id.
    /// </summary>
    internal async Task<int> SaveDocument(FixedAssetDocumentSave input, Dictionary<string,object?> header,
        List<Dictionary<string,object?>> lines, bool vatIncluded, Dictionary<string,object?> customer, bool eArchive,
        CustomerAccess access, int user, string name, string department, CancellationToken ct)
    {
        var type = FixedAssetDocumentRules.Type(input.Program);
        var tx = c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // For a new document there is no old graph; input.Version is then checked only when
            // copying.
            var old = input.Id > 0 ? await Document(input.Id, type, tx, ct) : null;
            if (old != null && input.Version != old.Version)
                throw new CardRuleException("Belge veya bağlı kayıtları değişti. Yeniden açın.", 409);
            // Documents already posted to accounting are refused as a 409 conflict.
            if (old?.Header.GetValueOrDefault("Muhasebelesti") is true ||
                N(old?.Header ?? [], "MuhasebeFisId") > 0)
                throw new CardRuleException("Muhasebe kaydını ortak muhasebe kaldırma akışıyla kaldırın.", 409);
            if (old != null && !access.Unrestricted && !access.Departments.Contains(S(old.Header, "BolumKodu")))
                throw new ErpAccessDeniedException();
            // LineStates, when sent, must match the lines one to one. CopySource must not be
            // negative and is allowed only for new documents.
            if (input.LineStates != null && input.LineStates.Length != lines.Count ||
                (input.CopySource < 0 || input.CopySource > 0 && input.Id > 0))
                throw new ArgumentException("Belge kalem kapsamı geçersiz.");
            // Prior amounts come from the stored document, or for a copy from the copy source.
            var source = old ?? (input.CopySource > 0 ? await Document(input.CopySource, type, tx, ct) : null);
            if (input.CopySource > 0)
            {
                // For a copy, input.Version carries the source document's version, and the
                // source's department must be accessible.
                if (source!.Version != input.Version ||
                (!access.Unrestricted && !access.Departments.Contains(S(source.Header, "BolumKodu"))))
                    throw new CardRuleException("Kopyalanan kaynak belge değişti veya kapsamı geçersiz.", 409);
            }
            // stateIndex moves forward for every line, including skipped zero-quantity ones, so
            // LineStates stays aligned with lines by position.
            var stateIndex = 0;
            var stateIds = new HashSet<int>();

            // The effective header is the stored header overlaid with the submitted one; the
            // checks below read from it.
            var recordBefore = old == null ? new Dictionary<string,object?>() : new Dictionary<string,object?>(old.Header);
            foreach (var pair in header) recordBefore[pair.Key] = pair.Value;
            // Both the new date and the stored date must pass the period rules, so a document
            // cannot be moved into or out of a locked period.
            await DemandDocumentDate(Date(recordBefore, "Tarih"), tx, ct);
            if (old != null) await DemandDocumentDate(Date(old.Header, "Tarih"), tx, ct);
            // Changed option fields must be valid indexes. For the two e-invoice option fields,
            // the matching text column is filled from the chosen option's label.
            foreach (var field in FixedAssetDocumentRules.HeaderFields.Where(f =>
                f.Options is { Length: > 0 } && header.ContainsKey(f.Key)))
            {
                if (old == null || S(old.Header, field.Key) != S(header, field.Key))
                {
                    var index = N(header, field.Key);
                    if (index < 0 || index >= field.Options!.Length)
                        throw new ArgumentException(field.Label + " seçimi geçersiz.");
                    if (field.Key is "EfaturaSenaryo" or "EFaturaTipi")
                        header[field.Key == "EfaturaSenaryo" ? "EfaturaSenaryoText" : "EfaturaTipiText"] = field.Options[index];
                }
            }
            if (!access.Unrestricted && !access.Departments.Contains(S(recordBefore, "BolumKodu")))
                throw new ErpAccessDeniedException();
            // When a customer id is set, the customer row is reloaded and locked and replaces the
            // passed customer. Restricted users must match its authorization code and department,
            // and its type must not be hidden.
            if (N(recordBefore, "CariId") > 0)
            {
                var customers = await Read("SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",
                    tx, ct, ("@id", N(recordBefore, "CariId")));
                customer = customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                if (!access.Unrestricted &&
                    ((S(customer, "YetkiKodu") != "" && !access.Codes.Contains(S(customer, "YetkiKodu"))) ||
                     (S(customer, "BolumKodu") != "" && !access.Departments.Contains(S(customer, "BolumKodu"))) ||
                     access.HiddenTypes.Contains((short)N(customer, "Turu"))))
                    throw new ErpAccessDeniedException();
            }
            // For a customer with a locked currency, a header currency that differs from the
            // customer's is refused, unless it is unchanged from the stored document.
            if (customer.GetValueOrDefault("DovizTuruKilitli") is true &&
                N(recordBefore, "DovizTuru") != N(customer, "DovizTuru") &&
                (old == null || N(old.Header, "DovizTuru") != N(recordBefore, "DovizTuru")))
                throw new CardRuleException("Cari hesabın döviz türü kilitlidir.");
            // The department must exist in the company.
            if ((await Read("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@code",
                tx, ct, ("@code", recordBefore.GetValueOrDefault("BolumKodu")))).Count != 1)
                throw new CardRuleException("Şube/Bölüm seçimi yapılmamıştır.");
            var code = S(recordBefore, "No");
            // The document number must be unique per type within the company. The lock keeps it
            // reserved until commit.
            if ((await Read("SELECT TOP(1) BelgeId FROM dbo.DemirbasBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND BelgeId<>@id",
                tx, ct, ("@type", type), ("@no", code), ("@id", input.Id))).Count > 0)
                throw new CardRuleException("Bu numaralı kayıtlı bir demirbaş fişi var.");
            var stateful = new List<(Dictionary<string,object?> Line, Dictionary<string,object?> Card)>();
            decimal gross = 0, vat = 0, total = 0, extra = 0, ownVat = 0;
            foreach (var line in lines)
            {
                // Defaults to a unit multiplier of 1 and a unit order of 1.
                if (line.GetValueOrDefault("BrmCarpani") == null) line["BrmCarpani"] = 1m;
                if (line.GetValueOrDefault("BrmSira") == null) line["BrmSira"] = 1;
                foreach (var map in new[] { ("ProjeId","ProjeKodlari"), ("MasrafMerkeziId","MasrafMerkezleri") })
                {
                    // The table name comes only from the fixed pair list above; the id must exist
                    // in this company.
                    if (N(line, map.Item1) > 0 && (await Read($"SELECT Id FROM dbo.[{map.Item2}] WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
                        tx, ct, ("@id", line[map.Item1]))).Count != 1) throw new ErpAccessDeniedException();
                }
                // Zero-quantity lines are skipped and never written back, so saving drops them
                // from the document.
                if (D(line, "Miktar") == 0) { stateIndex++; continue; }
                var card = await Card(N(line, "DemirbasId"), tx, ct);
                var taxCard = 0m;
                // The extra tax rate is taken from the lowest-Id rule with that code; an unknown
                // code leaves the rate at 0.
                if (S(line, "EkVergiKodu") != "")
                {
                    var rules = await Read("SELECT TOP(1) * FROM dbo.EkVergiKodlari WITH(HOLDLOCK) WHERE Kodu=@code ORDER BY Id",
                        tx, ct, ("@code", line["EkVergiKodu"]));
                    var rule = rules.FirstOrDefault();
                    if (rule != null) taxCard = D(rule, "KdvOrani");
                }
                // A positive state Id must name exactly one line of the source document and may
                // appear only once.
                var state = input.LineStates?[stateIndex++];
                var before = state?.Id > 0
                    ? source?.Lines.SingleOrDefault(r => N(r, "ID") == state.Id) : null;
                if (state?.Id > 0 && (before == null || !stateIds.Add(state.Id)))
                    throw new ErpAccessDeniedException();
                // Type 1 uses the card's Kdv rate and other types use AlisKdv. The mode defaults
                // to "local" when no state is sent.
                var resolved = FixedAssetDocumentRules.ResolveAmounts(line, before, state?.Mode ?? "local",
                    D(card, type == 1 ? "Kdv" : "AlisKdv"), taxCard, vatIncluded);
                foreach (var pair in resolved) line[pair.Key] = pair.Value;
                // Discounts and expenses are zeroed, so Net always equals Brut.
                line["Net"] = line["Brut"];
                line["IskTutari"] = 0m; line["Masraf"] = 0m;
                // Base quantity is quantity times the unit multiplier; for example, 2 with
                // multiplier 12 gives 24.
                line["AnaMiktari"] = D(line, "Miktar") * D(line, "BrmCarpani");
                gross += D(line, "Brut"); vat += D(line, "Kdv"); total += D(line, "GenelTutar");
                extra += D(line, "EkVergiTutari"); ownVat += D(line, "TevfikatTutar");
                stateful.Add((line, card));
            }
            var weight = MaterialVoucherRules.Weights(stateful.Select(p =>
                FixedAssetDocumentRules.Weight(p.Line, p.Card)), false);
            header["MiktarBrutKg"] = weight.Gross;
            header["MiktarNetKg"] = weight.Net;
            header["MiktarHacimDs"] = weight.Volume;
            // The old graph is removed only after every check passes, inside the same transaction.
            if (old != null) await RemoveDocumentGraph(old, tx, ct);
            var now = DateTime.Now; var account = name + " · Web App";
            header["Turu"] = type; header["SirketKodu"] = C; header["Brut"] = gross; header["Net"] = gross;
            // The header discount keeps its stored value, or 0 for a new document.
            header["Isk"] = old?.Header.GetValueOrDefault("Isk") ?? 0m; header["Kdv"] = vat;
            header["GenelToplam"] = total; header["EkVergiTutari"] = extra; header["TevfikatTutar"] = ownVat;
            var rate = D(recordBefore, "DovizKuru");
            // Foreign-currency total is total divided by rate. For example, 1000 at rate 25 gives
            // 40, and rate 0 keeps 1000.
            header["DovizGenelToplam"] = rate == 0 ? total : total / rate;
            header.Remove("AmbarId");
            // For type 5 documents that are not hidden, the e-invoice flag follows the customer. A
            // customer without e-invoice plus eArchive sets e-archive with scenario 0.
            if (type == 5)
            {
                if (recordBefore.GetValueOrDefault("GizliBelge") is not true)
                {
                    header["Efatura"] = customer.GetValueOrDefault("Efatura") is true;
                    header["Earsivfatura"] = customer.GetValueOrDefault("Efatura") is not true && eArchive;
                }
                if (recordBefore.GetValueOrDefault("GizliBelge") is not true &&
                    !(customer.GetValueOrDefault("Efatura") is true) && eArchive)
                {
                    header["EfaturaSenaryo"] = 0;
                    header["EfaturaSenaryoText"] = "EARSIVFATURA";
                }
            }
            // For type 5, the exemption code is cleared when no exemption is flagged.
            if (type == 5 && recordBefore.GetValueOrDefault("KdvMuafiyetVar") is not true)
                header["KdvMuafiyetKodu"] = "";
            header["DuzeltenKullaniciId"] = user; header["DuzeltenKullaniciAdiSoyadi"] = account; header["DuzeltmeZamani"] = now;
            if (input.Id == 0)
            {
                header["EkleyenKullaniciId"] = user; header["EkleyenKullaniciAdiSoyadi"] = account; header["EklemeZamani"] = now;
                // A new document always starts unposted.
                header["Muhasebelesti"] = false; header["MuhasebeFisId"] = 0;
            }
            var ns = new ErpNumberScope(C, user, department, 10, type);
            var numbers = await FixedAssetNumbering.Read(c, tx, ns, ct, true);
            var id = await Write("DemirbasBelgeleri", "BelgeId", input.Id, header, tx, ct);
            foreach (var (detail, _) in stateful)
            {
                // The card is reloaded rather than taken from stateful, because an earlier line
                // for the same card may already have changed Stok.
                var card = await Card(N(detail, "DemirbasId"), tx, ct);
                // Mirrors RemoveDocumentGraph: type 5 lowers stock and other types raise it.
                await Stock(card, type == 5 ? -D(detail, "AnaMiktari") : D(detail, "AnaMiktari"), tx, ct);
                detail["BelgeId"] = id; detail["SirketKodu"] = C;
                detail["BolumKodu"] = recordBefore["BolumKodu"]; detail["Turu"] = type;
                detail["Tarih"] = recordBefore["Tarih"]; detail["No"] = code;
                // The entry/exit code is 0 when Durumu is nonzero; otherwise it is -1 for type 5
                // and 1 for other types.
                detail["GirisCikisKodu"] = N(recordBefore, "Durumu") != 0 ? 0 : type == 5 ? -1 : 1;
                detail["AmbarFisAltSatiri"] = false;
                for (var i = 1; i <= 8; i++) detail["Isk" + i] = 0m;
                // Lines are always inserted fresh, because the old ones were deleted, so line IDs
                // change on each save.
                await Write("DemirbasBelgeDetaylari", "ID", 0, detail, tx, ct);
            }
            // The account movement and payment exist only when Durumu is 0. Type 5 debits the
            // account, type 1 credits it, and the original registration time and user are carried
            // over from the old movement.
            if (N(recordBefore, "Durumu") == 0)
            {
                var movementId = await Write("CariHareketleri", "ID", 0, new()
                {
                    ["Aciklama"] = recordBefore.GetValueOrDefault("Aciklama"), ["BolumKodu"] = recordBefore["BolumKodu"],
                    ["CariId"] = N(recordBefore, "CariId"), ["HareketBelgeId"] = id, ["HareketModul"] = 10,
                    ["SirketKodu"] = C, ["Turu"] = 40 + type, ["Tutar"] = total, ["Tarih"] = recordBefore["Tarih"],
                    ["Vade"] = recordBefore.GetValueOrDefault("Vade") ?? recordBefore["Tarih"], ["No"] = code,
                    ["BelgeNo"] = S(recordBefore, "BelgeNo") == "" ? code : S(recordBefore, "BelgeNo"),
                    ["DovizKuru"] = rate, ["DovizTuru"] = N(recordBefore, "DovizTuru"),
                    ["DovizTutar"] = header["DovizGenelToplam"], ["GirisCikisKodu"] = type == 5 ? -1 : 1,
                    ["Borc"] = type == 5 ? total : 0m, ["Alacak"] = type == 1 ? total : 0m, ["AcikTutar"] = total,
                    ["KayitTarihi"] = old?.Movements.FirstOrDefault()?.GetValueOrDefault("KayitTarihi") ?? now,
                    ["KaydedenKullanici"] = old?.Movements.FirstOrDefault()?.GetValueOrDefault("KaydedenKullanici") ?? account,
                    ["DegistirenKullanici"] = account, ["DegistirmeTarihi"] = now
                }, tx, ct);
                await Write("OdemeHareketleri", "ID", 0, new()
                {
                    ["BelgeId"] = id, ["CariId"] = N(recordBefore, "CariId"), ["DovizTuru"] = 1,
                    ["DovizTutari"] = total, ["IslemTarihi"] = recordBefore["Tarih"],
                    ["SirketKodu"] = C, ["Tutar"] = total, ["Vade"] = recordBefore.GetValueOrDefault("Vade") ?? recordBefore["Tarih"],
                    ["OdemeId"] = 0, ["ModulNo"] = 10, ["CariHareketId"] = movementId,
                    ["KarsiIslemId"] = 0, ["KarsiIslemCariHareketId"] = 0
                }, tx, ct);
            }
            // A dynamic template must be one of the read options, or the save is refused. In
            // standard mode, every option whose preview equals the number is consumed.
            if (input.NumberMode == "dynamic")
            {
                var dynamic = numbers.SingleOrDefault(n => n.Option.Mode == "dynamic" && n.Option.Id == input.NumberTemplateId);
                if (dynamic.Option == null) throw new ErpAccessDeniedException();
                await ErpNumbering.Consume(c, tx, dynamic.Scope, "dynamic", dynamic.Option.Id, code, ct);
            }
            else foreach (var number in numbers.Where(n => n.Option.Mode == "standard" && n.Option.Preview == code && code != ""))
                await ErpNumbering.Consume(c, tx, number.Scope, number.Option.Mode, number.Option.Id, code, ct);
            // input.Id == 0 flags the log entry as an insert.
            await Log(tx, user, name, id, "Demirbaş belgesi kaydet", input.Id == 0, ct);
            await tx.CommitAsync(ct);
            return id;
        }
        finally { await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Deletes a whole document after version, department, sent-flag, accounting and period checks.
    /// Its stock effect is reversed through RemoveDocumentGraph before the header row is deleted.
    /// </summary>
    internal async Task DeleteDocument(FixedAssetDocumentDelete input, CustomerAccess access, int user, string name,
        CancellationToken ct)
    {
        var tx = c.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var graph = await Document(input.Id, FixedAssetDocumentRules.Type(input.Program), tx, ct);
            if (input.Version != graph.Version)
                throw new CardRuleException("Belge veya bağlı kayıtlar değişti. Silme kontrolünü yenileyin.", 409);
            if (!access.Unrestricted && !access.Departments.Contains(S(graph.Header, "BolumKodu")))
                throw new ErpAccessDeniedException();
            // A document flagged GibeGonderildi cannot be deleted.
            if (graph.Header.GetValueOrDefault("GibeGonderildi") is true)
                throw new CardRuleException("GİB'e gönderilmiş fatura silinemez.", 409);
            if (graph.Header.GetValueOrDefault("Muhasebelesti") is true ||
                N(graph.Header, "MuhasebeFisId") > 0)
                throw new CardRuleException("Önce ortak akıştan bağlı muhasebe kaydını kaldırın.", 409);
            await DemandDocumentDate(Date(graph.Header, "Tarih"), tx, ct);
            // Stock, closures, movements, payments and lines are removed before the header; the
            // delete is then logged as a deletion.
            await RemoveDocumentGraph(graph, tx, ct);
            await Execute("DELETE dbo.DemirbasBelgeleri WHERE BelgeId=@id AND SirketKodu=@company", tx, ct, ("@id", input.Id));
            await Log(tx, user, name, input.Id, "Demirbaş belgesi sildi", false, ct, true);
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }
}
