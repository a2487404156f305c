/*
 * Loads card movement rows for pivot reports and saves cooperative cards, groups, payment types
 * and debt, receipt and collection documents. PivotRows runs one company-scoped joined query, adds
 * date buckets to each row, then filters in memory with Allowed and Search. Save runs inside
 * Atomic: it checks scope, converts input through Parse, rejects stale edits by snapshot version,
 * then merges new values over the stored row. From there it takes either the master-data path or
 * the document path. Unique and Consume share the store's Db and transaction fields, so their
 * locks and number consumption belong to the same unit of work as the writes.
 */
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;
sealed partial class CooperativeStore
{
    /// <summary>
    /// Returns movements of active cards only, each with its card, project, group, salesperson and
    /// payment-type names, plus Bakiye = Borc - Alacak + FaizTutari (for example 100 - 40 + 5 =
    /// 65).
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> PivotRows(CooperativeFilter f,
        CancellationToken ct)
    {
        // A null @from or @to disables that bound. The upper bound compares against the day after
        // @to, so movements at any time on the @to day are included. The group subquery orders by
        // Id, so duplicate group codes resolve to the lowest Id.
        var rows = await Rows(
            """
            SELECT h.*,s.Kodu SicilKodu,CONCAT(s.Adi,' ',s.Soyadi) SicilAdi,s.Il,s.Ilce,s.Tel1,s.CepTel1,
              s.Ozelkod1 SicilOzelkod1,s.Ozelkod2 SicilOzelkod2,s.Ozelkod3 SicilOzelkod3,s.Ozelkod4 SicilOzelkod4,s.Ozelkod5 SicilOzelkod5,
              (SELECT TOP(1) g.Adi FROM dbo.SicilKartGruplari g WHERE g.GrupKodu=s.GrupKodu AND g.SirketKodu=@company ORDER BY g.Id) SicilGrup,
              (SELECT TOP(1) p.Adi FROM dbo.Plasiyer p WHERE p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=@company) SicilPlasiyer,
              (SELECT TOP(1) t.OdemeTipiAciklamasi FROM dbo.KooperatifOdemeTipleri t WHERE t.Id=h.OdemeTipi AND t.SirketKodu=@company) OdemeTipAdi,
              h.No FisNo,s.VergiNo,s.TckNo,p.Kodu ProjeKodu,p.Adi ProjeAdi,
              h.Borc-h.Alacak+h.FaizTutari Bakiye
            FROM dbo.SicilKartHareketleri h
            JOIN dbo.SicilKartlari s ON s.Id=h.SicilId AND s.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=h.SirketKodu
            WHERE h.SirketKodu=@company AND s.Aktif=1
              AND (@from IS NULL OR h.Tarih>=CONVERT(date,@from))
              AND (@to IS NULL OR h.Tarih<DATEADD(day,1,CONVERT(date,@to)))
            ORDER BY h.Tarih,h.Id
            """, ct, ("@company", Current.Company), ("@from", f.From), ("@to", f.To));
        // Turkish culture supplies the month names used in the Ay bucket.
        var turleriTr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        foreach (var r in rows)
            if (D(r, "Tarih") is { } d)
            {
                // Dropping the time part lets the pivot group movements by calendar day.
                r["Tarih"] = d.Date;
                // The zero-padded month number comes first, so text sorting keeps calendar order,
                // for example "03-Mart" before "11-Kasım".
                r["Ay"] = d.ToString("MM-MMMM", turleriTr);
                // Month 8 gives (8 - 1) / 3 + 1 = 3, so the value is "3.Quarter".
                r["Quarter"] = $"{(d.Month - 1) / 3 + 1}.Quarter";
                r["Yil"] = d.Year;
            }
        return rows.Where(r => Allowed(r, true) && Search(r, f.Search)).ToList();
    }
    /// <summary>
    /// Converts only the JSON keys that were sent, so columns absent from input stay out of the
    /// result and Write leaves them alone. Each key must be in the space-separated whitelist and in
    /// the table's schema. Its value is then converted by the column's SQL type.
    /// </summary>
    private async Task<Dictionary<string, object?>> Parse(
        string table, string allowed, Dictionary<string, JsonElement> input, CancellationToken ct)
    {
        var keys = allowed.Split(' ').ToHashSet();
        var schema = await SqlRecordSchema.Read(Db, transaction, table, timeout, ct);
        var outValues = new Dictionary<string, object?>();
        foreach (var (k, v) in input)
        {
            // A key outside the whitelist is rejected before any schema lookup.
            if (!keys.Contains(k))
                throw new ArgumentException("Sicil alanı geçersiz: " + k);
            var column = schema.SingleOrDefault(r => S(r, "name") == k)
                ?? throw new CardRuleException("ERP alanı bulunamadı: " + k);
            try
            {
                // JSON null becomes null for every column type. Types not listed fall back to
                // string, and a null string becomes "".
                outValues[k] = v.ValueKind == JsonValueKind.Null ? null
                    : S(column, "type") switch
                    {
                        "bit" => v.GetBoolean(),
                        "int" or "tinyint" or "smallint" => v.GetInt32(),
                        "decimal" or "numeric" or "money" or "smallmoney" =>
                            System.Text.Json.JsonSerializer.Deserialize<decimal>(
                                v.GetRawText(), ErpDecimalJson.Api),
                        "datetime" or "datetime2" or "date" or "smalldatetime" => v.GetDateTime(),
                        _ => v.GetString() ?? "",
                    };
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException or
                                          System.Text.Json.JsonException)
            {
                // Every conversion failure is reported with the offending field name, so the
                // caller sees one error type.
                throw new ArgumentException("Sicil alanının değeri geçersiz: " + k);
            }
        }
        return outValues;
    }
    private async Task Unique(string table, string key, object? value, int id,
        string condition, CancellationToken ct)
    {
        var found = await Rows(
            $"SELECT TOP(1) Id FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) "
            + $"WHERE SirketKodu=@company AND [{key}]=@value AND Id<>@id {condition}",
            ct, ("@company", Current.Company), ("@value", value), ("@id", id));
        if (found.Count > 0)
            throw new CardRuleException("Kod/numara başka bir kayıtta kullanılmış.");
    }
    /// <summary>
    /// Advances the standard number series only when the saved number equals its current preview.
    /// If the preview is "K0005" and "K0005" is saved, it is consumed; a hand-typed "X1" leaves the
    /// series unchanged.
    /// </summary>
    private async Task Consume(int operation, string number, CancellationToken ct)
    {
        var scope = new ErpNumberScope(Current.Company, Current.UserId, Current.Department, 39, operation);
        var standard = (await ErpNumbering.Read(Db, transaction, scope, ct, true))
            .FirstOrDefault(n => n.Mode == "standard");
        if (standard is not null && standard.Preview == number)
            await ErpNumbering.Consume(Db, transaction, scope, standard.Mode, standard.Id, number, ct);
    }

