/*
 * Records a production run against a product tree, or previews it without saving, inside one
 * serializable SQL transaction. Produce checks the input, the tree version and an optional work
 * order. It then builds each line's quantity, unit, warehouse, price and stock figures into two
 * lists that stay in step by index. A preview rolls back and returns these figures with a
 * fingerprint of them. Applying requires the same fingerprint, runs stock checks for completed
 * runs, then writes the header, detail rows, vouchers, numbering, tree stamp and business log
 * before committing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductTreeStore
{
    /// <summary>
    /// When apply is false, the result is the preview object. When apply is true, the result is
    /// only the new production id.
    /// </summary>
    internal async Task<object> Produce(int id, TreeProductionWrite input, bool apply, CancellationToken ct)
    {
        // These checks need no database access, so they run before the transaction opens. The line
        // count is capped at 10,000, null lines are rejected, and NumberMode must be one of the
        // three listed values.
        if (input.Scope != context.Scope || input.Header == null || input.Lines == null
         || input.Lines.Length > 10_000 || input.Lines.Any(r => r == null)
         || input.NumberMode is not ("manual" or "standard" or "dynamic"))
            throw new ArgumentException("Üretim bilgilerini kontrol edin.");
        // Serializable isolation keeps the tree, warehouse, stock and number rows read here locked
        // until the transaction ends. This keeps the figures used for the fingerprint and the
        // writes consistent.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var tree = await Raw(id, tx, ct);
            // The version is compared with the value the client received when it opened the
            // production. Any change to the tree since then gives a 409.
            if (SectoralDefinitionStore.Version(tree) != input.Version)
                throw new CardRuleException("Ürün ağacı değişti. Üretimi yeniden açın.", 409);
            // A WorkOrderId of 0 means the run is not tied to a work order. Only positive ids are
            // looked up.
            if (input.WorkOrderId < 0) throw new ArgumentException("İş emri seçimi geçersiz.");
            if (input.WorkOrderId > 0)
            {
                var order = await WorkOrderStore.Read(input.WorkOrderId, tx, ct);
                if (order.Version != input.WorkOrderVersion) throw new CardRuleException("İş emri değişti. Üretimi yeniden açın.", 409);
                // The order's Durumu is checked by TreeWorkOrderRules.DemandState against the
                // "complete" action.
                BrivoVel.Application.TreeWorkOrderRules.DemandState(
                    I(order.Header, "Durumu"), "complete");
                // A work order that belongs to a different tree is refused as an access error.
                if (I(order.Header, "UrunAgaciId") != id) throw new ErpAccessDeniedException();
            }
            var h = ProductionDefinitions.Parse(ProductTreeProduction.Header, input.Header);
            var state = I(h, "Durumu");
            // A run that completes a work order must itself have Durumu 2. Durumu values outside 0
            // to 2 are rejected on the next line.
            if (input.WorkOrderId > 0 && state != 2)
                throw new ArgumentException("İş emri tamamlama için üretim durumu Tamamlandı olmalıdır.");
            if (state is < 0 or > 2) throw new ArgumentException("Üretim işlem durumunu seçin.");
            var department = S(h, "BolumKodu");
            // The department must be set and, unless access is unrestricted, must be one of the
            // user's departments.
            if (string.IsNullOrWhiteSpace(department) || (!context.Access.Unrestricted && !context.Access.Departments.Contains(department)))
                throw new ErpAccessDeniedException();
            await Ref(tx, "Bolumler", "BolumKodu", department, ct);
            var main = await Material(I(tree.Header, "AnaMalzemeId"), tx, ct);
            // The header unit is resolved against the tree's main material. A BrmSira of 0 falls
            // back to 1, and a non-positive BrmCarpani is passed as null.
            InvoiceUnit unit = InvoiceUnits.Resolve(main, new InvoiceLineInput(0, I(main, "MalzemeId"), S(h, "Brm"),
                N(h, "Miktar"), 0, 0, [], "", I(h, "BrmSira") == 0 ? 1 : I(h, "BrmSira"),
                N(h, "BrmCarpani") > 0 ? N(h, "BrmCarpani") : null));
            if (state == 2 && N(h, "Miktar") == 0)
                throw new ArgumentException("Tamamlanan üretimin miktarı sıfır olamaz.");
            if (h.GetValueOrDefault("Tarih") is not DateTime date) throw new ArgumentException("Üretim tarihini seçin.");
            // The warehouse on the tree header must exist for the current company, otherwise the
            // call is treated as access denied.
            var warehouse = (await Rows(tx, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@c", ct,
                ("@id", I(tree.Header, "AmbarId")), ("@c", context.Company))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            // planned feeds the weight calculation and the saved rows. publicLines holds the
            // client-visible values per line, at the same index.
            var planned = new List<(TreeProductionLine Line, Dictionary<string, object> Material, InvoiceUnit Unit, Dictionary<string, object> Warehouse, decimal Price)>();
            var publicLines = new List<Dictionary<string, object>>();
            decimal materialTotal = 0, expenseTotal = 0;
            foreach (var current in input.Lines)
            {
                var line = current;
                // The quantity and waste of a scaled line are recomputed from the matching tree
                // line. Waste comes from BrutMiktar minus NetMiktar, and expense lines get zero
                // waste. A zero AnaMiktar on the tree is refused before Scale is called.
                if (line.ScaleFromTree)
                {
                    var source = tree.Lines.SingleOrDefault(r => I(r, "Id") == line.SourceLineId && I(r, "MalzemeId") == line.MaterialId)
                        ?? throw new ErpAccessDeniedException();
                    if (N(tree.Header, "AnaMiktar") == 0)
                        throw new CardRuleException("Kaynak ürün ağacının ana miktarı sıfır; otomatik ölçekleme yapılamıyor.", 409);
                    line = line with
                    {
                        Quantity = ProductTreeProduction.Scale(N(tree.Header, "AnaMiktar"), N(h, "Miktar"), unit.Factor, N(source, "BrutMiktar")),
                        Waste = line.Expense ? 0m : ProductTreeProduction.Scale(N(tree.Header, "AnaMiktar"), N(h, "Miktar"), unit.Factor,
                            N(source, "BrutMiktar") - N(source, "NetMiktar"))
                    };
                }
                var material = await Material(line.MaterialId, tx, ct);
                // A line that names a source must match a tree line on both Id and MalzemeId and
                // keep its expense flag. Material lines with no source cannot use Turu 4, 5 or 6.
                if (line.SourceLineId > 0)
                {
                    var source = tree.Lines.SingleOrDefault(r => I(r, "Id") == line.SourceLineId && I(r, "MalzemeId") == line.MaterialId)
                        ?? throw new ErpAccessDeniedException();
                    if ((source.GetValueOrDefault("HizmetKalemi") is true) != line.Expense)
                        throw new ArgumentException("Kaynak kalemin malzeme/gider türü değiştirilemez.");
                }
                else if (!line.Expense && I(material, "Turu") is 4 or 5 or 6)
                    throw new ArgumentException("Bu tür üretim malzemesi olarak seçilemez.");
                var u = InvoiceUnits.Resolve(material, new InvoiceLineInput(0, line.MaterialId, line.Unit,
                    line.Quantity, 0, 0, [], "", line.Sequence, line.Factor));
                // A WarehouseId of 0 on the line falls back to the tree header's warehouse.
                var warehouses = await Rows(tx, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@c", ct,
                    ("@id", line.WarehouseId > 0 ? line.WarehouseId : I(tree.Header, "AmbarId")), ("@c", context.Company));
                var w = warehouses.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                if (line.Expense && I(material, "Turu") != 4) throw new ArgumentException("Üretim gideri için hizmet seçin.");
                decimal price;
                // Only users who can see prices may send an expense price. Otherwise the price
                // comes from the matching service line's HizmetFiyat, and an expense with no such
                // line is denied. Expense totals are price × quantity, with no unit factor.
                if (line.Expense)
                {
                    var source = tree.Lines.SingleOrDefault(r => I(r, "Id") == line.SourceLineId && I(r, "MalzemeId") == line.MaterialId
                        && r.GetValueOrDefault("HizmetKalemi") is true);
                    if (!context.CanPrices && line.Price.HasValue) throw new ErpAccessDeniedException();
                    price = context.CanPrices && line.Price.HasValue ? line.Price.Value
                        : source == null ? throw new ErpAccessDeniedException()
                        : N(source, "HizmetFiyat");
                    expenseTotal += price * line.Quantity;
                }
                else
                {
                    // The material cost includes waste and converts to the main unit. For example,
                    // price 2, quantity 5, waste 1 and factor 12 give 2 × 6 × 12 = 144.
                    price = await ProductionPrice(tx, material, S(w, "AmbarKodu"), date, S(tree.Header, "BolumKodu"), ct);
                    materialTotal += price * (line.Quantity + line.Waste) * u.Factor;
                }
                planned.Add((line, material, u, w, price));
                var pub = new Dictionary<string, object> { ["materialId"] = line.MaterialId, ["quantity"] = line.Quantity, ["waste"] = line.Waste };
                var stock = await ProductionStock(tx, line.MaterialId, S(w, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                pub["stock"] = stock;
                // Expense lines reserve no stock, so for them available equals stock.
                pub["reserved"] = line.Expense ? 0 : await ProductionReserved(tx, line.MaterialId, I(w, "ID"), S(tree.Header, "BolumKodu"), ct);
                pub["available"] = N(pub, "stock") - N(pub, "reserved");
                // References, price and line total are exposed only to users who can see prices.
                if (context.CanPrices)
                {
                    pub["references"] = line.Expense ? "" : await ProductionReferences(tx, line.MaterialId, S(w, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                    pub["price"] = price; pub["total"] = line.Expense ? price * line.Quantity : price * (line.Quantity + line.Waste) * u.Factor;
                }
                publicLines.Add(pub);
            }
            var total = materialTotal + expenseTotal;
            // The fingerprint covers the input version, the parsed header, every planned line with
            // its resolved warehouse, and the public stock and price figures. A change in any of
            // these between preview and apply makes it differ.
            var calculationVersion = SectoralDefinitionStore.Version(new
            {
                current = input.Version,
                h,
                lines = planned.Select(r => new { r.Line, r.Unit, r.Price, WarehouseId = I(r.Warehouse, "ID") }),
                publicLines
            });
            var measurement = BrivoVel.Application.ProductionRecipeMath.Calculate(false, 1m,
                1m, planned.Where(r => !r.Line.Expense).Select(r =>
                {
                    // With MainUnitWeights, the Brm1 columns are scaled by the line factor. For
                    // example, a Brm1BrutKg of 0.5 with factor 12 gives 6. Otherwise the columns
                    // for the line's own unit sequence are used unscaled.
                    var order = context.MainUnitWeights ? 1 : r.Unit.Sequence;
                    var factor = context.MainUnitWeights ? r.Unit.Factor : 1m;
                    return new BrivoVel.Application.RecipeMaterialAmount(r.Line.Quantity,
                        r.Unit.Factor, 0m, 0m, N(r.Material, $"Brm{order}BrutKg") * factor,
                        N(r.Material, $"Brm{order}NetKg") * factor, N(r.Material, $"Brm{order}Hacim") * factor);
                }).ToArray(), new BrivoVel.Application.RecipeChargeRates(0m, 0m, 0m, 0m, 0m, 0m), 0m,
                0m, 0m, 1m, 0m, 0m, 0m);
            // Apply is refused unless the client returns the fingerprint from its last preview, so
            // nothing is saved on figures the user has not seen.
            if (apply && calculationVersion != input.CalculationVersion)
                throw new CardRuleException("Üretim miktar, stok veya maliyet girdileri değişti. Toplamları yeniden hesaplayın.", 409);
            if (!apply)
            {
                // The preview writes nothing and rolls back at once. Delivery units group material
                // lines by unit name and sum their entered quantities, without factors.
                await tx.RollbackAsync(ct);
                return new { Lines = publicLines, CalculationVersion = calculationVersion,
                    Weights = new
                    {
                        GrossWeight = measurement.GrossWeight,
                        NetWeight = measurement.NetWeight,
                        Volume = measurement.Volume
                    },
                    DeliveryUnits = planned.Where(r => !r.Line.Expense).GroupBy(r => r.Unit.Name)
                        .Select(g => new { Name = g.Key, Quantity = g.Sum(r => r.Line.Quantity) }),
                    Totals = context.CanPrices ? new
                    {
                        MaterialTotal = materialTotal,
                        ExpenseTotal = expenseTotal,
                        Total = total,
                        UnitCost = N(h, "Miktar") == 0 ? 0 : total / N(h, "Miktar")
                    } : null };
            }
            if (state == 2)
            {
                var warnings = new List<InvoiceStockIssue>();
                // Stock is checked only when Durumu is 2. Lines are grouped by material and
                // warehouse so that several lines for one pair are checked against their combined
                // demand. Materials flagged SeriNegatifSeviyeIzinli are skipped.
                foreach (var group in planned.Where(r => !r.Line.Expense && r.Material.GetValueOrDefault("SeriNegatifSeviyeIzinli") is not true).GroupBy(r => (r.Line.MaterialId, I(r.Warehouse, "ID"))))
                {
                    var parameters = await Rows(tx, "SELECT * FROM dbo.MalzemeAmbarParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@m AND AmbarId=@w",
                        ct, ("@m", group.Key.MaterialId), ("@w", group.Key.Item2));
                    // More than one parameter row gives a 409. No row gives an empty dictionary,
                    // so the rule inputs read from it are taken from that empty dictionary.
                    if (parameters.Count > 1) throw new CardRuleException("Malzeme/ambar stok parametresi yinelenmiş.", 409);
                    var stock = parameters.SingleOrDefault() ?? [];
                    var available = await ProductionStock(tx, group.Key.MaterialId, S(group.First().Warehouse, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                    // Demand is counted in the main unit, including waste. Math.Max then clamps it
                    // so it is never below zero.
                    var quantity = group.Sum(r => (r.Line.Quantity + r.Line.Waste) * r.Unit.Factor);
                    var reserved = await ProductionSalesReservations(tx, group.Key.MaterialId, S(group.First().Warehouse, "AmbarKodu"), ct);
                    warnings.AddRange(InvoiceStockRules.Check(available, Math.Max(0, quantity), reserved,
                            I(stock, "NegatifSeviyeDurumu"), I(stock, "GuvenliStokDurum"), N(stock, "GuvenliStok"))
                        .Select(issue => InvoiceStockRules.Describe(issue, S(group.First().Material, "Kodu"),
                            S(group.First().Material, "Adi"), available, quantity, reserved, N(stock, "GuvenliStok"))));
                }
                // Blocking issues always stop the save. Non-blocking ones stop it only until the
                // client sets StockWarningConfirmed.
                if (warnings.Any(w => w.Blocking) || (warnings.Count > 0 && !input.StockWarningConfirmed))
                    throw new CardRuleException("Stok kontrolü: " + (warnings.Any(w => w.Blocking) ? "Kayıt durduruldu." : "Onay gerekiyor.") + "\n" + string.Join("\n", warnings.Select(w => w.Message)), 409);
            }
            // The duplicate-number check takes update and range locks, so a concurrent insert of
            // the same number waits for this transaction.
            if ((await Rows(tx, "SELECT UretimId FROM dbo.Uretimler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@no", ct,
                ("@c", context.Company), ("@no", S(h, "No")))).Count > 0)
                throw new CardRuleException("Bu numaralı üretim mevcut.", 409);
            // Numbering is consumed only after the number is known to be free, and on the same
            // transaction as the writes that follow.
            await ErpNumbering.Consume(connection, tx, new ErpNumberScope(context.Company, context.UserId, department, 9, 3),
                input.NumberMode, input.NumberTemplateId, S(h, "No"), ct);
            var now = DateTime.Now;
            // Server-derived values overwrite whatever the client sent in these header fields. For
            // example, Miktar 5 with factor 12 stores AnaMiktari 60.
            h["SirketKodu"] = context.Company; h["UrunAgaci"] = true; h["UrunAgaciId"] = id;
            h["MalzemeId"] = I(main, "MalzemeId"); h["AmbarId"] = I(warehouse, "ID"); h["IsEmriId"] = input.WorkOrderId;
            h["Brm"] = unit.Name; h["BrmSira"] = unit.Sequence; h["BrmCarpani"] = unit.Factor;
            h["AnaMiktari"] = N(h, "Miktar") * unit.Factor; h["HammaddeTutari"] = materialTotal;
            h["IscilikTutari"] = expenseTotal; h["ToplamTutar"] = total;
            h["BrmMaliyet"] = N(h, "Miktar") == 0 ? 0 : total / N(h, "Miktar");
            // The start date is stamped for Durumu 1 and the end date for Durumu 2, both from the
            // server clock.
            if (state == 1) h["BaslangicTarihi"] = now;
            if (state == 2) h["BitisTarihi"] = now;
            // A missing work order version is passed as an empty string.
            if (input.WorkOrderId > 0)
                await WorkOrderStore.Complete(input.WorkOrderId, input.WorkOrderVersion ?? "", id, tx, ct);
            // Key 0 makes ProductionWrite insert a new row. The returned id links every detail row
            // below.
            var production = await ProductionWrite(tx, "Uretimler", "UretimId", 0, h, ct);
            foreach (var entry in planned)
            {
                var (line, _, itemUnit, w, price) = entry;
                var small = new Dictionary<string, object> { ["UretimId"] = production, ["SirketKodu"] = context.Company,
                    ["BolumKodu"] = department, ["Turu"] = 1, ["MalzemeId"] = line.MaterialId, ["Miktar"] = line.Quantity,
                    ["Brm"] = itemUnit.Name, ["BrmSira"] = itemUnit.Sequence, ["BrmCarpani"] = itemUnit.Factor,
                    ["AnaMiktari"] = line.Quantity * itemUnit.Factor, ["AmbarId"] = I(w, "ID"), ["Aciklama"] = line.Description };
                // Expense lines go to UretimDetaylariMasraflar. Material lines go to
                // UretimDetaylari with waste, share and stock snapshots.
                if (line.Expense)
                {
                    small["BirimFiyat"] = price; small["Tutar"] = price * line.Quantity;
                    await ProductionWrite(tx, "UretimDetaylariMasraflar", "ID", 0, small, ct);
                }
                else
                {
                    // FireOran is waste as a percentage of quantity, so 1 on 10 gives 10. Oran is
                    // the line's main-unit share of the header quantity, so 30 × 1 against 60
                    // gives 50.
                    small["FireMiktar"] = line.Waste; small["FireOran"] = line.Quantity == 0 ? 0 : (line.Waste / line.Quantity * 100);
                    small["Oran"] = N(h, "AnaMiktari") == 0 ? 0 : (line.Quantity * itemUnit.Factor / N(h, "AnaMiktari") * 100);
                    small["FifoBrmMaliyet"] = price;
                    // Both lists gained one entry per loop pass, so the index in planned finds
                    // this line's public figures.
                    var meta = publicLines[planned.IndexOf(entry)];
                    // References were cached only for users who can see prices. For other users
                    // they are fetched again here.
                    small["FifoFaturalar"] = meta.GetValueOrDefault("references") ?? await ProductionReferences(tx, line.MaterialId, S(w, "AmbarKodu"), S(tree.Header, "BolumKodu"), ct);
                    small["MevcutStok"] = meta["stock"]; small["ToplamRezerveStok"] = meta["reserved"]; small["SonStok"] = meta["available"];
                    await ProductionWrite(tx, "UretimDetaylari", "ID", 0, small, ct);
                }
            }
            // Stock vouchers are written only for completed runs, after the header and detail rows
            // exist.
            if (state == 2)
                await ProductionVouchers(tx, production, h, warehouse, planned, input.OutputAtVoucherDate, ct);
            await Write(tx, "UrunAgaclari", id, new() { ["Degistiren"] = context.Login,
                ["DegistirenAdiSoyadi"] = context.Name + " · Web App", ["DegistirmeTarihi"] = now }, ct);
            await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.Name, 9, 3,
                production, "Ürün Ağacı Üretimi Ekle", true, ct, false, null,
                ErpBusinessLog.Document(date, S(h, "No"), "Ürün Ağacı Üretimi", total, null, null, null, S(h, "Aciklama"), "Tutar TRY"));
            // Commit releases every lock taken above. The catch rolls back with
            // CancellationToken.None so a cancelled request still undoes its writes.
            await tx.CommitAsync(ct);
            return new { ProductionId = production };
        }
        catch { await tx.RollbackAsync(CancellationToken.None); throw; }
    }
}
