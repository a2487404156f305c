/*
 * Validates a quote editor submission inside the caller's SQL transaction and turns it into the
 * rows to write: one header dictionary, one dictionary per kept line, and the computed amounts.
 * Session, access, version and reference checks run first and throw before anything is built;
 * lookups use HOLDLOCK so the rows they read stay locked until the transaction ends. When editing,
 * the original quote is the profile; when copying, the copy source is. Many checks are skipped
 * when a value equals what the profile already stores, so an unchanged but now inactive or unknown
 * reference can still be saved. Material cards, adjusted lines and amounts then feed a second pass
 * that builds line rows and sums weight, volume and stock cost.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;

internal sealed partial class QuoteEditorStore
{
    /// <summary>
    /// Returns a Prepared record holding the adjusted input, the original graph, the amounts, the
    /// line rows and the header. The saving flag is passed to QuoteEditorRules.Validate, and only
    /// the currency-mismatch confirmation at the line loop depends on it.
    /// </summary>
    public async Task<Prepared> Prepare(QuoteEditorInput input, SqlTransaction t, bool saving, CancellationToken ct)
    {
        QuoteEditorRules.Validate(input, saving);
        // A quote opened under another kind or scope is refused with 409 so the client reopens it.
        if (input.Kind != definition.Kind || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Teklifi yeniden açın.", 409);
        if (!actor.Admin && actor.UserOptions.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        // For restricted users the department must be allowed, and a non-empty authorization code
        // must be in their codes; an empty code passes this check.
        if (!actor.Access.Unrestricted && (!actor.Access.Departments.Contains(input.Department) || input.AuthorizationCode != "" && !actor.Access.Codes.Contains(input.AuthorizationCode))) throw new ErpAccessDeniedException();
        // Id greater than zero means an existing quote is being edited; its graph supplies the
        // Version used for optimistic concurrency.
        QuoteEditorGraph? original = input.Id > 0 ? await Graph(input.Id, t, ct) : null;
        if (original is not null && input.Version != original.Version) throw new CardRuleException("Teklif veya kalemleri başka bir oturumda değişti. Yeniden açın.", 409);
        QuoteEditorGraph? copied = null;
        if (input.CopyFromId > 0)
        {
            // Copy sources get the same version check as edited quotes, against CopyVersion.
            copied = await Graph(input.CopyFromId, t, ct);
            if (copied.Version != input.CopyVersion) throw new CardRuleException("Kopyalanan teklif değişti. Kopyalamayı yeniden başlatın.", 409);
        }
        // Matches an input line to a stored line by QuoteEditorRules.LineId; new lines and copies
        // yield null, and SingleOrDefault throws if two stored lines share a key.
        Dictionary<string, object?>? Stored(QuoteEditorLine line) => original?.Lines.SingleOrDefault(o => QuoteEditorRules.LineId(o) == line.Key);
        var profile = original ?? copied;
        if (input.Lines.Any(l => l.Value.ExporterReferenceId != 0)) throw new ErpAccessDeniedException();
        if (input.Lines.Any(l => l.Value.ImporterReferenceId != 0)) throw new ErpAccessDeniedException();
        if (original is not null)
        {
            // Original lines whose KiralikMaas is zero must match RemovedLineIds exactly, ignoring
            // order and treating null as empty: stored IDs {7,3} pass with [3,7] and fail with
            // [3].
            var old = original.Lines.Where(o => N(o, "KiralikMaas") == 0).ToArray();
            if (!old.Select(o => (int)N(o, "ID")).Order().SequenceEqual((input.RemovedLineIds ?? []).Order())) throw new CardRuleException("Kaldırılan kalemler değişti. Teklifi yeniden açın.", 409);
            // Each of those lines must pass DemandUnlinked before the edit can proceed.
            foreach (var o in old) await DemandUnlinked(o, t, ct);
        }
        if ((await Rows(t, "SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department", ct, ("@department", input.Department))).Count != 1) throw new ErpAccessDeniedException();
        // The header warehouse row also serves any line whose WarehouseId is zero.
        var warehouse = (await Rows(t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", ct, ("@id", input.WarehouseId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (actor.CompanyOptions.GetValueOrDefault("TeklifCarisizKayitEdilmesin") is true && input.CustomerId == 0) throw new CardRuleException("Cari hesap seçilmeden teklif kaydedilemez.", 400);
        // The 16-character limit applies only to a new or changed number, so an existing longer
        // number kept as is still passes.
        if (actor.CompanyOptions.GetValueOrDefault("TumBelgelerdeNo16KarekterIleSinirla") is true && input.Number.Length > 16 && (original is null || S(original.Header, "No") != input.Number)) throw new CardRuleException("Fiş No en fazla 16 karakter olabilir.", 400);
        if (input.CustomerId > 0)
        {
            var account = await Cards.Reference(true, input.CustomerId, t, false, ct);
            // An inactive customer is accepted only if the profile header already used the same
            // CariId.
            if (account.GetValueOrDefault("Aktif") is false && (profile is null || N(profile.Header, "CariId") != input.CustomerId)) throw new CardRuleException("Cari hesap aktif değil.", 400);
            // A locked account currency rejects a different input type unless the header currency
            // is being preserved for the same customer, or the profile has the same customer with
            // the same type: locked 2, input 1, profile CariId equal and DovizTuru 1 passes.
            if (account.GetValueOrDefault("DovizTuruKilitli") is true && N(account, "DovizTuru") > 0m && input.Currency.Type != N(account, "DovizTuru") && (!input.PreserveStoredHeaderCurrency || profile is null || N(profile.Header, "CariId") != input.CustomerId) && (profile is null || N(profile.Header, "CariId") != input.CustomerId || N(profile.Header, "DovizTuru") != input.Currency.Type)) throw new CardRuleException("Cari hesabın döviz türü kilitli. Cari döviz türünü kullanın.", 400);
        }
        // The branch is queried only when it is new or the customer changed; branches with a null
        // or empty company code also match.
        if (input.ShippingBranchId > 0 && (profile is null || N(profile.Header, "CariSubeId") != input.ShippingBranchId || N(profile.Header, "CariId") != input.CustomerId) && (await Rows(t, "SELECT CariSubeId FROM dbo.CariSube WITH(HOLDLOCK) WHERE CariSubeId=@id AND CariId=@customer AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='')", ct, ("@id", input.ShippingBranchId), ("@customer", input.CustomerId)).ContinueWith(r => r.Result.Count)) is not 1) throw new ErpAccessDeniedException();
        // definition.Type 2 reads one option key and any other type reads the other; either makes
        // a salesperson mandatory.
        if (actor.CompanyOptions.GetValueOrDefault(definition.Type == 2 ? "BelgelerdePlasiyerSecimiZorunlu" : "AlisBelgelerindePlasiyerZorunlu") is true && input.SalespersonId == 0) throw new CardRuleException("Satış Tems(Plasiyer) seçimi zorunludur.", 400);
        // An inactive salesperson still matches when it is the one the original header stored
        // (@old).
        if (input.SalespersonId > 0 && (profile is null || N(profile.Header, "PlasiyerId") != input.SalespersonId) && (await Rows(t, "SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company AND PlasiyerId=@id AND (ISNULL(Aktif,1)=1 OR PlasiyerId=@old)", ct, ("@old", original is null ? 0m : N(original.Header, "PlasiyerId")), ("@id", input.SalespersonId)).ContinueWith(r => r.Result.Count)) is not 1) throw new ErpAccessDeniedException();
        // Any lock row for module -1 or 14 whose range covers the quote date blocks the quote.
        if ((await Rows(t, "SELECT KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,14) AND Baslangic<=@date AND Bitis>=@date", ct, ("@date", input.Date))).Count > 0) throw new CardRuleException("İlgili tarih kilitlenmiş; teklif kaydedilemez.", 400);
        // Preserving the header currency is allowed only when the profile header holds an invalid
        // stored currency and the input repeats its readable form exactly.
        if (input.PreserveStoredHeaderCurrency && (profile is null || !InvalidStoredHeaderCurrency(profile.Header) || input.Currency != ReadableCurrency(profile.Header, true))) throw new ArgumentException("Korunacak eski teklif döviz bilgisi bulunamadı.");
        // Checks each distinct currency type used by any line, with the header type as fallback
        // and always included.
        foreach (int type in input.Lines.Select(l => l.Value.Currency?.Type ?? input.Currency.Type).Append(input.Currency.Type).Distinct())
        {
            if ((await Rows(t, "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@type", ct, ("@type", type))).Count == 1) continue;
            // An unknown type passes for the header only if preservation is on, the header does
            // not use it, or type and rate equal the profile's.
            bool headerKept = input.PreserveStoredHeaderCurrency || input.Currency.Type != type || profile is not null && (decimal)input.Currency.Type == N(profile.Header, "DovizTuru") && input.Currency.Rate == N(profile.Header, "DovizKuru");
            // Every line using the unknown type must be a stored line with the same type and rate,
            // so a new line with an unknown type always fails.
            bool linesKept = input.Lines.Where(l => (l.Value.Currency ?? input.Currency).Type == type).All(l => Stored(l) is { } o && N(o, "DovizTuru") == type && N(o, "DovizKuru") == (l.Value.Currency ?? input.Currency).Rate);
            if (!headerKept || !linesKept) throw new CardRuleException("Döviz türü bulunamadı. Yeni döviz bilgisi için desteklenen bir tür seçin; mevcut değişmeyen değer korunabilir.", 400);
        }
        // Caches one material card per MaterialId; the second loop reads it again for weights and
        // serial tracking.
        var materials = new Dictionary<int, Dictionary<string, object?>>();
        var materialLines = new List<QuoteEditorLine>();
        foreach (var candidate in input.Lines)
        {
            var line = candidate.Value;
            if (!materials.TryGetValue(line.MaterialId, out var m)) materials[line.MaterialId] = m = await Cards.Reference(false, line.MaterialId, t, false, ct);
            var existing = Stored(candidate);
            // An inactive material is allowed only on a stored line that already had it; Turu 5 is
            // refused in every case.
            if (m.GetValueOrDefault("Aktif") is false && (existing is null || N(existing, "MalzemeId") != line.MaterialId) || N(m, "Turu") == 5) throw new CardRuleException(S(m, "Kodu") + " malzemesi kullanıma kapalı veya teklif için geçersiz.", 400);
            // Unit resolution runs only for new lines or a changed material, unit, sequence or
            // factor; its return value is not used here.
            if (existing is null || N(existing, "MalzemeId") != line.MaterialId || S(existing, "Brm") != line.Unit || N(existing, "BrmSira") != line.UnitSequence || N(existing, "BrmCarpani") != line.UnitFactor)
                InvoiceUnits.Resolve(m, new InvoiceLineInput(0, line.MaterialId, line.Unit, line.Quantity, line.Price, line.Vat, line.Discounts, "", line.UnitSequence, line.UnitFactor));
            // A measured quantity replaces the entered one; KesimTipi defaults to 3 when the card
            // has no value.
            if (candidate.CalculateFromMeasurements && m.GetValueOrDefault("OlcuMiktarHesaplasin") is true && m.GetValueOrDefault("OlcuDensity_kg_m3") is not null && line.Measurements is not null)
                line = line with { Quantity = QuoteEditorRules.MeasuredQuantity(line.Measurements, N(m, "OlcuDensity_kg_m3"), m.GetValueOrDefault("KesimTipi") is null ? 3 : (int)N(m, "KesimTipi"), (int)N(m, "OlcuMiktarDonusumTuru")) };
            // Under this company option, lines in the header's foreign type (above 1) take the
            // header currency, and a missing ForeignPrice comes from the line's prior rate: Price
            // 350 at rate 35 gives 10.
            if (!input.PreserveStoredHeaderCurrency && actor.CompanyOptions.GetValueOrDefault("GenelDovizKuruSatirlardadaKullanilsinGuncellensin") is true && (line.Currency ?? input.Currency).Type == input.Currency.Type && input.Currency.Type > 1)
                line = line with { Currency = input.Currency, PriceMode = "currency", ForeignPrice = line.ForeignPrice ?? line.Price / (line.Currency ?? input.Currency).Rate };
            materialLines.Add(candidate with { Value = line });
        }
        // Later steps, including Calculate and the returned Prepared, see the adjusted lines.
        input = input with { Lines = materialLines.ToArray() };
        var amounts = QuoteEditorRules.Calculate(input, VatIncluded, QuoteCalculationProfile.ModernQuote);
        if (profile is not null)
        {
            // Lines whose financial input is unchanged keep their stored amounts, and the totals
            // are summarized again from the mixed set.
            for (int i = 0; i < input.Lines.Length; i++) if (Stored(input.Lines[i]) is { } o && SameFinancialInput(input.Lines[i], input.Currency, o)) amounts.Lines[i] = new OrderLineAmounts(N(o, "Brut"), N(o, "IskTutari"), N(o, "Net"), N(o, "Kdv"), N(o, "TevfikatTutar"), N(o, "GenelTutar"), N(o, "BrmFiyati"), N(o, "DovizBirimFiyat"), N(o, "DovizGenelTutar"), null);
            amounts = QuoteEditorRules.Summarize(input.Currency, amounts.Lines, QuoteCalculationProfile.ModernQuote);
        }
        if (input.PreserveStoredHeaderCurrency)
        {
            var h = profile!.Header;
            decimal rate = N(h, "DovizKuru");
            // Compares totals after QuoteContractRules.Money rounding, so only a rounded
            // difference counts as a change.
            bool totalChanged = QuoteContractRules.Money(amounts.Total) != QuoteContractRules.Money(N(h, "GenelToplam"));
            if (totalChanged && rate <= 0m && N(h, "DovizGenelToplam") != 0m) throw new CardRuleException("Mevcut dövizli toplam sıfır kurdan hesaplanamıyor. Döviz türü ve kurunu açıkça düzeltin; diğer alanlar korunarak kaydedilebilir.", 400);
            // An unchanged total keeps the stored currency total; a changed one is divided by the
            // stored rate: 1000 at rate 25 gives 40. A zero rate gives 0 only when the stored
            // currency total was already 0.
            amounts = amounts with { CurrencyTotal = !totalChanged ? N(h, "DovizGenelToplam") : rate > 0 ? QuoteContractRules.Money(amounts.Total / rate) : 0m };
        }
        // Collects one row per kept line, in input order, for the caller to write.
        var oldLines = new List<Dictionary<string, object?>>();
        decimal cost = 0, netKg = 0, grossKg = 0, volume = 0;
        for (int i = 0; i < input.Lines.Length; i++)
        {
            var entry = input.Lines[i]; var l = entry.Value; var m = materials[l.MaterialId]; var c = amounts.Lines[i];
            // link is found by line ID for linkage checks, while stored is found by line key for
            // unchanged-value checks.
            var link = original?.Lines.SingleOrDefault(o => N(o, "ID") == l.Id);
            var stored = Stored(entry);
            if (link is not null && await Linked(link, t, ct))
            {
                // A line linked to an order or invoice cannot change material, unit or factor, or
                // drop below its realized quantity.
                if (N(link, "MalzemeId") != l.MaterialId || S(link, "Brm") != l.Unit || N(link, "BrmCarpani") != l.UnitFactor || l.Quantity < N(link, "GerceklesenMiktar")) throw new CardRuleException("Bağlı sipariş/fatura kaleminin malzeme/birimi değiştirilemez veya gerçekleşen miktarın altına düşürülemez.", 409);
            }
            // Zero quantity drops the line, but a stored line must first pass DemandUnlinked;
            // dropped lines add no row, weight or cost.
            if (l.Quantity == 0) { if (link is not null) await DemandUnlinked(link, t, ct); continue; }
            if (actor.CompanyOptions.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true && l.ProjectId == 0) throw new CardRuleException("Her teklif kaleminde proje kodu seçilmesi gereklidir.", 400);
            // Project, cost center and work references are checked only when new or changed, and
            // must exist for the company and be in the actor's scope.
            foreach (var (id, table, column) in new[] { (l.ProjectId, "ProjeKodlari", "ProjeId"), (l.CostCenterId, "MasrafMerkezleri", "MasrafMerkeziId"), (entry.WorkId, "IsTanimlari", "IsTanimId") })
                if (id > 0 && (stored is null || N(stored, column) != id))
                {
                    var target = (await Rows(t, $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                    if (!MaterialCardRules.InScope(actor.Access.Unrestricted, actor.Access.Codes, actor.Access.Departments, S(target, "YetkiKodu"), S(target, "BolumKodu"))) throw new ErpAccessDeniedException();
                }
            if (entry.SerialId > 0 && (stored is null || N(stored, "TeknikServisMalzemeId") != entry.SerialId) && (await Rows(t, "SELECT Id FROM dbo.TeknikServisMalzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Id=@id AND MalzemeId=@material", ct, ("@id", entry.SerialId), ("@material", l.MaterialId))).Count != 1) throw new CardRuleException("Seçilen seri bu malzemeye ait değil.", 400);
            // A serial-tracked material without a serial needs SerialMissingConfirmed; for Type 2
            // with this option set, confirmation is not enough.
            if (m.GetValueOrDefault("TeknikServisTakipli") is true && entry.SerialId == 0 && ((definition.Type == 2 && actor.CompanyOptions.GetValueOrDefault("CikistaSeriSadeceSecilsin") is true) || !entry.SerialMissingConfirmed)) throw new CardRuleException("Seri takipli malzeme için seri seçin veya yeni seri onayı verin.", 400);
            if (entry.PreserveStoredCurrency && stored is not null && InvalidStoredCurrency(stored) && (l.Currency ?? input.Currency) != ReadableCurrency(stored, false)) throw new CardRuleException("Eski satır dövizi korunurken yeni döviz/kur gönderilemez. Döviz seçimini açıkça güncelleyin.", 400);
            if (entry.VariantId > 0 && (stored is null || N(stored, "VaryantMalzemeTabloId") != entry.VariantId)) await ValidateVariant(entry, t, ct);
            if (l.PaymentId > 0 && (stored is null || N(stored, "OdemeId") != l.PaymentId) && (await Rows(t, "SELECT ID FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE ID=@id AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='')", ct, ("@id", l.PaymentId))).Count != 1) throw new ErpAccessDeniedException();
            // A new or changed withholding must equal the current rule, preferring the company's
            // row over shared ones, then the lowest Id; zero rows fail the pattern.
            if ((l.WithholdingPay > 0 || l.WithholdingCode != "") && (stored is null || S(stored, "TevkifatKodu") != l.WithholdingCode || N(stored, "TevfikatPay") != l.WithholdingPay || N(stored, "TevfikatPayda") != l.WithholdingDenominator) && (await Rows(t, "SELECT TOP(1) Pay,Payda FROM dbo.TevkifatKodlari WITH(HOLDLOCK) WHERE Kodu=@code AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id", ct, ("@code", l.WithholdingCode)) is not [{ } rule] || N(rule, "Pay") != l.WithholdingPay || N(rule, "Payda") != l.WithholdingDenominator)) throw new CardRuleException("Tevkifat kodu/oranı değişmiş; yeniden seçin.", 409);
            var targetWarehouse = entry.WarehouseId == 0 ? warehouse : (await Rows(t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND ID=@id", ct, ("@id", entry.WarehouseId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            var currency = l.Currency ?? input.Currency;
            // Only on save, a line in the header type at a different rate needs explicit
            // confirmation; the extra tag lets the client recognize the prompt.
            if (saving && !input.CurrencyMismatchConfirmed && input.Currency.Type > 1 && currency.Type == input.Currency.Type && currency.Rate != input.Currency.Rate) throw new CardRuleException("Döviz kurları uyuşmuyor. Satır kuru ile devam edilsin mi?", 409, ["quote-currency-mismatch"]);
            // GirisCikisKodu is -1 for Type 2 and 1 otherwise when Status is 0, and 0 for any
            // other status; realized quantities come from the linked stored line or default to 0.
            var data = new Dictionary<string, object?>{["SirketKodu"] = actor.Company,["BolumKodu"] = input.Department,["Turu"] = definition.Type,["Tarih"] = input.Date,["No"] = input.Number,["MalzemeId"] = l.MaterialId,["AmbarKodu"] = S(targetWarehouse, "AmbarKodu"),["Miktar"] = l.Quantity,["AnaMiktari"] = l.Quantity * l.UnitFactor,["Brm"] = l.Unit,["BrmSira"] = l.UnitSequence,["BrmCarpani"] = l.UnitFactor,["BrmFiyati"] = StoredUnitPrice(entry, c),["Brut"] = l.Quantity * StoredUnitPrice(entry, c),["Net"] = c.Net,["IskTutari"] = c.Discount,["KdvOran"] = l.Vat,["Kdv"] = c.Tax,["GenelTutar"] = c.Total,["Masraf"] = 0m,["EkKdv"] = 0m,["TevkifatKodu"] = l.WithholdingCode,["TevfikatPay"] = l.WithholdingPay,["TevfikatPayda"] = l.WithholdingDenominator,["TevfikatTutar"] = c.Withholding,["Aciklama"] = l.Description,["DetayAciklama"] = l.DetailDescription,["DovizTuru"] = currency.Type,["DovizKuru"] = currency.Rate,["DovizBirimFiyat"] = c.CurrencyPrice,["DovizGenelTutar"] = c.CurrencyTotal,["ProjeId"] = l.ProjectId,["MasrafMerkeziId"] = l.CostCenterId,["IsTanimId"] = entry.WorkId,["OdemeId"] = l.PaymentId,["TeknikServisMalzemeId"] = entry.SerialId,["VaryantMalzemeTabloId"] = entry.VariantId,["VaryantMalzemeBarkodu"] = entry.VariantBarcode,["PlasiyerId"] = input.SalespersonId,["GirisCikisKodu"] = input.Status == 0 ? definition.Type == 2 ? -1 : 1 : 0,["GerceklesenMiktar"] = link?.GetValueOrDefault("GerceklesenMiktar") ?? 0m,["GerceklesenAnaMiktar"] = link?.GetValueOrDefault("GerceklesenAnaMiktar") ?? 0m};
            // Writes Isk1 to Isk6, so Discounts must hold at least six entries.
            for (int d = 0; d < 6; d++) data["Isk" + (d + 1)] = l.Discounts[d];
            // Measurement pairs become column values and can overwrite any key set above.
            if (l.Measurements is not null) foreach (var pair in l.Measurements) data[pair.Key] = pair.Value;
            // A preserved invalid line currency is copied back from the stored row instead of the
            // input's.
            if (entry.PreserveStoredCurrency && stored is not null && InvalidStoredCurrency(stored))
            {
                foreach (var key in new[] { "DovizTuru", "DovizKuru" })
                    data[key] = stored.GetValueOrDefault(key);
                decimal storedRate = N(stored, "DovizKuru");
                // With a zero or negative stored rate the foreign amounts cannot be recomputed, so
                // the stored ones are kept, unless the total changed while they are non-zero.
                if (storedRate <= 0m)
                {
                    if (c.Total != N(stored, "GenelTutar") && (N(stored, "DovizBirimFiyat") != 0m || N(stored, "DovizGenelTutar") != 0m))
                        throw new CardRuleException("Eski satır dövizli tutarı sıfır kurdan hesaplanamıyor. Satır döviz türü ve kurunu açıkça düzeltin.", 400);
                    data["DovizBirimFiyat"] = stored.GetValueOrDefault("DovizBirimFiyat");
                    data["DovizGenelTutar"] = stored.GetValueOrDefault("DovizGenelTutar");
                }
            }
            data["ID"] = l.Id;
            // ClientIndex records the line's position in the adjusted input, matching
            // amounts.Lines.
            data["ClientIndex"] = i;
            oldLines.Add(data);
            // Weight and volume come from the card columns for the line's unit sequence, times
            // quantity.
            netKg += N(m, $"Brm{l.UnitSequence}NetKg") * l.Quantity; grossKg += N(m, $"Brm{l.UnitSequence}BrutKg") * l.Quantity; volume += N(m, $"Brm{l.UnitSequence}Hacim") * l.Quantity;
            // Only this first cost is rounded to three decimals.
            decimal current = await ErpStockCost.Last(connection, t, actor.Company, l.MaterialId, true, null, timeout, ct);
            decimal stock = decimal.Round(current, 3, MidpointRounding.AwayFromZero);
            // When the cost is zero and MaliyetleriHesaplama is not set, falls back to a lookup
            // bounded by the day after the quote date, then to one with the flag set to false.
            if (stock == 0 && actor.UserOptions.GetValueOrDefault("MaliyetleriHesaplama") is not true) stock = await ErpStockCost.Last(connection, t, actor.Company, l.MaterialId, true, input.Date.Date.AddDays(1), timeout, ct);
            if (stock == 0 && actor.UserOptions.GetValueOrDefault("MaliyetleriHesaplama") is not true) stock = await ErpStockCost.Last(connection, t, actor.Company, l.MaterialId, false, null, timeout, ct);
            // Cost is stock times unit factor times quantity: 2.5 × 12 × 3 gives 90.
            cost += stock * l.UnitFactor * l.Quantity;
        }
        // Isk adds the general discount to the rounded line discounts, and KarZarar is the net
        // total minus the summed stock cost.
        var header = new Dictionary<string, object?> { ["SirketKodu"] = actor.Company, ["Turu"] = definition.Type, ["No"] = input.Number, ["Tarih"] = input.Date, ["BolumKodu"] = input.Department, ["AmbarId"] = input.WarehouseId, ["CariId"] = input.CustomerId, ["CariSubeId"] = input.ShippingBranchId, ["PlasiyerId"] = input.SalespersonId, ["BelgeNo"] = input.DocumentNumber, ["Ozelkod"] = input.SpecialCode, ["YetkiKodu"] = input.AuthorizationCode, ["Aciklama"] = input.Description, ["GizliAciklama"] = input.PrivateDescription, ["Durumu"] = input.Status, ["Brut"] = QuoteContractRules.Money(amounts.Gross), ["Isk"] = QuoteContractRules.Money(amounts.Discount) + input.GeneralDiscount, ["Net"] = QuoteContractRules.Money(amounts.Net), ["Kdv"] = QuoteContractRules.Money(amounts.Tax), ["TevfikatTutar"] = QuoteContractRules.Money(amounts.Withholding), ["GenelToplam"] = QuoteContractRules.Money(amounts.Total), ["Masraf"] = input.Expense, ["EkKdv"] = 0m, ["DovizTuru"] = input.Currency.Type, ["DovizKuru"] = input.Currency.Rate, ["DovizGenelToplam"] = amounts.CurrencyTotal, ["MiktarNetKg"] = QuoteContractRules.Money(netKg), ["MiktarBrutKg"] = QuoteContractRules.Money(grossKg), ["MiktarHacimDs"] = QuoteContractRules.Money(volume), ["Maliyet"] = QuoteContractRules.Money(cost), ["KarZarar"] = QuoteContractRules.Money(amounts.Net - cost), ["DisTicaret"] = input.ForeignTrade, ["IhracatId"] = input.ExportId, ["IthalatId"] = input.ImportId };
        // Overwrites the header currency with the profile's stored values when preserving it.
        if (input.PreserveStoredHeaderCurrency) foreach (var key in new[] { "DovizTuru", "DovizKuru" }) header[key] = profile!.Header.GetValueOrDefault(key);
        // Foreign trade references are checked last, against the profile.
        if (input.ExportId > 0 || input.ImportId > 0) await ValidateForeignTrade(input, profile, t, ct);
        return new Prepared(input, original, amounts, oldLines, header);
    }
}
