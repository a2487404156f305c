/*
 * Saves a dispatch document as one header row in dbo.MalzemeFisleri and its lines in
 * dbo.BelgeDetaylari, either as a new document or as an edit of a stored one. SaveAsync first
 * checks access, session scope, input fields and company and user options. It then reads and locks
 * the customer, department, warehouse, salesperson and material rows and runs the currency,
 * package, serial, stock, cost, risk and numbering checks. After that it writes the header,
 * deletes removed lines, writes each line with its lot and serial data, and logs the change. The
 * work runs on its own serializable transaction, or on a connection and transaction that a batch
 * import passes in, while a separate lookup connection reads company and user options. InvoiceCost
 * supplies the header cost, and PackageRow shapes input lines for the mixed-package check.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns an anonymous object with the saved header Id, the document number and the
    /// rollbackOnly flag. importProgram, batchConnection and batchTransaction are used together by
    /// import callers. rollbackOnly runs the whole save and then rolls back, but only when this
    /// method owns the transaction.
    /// </summary>
    public async Task<object> SaveAsync(
        DispatchEditInput request,
        CancellationToken ct,
        string? importProgram = null,
        SqlConnection? batchConnection = null,
        SqlTransaction? batchTransaction = null,
        bool rollbackOnly = false)
    {
        // Called here and again just before the commit, so the same check wraps the whole save.
        DispatchSourceRules.Verify();
        // An import call may only run the 98-014-04 program, only for a new
        // document, and only inside the caller's connection and transaction.
        if (importProgram is not null
            && (importProgram != "98-014-04"
                || batchConnection == null
                || batchTransaction == null
                || request.Document.Id != 0))
            throw new ErpAccessDeniedException();
        // document is reassigned later by currency resolution and payments, so each later step
        // sees the adjusted copy rather than the raw request.
        var document = request.Document;
        var amounts = Amounts(request);
        // An import captures a write authority whose Access replaces the normal authorization, and
        // it is kept so the write can be reauthorized before the commit.
        var write = importProgram is not null
            ? await CaptureWriteAuthority(document.Kind, false, ct, importProgram)
            : null;
        var authority = write?.Access;
        // Without an import authority, an Id above zero asks for "edit" rights and Id 0 asks for
        // "add" rights.
        authority ??= await DispatchAuthorize(document.Kind, document.Id > 0 ? "edit" : "add", ct);
        if (Demo)
            throw new ArgumentException("Örnek ortamda mali kayıt yapılmaz.");
        // The scope the client was given must still equal "userId:companyId"; for example, user 7
        // in company 3 must send "7:3", or the save fails with 409.
        if (document.Scope != $"{context.AktifKullanici.Id}:{context.AktifSirket.Id}")
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. İrsaliyeyi yeniden açın.", 409);
        var types = await DispatchTypes(document.Kind, ct);
        // Type must be among the kind's allowed types, the number must be non-blank and at most 50
        // characters, the year must be at least 1900, the customer and warehouse ids must be
        // positive, and the department must be non-blank.
        if (!types.Contains(document.Type) || string.IsNullOrWhiteSpace(document.Number) || document.Number.Length > 50
            || document.Date.Year < 1900 || document.CustomerId <= 0 || string.IsNullOrWhiteSpace(document.Department) || document.WarehouseId <= 0)
            throw new ArgumentException("İrsaliye türü, no, tarih, cari, bölüm ve ambarı kontrol edin.");
        // A restricted authority needs the department in its list, and also the authorization code
        // when one is given; an empty code passes.
        if (!authority.Unrestricted && (!authority.Departments.Contains(document.Department)
            || (!string.IsNullOrEmpty(document.AuthorizationCode) && !authority.Codes.Contains(document.AuthorizationCode))))
            throw new ErpAccessDeniedException();
        // Any Other payload or any line ExtraTax rejects the whole save.
        if (document.Other is { } || document.Lines.Any(static l => l.ExtraTax is { }))
            throw new CardRuleException("Kaynak irsaliye formunda bulunmayan ek vergi veya fatura özel işlem girdisi bu irsaliye akışında desteklenmiyor.", 409);
        // This system connection has no transaction; it is used only for company and user option
        // reads.
        using var lookup = context.SistemBaglantisiOlustur();
        await lookup.OpenAsync(ct);
        // Single throws unless exactly one company row exists.
        var company = (await Rows(lookup, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", context.AktifSirket.Id))).Single();
        // The company flag that makes a salesperson mandatory depends on the type: types 13 and
        // 17–19 read BelgelerdePlasiyerSecimiZorunlu, and every other type reads
        // AlisBelgelerindePlasiyerZorunlu. For example, type 18 with SalespersonId 0 and that flag
        // set is rejected.
        var missingOrder = document.SalespersonId <= 0
            && Present(company.GetValueOrDefault(document.Type is 13 or >= 17 and <= 19
                ? "BelgelerdePlasiyerSecimiZorunlu"
                : "AlisBelgelerindePlasiyerZorunlu"));
        if (missingOrder)
            throw new ArgumentException("Satış temsilcisi zorunludur.");
        // For type 11 with the project flag set, a line fails when Extra is null or ProjectId is
        // null, zero or negative, since "is not > 0" matches all of these.
        if (document.Type == 11 && Present(company.GetValueOrDefault("AlislardaProjeKoduZorunlu"))
            && document.Lines.Any(static l => l.Extra?.ProjectId is not > 0))
            throw new ArgumentException("Alım kalemlerinde proje kodu zorunludur.");
        // Batch callers must pass both objects or neither, and the transaction must belong to the
        // passed connection.
        if ((batchConnection == null) != (batchTransaction == null)
            || (batchTransaction is not null && batchTransaction.Connection != batchConnection))
            throw new ArgumentException("Geçersiz ortak kayıt transactionı.");
        // A standalone save owns its connection and transaction below. A batch
        // caller supplies both; every child row inside this method uses that
        // exact unit of work.
        using var ownedConnection = batchConnection is null
            ? context.SirketBaglantisiOlustur()
            : null;
        // Only an owned connection is opened here; a batch connection is expected to be open
        // already.
        var connection = batchConnection ?? ownedConnection!;
        if (ownedConnection is not null)
            await connection.OpenAsync(ct);
        // The owned transaction is Serializable, so the HOLDLOCK reads below keep their ranges
        // until commit. If an exception leaves it uncommitted, disposal at the end of the method
        // rolls it back.
        using var ownedTransaction = batchTransaction is null
            ? (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)
            : null;
        var transaction = batchTransaction ?? ownedTransaction!;
        // For a new document, before is null and beforeLines is empty, so every later lookup by
        // line id finds nothing.
        var (before, beforeLines) = document.Id > 0
            ? await DispatchRecord(connection, transaction, document.Kind, document.Id, authority, ct)
            : (null, new List<Dictionary<string, object?>>());
        if (document.Id > 0)
        {
            // Optimistic concurrency: a version computed from the stored header and lines must
            // equal the version the client loaded.
            if (Version(before, beforeLines, null, null) != document.Version)
                throw new CardRuleException("İrsaliye başka bir kullanıcı tarafından değiştirildi. Yeniden açın.", 409);
            if (N(before, "Turu") != document.Type)
                throw new ArgumentException("İrsaliye türü değiştirilemez.");
            // Any issue found on the stored document blocks the edit; all issues are joined with "
            // · " into one 409 message.
            var issues = DispatchIssues(before, beforeLines, false, false);
            if (issues.Count > 0) throw new CardRuleException(string.Join(" · ", issues), 409);
            // The stored date is checked here and the incoming date is checked further down, so
            // moving a document to a new date checks both.
            await DispatchPeriod(connection, transaction, (DateTime)before!["Tarih"]!, ct);
        }
        var currentUser = await ErpUserCompanyOptionsReader.Read(
            lookup,
            context.AktifKullanici.Id,
            context.AktifSirket.Id,
            options.CommandTimeoutSeconds,
            ct);
        var currentUserOptions = currentUser.User;
        // Admins, and users with the GizliBelgeKullanimi option, count as omitting hidden
        // documents for the visibility rules.
        var omitsHidden = context.AktifKullanici.Admin
            || Present(currentUserOptions.GetValueOrDefault("GizliBelgeKullanimi"));
        // A new document takes the default from the company and user options. An existing one
        // takes its stored GizliBelge, which is null when that value is not a bool.
        bool? hiddenCandidate = before is null
            ? DocumentVisibilityRules.Default(
                omitsHidden,
                Present(company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun")),
                Present(currentUserOptions.GetValueOrDefault("GizliBelgeOndeger")))
            : before.GetValueOrDefault("GizliBelge") as bool?;
        // This resolved value is written to the header and to every line.
        var preservedVisibility = DocumentVisibilityRules.Resolve(
            document.Visibility,
            hiddenCandidate,
            omitsHidden,
            Present(company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun")));
        await DispatchPeriod(connection, transaction, document.Date, ct);
        // Amounts are computed again after currency resolution so that the totals use the resolved
        // currency values.
        document = ResolveCurrencyInput(document, before, beforeLines);
        amounts = Amounts(request with { Document = document });
        await ValidateCurrencies(connection, transaction, document, ct);
        // The import program, when present, replaces the kind's own program for extra-field
        // validation.
        await ValidateExtras(
            connection,
            transaction,
            document,
            ct,
            importProgram ?? DispatchDocumentTypes.Program(document.Kind));
        await ValidateLineExemptions(connection, transaction, document, beforeLines, ct);
        // Column metadata of dbo.BelgeDetaylari feeds a checker that is called with a value and a
        // column name to check that the value fits that column.
        var databaseTypes = await Rows(connection, transaction,
            "SELECT name,scale,max_length,system_type_id FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.BelgeDetaylari')", ct);
        var decimalColumns = SqlDecimalPrecision.Checker(databaseTypes);
        SqlDecimalPrecision.Validate(document, decimalColumns, true);
        decimalColumns(document.Currency.Rate, "DovizKuru");
        // UPDLOCK with HOLDLOCK keeps the customer row locked until the transaction ends. A
        // missing row, or one from another company, is treated as access denied.
        var customers = await Rows(connection, transaction,
            "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",
            ct, ("@id", document.CustomerId), ("@company", context.SirketNo));
        var customer = customers.SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if (!RecordInScope(authority, customer) || authority.HiddenTypes.Contains((short)N(customer, "Turu")))
            throw new ErpAccessDeniedException();
        // Only an explicit false blocks the save; a null Aktif passes.
        if (customer.GetValueOrDefault("Aktif") is false)
            throw new CardRuleException("Pasif cariyle kayıt yapılamaz.", 409);
        var departments = await Rows(connection, transaction, "SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@code",
            ct, ("@company", context.SirketNo), ("@code", document.Department));
        // Exactly one department row must match this company and code.
        if (departments.Count != 1) throw new ErpAccessDeniedException();
        var warehouses = await Rows(connection, transaction, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",
            ct, ("@id", document.WarehouseId), ("@company", context.SirketNo));
        var warehouse = warehouses.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A salesperson is optional, but when one is given it must exist in this company and be
        // active; a NULL Aktif counts as active.
        if (document.SalespersonId > 0 && (await Rows(connection, transaction,
            "SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE PlasiyerId=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1",
            ct, ("@id", document.SalespersonId), ("@company", context.SirketNo))).Count != 1)
            throw new ErpAccessDeniedException();
        // Materials are locked in ascending key order so the lock order
        // depends on the row content alone.
        var materials = new Dictionary<int, Dictionary<string, object?>>();
        // Distinct ids in ascending order: for example, lines with materials 9, 4 and 9 lock 4 and
        // then 9, once each.
        foreach (var materialId in document.Lines.Select(static l => l.MaterialId).Distinct().Order())
        {
            // Rows with Turu 5 are excluded by the query, so such materials fail as access denied.
            var material = (await Rows(connection, transaction,
                "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company AND Turu<>5",
                ct, ("@id", materialId), ("@company", context.SirketNo))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            if (!RecordInScope(authority, material)) throw new ErpAccessDeniedException();
            // As with the customer, only an explicit false Aktif is rejected.
            if (material.GetValueOrDefault("Aktif") is false)
                throw new CardRuleException("Pasif malzeme kaydedilemez.", 409);
            // Serial, variant, deposit-linked and measure-calculated materials
            // carry line mechanics this flow does not support.
            if ((Present(material.GetValueOrDefault("SeriNoZorunlu")) && !Present(material.GetValueOrDefault("TeknikServisTakipli")))
                || new[] { "DepozitoBaglantiId", "OlcuMiktarHesaplasin" }.Any(c => N(material, c) != 0)
                || (await Rows(connection, transaction, "SELECT TOP(1) MalzemeId FROM dbo.MalzemeVaryantTablosu WITH(HOLDLOCK) WHERE MalzemeId=@id",
                    ct, ("@id", materialId))).Count > 0)
                throw new CardRuleException($"Malzemenin seri/varyant/depozito/özel hesap akışı var: {S(material, "Kodu")}", 409);
            materials[materialId] = material;
        }
        // Payments may return a changed document, which the unit and serial steps then use.
        document = await DispatchPayments(connection, transaction, document, beforeLines, amounts, ct);
        // units, dispatchSerials and amounts.Lines are parallel to document.Lines by index, so
        // line order must not change after this point.
        var units = document.Lines.Select(line => InvoiceUnits.Resolve(materials[line.MaterialId], line)).ToArray();
        for (var i = 0; i < units.Length; i++)
        {
            decimalColumns(units[i].Factor, "BrmCarpani");
            // The base quantity is quantity × factor; for example, 3 × 12 = 36 must fit the
            // AnaMiktari column.
            decimalColumns(document.Lines[i].Quantity * units[i].Factor, "AnaMiktari");
            decimalColumns(document.Lines[i].Currency.Rate, "DovizKuru");
        }
        // Mixed-package rules are checked against the input lines, the locked materials and the
        // stored lines before anything is written.
        await DocumentMixedPackageStore.Validate(
            connection,
            transaction,
            context.SirketNo,
            document.Lines.Select((line, i) => PackageRow(line, units[i])).ToArray(),
            materials,
            beforeLines,
            options.CommandTimeoutSeconds,
            ct);
        var serialStore = new DocumentSerialStore(connection, transaction, options.CommandTimeoutSeconds, context.SirketNo);
        var dispatchSerials = new List<int[]>();
        for (var i = 0; i < document.Lines.Length; i++)
        {
            var line = document.Lines[i];
            // Serials are validated per line with the resolved unit factor and the stored line of
            // the same id, and the results are kept by index for the write loop.
            dispatchSerials.Add(await serialStore.Validate(
                line with { UnitFactor = units[i].Factor },
                materials[line.MaterialId],
                beforeLines.SingleOrDefault(r => N(r, "ID") == line.Id),
                ct,
                true));
        }
        foreach (var line in document.Lines)
        {
            // A material with a TevkifatKodu requires the line to choose a withholding code.
            if (!string.IsNullOrEmpty(S(materials[line.MaterialId], "TevkifatKodu"))
                && string.IsNullOrEmpty(line.Extra?.WithholdingCode))
                throw new ArgumentException("Tevkifat tanımlı malzemenin tevkifat kodunu seçin.");
        }
        // The check input forces VAT-excluded prices and carries each line's resolved unit factor.
        var calculation = DispatchCalculations.CalculationInput(document) with
        {
            VatIncluded = false,
            Lines = document.Lines.Select((line, i) => line with { UnitFactor = units[i].Factor }).ToArray()
        };
        await ValidateStock(connection, transaction, calculation, warehouse, materials, ct, document.Type);
        await ValidateSaleCost(connection, transaction, calculation, company, materials, ct);
        await ValidateCustomerRisk(connection, transaction, calculation, amounts.Total, customer, before, ct);
        // When the company's TevkifatSiniri is null, 9900 is passed as the threshold.
        InvoiceCompanyRules.WithholdingThreshold(
            calculation,
            amounts,
            company.GetValueOrDefault("TevkifatSiniri") is null
                ? 9900
                : N(company, "TevkifatSiniri"));
        // Zero-priced lines need explicit confirmation only when the company's zero-price warning
        // flag is set.
        if (document.Lines.Any(static l => l.Price == decimal.Zero) && Present(company.GetValueOrDefault("FaturaIardaFiyatSifirUyarisi")) && !document.ZeroPriceConfirmed)
            throw new CardRuleException("Sıfır fiyatlı kalemler için onay gerekiyor.", 409);
        // The set of lines to delete is derived from the stored line ids, the submitted line ids
        // and the ids the client marked as removed.
        var removed = InvoiceLineRemovalRules.Resolve(
            beforeLines.Select(l => (int)N(l, "ID")),
            document.Lines.Select(l => l.Id),
            document.RemovedLineIds);
        // Link checks run over every stored line id, not only the ids being removed.
        await ValidateLineRemovalLinks(
            connection,
            transaction,
            beforeLines.Select(l => (int)N(l, "ID")).ToArray(),
            ct,
            true,
            false,
            true);
        var proposedLots = await PrepareLots(connection, transaction, document, beforeLines, materials, ct);
        // An import decides the electronic flag from the company and customer flags directly;
        // other saves ask DispatchElectronic.
        var electronic = importProgram == "98-014-04"
            ? Present(company.GetValueOrDefault("EfaturaKullanicisi"))
                && Present(customer.GetValueOrDefault("EIrsaliye"))
            : await DispatchElectronic(connection, transaction, authority, document.CustomerId, ct);
        // An edit fails if the customer's electronic status no longer matches the stored Eirsaliye
        // value.
        if (before is not null && Present(before.GetValueOrDefault("Eirsaliye")) != electronic)
            throw new CardRuleException("Carinin e-irsaliye durumu değişmiş; belgeyi yeniden kontrol edin.", 409);
        // Only new documents consume a number, and the scope uses 16 and 10 for electronic
        // documents and 3 with the document type otherwise.
        if (document.Id == 0) await ErpNumbering.Consume(
            connection,
            transaction,
            new ErpNumberScope(context.SirketNo, context.AktifKullanici.Id, document.Department,
                electronic ? 16 : 3, electronic ? 10 : document.Type),
            document.NumberingMode,
            document.NumberTemplateId,
            document.Number.Trim(),
            ct);
        // The duplicate check excludes this document. An electronic number clashes with any
        // electronic document, while other numbers clash only within the same type, and for type
        // 11 only for the same customer. The range lock holds the number until commit.
        if ((await Rows(connection, transaction,
            "SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Id<>@id AND ((@electronic=1 AND Eirsaliye=1) OR (@electronic=0 AND Turu=@type AND (@purchase=0 OR CariId=@customer)))",
            ct, ("@company", context.SirketNo), ("@no", document.Number.Trim()), ("@id", document.Id), ("@type", document.Type),
            ("@electronic", electronic ? 1 : 0), ("@purchase", document.Type is 11 ? 1 : 0), ("@customer", document.CustomerId))).Count > 0)
            throw new CardRuleException("İrsaliye numarası daha önce kullanılmış.", 409);
        // A new electronic document of type 15–19 needs a number check, and so does an edited
        // electronic type 16–18 whose trimmed number changed, for example "A1" to "A2".
        var freshElectronic = before is null && electronic && document.Type is >= 15 and <= 19;
        var changedElectronic = before is not null && electronic && document.Type is >= 16 and <= 18
                                && document.Number.Trim() != S(before, "No");
        // A non-null approval result is logged after the document is saved.
        var dispatchApprovalNumber = freshElectronic || changedElectronic
            ? await CheckDispatchNumber(
                connection,
                transaction,
                document.Number.Trim(),
                document.Date,
                document.Id,
                document.ElectronicDispatchNumberApproval,
                ct,
                freshElectronic)
            : null;
        var user = context.AktifKullanici;
        // One timestamp and editor label are shared by the header and all lines.
        var now = DateTime.Now;
        var editor = $"{user.DisplayName} · Web App";
        // Header column values; Brut and Tutar both take the gross amount.
        var h = new Dictionary<string, object?>
        {
            ["Turu"] = document.Type,
            ["SirketKodu"] = context.SirketNo,
            ["BolumKodu"] = document.Department,
            ["Durumu"] = 0,
            ["Tarih"] = document.Date,
            ["SevkTarihi"] = request.DispatchDate,
            ["Vade"] = document.DueDate,
            ["No"] = document.Number.Trim(),
            ["CariId"] = document.CustomerId,
            ["AmbarId"] = document.WarehouseId,
            ["PlasiyerId"] = document.SalespersonId,
            ["CariSubeId"] = await ShippingBranch(connection, transaction, document, before, ct),
            ["BelgeNo"] = document.DocumentNumber,
            ["Ozelkod"] = document.SpecialCode,
            ["YetkiKodu"] = document.AuthorizationCode,
            ["Aciklama"] = document.Description,
            ["GizliAciklama"] = document.PrivateDescription,
            ["Brut"] = amounts.Gross,
            ["Tutar"] = amounts.Gross,
            ["Isk"] = amounts.Discount,
            ["GenelIsk1"] = document.GeneralDiscount,
            ["GenelIskTutar1"] = amounts.GeneralDiscount,
            ["Net"] = amounts.Net,
            ["Kdv"] = amounts.Tax,
            ["GenelToplam"] = amounts.Total,
            ["TevfikatTutar"] = amounts.Withholding,
            ["FaturalanmayacakSevkAmacli"] = request.ShippingOnly,
            ["Eirsaliye"] = electronic,
            ["DuzeltenKullaniciId"] = user.Id,
            ["DuzeltenKullaniciAdiSoyadi"] = editor,
            ["DuzeltmeZamani"] = now
        };
        // The user's MaliyetleriHesaplama flag is read on the lookup connection and passed as
        // InvoiceCost's lastPurchaseOnly.
        var company2 = (await Rows(lookup, null, "SELECT MaliyetleriHesaplama FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", context.AktifKullanici.Id))).Single();
        var cost = await InvoiceCost(connection, transaction, document, units, Present(company2.GetValueOrDefault("MaliyetleriHesaplama")), ct);
        h["Maliyet"] = cost;
        // Profit is net minus cost; for example, a net of 120 and a cost of 90 give 30.
        h["KarZarar"] = amounts.Net - cost;
        h["EkKdv"] = 0m;
        var action = document.Id == 0 ? "ekledi" : "değiştirdi";
        // Freight columns are set only when a supplement is sent.
        if (request.Supplement is not null)
        {
            var freight = DispatchFreightRules.Calculate(request.Supplement.Freight);
            h["NakliyeBedelsiz"] = freight.Free;
            h["NakliyeMiktari"] = freight.Quantity;
            h["NakliyeBrmFiyati"] = freight.Price;
            h["NakliyeTutari"] = freight.Total;
        }
        // Currency columns come from the header total; the header passes no unit price.
        CurrencyValues(h, document.Currency, amounts.Total, null);
        // Transport snapshot values are copied over any header key of the same name.
        var transport = await TransportSnapshot(connection, transaction, document.Transport, ct);
        foreach (var pair in transport)
            h[pair.Key] = pair.Value;
        // Import saves set the type text only when the company flag is set, "IADE" for type 16 and
        // "SATIS" otherwise, and copy the scenario from the customer when the document is
        // electronic.
        if (importProgram == "98-014-04")
        {
            if (Present(company.GetValueOrDefault("EfaturaKullanicisi")))
                h["EirsaliyeTipiText"] = document.Type == 16 ? "IADE" : "SATIS";
            if (electronic)
            {
                h["EirsaliyeSenaryo"] = customer.GetValueOrDefault("EfaturaSenaryo");
                h["EirsaliyeSenaryoText"] = customer.GetValueOrDefault("EfaturaSenaryoText");
            }
        }
        else if (electronic)
        {
            // An outbound electronic dispatch, where Direction is negative, needs both a carrier
            // id and a driver id above zero.
            if (DispatchCalculations.Direction(document.Type) < 0
                && !(document.Transport?.CarrierId > 0 && document.Transport?.DriverId > 0))
                throw new ArgumentException("Çıkış e-irsaliyesinde taşıyıcı firma ve personel seçilmelidir.");
            // The transport check uses the request's DispatchDate, and an empty transport record
            // when none was given.
            await ValidateElectronicDispatchTransport(
                connection,
                transaction,
                document with
                {
                    Transport = (document.Transport ?? new InvoiceTransport(0, 0, "", false, null)) with { DispatchDate = request.DispatchDate }
                },
                h,
                ct);
            h["EirsaliyeSenaryo"] = 0;
            h["EirsaliyeSenaryoText"] = "TEMELIRSALIYE";
            h["EirsaliyeTipi"] = 0;
            h["EirsaliyeTipiText"] = "SEVK";
        }
        // Insert-only audit columns. The GizliBelge false set here is replaced below by the
        // resolved visibility.
        if (document.Id == 0)
        {
            h["EklemeZamani"] = now;
            h["EkleyenKullaniciId"] = user.Id;
            h["EkleyenKullaniciAdiSoyadi"] = editor;
            h["FaturaId"] = 0;
            h["GibeGonderildi"] = false;
            h["FaturadanOlusanIrsaiye"] = false;
            h["GizliBelge"] = false;
        }
        // Each header total is the sum over lines of quantity × the material's column for that
        // line's unit sequence; for example, sequence 2 reads Brm2NetKg, and 3 × 0.5 = 1.5.
        foreach (var (amountColumn, quantityColumn) in new[] { ("MiktarNetKg", "NetKg"), ("MiktarBrutKg", "BrutKg"), ("MiktarHacimDs", "Hacim") })
            h[amountColumn] = document.Lines.Select((l, i) => l.Quantity * N(materials[l.MaterialId], $"Brm{units[i].Sequence}{quantityColumn}")).Sum();
        h["GizliBelge"] = preservedVisibility;
        // Write returns the header id that the lines and logs reference.
        var id = await Write(connection, transaction, "MalzemeFisleri", "Id", document.Id, h, ct);
        var rows = beforeLines;
        // Serial links of removed lines are cleared before those lines are deleted.
        foreach (var row in rows.Where(row => removed.Contains((int)N(row, "ID"))))
            await serialStore.Remove(row, [], ct);
        foreach (int line in removed)
        {
            // The delete is limited to this document, type and company and must affect exactly one
            // row, or the save fails with 409.
            using var command = Command(connection, transaction, "DELETE dbo.BelgeDetaylari WHERE ID=@line AND BelgeId=@id AND Turu=@type AND SirketKodu=@company");
            command.Parameters.AddWithValue("@line", line);
            command.Parameters.AddWithValue("@id", document.Id);
            command.Parameters.AddWithValue("@type", document.Type);
            command.Parameters.AddWithValue("@company", context.SirketNo);
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Silinecek kalem değişmiş.", 409);
        }
        for (var i = 0; i < document.Lines.Length; i++)
        {
            var line = document.Lines[i];
            // A line without Extra gets a default record, so the extra columns receive zeros,
            // empty strings and nulls.
            var row = line.Extra ?? new InvoiceLineExtra(0, 0, 0, "", 0, 0, "", "", "", "", "", "", "", "", 0, null, false, null);
            var amount = amounts.Lines[i];
            // SiraNo is 1-based in submitted order.
            var d = new Dictionary<string, object?>
            {
                ["BelgeId"] = id,
                ["IrsaliyeId"] = id,
                ["SirketKodu"] = context.SirketNo,
                ["BolumKodu"] = document.Department,
                ["Turu"] = document.Type,
                ["Tarih"] = document.Date,
                ["No"] = document.Number.Trim(),
                ["CariHesapId"] = document.CustomerId,
                ["CariHesapSubeId"] = h["CariSubeId"],
                ["MalzemeId"] = line.MaterialId,
                ["AmbarKodu"] = S(warehouse, "AmbarKodu"),
                ["PlasiyerId"] = document.SalespersonId,
                ["GirisCikisKodu"] = DispatchCalculations.Direction(document.Type),
                ["Brm"] = units[i].Name,
                ["BrmSira"] = units[i].Sequence,
                ["BrmCarpani"] = units[i].Factor,
                ["Miktar"] = line.Quantity,
                ["AnaMiktari"] = line.Quantity * units[i].Factor,
                ["BrmFiyati"] = amount.UnitPrice,
                ["Brut"] = amount.Gross,
                ["IskTutari"] = amount.Discount,
                ["Net"] = amount.Net,
                ["KdvOran"] = line.Vat,
                ["Kdv"] = amount.Tax,
                ["GenelTutar"] = amount.Total,
                ["GenelIsk1"] = document.GeneralDiscount,
                ["GenelIskTutar1"] = amount.GeneralDiscount,
                ["Aciklama"] = line.Description,
                ["SiraNo"] = i + 1,
                ["ProjeId"] = row.ProjectId,
                ["IsTanimId"] = row.JobId,
                ["ButceId"] = row.BudgetId,
                ["MasrafMerkeziId"] = row.CostCenterId,
                ["TevkifatKodu"] = row.WithholdingCode,
                ["TevfikatPay"] = row.WithholdingPay,
                ["TevfikatPayda"] = row.WithholdingDenominator,
                ["TevfikatTutar"] = amount.Withholding,
                ["DetayAciklama"] = row.DetailDescription,
                ["Aciklama2"] = row.Description2,
                ["Aciklama3"] = row.Description3,
                ["Aciklama4"] = row.Description4,
                ["Aciklama5"] = row.Description5,
                ["OzelMusteriKodu"] = row.CustomerMaterialCode,
                ["GtipKodu"] = row.GtipCode,
                ["KapCinsi"] = row.PackageType,
                ["DuzeltenKullaniciId"] = user.Id,
                ["DuzeltenKullaniciAdiSoyadi"] = editor,
                ["DuzeltmeZamani"] = now,
                ["EmanetStoktanDusulsun"] = true
            };
            d["GizliBelge"] = preservedVisibility;
            // The exemption column is set only when a code is present.
            if (row.VatExemptionCode is { } exemption) d["KdvMuafiyetKodu"] = exemption;
            DocumentMixedPackageStore.Write(d, line.MixedPackage);
            CurrencyValues(d, line.Currency, amount.Total, amount.UnitPrice);
            // Six discount slots are written, so Discounts and DiscountAmounts must each hold at
            // least six entries.
            for (var n = 0; n < 6; n++)
            {
                d[$"Isk{n + 1}"] = line.Discounts[n];
                d[$"Isk{n + 1}Tutar"] = amount.DiscountAmounts[n];
            }
            // A line without a payment stores 0.
            d["OdemeId"] = line.PaymentId ?? 0;
            foreach (var (amountColumn, quantityColumn) in new[] { ("MiktarNetKg", "NetKg"), ("MiktarBrutKg", "BrutKg"), ("MiktarHacimDs", "Hacim") })
                d[amountColumn] = line.Quantity * N(materials[line.MaterialId], $"Brm{units[i].Sequence}{quantityColumn}");
            // Insert-only audit columns for new lines.
            if (line.Id == 0)
            {
                d["EklemeZamani"] = now;
                d["EkleyenKullaniciId"] = user.Id;
                d["EkleyenKullaniciAdiSoyadi"] = editor;
                d["KayitTarihi"] = now;
            }
            var lineId = await Write(connection, transaction, "BelgeDetaylari", "ID", line.Id, d, ct);
            // The lot proposed for this line index is used, or a default when none was proposed.
            await WriteLot(connection, transaction, document, line, lineId, id, proposedLots.GetValueOrDefault(i), materials[line.MaterialId], customer, d, ct);
            var previous = beforeLines.SingleOrDefault(l => N(l, "ID") == line.Id);
            // Serial writing is skipped unless the material is technical-service tracked or the
            // stored line had a technical-service material or a serial guid, so old serial links
            // are still handled when tracking no longer applies.
            if (materials[line.MaterialId].GetValueOrDefault("TeknikServisTakipli") is not true
                && (previous is null
                    || (N(previous, "TeknikServisMalzemeId") <= 0 && string.IsNullOrEmpty(S(previous, "MalzemeSeriGuid")))))
                continue;
            await serialStore.Write(dispatchSerials[i], lineId, id, line.MaterialId, S(warehouse, "AmbarKodu"),
                document.Type, DispatchCalculations.Direction(document.Type), i + 1, previous, ct);
        }
        // The supplement is saved after the header id and all lines exist.
        if (request.Supplement is not null)
            await DispatchSave(connection, transaction, id, request.Supplement, document, ct);
        // A new document logs the header map because it has no stored record.
        await DispatchLog(connection, transaction, id, action, before ?? h, beforeLines, ct);
        if (dispatchApprovalNumber is not null)
            await LogDispatchNumber(connection, transaction, id, dispatchApprovalNumber, ct);
        DispatchSourceRules.Verify();
        // Reauthorizing after all writes keeps a failure inside the uncommitted transaction.
        if (write is not null)
            await ReauthorizeWrite(write, document.Kind, false, ct, importProgram);
        // A batch caller commits or rolls back its own transaction, so rollbackOnly has no effect
        // here in that case.
        if (batchTransaction is null)
        {
            if (rollbackOnly)
                await transaction.RollbackAsync(ct);
            else
                await transaction.CommitAsync(ct);
        }

        return new { Id = id, document.Number, RollbackOnly = rollbackOnly };
    }
    /// <summary>
    /// Document cost: each line's last purchase cost per base unit times its unit factor and
    /// quantity, for example 2.5 × 12 × 3 = 90. While a cost is zero and the user's
    /// MaliyetleriHesaplama flag is not set, the purchase cost up to the day after the date and
    /// then the last inbound cost of any type are tried.
    /// </summary>
    private async Task<decimal> InvoiceCost(SqlConnection c, SqlTransaction t, InvoiceEditInput input, IReadOnlyList<InvoiceUnit> units, bool lastPurchaseOnly, CancellationToken ct)
    {
        decimal cost = 0m;
        for (var i = 0; i < input.Lines.Length; i++)
        {
            var line = input.Lines[i];
            // Lines with no positive material id add nothing to the cost.
            if (line.MaterialId <= 0) continue;
            // The first cost is rounded to three decimals away from zero, for example 2.4565 to
            // 2.457; the fallback costs are not rounded.
            var stock = decimal.Round(await ErpStockCost.Last(c, t, menu.SirketNo, line.MaterialId, true, null, settings.CommandTimeoutSeconds, ct), 3, MidpointRounding.AwayFromZero);
            // The cutoff is the day after the document date, so purchases on that date are
            // included.
            if (stock == 0 && !lastPurchaseOnly) stock = await ErpStockCost.Last(c, t, menu.SirketNo, line.MaterialId, true, input.Date.Date.AddDays(1), settings.CommandTimeoutSeconds, ct);
            if (stock == 0 && !lastPurchaseOnly) stock = await ErpStockCost.Last(c, t, menu.SirketNo, line.MaterialId, false, null, settings.CommandTimeoutSeconds, ct);
            cost += stock * units[i].Factor * line.Quantity;
        }
        return cost;
    }
    /// <summary>
    /// The mixed-package view of one input line, in the shape DocumentMixedPackageStore.Row
    /// reads from a stored line.
    /// </summary>
    private static MixedPackageRow PackageRow(InvoiceLineInput line, InvoiceUnit unit) =>
        new(line.Id, line.MaterialId, line.Quantity, unit.Sequence, line.Price, line.MixedPackage, line.Discounts);
}