    /// <summary>
    /// Requires a standard numbering option with a non-empty preview, consumes it, and returns that
    /// preview as the new number.
    /// </summary>
    private async Task<string> NextNumber(int module, int operation, CancellationToken ct)
    {
        var scope = new ErpNumberScope(Current.Company, Current.UserId, Current.Department, module, operation);
        var option = (await ErpNumbering.Read(Db, transaction, scope, ct, true))
            .FirstOrDefault(n => n.Mode == "standard")
            ?? throw new CardRuleException("ERP numara şablonu tanımlı değil.");
        if (option.Preview == "") throw new CardRuleException("ERP numara şablonu geçersiz.");
        await ErpNumbering.Consume(Db, transaction, scope, option.Mode, option.Id, option.Preview, ct);
        return option.Preview;
    }
    /// <summary>
    /// Checks run in this order: date present, GuardDate, visibility and hidden-document rights,
    /// then a department that exists, policy-required project and salesperson, referenced rows, the
    /// card, and status.
    /// </summary>
    private async Task ValidateDocument(Dictionary<string, object?> values, CancellationToken ct)
    {
        if (D(values, "Tarih") is not { } date) throw new ArgumentException("Tarih seçin.");
        await GuardDate(date, ct);
        if (!Visible(values) || (B(values, "GizliBelge") && !Current.CanHidden))
            throw new ErpAccessDeniedException();
        if (S(values, "BolumKodu") == "") throw new ArgumentException("Şb/Bölüm seçin.");
        var department = await Rows(
            "SELECT TOP(1) ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code",
            ct, ("@company", Current.Company), ("@code", S(values, "BolumKodu")));
        if (department.Count == 0) throw new ErpAccessDeniedException();
        if (B(policy, "AlislardaProjeKoduZorunlu") && I(values, "ProjeId") == 0)
            throw new ArgumentException("Proje kodu seçin.");
        if (B(policy, "BelgelerdePlasiyerSecimiZorunlu") && I(values, "PlasiyerId") == 0)
            throw new ArgumentException("Satış Tems(Plasiyer) seçin.");
        // A zero or missing reference means "not set" and is skipped; any positive value must
        // resolve through Ref.
        foreach (var (f, tbl, key) in new[]{("ProjeId","ProjeKodlari","Id"),
            ("PlasiyerId","Plasiyer","PlasiyerId"),
            ("IslemFisiMuhasebeHesapId","MuhasebeHesapPlani","Id"),
            ("OdemeTipi","KooperatifOdemeTipleri","Id")})
            if (I(values, f) > 0) await Ref(tbl, key, I(values, f), ct);
        await Raw("cards", I(values, "SicilId"), ct);
        var status = I(values, "Durumu");
        // Only 0 and 1 are accepted as document status.
        if (status is < 0 or > 1) throw new ArgumentException("Belge durumu geçersiz.");
    }
    /// <summary>
    /// Returns an anonymous object carrying the saved id.
    /// </summary>
    internal Task<object> Save(string mode, CooperativeSave input, CancellationToken ct)
        => Atomic(async () =>
        {
            if (input.Scope != Current.Scope) throw new ErpAccessDeniedException();
            if (input.Id < 0 || input.Values is null)
                throw new ArgumentException("Sicil kaydı geçersiz.");
            // Bulk receipts bypass the field whitelist and the merge below.
            if (mode == "bulk-receipts") return await SaveBulkReceipts(input, ct);
            var allowed = mode switch
            {
                "cards" => CardFields,
                "groups" => "GrupKodu Adi",
                "types" => "OdemeTuru OdemeTipiAciklamasi Gecikme",
                "debt" or "receipt" => DocumentFields,
                "collections" => DocumentFields + " Turu",
                _ => throw new ArgumentException("Kayıt modu geçersiz.")
            };
            var values = await Parse(Table(mode), allowed, input.Values, ct);
            // Id 0 means insert, so no snapshot is read and the version check is skipped.
            var snapshot = input.Id > 0 ? await Snapshot(mode, input.Id, ct) : default;
            var previous = input.Id > 0 ? snapshot.Item1 : null;
            if (previous is not null && SnapshotVersion(snapshot) != input.Version)
                throw new CardRuleException("Kayıt veya bağlı kayıtlar değişmiş. Yeniden açın.");
            // merged is the full row used for validation and auditing, while values holds only the
            // columns to be written.
            var merged = previous is null ? new Dictionary<string, object?>()
                : new Dictionary<string, object?>(previous);
            foreach (var (key, value) in values) merged[key] = value;
            if (mode is "cards" or "groups" or "types")
            {
                // Selects each master table's natural key, which must stay unique per company.
                var id0 = mode == "cards" ? "Kodu" : mode == "groups" ? "GrupKodu" : "OdemeTuru";
                if (mode == "cards" && S(merged, id0) == "")
                    throw new ArgumentException("Sicil hesap no boş olamaz.");
                if (mode == "types" && I(merged, id0) <= 0)
                    throw new ArgumentException("Ödeme türü sıfırdan büyük olmalıdır.");
                await Unique(Table(mode), id0, merged.GetValueOrDefault(id0) ?? "", input.Id,
                    "", ct);
                // An existing group or type with no changed fields returns without writing or
                // auditing. Cards continue because family and image may still change.
                if (input.Id > 0 && values.Count == 0 && mode is "groups" or "types")
                    return new { id = input.Id };
                if (mode == "cards") Stamp(values, previous is null, false);
                if (previous is null) values["SirketKodu"] = Current.Company;
                // Write returns the row id, which is the new id on insert.
                var id = await Write(Table(mode), input.Id, values, ct);
                if (mode == "cards")
                {
                    // A null Family list leaves family rows untouched, while an empty list deletes
                    // all of them.
                    if (input.Family is not null)
                    {
                        var family = await Rows(
                            "SELECT * FROM dbo.SicilKartlariAile WHERE SicilId=@id ORDER BY Id",
                            ct, ("@id", id));
                        var retained = new HashSet<int>();
                        foreach (var row in input.Family)
                        {
                            var childId = row.TryGetValue("Id", out var value) ? value.GetInt32() : 0;
                            var child = await Parse("SicilKartlariAile",
                                "Adi Soyadi Yakinlik Tel1 Tel2 Adres",
                                row.Where(p => p.Key != "Id").ToDictionary(), ct);
                            // An Id that does not belong to this card's family is refused, which
                            // stops edits to another card's relatives.
                            if (childId > 0 && !family.Any(r => I(r, "Id") == childId))
                                throw new ErpAccessDeniedException();
                            // New rows with an empty first name are ignored rather than saved.
                            if (childId == 0 && S(child, "Adi") == "") continue;
                            child["SicilId"] = id;
                            retained.Add(await Write("SicilKartlariAile", childId, child, ct));
                        }
                        // Stored family rows not written in this request are deleted.
                        foreach (var old in family.Where(r => !retained.Contains(I(r, "Id"))))
                            await Execute("DELETE dbo.SicilKartlariAile WHERE Id=@id AND SicilId=@parent",
                                ct, ("@id", I(old, "Id")), ("@parent", id));
                    }
                    if (input.ImageChanged)
                    {
                        byte[]? image;
                        // ImageChanged with a null Image writes a null image, which clears the
                        // picture.
                        try { image = input.Image is null ? null : Convert.FromBase64String(input.Image); }
                        catch (FormatException) { throw new ArgumentException("Resim dosyası geçersiz."); }
                        // The limit is 8 × 1024 × 1024 = 8,388,608 bytes.
                        if (image?.Length > 8 * 1024 * 1024)
                            throw new ArgumentException("Resim en fazla 8 MB olabilir.");
                        var oldImage = await Rows(
                            "SELECT Id FROM dbo.SicilKartResimleri WHERE SicilId=@id ORDER BY Id",
                            ct, ("@id", id));
                        var oldImageRow = oldImage.FirstOrDefault();
                        // Updates the lowest-Id image row if one exists, otherwise inserts one.
                        await Write("SicilKartResimleri", oldImageRow == null ? 0 : I(oldImageRow, "Id"),
                            new Dictionary<string, object?>
                            {
                                ["SicilId"] = id,
                                ["img1"] = image,
                            }, ct);
                    }
                    // Numbering operation 1 is card codes; only new cards consume a number.
                    if (previous is null) await Consume(1, S(merged, "Kodu"), ct);
                }
                await Audit(mode, id, merged, previous is null ? "Ekle" : "Düzenle", ct);
                return new { id };
            }
            // A new document that omits GizliBelge becomes hidden only when the user may hide
            // documents and has hiding as their default.
            if (previous is null && !merged.ContainsKey("GizliBelge"))
            {
                merged["GizliBelge"] = Current.CanHidden && Current.HiddenDefault;
                values["GizliBelge"] = merged["GizliBelge"];
            }
            // A null GizliBelge is rejected unless the company policy allows it, or the stored
            // document was already null.
            if (values.TryGetValue("GizliBelge", out var hiddenValue) && hiddenValue is null &&
                !B(policy, "GizliBelgeYapisiFiiliGercekSeklindeOlsun") && (previous is null ||
                previous.GetValueOrDefault("GizliBelge") is not null))
                throw new ArgumentException(
                    "Ortak belge durumu şirketin fiili/gerçek belge ayarında kullanılabilir.");
            // The stored date is guarded as well as the new one, which ValidateDocument checks.
            if (previous is not null)
                await GuardDate(D(previous, "Tarih") ?? DateTime.MinValue, ct);
            await ValidateDocument(merged, ct);
            if (mode == "collections")
                return await SaveCollection(input, values, merged, previous, ct);
            bool debt = mode == "debt";
            // Documents created by bulk payment or interest operations can only be changed from
            // their source.
            if (previous is not null &&
                (I(previous, "TopluOdemeFisId") > 0 || I(previous, "FaizHesapAnaHareketId") > 0))
                throw new CardRuleException("Bağlı fişi kaynak toplu işleminden açın.");
            // A stored document counts as debt if Borc is nonzero or OdemeSekliTuru is -1, and
            // that mode must match the request.
            if (previous is not null &&
                debt != (N(previous, "Borc") != 0m || I(previous, "OdemeSekliTuru") == -1))
                throw new ArgumentException("Fiş modu değiştirilemez.");
            if (!debt && previous is not null)
            {
                var oldMode = I(previous, "OdemeSekliTuru");
                var newMode = I(merged, "OdemeSekliTuru");
                // Payment forms 0–5 and 90 are fully supported and cannot change here. For other
                // stored forms left unchanged, only descriptive fields may be edited, and they are
                // written directly. Choosing a different form falls through to a full rewrite.
                if (oldMode is (>= 0 and <= 5) or 90)
                {
                    if (oldMode != newMode)
                        throw new ArgumentException(
                            "Tahsilat şekli bu formda değiştirilemez.");
                }
                else if (newMode == oldMode)
                {
                    if (values.Keys.Any(k => k is not ("Aciklama" or "EkAciklama"
                        or "BelgeNo" or "Ozelkod")))
                        throw new CardRuleException(
                            "Mevcut tahsilat şekli aktarılmamış. Açıklamalar korunarak kaydedilebilir; mali değişiklik için desteklenen şekli açıkça seçin.");
                    Stamp(values, false, false);
                    await Write(Table(mode), input.Id, values, ct);
                    await Audit(mode, input.Id, merged, "Düzenle", ct);
                    return new { id = input.Id };
                }
            }
            // Linked records are removed before rewriting; receipts recreate them after the Write.
            if (previous is not null) await RemoveLinked(previous, ct);
            // Amounts are rebuilt from Tutar. A debt of 250 gives Borc 250 and Alacak 0, while a
            // receipt gives Alacak 250. Interest is reset to 0.
            merged["OdemeSekliTuru"] = debt ? -1 : I(merged, "OdemeSekliTuru");
            merged["Borc"] = debt ? N(merged, "Tutar") : 0m;
            merged["Alacak"] = debt ? 0m : N(merged, "Tutar");
            merged["FaizTutari"] = 0m;
            if (I(merged, "OdemeTipi") > 0)
                merged["GecikmeCezasi"] = B(await Ref("KooperatifOdemeTipleri", "Id",
                    I(merged, "OdemeTipi"), ct), "Gecikme");
            // Document numbers are unique among debts, or among receipts with the same payment
            // form.
            await Unique(Table(mode), "No", S(merged, "No"), input.Id,
                debt ? "AND Borc>0" : "AND OdemeSekliTuru=" + I(merged, "OdemeSekliTuru"), ct);
            // Derived columns are copied into values so Write stores them.
            foreach (var key in new[] { "Borc", "Alacak", "FaizTutari", "GecikmeCezasi",
                "OdemeSekliTuru" }) if (merged.ContainsKey(key)) values[key] = merged[key];
            if (previous is null) values["SirketKodu"] = Current.Company;
            Stamp(values, previous is null, false);
            var movementId = await Write(Table(mode), input.Id, values, ct);
            // CreateLinked needs the saved id and company on the merged row.
            merged["Id"] = movementId; merged["SirketKodu"] = Current.Company;
            if (!debt) await CreateLinked(merged, ct);
            // Numbering operation 2 is for debts and 3 is for receipts.
            if (previous is null) await Consume(debt ? 2 : 3, S(merged, "No"), ct);
            await Audit(mode, movementId, merged, previous is null ? "Ekle" : "Düzenle", ct);
            return new { id = movementId };
        }, ct);
}
