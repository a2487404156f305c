/*
 * Serves an export voucher's three web screens: cost reflection, the İNTAÇ/GÇB update of its
 * invoice, and packing rows. Each screen has a read method that takes no locks and returns a
 * version string built by ForeignTradeStore.Snapshot over the rows it returned. Each matching
 * write method opens a serializable transaction, re-reads the same rows with UPDLOCK,HOLDLOCK and
 * compares a fresh snapshot with the client's version, rejecting with 409 when they differ. Only
 * after that check does it write and log, and it commits at the end.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data.Common;

/// <summary>
/// Relies on connection, company, timeout, Table and the Header, Read, Execute, Log, Check and N
/// helpers of the base class, so every query here is scoped by the company given to the
/// constructor.
/// </summary>
internal sealed class ExportVoucherStore : ForeignTradeVoucherStore
{
    /// <summary>
    /// Returns detail rows of this voucher's documents where both document and line have the given
    /// type and the document's Durumu is 0. Passing a transaction adds UPDLOCK,HOLDLOCK so the rows
    /// stay fixed until commit; with null the read is unlocked. Callers use type 4 for costs and
    /// type 8 for targets.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> CostRows(int id, int type, SqlTransaction? t, CancellationToken ct) =>
        await Read(t, $@"SELECT d.ID,d.BelgeId,b.No,b.BelgeNo,b.Tarih,d.Miktar,d.Net,d.Kdv,d.GenelTutar,m.Kodu,m.Adi,d.Aciklama,d.YansiyanDisTicaretMasraflari,d.YansiyanDisTicaretMasraflariFiyat
FROM dbo.BelgeDetaylari d{(t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")} JOIN dbo.Belgeler b{(t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")} ON b.BelgeId=d.BelgeId
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
WHERE b.IhracatId=@id AND b.IhracatId<>0 AND b.Turu=@type AND d.Turu=@type AND b.Durumu=0 AND b.SirketKodu=@company ORDER BY d.ID", ct,
            ("@id", id), ("@type", type), ("@company", company));

    /// <summary>
    /// The header goes first and costs before targets, so a change to any of them, or to their
    /// order, yields a different version.
    /// </summary>
    static string CostVersion(Dictionary<string, object?> header, List<Dictionary<string, object?>> costs, List<Dictionary<string, object?>> targets) =>
        ForeignTradeStore.Snapshot([header, .. costs, .. targets]);

    internal async Task<object> Costs(int id, CancellationToken ct)
    {
        var header = await Header(id, ct: ct);
        // The read is unlocked; the version returned here is what Allocate later expects back.
        var costs = await CostRows(id, 4, null, ct); var targets = await CostRows(id, 8, null, ct);
        return new { costs, targets, version = CostVersion(header, costs, targets) };
    }

    /// <summary>
    /// When save is false the shares are only computed and returned; the transaction is still
    /// committed, which writes nothing and releases the locks.
    /// </summary>
    internal async Task<object> Allocate(int id, ExportCostCommand input, bool save, int user, string name, CancellationToken ct)
    {
        // Rejects a missing or empty selection and any repeated id, so later Selected.Length
        // matches the number of distinct cost rows.
        if (input.Selected is null || input.Selected.Length is 0 || input.Selected.Distinct().Count() != input.Selected.Length)
        {
            throw new ArgumentException("Yansıtılacak masraf seçilmedi!");
        }
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        // Header is read first, then costs and targets under locks, in the same order Costs used,
        // so the snapshot is comparable.
        var header = await Header(id, t, ct); var costs = await CostRows(id, 4, t, ct); var targets = await CostRows(id, 8, t, ct);
        if (CostVersion(header, costs, targets) != input.Version)
        {
            throw new CardRuleException("Masraflar veya fatura değişti. Yenileyin.", 409);
        }
        // Keeps only cost rows of this voucher; an id from another voucher or company is not found
        // here, making the counts differ below.
        var selected = costs.Where(r => input.Selected.Contains((int)N(r, "ID"))).ToArray();
        if (selected.Length != input.Selected.Length)
        {
            throw new ErpAccessDeniedException();
        }
        // The pooled amount is the sum of Net over the selected costs, spread over the type-8
        // lines by ExportVouchers.Allocate using each line's ID, Miktar and Net and the client's
        // key.
        var shares = ExportVouchers.Allocate(selected.Sum(r => N(r, "Net")), targets.Select(r => new ExportCostLine((int)N(r, "ID"), N(r, "Miktar"), N(r, "Net"))).ToArray(), input.Key);
        if (save)
        {
            // Removes all earlier reflection records of this voucher before writing, so a repeated
            // save replaces rather than adds.
            await Execute(t, "DELETE dbo.DisTicaretIhracatMasrafYansitma WHERE IhracatFisId=@id", id, ct);
            foreach (var m in selected)
            {
                // One record per selected cost line, passing key 0, stamped with the user's name
                // and local server time.
                await SqlRecordWriter.Write(connection, t, "DisTicaretIhracatMasrafYansitma", "Id", 0, new() { ["IhracatFisId"] = id, ["MasrafBelgeDetayId"] = m["ID"], ["MasrafBelgeId"] = m["BelgeId"], ["YansitilanMasraf"] = N(m, "Net"), ["YansitanKullanici"] = $"{name} · Web App", ["YansitmaTarihi"] = DateTime.Now }, timeout, ct);
            }
            foreach (var s in shares)
            {
                // Writes each share's amount and price onto its target detail row by ID.
                await SqlRecordWriter.Write(connection, t, "BelgeDetaylari", "ID", s.Id, new() { ["YansiyanDisTicaretMasraflari"] = s.Amount, ["YansiyanDisTicaretMasraflariFiyat"] = s.Price }, timeout, ct);
            }
            await Log(t, id, user, name, "Masrafları Yansıt", false, ct);
        }
        await transaction.CommitAsync(ct);
        return new { shares, saved = save };
    }

    /// <summary>
    /// Unlike Allocate, the version is checked by the base Check against the header alone.
    /// </summary>
    internal async Task CancelCosts(int id, string version, int user, string name, CancellationToken ct)
    {
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        Check(await Header(id, t, ct), version);
        await Execute(t, "DELETE dbo.DisTicaretIhracatMasrafYansitma WHERE IhracatFisId=@id", id, ct);
        // Zeros the reflected amount and price on every type-8 line of this voucher's documents in
        // this company.
        await Execute(t, "UPDATE d SET YansiyanDisTicaretMasraflari=0,YansiyanDisTicaretMasraflariFiyat=0 FROM dbo.BelgeDetaylari d JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId WHERE b.Turu=8 AND d.Turu=8 AND b.IhracatId=@id AND b.IhracatId<>0 AND b.SirketKodu=@company", id, ct);
        await Log(t, id, user, name, "Yansıtmaları İptal Et", false, ct);
        await transaction.CommitAsync(ct);
    }

    internal ExportVoucherStore(SqlConnection connection, string company, int timeout) : base(connection, company, timeout, false) { }

    /// <summary>
    /// All type-8 documents of the voucher ordered by BelgeId; callers use only the first, so with
    /// several documents the lowest BelgeId wins.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Invoices(int id, SqlTransaction? t, CancellationToken ct) =>
        await Read(t, $@"SELECT * FROM dbo.Belgeler{(t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")} WHERE IhracatId=@id AND Turu=8 AND SirketKodu=@company ORDER BY BelgeId", ct,
            ("@id", id), ("@company", company));

    internal async Task<object> Intac(int id, CancellationToken ct)
    {
        var header = await Header(id, ct: ct);
        var invoices = await Invoices(id, null, ct);
        var invoice = invoices.FirstOrDefault() ?? throw new ArgumentException("E-Fatura Bulunamadı!");
        // Only a boolean true blocks; a null or missing Muhasebelesti lets the invoice through.
        if (invoice.GetValueOrDefault("Muhasebelesti") is true) throw new ArgumentException("Belge muhasebeleşmiş; İNTAÇ değiştirilemez.");
        // The version covers header and invoice only, not the invoice lines or account movements.
        return new { invoice, voucher = header, version = ForeignTradeStore.Snapshot([header, invoice]) };
    }

    internal async Task SaveIntac(int id, ExportIntacCommand input, bool revalue, int user, string name, CancellationToken ct)
    {
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        var header = await Header(id, t, ct);
        var invoices = await Invoices(id, t, ct);
        var invoice = invoices.FirstOrDefault() ?? throw new ArgumentException("E-Fatura Bulunamadı!");
        // The version is checked before the Muhasebelesti test, so a stale client gets 409 even on
        // an accounted invoice.
        if (ForeignTradeStore.Snapshot([header, invoice]) != input.Version) throw new CardRuleException("Fatura veya fiş değişti. Yenileyin.", 409);
        if (invoice.GetValueOrDefault("Muhasebelesti") is true) throw new ArgumentException("Belge muhasebeleşmiş; İNTAÇ değiştirilemez.");
        var invoiceId = (int)N(invoice, "BelgeId");
        // The invoice's own rate and date are copied into the DTSevk fields, and the İNTAÇ date
        // and rate come from the input; these four are written even when no revaluation happens.
        var values = new Dictionary<string, object?>
        {
            ["DTSevkKuru"] = invoice.GetValueOrDefault("DovizKuru"),
            ["DTSevkTarihi"] = invoice.GetValueOrDefault("Tarih"),
            ["DtIntacTarihi"] = input.Date,
            ["DtIntacKuru"] = input.Rate
        };
        // Revaluation runs only when requested, DovizTuru is above 1 and the new rate is positive;
        // otherwise ConfirmRevalue is ignored and no line or movement is touched.
        if (revalue && N(invoice, "DovizTuru") > 1 && input.Rate > 0)
        {
            if (!input.ConfirmRevalue) throw new ArgumentException("Yerel tutarların yeni kurla hesaplanmasını onaylayın.");
            var lines = await Read(t, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=8 ORDER BY ID", ct, ("@id", invoiceId));
            var movements = await Read(t, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketBelgeId=@id AND HareketModul=3 AND SirketKodu=@company ORDER BY ID", ct, ("@id", invoiceId), ("@company", company));
            // Apply changes invoice, lines and movements in memory; the writes below store only
            // the fields listed in LineFields, MovementFields and HeaderFields.
            ExportIntacRules.Apply(invoice, lines, movements, input.Rate);
            foreach (var line in lines) await SqlRecordWriter.Write(connection, t, "BelgeDetaylari", "ID", (int)N(line, "ID"), InvoiceEfPrecision.Prepare("BelgeDetaylari", line.Where(p => ExportIntacRules.LineFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)), timeout, ct);
            foreach (var movement in movements) await SqlRecordWriter.Write(connection, t, "CariHareketleri", "ID", (int)N(movement, "ID"), InvoiceEfPrecision.Prepare("CariHareketleri", movement.Where(p => ExportIntacRules.MovementFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value)), timeout, ct);
            foreach (var field in ExportIntacRules.HeaderFields) values[field] = invoice.GetValueOrDefault(field);
        }
        // Header values, including any revalued header fields, are passed through
        // InvoiceEfPrecision.Prepare before writing.
        await SqlRecordWriter.Write(connection, t, "Belgeler", "BelgeId", invoiceId, InvoiceEfPrecision.Prepare("Belgeler", values), timeout, ct);
        // The GÇB number and date go on the voucher row itself, not on the invoice.
        await SqlRecordWriter.Write(connection, t, Table, "Id", id, new() { ["GcbNo"] = input.GcbNo, ["GcbTarihi"] = input.GcbDate }, timeout, ct);
        await Log(t, id, user, name, "İNTAÇ/GÇB", false, ct);
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Lists every order line of the voucher header's customer. PaketlenenMiktar sums packed
    /// quantity over all packing rows of that line, from any voucher.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> PackingLines(Dictionary<string, object?> h, SqlTransaction? t, CancellationToken ct) =>
        await Read(t, $@"SELECT d.ID,d.SiparisId,d.MalzemeId,d.Miktar,d.Brm,d.Aciklama,s.No SiparisNo,m.Kodu,m.Adi,m.Brm1NetKg,m.Brm1BrutKg,m.En,m.Boy,m.Yukseklik,
COALESCE((SELECT SUM(p.PalettekiBirimMiktari) FROM dbo.DisTicaretPackingDetails p{(t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")} WHERE p.DetayId=d.ID),0) PaketlenenMiktar
FROM dbo.SiparisDetaylari d{(t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")} JOIN dbo.Siparisler s ON s.SiparisId=d.SiparisId AND s.SirketKodu=@company JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
WHERE s.CariId=@customer ORDER BY s.Tarih,d.ID", ct, ("@company", company), ("@customer", h.GetValueOrDefault("CariHesapId")));

    /// <summary>
    /// Packing rows for all export vouchers of the customer in this company, not only this voucher,
    /// ordered by package number.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> PackingRows(Dictionary<string, object?> h, SqlTransaction? t, CancellationToken ct) =>
        await Read(t, $@"SELECT p.*,m.Kodu,m.Adi,s.No SiparisNo,e.No IhracatFisNo FROM dbo.DisTicaretPackingDetails p{(t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")}
JOIN dbo.DisTicaretIhracatFisleri e ON e.Id=p.IhracatId AND e.SirketKodu=@company
JOIN dbo.SiparisDetaylari d ON d.ID=p.DetayId JOIN dbo.Siparisler s ON s.SiparisId=d.SiparisId AND s.SirketKodu=@company
JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE s.CariId=@customer ORDER BY p.KapNo,p.Id", ct, ("@company", company), ("@customer", h.GetValueOrDefault("CariHesapId")));

    static string PackingVersion(Dictionary<string, object?> h, List<Dictionary<string, object?>> lines, List<Dictionary<string, object?>> rows) =>
        ForeignTradeStore.Snapshot([h, .. lines, .. rows]);

    internal async Task<object> Packing(int id, CancellationToken ct)
    {
        var h = await Header(id, ct: ct); var lines = await PackingLines(h, null, ct); var rows = await PackingRows(h, null, ct);
        return new { voucher = h, lines, rows, version = PackingVersion(h, lines, rows) };
    }

    /// <summary>
    /// Input.Id 0 adds one row per item; a positive Id edits that single row and then exactly one
    /// item is allowed.
    /// </summary>
    internal async Task SavePacking(int id, ExportPackingWrite input, int user, string name, CancellationToken ct)
    {
        // Weight accepts only a sign and a decimal point in invariant culture, so "12.5" parses
        // but "1,200" or "1e3" fails.
        if (input.Items is null || input.Items.Length is 0 || input.Items.GroupBy(r => r.DetailId).Any(g => g.Count() > 1) ||
            (input.Id > 0 && input.Items.Length != 1) ||
            (input.PackageNumber < 0 || !decimal.TryParse(input.PackageWeight, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var packageWeight)))
        {
            throw new ArgumentException("Paket alanları geçersiz.");
        }
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        var h = await Header(id, t, ct);
        var lines = await PackingLines(h, t, ct);
        var rows = await PackingRows(h, t, ct);
        if (PackingVersion(h, lines, rows) != input.Version) throw new CardRuleException("Packing veya sipariş değişti. Yenileyin.", 409);
        // Old is null for a new package; otherwise it must be among the customer's packing rows or
        // the call fails with 404.
        var old = input.Id == 0 ? null : rows.SingleOrDefault(r => (int)N(r, "Id") == input.Id) ?? throw new CardRuleException("Packing satırına erişilemiyor.", 404);
        var number = input.PackageNumber; var first = true;
        foreach (var item in input.Items)
        {
            // An item whose DetailId is not one of the customer's order lines is refused as access
            // denied.
            var l = lines.SingleOrDefault(r => (int)N(r, "ID") == item.DetailId) ?? throw new ErpAccessDeniedException();
            if (!decimal.TryParse(item.Quantity, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
            {
                throw new ArgumentException("Paket miktarı geçerli değil.");
            }
            // When editing, the row's own quantity is taken out of the packed total. Example:
            // Miktar 10, PaketlenenMiktar 7 including an old 3 gives packed 4 and remaining 6, so
            // 6 passes and 6.5 fails.
            var packed = N(l, "PaketlenenMiktar") - (old is null ? 0 : N(old, "PalettekiBirimMiktari"));
            var remaining = N(l, "Miktar") - packed;
            if (old is not null && (int)N(old, "DetayId") != item.DetailId) throw new ArgumentException("Düzenlemede sipariş satırı değiştirilemez.");
            // Edits get a 0.0001 tolerance over Miktar; new rows are compared with remaining
            // exactly.
            if (old is null ? qty > remaining : packed + qty > N(l, "Miktar") + .0001m) throw new ArgumentException("Paket miktarı sipariş kalanını aşıyor.");
            // Edits keep the row's stored unit weights and fall back to the material's Brm1
            // weights only where those are null.
            var kg = old?.GetValueOrDefault("BrmNetAgirlik") ?? l.GetValueOrDefault("Brm1NetKg"); var brut = old?.GetValueOrDefault("BrmBrutAgirlik") ?? l.GetValueOrDefault("Brm1BrutKg");
            var values = new Dictionary<string, object?>
            {
                ["PalettekiBirimMiktari"] = qty,
                ["PaletDetayi"] = input.PackageDescription,
                ["ConteinerNo"] = input.Container,
                ["BatchNo"] = input.Batch,
                ["KapNo"] = number,
                ["UretimTarihi"] = input.ProductionDate,
                ["SktTarihi"] = input.ExpiryDate,
                ["KapAgirligi"] = (input.Separate || first) ? packageWeight : null,
                ["BrmNetAgirlik"] = kg,
                ["BrmBrutAgirlik"] = brut,
                ["NetAgirlik"] = kg is null ? null : Convert.ToDecimal(kg) * qty,
                ["BrutAgirlik"] = brut is null ? null : Convert.ToDecimal(brut) * qty
            };
            // New rows always get the three dimension totals; edits only update those the material
            // has a value for.
            foreach (var dim in new[] { "En", "Boy", "Yukseklik" }) if (old is null || l.GetValueOrDefault(dim) is not null) values["Toplam" + dim] = N(l, dim) * qty;
            // Fields set only on insert: voucher, order line, one pallet, the order line's unit
            // and an empty PaketDetayi.
            if (old is null) { values["IhracatId"] = id; values["DetayId"] = item.DetailId; values["PaletSayisi"] = 1m; values["Birim"] = l.GetValueOrDefault("Brm"); values["PaketDetayi"] = ""; }
            var schema = await SqlRecordSchema.Read(connection, t, "DisTicaretPackingDetails", timeout, ct);
            // The last argument marks whether the values are for a new row.
            SqlRecordSchema.Validate(schema, values, old is null);
            // For new rows input.Id is 0 on every pass, and for an edit it is the edited row's Id.
            await SqlRecordWriter.Write(connection, t, "DisTicaretPackingDetails", "Id", input.Id, values, timeout, ct);
            first = false; if (input.Separate) number++;
        }
        await Log(t, id, user, name, "Packing Kaydet", false, ct);
        await transaction.CommitAsync(ct);
    }

    internal async Task DeletePacking(int id, int packingId, ExportVoucherCommand input, int user, string name, CancellationToken ct)
    {
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        var h = await Header(id, t, ct);
        var lines = await PackingLines(h, t, ct);
        var rows = await PackingRows(h, t, ct);
        if (PackingVersion(h, lines, rows) != input.Version) throw new CardRuleException("Packing değişti. Yenileyin.", 409);
        // The id must belong to the customer's packing rows read under lock.
        if (!rows.Any(r => (int)N(r, "Id") == packingId)) throw new ErpAccessDeniedException();
        // The join to the voucher table limits the delete to rows whose voucher is in this
        // company.
        await Execute(t, "DELETE p FROM dbo.DisTicaretPackingDetails p JOIN dbo.DisTicaretIhracatFisleri e ON e.Id=p.IhracatId WHERE p.Id=@id AND e.SirketKodu=@company", packingId, ct);
        await Log(t, id, user, name, "Packing Sil", false, ct);
        await transaction.CommitAsync(ct);
    }
}
