/*
 * Reads and writes foreign-trade voucher headers and their attached document files in SQL Server,
 * using either the import or the export table set depending on the `imports` flag. Queries go
 * through Read, which returns each row as a dictionary keyed by column name. Write methods open a
 * serializable transaction and lock the header through Header. They then compare the caller's
 * version through Check (Save only does this when editing), write, record a business log entry
 * through Log and commit. Save also fills customer and lookup fields, recomputes totals from the
 * linked order lines and inserts an approval-flow row.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Holds one connection, a company code and a command timeout for every query. The optional flag
/// defaults to false, which selects the export tables and titles.
/// </summary>
internal class ForeignTradeVoucherStore(SqlConnection connection, string company, int timeout, bool imports = false)
{
    protected readonly SqlConnection connection = connection;
    protected readonly string company = company;
    protected readonly int timeout = timeout;
    protected readonly bool imports = imports;
    /// <summary>
    /// The mode flag alone picks the header table, the document table and the title used in
    /// messages, so one instance serves exactly one of the two voucher kinds.
    /// </summary>
    protected string Table => imports ? "DisTicaretIthalatFisleri" : "DisTicaretIhracatFisleri";
    protected string DocumentTable => imports ? "DisTicaretithalatFisBelgeleri" : "DisTicaretihracatFisBelgeleri";
    protected string VoucherTitle => imports ? "İthalat" : "İhracat";

    /// <summary>
    /// Runs with the store's connection and timeout; passing a null transaction reads outside any
    /// transaction.
    /// </summary>
    protected Task<List<Dictionary<string, object?>>> Read(SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args)
    {
        return SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    }

    /// <summary>
    /// A missing key, null or DBNull yields 0. Any other value goes through Convert.ToDecimal, so
    /// {"Net": 12.5} gives 12.5m, while non-numeric text throws.
    /// </summary>
    internal static decimal N(Dictionary<string, object?> r, string f) => r.GetValueOrDefault(f) is null or DBNull ? 0 : Convert.ToDecimal(r[f]);

    /// <summary>
    /// A missing key or null yields the empty string, so callers never receive null.
    /// </summary>
    internal static string S(Dictionary<string, object?> r, string f) => Convert.ToString(r.GetValueOrDefault(f)) ?? "";

    internal async Task<Dictionary<string, object?>> Header(int id, SqlTransaction? t = null, CancellationToken ct = default)
    {
        // Inside a transaction the UPDLOCK,HOLDLOCK hint keeps the header row locked until commit,
        // so concurrent saves and commands on the same voucher run one after another.
        var rows = await Read(t, $"SELECT * FROM dbo.{Table}" + (t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company));
        // No matching row, including one owned by another company, becomes a 404. A duplicate
        // match would make SingleOrDefault throw instead.
        return rows.SingleOrDefault() ?? throw new CardRuleException(VoucherTitle + " fişine erişilemiyor.", 404);
    }

    /// <summary>
    /// Export mode delegates to ExportList. Import mode adds subquery columns: SUM gives NULL
    /// rather than 0 when no linked Belgeler rows match, and YansitmaDurumu reports whether any
    /// reflection row exists.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        if (!imports) return ExportList(ct);
        return Read(null, @"SELECT e.*,
(SELECT SUM(b.Net) FROM dbo.Belgeler b WHERE b.IthalatId=e.Id AND b.SirketKodu=@company AND b.Turu=4 AND b.Durumu=0) MasrafToplami,
(SELECT SUM(b.Net) FROM dbo.Belgeler b WHERE b.IthalatId=e.Id AND b.SirketKodu=@company AND b.Turu=9 AND b.Durumu=0) EkHizmetlerToplami,
(SELECT b.No FROM dbo.Belgeler b WHERE b.BelgeId=e.FaturaId AND b.SirketKodu=@company) FaturaNo,
CASE WHEN EXISTS(SELECT 1 FROM dbo.DisTicaretIthalatMasrafYansitma y WHERE y.IthalatFisId=e.Id) THEN N'Var' ELSE N'Yok' END YansitmaDurumu
FROM dbo.DisTicaretIthalatFisleri e WHERE e.SirketKodu=@company ORDER BY e.Tarih,e.Id", ct, ("@company", company));
    }

    /// <summary>
    /// The Durumu CASE is tested top to bottom and the first EXISTS that matches wins. A voucher
    /// that has both a Turu 8 Belgeler row and an order therefore shows only the first label.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> ExportList(CancellationToken ct)
    {
        return await Read(null, @"SELECT e.*,
CASE WHEN EXISTS(SELECT 1 FROM dbo.Belgeler b WHERE b.IhracatId=e.Id AND b.SirketKodu=@company AND b.Turu=8 AND b.Durumu=0) THEN N'E-Fatura Düzenlendi.'
WHEN EXISTS(SELECT 1 FROM dbo.Siparisler b WHERE b.IhracatId=e.Id AND b.SirketKodu=@company AND b.Turu=2 AND b.Durumu=0) THEN N'Commercial Inv.Düzenlendi(Sipariş Girildi.)'
WHEN EXISTS(SELECT 1 FROM dbo.Teklifler b WHERE b.IhracatId=e.Id AND b.SirketKodu=@company AND b.Turu=2 AND b.Durumu=0) THEN N'Proforma Inv.Düzenlendi(Teklif Verildi.)' ELSE N'Proforma Açılacak (Bekliyor)' END Durumu,
(SELECT SUM(b.Net) FROM dbo.Belgeler b WHERE b.IhracatId=e.Id AND b.SirketKodu=@company AND b.Turu=4 AND b.Durumu=0) MasrafToplami,
(SELECT b.No FROM dbo.Belgeler b WHERE b.BelgeId=e.FaturaId AND b.SirketKodu=@company) FaturaNo,
CASE WHEN EXISTS(SELECT 1 FROM dbo.DisTicaretIhracatMasrafYansitma y WHERE y.IhracatFisId=e.Id) THEN N'Var' ELSE N'Yok' END YansitmaDurumu
FROM dbo." + Table + @" e WHERE e.SirketKodu=@company ORDER BY e.Tarih,e.Id", ct, ("@company", company));
    }

    /// <summary>
    /// Loads the detail lines of the order whose id is in the header's "SıparisId" column, with the
    /// material's weight and volume columns for four units. In import mode the inner join to
    /// Dovizturleri drops any line whose currency has no match. Detail rows with a null SirketKodu
    /// are still included.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> OrderLines(Dictionary<string, object?> header, SqlTransaction? t, CancellationToken ct)
        => Read(t, $@"SELECT d.*,m.Kodu,m.Adi,m.Brm1BrutKg,m.Brm1NetKg,m.Brm1Hacim,m.Brm2BrutKg,m.Brm2NetKg,m.Brm2Hacim,m.Brm3BrutKg,m.Brm3NetKg,m.Brm3Hacim,m.Brm4BrutKg,m.Brm4NetKg,m.Brm4Hacim{(imports ? ",v.MerkezBankasıKodu DovizTuruYazi" : "")}
FROM dbo.SiparisDetaylari d JOIN dbo.Siparisler s ON s.SiparisId=d.SiparisId JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
{(imports ? "JOIN dbo.Dovizturleri v ON v.DovizTuru=d.DovizTuru" : "")}
WHERE s.SiparisId=@order AND s.SirketKodu=@company AND (d.SirketKodu=@company OR d.SirketKodu IS NULL) ORDER BY d.ID",
            ct, ("@company", company), ("@order", header.GetValueOrDefault("SıparisId")));

    /// <summary>
    /// The link column comes from the mode flag, not from input. The inner join to Cariler omits
    /// documents whose customer is not in this company.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Expenses(int id, CancellationToken ct, int type = 4)
        => Read(null, "SELECT b.BelgeId,b.Tarih,b.No FisNo,b.BelgeNo,b.Net,b.GenelToplam,b.Aciklama,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.Belgeler b JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=@company WHERE b." + (imports ? "IthalatId" : "IhracatId") + "=@id AND b.Turu=@type AND b.SirketKodu=@company ORDER BY b.Tarih,b.BelgeId",
            ct, ("@id", id), ("@type", type), ("@company", company));

    internal async Task<int> Save(ExportVoucherWrite input, int user, string name, CancellationToken ct, Action<Dictionary<string, object?>>? validateCustomer = null)
    {
        // Import vouchers reject the copy-customer-address mode before any database work.
        if (imports && input.SameCustomer) throw new ArgumentException("İthalat fişinde teslim adresi alanlarını açıkça girin; ihracat adres kopyalama modu bu formda kullanılmaz.");
        var values = ForeignTradeVoucherFields.Parse(input, DateTime.Today, VoucherTitle + " fişi");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Id 0 means insert, so there is no old row and no version check.
        var old = input.Id == 0 ? null : await Header(input.Id, t, ct);
        if (old is not null) Check(old, input.Version);
        var customerId = Convert.ToInt32(values["CariHesapId"]);
        var customer = (await Read(t, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct,
            ("@id", customerId), ("@company", company))).SingleOrDefault();
        // A positive customer id that is missing or belongs to another company is refused; an id
        // of 0 or less simply proceeds without a customer.
        if (customerId > 0 && customer is null) throw new ErpAccessDeniedException();
        if (customer is not null) validateCustomer?.Invoke(customer);
        // Customer columns overwrite whatever the input supplied for name, code, address, phone
        // and country.
        if (customer is not null)
            foreach (var item in new[] { ("CariHesapAdi", "Adi"), ("CariHesapKodu", "Kodu"), ("Adres", "Adres"), ("Tel", "Tel1"), ("TeslimUlkesi", "Ulke") })
                values[item.Item1] = customer.GetValueOrDefault(item.Item2);
        // With no customer loaded, every delivery field here becomes null.
        if (input.SameCustomer)
        {
            values["TeslimVergiNo"] = customer?.GetValueOrDefault("VergiNo");
            values["TeslimCariAdi"] = customer?.GetValueOrDefault("Adi");
            values["TeslimAdres"] = customer?.GetValueOrDefault("Adres");
            // The delivery country comes from the customer, like the other delivery fields.
            values["TeslimUlke"] = customer?.GetValueOrDefault("Ulke");
            values["TeslimTelNo"] = customer?.GetValueOrDefault("Tel1");
        }
        // Each entry names the voucher field, the lookup table, its key column and the label
        // column to read.
        foreach (var (field, table, key, label) in new[] { ("TeslimatSekli", "DisTicaretTeslimSekli", "Id", "Aciklama"), ("TasimaSekli", "DisTicaretTasimaTipi", "Id", "Aciklama"), ("AracId", "Araclar", "Id", "Adi"), ("PlasiyerId", "Plasiyer", "PlasiyerId", "Adi") })
        {
            var id = Convert.ToInt32(values[field]);
            // An unset reference (0 or less) is skipped. For the two fields with a description
            // column, the description is also cleared.
            if (id <= 0) { if (field is "TeslimatSekli" or "TasimaSekli") values[field + "Aciklama"] = ""; continue; }
            // Only the fields ending in "Id" (AracId, PlasiyerId) are filtered by company; the two
            // lookup tables without that suffix are matched by Id alone.
            var rows = await Read(t, $"SELECT [{label}] name FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{key}]=@id" + (field.EndsWith("Id") ? " AND SirketKodu=@company" : ""), ct, ("@id", id), ("@company", company));
            // A missing lookup row is tolerated only when editing and the value is unchanged from
            // the stored one, so an already-saved reference that has since vanished does not block
            // unrelated edits.
            if (rows.Count == 0 && (old is null || !Equals(old.GetValueOrDefault(field), values[field]))) throw new ArgumentException("Seçilen " + ExportVouchers.Fields.Single(f => f.Key == field).Label + " erişilemiyor.");
            if (rows.Count > 0 && field is "TeslimatSekli" or "TasimaSekli") values[field + "Aciklama"] = rows[0]["name"];
        }
        values["SirketKodu"] = company;
        // Every save clears management approval, so an edited voucher must be approved again
        // before it can be closed.
        values["YonetimOnayladi"] = false;
        // The number is removed on insert because it is derived from the new id further down.
        if (input.Id == 0) { values["Kapandi"] = false; values.Remove("No"); }
        if (imports && old is null) ApplyModeTotals(values, []);
        if (old is not null)
        {
            var lines = await OrderLines(old, t, ct);
            // Only vouchers linked to an order compare the order snapshot; a changed order causes
            // a 409 so totals are never computed from lines the user did not see.
            if (N(old, "SıparisId") > 0 && ForeignTradeStore.Snapshot(lines) != input.OrderVersion) throw new CardRuleException("Bağlı sipariş değişti. Fişi yeniden açın.", 409);
            // Export vouchers without order lines keep the parsed amounts; import vouchers are
            // always recomputed.
            if (lines.Count > 0 || imports) ApplyModeTotals(values, lines);
        }
        var schema = await SqlRecordSchema.Read(connection, t, Table, timeout, ct);
        if (imports)
            foreach (var key in new[] { "NetTutar", "KdvTutar", "GenelTutar", "DovizliNetTutar", "DovizliKdvTutar", "DovizliGenelTutar" })
                if (values.GetValueOrDefault(key) is decimal amount) values[key] = SqlRecordSchema.ComputedDecimal(schema, key, amount);
        SqlRecordSchema.Validate(schema, values, input.Id == 0);
        var saved = await SqlRecordWriter.Write(connection, t, Table, "Id", input.Id, values, timeout, ct);
        if (input.Id == 0)
        {
            // The number is the new id followed by the input suffix, for example id 57 with suffix
            // "-A" gives "57-A", written as a second update in the same transaction.
            var document = new Dictionary<string, object?> { ["No"] = saved + input.Suffix };
            SqlRecordSchema.Validate(schema, document, false);
            await SqlRecordWriter.Write(connection, t, Table, "Id", saved, document, timeout, ct);
        }
        // An approval-flow row is inserted (Id 0) on every save, for both new and edited vouchers,
        // with a reason built from the customer name, id and action.
        await SqlRecordWriter.Write(connection, t, "DisTicaretOnayAkisi", "Id", 0, new Dictionary<string, object?>
        {
            ["Modul"] = 3,
            ["BelgeId"] = saved,
            ["Onay"] = false,
            ["OnayaGitmeZamani"] = DateTime.Now,
            ["OnayaGonderen"] = name + " · Web App",
            ["Onaylayan"] = "",
            ["OnayGereksinimNedeni"] = $"{values.GetValueOrDefault("CariHesapAdi")} · {saved} · " + VoucherTitle + " fişi " + (input.Id == 0 ? "ekledim." : "değiştirdim.")
        }, timeout, ct);
        // If anything throws before CommitAsync, disposing the uncommitted transaction rolls back
        // the header, the number and the approval row together.
        await Log(t, saved, user, name, "Kaydet", input.Id == 0, ct);
        await t.CommitAsync(ct);
        return saved;
    }

    internal void ApplyModeTotals(Dictionary<string, object?> values, List<Dictionary<string, object?>> lines)
    {
        // Export totals are computed locally; import totals come from ImportVouchers.
        if (!imports) ApplyTotals(values, lines);
        else ImportVouchers.ApplyTotals(values, lines);
    }

    internal static void ApplyTotals(Dictionary<string, object?> values, List<Dictionary<string, object?>> lines)
    {
        // A DovizKuru key that is absent or holds null passes a null rate; any other value goes
        // through N.
        var totals = ExportVouchers.Totals(lines.Select(r =>
            new ExportOrderAmount(N(r, "Net"), N(r, "Kdv"), N(r, "GenelTutar"), N(r, "DovizGenelTutar"), r.GetValueOrDefault("DovizKuru") is null ? null : N(r, "DovizKuru"))));
        values["NetTutar"] = totals.Net;
        values["KdvTutar"] = totals.Tax;
        values["GenelTutar"] = totals.Total;
        values["DovizliNetTutar"] = totals.ForeignNet;
        values["DovizliKdvTutar"] = totals.ForeignTax;
        values["DovizliGenelTutar"] = totals.ForeignTotal;
    }

    internal static void Check(Dictionary<string, object?> row, string version)
    { if (CardRecordValues.Version(row) != version) throw new CardRuleException("Kayıt değişti. Yenileyerek tekrar deneyin.", 409); }

    protected Task Log(SqlTransaction t, int id, int user, string name, string action, bool added, CancellationToken ct, bool deleted = false)
        => ErpBusinessLog.Write(connection, t, timeout, company, user, name, 22, imports ? 2 : 1, id, VoucherTitle + " Fişleri · " + action, added, ct, deleted);

    internal async Task Command(int id, string action, string version, int user, string name, bool admin, CancellationToken ct)
    {
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await Header(id, t, ct);
        Check(row, version);
        // Approve, unapprove and reopen need an admin; delete and close do not.
        if (action is "approve" or "unapprove" or "reopen" && !admin) throw new ErpAccessDeniedException();
        // Attached documents are deleted before the header that they reference.
        if (action == "delete") { await Execute(t, "DELETE dbo." + DocumentTable + " WHERE FisId=@id", id, ct); await Execute(t, "DELETE dbo." + Table + " WHERE Id=@id AND SirketKodu=@company", id, ct); }
        else
        {
            var values = new Dictionary<string, object?>();
            switch (action)
            {
                case "approve" or "unapprove":
                    values["YonetimOnayladi"] = action == "approve"; values["YonetimOnaylayan"] = name + " · Web App"; values["YonetimOnayZamani"] = DateTime.Now; break;
                case "close":
                    // Closing requires the stored flag to be exactly true; null or false blocks
                    // it.
                    if (row.GetValueOrDefault("YonetimOnayladi") is not true) throw new ArgumentException(VoucherTitle + " Fişi İçin Yönetim Onayı Gerekli!");
                    values["Kapandi"] = true; break;
                case "reopen": values["Kapandi"] = false; break;
                // An unknown action throws before any write, and the transaction rolls back.
                default: throw new ArgumentException(VoucherTitle + " komutu geçersiz.");
            }
            await SqlRecordWriter.Write(connection, t, Table, "Id", id, values, timeout, ct);
        }
        await Log(t, id, user, name, action, false, ct, deleted: action == "delete");
        await t.CommitAsync(ct);
    }

    protected async Task Execute(SqlTransaction t, string sql, int id, CancellationToken ct)
    {
        await using var q = new SqlCommand(sql, connection, t) { CommandTimeout = timeout };
        // Both parameters are always bound, whether or not the statement uses @company.
        q.Parameters.AddWithValue("@id", id); q.Parameters.AddWithValue("@company", company);
        await q.ExecuteNonQueryAsync(ct);
    }

    internal async Task<ExportDocumentFile?> Document(int id, int documentId, bool rtf, CancellationToken ct)
    {
        // Loading the header first means a voucher outside this company yields a 404 before any
        // file is returned.
        var row = await Header(id, null, ct);
        // In RTF mode the HtmlYazi bytes are returned; no stored bytes yields null.
        if (rtf) { return row.GetValueOrDefault("HtmlYazi") is byte[] html ? new ExportDocumentFile(VoucherTitle + "-" + id + ".rtf", html) : null; }
        var docs = await Read(null, "SELECT Belge,DosyaAdi FROM dbo." + DocumentTable + " WHERE Id=@doc AND FisId=@id", ct, ("@doc", documentId), ("@id", id));
        var doc = docs.SingleOrDefault();
        var bytes = doc?["Belge"] as byte[];
        // Path.GetFileName strips any directory part from the stored file name.
        return bytes is null ? null : new ExportDocumentFile(Path.GetFileName(S(doc!, "DosyaAdi")), bytes);
    }

    internal async Task UploadDocument(int id, string version, ExportDocumentUpload input, int user, string name, CancellationToken ct)
    {
        // The document type is stored as its index in DocumentTypes, with the text kept alongside
        // it.
        var type = Array.IndexOf(ExportVouchers.DocumentTypes, input.Type);
        if (type < 0) throw new ArgumentException("Belge türü geçersiz.");
        var fileName = Path.GetFileName(input.Name);
        // The extension includes its leading dot and is empty when the name has none; it also
        // selects the MIME type.
        var extension = Path.GetExtension(fileName);
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        Check(await Header(id, t, ct), version);
        var values = new Dictionary<string, object?> { ["FisId"] = id, ["DosyaAdi"] = fileName, ["Belge"] = input.Bytes, ["Uzanti"] = extension, ["Aciklama"] = input.Description, ["BelgeTuru"] = type, ["BelgeTuruYazi"] = input.Type, ["DosyaTuru"] = ExportVouchers.DocumentMime(extension), ["YuklemeKonumu"] = "Web App" };
        var schema = await SqlRecordSchema.Read(connection, t, DocumentTable, timeout, ct);
        SqlRecordSchema.Validate(schema, values, true);
        await SqlRecordWriter.Write(connection, t, DocumentTable, "Id", 0, values, timeout, ct);
        await Log(t, id, user, name, "Belge Ekle", false, ct);
        await t.CommitAsync(ct);
    }
    internal async Task DeleteDocument(int id, int documentId, string version, int user, string name, CancellationToken ct, string documentVersion = "")
    {
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        Check(await Header(id, t, ct), version);
        var rows = await Read(t, "SELECT * FROM dbo." + DocumentTable + " WITH(UPDLOCK,HOLDLOCK) WHERE Id=@doc AND FisId=@id", ct, ("@id", id), ("@doc", documentId));
        // The document's own version is checked in import mode or whenever one is supplied; export
        // callers that pass an empty string skip this check.
        if (rows.SingleOrDefault() is not { } document || ((imports || documentVersion != "") && CardRecordValues.Version(document) != documentVersion)) throw new CardRuleException("Belge değişti veya silindi. Yeniden açın.", 409);
        await using var q = new SqlCommand("DELETE dbo." + DocumentTable + " WHERE Id=@doc AND FisId=@id", connection, t) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", id); q.Parameters.AddWithValue("@doc", documentId);
        // Exactly one deleted row is required; anything else becomes a 409 and rolls back.
        if (await q.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Belge değişti veya silindi.", 409);
        await Log(t, id, user, name, "Belge Sil", false, ct);
        await t.CommitAsync(ct);
    }
    internal async Task<List<Dictionary<string, object?>>> Documents(int id, CancellationToken ct)
    {
        var rows = await Read(null, "SELECT * FROM dbo." + DocumentTable + " WHERE FisId=@id ORDER BY Id", ct, ("@id", id));
        // Each row gains a "version" for later deletes and loses the file bytes to keep the
        // listing small.
        foreach (var r in rows) { r["version"] = CardRecordValues.Version(r); r.Remove("Belge"); }
        return rows;
    }

    internal async Task<List<Dictionary<string, object?>>> ImportRelated(int id, string kind, CancellationToken ct)
    {
        if (!imports) throw new ArgumentException("Bağlı kayıt modu geçersiz.");
        var row = await Header(id, null, ct);
        // Maps each kind to a table, key, Turu value and header link column. An empty link means
        // the rows are matched by IthalatId instead.
        var (table, key, type, link) = kind switch { "order" => ("Siparisler", "SiparisId", 1, "SıparisId"), "invoice" => ("Belgeler", "BelgeId", 1, "FaturaId"), "expense" => ("Belgeler", "BelgeId", 4, ""), "extra" => ("Belgeler", "BelgeId", 9, ""), _ => throw new ArgumentException("Bağlı kayıt türü geçersiz.") };
        // Table and key come only from the fixed switch above. A missing header link reads as 0
        // through N.
        return await Read(null, $"SELECT [{key}] id,No name FROM dbo.[{table}] WHERE SirketKodu=@company AND Turu=@type AND " + (link == "" ? "IthalatId=@id" : "[" + key + "]=@linked") + " ORDER BY [" + key + "]", ct,
            ("@id", id), ("@company", company), ("@type", type), ("@linked", link == "" ? 0m : N(row, link)));
    }
}
