/*
 * Saves and reads quality, source and stock-voucher data for production documents on the shared
 * connection, using the company and user held in context. SaveSerialQuality and Source open and
 * commit their own transactions. QualityRows, SaveQuality, SaveVouchers and RemoveVouchers run in
 * a transaction passed in by the caller, which does the commit. SaveVouchers creates voucher
 * headers for consumption (25), output (26) and, when there is scrap, 27, writes one detail
 * movement per quantity and then back-fills each header's total. RemoveVouchers undoes that: it
 * checks serial exits, outside references and lot links, then deletes details before headers.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Guarded finalization services for document creation, quality, traceability, and mandatory posting controls.
internal sealed partial class ProductionDocumentStore
{
    internal async Task<object> SaveSerialQuality(int production, int id, ProductionSerialQualityWrite input, CancellationToken ct)
    {
        Scope(input.Scope);
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var q = await Quality(production, id, transaction, ct);
        // A version mismatch means the definition changed since the client opened it, so the save
        // is refused and the client must reload.
        if (SectoralDefinitionStore.Version(q) != input.Version) throw new CardRuleException("Kalite kontrol veya tanımı değişti. Yeniden açın.");
        // The client must send exactly one value per definition with no repeated ids. With three
        // definitions, three values whose ids are 5, 5 and 7 fail because the distinct count is 2.
        if (input.Values.Length != q.Definitions.Count || input.Values.Select(v => v.Id).Distinct().Count() != q.Definitions.Count) throw new ArgumentException("Kalite kontrol ölçümlerini tamamlayın.");
        // Old detail rows are deleted first, so every save replaces the full set of measurements
        // instead of merging with it.
        await Exec(transaction, "DELETE dbo.UretimKaliteKontrolSonucDetaylari WHERE KaliteKontrolSonucId=@id", ct, ("@id", I(q.Result, "Id")));
        // Stays true only if every item passes; with no definitions (and so no values) the result
        // counts as passed.
        var passed = true;
        foreach (var d in q.Definitions)
        {
            // Repeated ids were rejected above, so SingleOrDefault can only return null here, for
            // a definition the client sent no value for; that case throws.
            var v = input.Values.SingleOrDefault(v => v.Id == I(d, "Id")) ?? throw new ArgumentException("Kalite kontrol maddesi geçersiz.");
            var type = I(d, "Turu"); var value = v.Value;
            // Type 0 is an approve/reject item whose value must be 0 or 1; other types are checked
            // against the range or exact value with its deviation.
            if (type == 0 && value is not 0 and not 1) throw new ArgumentException("Onay / red seçin.");
            var ok = QualityControl.Evaluate(type, value, N(d, "AralikDegerBasi"), N(d, "AralikDegerSonu"), N(d, "KesinDeger"), N(d, "KesinDegerSapma"));
            passed &= ok;
            await Write(transaction, "UretimKaliteKontrolSonucDetaylari", "Id", 0, new()
            {
                ["Deger"] = value, ["Uygun"] = ok, ["Txt"] = type == 0 ? S(d, ok ? "OnayTxt" : "RedTxt") : "", ["Birim"] = S(d, "Birim"), ["Aciklama"] = S(d, "Aciklama"),
                ["KaliteKontrolDetayId"] = I(d, "Id"), ["KaliteKontrolSonucId"] = I(q.Result, "Id"), ["SeriLotId"] = id, ["Turu"] = type
            }, ct);
        }
        // The existing result row is updated by its own id, with the AND of all item outcomes and
        // the current user's name.
        await Write(transaction, "UretimKaliteKontrolSonuc", "Id", I(q.Result, "Id"), new()
        {
            ["KontrolZamani"] = DateTime.Now, ["KontrolEdenKullaniciAdiSoyadi"] = context.Name + " · Web App", ["DetayliNot"] = input.Note, ["KaliteKontrolGecti"] = passed
        }, ct);
        // The business log entry is written in the same transaction, so it is kept only if the
        // commit succeeds.
        await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.Name, 9, 1, production, "Üretim Seri/Lot Kalite Kontrol", false, ct,
            details: ErpBusinessLog.Fields(("Seri/Lot", S(q.Serial, "SeriLotNo")), ("Sonuç", passed ? "Başarılı" : "Başarısız")));
        await transaction.CommitAsync(ct);
        return new { passed };
    }

    /// <summary>
    /// Builds a prefill for a new production from a product, a recipe or a work order; kind must be
    /// "product", "recipe" or "order".
    /// </summary>
    internal async Task<object> Source(string kind, int id, CancellationToken ct)
    {
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        if (kind == "product")
        {
            // A plain product prefill uses the material's first unit with factor 1 and returns no
            // lines.
            var p = await Material(id, transaction, ct, false);
            await transaction.CommitAsync(ct);
            return new
            {
                source = new Dictionary<string, object?> { ["MalzemeId"] = id, ["Brm"] = S(p, "Brm1"), ["BrmSira"] = 1, ["BrmCarpani"] = 1m },
                units = InvoiceUnits.Read(p),
                product = new { code = S(p, "Kodu"), name = S(p, "Adi") }
            };
        }
        // The order is read before the kind is checked; an invalid kind then throws and the
        // uncommitted transaction is rolled back on dispose.
        var order = kind == "order" ? await Reference("UretimIsEmirleri", "IsEmriId", id, transaction, ct) : null;
        if (kind is not ("order" or "recipe")) throw new ArgumentException("Kaynak türü geçersiz.");
        if (order?.GetValueOrDefault("Kapatildi") is true) throw new CardRuleException("Kapatılmış iş emri yeni üretime aktarılamaz.");
        // For an order, the recipe comes from the order's ReceteId; otherwise id is the recipe id
        // itself.
        var recipe = await Reference("UretimReceteleri", "ReceteId", order == null ? id : I(order, "ReceteId"), transaction, ct);
        if (I(recipe, "ReceteTuru") == 2) throw new ArgumentException("Maliyet reçetesi üretim için kullanılamaz.");
        var product = await Material(order == null ? I(recipe, "MalzemeId") : I(order, "MalzemeId"), transaction, ct, false);
        // Unit fields come from the order when there is one, else from the recipe. A stored
        // sequence or factor of 0 is replaced by 1 so later divisions and base-unit conversions
        // keep working.
        var h = new Dictionary<string, object?>
        {
            ["MalzemeId"] = I(product, "MalzemeId"), ["ReceteId"] = I(recipe, "ReceteId"), ["AmbarId"] = I(recipe, "AmbarId"), ["Brm"] = S(order ?? recipe, "Brm"),
            ["BrmSira"] = I(order ?? recipe, "BrmSira") == 0 ? 1 : I(order ?? recipe, "BrmSira"),
            ["BrmCarpani"] = N(order ?? recipe, "BrmCarpani") == 0 ? 1m : N(order ?? recipe, "BrmCarpani"),
            ["Miktar"] = N(order ?? recipe, "Miktar")
        };
        if (order != null)
        {
            h["IsEmriId"] = id;
            var produced = (await Rows(transaction, "SELECT ISNULL(SUM(AnaMiktari),0) n FROM dbo.Uretimler WITH(HOLDLOCK) WHERE SirketKodu=@c AND IsEmriId=@id", ct, ("@c", context.Company), ("@id", id))).Single();
            // Remaining quantity is the order's base amount minus what existing productions
            // already hold, shown in the header unit. For example, 100 ordered, 40 produced and
            // factor 12 give 60 / 12 = 5.
            h["Miktar"] = Math.Max(0m, N(order, "AnaMiktari") - N(produced, "n")) / N(h, "BrmCarpani");
        }
        // HOLDLOCK keeps the lines stable until commit. Order lines are read from the order's
        // detail table, not from the recipe.
        var lines = await Rows(transaction, order == null ? "SELECT * FROM dbo.UretimReceteDetaylari WITH(HOLDLOCK) WHERE ReceteId=@id ORDER BY ID" : "SELECT * FROM dbo.UretimIsEmriDetaylari WITH(HOLDLOCK) WHERE IsEmriId=@id ORDER BY ID", ct, ("@id", id));
        foreach (var line in lines)
        {
            // A line with an empty company code is accepted; a line from another company stops the
            // whole read.
            if (S(line, "SirketKodu") != "" && S(line, "SirketKodu") != context.Company) throw new ErpAccessDeniedException();
            var m = await Material(I(line, "MalzemeId"), transaction, ct, false);
            // The recipe link is kept (the recipe line's own ID, or the order line's
            // ReceteDetayId) and ID is reset to 0, so the lines arrive as new rows.
            line["ReceteDetayId"] = order == null ? I(line, "ID") : I(line, "ReceteDetayId"); line["ID"] = 0;
            line["Kodu"] = S(m, "Kodu"); line["Adi"] = S(m, "Adi"); line["units"] = InvoiceUnits.Read(m);
            // Order lines store their unit and consumption warehouse under other column names,
            // which are copied into the names the recipe path uses.
            if (order != null) { line["Brm"] = S(line, "Birimi"); line["AmbarId"] = I(line, "SarfAmbar"); }
            if (!context.CanPrices) HidePrices(line);
        }
        var quality = order == null ? new List<Dictionary<string, object?>>() : await QualityRows(order, transaction, ct, true);
        await transaction.CommitAsync(ct);
        return new
        {
            source = h,
            lines,
            quality,
            units = InvoiceUnits.Read(product),
            recipe = RecipeInfo(recipe),
            product = new { code = S(product, "Kodu"), name = S(product, "Adi") }
        };
    }

    private async Task<List<Dictionary<string, object?>>> QualityRows(Dictionary<string, object?> h, SqlTransaction t, CancellationToken ct, bool order = false)
    {
        var o = order ? I(h, "IsEmriId") : I(h, "IsEmriId");
        // Rows are taken from the work order's quality table when the header has an order;
        // otherwise from the web production quality rows for the company; otherwise an empty list.
        return o > 0 ? await Rows(t, "SELECT * FROM dbo.KaliteKontrolUretimIsEmri WITH(UPDLOCK,HOLDLOCK) WHERE IsemriId=@id ORDER BY Sira,Id", ct, ("@id", o))
            : I(h, "UretimId") > 0 ? await Rows(t, "SELECT Id,Sira,Kriter,OlmasiGerekenDeger,GozlemlenenDeger FROM dbo.WebProductionQuality WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND UretimId=@id ORDER BY Sira", ct, ("@c", context.Company), ("@id", I(h, "UretimId")))
                : new List<Dictionary<string, object?>>();
    }

    private async Task SaveQuality(SqlTransaction t, int production, int order, ProductionDocumentQuality[] quality, CancellationToken ct)
    {
        // Exactly eight criteria are required, with sequences 1 to 8 each used once; a set such as
        // 1..7 plus 9 fails the range check.
        if (quality.Length != 8 || quality.Select(q => q.Sequence).Distinct().Count() != 8 || quality.Any(q => q.Sequence is < 1 or > 8)) throw new ArgumentException("Sekiz kalite kriterini kontrol edin.");
        foreach (var q in quality)
        {
            // Each criterion is matched to an existing row by sequence, under the order when there
            // is one, else under the production.
            var existing = await Rows(t, order > 0 ? "SELECT Id FROM dbo.KaliteKontrolUretimIsEmri WITH(UPDLOCK,HOLDLOCK) WHERE IsemriId=@id AND Sira=@seq" : "SELECT Id FROM dbo.WebProductionQuality WITH(UPDLOCK,HOLDLOCK) WHERE UretimId=@id AND SirketKodu=@c AND Sira=@seq", ct, ("@id", order > 0 ? order : production), ("@seq", q.Sequence), ("@c", context.Company));
            // More than one row for the same sequence cannot be updated unambiguously, so the save
            // stops.
            if (existing.Count > 1) throw new CardRuleException("Kalite kriteri kaydı yinelenmiş.");
            var fields = new Dictionary<string, object?> { ["Sira"] = q.Sequence, ["Kriter"] = q.Criterion, ["OlmasiGerekenDeger"] = q.Expected, ["GozlemlenenDeger"] = q.Observed };
            if (order > 0) fields["IsemriId"] = order; else { fields["SirketKodu"] = context.Company; fields["UretimId"] = production; fields["KullaniciId"] = context.UserId; fields["Kaynak"] = "Web App"; }
            // Id 0 is passed when no row exists for that sequence, otherwise the found row's id.
            await Write(t, order > 0 ? "KaliteKontrolUretimIsEmri" : "WebProductionQuality", "Id", existing.Count == 0 ? 0 : I(existing[0], "Id"), fields, ct);
        }
    }

    private async Task SaveVouchers(SqlTransaction t, int production, Dictionary<string, object?> h, Dictionary<string, object?> recipe, Dictionary<string, object?> product, Dictionary<string, object?> warehouse, List<PlannedLine> lines, ProductionDocumentTotals totals, ProductionDocumentWrite input, CancellationToken ct, string? serialNumber = null)
    {
        var headers = new Dictionary<int, int>();
        var actual = N(h, "GercekMiktar");
        var outputWarehouse = I(recipe,"AmbarCiktiId") > 0 ? await Reference("MalzemeAmbarlari","ID",I(recipe,"AmbarCiktiId"),t,ct) : warehouse;
        // The scrap voucher (27) is created only when some line has a scrap quantity above 0.
        foreach (var type in lines.Sum(r => N(r.Values,"FireMiktar")) > 0 ? new[] { 25, 26, 27 } : new[] { 25, 26 })
            headers[type] = await Write(t, "MalzemeFisleri", "Id", 0, new() { ["No"] = VoucherSerial(type), ["SirketKodu"] = context.Company, ["BolumKodu"] = S(h, "BolumKodu"), ["AmbarId"] = I(warehouse, "ID"), ["Tarih"] = VoucherDate(type), ["Turu"] = type, ["Durumu"] = 0, ["UretimId"] = production, ["Aciklama"] = S(h, "No") + " Nolu Üretimden Oluşan " + (type == 25 ? "Sarf Fişi" : type == 26 ? "Üretimden Giriş Fişi" : "Fireler") + ", Parti No: " + S(h, "PartiNo"), ["EkleyenKullaniciId"] = context.UserId, ["EkleyenKullaniciAdiSoyadi"] = context.Name + " · Web App", ["EklemeZamani"] = DateTime.Now }, ct);
        // The output total is preset from the document totals, while consumption and scrap start
        // at 0 and are filled in by Movement.
        var amounts = new Dictionary<int, decimal> { [25] = 0m, [26] = totals.Total, [27] = 0m };
        foreach (var line in lines)
        {
            // A line with zero quantity is skipped entirely, including any scrap quantity on it.
            if (N(line.Values, "Miktar") == 0) continue;
            // Line prices are per base unit, so they are multiplied by the unit factor to give the
            // price per entered unit.
            await Movement(25, line.Material, N(line.Values, "Miktar"), line.Unit, line.Price * line.Unit.Factor, line.Warehouse);
            if (N(line.Values, "FireMiktar") > 0) await Movement(27, line.Material, N(line.Values, "FireMiktar"), line.Unit, line.Price * line.Unit.Factor, line.Warehouse);
        }
        // The output enters the recipe's output warehouse when one is set, priced at total divided
        // by actual quantity; the actual quantity must be non-zero, because decimal division by 0
        // throws.
        var output = await Movement(26, product, actual, new(I(h, "BrmSira"), S(h, "Brm"), N(h, "BrmCarpani")), totals.Total / actual, outputWarehouse);
        if (N(recipe, "IscilikMasrafOrani") > 0)
        {
            var labour = await Material(I(recipe, "IscilikMasrafMalzemeId"), t, ct, false);
            // Labour is booked as one more consumption movement of the recipe's labour material,
            // in base unit 1, with the actual quantity as its amount.
            await Movement(25, labour, actual, new(1, S(labour, "Brm1"), 1m), totals.Labor / actual, warehouse);
        }
        // Header totals are written only after all movements exist, because consumption and scrap
        // totals are summed as the movements are written.
        foreach (var (type, id) in headers) await Write(t, "MalzemeFisleri", "Id", id, new() { ["Tutar"] = amounts[type] }, ct);
        // The lot is created from the output movement's detail id and row, so it needs the output
        // movement written above.
        if (input.CreateLot) await new MaterialVoucherStore(connection, new(context.Company, context.CompanyId, context.UserId, context.Name, context.Admin, context.Access), timeout, context.Policy).ProductionLot(t, output.Id, output.Line, product, Convert.ToDateTime(h["SktTarihi"]), I(h, "IsEmriId"), S(h, "PartiNo"), ct, serialNumber);
        // Voucher numbers and dates follow the tree production vouchers: the output voucher has no
        // batch suffix and takes the end date unless OutputAtVoucherDate is set.
        string VoucherSerial(int type) => "Uretim" + S(h, "No") + (type == 26 ? "" : $" Parti : {S(h, "PartiNo")}");
        object? VoucherDate(int type) => type == 26 && !input.OutputAtVoucherDate ? h.GetValueOrDefault("BitisTarihi") : h.GetValueOrDefault("Tarih");
        // One stock movement on the type's voucher. Output (26) enters stock (+1), consumption and
        // scrap leave it (-1); AnaMiktari is in the base unit, e.g. 2 of factor 12 gives 24. The
        // output voucher already holds the document total, the others add up their lines.
        async Task<(int Id, Dictionary<string, object?> Line)> Movement(int type, Dictionary<string, object?> material, decimal quantity, InvoiceUnit unit, decimal price, Dictionary<string, object?> stock)
        {
            // Net is rounded to 2 decimals, half to even; for example, 3 × 1.005 = 3.015 becomes
            // 3.02.
            var net = Math.Round(quantity * price, 2);
            var line = new Dictionary<string, object?> { ["BelgeId"] = headers[type], ["IrsaliyeId"] = headers[type], ["MalzemeId"] = I(material, "MalzemeId"), ["Tarih"] = VoucherDate(type), ["No"] = VoucherSerial(type), ["Turu"] = type, ["SirketKodu"] = context.Company, ["BolumKodu"] = S(h, "BolumKodu"), ["AmbarKodu"] = S(stock, "AmbarKodu"), ["Miktar"] = quantity, ["AnaMiktari"] = quantity * unit.Factor, ["Brm"] = unit.Name, ["BrmCarpani"] = unit.Factor, ["BrmSira"] = unit.Sequence, ["GirisCikisKodu"] = type == 26 ? 1 : -1, ["BrmFiyati"] = price, ["Net"] = net, ["UretimId"] = production, ["Aciklama"] = S(h, "No"), ["GizliBelge"] = false, ["DovizTuru"] = 1, ["DovizKuru"] = 1m };
            // The output amount is not summed here because it was preset from the document total.
            if (type != 26) amounts[type] += net;
            return (await Write(t, "BelgeDetaylari", "ID", 0, line, ct), line);
        }
    }

    private async Task RemoveVouchers(SqlTransaction t, Snapshot s, CancellationToken ct)
    {
        // Serial rows are found through the production's voucher headers of types 25 to 27, and
        // locked until commit.
        var serials = await Rows(t, "SELECT s.* FROM dbo.BelgeDetaySeriler s WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MalzemeFisleri f ON f.Id=s.BelgeId AND f.Turu=s.Turu WHERE f.UretimId=@id AND f.Turu IN(25,26,27)", ct, ("@id", I(s.Header, "UretimId")));
        foreach (var serial in serials)
        {
            if (S(serial, "SirketKodu") != context.Company) throw new ErpAccessDeniedException();
            // An entry serial that already has an exit with the same serial number and warehouse
            // code blocks the undo, because removing it would leave that exit without its entry.
            if (I(serial, "GirisCikisKodu") == 1 && (await Rows(t, "SELECT TOP(1) Id FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND MalzemeSeriId=@s AND GirisCikisKodu=-1 AND AmbarKodu=@w", ct, ("@c", context.Company), ("@s", I(serial, "MalzemeSeriId")), ("@w", S(serial, "AmbarKodu")))).Count > 0)
                throw new CardRuleException("Seri stok çıkışı bulunan üretim geri alınamaz.");
        }
        // Any other reference to a voucher blocks deletion; the predicate lists the detail, serial
        // and lot-movement references, which this method deletes itself below.
        foreach (var voucher in s.Vouchers)
            await SqlRecordReferenceGuard.DemandNone(connection, t, timeout, "MalzemeFisleri", "Id", I(voucher, "Id"), new[] { "MalzemeFisId", "MalzemeFisiId" },
                (schema, table, field) => schema == "dbo" && (table == "BelgeDetaylari" && field == "BelgeId" || table == "BelgeDetaySeriler" && field == "BelgeId" || table == "TBL_DEPO_LOTHAREKET" && field == "IlgiliFisId"), ct);
        foreach (var movement in s.Movements.Where(x => I(x, "LotHareketId") > 0))
        {
            // Every movement linked to a lot must have its lot movement in the snapshot, or the
            // undo stops.
            var lotMove = s.LotMoves.SingleOrDefault(m => I(m, "ID") == I(movement, "LotHareketId")) ?? throw new CardRuleException("Lot hareketi bağlantısı bulunamadı.");
            if (I(lotMove, "Modul") == 3 && I(movement, "Turu") == 26)
            {
                // An output lot movement must point back to this exact detail, voucher and lot
                // with TUR 1 before its module is changed.
                if (I(lotMove, "BelgeDetayId") != I(movement, "ID") || I(lotMove, "IlgiliFisId") != I(movement, "BelgeId") || I(lotMove, "LOTURUNYERIID") != I(movement, "LotId") || I(lotMove, "TUR") != 1)
                    throw new CardRuleException("ERP üretim lot hareketinin bağlantısı uyuşmuyor.");
                // The module is set to 1, the same value given to LotDocumentGraphStore below,
                // before that store deletes the lot graph.
                await Write(t, "TBL_DEPO_LOTHAREKET", "ID", I(lotMove, "ID"), new() { ["Modul"] = 1 }, ct);
            }
        }
        await new LotDocumentGraphStore(connection, t, context.Company, timeout, 1).Delete(s.Movements.ToArray(), ct, false);
        foreach (var movement in s.Movements)
        {
            // Serials go before their detail row, and all details before the headers, so no child
            // row is left pointing at a deleted parent.
            await Exec(t, "DELETE dbo.BelgeDetaySeriler WHERE BelgeDetayId=@id AND SirketKodu=@c", ct, ("@id", I(movement, "ID")), ("@c", context.Company));
            await Exec(t, "DELETE dbo.BelgeDetaylari WHERE ID=@id AND SirketKodu=@c", ct, ("@id", I(movement, "ID")), ("@c", context.Company));
        }
        foreach (var voucher in s.Vouchers)
            await Exec(t, "DELETE dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@c", ct, ("@id", I(voucher, "Id")), ("@c", context.Company));
    }
}
