/*
 * Reads and updates retail receipts (type 7) that close a restaurant adisyon, and drafts and saves
 * wholesale sales invoices (type 8) made from a sales contract. For an edit, ReadRetail checks
 * that the receipt and adisyon match and builds the LineMap from invoice line IDs to adisyon
 * detail IDs. ValidateRetailEdit turns that map into links for the edit rules, and ApplyRetail
 * writes the new amounts back through the same map. For a cancellation, ReadRetailCancellation
 * takes a snapshot, and DemandRetailCancellationUnchanged later re-reads it inside the transaction
 * and compares SHA-256 fingerprints. SalesContractDraft and SaveSalesContract build a contract
 * invoice form and then save and stamp it.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns null for anything but a type 7 receipt. Problems are collected in issues rather than
    /// thrown, and the state is returned even when only partly filled, so callers must check issues
    /// before trusting it.
    /// </summary>
    async Task<InvoiceRetailState?> ReadRetail(SqlConnection c, SqlTransaction? t, Dictionary<string, object?>? header, List<string> issues, CancellationToken ct)
    {
        if (header is null || N(header, "Turu") != 7) return null;

        var state = new InvoiceRetailState([], [], [], []);
        // The lock hint is added only inside a transaction: UPDLOCK with HOLDLOCK keeps the read
        // rows locked until commit, so they cannot change between this check and a later write.
        string hint = t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        int invoiceId = (int)N(header, "BelgeId");
        int adisyonId = (int)N(header, "AdisyonId");

        var status = N(header, "PerakendeDurumu");
        // Only statuses 0 and 1 are accepted; any other value is reported but reading continues.
        if (status != 0 && status != 1) issues.Add("Perakende fişi tamamlanmış/geçerli durumda değil");

        // A receipt with no adisyon link is fine unless it is flagged as an e-adisyon.
        if (adisyonId <= 0)
        {
            if (Present(header.GetValueOrDefault("EAdisyon"))) issues.Add("E-adisyonun restoran bağlantısı eksik");
            return state;
        }

        state.Headers.AddRange(await Rows(c, t, $"SELECT * FROM dbo.RestaurantAdisyonlar{hint} WHERE Id=@id", ct, ("@id", adisyonId)));
        // Exactly one adisyon row must exist; without it no further check can run.
        if (state.Headers.Count != 1) { issues.Add("Bağlı adisyon bulunamadı"); return state; }

        var restaurant = state.Headers[0];
        // The link must point both ways: the adisyon's closing invoice is this receipt, and the
        // adisyon is marked closed.
        if (N(restaurant, "KapanisBelgeId") != invoiceId || !Present(restaurant.GetValueOrDefault("Kapatildi"))) issues.Add("Adisyon kapanış fişi ilişkisi uyuşmuyor");
        // Each of these flags that is set adds its own issue naming the column.
        foreach (string name in new[] { "GibeGonderildi", "IptalEdildi", "Uretildi", "IkramEdildi", "KayipKacak", "MasaAdisyonPcdeAcik", "Indirim" })
            if (Present(restaurant.GetValueOrDefault(name))) issues.Add($"Adisyon · {name}");
        if (Present(restaurant.GetValueOrDefault("OkcSeriNo"))) issues.Add("ÖKC cihazına bağlı adisyon cihaz ödeme akışından düzeltilmelidir");

        var conflicts = await Rows(c, t, $"SELECT TOP(1) BelgeId FROM dbo.Belgeler{hint} WHERE AdisyonId=@adisyon AND BelgeId<>@invoice", ct, ("@adisyon", adisyonId), ("@invoice", invoiceId));
        if (conflicts.Count > 0) issues.Add("Adisyona birden fazla fiş bağlı");

        // E-adisyon rows are matched by receipt number or by session UUID; the @session<>'' guard
        // stops an empty session from matching rows whose UUID is empty.
        var einvoices = await Rows(c, t, $"SELECT Id FROM dbo.EAdisyon{hint} WHERE SirketKodu=@company AND (No=@no OR (@session<>'' AND UUID=@session))", ct, ("@company", menu.SirketNo), ("@no", S(header, "No")), ("@session", S(restaurant, "EAdisyonSession")));
        state.References.AddRange(einvoices);
        if (einvoices.Count > 0) issues.Add("Oluşturulmuş e-adisyon belgesi var; e-belge düzeltme akışı kullanılmalıdır");

        var payments = await Rows(c, t, $"SELECT * FROM dbo.RestaurantAdisyonOdeme{hint} WHERE AdisyonId=@id ORDER BY Id", ct, ("@id", adisyonId));
        state.References.AddRange(payments);
        if (payments.Count > 0) issues.Add("Adisyon parçalı/serbest ödeme detayları içeriyor");

        int restaurantPayment = (int)N(restaurant, "KapanisOdemeTipi");
        decimal invoiceTotal = N(header, "GenelToplam");
        // Closing payment type 1 is compared as cash; every other value is compared as POS.
        if (SettlementOf(header).Mode != (restaurantPayment == 1 ? "cash" : "pos")) issues.Add("Adisyon ödeme türü fişin nakit/POS bağlantısıyla uyuşmuyor");
        if (N(header, "TevfikatTutar") != 0m) issues.Add("Adisyon bağlantılı tevkifatlı fiş desteklenmiyor");
        // The adisyon must hold a single payment equal to the receipt total. Example: type 2 with
        // total 150 needs OdemeTutari 150, Kart 150, Nakit 0 and Diger 0.
        if ((restaurantPayment is not 1 and not 2) || N(restaurant, "OdemeTutari") != invoiceTotal ||
            N(restaurant, restaurantPayment == 1 ? "OdemeTutariNakit" : "OdemeTutariKart") != invoiceTotal ||
            N(restaurant, restaurantPayment == 1 ? "OdemeTutariKart" : "OdemeTutariNakit") != 0m || N(restaurant, "OdemeTutariDiger") != 0m)
            issues.Add("Adisyon tek nakit/POS ödemesi ve fiş toplamı uyuşmuyor");

        state.Lines.AddRange(await Rows(c, t, $"SELECT * FROM dbo.RestaurantAdisyonDetay{hint} WHERE AdisyonId=@id ORDER BY Id", ct, ("@id", adisyonId)));
        var invoiceLines = await Rows(c, t, $"SELECT * FROM dbo.BelgeDetaylari{hint} WHERE BelgeId=@id AND Turu=7 ORDER BY ID", ct, ("@id", invoiceId));
        // A working copy, so each adisyon line can be matched to at most one invoice line.
        var remaining = state.Lines.ToList();
        int priceScale = await PriceScale(c, ct, t);
        foreach (var line in invoiceLines)
        {
            // Candidates must agree on material, quantity, VAT rate and price at the stored price
            // scale. Two identical adisyon lines give two candidates, so neither line maps and the
            // count check below also fails.
            var rows = remaining.Where(r => N(r, "MalzemeId") == N(line, "MalzemeId") && N(r, "Miktar") == N(line, "Miktar") && InvoiceRetailRules.SameStoredPrice(N(r, "Fiyat"), N(line, "BrmFiyati"), priceScale) && N(r, "KdvOran") == N(line, "KdvOran")).ToArray();
            // Only lines in the first unit with factor 1 can be matched, because the adisyon
            // stores no unit conversion.
            if (rows.Length != 1 || N(line, "BrmSira") != 1 || N(line, "BrmCarpani") != 1) { issues.Add("Adisyon ve fiş kalemleri tekil olarak eşleştirilemiyor"); continue; }
            var match = rows[0];
            remaining.Remove(match);
            // Keyed by invoice line ID; ApplyRetail looks up edited lines here to find the adisyon
            // detail row.
            state.LineMap[(int)N(line, "ID")] = (int)N(match, "Id");
            if (!InvoiceRetailRules.SameMoney(N(line, "GenelTutar"), N(match, "Genel")) || !InvoiceRetailRules.SameMoney(N(line, "Net"), N(match, "Net"))) issues.Add("Adisyon ve fiş kalem tutarları uyuşmuyor");
            if (new[] { "IkramEdildi", "IadeEdildi", "IadeMiktari" }.Any(k => Present(match.GetValueOrDefault(k)))) issues.Add("Adisyon ikram/iade kalemi içeriyor");
        }
        // Fails on unmatched adisyon lines, unmapped invoice lines, or a receipt with no lines.
        if (remaining.Count > 0 || state.LineMap.Count != invoiceLines.Count || invoiceLines.Count == 0) issues.Add("Adisyon ve fiş kalem sayıları uyuşmuyor");
        return state;
    }

    /// <summary>
    /// Does nothing unless an existing type 7 receipt is being edited; in that case settlement must
    /// be non-null. Links exist only when an adisyon header was loaded, and each pairs the invoice
    /// line, the adisyon detail and that detail's material. Payment is treated as locked when the
    /// old receipt had a payment type or an adisyon link.
    /// </summary>
    static void ValidateRetailEdit(InvoiceEditInput input, Dictionary<string, object?>? old, InvoiceSettlementState? settlement)
    {
        if (old is null || input.Type != 7) return;
        var retail = settlement?.Retail;
        InvoiceRetailLineLink[]? links = retail is { Headers.Count: > 0 }
            ? [.. retail.LineMap.Select(p => new InvoiceRetailLineLink(p.Key, p.Value, (int)N(retail.Lines.Single(r => N(r, "Id") == p.Value), "MalzemeId")))]
            : null;
        InvoiceRetailRules.ValidateEdit(input, S(old, "No"), settlement!.Input, N(old, "OdemeTipId") > 0 || links is not null, links);
    }

    /// <summary>
    /// Runs after validation in the same transaction as the receipt update; it returns early when
    /// no adisyon is linked.
    /// </summary>
    async Task ApplyRetail(SqlConnection c, SqlTransaction t, InvoiceEditInput input, InvoiceAmounts amounts, Dictionary<string, object?>? old, InvoiceSettlementState? settlement, CancellationToken ct)
    {
        if (old is null || input.Type != 7) return;
        var retail = settlement!.Retail;
        if (retail is not { Headers.Count: > 0 }) return;
        var restaurant = retail.Headers[0];
        int payment = (int)N(restaurant, "KapanisOdemeTipi");
        // The full total goes to the channel of the original closing payment; the other channel is
        // set to 0.
        await Write(c, t, "RestaurantAdisyonlar", "Id", (int)N(restaurant, "Id"), new()
        {
            ["OdemeTutari"] = amounts.Total,
            ["OdemeTutariNakit"] = payment == 1 ? amounts.Total : 0m,
            ["OdemeTutariKart"] = payment == 2 ? amounts.Total : 0m
        }, ct);
        // input.Lines and amounts.Lines are index-aligned, and every edited line ID must be in
        // LineMap, otherwise the lookup throws.
        for (int i = 0; i < input.Lines.Length; i++)
        {
            var line = input.Lines[i];
            var money = amounts.Lines[i];
            // Only the first discount rate is stored. The discount amount is grossed up by VAT, so
            // a discount of 10 at 20% VAT is written as 12.
            await Write(c, t, "RestaurantAdisyonDetay", "Id", retail.LineMap[line.Id], new()
            {
                ["Miktar"] = line.Quantity,
                ["Fiyat"] = line.Price,
                ["IndirimOran"] = line.Discounts[0],
                ["IndirimTutar"] = money.Discount * (1m + line.Vat / 100m),
                ["Net"] = money.Net,
                ["KdvOran"] = line.Vat,
                ["KdvTutar"] = money.Tax,
                ["Genel"] = money.Total,
                ["OzellikAciklama"] = line.Description
            }, ct);
        }
        // The audit snapshot uses the header and lines as read before these writes, so it records
        // the adisyon's previous state.
        await Write(c, t, "Log", "ID", 0, new()
        {
            ["Tarih"] = DateTime.Now,
            ["Header"] = "Web App · Perakende adisyon bağlantısını güncelledi",
            ["Details"] = $"Web App · Fiş ID: {input.Id}",
            ["KullaniciId"] = menu.AktifKullanici.Id,
            ["KullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App",
            ["SirketKodu"] = menu.SirketNo,
            ["ModuleNo"] = 3,
            ["ProgramNo"] = 0,
            ["KayitId"] = input.Id,
            ["Degistirme"] = true,
            ["Ekleme"] = false,
            ["Silme"] = false,
            ["OncekiHaliHtml"] = RecordAuditHtml.Create("Perakende adisyon önceki hali", restaurant, retail.Lines, menu.SirketNo, menu.AktifKullanici.DisplayName + " · Web App")
        }, ct);
    }

    /// <summary>
    /// Strict variant for cancellation: mismatches throw 409 or access denied instead of being
    /// collected. It returns null when no adisyon is linked and no e-adisyon flag is set.
    /// </summary>
    async Task<InvoiceRetailState?> ReadRetailCancellation(SqlConnection c, SqlTransaction? t, Dictionary<string, object?>? header, CancellationToken ct)
    {
        if (header is null || N(header, "Turu") != 7) return null;
        int id = (int)N(header, "AdisyonId");
        if (id <= 0)
        {
            if (Present(header.GetValueOrDefault("EAdisyon"))) throw new CardRuleException("E-adisyonun kaynak adisyon bağlantısı eksik. Kayıtlar değiştirilmedi.", 409);
            return null;
        }
        string hint = t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        // Querying by Id or by closing invoice means a second adisyon pointing at this receipt
        // raises the count above 1 and fails the check.
        var headers = await Rows(c, t, $"SELECT * FROM dbo.RestaurantAdisyonlar{hint} WHERE Id=@id OR KapanisBelgeId=@invoice", ct, ("@id", id), ("@invoice", (int)N(header, "BelgeId")));
        if (headers.Count != 1 || N(headers[0], "Id") != id || !Present(headers[0].GetValueOrDefault("Kapatildi")) || N(headers[0], "KapanisBelgeId") != N(header, "BelgeId"))
            throw new CardRuleException("Kapalı adisyonun karşılıklı kapanış fişi bağlantısı uyuşmuyor. Kayıtlar değiştirilmedi.", 409);
        var links = await Rows(c, t, $"SELECT BelgeId,SirketKodu,Turu FROM dbo.Belgeler{hint} WHERE AdisyonId=@id", ct, ("@id", id));
        // The adisyon must be linked to exactly this one type 7 receipt in the active company.
        if (links.Count != 1 || N(links[0], "BelgeId") != N(header, "BelgeId") || N(links[0], "Turu") != 7 || S(links[0], "SirketKodu") != menu.SirketNo) throw new ErpAccessDeniedException();
        var lines = await Rows(c, t, $"SELECT * FROM dbo.RestaurantAdisyonDetay{hint} WHERE AdisyonId=@id ORDER BY Id", ct, ("@id", id));
        var references = await Rows(c, t, $"SELECT * FROM dbo.RestaurantAdisyonOdeme{hint} WHERE AdisyonId=@id ORDER BY Id", ct, ("@id", id));
        references.AddRange(await Rows(c, t, $"SELECT * FROM dbo.EAdisyon{hint} WHERE SirketKodu=@company AND (No=@no OR (@session<>'' AND UUID=@session)) ORDER BY Id", ct, ("@company", menu.SirketNo), ("@no", S(header, "No")), ("@session", S(headers[0], "EAdisyonSession"))));
        // The line map stays empty because cancellation only needs the snapshot.
        return new InvoiceRetailState(headers, lines, references, []);
    }

    /// <summary>
    /// Every column of every row feeds the hash, so any changed value changes it. Lines and
    /// references are read in Id order, which keeps the hash stable when nothing changed.
    /// </summary>
    static string RetailCancellationFingerprint(InvoiceRetailState state) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state)));

    /// <summary>
    /// Has no effect when no snapshot was taken. Otherwise it re-reads under the transaction's
    /// locks and throws 409 if the link is gone or any row differs, so the caller rolls back.
    /// </summary>
    async Task DemandRetailCancellationUnchanged(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, CancellationToken ct)
    {
        var previous = state.Settlement?.Retail;
        if (previous is null) return;
        if (await ReadRetailCancellation(c, t, state.Header, ct) is not { } current || RetailCancellationFingerprint(previous) != RetailCancellationFingerprint(current))
            throw new CardRuleException("Adisyon veya kendi ödeme kayıtları işlem sırasında değişti. Fatura işlemi geri alındı; adisyon korunmalıdır.", 409);
    }

    /// <summary>
    /// Starts from an empty type 8 sales form and fills the header, a single line, the material,
    /// the customer and the contract reference from the contract source.
    /// </summary>
    internal async Task<object> SalesContractDraft(SalesContractStore.InvoiceSource source, SalesContractCommand reference, CancellationToken ct, SalesContractInvoiceOptions? options = null)
    {
        var data = JsonSerializer.SerializeToNode(await Open("sales", 0, 8, ct), ErpDecimalJson.Api)!.AsObject();
        var header = data["header"]!.AsObject();
        int customerId = (int)N(source.Header, "CariId");
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The customer must belong to the active company; otherwise access is denied.
        var customer = (await Rows(connection, null, "SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The currency comes from the company record in the system database and must be positive;
        // the rate is fixed at 1.
        var company = (await Rows(system, null, "SELECT DovizTuru FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket.Id))).Single();
        int currency = (int)N(company, "DovizTuru");
        if (currency <= 0) throw new CardRuleException("Şirketin ERP döviz türü tanımlı değil. Sözleşme faturası hazırlanamadı.", 409);
        // Options override the VAT-inclusive amount and the VAT rate; otherwise the contract
        // line's Tutar and the material's Kdv are used.
        var line = SalesContractInvoiceRules.Line(source.Material.GetValueOrDefault("Brm1") as string, options?.IncludedAmount ?? N(source.Line, "Tutar"), options?.Vat ?? N(source.Material, "Kdv"));
        header["CariId"] = customerId;
        header["No"] = "Sözleşme" + S(source.Header, "No");
        header["Ozelkod"] = "Sözleşme";
        header["Tarih"] = JsonSerializer.SerializeToNode(DateTime.Now);
        header["DovizTuru"] = currency;
        header["DovizKuru"] = 1;
        if (options is not null)
        {
            // 1753 is the earliest year SQL Server datetime accepts. Department and warehouse must
            // be among the IDs the form offers, compared as strings.
            if (options.Date.Year < 1753 || !data["departments"]!.AsArray().Any(row => row?["id"]?.ToString() == options.Department) || !data["warehouses"]!.AsArray().Any(row => row?["id"]?.ToString() == options.Warehouse.ToString(CultureInfo.InvariantCulture)))
                throw new CardRuleException("Fatura tarihi, bölüm veya ambar seçimini kontrol edin.", 400);
            header["Tarih"] = JsonSerializer.SerializeToNode(options.Date);
            header["BolumKodu"] = options.Department;
            header["AmbarId"] = options.Warehouse;
        }
        var row = new Dictionary<string, object?>{ ["ID"] = 0, ["MalzemeId"] = (int)N(source.Material, "MalzemeId"), ["Brm"] = line.Unit, ["BrmSira"] = line.Sequence, ["BrmCarpani"] = line.Factor, ["Miktar"] = line.Quantity, ["AnaMiktari"] = line.Quantity, ["BrmFiyati"] = line.Price, ["KdvOran"] = line.Vat, ["DovizTuru"] = currency, ["DovizKuru"] = 1m };
        // All six discount columns start at zero.
        foreach (string key in new[] { "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6" }) row[key] = 0m;
        row["Aciklama"] = "Sözleşme";
        data["customer"] = JsonSerializer.SerializeToNode(customer, ErpDecimalJson.Api);
        data["lines"] = JsonSerializer.SerializeToNode(new[] { row }, ErpDecimalJson.Api);
        int priceScale = await PriceScale(connection, ct);
        data["materials"] = JsonSerializer.SerializeToNode(new[] { MaterialView(source.Material, priceScale) }, ErpDecimalJson.Api);
        data["contractConversion"] = JsonSerializer.SerializeToNode(reference, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The seed keeps the contract's own amount and VAT, even when options override the line.
        data["contractInvoiceSeed"] = JsonSerializer.SerializeToNode(new { included = source.Line.GetValueOrDefault("Tutar"), vat = source.Material.GetValueOrDefault("Kdv") }, ErpDecimalJson.Api);
        return data;
    }

    /// <summary>
    /// Accepts only a new type 8 sales invoice for the contract's customer, without dispatch
    /// billing or incoming data. It saves through Save on the caller's connection and transaction,
    /// then stamps the contract and contract line IDs on the new Belgeler row.
    /// </summary>
    internal async Task<InvoiceSaveReceipt> SaveSalesContract(InvoiceEditInput input, SalesContractCommand source, Dictionary<string, object?> header, SqlConnection connection, SqlTransaction? transaction, CancellationToken ct)
    {
        if (input.Id != 0 || input.Kind != "sales" || input.Type != 8 || input.CustomerId != (int)N(header, "CariId") || input.DispatchBilling is not null || input.Incoming is not null)
            throw new ArgumentException("Sözleşme için yeni toptan satış faturası ve sözleşmenin carisi kullanılmalıdır.");
        var result = (InvoiceSaveReceipt)await Save(input, ct, false, null, connection, transaction);
        await SqlRecordWriter.Write(connection, transaction, "Belgeler", "BelgeId", result.id, new() { ["SozlesmeId"] = source.Id, ["SozlesmeDetayId"] = source.Child }, settings.CommandTimeoutSeconds, ct);
        return result;
    }
}
