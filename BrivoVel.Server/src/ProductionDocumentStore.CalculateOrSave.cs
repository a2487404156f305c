/*
 * Validates a production document, costs it, and in save mode writes it, all inside one
 * serializable transaction. Existing and copy-source documents are re-read and version-checked.
 * Then the department, product, recipe, optional work order and units are resolved, and each input
 * line is rebuilt with quantities, a price and stock figures. The lines feed the cost totals and a
 * calculationVersion fingerprint. With save false the transaction is rolled back and a preview is
 * returned. With save true the caller must send back the preview's fingerprint; the header, lines,
 * quality rows, vouchers and log are then written and committed, and any exception rolls
 * everything back.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class ProductionDocumentStore {
    /// <summary>
    /// Callers run this twice: first with save false to obtain calculationVersion, then with save
    /// true passing that value in input.CalculationVersion, otherwise the save fails with 409.
    /// </summary>
    public async Task<object> CalculateOrSave(ProductionDocumentWrite input, bool save, CancellationToken ct) {
        Scope(input.Scope);
        // Input shape is rejected before any database work: Id 0 means new and negatives are
        // invalid, the line count is capped at 10000, every line needs Id ≥ 0 and Values, and
        // NumberMode and PriceMode must be one of the listed literals.
        if (input.Id < 0 || input.Header == null || input.Lines == null || input.Quality == null || input.Quality.Any(r => r == null) ||
            input.Lines.Length > 10000 || input.Lines.Any(r => r == null || r.Id < 0 || r.Values == null) ||
            input.NumberMode is not ("manual" or "standard" or "dynamic") || input.PriceMode is not ("current" or "company" or "fifo" or "sale" or "last-purchase" or "last-sale" or "purchase")) throw new ArgumentException("Üretim girdilerini kontrol edin.");
        // Serializable isolation together with the HOLDLOCK hints below keeps every row read here
        // stable until commit or rollback, so a preview and its save see the same data unless
        // another writer commits in between.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try {
            // The panel check runs only when PanelCompletion is supplied; its result later
            // supplies the voucher serial and drives PanelCompleteSaved.
            var panelCheck = input.PanelCompletion == null ? null : await PanelCompletionCheck(input, tx, ct);
            var old = input.Id > 0 ? await Read(input.Id, tx, ct) : null;
            var copy = input.CopySourceId > 0 ? await Read(input.CopySourceId, tx, ct) : null;
            // Copying is allowed only for a new document, only from the exact source version the
            // client saw, and only from a source linked to a work order (IsEmriId > 0).
            if (copy != null && (input.Id > 0 || copy.Version != input.CopySourceVersion || I(copy.Header, "IsEmriId") <= 0))
                throw new CardRuleException("Kopya üretimin kaynağı değişti veya kopyalanamıyor. Yeniden açın.", 409);
            // Optimistic concurrency: a stale Version yields 409 instead of overwriting.
            if (old != null && old.Version != input.Version) throw new CardRuleException("Üretim veya bağlı kayıtlar değişti. Yeniden açın.", 409);
            if (old != null && I(old.Header, "IsEmriId") <= 0) throw new CardRuleException("Hızlı Üretim Kayıtları Düzenlenemez!", 409);
            // Keys not sent in input.Header keep their stored values, because the parsed input is
            // layered over a copy of the old header.
            var header = old == null ? new() : new Dictionary<string, object?>(old.Header);
            foreach (var x in ProductionDefinitions.Parse(ProductionDocuments.Header, input.Header)) header[x.Key] = x.Value;
            if (old != null && (old.Header.GetValueOrDefault("BilesenUretimi") is true) != input.Component) throw new ArgumentException("Üretim modu değiştirilemez.");
            // Once Durumu > 0, the work order and the target quantity and unit are frozen. The
            // comparison uses the merged header, so omitted keys count as unchanged.
            if (old != null && I(old.Header, "Durumu") > 0 &&
                (I(old.Header, "IsEmriId") != I(header, "IsEmriId") || N(old.Header, "Miktar") != N(header, "Miktar") || S(old.Header, "Brm") != S(header, "Brm") ||
                 I(old.Header, "BrmSira") != I(header, "BrmSira") || N(old.Header, "BrmCarpani") != N(header, "BrmCarpani")))
                throw new CardRuleException("Başlamış üretimin iş emri, hedef miktarı ve birimi değiştirilemez.", 409);
            var department = S(header, "BolumKodu");
            if (string.IsNullOrWhiteSpace(department) || !Department(department)) throw new ErpAccessDeniedException();
            // The department must resolve to exactly one row for this company; zero or several
            // matches are both rejected.
            var deps = await Rows(tx, "SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@c AND BolumKodu=@d", ct, ("@c", context.Company), ("@d", department));
            if (deps.Count != 1) throw new ArgumentException("Şb / Bölüm seçin.");
            var m = await Material(I(header, "MalzemeId"), tx, ct, false);
            var recipe = await Reference("UretimReceteleri", "ReceteId", I(header, "ReceteId"), tx, ct);
            if (I(recipe, "ReceteTuru") == 2) throw new ArgumentException("Maliyet reçetesi üretim için kullanılamaz.");
            // A shared recipe (OrtakRecete) must list the product in its link table; otherwise the
            // recipe's own MalzemeId must equal the product.
            if (recipe.GetValueOrDefault("OrtakRecete") is true) {
                var produced = await Rows(tx, "SELECT Id FROM dbo.UretimRecetesiTemelOrtakUretilecekMalzeme WITH(HOLDLOCK) WHERE TemelReceteId=@r AND UretilecekUrunId=@m", ct, ("@r", I(recipe, "ReceteId")), ("@m", I(m, "MalzemeId")));
                if (produced.Count == 0) throw new ArgumentException("Ürün ortak reçetede bulunmuyor.");
            } else if (I(recipe, "MalzemeId") != I(m, "MalzemeId")) throw new ArgumentException("Reçete ve üretilecek ürün uyuşmuyor.");
            var work = I(header, "IsEmriId") > 0 ? await Reference("UretimIsEmirleri", "IsEmriId", I(header, "IsEmriId"), tx, ct) : null;
            if (work != null && (I(work, "MalzemeId") != I(m, "MalzemeId") || I(work, "ReceteId") != I(recipe, "ReceteId"))) throw new ArgumentException("İş emri ürün ve reçetesi uyuşmuyor.");
            // A closed work order blocks a save only when it is newly attached, meaning it is not
            // the order already on the old document or on the copy source.
            if (save && work?.GetValueOrDefault("Kapatildi") is true &&
                (old == null || I(old.Header, "IsEmriId") != I(work, "IsEmriId")) &&
                (copy == null || I(copy.Header, "IsEmriId") != I(work, "IsEmriId"))) throw new CardRuleException("Kapatılmış iş emri yeni üretime aktarılamaz.", 409);
            if (input.Component && work != null) throw new ArgumentException("Bileşen üretimi iş emrine bağlanmaz.");
            // planned is the recipe base quantity that line ratios are scaled against: 100 for a
            // shared recipe, else the recipe Oran. It is replaced by the work order's AnaBrmOrani
            // while the document is new or still at Durumu 0, or by the matching shared-recipe
            // row's Oran.
            var planned = recipe.GetValueOrDefault("OrtakRecete") is true ? 100m : N(recipe, "Oran");
            if (work != null && (old == null || I(old.Header, "Durumu") == 0)) {
                planned = N(work, "AnaBrmOrani");
                if (work.GetValueOrDefault("OrtakRecete") is true) {
                    var common = await Rows(tx, "SELECT * FROM dbo.UretimRecetesiTemelOrtakUretilecekMalzeme WITH(HOLDLOCK) WHERE Id=@id AND TemelReceteId=@recipe AND UretilecekUrunId=@product",
                        ct, ("@id", I(work, "OrtakReceteKalemId")), ("@recipe", I(recipe, "ReceteId")), ("@product", I(m, "MalzemeId")));
                    var row = common.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                    planned = N(row, "Oran");
                }
            }
            // BrmSira 0 is treated as sequence 1, and a non-positive BrmCarpani is passed as null.
            // The resolved name, sequence and factor are written back so the header stores a
            // normalized unit.
            var selectedUnit = InvoiceUnits.Resolve(m, new(0, I(header, "MalzemeId"), S(header, "Brm"), N(header, "Miktar"), 0, 0, Array.Empty<decimal>(), "", I(header, "BrmSira") == 0 ? 1 : I(header, "BrmSira"), N(header, "BrmCarpani") > 0 ? N(header, "BrmCarpani") : (decimal?)null));
            header["Brm"] = selectedUnit.Name;
            header["BrmSira"] = selectedUnit.Sequence;
            header["BrmCarpani"] = selectedUnit.Factor;
            // Component production is always saved as completed (2); otherwise Durumu must be 0, 1
            // or 2.
            var state = input.Component ? 2 : I(header, "Durumu");
            if (state is < 0 or > 2) throw new ArgumentException("İşlem durumunu seçin.");
            DateTime date = header.GetValueOrDefault("Tarih") as DateTime? ?? throw new ArgumentException("Üretim tarihini seçin.");
            // The header warehouse always comes from the recipe's AmbarId, overwriting any value
            // the client sent.
            var warehouse = await Reference("MalzemeAmbarlari", "ID", I(recipe, "AmbarId"), tx, ct);
            header["AmbarId"] = I(warehouse, "ID");
            var recipeRows = await Rows(tx, "SELECT * FROM dbo.UretimReceteDetaylari WITH(HOLDLOCK) WHERE ReceteId=@id ORDER BY ID", ct, ("@id", I(recipe, "ReceteId")));
            // planned2 feeds costing and persistence, lineRows is the display copy returned to the
            // client, and ids detects repeated positive line ids.
            var planned2 = new List<PlannedLine>(); var lineRows = new List<Dictionary<string, object?>>(); HashSet<int> ids = new();
            foreach (var r in input.Lines) {
                if (r.Id > 0 && !ids.Add(r.Id)) throw new ArgumentException("Üretim satır kimliği yinelenmiş.");
                // A positive line id must belong to the old document. For a new document old is
                // null, so any positive id is denied.
                var old2 = r.Id <= 0 ? null : old?.Lines.SingleOrDefault(a => I(a, "ID") == r.Id) ?? throw new ErpAccessDeniedException();
                var values = old2 == null ? new Dictionary<string, object?>() : new(old2);
                foreach (var y in ProductionDefinitions.Parse(ProductionDocuments.Lines, r.Values)) values[y.Key] = y.Value;
                var material = await Material(I(values, "MalzemeId"), tx, ct, false);
                bool selectionChange = old2 == null && !r.ComponentSelection;
                // Applies to new, non-selection lines only. Because `and` binds tighter than `or`,
                // Turu values 0, 1, 2 and 9 pass, while negatives and other values above 2 fail.
                if (selectionChange &&
                    (material.GetValueOrDefault("Aktif") is not true || I(material, "Turu") is < 0 or > 2 and not 9)) throw new ArgumentException("Üretim malzemesinin türü veya kullanım durumu uygun değil.");
                if (r.ComponentSelection) {
                    // In component production, a selected material with Turu 0–2 that is not the
                    // product itself must have a component link for this company.
                    var allowed = !input.Component || I(material, "Turu") is < 0 or > 2 || I(material, "MalzemeId") == I(m, "MalzemeId");
                    if (!allowed && ((await Rows(tx, "SELECT TOP(1) x.Id FROM dbo.MalzemeBilesenBaglantiMiktar x JOIN dbo.MalzemeBilesenleri b ON b.Id=x.BilesenId WHERE x.MalzemeId=@m AND b.SirketKodu=@c", ct, ("@m", I(material, "MalzemeId")), ("@c", context.Company))).Count == 0)) throw new ErpAccessDeniedException();
                }
                if (recipeRows.Any(a => S(a, "SirketKodu") != "" && S(a, "SirketKodu") != context.Company)) throw new ErpAccessDeniedException();
                // A positive ReceteDetayId must match a row of this recipe; 0 leaves recipeRow
                // null.
                var recipeRow = I(values, "ReceteDetayId") <= 0 ? null : recipeRows.SingleOrDefault(a => I(a, "ID") == I(values, "ReceteDetayId")) ?? throw new ErpAccessDeniedException();
                var unit = InvoiceUnits.Resolve(material, new(0, I(values, "MalzemeId"), S(values, "Brm"), N(values, "Miktar"), 0, 0, Array.Empty<decimal>(), "", I(values, "BrmSira") == 0 ? 1 : I(values, "BrmSira"), N(values, "BrmCarpani") > 0 ? N(values, "BrmCarpani") : (decimal?)null));
                if (r.Scale) {
                    // The base target quantity is header Miktar × unit factor, scaled by the line
                    // Oran against planned. Miktar is replaced only when the result is positive.
                    // Scrap uses the line FireOran, or the recipe FireOrani when that is 0: scaled
                    // 50 at 2% gives FireMiktar 1.
                    var scaled = ProductionDocuments.Scale(N(header, "Miktar") * selectedUnit.Factor, N(values, "Oran"), planned);
                    if (scaled > 0) values["Miktar"] = scaled;
                    values["FireMiktar"] = scaled * (N(values, "FireOran") == 0 ? N(recipe, "FireOrani") : N(values, "FireOran")) / 100;
                }
                // Non-component lines may keep their own positive AmbarId; component lines always
                // use the recipe warehouse.
                var branch = await Reference("MalzemeAmbarlari", "ID", !input.Component && I(values, "AmbarId") > 0 ? I(values, "AmbarId") : I(warehouse, "ID"), tx, ct);
                values["AmbarId"] = I(branch, "ID");
                // AnaMiktari is the quantity in base units: 3 boxes with factor 12 give 36.
                values["Brm"] = unit.Name; values["BrmSira"] = unit.Sequence; values["BrmCarpani"] = unit.Factor; values["AnaMiktari"] = N(values, "Miktar") * unit.Factor;
                if (!context.CanPrices && r.Values.ContainsKey("FifoBrmMaliyet")) throw new ErpAccessDeniedException();
                // With PriceRows null every line uses PriceMode. Otherwise only lines whose
                // zero-based position (planned2.Count before adding) is listed use it, and the
                // others fall back to "current".
                var use = input.PriceRows == null || input.PriceRows.Contains(planned2.Count) ? input.PriceMode : "current";
                decimal price;
                // Under "current", an explicitly sent price or an existing line keeps
                // FifoBrmMaliyet, which for an existing line is the stored value unless it was
                // overridden.
                if (use == "current" && ((context.CanPrices && r.Values.ContainsKey("FifoBrmMaliyet")) || old2 != null))
                    price = N(values, "FifoBrmMaliyet");
                else if (use == "current" && input.Component && r.ComponentSelection)
                    price = await new ProductionStockReader(connection, context.Company, context.Access, new() { ["UretimMaliyetYontemi"] = 1 }, timeout, true).ProductionPrice(tx, material, S(branch, "AmbarKodu"), date, S(recipe, "BolumKodu"), ct);
                else {
                    price = await Price(tx, material, warehouse, recipe, recipeRow, date, use, input.Component, ct);
                    // Modes other than current and company return a per-base-unit price, so it is
                    // scaled to the line unit: 2 per piece × 12 gives 24 per box.
                    if (use != "current" && use != "company") price *= unit.Factor;
                }
                values["FifoBrmMaliyet"] = price;
                // Stock figures use the recipe warehouse and recipe department, not the line's own
                // warehouse.
                values["FifoFaturalar"] = await Stock.ProductionReferences(tx, I(material, "MalzemeId"), S(warehouse, "AmbarKodu"), S(recipe, "BolumKodu"), ct);
                values["MevcutStok"] = await Stock.ProductionStock(tx, I(material, "MalzemeId"), S(warehouse, "AmbarKodu"), S(recipe, "BolumKodu"), ct);
                values["ToplamRezerveStok"] = await Stock.ProductionReserved(tx, I(material, "MalzemeId"), I(warehouse, "ID"), S(recipe, "BolumKodu"), ct);
                // Free stock is on hand minus reserved: 100 − 30 gives 70.
                values["SonStok"] = N(values, "MevcutStok") - N(values, "ToplamRezerveStok");
                planned2.Add(new(r.Id, values, material, unit, branch, price));
                // The display row is copied here, so the later mutation of r.Values during saving
                // does not leak into the returned preview.
                var line = new Dictionary<string, object?>(values);
                line["Kodu"] = S(material, "Kodu"); line["Adi"] = S(material, "Adi");
                line["units"] = InvoiceUnits.Read(material);
                // The first barcode by ID for the line's unit sequence is used, or an empty string
                // if there is none.
                line["Barkod"] = (await Rows(tx, "SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WITH(HOLDLOCK) WHERE MalzemeId=@m AND BirimSira=@s ORDER BY ID", ct,
                    ("@m", I(material, "MalzemeId")), ("@s", unit.Sequence))).FirstOrDefault()?.GetValueOrDefault("Barkod") ?? string.Empty;
                if (input.Component) line["SatirToplamTutar"] = N(values, "Miktar") * price;
                // Users without CanPrices get rows with prices hidden, after the totals have
                // already been computed from real prices.
                if (!context.CanPrices) ProductionDocumentStore.HidePrices(line);
                lineRows.Add(line);
            }
            // Component production costs against the target Miktar; normal production costs
            // against the actual GercekMiktar.
            var finished = input.Component ? N(header, "Miktar") : N(header, "GercekMiktar");
            // Component documents zero the other-expense and profit rates but still apply labor.
            // Density cost is passed only when the recipe has Yogunluk.
            var calc = ProductionDocuments.Calculate(planned2.Select(r => new ProductionCostLine(N(r.Values, "Miktar"), N(r.Values, "FireMiktar"), r.Unit.Factor, r.Price)), finished,
                selectedUnit.Factor, N(recipe, "IscilikMasrafOrani"), input.Component ? 0 : N(recipe, "Diger1Oran"), input.Component ? 0 : N(recipe, "Diger2Oran"), input.Component ? 0 : N(recipe, "KarlilikOran"),
                recipe.GetValueOrDefault("Yogunluk") is null ? null : N(recipe, "Yogunluk"));
            var q=work==null?null:await QualityRows(work,tx,ct,true);
            // The fingerprint covers every costing input and result, including stock figures held
            // in the line values. Header keys are sorted ordinally so dictionary order cannot
            // change the hash.
            var calculationVersion = SectoralDefinitionStore.Version(new {
                    input.Version, CopyVersion = copy?.Version, planned,
                    Header = new SortedDictionary<string, object?>(header, StringComparer.Ordinal), recipe, work,
                    q, Lines = planned2.Select(r => new { Values = new SortedDictionary<string, object?>(r.Values, StringComparer.Ordinal), r.Unit }),
                    input.Component, input.OutputAtVoucherDate, input.CreateLot, calc });
            // Per-line weights and volume come from the material columns for the line's unit
            // sequence. When the policy flag is set, they come from Brm1 columns multiplied by the
            // unit factor instead: sequence 2, factor 12 reads Brm1BrutKg × 12 rather than
            // Brm2BrutKg.
            var metrics = ProductionRecipeMath.Calculate(false, 1, 1, planned2.Select(r => new RecipeMaterialAmount(N(r.Values, "Miktar"), r.Unit.Factor, 0, 0,
                N(r.Material, $"Brm{(context.Policy!.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true ? 1 : r.Unit.Sequence)}BrutKg") * (context.Policy.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true ? r.Unit.Factor : 1),
                N(r.Material, $"Brm{(context.Policy.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true ? 1 : r.Unit.Sequence)}NetKg") * (context.Policy.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true ? r.Unit.Factor : 1),
                N(r.Material, $"Brm{(context.Policy.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true ? 1 : r.Unit.Sequence)}Hacim") * (context.Policy.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true ? r.Unit.Factor : 1))).ToArray(), new(0, 0, 0, 0, 0, 0), 0, 0, 0, 1, 0, 0, 0);
            if (!save) {
                await tx.RollbackAsync(ct);
                // Totals are returned only to users with CanPrices. Unit totals sum Miktar per
                // unit name, in that unit.
                return new { lines = lineRows, calculationVersion, totals = context.CanPrices ? calc : null, metrics = new { metrics.GrossWeight, metrics.NetWeight, metrics.Volume }, units = planned2.GroupBy(r => r.Unit.Name).Select(g => new { unit = g.Key, quantity = g.Sum(r => N(r.Values, "Miktar")) }) };
            }
            if (calculationVersion != input.CalculationVersion)
                throw new CardRuleException("Üretim miktar, stok veya maliyet girdileri değişti. Toplamları yeniden hesaplayın.", 409);
            if (S(header, "No").Length > 16) throw new ArgumentException("Üretim numarası en fazla 16 karakter olabilir.");
            if (string.IsNullOrWhiteSpace(S(header, "No"))) throw new ArgumentException("Üretim numarasını girin.");
            // Finishing requires a nonzero finished quantity, which is Miktar or GercekMiktar
            // depending on mode.
            if (state == 2 && finished == 0) throw new ArgumentException("Tamamlanan üretimin gerçek miktarı sıfır olamaz.");
            // Only new documents re-check the product: it must be active with Turu 2 or 3, or Turu
            // 0 when the policy TicariMalzemelerdeUretilebilsin is true.
            if (old == null && (m.GetValueOrDefault("Aktif") is not true ||
                                 (I(m, "Turu") is not (2 or 3) && (I(m, "Turu") != 0 || context.Policy!.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is not true))))
                throw new ArgumentException("Üretilecek ürünün türü veya kullanım durumu uygun değil.");
            // The stock check runs only on completion and receives the client's warning
            // confirmation and the old document.
            if (state == 2) await CheckStock(tx, planned2, ct, input.StockWarningConfirmed, old);
            // UPDLOCK with HOLDLOCK reserves the number range until commit. Excluding the
            // document's own id lets an edit keep its number; a new document passes 0.
            var dup = await Rows(tx, "SELECT UretimId FROM dbo.Uretimler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND No=@no AND UretimId<>@id", ct, ("@c", context.Company), ("@no", S(header, "No")), ("@id", input.Id));
            if (dup.Count > 0) throw new CardRuleException("Bu numaralı üretim mevcut.", 409);
            // Number consumption happens only for new documents; edits keep their existing number.
            if (old == null) await ErpNumbering.Consume(connection, tx, new(context.Company, context.UserId, department, 9, 3), input.NumberMode, input.NumberTemplateId, S(header, "No"), ct);
            // Old vouchers are removed before rewriting; they are recreated below only if the
            // document is completed.
            if (old!=null)await RemoveVouchers(tx,old,ct);
            header["SirketKodu"] = context.Company; header["UrunAgaci"] = false; header["BilesenUretimi"] = input.Component; header["Durumu"] = state; header["IsEmriId"] = work == null ? 0 : I(work, "IsEmriId");
            header["AnaMiktari"] = N(header, "Miktar") * selectedUnit.Factor; header["GercekMiktar"] = finished;
            header["HammaddeTutari"] = calc.Material; header["IscilikTutari"] = calc.Labor; header["Masraf1Tutar"] = calc.Expense1; header["Masraf2Tutar"] = calc.Expense2;
            header["KarTutar"] = calc.Profit; header["ToplamTutar"] = calc.Total; header["BrmMaliyet"] = calc.Unit; header["YogunlukMaliyet"] = calc.Density;
            // `&&` binds tighter than `||`: the start date is set when entering state 1 without
            // one, and always for component production. It uses local server time.
            if (state == 1 && header.GetValueOrDefault("BaslangicTarihi") == null || input.Component) header["BaslangicTarihi"] = DateTime.Now;
            if (state == 2) header["BitisTarihi"] = DateTime.Now;
            // The key is removed so the header write takes its identity only from input.Id. The
            // returned id links the child rows.
            header.Remove("UretimId");
            int id = await Write(tx, "Uretimler", "UretimId", input.Id, header, ct);
            // Stored lines absent from the input are deleted, filtered by document and company.
            foreach (var r in old?.Lines ?? new List<Dictionary<string, object?>>()) {
                if (!planned2.Any(a => a.Id == I(r, "ID"))) await Exec(tx, "DELETE dbo.UretimDetaylari WHERE ID=@id AND UretimId=@u AND SirketKodu=@c", ct, ("@id", I(r, "ID")), ("@u", id), ("@c", context.Company));
            }
            foreach (var r in planned2) {
                var lot = r.Values;
                // Line ownership columns are forced here, so client values for UretimId,
                // SirketKodu, BolumKodu and Turu are ignored; new lines are written with r.Id 0.
                lot.Remove("ID"); lot["UretimId"] = id; lot["SirketKodu"] = context.Company; lot["BolumKodu"] = department; lot["Turu"] = 1;
                await Write(tx, "UretimDetaylari", "ID", r.Id, lot, ct);
            }
            await SaveQuality(tx, id, work == null ? 0 : I(work, "IsEmriId"), input.Quality, ct);
            // Vouchers are written only for completed documents, using the panel check's serial
            // when present.
            if (state == 2) await SaveVouchers(tx, id, header, recipe, m, warehouse, planned2, calc, input, ct, panelCheck?.Serial == null ? null : S(panelCheck.Serial, "SeriLotNo"));
            if (panelCheck != null) await PanelCompleteSaved(panelCheck, id, tx, ct);
            await Log(tx, id, old == null ? "Ekle" : "Düzenle", header, m, ct);
            await tx.CommitAsync(ct);
            return new { id };
        } catch (Exception) {
            // Rollback uses CancellationToken.None so a cancelled request still releases the
            // serializable locks before the original exception is rethrown.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
