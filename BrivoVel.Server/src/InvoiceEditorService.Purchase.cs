/*
 * Runs the purchase-specific steps of an invoice save on the caller's connection and transaction.
 * First, the purchase dispute check and description annotation run through the dispute store.
 * Then, for type 1 invoices, the rules can raise material cost fields and add a wildcard purchase
 * price row, depending on two company flags. Each change is recorded as a log row. The materials
 * dictionary is updated in place, so later lines for the same material see values written by
 * earlier lines.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns the dispute store's message when the check blocks the save, otherwise null.
    /// </summary>
    internal async Task<string?> CheckPurchaseDispute(SqlConnection c, SqlTransaction t, InvoiceWriteAuthority authority, InvoiceEditInput input, int id, Dictionary<int, decimal> accepted, CancellationToken ct)
    {
        var options = PurchaseDisputeService.Options(authority.CompanyOptions);
        // Invoice types outside 1 to 4 skip the check and the description write.
        if (input.Type is < 1 or > 4) return null;
        var bank = new BankContext(authority.Company, authority.CompanyId, authority.User.Id, authority.User.DisplayName, authority.Access);
        var store = new PurchaseDisputeStore(c, bank, settings.CommandTimeoutSeconds);
        // Optimistic concurrency: for an existing invoice whose description is being sent, the
        // stored annotation version must equal the version the client loaded, or the save fails
        // with 409.
        if (input.DisputeDescription != null && input.Id > 0)
        {
            var before = await store.Snapshot(t, id, ct);
            if (input.DisputeVersion != store.AnnotationVersion(before)) throw new CardRuleException("Uyuşmazlık açıklaması veya durumu değişti. Faturayı yeniden açın.", 409);
        }
        // The check runs only when the options are active, but the description below is written
        // either way.
        var outcome = options.Active ? await store.Mutate(t, new("", "", "check", id, null, null, 0), options, ct, accepted) : null;
        if (input.DisputeDescription != null) await store.Mutate(t, new("", "", "description", id, input.DisputeDescription, null, 0), options, ct);
        return outcome?.Blocked == true ? outcome.Message : null;
    }
    async Task ApplyPurchaseRules(SqlConnection c, SqlTransaction t, InvoiceEditInput input, InvoiceAmounts amounts, Dictionary<string, object?> company, Dictionary<int, Dictionary<string, object?>> materials, int invoiceId, CancellationToken ct)
    {
        if (input.Type != 1) return;
        // Neither flag set means there is nothing to do for any line.
        var cost = Present(company.GetValueOrDefault("SatinalmadaOtomatikMaliyetFiyatinaYazilsin"));
        var price = Present(company.GetValueOrDefault("AlisFiyatiOlmayanUrunlerIcinAlimFaturasiGirildigindeOtomatikAlisfiyatiTanimlansin"));
        if (!cost && !price) return;
        for (var i = 0; i < input.Lines.Length; i++)
        {
            var line = input.Lines[i]; var material = materials[line.MaterialId];
            // Net amount per base unit, for example net 120 over 10 units with factor 12 gives 1.
            var unit = InvoiceUnits.Resolve(material, line); var basePrice = amounts.Lines[i].Net / (line.Quantity * unit.Factor);
            // Lines with a non-positive base price change no cost or price.
            if (basePrice <= 0) continue;
            if (cost)
            {
                // A missing currency means type 1 at rate 1, so cost1 equals basePrice. With rate
                // 30 and basePrice 300, cost1 is 10.
                var currency = line.Currency ?? new(1, 1); var cost1 = basePrice / currency.Rate; var values = new Dictionary<string, object?>();
                // Costs are only raised, never lowered.
                if (N(material, "FiyatM1") < basePrice) values["FiyatM1"] = basePrice;
                // The foreign cost is replaced only when its currency is unset or matches the
                // line's currency, so a cost in one currency is never compared with an amount in
                // another.
                if ((material.GetValueOrDefault("FiyatDovizliMaliyet1DovizTuru") is null or DBNull || N(material, "FiyatDovizliMaliyet1DovizTuru") == currency.Type) && N(material, "FiyatDovizliMaliyet1") < cost1) { values["FiyatDovizliMaliyet1"] = cost1; values["FiyatDovizliMaliyet1DovizTuru"] = currency.Type; }
                if (values.Count > 0)
                {
                    values["DuzeltenKullaniciId"] = menu.AktifKullanici.Id; values["DuzeltenKullaniciAdiSoyadi"] = $"{menu.AktifKullanici.DisplayName} · Web App"; values["DuzeltmeZamani"] = DateTime.Now;
                    await Write(c, t, "Malzemeler", "MalzemeId", line.MaterialId, values, ct);
                    // Mirrors the write into the cached row, so a repeated material compares
                    // against the new cost.
                    foreach (var pair in values) material[pair.Key] = pair.Value;
                    // Logged as a modification (added false), since an existing material row
                    // changed.
                    await PurchaseRuleLog(c, t, invoiceId, "Otomatik maliyet güncellendi", line.MaterialId, ErpBusinessLog.Fields(("Fatura No", input.Number), ("Fatura Tarihi", input.Date), ("Malzeme", ErpBusinessLog.RecordName(material.GetValueOrDefault("Kodu"), material.GetValueOrDefault("Adi"))), ("Net Birim Tutar (TL)", basePrice)), ct, false);
                }
            }
            if (price)
            {
                // UPDLOCK with HOLDLOCK keeps the range locked until commit, so a concurrent save
                // cannot also find no row and insert a second wildcard price.
                var prices = await Rows(c, t, "SELECT TOP(1) ID FROM dbo.Fiyatlar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND Turu=1 AND CariKodu='*' AND CariGrupKodu='*' AND CariAltGrupKodu='*'", ct, ("@company", menu.SirketNo), ("@material", line.MaterialId));
                if (prices.Count == 0)
                {
                    var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, input.Department, 1, 101);
                    var options = await ErpNumbering.Read(c, t, scope, ct);
                    // Prefers the user's dynamic template, then the standard one; with neither, or
                    // with an empty preview, the save fails with 409.
                    var template = options.FirstOrDefault(x => x.Mode == "dynamic" && x.UserId == scope.UserId) ?? options.FirstOrDefault(x => x.Mode == "standard") ?? throw new CardRuleException("Otomatik alış fiyatı için ERP 1/101 numara şablonu tanımlayın.", 409);
                    if (string.IsNullOrEmpty(template.Preview)) throw new CardRuleException("Otomatik alış fiyatı için ERP 1/101 numara şablonu tanımlayın.", 409);
                    // The number is consumed before the duplicate check; a throw afterwards rolls
                    // back with the transaction.
                    await ErpNumbering.Consume(c, t, scope, template.Mode, template.Id, template.Preview, ct);
                    if ((await Rows(c, t, "SELECT TOP(1) ID FROM dbo.Fiyatlar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no", ct, ("@company", menu.SirketNo), ("@no", template.Preview))).Count > 0) throw new CardRuleException("Otomatik alış fiyatı numarası daha önce kullanılmış.", 409);
                    var values = new Dictionary<string, object?>
                    {
                        ["SirketKodu"] = menu.SirketNo, ["MalzemeId"] = line.MaterialId, ["Turu"] = 1, ["No"] = template.Preview, ["Aciklama"] = "Otomatik Fiyat ekleme · Web App", ["Aktif"] = true, ["KdvDahil"] = false,
                        ["Fiyat"] = basePrice, ["DovizTuru"] = 1, ["BaslangicTarihi"] = new DateTime(DateTime.Today.Year, 1, 1), ["BitisTarihi"] = new DateTime(9999, 12, 31, 23, 59, 59, 997), ["OzelKodu"] = "Hızlı Kayıt", ["KayıtTarihi"] = DateTime.Now
                    };
                    // Every customer filter is set to the wildcard, matching the lookup above, so
                    // the next save finds this row and skips the insert.
                    foreach (var code in new[] { "CariKodu", "CariGrupKodu", "CariAltGrupKodu", "CariOzelKod1", "CariOzelKod2", "CariOzelKod3", "CariOzelKod4", "CariOzelKod5" }) values[code] = "*";
                    await Write(c, t, "Fiyatlar", "ID", 0, values, ct);
                    await PurchaseRuleLog(c, t, invoiceId, "Otomatik alış fiyatı eklendi", line.MaterialId, ErpBusinessLog.Fields(("Fatura No", input.Number), ("Fatura Tarihi", input.Date), ("Malzeme", ErpBusinessLog.RecordName(material.GetValueOrDefault("Kodu"), material.GetValueOrDefault("Adi"))), ("Alış Fiyatı (TL)", basePrice), ("Fiyat No", template.Preview)), ct);
                }
            }
        }
    }
    /// <summary>
    /// The added flag sets Ekleme or Degistirme, so exactly one of the two is true; Silme is always
    /// false.
    /// </summary>
    async Task PurchaseRuleLog(SqlConnection c, SqlTransaction t, int invoiceId, string title, int materialId, string details, CancellationToken ct, bool added = true) =>
        await Write(c, t, "Log", "ID", 0, new Dictionary<string, object?>
        {
            ["Tarih"] = DateTime.Now, ["Header"] = $"Web App · {title}",
            ["Details"] = $"Web App · {title} · {details} · Fatura ID: {invoiceId} · Malzeme ID: {materialId}",
            ["KullaniciId"] = menu.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = $"{menu.AktifKullanici.DisplayName} · Web App", ["ModuleNo"] = 3, ["ProgramNo"] = 0,
            ["KayitId"] = invoiceId, ["SirketKodu"] = menu.SirketNo, ["Ekleme"] = added, ["Degistirme"] = !added, ["Silme"] = false
        }, ct);
}
