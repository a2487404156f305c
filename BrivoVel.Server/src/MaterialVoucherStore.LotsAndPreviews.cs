/*
 * Keeps a voucher line's lot card and lot movement in step with a save, and serves three read-only
 * previews for the editing screen: amounts and weights, a unit change, and stock before and after
 * the line. SaveLot works on one detail row inside the caller's transaction. It removes the row's
 * old lot movement, then either clears the row's lot fields or links the row to a lot card,
 * creating the card for entry types, and writes a new movement. Calculate, ChangeUnit and Stock
 * pass null as the transaction and reload the material. When a document id is given, they also
 * reload the stored document, so the line's current unit can be resolved from its old row.
 */
using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
    /// <summary>
    /// Here detail is the id of the saved row, and values holds that row's computed fields
    /// AnaMiktari, BrmCarpani, BelgeId and GirisCikisKodu. The before snapshot is null for a new
    /// voucher.
    /// </summary>
    private async Task SaveLot(SqlTransaction t, MaterialVoucherEdit input, MaterialVoucherLine line, int detail,
        Dictionary<string, object> material, Dictionary<string, object> values, MaterialVoucherSnapshot before,
        CancellationToken ct, string productionLotNumber = null, bool forceProductionLot = false)
    {
        // A line added in this save has no stored row, so old is null and both old ids stay 0.
        var old = before?.Lines.SingleOrDefault(x => (int)x["ID"] == detail);
        var oldLot = old == null ? 0 : I(old, "LotId");
        var oldMovement = old == null ? 0 : I(old, "LotHareketId");
        // The old movement is always removed before any new one is written, so saving a line again
        // leaves one movement rather than two.
        if (oldMovement > 0) await RemoveLotMovement(t, old!, ct);
        // Entry types (21, 26, 90) make their own lot cards. Types 22, 25 and 27 link to a card
        // the user chose.
        bool autoProduction = input.Type is 21 or 26 or 90;
        bool autoMaterial = input.Type is 22 or 25 or 27;
        // For example, type 26 on a lot-tracked material is tracked only when CreateLots is set,
        // and type 22 is tracked whenever the material has LotTakibi. A forced production lot
        // ignores both flags.
        bool lotTracked = forceProductionLot || (B(material, "LotTakibi") && (autoProduction ? input.CreateLots : autoMaterial));

        // Type 25 keeps a lot the user picked even when the rules above say the material is not
        // tracked.
        if (!lotTracked &&
            !(input.Type == 25 && line.LotId > 0))
        {
            // The row is unlinked from any card and movement before the possibly empty created
            // card is deleted.
            await Write(t, "BelgeDetaylari", "ID", detail, new Dictionary<string, object>
            {
                ["LotId"] = 0,
                ["LotHareketId"] = 0,
                ["LotYeniOlustu"] = false
            }, ct);
            // Detayda silinen yeni lot kartına bu fiş bağlı değilse boş lot kartı sessizce kalmasın.
            if (oldLot > 0 && old != null && B(old, "LotYeniOlustu"))
                await new LotDocumentGraphStore(db, t, context.Company, timeout, 3)
                    .DeleteEmptyCard(oldLot, new[] { detail }, ct);
            return;
        }

        int lot = line.LotId;
        Dictionary<string, object> created = null;
        if (autoProduction)
        {
            // On an entry type a lot id is accepted only if it is the card this same row already
            // had. Otherwise, for example a new line or another line's lot, the save is refused.
            if (lot > 0 && (old == null || lot != oldLot))
                throw new ArgumentException("Giriş fişinde lot otomatik oluşturulur; başka bir kalemin lotu kullanılamaz.");
            if (lot == 0)
            {
                var scope = new ErpNumberScope(context.Company, context.UserId, input.Department, 19, 1);
                ErpNumberOption option = null;
                // When a production lot number is forced and supplied, the template is skipped.
                // Option stays null, so neither the uniqueness check nor Consume runs for that
                // number.
                if (!forceProductionLot || string.IsNullOrEmpty(productionLotNumber))
                {
                    var options = await ErpNumbering.Read(db, t, scope, ct, true);
                    // The first standard template option with a non-empty preview supplies the lot
                    // number. Without one the save stops with a rule error.
                    option = options.FirstOrDefault(n => n.Mode == "standard" && n.Preview != "") ??
                             throw new CardRuleException("Lot numara şablonu (19/1) tanımlı değil.");
                }
                var lotNumber = option?.Preview ?? productionLotNumber;
                if (option != null)
                {
                    // UPDLOCK and HOLDLOCK keep the lock until the transaction ends, so another
                    // save cannot take the same number between this check and the insert.
                    var used = await Rows(t, "SELECT ID FROM dbo.TBL_DEPO_LOTURUNYERI WITH(UPDLOCK,HOLDLOCK) WHERE FIRMA=@company AND LOTNO=@no",
                        ct, ("@company", context.Company), ("@no", lotNumber));
                    if (used.Count > 0) throw new CardRuleException("Lot numarası kullanılıyor.");
                }
                // Without a customer an empty row is used, and it feeds both customer name columns
                // of the card.
                var customer = input.CustomerId > 0 ? await Lookup(t, "Cariler", "CariId", input.CustomerId, ct, true) : new Dictionary<string, object>();
                // The expiry date is set two years after the voucher date. The certificate date
                // falls back to the date part of the voucher date.
                created = new Dictionary<string, object>
                {
                    ["LOTNO"] = lotNumber,
                    ["ACIKLAMA"] = input.Type == 21 ? "Sayım Fazlası Fişinden Oluşan Lot" :
                        input.Type == 26 ? "Üretimden Giriş Fişinden Oluşan Lot" : "Devir Giriş Fişinden Oluşan Lot",
                    ["ANAMIKTAR"] = values["AnaMiktari"],
                    ["BIRIMMIKTARI"] = line.Quantity,
                    ["CARPAN"] = values["BrmCarpani"],
                    ["BELGENO"] = input.Number,
                    ["BELGETARIHI"] = input.Date,
                    ["BARKODBASIM"] = 0,
                    ["BLOKID"] = 0,
                    ["BOLUMID"] = 0,
                    ["CARIHESAP"] = S(customer, "Adi"),
                    ["URETIMSIPARISCARI"] = S(customer, "Adi"),
                    ["CIKANANAMIKTAR"] = 0,
                    ["DURUM"] = 1,
                    ["FIRMA"] = context.Company,
                    ["GIRENKULLANICI"] = context.UserName + " · Web App",
                    ["GIRENTERMINAL"] = "Web App",
                    ["HACIM"] = values.GetValueOrDefault("MiktarHacimDs"),
                    ["KALEMSIRANO"] = 1,
                    ["KAPANDI"] = false,
                    ["KATID"] = 0,
                    ["MalzemeID"] = line.MaterialId,
                    ["PERSONELADI"] = context.UserName + " · Web App",
                    ["SKTDATE"] = input.Date.AddYears(2),
                    ["TURU"] = 2,
                    ["URETIMNO"] = values["BelgeId"],
                    ["URETIMPARTINO"] = line.Batch,
                    ["URETIMTARIHI"] = input.Date,
                    ["URUNADI"] = S(material, "Adi"),
                    ["URUNKODU"] = S(material, "Kodu"),
                    ["SertifikaNo"] = line.Certificate,
                    ["SertifikaTarihi"] = line.CertificateDate ?? input.Date.Date
                };
                // The id returned by Write becomes the line's lot for the movement and row update
                // below.
                lot = await Write(t, "TBL_DEPO_LOTURUNYERI", "ID", 0, created, ct);
                // The previewed number is consumed only after the card is written, within the same
                // transaction.
                if (option != null)
                    await ErpNumbering.Consume(db, t, scope, "standard", option.Id, option.Preview, ct, false);
            }
        }
        else
        {
            // A non-entry line with no lot chosen is unlinked and gets no movement.
            if (lot <= 0)
            {
                await Write(t, "BelgeDetaylari", "ID", detail, new Dictionary<string, object>
                {
                    ["LotId"] = 0,
                    ["LotHareketId"] = 0,
                    ["LotYeniOlustu"] = false
                }, ct);
                return;
            }
        }

        // An existing card is loaded with the company and timeout. A missing card or a lot of
        // another material is rejected as access denied.
        var lotEnv = created ?? await LotStore.DocumentCard(db, t, lot, context.Company, timeout, ct)
            ?? throw new ErpAccessDeniedException();
        // A newly created card carries line.MaterialId, so this check only rejects a chosen card
        // of another material.
        if (I(lotEnv, "MalzemeID") != line.MaterialId) throw new ErpAccessDeniedException();
        // The movement repeats the row's main quantity and its entry or exit code, and points back
        // to the detail row and the voucher.
        var movement = await Write(t, "TBL_DEPO_LOTHAREKET", "ID", 0, new Dictionary<string, object>
        {
            ["ANAMIKTAR"] = values["AnaMiktari"],
            ["BelgeDetayId"] = detail,
            ["IlgiliFisId"] = values["BelgeId"],
            ["LOTNO"] = lotEnv["LOTNO"],
            ["LOTURUNYERIID"] = lot,
            ["Modul"] = 1,
            ["TARIH"] = input.Date,
            ["URUNKODU"] = S(lotEnv, "URUNKODU"),
            ["YUKLEMEFISTURU"] = 0,
            ["YUKLEMEID"] = 0,
            ["TUR"] = values["GirisCikisKodu"],
            ["EKACIKLAMA"] = input.Number + " Numaralı " + MaterialVoucherRules.Mode(input.Type).Title
        }, ct);
        // LotYeniOlustu is true only for entry types. On a later save that drops the lot, it lets
        // the clearing path delete the card if it is empty.
        await Write(t, "BelgeDetaylari", "ID", detail, new Dictionary<string, object>
        {
            ["LotId"] = lot,
            ["LotHareketId"] = movement,
            ["LotYeniOlustu"] = autoProduction
        }, ct);
    }

    /// <summary>
    /// Preview of a save's amounts, weights and total, worked out as SaveCore works them out;
    /// it runs without a transaction and writes nothing. With HidePrices only quantities and
    /// weights are returned.
    /// </summary>
    internal async Task<object> Calculate(MaterialVoucherEdit input, CancellationToken ct)
    {
        MaterialVoucherEditing.Validate(input);
        // The stored document is loaded only for an existing voucher, so ResolveUnit can see each
        // line's saved row.
        var before = input.Id > 0 ? await Snapshot(input.Id, null, ct) : null;
        bool hidden = B(policy, "HidePrices");
        var lines = new List<object>(); var weights = new List<MaterialVoucherWeight>(); var gross = new List<decimal>();
        foreach (var line in input.Lines)
        {
            var material = await Material(line.MaterialId, null, ct);
            var unit = await ResolveUnit(line, material, before?.Lines.SingleOrDefault(l => I(l, "ID") == line.Id), null, ct);
            // When PriceBasis is "currency", the amount works from the currency price and exchange
            // rate rather than the unit price.
            var erp = MaterialVoucherRules.Amount(new MaterialVoucherLineAmount(line.Quantity, unit.Factor, line.UnitPrice, line.ExchangeRate, line.CurrencyPrice, line.PriceBasis == "currency"));
            weights.Add(new MaterialVoucherWeight(line.Quantity, unit.Factor, N(material, "Brm1BrutKg"), N(material, "Brm1NetKg"), N(material, "Brm1Hacim")));
            gross.Add(erp.Gross);
            lines.Add(hidden ? new { id = line.Id, baseQuantity = DecimalText(erp.BaseQuantity) }
                : new { id = line.Id, baseQuantity = DecimalText(erp.BaseQuantity), unitPrice = DecimalText(erp.UnitPrice), gross = DecimalText(erp.Gross), currencyPrice = DecimalText(erp.CurrencyPrice), currencyTotal = DecimalText(erp.CurrencyTotal) });
        }
        // A policy flag chooses how unit volume and weight figures are summed into the totals.
        var total = MaterialVoucherRules.Weights(weights, B(policy, "BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen"));
        // HeaderTotal rounds the sum of line gross amounts to the policy's decimal places. Weights
        // and volume are returned even when prices are hidden.
        return new { lines, total = hidden ? null : DecimalText(MaterialVoucherRules.HeaderTotal(gross, I(policy, "Bicim_GenelToplamlarVirguldenSonrakiBasamak"))),
            grossWeight = DecimalText(total.Gross), netWeight = DecimalText(total.Net), volume = DecimalText(total.Volume) };
    }

    /// <summary>
    /// A line moved to another unit of its card keeps its main quantity: 2 boxes of 12 become 24
    /// pieces, and the unit prices follow the factor. With HidePrices no price is returned.
    /// </summary>
    internal async Task<object> ChangeUnit(MaterialVoucherUnitRequest input, CancellationToken ct)
    {
        var line = input?.Line ?? throw new ArgumentException("Birim satırı geçersiz.");
        var material = await Material(line.MaterialId, null, ct);
        var before = input.DocumentId > 0 ? await Snapshot(input.DocumentId, null, ct) : null;
        var old = await ResolveUnit(line, material, before?.Lines.SingleOrDefault(l => I(l, "ID") == line.Id), null, ct);
        // The target unit is looked up by sequence among the material's units. If no unit has that
        // sequence, the request is refused.
        var unit = InvoiceUnits.Read(material).SingleOrDefault(u => u.Sequence == input.UnitSequence) ?? throw new ArgumentException("Malzeme birimi bulunamadı.");
        // Prices move the other way: a box price of 120 with factor 12 becomes 120 / 12 × 1 = 10
        // per piece.
        var quantity = DecimalText(line.Quantity * old.Factor / unit.Factor);
        if (B(policy, "HidePrices")) return new { unitSequence = unit.Sequence, unitName = unit.Name, factor = DecimalText(unit.Factor), quantity };
        return new { unitSequence = unit.Sequence, unitName = unit.Name, factor = DecimalText(unit.Factor), quantity,
            unitPrice = DecimalText(line.UnitPrice / old.Factor * unit.Factor), currencyPrice = DecimalText(line.CurrencyPrice / old.Factor * unit.Factor) };
    }

    /// <summary>
    /// Shows a line's material stock before and after the line, in the material's first unit.
    /// </summary>
    public async Task<object> Stock(MaterialVoucherStockRequest request,
        CancellationToken ct)
    {
        var line = request?.Line ?? throw new ArgumentException("Stok satırı geçersiz.");
        var material = await Material(line.MaterialId, null, ct);
        var current = request.DocumentId > 0 ? await Snapshot(request.DocumentId, null, ct) : null;
        // The resolved unit gives the factor that turns the line quantity into the main unit.
        var invoice = await ResolveUnit(line, material, current?.Lines.SingleOrDefault(n => (int)n["ID"] == line.Id), null, ct);
        var stock = await StockSnapshot(line.MaterialId, request.Date,
            request.WarehouseId, request.TargetWarehouseId, request.DocumentId, request.Type, ct, true);
        // For example, 3 boxes with factor 12 move 36 in the main unit.
        decimal movement = line.Quantity * invoice.Factor;
        return new { materialCode = S(material, "Kodu"), materialName = S(material, "Adi"), unitName = S(material, "Brm1"),
            currentQuantity = DecimalText(stock.Previous),
            requestedQuantity = DecimalText(movement),
            resultQuantity = DecimalText(MaterialVoucherEditing.StockDisplayAfter(stock.Previous, movement, request.Type)),
            targetResultQuantity = stock.TargetPrevious == null ? null : DecimalText(stock.TargetPrevious.Value + movement),
            warehouses = stock.Warehouses };
    }
}
