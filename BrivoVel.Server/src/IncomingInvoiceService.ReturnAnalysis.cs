/*
 * Builds a return analysis for a stored incoming invoice. It reloads the invoice row and checks
 * its version, parses the UBL, and resolves exactly one permitted customer. Each invoice line is
 * then matched to a permitted material, and its local-currency net unit price is compared with
 * that customer's sales in this company and, when one is configured, in last year's company. The
 * current company is read through the caller's connection and transaction. System and prior-year
 * data come from separately opened connections with no transaction. The rows, category summary and
 * a SHA-256 context hash are returned together.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class IncomingInvoiceService
{
    /// <summary>
    /// Expects an open connection and transaction from the caller. Conflicts surface as
    /// CardRuleException with status 409, so a stale or ambiguous invoice stops the analysis rather
    /// than yielding a partial result.
    /// </summary>
    private async Task<IncomingReturnResult> ReturnAnalysis(SqlConnection c, SqlTransaction t, IncomingReturnInput input, CancellationToken ct)
    {
        Dictionary<string, object?> source = await Row(c, t, input.Id, ct);
        // Optimistic concurrency: if the stored row changed since the client read it, the analysis
        // would describe a different invoice.
        if (Version(source) != input.Version)
            throw new CardRuleException("Gelen fatura analiz öncesinde değişmiş.", 409);
        var doc = IncomingInvoiceUbl.Parse(Bytes(source));
        // Every line amount is multiplied by this rate. A zero rate would zero all prices and a
        // negative one would flip their sign, so both are rejected.
        if (doc.ExchangeRate <= 0)
            throw new CardRuleException("İade analizinde yerel net fiyat karşılaştırması için UBL kuru gereklidir.", 409);
        // The user's permission set for the active company, used with Allowed to filter both
        // customer and material rows.
        var customers = await access.CustomersAsync(Context.AktifKullanici, Context.SirketNo, ct, "2-2-1");
        // An explicit CustomerId above zero wins. Otherwise the supplier tax id is tried against
        // both VergiNo and TckNo, over active cards only.
        var allCustomers = await SqlRowReader.Read(c, t, """
            SELECT * FROM dbo.Cariler WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1
               AND ((@id>0 AND CariId=@id) OR (@id=0 AND (VergiNo=@tax OR TckNo=@tax)))
            """, o.CommandTimeoutSeconds, ct, ("@company", Context.SirketNo), ("@id", input.CustomerId), ("@tax", doc.SupplierTaxId));
        var matchingCustomers = allCustomers.Where(r => Allowed(customers, r, true)).ToArray();
        // Both no match and several matches fail. For example, two permitted cards sharing one tax
        // number force the caller to send a CustomerId.
        if (matchingCustomers.Length != 1)
            throw new CardRuleException("İade analizi için tek ve yetkili müşteri seçin.", 409);
        var customer = matchingCustomers[0]; int customerId = (int)Amount(customer, "CariId");
        var allMaterials = await SqlRowReader.Read(c, t, "SELECT MalzemeId,Kodu,Adi,Kategorikodu,BolumKodu,YetkiKodu,Brm1,Brm2,Brm3,Brm4,Brm2Carpan,Brm3Carpan,Brm4Carpan FROM dbo.Malzemeler WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 AND Turu<>5", o.CommandTimeoutSeconds, ct, ("@company", Context.SirketNo));
        var materials = allMaterials.Where(r => Allowed(customers, r, false)).ToArray();
        // Keyed by MalzemeId, so it holds only active, permitted materials; every later match is
        // checked against it.
        var byId = materials.ToDictionary(r => (int)Amount(r, "MalzemeId"));
        // Earlier customer-product-code to material mappings for this customer only, skipping rows
        // flagged Demirbas.
        var maps = await SqlRowReader.Read(c, t, "SELECT MusteriUrunKodu,MalzemeId FROM dbo.EfaturaMalzemeEsleme WHERE SirketKodu=@company AND CariId=@customer AND ISNULL(Demirbas,0)=0", o.CommandTimeoutSeconds, ct, ("@company", Context.SirketNo), ("@customer", customerId));
        var barcodes = await SqlRowReader.Read(c, t, "SELECT Barkod,MalzemeId FROM dbo.MalzemeBarkodlari WHERE SirketKodu=@company", o.CommandTimeoutSeconds, ct, ("@company", Context.SirketNo));
        // When given, MaterialIds is positional, with one entry per invoice line. A value of 0
        // means automatic matching for that line.
        if (input.MaterialIds is not null && (input.MaterialIds.Length != doc.Lines.Length || input.MaterialIds.Any(id => id < 0)))
            throw new ArgumentException("Analiz kalem eşleştirmeleri geçersiz.");
        // Outgoing, positive-quantity rows of the listed document types form the customer's
        // current-company sales history.
        var history = await SqlRowReader.Read(c, t, "SELECT d.MalzemeId,d.Tarih,d.AnaMiktari,d.Net FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=@company AND d.CariHesapId=@customer AND d.GirisCikisKodu=-1 AND d.AnaMiktari>0 AND d.Turu IN(7,8,9,17,18)", o.CommandTimeoutSeconds, ct, ("@company", Context.SirketNo), ("@customer", customerId));
        List<Dictionary<string, object?>> previous = [];
        using var systemConnection = Context.SistemBaglantisiOlustur();
        await systemConnection.OpenAsync(ct);
        // Single throws when the active company row is missing or duplicated.
        var company = (await SqlRowReader.Read(systemConnection, null, "SELECT GecenYilSirketKodu FROM dbo.Sirketler WHERE ID=@id", o.CommandTimeoutSeconds, ct, ("@id", Context.AktifSirket.Id))).Single();
        string previousCode = Text(company, "GecenYilSirketKodu");
        // An empty code means no prior-year company. The history then stays empty and the result
        // reports that no prior year was used.
        if (previousCode != "")
        {
            var companies = await Context.YetkiliSirketlerAsync(ct);
            var choices = companies.Where(x => x.Code == previousCode).ToArray();
            // Failing here avoids approving an analysis built on incomplete history.
            if (choices.Length != 1)
                throw new CardRuleException("Geçen yıl şirketi tek ve yetkili olarak çözülemedi; eksik geçmişle analiz onaylanamaz.", 409);
            var priorAccess = await access.CustomersAsync(Context.AktifKullanici, previousCode, ct, "2-2-1");
            var (priorConnection, _) = await new SqlCompanyCatalog(o).ResolveAsync(choices[0].Id, ct);
            using var prior = new SqlConnection(priorConnection); await prior.OpenAsync(ct);
            // The prior-year card is found by the current card's code, not its id. With no
            // permitted match the prior history stays empty, and with more than one the call
            // throws.
            var priorCustomerRows = await SqlRowReader.Read(prior, null, "SELECT * FROM dbo.Cariler WHERE SirketKodu=@company AND Kodu=@customer", o.CommandTimeoutSeconds, ct, ("@company", previousCode), ("@customer", Text(customer, "Kodu")));
            var priorCustomers = priorCustomerRows.Where(r => Allowed(priorAccess, r, true)).ToArray();
            if (priorCustomers.Length > 1) throw new CardRuleException("Geçen yıl cari kodu birden fazla karta bağlı.", 409);
            if (priorCustomers.Length == 1)
            {
                var priorRows = await SqlRowReader.Read(prior, null, "SELECT MalzemeId,Kodu,BolumKodu,YetkiKodu FROM dbo.Malzemeler WHERE SirketKodu=@company", o.CommandTimeoutSeconds, ct, ("@company", previousCode));
                var priorMaterials = priorRows.Where(r => Allowed(priorAccess, r, false)).ToDictionary(r => (int)Amount(r, "MalzemeId"), r => Text(r, "Kodu"));
                // Prior sales are kept only for permitted prior materials. Each is tagged with its
                // material code under "Code", because later matching to current materials goes by
                // code, not id.
                previous = await SqlRowReader.Read(prior, null, "SELECT MalzemeId,Tarih,AnaMiktari,Net FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND CariHesapId=@customer AND GirisCikisKodu=-1 AND AnaMiktari>0 AND Turu IN(7,8,9,17,18)", o.CommandTimeoutSeconds, ct, ("@company", previousCode), ("@customer", (int)Amount(priorCustomers[0], "CariId")));
                previous = previous.Where(r => priorMaterials.ContainsKey((int)Amount(r, "MalzemeId"))).ToList();
                foreach (var row in previous) row["Code"] = priorMaterials[(int)Amount(row, "MalzemeId")];
            }
        }
        // The two lists run in parallel, with one entry per invoice line in invoice order.
        var rows = new List<IncomingReturnAnalysisRules.IadeAnalizSatiri>(); var materialIds = new List<int>();
        for (int index = 0; index < doc.Lines.Length; index++)
        {
            // Matching runs in this order, each step only if the previous one failed: manual
            // choice, earlier mapping, barcode, material code, exact name, word overlap. The rule
            // records which step matched.
            var line = doc.Lines[index]; Dictionary<string, object?>? material = null; string rule = "Eşleşmedi"; int selectedId = input.MaterialIds?[index] ?? 0;
            if (selectedId > 0)
            {
                // A manual id outside the permitted active materials is refused outright instead
                // of falling back to automatic matching.
                if (!byId.TryGetValue(selectedId, out material)) throw new ErpAccessDeniedException();
                rule = "Elle seçildi";
            }
            else
            {
                // Empty line codes are ignored, and a mapping counts only when it resolves to
                // exactly one permitted material.
                var ids = maps.Where(m => Text(m, "MusteriUrunKodu") == line.Code && line.Code != "").Select(m => (int)Amount(m, "MalzemeId")).Where(byId.ContainsKey).Distinct().ToArray();
                if (ids.Length == 1) { material = byId[ids[0]]; rule = "Önceki eşleştirme"; }
                if (material is null)
                {
                    // The line's code, barcode and buyer code are tried against the barcode table.
                    // Only if that gives no unique material are they tried against material codes.
                    var codes = new[] { line.Code, line.Barcode, line.BuyerCode }.Where(v => v != "").ToHashSet();
                    ids = barcodes.Where(m => codes.Contains(Text(m, "Barkod"))).Select(m => (int)Amount(m, "MalzemeId")).Where(byId.ContainsKey).Distinct().ToArray();
                    if (ids.Length == 1) { material = byId[ids[0]]; rule = "Barkod"; }
                    else { var byCode = materials.Where(m => codes.Contains(Text(m, "Kodu"))).ToArray(); if (byCode.Length == 1) { material = byCode[0]; rule = "Ürün kodu"; } }
                }
                if (material is null)
                {
                    var byName = materials.Where(m => Text(m, "Adi") == line.Name).ToArray();
                    if (byName.Length == 1) { material = byName[0]; rule = "Ürün adı"; }
                }
                if (material is null)
                {
                    var words = IncomingReturnAnalysisRules.KelimeleriAyir(line.Name);
                    if (words.Count >= 3)
                    {
                        // Needs at least three words in the invoice name and at least three shared
                        // words. The highest score wins, and ties go to the material name with
                        // fewer words. Example: X has 5 words and Y has 4, both sharing 3, so Y
                        // wins.
                        var scored = materials.Select(m => new { row = m, words = IncomingReturnAnalysisRules.KelimeleriAyir(Text(m, "Adi")) }).Select(m => new { m.row, count = m.words.Count, score = words.Count(w => m.words.Contains(w)) }).Where(m => m.score >= 3).OrderByDescending(m => m.score).ThenBy(m => m.count).ToArray();
                        // If the top two tie on both score and word count, the line stays
                        // unmatched rather than guessing.
                        if (scored.Length != 0 && (scored.Length == 1 || scored[0].score != scored[1].score || scored[0].count != scored[1].count)) { material = scored[0].row; rule = "Ürün adı (" + scored[0].score + " kelime)"; }
                    }
                }
            }
            // The unit price is Net × rate ÷ Quantity, for example 200 × 1 ÷ 4 = 50, falling back
            // to Price × rate when the quantity is zero. Unmatched lines carry MalzemeId 0 and
            // empty material text.
            var appRow = new IncomingReturnAnalysisRules.IadeAnalizSatiri { FaturaKodu = line.Code, FaturaAdi = line.Name, FaturaBarkod = line.Barcode, FaturaAliciKodu = line.BuyerCode, FaturaMiktar = line.Quantity, FaturaBrm = line.Unit, FaturaNetTutar = line.Net * doc.ExchangeRate, FaturaKdvTutar = line.Tax * doc.ExchangeRate, FaturaNetBirimFiyat = line.Quantity == 0 ? line.Price * doc.ExchangeRate : line.Net * doc.ExchangeRate / line.Quantity, EslesmeSekli = rule, MalzemeId = material is null ? 0 : (int)Amount(material, "MalzemeId"), AnaUrunKodu = material is null ? "" : Text(material, "Kodu"), AnaUrunAdi = material is null ? "" : Text(material, "Adi") };
            materialIds.Add(appRow.MalzemeId);
            // Current sales match by material id, prior-year sales by material code.
            Dictionary<string, object?>[] currSales = history.Where(h => (int)Amount(h, "MalzemeId") == appRow.MalzemeId).ToArray(), prevSales = previous.Where(h => Text(h, "Code") == appRow.AnaUrunKodu).ToArray();
            // Falls back to today's year when the company year is unset. Only BuYilMiktar is
            // limited to that year, while the total counts all current history plus the prior
            // year.
            int year = Context.AktifSirket.Year ?? DateTime.Today.Year;
            appRow.BuYilMiktar = currSales.Where(h => h["Tarih"] is DateTime d && d.Year == year).Sum(h => Amount(h, "AnaMiktari"));
            appRow.GecenYilMiktar = prevSales.Sum(h => Amount(h, "AnaMiktari"));
            Dictionary<string, object?>[] allSales = [.. currSales, .. prevSales];
            appRow.ToplamMiktar = allSales.Sum(h => Amount(h, "AnaMiktari"));
            appRow.SatisSayisi = allSales.Length;
            appRow.OrtalamaMiktar = appRow.SatisSayisi == 0 ? 0 : appRow.ToplamMiktar / appRow.SatisSayisi;
            // The average is weighted by quantity. For example, 10 units at net 100 plus 30 units
            // at net 240 gives 340 ÷ 40 = 8.5.
            appRow.OrtalamaNetFiyat = appRow.ToplamMiktar == 0 ? 0 : allSales.Sum(h => Amount(h, "Net")) / appRow.ToplamMiktar;
            // Rows without a date sort last under descending order, so a dated sale is preferred.
            var lastCurrent = currSales.OrderByDescending(h => h["Tarih"] as DateTime?).FirstOrDefault();
            var lastPrevious = prevSales.OrderByDescending(h => h["Tarih"] as DateTime?).FirstOrDefault();
            appRow.GecenYilSonSatisNetFiyat = PriceLineNet(lastPrevious);
            appRow.SonSatisNetFiyat = PriceLineNet(lastCurrent);
            appRow.SonAlimTarihi = lastCurrent?["Tarih"] as DateTime?;
            var previousDate = lastPrevious?["Tarih"] as DateTime?;
            // A newer prior-year sale, or the lack of any current sale, moves the last sale date
            // to the prior year.
            if (previousDate.HasValue && (!appRow.SonAlimTarihi.HasValue || previousDate > appRow.SonAlimTarihi))
            {
                appRow.SonAlimTarihi = previousDate;
                if (appRow.SonSatisNetFiyat == 0) appRow.SonSatisNetFiyat = appRow.GecenYilSonSatisNetFiyat;
            }
            // Whenever the current company has no usable last price, the prior-year last price is
            // used.
            if (appRow.SonSatisNetFiyat == 0) appRow.SonSatisNetFiyat = appRow.GecenYilSonSatisNetFiyat;
            // Days since the last sale, or 0 when the customer never bought the item.
            appRow.GunOnce = appRow.SonAlimTarihi.HasValue ? (DateTime.Today - appRow.SonAlimTarihi.Value.Date).Days : 0;
            appRow.FiyatFarki = appRow.FaturaNetBirimFiyat - appRow.SonSatisNetFiyat;
            // Example: an invoice price of 55 against a last price of 50 gives a difference of 5,
            // which is 10%. The percentage is 0 when there is no reference price.
            appRow.FiyatFarkYuzde = appRow.SonSatisNetFiyat == 0 ? 0 : appRow.FiyatFarki / appRow.SonSatisNetFiyat * 100;
            // Evaluate works on the row in place before it is collected.
            IncomingReturnAnalysisRules.Evaluate(appRow, customerId); rows.Add(appRow);
        }
        var categories = await CategorySummary(customers, c, t, ct, customerId, rows.ToArray(), byId!);
        // Hashes the source checksum, company, customer, categories and all row fields except
        // EslesmeSekli. A different match label alone leaves the hash unchanged, while any change
        // to the data changes it.
        string context = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { sourceChecksum = Convert.ToHexString(SHA256.HashData(Bytes(source))), company = Context.SirketNo, customer = customerId, categories, rows = rows.Select(r => JsonSerializer.SerializeToElement(r).EnumerateObject().Where(p => p.Name != "EslesmeSekli").ToDictionary(p => p.Name, p => p.Value)) })));
        // The boolean reports whether a prior-year company was configured. It does not say whether
        // prior-year sales were found.
        return new(input.Id, Version(source), customerId, Text(customer, "Kodu"), Text(customer, "Adi"), doc.Number, rows.ToArray(), IncomingReturnAnalysisRules.Difference(rows), context, previousCode != "", Text(source, "IadeAnalizNotlari"), [.. materialIds], categories);
    }
    // A sale's net unit price; 0 when there is no such sale.
    private static decimal PriceLineNet(Dictionary<string, object?>? sale) => sale is null || Amount(sale, "AnaMiktari") == 0 ? 0 : Amount(sale, "Net") / Amount(sale, "AnaMiktari");
}
