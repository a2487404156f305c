/*
 * Supplies the currency and customer-account parts of invoice editing. It fills missing header and
 * line currencies from the stored invoice, and lists and validates currency types against
 * dbo.Dovizturleri. It writes foreign-currency amounts into row dictionaries and builds customer
 * movement and payment-plan rows from an invoice header. Lookups for a document's exchange rate
 * and a customer's header data each run an authorization call first and return fixed values in
 * demo mode. The shipping-branch and customer-entry checks guard edits of a stored invoice,
 * locking rows inside the caller's transaction.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    static InvoiceEditInput ResolveCurrencyInput(InvoiceEditInput input, Dictionary<string, object>? old,
        List<Dictionary<string, object>> oldLines)
    {
        var header = input.Currency ?? (old is null ? new InvoiceCurrency(1, 1) : CurrencyOf(old));
        var previous = oldLines.ToDictionary(line => (int)N(line, "ID"));
        return input with
        {
            Currency =header,
            Lines = input.Lines.Select(line => line with
            {
                Currency = line.Currency ?? (line.Id > 0 && previous.TryGetValue(line.Id, out var previousLine)
                    ? CurrencyOf(previousLine) : header)
            }).ToArray()
        };
    }
    async Task<object[]> CurrencyOptions(SqlConnection connection, CancellationToken cancellation)
    {
        var rows = await Rows(connection, null,
            "SELECT DovizTuru,MerkezBankasıKodu,Aciklama FROM dbo.Dovizturleri WHERE DovizTuru>0 ORDER BY DovizTuru", cancellation);
        // Rows sharing a DovizTuru collapse to the first one. Type 1 is added at the front as TRY
        // only when the table has no row for it.
        var options = rows.GroupBy(row => (int)N(row, "DovizTuru")).Select(group => group.First()).Select(row =>
            new { Id = (int)N(row, "DovizTuru"), Code = S(row, "MerkezBankasıKodu"), Name = S(row, "Aciklama") }).ToList<object>();
        if (!rows.Any(row => N(row, "DovizTuru") == 1)) options.Insert(0, new { Id = 1, Code = "TRY", Name = "Türk Lirası" });
        return options.ToArray();
    }
    async Task ValidateCurrencies(SqlConnection connection, SqlTransaction transaction, InvoiceEditInput input,
        CancellationToken cancellation)
    {
        // Each line's effective currency uses the same fallback as ResolveCurrencyInput but
        // without stored lines, and the header currency is appended so it is checked too.
        var types = input.Lines.Select(line => line.Currency ?? input.Currency ?? new(1, 1))
            .Append(input.Currency ?? new(1, 1)).Distinct();
        foreach (var currency in types)
        {
            InvoiceCurrencyRules.Validate(currency);
            // Type 1 needs no table row. Every other type must match exactly one row, and HOLDLOCK
            // keeps that row locked until the transaction ends.
            if (currency.Type == 1) continue;
            var rows = await Rows(connection, transaction,
                "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@type", cancellation,
                ("@type", currency.Type));
            if (rows.Count != 1) throw new CardRuleException("ERP döviz tanımı bulunamadı veya birden fazla: " + currency.Type);
        }
    }
    /// <summary>
    /// Without localPrice this fills header columns (DovizGenelToplam). With localPrice it fills
    /// line columns (DovizGenelTutar plus DovizBirimFiyat), each converted from the local amount
    /// through InvoiceCurrencyRules.Foreign with argument 5.
    /// </summary>
    static void CurrencyValues(Dictionary<string, object> values, InvoiceCurrency currency, decimal localTotal,
        decimal? localPrice = null)
    {
        values["DovizTuru"] = currency.Type;
        values["DovizKuru"] = currency.Rate;
        values[localPrice is null ? "DovizGenelToplam" : "DovizGenelTutar"] = InvoiceCurrencyRules.Foreign(localTotal, currency, 5);
        if (localPrice is not null)
            values["DovizBirimFiyat"] = InvoiceCurrencyRules.Foreign(localPrice.Value, currency, 5);
    }
    internal async Task<object> DocumentCurrencyRate(string kind, int currency, DateTime date, bool dispatch,
        CancellationToken cancellation)
    {
        // The dispatch flag selects the authorization path. Argument checks run only after
        // authorization succeeds.
        if (dispatch) await DispatchAuthorize(kind, "financial-read", cancellation);
        else await AuthorizeLookup(kind, cancellation);
        // Accepted years run from 1900 to 9998.
        if (currency <= 0 || date.Year is < 1900 or >= 9999) throw new ArgumentException("Döviz türü veya tarih geçersiz.");
        // In demo mode type 1 returns rate 1 and any other type returns 0.
        if (Demo) return new { ExchangeRate = currency == 1 ? 1m : 0m };
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(cancellation);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(cancellation);
        // Single throws when the active company has no row or more than one.
        var company = (await Rows(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", cancellation,
            ("@id", menu.AktifSirket.Id))).Single();
        var source = await DocumentCurrencyDefaults.Read(connection, null, menu.SirketNo, company,
            kind == "purchases" ? "purchases" : "sales", date, settings.CommandTimeoutSeconds, cancellation, currency);
        return new { ExchangeRate = source.Rate };
    }
    /// <summary>
    /// Builds the customer ledger row for an invoice. Turu is offset by 20, so invoice type 3 gives
    /// 23. A sales invoice posts total as Borc with GirisCikisKodu -1, and a purchase posts it as
    /// Alacak with +1. AcikTutar starts equal to Tutar, which is the untouched state that
    /// ValidateCustomerEntries later requires.
    /// </summary>
    Dictionary<string, object> CustomerMovement(Dictionary<string, object> header, int id, DateTime now, string username)
    {
        var total = N(header, "GenelToplam");
        var sales = InvoiceDocumentTypes.Sales((int)N(header, "Turu"));
        return new Dictionary<string, object>
        {
            ["SirketKodu"] = menu.SirketNo,
            ["BolumKodu"] = S(header, "BolumKodu"),
            ["Tarih"] = header["Tarih"],
            ["Vade"] = header["Vade"],
            ["No"] = S(header, "No"),
            ["CariId"] = (int)N(header, "CariId"),
            ["Turu"] = 20 + (int)N(header, "Turu"),
            ["HareketModul"] = 3,
            ["HareketBelgeId"] = id,
            ["GirisCikisKodu"] = sales ? -1 : 1,
            ["Tutar"] = total,
            ["DovizTutar"] = InvoiceCurrencyRules.Foreign(total, CurrencyOf(header), 5),
            ["DovizTuru"] = (int)N(header, "DovizTuru"),
            ["DovizKuru"] = N(header, "DovizKuru"),
            ["Borc"] = sales ? total : 0,
            ["Alacak"] = sales ? 0 : total,
            ["AcikTutar"] = total,
            ["Aciklama"] = S(header, "Aciklama"),
            ["GizliAciklama"] = S(header, "GizliAciklama"),
            ["PlasiyerId"] = (int)N(header, "PlasiyerId"),
            ["AmbarId"] = (int)N(header, "AmbarId"),
            ["BelgeOzelKodu"] = S(header, "Ozelkod"),
            ["BelgeNo"] = S(header, "No"),
            ["GizliBelge"] = header.GetValueOrDefault("GizliBelge"),
            ["OdemePlanlandi"] = Present(header.GetValueOrDefault("OdemePlanlandi")),
            ["OdemePlanlananTarih"] = header.GetValueOrDefault("OdemePlanlananTarih"), ["DegistirmeTarihi"] = now,
            ["DegistirenKullanici"] = username
        };
    }
    /// <summary>
    /// The plan is always in type 1 with DovizTutari equal to Tutar. Its payment and counterpart
    /// ids are 0, matching the open, unlinked state that ValidateCustomerEntries accepts.
    /// </summary>
    Dictionary<string, object> CustomerPaymentPlan(Dictionary<string, object> header, int id, int movementId, decimal total) => new()
    {
        ["BelgeId"] = id,
        ["CariId"] = (int)N(header, "CariId"),
        ["DovizTuru"] = 1,
        ["DovizTutari"] = total,
        ["IslemTarihi"] = header["Tarih"],
        ["SirketKodu"] = menu.SirketNo,
        ["Tutar"] = total,
        ["Vade"] = header["Vade"],
        ["OdemeId"] = 0,
        ["ModulNo"] = 3,
        ["CariHareketId"] = movementId,
        ["KarsiIslemId"] = 0,
        ["KarsiIslemCariHareketId"] = 0
    };
    internal async Task<object> CustomerHeader(string kind, int customerId, bool automatic, CancellationToken cancellation, string? contextProgram = null)
    {
        // The authorization path follows contextProgram: the dispatch program for this kind,
        // program "12-2-1", or else the kind's own permissions.
        if (contextProgram == DispatchDocumentTypes.Program(kind))
            await DispatchAuthorize(kind, "financial-read", cancellation);
        else if (contextProgram == "12-2-1")
            await AuthorizeProgram(contextProgram, cancellation);
        else await Permissions(kind, cancellation);
        if (customerId <= 0) throw new ArgumentException("Cari hesap seçin.");
        if (Demo) return new
        {
            CustomerId = customerId,
            Code = "DEMO001",
            Title = "Örnek cari",
            Currency = "TRY",
            TransactionCurrency = "TRY",
            Balance = 1200m,
            RiskLimit = 5000m,
            RiskBalance = 1500m,
            AvailableRisk = 3500m,
            AverageMaturityVisible = true,
            DueDate = DateTime.Today.AddDays(10),
            ShipmentDate = DateTime.Today,
            ShippingBranches = DemoCustomerBranches.InvoiceBranches(customerId),
            Aging = Array.Empty<CustomerAgingLine>()
        };
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(cancellation);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, cancellation, contextProgram ?? Program(kind));
        // A missing card raises the same access-denied exception as a forbidden one, so callers
        // cannot tell the two apart.
        var card = (await Rows(connection, null,
                "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", cancellation,
                ("@id", customerId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Unless access is unrestricted, a card with a department code must be in the allowed
        // departments, and a card with an authorization code must be in the allowed codes. A card
        // whose type is hidden is always refused.
        if (!access.Unrestricted &&
            (!string.IsNullOrEmpty(S(card, "BolumKodu")) && !access.Departments.Contains(S(card, "BolumKodu")) ||
             !string.IsNullOrEmpty(S(card, "YetkiKodu")) && !access.Codes.Contains(S(card, "YetkiKodu")) ||
             access.HiddenTypes.Contains((short)N(card, "Turu"))))
            throw new ErpAccessDeniedException();
        using var companyList = menu.SistemBaglantisiOlustur();
        await companyList.OpenAsync(cancellation);
        var company = (await Rows(companyList!, null,
            "SELECT BelgelerdeOrtalamaVadeGorunsun FROM dbo.Sirketler WHERE ID=@id",
            cancellation, ("@id", menu.AktifSirket.Id))).Single();
        // The company flag decides whether the average maturity is visible in the returned header.
        return await CustomerFinancialReader.DocumentHeader(connection, menu.SirketNo, card,
            Present(company.GetValueOrDefault("BelgelerdeOrtalamaVadeGorunsun")), automatic,
            settings.CommandTimeoutSeconds, cancellation);
    }
    async Task<int> ShippingBranch(SqlConnection connection, SqlTransaction transaction, InvoiceEditInput input,
        Dictionary<string, object>? old, CancellationToken cancellation)
    {
        // An explicit branch id wins. Otherwise the stored branch is kept only while the customer
        // is unchanged, and 0 means no branch.
        var id = input.ShippingBranchId ?? (old is not null && N(old, "CariId") == input.CustomerId ? (int)N(old, "CariSubeId") : 0);
        if (id < 0) throw new ArgumentException("Sevk şubesi geçersiz.");
        if (id == 0) return 0;
        var row = (await Rows(connection, transaction,
            "SELECT CariSubeId,Aktif FROM dbo.CariSube WITH(UPDLOCK,HOLDLOCK) WHERE CariSubeId=@id AND CariId=@customer AND SirketKodu=@company", cancellation,
            ("@id", id), ("@customer", input.CustomerId), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // An inactive branch is refused unless it is the branch already stored for the same
        // customer, so existing invoices can still be saved.
        if (row.GetValueOrDefault("Aktif") is bool active && !active && (old is null || N(old, "CariSubeId") != id || N(old, "CariId") != input.CustomerId))
            throw new CardRuleException("Pasif sevk şubesi seçilemez.");
        return id;
    }
    static void ValidateCustomerEntries(Dictionary<string, object>? old, List<Dictionary<string, object>> movements,
        List<Dictionary<string, object>> plans, InvoicePaymentTermState? term)
    {
        // The caller must pass the stored header, because old is dereferenced without a null
        // check. Every movement must belong to the invoice's company and customer, and must be
        // fully open (AcikTutar equals Tutar). It must also have a matching planned payment and
        // carry none of the listed link flags.
        if (movements.Count == 0 || movements.Any(m => S(m, "SirketKodu") != S(old!, "SirketKodu") ||
            N(m, "CariId") != N(old!, "CariId") || N(m, "AcikTutar") != N(m, "Tutar") || !PlannedPaymentMatches(old!, m) ||
            new[] { "OzelHesapKapatildi", "KurFarkinaDonustu", "DbsKayitId", "Onaylandi", "KontrolEdildi",
                "DisProgramaAktarim", "KonsinyeFarkiDonuldu" }.Any(k => Present(m.GetValueOrDefault(k)))))
            throw new CardRuleException("Tahsilat, onay, özel hesap kapatma veya diğer hareket bağlantıları nedeniyle belge düzenlenemiyor.");
        // The movement total may differ from GenelToplam by at most 0.01, so 100.00 against
        // 100.005 passes.
        if (Math.Abs(movements.Sum(m => N(m, "Tutar")) - N(old!, "GenelToplam")) > .01m)
            throw new CardRuleException("Cari hareket toplamı fatura ile uyuşmuyor.");
        // When the plans match a split layout for the given term, the per-plan checks on OdemeId,
        // amount, due date and foreign amount are skipped.
        var split = term is not null && MatchesSplitPaymentPlans(old!, plans, term);
        foreach (var plan in plans)
        {
            var movement = movements.SingleOrDefault(m => N(m, "ID") == N(plan, "CariHareketId"));
            var single = plans.Count == 1;
            // A single plan must carry the whole invoice total. With several plans, each must
            // equal the Tutar of its own movement, and a plan without a movement fails.
            var expectedAmount = single ? N(old!, "GenelToplam") : movement == null ? 0 : N(movement, "Tutar");
            // Only fields in InvoicePlanFields may hold values. The plan's currency must be type 1
            // or the invoice's type, and the foreign amount may differ by at most 0.00001.
            if (movement == null || N(plan, "KarsiIslemId") != 0 || N(plan, "KarsiIslemCariHareketId") != 0 ||
                (!split && N(plan, "OdemeId") != 0 && N(plan, "OdemeId") != term?.Term?.Id) ||
                plan.Any(p => !InvoicePlanFields.Contains(p.Key) && Present(p.Value)) ||
                N(plan, "CariId") != N(old!, "CariId") ||
                !split && N(plan, "Tutar") != expectedAmount ||
                plan.GetValueOrDefault("Vade") is not DateTime planDue ||
                old!.GetValueOrDefault("Vade") is not DateTime oldDue ||
                !split && planDue.Date != oldDue.Date ||
                N(plan, "DovizTuru") != 1 && N(plan, "DovizTuru") != N(old!, "DovizTuru") ||
                !split && Math.Abs(N(plan, "DovizTutari") -
                    (N(plan, "DovizTuru") == 1 ? expectedAmount : N(old!, "DovizGenelToplam"))) > .00001m)
                throw new CardRuleException("Ödeme planı değişmiş, kapatılmış veya özel ödeme verisi içeriyor. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
        }
        // Outside a split layout, no two plans may point at the same movement.
        if (!split && plans.GroupBy(p => N(p, "CariHareketId")).Any(g => g.Count() > 1))
            throw new CardRuleException("Ödeme planı dağılımı kayıtlı kalemlerin ödeme kodları ve tutarlarıyla uyuşmuyor.");
    }
}
