/*
 * Serves the fixed-asset customer lookup, depreciation posting and document-date feedback of the
 * service. Customer loads one customer under the caller's access rules and returns its balance,
 * risk, currency, e-document flags and the numbering series a new document should use.
 * PostDepreciation locks one depreciation row with every unposted row of the same asset and year
 * and builds an accounting plan from snapshots of accounts, settings, asset and company. It then
 * returns a preview with a version string or, when saved with that same version, writes the
 * voucher and commits. DepreciationUndoPostings previews the vouchers linked to rows being removed
 * and returns a deferred delete that runs in the caller's transaction.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class FixedAssetService
{
    /// <summary>
    /// Permission, scope and customer access are checked before any customer data is returned; an
    /// unknown customer id and a customer outside the caller's rights raise the same access-denied
    /// error.
    /// </summary>
    internal async Task<object> Customer(FixedAssetCustomerInput input, CancellationToken ct)
    {
        // The resolved type drives both the numbering lookup and the electronic decision below;
        // only type 5 can become electronic.
        int type = BrivoVel.Application.FixedAssetDocumentRules.Type(input.Program);
        await Demand(input.Program, "Oku", ct);
        CheckScope(input.Scope);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, input.Program);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var s = Store(c);
        var customer = (await s.Read("SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",
                tx, ct, ("@id", input.Customer))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Unrestricted users skip this block. Otherwise the customer is refused when it has an
        // authorization code or department the user lacks, or a type in the user's hidden list;
        // empty code or department fields restrict nothing.
        if (!access.Unrestricted &&
            ((FixedAssetStore.S(customer, "YetkiKodu") != "" && !access.Codes.Contains(FixedAssetStore.S(customer, "YetkiKodu"))) ||
             (FixedAssetStore.S(customer, "BolumKodu") != "" &&
              !access.Departments.Contains(FixedAssetStore.S(customer, "BolumKodu"))) || access.HiddenTypes.Contains((short)FixedAssetStore.N(customer, "Turu"))))
            throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, menu.AktifKullanici.Id, menu.AktifSirket.Id,
            settings.CommandTimeoutSeconds, ct);
        // DovizTuru above 1 marks a foreign-currency customer; 0 and 1 both count as local, which
        // is why Currency below is raised to at least 1.
        bool foreign = FixedAssetStore.N(customer, "DovizTuru") > 1;
        // Foreign balances sum the currency amount of each movement, as debit when Borc is
        // positive and credit when Alacak is positive. Example: debits of 100 and 50 units and one
        // credit of 30 give 120. Local balances sum Borc minus Alacak.
        var balance = (await s.Read(foreign
                    ? "SELECT COALESCE(SUM(CASE WHEN Borc>0 THEN COALESCE(DovizTutar,0) ELSE 0 END),0)-COALESCE(SUM(CASE WHEN Alacak>0 THEN COALESCE(DovizTutar,0) ELSE 0 END),0) Balance FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id"
                    : "SELECT COALESCE(SUM(Borc-Alacak),0) Balance FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id",
                tx, ct, ("@id", input.Customer))).Single();
        // The foreign flag is passed on so risk is measured in the same unit as the balance.
        decimal risk = await CustomerRiskReader.PlannedPaymentRisk(c,
            tx,
            menu.SirketNo,
            input.Customer,
            settings.CommandTimeoutSeconds,
            ct,
            foreign);
        var numbers = await FixedAssetNumbering.Read(c, tx, new(menu.SirketNo, menu.AktifKullanici.Id,
            menu.BolumNo ?? "", 10, type), ct);
        // Needs type 5 plus either the customer's e-invoice flag or the company's e-archive
        // option; a missing or non-boolean value counts as false.
        bool electronic = type == 5 &&
                          (customer.GetValueOrDefault("Efatura") is bool cv && cv ||
                           options.Company.GetValueOrDefault(
                               "EarsivKullanicisi") is bool ce && ce);
        // Operation 1 for e-invoice customers, 2 otherwise; it only matters when electronic is
        // true.
        int operation = customer.GetValueOrDefault("Efatura") is bool evl && evl ? 1 : 2;
        // Electronic documents look in module 16 with the operation above, others in module 10
        // with the document type; a dynamic series owned by the current user is preferred.
        var number = numbers.FirstOrDefault(n => n.Item1.Module == (electronic ? 16 : 10) &&
                                                 n.Item1.Operation == (electronic ? operation : type) &&
                                                 n.Item2.Mode == "dynamic" &&
                                                 n.Item2.UserId == menu.AktifKullanici.Id);
        // With no user-owned dynamic match, Item2 of the default tuple is null and the first
        // standard series of the same module and operation is tried; if that also fails, Number is
        // returned as null.
        if (number.Item2 == null) number = numbers.FirstOrDefault(n => n.Item1.Module == (electronic ? 16 : 10) &&
                                                                        n.Item1.Operation ==
                                                                        (electronic ? operation : type) &&
                                                                        n.Item2.Mode == "standard");
        // True when the customer defaults to hidden documents, null when only the company option
        // is set, false otherwise; the customer flag is checked first.
        bool? encrypted = customer.GetValueOrDefault("GizliBelgeOndeger") is bool go && go
            ? true
            : options.Company.GetValueOrDefault(
                "GizliBelgeYapisiFiiliGercekSeklindeOlsun") is bool ge && ge ? null : false;
        // AvailableRisk is the risk limit minus planned-payment risk, e.g. limit 10000 and risk
        // 2500 give 7500. Inactive is true only for an explicit false in Aktif, so null reads as
        // active.
        return new
        {
            Code = FixedAssetStore.S(customer, "Kodu"), Name = FixedAssetStore.S(customer, "Adi"),
            Currency = Math.Max(1, FixedAssetStore.N(customer, "DovizTuru")),
            CurrencyLocked = customer.GetValueOrDefault("DovizTuruKilitli") is bool cl && cl, Encrypted = encrypted,
            Balance = FixedAssetStore.D(balance, "Balance"),
            Risk = risk, AvailableRisk = FixedAssetStore.D(customer, "Risklimit") - risk,
            Scenario = FixedAssetStore.N(customer, "EfaturaSenaryo"), Electronic = electronic,
            EInvoice = customer.GetValueOrDefault("Efatura") is bool ev && ev, Number = number.Item2,
            Inactive = customer.GetValueOrDefault("Aktif") is bool ac && !ac
        };
    }

    /// <summary>
    /// Nothing is deleted here; the returned delegate removes each previewed voucher by id and
    /// version on the same transaction, so the caller must invoke it before that transaction ends.
    /// </summary>
    private async Task<(object[] ids, Func<CancellationToken, Task> delete)> DepreciationUndoPostings(
        Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx,
        List<Dictionary<string, object?>> remove,
        CancellationToken ct)
    {
        // A row marked posted but with no voucher id is a broken link and is reported as a 409
        // conflict instead of being skipped.
        if (remove.Any(r => r.GetValueOrDefault("Muhasebelesti") is bool a && a && FixedAssetStore.N(r, "MuhasebeFisId") <= 0))
            throw new CardRuleException(
                "Amortisman muhasebe işareti taşıyor ancak bağlı fiş bulunmuyor. Kayıt ilişkisini kontrol edin.", 409);
        // Rows are grouped by voucher so each voucher is previewed and removed once, however many
        // rows point to it.
        var groups = remove.Where(r => FixedAssetStore.N(r, "MuhasebeFisId") > 0)
            .GroupBy(r => FixedAssetStore.N(r, "MuhasebeFisId")).ToArray();
        // With no linked vouchers the result is an empty array and a no-op delegate, so callers
        // can invoke it unconditionally.
        if (groups.Length == 0) return ([], (CancellationToken _) => Task.CompletedTask);
        var source = await accounting.CustomerSourceAccess("Cikar", ct);
        AccountingVoucherStore store = accounting.SourcePostingStore(c, source);
        var previews = new List<SourcePostingPreview>();
        foreach (var group in groups)
        {
            var scopes = group.Select(r => (FixedAssetStore.N(r, "DemirBasId"), FixedAssetStore.N(r, "Yil")))
                .Distinct().ToArray();
            // Each voucher must belong to exactly one asset and year pair, because the preview is
            // scoped to that pair.
            if (scopes.Length != 1)
                throw new CardRuleException(
                    "Amortisman muhasebe bağlantısı birden fazla demirbaş/yıl grubuna ait. Kayıt ilişkisini kontrol edin.",
                    409);
            previews.Add(await store.PreviewSourcePosting(group.Key, tx, ct, null, 0, scopes[0].Item1, scopes[0].Item2));
        }
        return (previews.Cast<object>().ToArray(), async cancel =>
        {
            foreach (var p in previews) await store.RemoveSourcePosting(p.Id, p.Version, tx, cancel);
        });
    }

    /// <summary>
    /// Called twice per posting: with save false it returns a preview and version, then with save
    /// true the caller must send that version back. On the preview path the transaction is disposed
    /// uncommitted, which rolls it back and frees the locks.
    /// </summary>
    internal async Task<object> PostDepreciation(
        FixedAssetPostingCommand input,
        bool save,
        CancellationToken ct)
    {
        const string module = "12-2-5";
        await Demand(module, "Oku", ct);
        CheckScope(input.Scope);
        var ledger = await accounting.CustomerSourceAccess("Ekle", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var store = Store(c);
        // UPDLOCK with HOLDLOCK keeps the selected row locked until the transaction ends.
        var selected = (await store.Read(
                    "SELECT * FROM dbo.DemirbasAmortisman WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
                    tx, ct, ("@id", input.Id))).SingleOrDefault() ??
            throw new ErpAccessDeniedException();
        // Either the posted flag or an existing voucher id blocks a second posting.
        if (selected.GetValueOrDefault("Muhasebelesti") is bool posted && posted ||
            FixedAssetStore.N(selected, "MuhasebeFisId") > 0)
            throw new CardRuleException("Amortisman kaydı önceden muhasebeleşmiş. Bağlı muhasebe fişini açın.", 409);
        var asset = await store.Card(FixedAssetStore.N(selected, "DemirBasId"), tx, ct);
        // The whole unposted set of that asset and year is posted together in id order, so any row
        // of the group yields the same plan.
        var rows = await store.Read(
            "SELECT * FROM dbo.DemirbasAmortisman WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND DemirBasId=@asset AND Yil=@year AND ISNULL(Muhasebelesti,0)=0 ORDER BY Id",
            tx, ct,
            ("@asset", FixedAssetStore.N(selected, "DemirBasId")),
            ("@year", FixedAssetStore.N(selected, "Yil")));
        // An empty set or a row that already has a voucher means the group changed after it was
        // listed.
        if (rows.Count == 0 ||
            rows.Any(r => FixedAssetStore.N(r, "MuhasebeFisId") > 0))
            throw new CardRuleException("Amortisman grubunun muhasebe bağlantıları değişmiş. Listeyi yenileyin.", 409);
        // Each distinct row date is checked against period rules of module 10; the plan date is
        // checked against module 11 further down.
        foreach (var date in rows.Select(r => FixedAssetStore.Date(r, "Tarih")).Distinct())
            await ErpDocumentPeriodRules.DemandDate(c, tx, menu.SirketNo, 10, date,
                settings.CommandTimeoutSeconds, ct);
        // HOLDLOCK keeps the accounts and posting settings stable between reading them and writing
        // the voucher.
        var accounts = await store.Read("SELECT * FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",
            tx, ct);
        var options = await store.Read(
            "SELECT * FROM dbo.MuhasebelestirmeAyar WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id", tx, ct);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id",
                settings.CommandTimeoutSeconds,
                ct,
                ("@id", menu.AktifSirket.Id)))
            .Single();
        var snapshot = new BrivoVel.Application.AccountingCodes.AccountingCodeSnapshot();
        snapshot.MuhasebeHesapPlani.AddRange(accounts.Select(CardRecordValues.Materialize<BrivoVel.Application.AccountingCodes.MuhasebeHesapPlani>));
        snapshot.MuhasebelestirmeAyar.AddRange(options.Select(CardRecordValues.Materialize<BrivoVel.Application.AccountingCodes.MuhasebelestirmeAyar>));
        var assets = new BrivoVel.Application.AccountingCodes.FixedAssetPostingSnapshot();
        assets.DemirbasAmortisman.AddRange(rows.Select(CardRecordValues.Materialize<BrivoVel.Application.AccountingCodes.DemirbasAmortisman>));
        assets.Demirbaslar.Add(BrivoVel.Application.CardRecordValues.Materialize<BrivoVel.Application.AccountingCodes.Demirbaslar>(asset));
        var model = CardRecordValues.Materialize<BrivoVel.Application.AccountingCodes.Sirketler>(company);
        var compare = await DocumentAccountingTextPolicy.Create(c,
            tx,
            ["MuhasebeHesapPlani"],
            snapshot.MuhasebeHesapPlani.Cast<object>()
                .Concat(assets.Demirbaslar.Cast<object>())
                .Append(model)
                .ToArray(),
            settings.CommandTimeoutSeconds,
            ct,
            ["Kod", "SirketKodu"]);
        var plan = new BrivoVel.Application.AccountingCodes
                .DocumentAccountingProjection(snapshot, model)
                { AssetSource = assets, CompareText = compare }
            .PostFixedAsset(input.Id, true);
        await ErpDocumentPeriodRules.DemandDate(c, tx, menu.SirketNo, 11, plan.Date,
            settings.CommandTimeoutSeconds, ct);
        // A null department becomes empty, and restricted ledger users must have it among their
        // allowed departments.
        string department = menu.BolumNo ?? "";
        if (!ledger.Access.Unrestricted && !ledger.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        // The version covers every input that shapes the plan, including the plan and department,
        // so a change to any of them yields a different string.
        string version = FixedAssetStore.Version([
            asset,
            company,
            new() { ["department"] = department, ["plan"] = plan },
            ..rows, ..accounts, ..options
        ]);
        // Account codes in the preview come from the same snapshot the plan was built from.
        if (!save)
            return new
            {
                Scope,
                Version = version,
                plan.Description,
                TotalDebit = plan.Lines.Sum(l => l.Borc),
                RowIds = rows.Select(r => FixedAssetStore.N(r, "Id")),
                Lines = plan.Lines.Select(l => new
                {
                    Code = snapshot.MuhasebeHesapPlani.Single(a => a.Id == l.HesapId).Kod,
                    l.Borc,
                    l.Alacak,
                    l.DovizTuru,
                    l.DovizKuru,
                    l.DovizTutari
                })
            };
        // Saving fails with 409 unless the version matches the preview, so the voucher written is
        // the one the user saw.
        if (input.Version != version)
            throw new CardRuleException("Amortisman grubu, demirbaş, hesap planı veya ayarlar değişti. Önizlemeyi yenileyin.", 409);
        var context = new BankContext(ledger.Company, ledger.CompanyId,
            ledger.UserId, ledger.UserName, ledger.Access);
        var state = new DocumentAccountingState(snapshot, model, selected, [], version);
        // All locked row ids are passed so every row in the group is tied to the one voucher;
        // commit happens only after the writer returns.
        int accountingId = await new DocumentPostingWriter(c, tx, context,
            settings.CommandTimeoutSeconds).FixedAssetDepreciation(rows
            .Select(r => FixedAssetStore.N(r, "Id")).ToArray(), asset, plan, state, department, ct);
        await tx.CommitAsync(ct);
        return new { AccountingId = accountingId };
    }

    internal async Task<object> DocumentDate(FixedAssetDocumentDateInput input,
        CancellationToken ct)
    {
        BrivoVel.Application.FixedAssetDocumentRules.Type(input.Program);
        await Demand(input.Program, "Oku", ct);
        CheckScope(input.Scope);
        // Only the department is checked here, not customer codes or types.
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct,
            input.Program);
        if (!access.Unrestricted && !access.Departments.Contains(input.Department))
            throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Only the date part of the input is passed, together with today's date.
        return await ErpDepartmentDateFeedback.Read(system, menu.SirketNo, menu.AktifSirket.Id,
            menu.AktifKullanici.Id, input.Department, input.Date.Date, input.NewRecord, DateTime.Today,
            settings.CommandTimeoutSeconds, ct);
    }
}
