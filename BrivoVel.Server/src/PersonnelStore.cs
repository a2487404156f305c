/*
 * Reads and writes personnel cards for one company in SQL Server, together with their family rows,
 * documents, linked lists and the input used for payroll. Every SQL text built here goes through
 * Read, which always binds @company to the store's company code. Save and Command each open a
 * serializable transaction on the shared connection. They re-read the card and its family under
 * update locks and compare a version string with the caller's before writing. They write the
 * business log just before committing. Save also calls Payroll through ApplyPayroll inside that
 * transaction, so the minimum-wage salary is worked out from the same locked data.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using PersonnelPayroll = BrivoVel.Application.PersonnelPayroll;
using PersonnelPayrollModel = BrivoVel.Application.PersonnelPayrollModel;
namespace BrivoVel.Server;

internal sealed class PersonnelStore(SqlConnection c, string company, int timeout)
{
    private SqlConnection connection = c;
    private string companyCode = company;
    private int commandTimeout = timeout;
    internal Task<List<Dictionary<string, object?>>> Read(string sql, SqlTransaction? tx, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, tx, sql, commandTimeout, ct, args.Concat([("@company", companyCode)]).ToArray());
    /// <summary>
    /// With a transaction, UPDLOCK,HOLDLOCK keep the row locked until commit. Without one, this is
    /// a plain read. A missing row and a row of another company both give ErpAccessDeniedException,
    /// because the company is part of the filter.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Row(int id, SqlTransaction? tx, CancellationToken ct) =>
        (await Read("SELECT * FROM dbo.Personel " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company AND PersonelId=@id", tx, ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    /// <summary>
    /// Filters only on PersonelId, so callers check the card with Row first. ORDER BY ID keeps the
    /// row order stable, which Version depends on.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Family(int id, SqlTransaction? tx, CancellationToken ct) =>
        Read("SELECT * FROM dbo.PersonelAile " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE PersonelId=@id ORDER BY ID", tx, ct, ("@id", id));
    /// <summary>
    /// Field catalog for family rows. SaveFamily parses incoming strings with it. Kind marks date
    /// and boolean fields, and Options lists the choices allowed for a field.
    /// </summary>
    private static readonly PersonnelField[] FamilyFields =
    [new("Adi", "Adı Soyadı"), new("TckNo", "TC Kimlik No"), new("DogumTarihi", "Doğum Tarihi", Kind: "date"),
     new("DogumYeri", "Doğum Yeri"), new("Yakınligi", "Yakınlığı", Options: ["Eşi", "Oğlu", "Kızı", "Torunu", "Babası", "Annesi", "Kardeşi", "Kendisi"]),
     new("CocukIseDurumu", "Çocuk İşe Durumu", Options: ["Öz", "Üvey", "Evlat Edinilmiş", "Nafakası Sağlanılan Çocuk"]),
     new("Cinsiyet", "Cinsiyet", Options: ["Erkek", "Kadın"]), new("BabaAdi", "Baba Adı"), new("AnaAdi", "Anne Adı"),
     new("Uyrugu", "Uyruğu", Options: ["T.C.", "Yabancı"]), new("AdresKarttan", "Adres Karttan", Kind: "boolean"),
     new("Adres", "Adres"), new("CepTel", "Cep Tel"), new("AgiTabii", "AGİ Tabi", Kind: "boolean")];
    internal static IReadOnlyList<PersonnelField> FamilyCatalog => FamilyFields;
    /// <summary>
    /// Inserts when input.Id is 0 and updates otherwise. It returns the PersonelId that was
    /// written. values holds only the incoming columns, and later steps add to it the derived,
    /// audit and generated columns.
    /// </summary>
    internal async Task<int> Save(PersonnelSave input, Dictionary<string, object?> values, IReadOnlyList<PersonnelField> fields, int user, string name, string department, CancellationToken ct)
    {
        // Disposing the transaction without CommitAsync rolls it back, so any exception below
        // undoes every write, document and number use.
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // A new card starts from an empty row and no family, so every incoming value counts as
        // changed.
        var old = input.Id > 0 ? await Row(input.Id, tx, ct) : new();
        var family = input.Id > 0 ? await Family(input.Id, tx, ct) : [];
        // Optimistic concurrency: the version is computed from the locked header and family. It
        // must match the version the client loaded, or the save fails with 409.
        if (input.Id > 0 && Version(old, family) != input.Version)
            throw new CardRuleException("Personel veya aile bilgisi başka bir işlemde değişti. Kartı yeniden açın.", 409);
        foreach (var reference in PersonnelReferences.All)
        {
            // Only non-empty values that differ from the stored one are checked. An unchanged link
            // is kept even if it would no longer pass this check.
            if (!values.TryGetValue(reference.Field, out var value) || value is null || Convert.ToString(value) == "" || Equals(old!.GetValueOrDefault(reference.Field), value)) continue;
            // Global references search the whole table ("1=1"); the others search only within the
            // company. HOLDLOCK keeps the matched row from disappearing before commit. Exactly one
            // match is required.
            var existing = await Read($"SELECT [{reference.Id}] FROM dbo.[{reference.Table}] WITH(HOLDLOCK) WHERE {(reference.Global ? "1=1" : "SirketKodu=@company")} AND [{reference.Id}]=@value", tx, ct, ("@value", value));
            if (existing.Count != 1)
                throw new CardRuleException($"Personel bağlantısı seçilen şirkete ait değil: {fields.Single(f => f.Key == reference.Field).Label}", 400);
        }
        // merged is the full resulting record (stored columns overlaid with incoming ones) for the
        // required-field rules, while values stays the set of columns to write.
        var merged = new Dictionary<string, object?>(old!);
        foreach (var pair in values) merged[pair.Key] = pair.Value;
        PersonnelRules.Required(merged);
        var numberScope = new ErpNumberScope(companyCode, user, department, 18, 1);
        var numbers = await ErpNumbering.Read(connection, tx, numberScope, ct, true);
        var code = Convert.ToString(merged.GetValueOrDefault("Kodu")) ?? "";
        // Takes the first standard template preview. If the user typed a code, it is used only
        // when it equals the preview. Example: preview "P0005" and typed "P0005" gives a number
        // that is consumed at the end; typed "X1" gives null, and nothing is consumed.
        var number = numbers.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "" && (code == "" || n.Preview == code));
        if (code == "")
        {
            if (number is null) throw new CardRuleException("Personel kodu otomatik oluşturulamadı. Manuel kod girin veya personel numara şablonunu tanımlayın.", 400);
            // Writes the generated code into values as well, so the writer stores it.
            values["Kodu"] = code = number.Preview;
        }
        // Runs only for a new card or a changed code. PersonelId<>@id excludes the card itself;
        // for a new card @id is 0. The locks keep a concurrent save from taking the same code
        // before commit.
        if ((input.Id == 0 || !Equals(old!.GetValueOrDefault("Kodu"), code))
            && (await Read("SELECT TOP(1) PersonelId FROM dbo.Personel WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND PersonelId<>@id", tx, ct, ("@code", code), ("@id", input.Id))).Count > 0)
            throw new CardRuleException("Bu personel kodu başka bir kartta kullanılmış.", 400);
        // Integer option fields are checked only when their value changed, so a stored value
        // outside the range can be saved again unchanged. Example: with 4 options, a new int value
        // of 4 or -1 throws.
        foreach (var field in fields.Where(f => f.Kind == "integer" && f.Options?.Length > 0 && values.ContainsKey(f.Key)))
        {
            var value = values[field.Key];
            if (Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) != Convert.ToString(old!.GetValueOrDefault(field.Key), System.Globalization.CultureInfo.InvariantCulture) && value is int selected && (selected < 0 || selected >= field.Options!.Length)) throw new ArgumentException($"{field.Label} seçimi geçersiz.");
            var text = field.Key + "Yazi";
            // For these keys the chosen option text is copied into a companion column named
            // key+"Yazi" (SK2821GorevYazi for SK2821GorevId). An index outside the range keeps the
            // stored text. Example: UcretNevi 1 sets UcretNeviYazi to Options[1].
            if (new[] { "OgrenimDurumu", "IstihdamDurumu", "UcretNevi", "NetBrut", "SGKCikisNedeni", "IskurCikisNedeni", "SK2821GorevId" }.Contains(field.Key))
            {
                if (field.Key == "SK2821GorevId") text = "SK2821GorevYazi";
                values[text] = value is int i && i >= 0 && i < field.Options!.Length ? field.Options[i] : old!.GetValueOrDefault(text);
            }
        }
        if (values.ContainsKey("GorevKodu")) values["IsTanimi"] = values["GorevKodu"];
        // May overwrite Maasi. It must run before schema validation and the write so the computed
        // salary is validated and stored.
        await ApplyPayroll(input.Id, old!, values, tx, ct);
        var schema = await SqlRecordSchema.Read(connection, tx, "Personel", commandTimeout, ct);
        // Modifier audit columns are stamped on every save, and the insert columns only on a new
        // card. Both use the server's local time.
        values["SirketKodu"] = companyCode; values["DuzeltenKullaniciId"] = user; values["DuzeltenKullaniciAdiSoyadi"] = $"{name} · Web App"; values["DuzeltmeZamani"] = DateTime.Now;
        if (input.Id == 0) { values["EkleyenKullaniciId"] = user; values["EkleyenKullaniciAdiSoyadi"] = $"{name} · Web App"; values["EklemeZamani"] = DateTime.Now; }
        SqlRecordSchema.Validate(schema, values, input.Id == 0);
        // The id returned here is the new key for inserts. Family rows and documents below need
        // it.
        var id = await SqlRecordWriter.Write(connection, tx, "Personel", "PersonelId", input.Id, values, commandTimeout, ct);
        await SaveFamily(id, input.Family, family, tx, ct);
        // Documents can come with the card only when it is new. Existing cards add them through
        // the separate document command. These documents join this transaction.
        if (input.Documents is { Length: > 0 })
        {
            if (input.Id != 0) throw new ArgumentException("Mevcut kart belgelerini belge komutundan ekleyin.");
            foreach (var document in input.Documents)
                await SaveDocument(new(id, 0, input.Scope, "", document.Name, document.Description, document.Content), false, user, name, tx, ct);
        }
        // The number is used last, inside the transaction, so a failed save does not use up a
        // number.
        if (number is not null) await ErpNumbering.Consume(connection, tx, numberScope, number.Mode, number.Id, code, ct);
        await ErpBusinessLog.Write(connection, tx, commandTimeout, companyCode, user, name, 18, 0, id, "Personel kartı kaydet", input.Id == 0, ct);
        await tx.CommitAsync(ct);
        return id;
    }
    /// <summary>
    /// Syncs family rows with the previously locked set. Rows with an empty Adi are skipped.
    /// Because their ID is then not kept, an existing row sent with an empty Adi is deleted.
    /// Previous rows not sent back are deleted as well.
    /// </summary>
    private async Task SaveFamily(int id, Dictionary<string, string>[] incoming, List<Dictionary<string, object?>> previous, SqlTransaction tx, CancellationToken ct)
    {
        if (incoming.Length > 1000) throw new ArgumentException("Çok fazla aile satırı.");
        var kept = new HashSet<int>();
        var codes = new HashSet<string>();
        var schema = await SqlRecordSchema.Read(connection, tx, "PersonelAile", commandTimeout, ct);
        foreach (var row in incoming)
        {
            if (string.IsNullOrEmpty(row.GetValueOrDefault("Adi"))) continue;
            // A missing or non-numeric ID becomes 0, which means insert.
            var key = int.TryParse(row.GetValueOrDefault("ID"), out var i) ? i : 0;
            // A positive ID must belong to this card's previous rows and appear only once.
            // Otherwise access is denied, so rows of another card cannot be edited through this
            // one.
            if (key > 0 && (previous.All(p => Convert.ToInt32(p["ID"]) != key) || !kept.Add(key))) throw new ErpAccessDeniedException();
            // ID and PersonelId from the client are dropped, and PersonelId is set from the saved
            // card below.
            var fields = row.Where(p => p.Key is not "ID" and not "PersonelId").ToDictionary();
            var values = PersonnelRules.Parse(FamilyFields, fields);
            var code = Convert.ToString(values.GetValueOrDefault("TckNo")) ?? "";
            // Empty TckNo values are not compared, so several members without a TckNo can be
            // saved.
            if (code != "" && !codes.Add(code)) throw new CardRuleException("Aynı TC Kimlik No ile birden fazla aile bireyi kaydedilemez.", 400);
            values["PersonelId"] = id;
            SqlRecordSchema.Validate(schema, values, key == 0);
            await SqlRecordWriter.Write(connection, tx, "PersonelAile", "ID", key, values, commandTimeout, ct);
        }
        foreach (var old in previous.Where(r => !kept.Contains(Convert.ToInt32(r["ID"]))))
            await Read("DELETE dbo.PersonelAile WHERE ID=@key AND PersonelId=@id", tx, ct, ("@key", old["ID"]), ("@id", id));
    }
    /// <summary>
    /// Deletes the card or changes its approval under the same version check as Save.
    /// </summary>
    internal async Task Command(PersonnelCommand input, bool delete, int user, string name, CancellationToken ct)
    {
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var row = await Row(input.Id, tx, ct);
        var family = await Family(input.Id, tx, ct);
        if (Version(row, family) != input.Version) throw new CardRuleException("Personel değişti. Listeyi yenileyin.", 409);
        if (delete)
        {
            // Only whether any movement row exists is passed to the delete rule. TOP(1) stops at
            // the first one.
            var movements = await Read("SELECT TOP(1) PersonelId FROM dbo.PersonelHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE PersonelId=@id", tx, ct, ("@id", input.Id));
            PersonnelRules.CanDelete(row, movements.Count > 0);
            await Read("DELETE dbo.Personel WHERE SirketKodu=@company AND PersonelId=@id", tx, ct, ("@id", input.Id));
        }
        else await SqlRecordWriter.Write(connection, tx, "Personel", "PersonelId", input.Id, new() { ["Onay"] = input.Approved, ["Onaylayan"] = input.Approved ? $"{name} · Web App" : null, ["OnayZamani"] = input.Approved ? DateTime.Now : null }, commandTimeout, ct);
        await ErpBusinessLog.Write(connection, tx, commandTimeout, companyCode, user, name, 18, 0, input.Id, delete ? "Personel sil" : "Personel onay değiştir", false, ct, delete);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Nests the header version and the family versions, joined by '|' in ID order, into one
    /// dictionary and versions it again. Any change to the header, to a family row, or to the
    /// number of family rows changes the input.
    /// </summary>
    internal static string Version(Dictionary<string, object?> row, IEnumerable<Dictionary<string, object?>> family) =>
        CardRecordValues.Version(new Dictionary<string, object?> { ["header"] = CardRecordValues.Version(row), ["family"] = string.Join('|', family.Select(CardRecordValues.Version)) });
    /// <summary>
    /// Each access builds a new attachment store and hands it this store's Row as its personnel
    /// lookup.
    /// </summary>
    private PersonnelAttachmentStore Attachments => new(connection, companyCode, commandTimeout, async (id, tx, ct) => await Row(id, tx, ct), "Personel belgesi", false, false);
    internal Task<List<Dictionary<string, object?>>> Documents(int id, SqlTransaction? tx, CancellationToken ct) => Attachments.List(id, tx, ct);
    internal Task<Dictionary<string, object?>?> Document(int personnel, int id, SqlTransaction? tx, CancellationToken ct) => Attachments.Document(personnel, id, tx, ct);
    internal Task SaveDocument(PersonnelDocumentSave input, bool delete, int user, string name, CancellationToken ct) => Attachments.Save(input, delete, user, name, ct);
    /// <summary>
    /// This overload joins the caller's transaction; Save uses it for documents sent with a new
    /// card.
    /// </summary>
    internal Task SaveDocument(PersonnelDocumentSave input, bool delete, int user, string name, SqlTransaction tx, CancellationToken ct) => Attachments.Save(input, delete, user, name, tx, ct);
    internal async Task<List<Dictionary<string, object?>>> List(bool restricted, CancellationToken ct)
    {
        // The restricted list returns a fixed set of columns. The full list returns every column
        // plus Bakiye = SUM(Borc) - SUM(Alacak); for example Borc 100 and Alacak 30 give 70. With
        // no movements both sums are NULL, so Bakiye is NULL.
        var rows = await Read(restricted
            ? "SELECT PersonelId id,Kodu,Adi,Soyad,TckNo,Aktif,IstenAyrildi,DepartmanKodu,GorevKodu,CepTelNo,Adres FROM dbo.Personel WHERE SirketKodu=@company ORDER BY Kodu,PersonelId"
            : "SELECT p.*,p.PersonelId id,b.Bakiye FROM dbo.Personel p OUTER APPLY(SELECT CAST(SUM(ISNULL(h.Borc,0))-SUM(ISNULL(h.Alacak,0)) AS decimal(18,4)) Bakiye FROM dbo.PersonelHareketleri h WHERE h.SirketKodu=@company AND h.PersonelId=p.PersonelId) b WHERE p.SirketKodu=@company ORDER BY p.Kodu,p.PersonelId", null, ct);
        // Drops binary column values from each row. ToArray takes the keys first, because removing
        // entries while enumerating the dictionary would throw.
        foreach (var row in rows) foreach (var key in row.Where(p => p.Value is byte[]).Select(p => p.Key).ToArray()) row.Remove(key);

        // SonCalismaGunFarki is the number of days from the latest PersonelCalisma date to today,
        // for example 3 if the last entry was three days ago. It is NULL when there are no
        // entries. The value is joined to the list by PersonelId through the "id" alias.
        var last = await Read("SELECT p.PersonelId,DATEDIFF(day,(SELECT MAX(h.Tarih) FROM dbo.PersonelCalisma h WHERE h.PersonelId=p.PersonelId),CONVERT(date,GETDATE())) SonCalismaGunFarki FROM dbo.Personel p WHERE p.SirketKodu=@company", null, ct);
        var days = last.ToDictionary(r => Convert.ToInt32(r["PersonelId"]), r => r.GetValueOrDefault("SonCalismaGunFarki"));
        foreach (var row in rows) row["SonCalismaGunFarki"] = days.GetValueOrDefault(Convert.ToInt32(row["id"]));
        return rows;
    }
    /// <summary>
    /// Collects the tables the payroll rules read. With id 0 or less there is no personnel row, and
    /// the attendance, family and allowance rows are empty.
    /// </summary>
    internal async Task<PersonnelPayroll.Erp_EntitiyEntities> Payroll(int id, int month, int year, SqlTransaction? tx, CancellationToken ct)
    {
        var row = id > 0 ? await Row(id, tx, ct) : null;
        var settings = MapRows<PersonnelPayrollModel.PersonelBordroSabitleri>(await Read("SELECT * FROM dbo.PersonelBordroSabitleri WHERE SirketKodu=@company", tx, ct));
        var fields = await SqlRecordSchema.Read(connection, tx, "PersonelHarcirahHareket", commandTimeout, ct);
        var allowances = fields.Select(r => Convert.ToString(r["name"])).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The columns come from the schema of PersonelHarcirahHareket. If that schema is empty, no
        // rows are read. The SirketKodu filter is added only when that column exists.
        var manual = id <= 0 || allowances.Count <= 0 ? [] : await Read($"SELECT h.* FROM dbo.PersonelHarcirahHareket h JOIN dbo.Personel p ON p.PersonelId=h.PersonelId AND p.SirketKodu=@company WHERE h.PersonelId=@id AND h.Ay=@month AND h.Yil=@year{(allowances.Contains("SirketKodu") ? " AND h.SirketKodu=@company" : "")}", tx, ct, ("@id", id), ("@month", month), ("@year", year));
        decimal calculatedDaily = 0;
        if (manual.Count > 0)
        {
            var normalized = await SqlRecordSchema.Read(connection, tx, "HarcirahHCetveliYurtIci", commandTimeout, ct);
            // The daily rate comes first from the active rate table for the year (when that table
            // has a schema). If that gives nothing positive, the monthly setting limit is used. If
            // there is none, the rate is 0.
            if (normalized.Count > 0) calculatedDaily = PersonnelAllowanceRules.Daily(row, await Read("SELECT * FROM dbo.HarcirahHCetveliYurtIci WHERE Yil=@year AND Aktif=1", tx, ct, ("@year", year)), 0m);
            if (calculatedDaily <= 0) calculatedDaily = settings.FirstOrDefault(s => s.Ay == month && s.Yil == year)?.HarcirahYurtIciGunlukLimit ?? 0;
        }
        return new()
        {
            Company = companyCode,
            Personel = row is null ? [] : MapRows<PersonnelPayrollModel.Personel>([row]),
            PersonelBordroSabitleri = settings,
            PersonelKanunTanimlari = MapRows<PersonnelPayrollModel.PersonelKanunTanimlari>(await Read("SELECT * FROM dbo.PersonelKanunTanimlari", tx, ct)),
            PersonelSigortaKodlari = MapRows<PersonnelPayrollModel.PersonelSigortaKodlari>(await Read("SELECT * FROM dbo.PersonelSigortaKodlari", tx, ct)),
            PersonelSSKGrupKodlari = MapRows<PersonnelPayrollModel.PersonelSSKGrupKodlari>(await Read("SELECT * FROM dbo.PersonelSSKGrupKodlari", tx, ct)),
            PersonelPuantaj = id > 0 ? MapRows<PersonnelPayrollModel.PersonelPuantaj>(await Read("SELECT * FROM dbo.PersonelPuantaj WHERE PersonelId=@id AND Yil=@year", tx, ct, ("@id", id), ("@year", year))) : [],
            PersonelAile = id > 0 ? MapRows<PersonnelPayrollModel.PersonelAile>(await Family(id, tx, ct)) : [],
            PersistedAllowances = PersonnelAllowanceRules.Totals(manual, 0, false, allowances),
            RecalculatedAllowances = PersonnelAllowanceRules.Totals(manual, calculatedDaily, true, allowances)
        };
    }
    /// <summary>
    /// Recomputes Maasi only when the resulting AsgariUcret is boolean true and at least one of the
    /// four listed keys arrives with a changed value. Example: a stored AsgariUcret of true and a
    /// new Maasi of 5000 replace that Maasi with the computed minimum. Payroll runs for today's
    /// month and year; a new card (id 0) has no personnel row there.
    /// </summary>
    private async Task ApplyPayroll(int id, Dictionary<string, object?> old, Dictionary<string, object?> values, SqlTransaction? tx, CancellationToken ct)
    {
        // An incoming value wins over the stored one.
        object? Current(string key) => values.TryGetValue(key, out var value) ? value : old.GetValueOrDefault(key);
        if (Current("AsgariUcret") is not true || !new[] { "AsgariUcret", "NetBrut", "UcretNevi", "Maasi" }.Any(key => values.TryGetValue(key, out var value) && Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) != Convert.ToString(old.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture))) return;
        var now = DateTime.Today;
        var entity = await Payroll(id, now.Month, now.Year, tx, ct);
        // A null NetBrut defaults to 1 and a null UcretNevi to 0.
        values["Maasi"] = PersonnelPayroll.PersonnelPayrollRules.Minimum(entity, id, Convert.ToInt32(Current("NetBrut") ?? 1), Convert.ToInt32(Current("UcretNevi") ?? 0));
    }
    /// <summary>
    /// With id 0, movements of every personnel in the company are returned, ordered by date.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Movements(int id, CancellationToken ct) => Read("SELECT h.*,h.ID id,p.Kodu PKodu,CONCAT(p.Adi,N' ',p.Soyad) PAdi\r\nFROM dbo.PersonelHareketleri h JOIN dbo.Personel p ON p.PersonelId=h.PersonelId AND p.SirketKodu=@company\r\nWHERE h.SirketKodu=@company AND (@id=0 OR h.PersonelId=@id) ORDER BY h.Tarih,h.ID", null, ct, ("@id", id));
    /// <summary>
    /// There is no company filter on the work rows themselves; the join to the company's personnel
    /// limits them.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Work(int id, CancellationToken ct) => Read("SELECT h.*,h.Id id,p.Kodu PKodu,CONCAT(p.Adi,N' ',p.Soyad) PAdi,p.Adres,ISNULL(v.Aciklama,N'') Vardiya\r\nFROM dbo.PersonelCalisma h JOIN dbo.Personel p ON p.PersonelId=h.PersonelId AND p.SirketKodu=@company\r\nLEFT JOIN dbo.PersonelVardiya v ON v.Id=h.VardiyaId AND v.SirketKodu=@company\r\nWHERE (@id=0 OR h.PersonelId=@id) ORDER BY h.Tarih DESC,h.Id DESC", null, ct, ("@id", id));
    internal Task<List<Dictionary<string, object?>>> Assets(int id, CancellationToken ct) => Read("SELECT d.*,z.Id id,z.Id ZimmetId,z.PersonelId,z.Miktar,p.Kodu PKodu,p.Adi PAdi\r\nFROM dbo.DemirBasZimmetleri z JOIN dbo.Personel p ON p.PersonelId=z.PersonelId AND p.SirketKodu=@company\r\nJOIN dbo.Demirbaslar d ON d.Id=z.DemirbasId AND d.SirketKodu=@company\r\nWHERE z.SirketKodu=@company AND (@id=0 OR z.PersonelId=@id) ORDER BY p.Kodu,z.Id", null, ct, ("@id", id));
    internal Task<List<Dictionary<string, object?>>> Attendance(int id, DateTime? from, DateTime? until, CancellationToken ct) => Read("SELECT k.Id id,k.Id,k.KonumId,k.PersonelId,k.Tarih,k.GirisSaati,k.CikisSaati,k.GirisSaatiDt,k.CikisSaatiDt,k.MerkezId,k.PuantajAktarildi,\r\np.Kodu PersonelKodu,LTRIM(RTRIM(CONCAT(p.Adi,N' ',p.Soyad))) PersonelAdi,\r\nl.Adi KonumAdi,REPLACE(REPLACE(REPLACE(l.Adi,N' GİRİŞİ',N''),N' ÇIKIŞI',N''),N' GİRİŞ/ÇIKIŞ',N'') Konum,\r\nCASE l.GirisCikisTuru WHEN 1 THEN N'GİRİŞ' WHEN 2 THEN N'ÇIKIŞ' WHEN 3 THEN N'GİRİŞ/ÇIKIŞ' ELSE N'' END GirisCikisTuru\r\nFROM dbo.PersonelDevamKontrolMerkezKayitlari k JOIN dbo.Personel p ON p.PersonelId=k.PersonelId AND p.SirketKodu=@company\r\nLEFT JOIN dbo.PersonelDevamKontrolKonumlari l ON l.Id=k.KonumId AND l.SirketKodu=@company\r\nWHERE k.SirketKodu=@company AND (@id=0 OR k.PersonelId=@id) AND\r\n((k.Tarih IS NOT NULL AND (@from IS NULL OR k.Tarih>=@from) AND (@until IS NULL OR k.Tarih<@until)) OR\r\n(k.GirisSaatiDt IS NOT NULL AND (@from IS NULL OR k.GirisSaatiDt>=@from) AND (@until IS NULL OR k.GirisSaatiDt<@until)) OR\r\n(k.CikisSaatiDt IS NOT NULL AND (@from IS NULL OR k.CikisSaatiDt>=@from) AND (@until IS NULL OR k.CikisSaatiDt<@until)) OR\r\n(@from IS NULL AND @until IS NULL)) ORDER BY k.Tarih,k.Id", null, ct, ("@id", id), ("@from", from), ("@until", until));
    /// <summary>
    /// Maps rows by a JSON round trip, so property names must match column names exactly:
    /// System.Text.Json is case-sensitive by default.
    /// </summary>
    internal static List<T> MapRows<T>(List<Dictionary<string, object?>> rows) => System.Text.Json.JsonSerializer.Deserialize<List<T>>(System.Text.Json.JsonSerializer.SerializeToElement(rows))!;}
