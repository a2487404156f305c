/*
 * Saves one invoice, new or existing, with its header, lines and every linked record, inside a
 * single SQL Server transaction. The work runs in two phases. First come the checks that need no
 * database: access, session scope, required fields and company options. Then, inside the
 * transaction, rows are read with locks, the document is recalculated and validated against them,
 * and the header, lines, serials, lots, links, customer entries, settlement and log rows are
 * written. The transaction and connection are either created and owned here or supplied by a
 * caller that saves several documents together. In the shared case, committing and disposing are
 * left to that caller.
 */
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Data;
using System.Data.Common;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Writes one invoice and returns a receipt with the header id, the amounts and the chosen
    /// electronic kind. batchConnection and batchTransaction must be given together, and only
    /// imports, generated sales and source visibility may use them. When rollbackOnly is set, the
    /// whole save runs but an owned transaction is rolled back at the end, so the receipt describes
    /// rows that were never kept. With a shared transaction, rollbackOnly does not change whether
    /// anything is kept, and only the accounting prompt is suppressed.
    /// </summary>
    async Task<InvoiceSaveReceipt> Save(InvoiceEditInput input, PartialDispatchPlan? partialDispatch, int[]? importedWarehouses, InvoiceSourceVisibility? sourceVisibility, bool? loadingHidden, string? importProgram, bool generatedSales, bool rollbackOnly, SqlConnection? batchConnection, SqlTransaction? batchTransaction, CancellationToken ct)
    {
        // Generated sales may only create a new invoice, with no partial dispatch, inside a
        // caller's shared transaction and under one of the GeneratedSalesPrograms names. Any other
        // combination is rejected before any authorization runs.
        if (generatedSales && (input.Id != 0 || batchConnection is null || batchTransaction is null || partialDispatch is not null || !GeneratedSalesPrograms.Contains(importProgram!))) throw new ArgumentException("Kaynak satış faturası ortak transaction gerektirir.");
        // The reverse rule: a GeneratedSalesPrograms name used without the generatedSales flag is
        // treated as an access violation, so those programs cannot reach the normal save path.
        if (!generatedSales && GeneratedSalesPrograms.Contains(importProgram!)) throw new ErpAccessDeniedException();
        InvoiceAmounts amounts = partialDispatch is null ? Calculate(input) : PartialDispatchBilling.Calculate(input, partialDispatch.Input.Lines);
        input = InvoicePriceInput.WithoutVat(input);
        // Interactive saves pass through Authorize. An import program may only insert, and only
        // inside a shared transaction, so that the caller controls commit. Its authority is
        // captured for the insert case here and captured again below with the real edit flag.
        if (importProgram is null) await Authorize(input.Kind, input.Id > 0, ct);
        else
        {
            if (input.Id != 0 || batchConnection is null || batchTransaction is null) throw new ErpAccessDeniedException();
            await CaptureWriteAuthority(input.Kind, false, ct, importProgram);
        }
        // A new document of type 7 is accepted only when it comes with imported warehouses. An
        // interactive new document of that type stops here.
        if (input.Type == 7 && input.Id == 0 && importedWarehouses is null) throw new ArgumentException("Perakende satış fişinde şu anda mevcut fiş düzenleme destekleniyor.");
        // Scope has the form "userId:companyId". For example, a form opened by user 5 in company 2
        // carries "5:2", so switching company in another tab makes the saved form fail here. Demo
        // mode skips this check.
        if (!Demo && input.Scope != $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}") throw new CardRuleException("Kullanıcı veya şirket oturumu değişti. Fatura formunu yeniden açın.");
        // Number must be non-blank and at most 50 characters, and both dates must have a year of
        // 1900 or later. Ids of zero or below count as not chosen.
        if (string.IsNullOrWhiteSpace(input.Number) || input.Number.Length > 50 || input.CustomerId <= 0 || string.IsNullOrWhiteSpace(input.Department) || input.WarehouseId <= 0 || input.Date.Year < 1900 || input.DueDate.Year < 1900) throw new ArgumentException("Fatura no, cari, bölüm, ambar ve tarih alanları zorunludur.");
        await ValidateDocumentList(input.Kind, input.Type, ct, input.Incoming is not null);
        // Demo mode runs every check above, so the form gets the same validation messages, and
        // then stops before any connection is opened.
        if (Demo) throw new ArgumentException("Örnek ortamda mali kayıt yapılmaz.");
        // For an edit, Scope checks that the existing document is within the caller's reach before
        // its authority is captured with the edit flag set.
        if (input.Id > 0) await Scope(input.Kind, input.Id, ct);
        var authority = await CaptureWriteAuthority(input.Kind, input.Id > 0, ct, importProgram);
        var write = authority.Access;
        // A restricted user needs the invoice's department in the allowed set. The authorization
        // code is checked only when one is entered, so an empty code passes.
        if (!write.Unrestricted && (!write.Departments.Contains(input.Department) || (!string.IsNullOrEmpty(input.AuthorizationCode) && !write.Codes.Contains(input.AuthorizationCode)))) throw new ErpAccessDeniedException();
        var options = authority.CompanyOptions;
        // Source visibility may arrive either as a visibility object or as the loadingHidden flag,
        // never both. The flag is wrapped into the same type, so the rest of the method handles
        // one shape.
        if (sourceVisibility is not null && loadingHidden is not null) throw new ArgumentException("İki kaynak gizlilik seçimi birleştirilemez.");
        var sourceHidden = sourceVisibility ?? (loadingHidden is null ? null : new InvoiceSourceVisibility(loadingHidden));
        if (sourceHidden is not null)
        {
            // Source visibility is only accepted when a new document is created inside a shared
            // transaction.
            if (input.Id != 0 || batchConnection is null || batchTransaction is null) throw new ArgumentException("Kaynak belge gizliliği ortak transaction gerektirir.");
            // Hiding a document needs an admin, or the user option GizliBelgeKullanimi holding a
            // boolean true. A missing or non-boolean option value is refused.
            if (sourceHidden.Hidden is true && !authority.User.Admin) { var item = authority.UserOptions.GetValueOrDefault("GizliBelgeKullanimi"); if (!(item is bool allowed && allowed)) throw new ErpAccessDeniedException(); }
            // A Hidden value of null is the shared scope. It needs the company option
            // GizliBelgeYapisiFiiliGercekSeklindeOlsun to be exactly true.
            if (sourceHidden.Hidden is null && options.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is not true) throw new ArgumentException("Şirket ortak belge kapsamını desteklemiyor.");
        }
        // A salesperson is required when the general company option is on. For documents of kind
        // "purchases", the purchase-specific option also makes it required.
        if (input.SalespersonId <= 0 && (Present(options.GetValueOrDefault("BelgelerdePlasiyerSecimiZorunlu")) || (input.Kind == "purchases" && Present(options.GetValueOrDefault("AlisBelgelerindePlasiyerZorunlu"))))) throw new ArgumentException("Satış Tems(Plasiyer) seçimi zorunludur.");
        // A line priced exactly zero needs the ZeroPriceConfirmed flag from the form, but only
        // when the company's zero-price warning option is on.
        if (input.Lines.Any(l => l.Price == 0) && Present(options.GetValueOrDefault("FaturaIardaFiyatSifirUyarisi")) && !input.ZeroPriceConfirmed) throw new CardRuleException("Sıfır fiyatlı kalemler için onay gerekiyor. Fiyatları kontrol edin.");
        // The shared pair must be given together, and the transaction must belong to the given
        // connection. Otherwise commands would run on a connection other than the one the
        // transaction was started on.
        if ((batchConnection is null) != (batchTransaction is null) || (batchTransaction is not null && !ReferenceEquals(batchTransaction.Connection, batchConnection))) throw new ArgumentException("Geçersiz ortak kayıt transactionı.");
        // A connection is created only when none is shared. The outer finally disposes only this
        // owned one and never the caller's.
        SqlConnection? ownedConnection = batchConnection is null ? menu.SirketBaglantisiOlustur() : null;
        try
        {
            SqlConnection connection = batchConnection ?? ownedConnection!;
            if (ownedConnection is not null) await connection.OpenAsync(ct);
            // An owned transaction uses Serializable isolation. Together with the UPDLOCK and
            // HOLDLOCK hints below, the rows and ranges read for checks stay locked until commit,
            // so no concurrent save can slip a duplicate number or a conflicting change between a
            // check and the write.
            SqlTransaction? ownedTransaction = batchTransaction is null
                ? (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct)
                : null;
            try
            {
                SqlTransaction transaction = batchTransaction ?? ownedTransaction!;
                // Measurements are resolved inside the transaction, and the totals are then
                // recalculated from the resolved input. Earlier totals are not trusted past this
                // point.
                input = await ResolveMeasurements(connection, transaction, input, write, ct);
                amounts = partialDispatch is null ? Calculate(input) : PartialDispatchBilling.Calculate(input, partialDispatch.Input.Lines);
                // Column metadata of dbo.BelgeDetaylari is read once. It drives the decimal
                // precision checks through check and the text length limits further down.
                var columns = await Rows(connection, transaction, "SELECT c.name,c.scale,c.max_length,c.system_type_id FROM sys.columns c WHERE c.object_id=OBJECT_ID(N'dbo.BelgeDetaylari')", ct);
                // check rejects a value that does not fit the named column's scale. Partial
                // dispatch lines carry their own general discount, so those discounts are checked
                // against GenelIsk1 separately.
                var check = SqlDecimalPrecision.Checker(columns); SqlDecimalPrecision.Validate(input, check, generalDiscount: true);
                if (partialDispatch is not null) foreach (var line in partialDispatch.Input.Lines) check(line.GeneralDiscount, "GenelIsk1");
                if (partialDispatch is not null) await PreparePartialDispatch(connection, transaction, partialDispatch, ct);
                // Partial dispatch and dispatch billing are two separate billing modes, and one
                // save may use only one of them.
                if (partialDispatch is not null && input.DispatchBilling is not null) throw new ArgumentException("İki irsaliye faturalama modu birleştirilemez.");
                DispatchBillingPlan? dispatchBilling = await PrepareDispatchBilling(connection, transaction, input, ct);
                input.Other?.Validate(input.Type);
                // The existing header is read under UPDLOCK and HOLDLOCK and filtered by company.
                // An id from another company therefore yields no row and fails the version check
                // below. A new invoice reads nothing, so old is null.
                var oldRows = input.Id > 0 ? await Rows(connection, transaction, "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", menu.SirketNo)) : [];
                var old = oldRows.SingleOrDefault();
                // Visibility is settled in order of precedence. The stored flag, or for a new
                // document the user and company default, is passed to Resolve with the requested
                // visibility. Source visibility then overrides it, and partial dispatch overrides
                // last.
                bool? hidden = old is not null ? old.GetValueOrDefault("GizliBelge") as bool? : InvoiceVisibilityRules.Default(authority.User.Admin || Present(authority.UserOptions.GetValueOrDefault("GizliBelgeKullanimi")), Present(options.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun")), Present(authority.UserOptions.GetValueOrDefault("GizliBelgeOndeger")));
                hidden = InvoiceVisibilityRules.Resolve(input.Visibility, hidden, authority.User.Admin || Present(authority.UserOptions.GetValueOrDefault("GizliBelgeKullanimi")), Present(options.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun")));
                if (sourceHidden is not null) hidden = sourceHidden.Hidden;
                if (partialDispatch is not null) hidden = partialDispatch.Input.Hidden;
                // The resolved flag is written back into input, so every later step that reads
                // input.Visibility sees the final value.
                input = input with { Visibility = new InvoiceSourceVisibility(hidden) };
                // Existing lines with Turu below 10 are locked and ordered. Rows with a SiraNo
                // come first by SiraNo and ID, and rows with a null SiraNo come last.
                var oldLines = input.Id > 0 ? await Rows(connection, transaction, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu<10 ORDER BY CASE WHEN SiraNo IS NULL THEN 1 ELSE 0 END,SiraNo,ID", ct, ("@id", input.Id)) : [];
                // A new document passes -1 as the previous stock effect, since there is no stored
                // value to keep.
                var consignment = InvoiceConsignmentRules.Resolve(input.Other, old is not null && Present(old.GetValueOrDefault("Emanet")), old is not null ? (int)N(old, "EmanetStokEtkisi") : -1, input.Type);
                // The line query is not filtered by company, so each line's SirketKodu is compared
                // with the active company here.
                if (oldLines.Any(row => S(row, "SirketKodu") != menu.SirketNo.ToString())) throw new ErpAccessDeniedException();
                await new DocumentSerialStore(connection, transaction, settings.CommandTimeoutSeconds, menu.SirketNo).Load(oldLines, ct);
                var appended = await PrepareAppendedOrderSources(connection, transaction, input, oldLines, write, ct);
                // Currency is resolved against the stored header and lines before totals are
                // recalculated a third time. The listed import programs keep Calculate, and every
                // other caller uses InvoiceCalculations.Calculate.
                input = ResolveCurrencyInput(input, old, oldLines);
                amounts = partialDispatch is null
                    ? (importProgram is "98-014-09" or "98-014-11" or "98-014-12" or "98-014-13" or "98-014-04" or "98-014-06" ? Calculate(input) : InvoiceCalculations.Calculate(input))
                    : PartialDispatchBilling.Calculate(input, partialDispatch.Input.Lines);
                await ValidateCurrencies(connection, transaction, input, ct);
                if (importedWarehouses is not null) amounts = DealerTransferRules.ImportAmounts(amounts);
                // The header rate and every line rate must fit the DovizKuru column's scale.
                check(input.Currency.Rate, "DovizKuru"); foreach (var line in input.Lines) check(line.Currency.Rate, "DovizKuru");
                // Type 7 documents accept only currency type 1, on the header and on every line.
                if (input.Type == 7) { if (input.Currency.Type != 1 || input.Lines.Any(l => l.Currency.Type != 1)) throw new CardRuleException("Perakende/adisyon dövizli ödeme akışı bu kayıt kapsamında değildir."); }
                // Linked dispatches and the stored settlement are read because both are part of
                // the version stamp the form was opened with.
                var orderNumbers = await LinkedDispatches(connection, transaction, input.Id, ct);
                var settlementRead = await ReadSettlement(connection, transaction, old, ct, false);
                var settlement = input.Settlement ?? settlementRead.Input; settlement.Validate(input.Type);
                if (old is not null) { await ReadSalesContractLink(connection, transaction, old, ct, write); await StampLotVersion(connection, transaction, old, oldLines, ct); await StampConsignmentVersion(connection, transaction, old, ct); }
                // The form's Version must equal a value rebuilt from the locked header, lines,
                // linked dispatches and settlement. A change by anyone else since the form was
                // loaded makes them differ and stops the save.
                if (input.Id > 0 && (old is null || Version(old, oldLines, orderNumbers, settlementRead) != input.Version)) throw new CardRuleException("Fatura başka bir kullanıcı tarafından değiştirildi. Yeniden açın.");
                if (input.Id > 0)
                {
                    // The document type of an existing invoice cannot change. Blockers from linked
                    // records and from the settlement are gathered and reported together in one
                    // message.
                    if (N(old!, "Turu") != input.Type) throw new ArgumentException("Mevcut faturanın türü değiştirilemez.");
                    var blockers = StandardBlockers(old!, oldLines, orderNumbers, InvoiceConsignmentRules.SupportsEntry(input.Type), false);
                    blockers.AddRange(settlementRead.Issues);
                    if (blockers.Count > 0) throw new CardRuleException($"Belge düzenlenemedi: {string.Join(", ", blockers)}");
                }
                // Dispatches flagged EmanetSevki still count for the version and the blockers
                // above. They are dropped here so the dispatch mutation below does not act on
                // them.
                orderNumbers = orderNumbers.Where(d => !Present(d.GetValueOrDefault("EmanetSevki"))).ToList();
                ValidateRetailEdit(input, old, settlementRead);
                var dispatchMutation = await PrepareDispatchMutation(connection, transaction, input, old, oldLines, orderNumbers, ct);
                // Both the new date and the stored date must lie outside a locked period for
                // module -1 or 3. Checking the stored date stops an invoice from being moved out
                // of a locked period. For a new invoice the same date is checked twice.
                foreach (var t in new[] { input.Date, old?.GetValueOrDefault("Tarih") as DateTime? ?? input.Date }) if (await Rows(connection, transaction, "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", menu.SirketNo), ("@date", t)) is { Count: > 0 }) throw new CardRuleException("Fatura tarihi kilitli dönemdedir.");
                // The customer is locked and must exist exactly once in the company. Aktif is
                // refused only when it holds a boolean false, so a null value passes.
                var customers = await Rows(connection, transaction, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", input.CustomerId), ("@company", menu.SirketNo));
                if (customers.Count != 1) throw new ErpAccessDeniedException(); var c = customers[0];
                if (c.GetValueOrDefault("Aktif") is bool active && !active) throw new CardRuleException("Pasif cariyle kayıt yapılamaz.");
                // For a restricted user, the customer's authorization code and department must be
                // allowed whenever they are filled in, and the customer's Turu must not be in the
                // hidden types.
                if (!write.Unrestricted && ((!string.IsNullOrEmpty(S(c,"YetkiKodu")) && !write.Codes.Contains(S(c,"YetkiKodu"))) || (!string.IsNullOrEmpty(S(c,"BolumKodu")) && !write.Departments.Contains(S(c,"BolumKodu"))) || write.HiddenTypes.Contains((short)N(c,"Turu")))) throw new ErpAccessDeniedException();
                var incoming = await ValidateIncoming(connection, transaction, input, amounts, c, ct, assets: false);
                // Without an incoming document, the currency type defaults to 1.
                int incomingCurrencyType = incoming is null ? 1 : await IncomingCurrencyType(connection, transaction, incoming, ct);
                // The electronic kind is chosen as follows. A stored type 7 document keeps its own
                // Efatura and Earsivfatura flags. Sales types use the customer's Efatura flag
                // first and the company's e-archive option second. Everything else is "paper". For
                // example, a sales type for a customer without Efatura, in a company with
                // EarsivKullanicisi set, gives "earsiv".
                string emittedElectronicKind = input.Type == 7 && old is not null
                    ? (Present(old.GetValueOrDefault("Efatura")) ? "efatura" : Present(old.GetValueOrDefault("Earsivfatura")) ? "earsiv" : "paper")
                    : InvoiceDocumentTypes.Sales(input.Type)
                        ? (Present(c.GetValueOrDefault("Efatura")) ? "efatura" : Present(options.GetValueOrDefault("EarsivKullanicisi")) ? "earsiv" : "paper")
                        : "paper";
                // For these import programs, "efatura" needs both the company's EfaturaKullanicisi
                // option and the customer's Efatura flag. Otherwise the choice falls back to
                // e-archive or paper.
                if (importProgram is "98-014-12" or "98-014-13" or "98-014-04" or "98-014-06") emittedElectronicKind = Present(options.GetValueOrDefault("EfaturaKullanicisi")) && Present(c.GetValueOrDefault("Efatura")) ? "efatura" : Present(options.GetValueOrDefault("EarsivKullanicisi")) ? "earsiv" : "paper";
                // Only customer scenarios 0 and 1 are accepted for e-invoices, unless the program
                // brings its own source draft.
                if (!ImportedElectronicDrafts.UsesSourceDraft(importProgram) && emittedElectronicKind == "efatura") { decimal suggestedScenario = N(c, "EfaturaSenaryo"); if (suggestedScenario != 0 && suggestedScenario != 1) throw new CardRuleException("Bu özel e-fatura senaryosunun kayıt akışı henüz desteklenmiyor."); }
                // An edited invoice must keep the electronic kind it was stored with. If the
                // customer's e-invoice status changed since then, the user must reopen the
                // document.
                if (old is not null && (Present(old!.GetValueOrDefault("Efatura")) != (emittedElectronicKind == "efatura") || Present(old.GetValueOrDefault("Earsivfatura")) != (emittedElectronicKind == "earsiv"))) throw new CardRuleException("Carinin e-belge durumu değişmiş. Belgeyi yeniden açıp e-belge durumunu kontrol edin.");
                if (emittedElectronicKind != "paper" && input.Lines.Any(l => l.ExtraTax is { Rate: > 0 } tax && string.IsNullOrWhiteSpace(tax.Code))) throw new ArgumentException("Satırda ek vergi oranı varken ek vergi kodu seçilmelidir.");
                var electronic = input.ElectronicInfo;
                // When the form sends no electronic info, defaults are used. A stored invoice
                // copies its header values. A new one takes the customer's scenario for
                // e-invoices, or 0 otherwise. Its type is 8 or 1 for type 6 and 2 or 0 for other
                // types, with the first of each pair chosen when withholding is above zero. For
                // example, a new type 3 invoice with withholding 150 gets type 2.
                if (emittedElectronicKind != "paper" && electronic is null) electronic = old is null ? new(emittedElectronicKind == "efatura" ? (int)N(c, "EfaturaSenaryo") : 0, input.Type == 6 ? (amounts.Withholding > 0 ? 8 : 1) : (amounts.Withholding > 0 ? 2 : 0), false, "", false, "", "", "", "", null) : new((int)N(old, "EfaturaSenaryo"), (int)N(old, "EFaturaTipi"), Present(old.GetValueOrDefault("EarsivInternetSatis")), S(old, "EfaturaOdemeKodu"), Present(old.GetValueOrDefault("KdvMuafiyetVar")), S(old, "KdvMuafiyetKodu"), S(old, "OzelMatrahMuafiyetKodu"), S(old, "IhracKayitMuafiyetKodu"), S(old, "IadeFaturaNo"), old.GetValueOrDefault("IadeFaturaTarihi") as DateTime?);
                // Planned exemption codes come from the partial dispatch source lines or from
                // dispatch billing, one per line in the same order. Without either mode the value
                // is null.
                var plannedExemptCodes = partialDispatch is not null
                    ? partialDispatch.Sources.Select(s => S(s.Line, "KdvMuafiyetKodu")).ToArray()
                    : dispatchBilling is null ? null : input.Lines.Select(l => dispatchBilling.ExemptCode(l)).ToArray();
                // There are three exemption paths: a source import for one program, a pass-through
                // when an incoming document exists, and otherwise Resolve. Resolve gets the stored
                // codes per line id, the automatic exemption options and the current VAT exemption
                // state.
                var exemption = importProgram == "98-014-12"
                    ? InvoiceLineExemptions.ResolveSourceImport(input, electronic, Present(options.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin")), Present(options.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin")))
                    : input.Incoming is not null
                        ? new InvoiceExemptionResolution(input, electronic, null)
                        : InvoiceLineExemptions.Resolve(input, amounts, electronic, oldLines.ToDictionary(l => (int)N(l, "ID"), l => S(l, "KdvMuafiyetKodu")), Present(options.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin")), Present(options.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin")), electronic?.VatExempt ?? (old is not null && Present(old.GetValueOrDefault("KdvMuafiyetVar"))), plannedExemptCodes);
                // The resolution may rewrite both the lines and the electronic info. Everything
                // after this point uses the rewritten values.
                input = exemption.Draft; electronic = exemption.Electronic;
                await ValidateLineExemptions(connection, transaction, input, oldLines, ct, plannedExemptCodes);
                if (emittedElectronicKind != "paper" && electronic is not null)
                {
                    // A type 6 electronic document must use type 1 or 8.
                    if (input.Type == 6 && electronic.Type is not (1 or 8)) throw new ArgumentException("Alım iade e-belgesinde IADE veya TEVKIFATIADE tipi seçilmelidir.");
                    if (ImportedElectronicDrafts.UsesSourceDraft(importProgram)) ImportedElectronicDrafts.Validate(electronic, emittedElectronicKind, input, amounts); else InvoiceElectronicRules.Validate(electronic, emittedElectronicKind, input, amounts);
                    // A VAT exemption code must exist in dbo.KdvIstisnaKodlari with both the
                    // export-registered flag and the special-base flag off.
                    if (electronic.VatExempt && (await Rows(connection, transaction, "SELECT Kodu FROM dbo.KdvIstisnaKodlari WITH(HOLDLOCK) WHERE Kodu=@code AND ISNULL(IhracKayitli,0)=0 AND ISNULL(OzelMatrah,0)=0", ct, ("@code", electronic.ExemptionCode))).Count != 1) throw new ArgumentException("ERP KDV istisna kodu geçersiz.");
                    // The special base and export-registered codes are each checked only when
                    // filled in, against rows with the matching flag set. The column name placed
                    // in the SQL comes only from this fixed pair.
                    foreach (var (code, column) in new[] { (electronic.SpecialBaseCode, "OzelMatrah"), (electronic.ExportRegisteredCode, "IhracKayitli") })
                        if (!string.IsNullOrEmpty(code) && (await Rows(connection, transaction, $"SELECT Kodu FROM dbo.KdvIstisnaKodlari WITH(HOLDLOCK) WHERE Kodu=@code AND [{column}]=1", ct, ("@code", code))).Count != 1) throw new ArgumentException("ERP özel matrah/ihraç kayıtlı kodu geçersiz.");
                    // Among electronic documents (Turu above 5), the number must be unique in the
                    // company, excluding this document. For the two listed programs, only
                    // documents of the same customer count.
                    var sameElectronic = await Rows(connection, transaction, "SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu>5 AND No=@no AND BelgeId<>@id AND (@torvafen=0 OR CariId=@customer)", ct, ("@company", menu.SirketNo), ("@no", input.Number.Trim()), ("@id", input.Id), ("@torvafen", importProgram is "98-014-11" or "98-014-05" ? 1 : 0), ("@customer", input.CustomerId));
                    if (sameElectronic.Count > 0) throw new CardRuleException("Aynı numaralı satış/e-belge zaten var.");
                }
                else if (electronic is not null) throw new ArgumentException("Kağıt faturaya e-belge bilgisi atanamaz.");
                // Only a new invoice consumes a number. Paper numbers are scoped by module 3 and
                // the document type. Electronic numbers use module 16 with 1 for e-invoice and 2
                // for e-archive, so both electronic kinds draw from ranges separate from paper.
                if (input.Id == 0) await ErpNumbering.Consume(connection, transaction, new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, input.Department, emittedElectronicKind == "paper" ? 3 : 16, emittedElectronicKind == "paper" ? input.Type : emittedElectronicKind == "efatura" ? 1 : 2), input.NumberingMode, input.NumberTemplateId, input.Number.Trim(), ct);
                // This duplicate check is broader than the electronic one above. Electronic
                // documents compare against all Turu above 5, while paper compares only against
                // the same Turu. Types below 5 and the two listed programs also require the same
                // customer, so two suppliers may use the same number.
                var duplicateDocument = await Rows(connection, transaction, "SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ((@electronic=1 AND Turu>5) OR (@electronic=0 AND Turu=@type)) AND No=@no AND BelgeId<>@id AND (@purchase=0 OR CariId=@customer)", ct, ("@company", menu.SirketNo), ("@electronic", emittedElectronicKind == "paper" ? 0 : 1), ("@type", input.Type), ("@no", input.Number.Trim()), ("@id", input.Id), ("@purchase", input.Type < 5 || importProgram is "98-014-11" or "98-014-05" ? 1 : 0), ("@customer", input.CustomerId));
                if (duplicateDocument.Count > 0) throw new CardRuleException("Aynı numaralı fatura zaten var.");
                // A customer held in a foreign currency (DovizTuru above 1) must be invoiced in
                // that same currency type. Customers of type 0 or 1 accept any.
                if (N(c, "DovizTuru") > 1 && N(c, "DovizTuru") != input.Currency.Type) throw new CardRuleException("Dövizli carinin hesap para birimi fatura döviz türüyle aynı olmalıdır.");
                // The risk check compares the new total against a baseline. The baseline is the
                // dispatch billing's risk when billing dispatches, and otherwise the stored
                // header, so an edit is judged by its change rather than its full amount.
                await ValidateCustomerRisk(connection, transaction, input, amounts.Total, c, dispatchBilling is not null ? DispatchBillingRisk(dispatchBilling) : old, ct);
                var departments = await Rows(connection, transaction, "SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", ct, ("@company", menu.SirketNo), ("@code", input.Department));
                if (departments.Count != 1) throw new ErpAccessDeniedException();
                var warehouses = await Rows(connection, transaction, "SELECT * FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company", ct, ("@id", input.WarehouseId), ("@company", menu.SirketNo));
                if (warehouses.Count != 1) throw new ErpAccessDeniedException(); var warehouse = warehouses[0];
                var importWarehouses = await ImportWarehouses(connection, transaction, input, importedWarehouses, ct);
                var warehouseSources = await LineWarehouses(connection, transaction, input, oldLines, warehouse, importedWarehouses, importWarehouses, ct, appended);
                // The salesperson must exist in the company and be active. The one already on the
                // stored invoice is accepted even if inactive now, so old invoices stay editable.
                if (input.SalespersonId > 0 && (await Rows(connection, transaction, "SELECT PlasiyerId FROM dbo.Plasiyer WHERE PlasiyerId=@id AND SirketKodu=@company AND (ISNULL(Aktif,1)=1 OR PlasiyerId=@old)", ct, ("@id", input.SalespersonId), ("@company", menu.SirketNo), ("@old", old is null ? 0 : (int)N(old,"PlasiyerId")))).Count != 1) throw new ErpAccessDeniedException();
                // Distinct material ids go to SQL as one XML list parameter. This keeps a single
                // locked query, whatever the line count. Rows with Turu 5 are never loaded.
                var materialIds = input.Lines.Select(line => line.MaterialId).Distinct().ToArray();
                var xml = SqlXmlList.Serialize(materialIds);
                var materialIdQuery = "SELECT CONVERT(int,value) FROM " + SqlXmlList.Rows("@materialIds");
                var materialRows = await Rows(connection, transaction, $"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu<>5 AND MalzemeId IN({materialIdQuery})", ct, ("@materialIds", xml), ("@company", menu.SirketNo));
                var loaded = materialRows.ToDictionary(row => (int)N(row, "MalzemeId"));
                var materials = new Dictionary<int, Dictionary<string, object?>>();
                // Each distinct material is checked once. A missing row, including a Turu 5
                // material, counts as an access violation. A material flagged inactive, out of
                // scope, or with any of the special keys set is refused.
                foreach (var line in input.Lines)
                {
                    if (materials.ContainsKey(line.MaterialId)) continue;
                    if (!loaded.TryGetValue(line.MaterialId, out var material)) throw new ErpAccessDeniedException();
                    if (material.GetValueOrDefault("Aktif") is bool materialActive && !materialActive) throw new CardRuleException("Pasif malzeme kaydedilemez.");
                    if (!RecordInScope(write, material)) throw new ErpAccessDeniedException();
                    var unsafeKeys = new[] { "DepozitoBaglantiId", "BinekAracGiderleri", "BinekAracKiralama" };
                    if (unsafeKeys.Any(k => Present(material.GetValueOrDefault(k)))) throw new CardRuleException($"Malzemenin seri veya özel hesaplama kuralı var: {S(material, "Kodu")}");
                    if (importProgram == "98-014-13") material = PelbetraImport.UnitMaterial(material);
                    materials.Add(line.MaterialId, material);
                }
                // Explicit payment ids are recorded before ResolvePaymentInput replaces input.
                // Only lines that sent a payment id, or already existed, later get OdemeId
                // written.
                var explicitPayments = input.Lines.Select(l => l.PaymentId.HasValue || l.Id > 0).ToArray();
                var resolved = await ResolvePaymentInput(connection, transaction, input, oldLines, ct); input = resolved.Item1;
                // The planned payment comes from the form, or else from the stored header, and is
                // applied to input before the header fields are built.
                input = (input.PlannedPayment ?? InvoicePlannedPayment.Read(old)).Apply(input);
                // This computes limits in characters. Types 35 and 99 (text, ntext) get -1. For
                // 231 and 239 (nvarchar, nchar) the byte length is halved, so nvarchar(100) with
                // max_length 200 gives 100. A MAX column reports -1, which halves to 0, and the
                // length check below skips anything not above zero.
                var columnRows = columns.ToDictionary(r => S(r,"name"), r => { int st = (int)N(r,"system_type_id"); return st is 35 or 99 ? -1 : (int)N(r,"max_length") / (st is 231 or 239 ? 2 : 1); });
                foreach (var line in input.Lines)
                {
                    // A line without extras is checked against empty strings, so it can never
                    // exceed a limit.
                    var extra = line.Extra ?? new InvoiceLineExtra(0, 0, 0, "", 0m, 0m, "", "", "", "", "", "", "", "", 0, null, false, null);
                    foreach (var (column, value) in new[] { ("DetayAciklama", extra.DetailDescription), ("Aciklama2", extra.Description2), ("Aciklama3", extra.Description3), ("Aciklama4", extra.Description4), ("Aciklama5", extra.Description5), ("OzelMusteriKodu", extra.CustomerMaterialCode), ("GtipKodu", extra.GtipCode), ("KapCinsi", extra.PackageType) })
                        if (columnRows.TryGetValue(column, out int length) && length > 0 && value.Length > length) throw new ArgumentException($"{column} alanı en fazla {length} karakter olabilir.");
                }
                // Purchases need a project on every line, and type 4 needs a cost center on every
                // line, when the matching company options are on. A missing Extra counts as 0.
                if (input.Kind == "purchases" && Present(options.GetValueOrDefault("AlislardaProjeKoduZorunlu")) && input.Lines.Any(l => (l.Extra?.ProjectId ?? 0) <= 0)) throw new ArgumentException("Alım faturasında tüm kalemler için proje kodu seçin.");
                if (input.Type == 4 && Present(options.GetValueOrDefault("AlislardaMasrafMerkeziZorunlu")) && input.Lines.Any(l => (l.Extra?.CostCenterId ?? 0) <= 0)) throw new ArgumentException("Alınan hizmet faturasında tüm kalemler için masraf merkezi seçin.");
                if (importProgram == "98-014-12") foreach (int key in materials.Keys.ToArray()) materials[key] = DalberaRules.MaterialUnits(materials[key]);
                await ValidateExtras(connection, transaction, input, ct, importProgram);
                // Consignment sources are keyed by line id. StockDirection and the serial stock
                // flag below both depend on them.
                var consignmentSources = await ValidateConsignmentEntry(connection, transaction, input, consignment, old, oldLines, materials, ct);
                // Lines sold from consignment sources move no stock, as their serials skip the
                // stock effect; the rest follow the invoice's consignment rule.
                int StockDirection(InvoiceLineInput line) => consignmentSources.ContainsKey(line.Id) ? 0 : consignment.Direction(input.Type);
                // Stock is validated only if at least one line is still counted in document
                // totals. Within the line warehouse check, lines flagged ReportOutsideDocument are
                // skipped.
                var stockInput = input with { Lines = input.Lines.Where(line => line.Extra is null || !line.Extra.ExcludeFromDocumentTotals).ToArray() };
                if (stockInput.Lines.Length > 0)
                {
                    if (importedWarehouses is null) await ValidateLineWarehouseStock(connection, transaction, input, warehouseSources, materials, ct, id => id.Extra?.ReportOutsideDocument != true);
                    else await ValidateImportedStock(connection, transaction, input, importedWarehouses, importWarehouses, materials, ct);
                }
                await ValidateSaleCost(connection, transaction, input, options, materials, ct);
                foreach (var line in input.Lines)
                {
                    var material = materials[line.MaterialId];
                    if ((Present(material.GetValueOrDefault("TevfikatVar")) || !string.IsNullOrEmpty(S(material, "TevkifatKodu"))) && string.IsNullOrEmpty(line.Extra?.WithholdingCode)) throw new ArgumentException("Tevkifat tanımlı malzemenin tevkifat kodunu seçin.");
                }
                // The company's TevkifatSiniri is used when set. A null or DBNull option falls
                // back to 9900m.
                var threshold = options.GetValueOrDefault("TevkifatSiniri") is null or DBNull ? 9900m : N(options, "TevkifatSiniri");
                InvoiceCompanyRules.WithholdingThreshold(input, amounts, threshold);
                // Unit sequence outside 1..8 falls back to 1. For unit set 2 with sequence up to
                // 4, the name comes from the fixed list instead of the material's Brm column.
                // BrmSeti may come back as byte or sbyte and is read as a signed value. When the
                // computed factor is zero or negative, 1 is used.
                var units = input.Lines.Select(l => { int g = materials[l.MaterialId]["BrmSeti"] switch { sbyte s => s, byte b => unchecked((sbyte)b), _ => 0 }; string a = g==2&&l.UnitSequence<=4?new[]{"","","KUTU","KOLI","PALET"}[l.UnitSequence]:materials[l.MaterialId]["Brm"+ (l.UnitSequence is>=1 and <=8?l.UnitSequence:1)].ToString()!; decimal r = l.Quantity*N(materials[l.MaterialId],"Brm"+(l.UnitSequence is>=1 and <=8?l.UnitSequence:1)+"Cevrim"); return new InvoiceUnit(l.UnitSequence is>=1 and <=8?l.UnitSequence:1,a,r<=0?1:r); }).ToArray();
                // Both the unit factor and the main quantity must fit their column scales before
                // anything is written.
                for (int i=0;i<input.Lines.Length;i++) { check(units[i].Factor,"BrmCarpani"); check(input.Lines[i].Quantity*units[i].Factor,"AnaMiktari"); }
                await DocumentMixedPackageStore.Validate(connection, transaction, menu.SirketNo, input.Lines.Select((l,i)=>PackageRow(l,units[i])).ToArray(), materials, oldLines, settings.CommandTimeoutSeconds, ct);
                var serialStore = new DocumentSerialStore(connection, transaction, settings.CommandTimeoutSeconds, menu.SirketNo);
                var serials = new List<int[]>(); var variantBarcodes = new Dictionary<int, string>();
                for (int i=0;i<input.Lines.Length;i++)
                {
                    var line = input.Lines[i];
                    // Serials are validated per line, using that line's unit factor and stored
                    // row. Stock is affected only when consignment is not held and the line is not
                    // sold from a consignment source.
                    serials.Add(await serialStore.Validate(line with { UnitFactor = units[i].Factor }, materials[line.MaterialId], oldLines.SingleOrDefault(row => N(row, "ID") == line.Id), ct, !consignment.Held && !consignmentSources.ContainsKey(line.Id)));
                    if (line.VariantId is int variantId && variantId > 0)
                    {
                        // A variant must belong to this material and company. A variant that no
                        // longer exists is still accepted if the stored line already had it, and
                        // its stored barcode is reused.
                        var variant = (await Rows(connection, transaction, "SELECT Id,Barkod FROM dbo.MalzemeVaryantTablosu WITH(HOLDLOCK) WHERE Id=@id AND MalzemeId=@material AND SirketKodu=@company", ct, ("@id", line.VariantId), ("@material", line.MaterialId), ("@company", menu.SirketNo))).SingleOrDefault();
                        var previousLine = oldLines.SingleOrDefault(row => N(row, "ID") == line.Id);
                        if (variant is null && (previousLine is null || N(previousLine, "VaryantMalzemeTabloId") != variantId)) throw new ErpAccessDeniedException();
                        variantBarcodes[i] = variant is not null ? S(variant, "Barkod") : S(previousLine!, "VaryantMalzemeBarkodu");
                    }
                }
                // Import availability is checked per line. With imported warehouses each line uses
                // its own warehouse code, and otherwise every line repeats the header warehouse's
                // code.
                if (importProgram is not null) await serialStore.ValidateImportAvailability(input, importedWarehouses is not null ? importedWarehouses.Select(id => S(importWarehouses[id], "AmbarKodu")).ToArray() : Enumerable.Repeat(S(warehouse, "AmbarKodu"), input.Lines.Length).ToArray(), materials, ct);
                var customerEntries = input.Id > 0 ? await Rows(connection, transaction, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=3 AND HareketBelgeId=@id", ct, ("@id", input.Id)) : [];
                // Removed line ids are resolved from the stored ids, the submitted ids and the
                // explicit removal list. Their links are validated before anything is deleted.
                var removedLineIds = InvoiceLineRemovalRules.Resolve(oldLines.Select(r => (int)N(r, "ID")), input.Lines.Select(l => l.Id), input.RemovedLineIds);
                await ValidateLineRemovalLinks(connection, transaction, removedLineIds, ct, true, false, true);
                // Lots are prepared only when no dispatch billing mode is used, since those modes
                // transfer source lots instead. For a detach mutation, stored lines covered by the
                // change are left out.
                var lots = partialDispatch is not null || dispatchBilling is not null
                    ? new Dictionary<int, int>()
                    : await PrepareLots(connection, transaction, input, dispatchMutation?.Change.Action == "detach" ? oldLines.Where(row => !dispatchMutation.Change.Covers(row)).ToList() : oldLines, materials, ct);
                var paymentEntries = input.Id > 0 ? await Rows(connection, transaction, "SELECT * FROM dbo.OdemeHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ModulNo=3 AND BelgeId=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", menu.SirketNo)) : [];
                // The stored customer and payment entries, locked above, are checked against the
                // stored header and payment term before they are rewritten.
                if (old is not null) ValidateCustomerEntries(old, customerEntries, paymentEntries, settlementRead.PaymentTerm);
                var user = authority.User;
                var userName = user.DisplayName + " · Web App";
                // One timestamp is shared by the header, the lines and the log rows, so a single
                // save shows one time everywhere.
                var now = DateTime.Now;
                // Currency starts as type 1 at rate 1, and CurrencyValues below replaces it with
                // the invoice's currency. IlkProjeId takes the first line's project.
                var fields = new Dictionary<string, object?>{{"Turu",input.Type},{"SirketKodu",menu.SirketNo},{"BolumKodu",input.Department},{"Durumu",0},{"Tarih",input.Date},{"Vade",input.DueDate},{"No",input.Number.Trim()},{"CariId",input.CustomerId},{"AmbarId",input.WarehouseId},{"PlasiyerId",input.SalespersonId},{"BelgeNo",input.DocumentNumber},{"Ozelkod",input.SpecialCode},{"YetkiKodu",input.AuthorizationCode},{"Aciklama",input.Description},{"GizliAciklama",input.PrivateDescription},{"Brut",amounts.Gross},{"Isk",amounts.Discount},{"GenelIsk1",input.GeneralDiscount},{"GenelIskTutar1",amounts.GeneralDiscount},{"Net",amounts.Net},{"Kdv",amounts.Tax},{"GenelToplam",amounts.Total},{"TevfikatTutar",amounts.Withholding},{"IlkProjeId",input.Lines[0].Extra?.ProjectId ?? 0},{"DovizTuru",1},{"DovizKuru",1m},{"DovizGenelToplam",amounts.Total},{"KalemSayisi",input.Lines.Length},{"DuzeltenKullaniciId",user.Id},{"DuzeltenKullaniciAdiSoyadi",userName},{"DuzeltmeZamani",now}};
                // Cost and profit are calculated only when an existing invoice is edited. A new
                // header is written without Maliyet and KarZarar.
                if (old is not null)
                {
                    decimal cost = await InvoiceCost(connection, transaction, input, units, Present(authority.UserOptions.GetValueOrDefault("MaliyetleriHesaplama")), ct);
                    fields["Maliyet"] = cost;
                    fields["KarZarar"] = amounts.Net - cost;
                }
                var plannedPayment = input.PlannedPayment!;
                // OdemeGun is written only when planning is enabled, and the planned date is
                // cleared to null when it is not.
                fields["OdemePlanlandi"] = plannedPayment.Enabled;
                fields["OdemePlanlananTarih"] = plannedPayment.Enabled ? plannedPayment.Date : null;
                if (plannedPayment.Enabled) fields["OdemeGun"] = plannedPayment.Days;
                CurrencyValues(fields, input.Currency, amounts.Total, null);
                fields["EkVergiTutari"] = amounts.ExtraTax;
                fields["StopajTutari"] = amounts.Stopaj;
                IncomingHeaderValues(incoming, fields);
                if (input.Id == 0 && input.NumberingMode == "dynamic") fields["DinamikNumaraSablonuId"] = input.NumberTemplateId;
                // A new header starts with every status flag false. GizliBelge, Efatura,
                // Earsivfatura and Emanet are then overwritten by the resolved values below.
                if (input.Id == 0)
                {
                    fields["EklemeZamani"] = now; fields["EkleyenKullaniciId"] = user.Id; fields["EkleyenKullaniciAdiSoyadi"] = userName;
                    foreach (var flag in new[] { "Muhasebelesti", "Efatura", "Earsivfatura", "Eirsaliye", "Pesin", "Banka", "Personel", "GizliBelge", "Arsivlendi", "TuccarPlasiyerFaturasi", "TuccarPlasiyerFaturasiCariEtkisiz", "TuccarPlasiyerFaturasiStokEtkisiz", "Emanet" }) fields[flag] = false;
                }
                // The same precedence as above applies: the resolved flag, then partial dispatch,
                // then source visibility last.
                fields["GizliBelge"] = hidden;
                if (partialDispatch is not null) fields["GizliBelge"] = partialDispatch.Input.Hidden;
                if (sourceHidden is not null) fields["GizliBelge"] = sourceHidden.Hidden;
                // Item2[4..] drops "Brm1", so the material column follows the line's unit
                // sequence. For example, sequence 2 reads Brm2NetKg, and 3 units at 0.5 give a
                // MiktarNetKg share of 1.5.
                foreach (var dimension in new[] { ("MiktarNetKg", "Brm1NetKg"), ("MiktarBrutKg", "Brm1BrutKg"), ("MiktarHacimDs", "Brm1Hacim") })
                    fields[dimension.Item1] = input.Lines.Sum(line => line.Quantity * N(materials[line.MaterialId], "Brm" + units[Array.IndexOf(input.Lines, line)].Sequence + dimension.Item2[4..]));
                // Without transport in the form, the stored carrier, staff, plate and
                // foreign-plate flag are reused. A new invoice has none.
                var transport = input.Transport ?? (old is not null ? new InvoiceTransport((int)N(old, "TasiyiciFirmaId"), (int)N(old, "TasiciPersonelId"), S(old, "TasiyiciPlaka"), Present(old.GetValueOrDefault("YabanciPlaka")), null) : null);
                foreach (var pair in await TransportSnapshot(connection, transaction, transport, ct)) fields[pair.Key] = pair.Value;
                // An automatic header exemption is applied only when there is no electronic info.
                // EFaturaTipi is set to 4 only if the stored type is 0 or the invoice is new, so a
                // type chosen earlier is kept.
                if (exemption.AutomaticHeaderCode is string automaticCode && electronic is null)
                {
                    fields["KdvMuafiyetVar"] = true;
                    fields["KdvMuafiyetKodu"] = automaticCode;
                    if (old is null || N(old, "EFaturaTipi") == 0) { fields["EFaturaTipi"] = 4; fields["EfaturaTipiText"] = "ISTISNA"; }
                }
                // With electronic info, the header flags reflect the chosen kind, and the text
                // columns come from the lookup tables. E-archive always gets the fixed scenario
                // text. GibeGonderildi is reset only on insert, so an edit keeps its sent state.
                if (electronic is not null)
                {
                    fields["Efatura"] = emittedElectronicKind == "efatura";
                    fields["Earsivfatura"] = emittedElectronicKind == "earsiv";
                    fields["EfaturaSenaryo"] = electronic.Scenario;
                    fields["EfaturaSenaryoText"] = emittedElectronicKind == "earsiv" ? "EARSIVFATURA" : InvoiceElectronicRules.Scenarios[electronic.Scenario];
                    fields["EFaturaTipi"] = electronic.Type;
                    fields["EfaturaTipiText"] = InvoiceElectronicRules.Types[electronic.Type];
                    fields["EarsivInternetSatis"] = electronic.InternetSale;
                    fields["EfaturaOdemeKodu"] = electronic.PaymentCode;
                    fields["EfaturaOdemeYazi"] = InvoiceElectronicRules.Payments.GetValueOrDefault(electronic.PaymentCode, "");
                    fields["IadeFaturaNo"] = electronic.ReturnInvoiceNumber;
                    fields["IadeFaturaTarihi"] = electronic.ReturnInvoiceDate;
                    fields["OzelMatrahMuafiyetKodu"] = electronic.SpecialBaseCode;
                    fields["IhracKayitMuafiyetKodu"] = electronic.ExportRegisteredCode;
                    fields["KdvMuafiyetVar"] = electronic.VatExempt;
                    fields["KdvMuafiyetKodu"] = electronic.ExemptionCode;
                    if (input.Id == 0) fields["GibeGonderildi"] = false;
                }
                fields["Emanet"] = consignment.Enabled;
                fields["EmanetStokEtkisi"] = consignment.StockEffect;
                // The free dispatch and order numbers and dates are written only for types that
                // have a dispatch section, while IrsaliyeYerineGecer is always written when the
                // section is present.
                if (input.Other is { } other)
                {
                    fields["IrsaliyeYerineGecer"] = other.DispatchInstead;
                    if (InvoiceOtherInput.HasDispatchSection(input.Type))
                    {
                        fields["SerbestIrsaliyeNo"] = other.FreeDispatchNumber;
                        fields["SerbestIrsaliyeTarihi"] = other.FreeDispatchDate;
                        fields["SerbestSiparisNo"] = other.FreeOrderNumber;
                        fields["SerbestSiparisTarihi"] = other.FreeOrderDate;
                    }
                }
                if (importProgram == "98-014-12") foreach (var column in new[] { "MiktarNetKg", "MiktarBrutKg", "MiktarHacimDs" }) fields[column] = 0m;
                foreach (var pair in await TradeSnapshot(connection, transaction, input, old, write, ct)) fields[pair.Key] = pair.Value;
                byte[]? oldHtml = null;
                // For source-draft programs with e-invoices, the scenario text is taken from the
                // customer row. This replaces the lookup text set above.
                if (ImportedElectronicDrafts.UsesSourceDraft(importProgram) && emittedElectronicKind == "efatura") fields["EfaturaSenaryoText"] = c.GetValueOrDefault("EfaturaSenaryoText");
                int customerBranchId = await ShippingBranch(connection, transaction, input, old, ct);
                fields["CariSubeId"] = customerBranchId;
                // The audit snapshot is built before any write. It copies the stored header into a
                // new dictionary so the added customer columns do not alter old, and it reads the
                // lines with their material code and name.
                if (old is not null)
                {
                    var previous = new Dictionary<string, object?>(old);
                    var previousCustomer = (await Rows(connection, transaction, "SELECT Kodu,Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", (int)N(old, "CariId")), ("@company", menu.SirketNo))).SingleOrDefault();
                    previous["Cari Hesap Kodu"] = previousCustomer?.GetValueOrDefault("Kodu");
                    previous["Cari Hesap Adı"] = previousCustomer?.GetValueOrDefault("Adi");
                    var previousLines = await Rows(connection, transaction, "SELECT d.*,m.Kodu AS [Malzeme Kodu],m.Adi AS [Malzeme Adı] FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.BelgeId=@id AND d.Turu<10 AND d.SirketKodu=@company ORDER BY d.SiraNo,d.ID", ct, ("@id", input.Id), ("@company", menu.SirketNo));
                    oldHtml = RecordAuditHtml.Create("Fatura " + S(old, "No"), previous, previousLines, menu.SirketNo, userName, null, null, false);
                }
                // Serials of removed lines are released and the lines deleted before the header is
                // written. Lines are then rewritten with fresh SiraNo values from 1.
                foreach (var removed in oldLines.Where(row => removedLineIds.Contains((int)N(row, "ID")))) await serialStore.Remove(removed, [], ct, null, null);
                await DeleteInvoiceLines(connection, transaction, input, removedLineIds, ct);
                // Write returns the header id for inserts and updates alike. Every line row and
                // link below refers to it.
                var headerId = await Write(connection, transaction, "Belgeler", "BelgeId", input.Id, fields, ct);
                var sourceActiveQuantities = new Dictionary<int, decimal>();
                for (int i=0;i<input.Lines.Length;i++)
                {
                    var line=input.Lines[i]; var warehouseRow=warehouseSources[i]; var lineAmounts=amounts.Lines[i]; var material=materials[line.MaterialId];
                    // The line inherits its header context. SiraNo follows the submitted order,
                    // GirisCikisKodu comes from StockDirection, and AnaMiktari is quantity times
                    // unit factor.
                    var lineFields=new Dictionary<string,object?>{{"BelgeId",headerId},{"SirketKodu",menu.SirketNo},{"BolumKodu",input.Department},{"Turu",input.Type},{"Tarih",input.Date},{"No",input.Number.Trim()},{"MalzemeId",line.MaterialId},{"CariHesapId",input.CustomerId},{"AmbarKodu",S(warehouseRow,"AmbarKodu")},{"PlasiyerId",input.SalespersonId},{"GirisCikisKodu",StockDirection(line)},{"Brm",units[i].Name},{"BrmSira",units[i].Sequence},{"BrmCarpani",units[i].Factor},{"Miktar",line.Quantity},{"AnaMiktari",line.Quantity*units[i].Factor},{"BrmFiyati",line.Price},{"Brut",lineAmounts.Gross},{"IskTutari",lineAmounts.Discount},{"Net",lineAmounts.Net},{"KdvOran",line.Vat},{"Kdv",lineAmounts.Tax},{"GenelTutar",lineAmounts.Total},{"GenelIsk1",input.GeneralDiscount},{"GenelIskTutar1",lineAmounts.GeneralDiscount},{"DovizTuru",1},{"DovizKuru",1m},{"DovizBirimFiyat",line.Price},{"DovizGenelTutar",lineAmounts.Total},{"Aciklama",line.Description},{"SiraNo",i+1},{"DuzeltenKullaniciId",user.Id},{"DuzeltenKullaniciAdiSoyadi",userName},{"DuzeltmeZamani",now},{"GizliBelge",hidden},{"EmanetStoktanDusulsun",!consignment.Held},{"Emanet",consignment.Enabled}};
                    // A line sold from a consignment source keeps that source's Emanet flags
                    // instead of the invoice's.
                    if (consignmentSources.TryGetValue(line.Id, out var sold)) { lineFields["Emanet"]=sold.GetValueOrDefault("Emanet"); lineFields["EmanetStoktanDusulsun"]=sold.GetValueOrDefault("EmanetStoktanDusulsun"); }
                    if (explicitPayments[i]) lineFields["OdemeId"]=line.PaymentId??0;
                    if (appended.TryGetValue(i,out var source)) lineFields["SiparisId"] = (int)N(source, "ID");
                    // When an incoming document exists, KdvMuafiyetKodu is left to
                    // IncomingLineValues rather than set from the line.
                    if (input.Incoming is null) lineFields["KdvMuafiyetKodu"]=line.Extra?.VatExemptionCode??"";
                    if (sourceHidden is not null) lineFields["GizliBelge"] = sourceHidden.Hidden;
                    lineFields["CariHesapSubeId"]=customerBranchId;
                    DocumentMixedPackageStore.Write(lineFields, line.MixedPackage);
                    var extra = line.Extra ?? new InvoiceLineExtra(0, 0, 0, "", 0m, 0m, "", "", "", "", "", "", "", "", 0, null, false, null);
                    InvoiceLineMeasurements.Validate(extra.Measurements, "Fatura");
                    // Measurement keys become column names directly, after Validate has accepted
                    // them.
                    if (extra.Measurements is not null) foreach (var measurement in extra.Measurements) lineFields[measurement.Key]=measurement.Value;
                    lineFields["MasrafMerkeziId"]=extra.CostCenterId;lineFields["ProjeId"]=extra.ProjectId;lineFields["IsTanimId"]=extra.JobId;lineFields["ButceId"]=extra.BudgetId;lineFields["TevkifatKodu"]=extra.WithholdingCode;lineFields["TevfikatPay"]=extra.WithholdingPay;lineFields["TevfikatPayda"]=extra.WithholdingDenominator;lineFields["TevfikatTutar"]=lineAmounts.Withholding;lineFields["DetayAciklama"]=extra.DetailDescription;lineFields["Aciklama2"]=extra.Description2;lineFields["Aciklama3"]=extra.Description3;lineFields["Aciklama4"]=extra.Description4;lineFields["Aciklama5"]=extra.Description5;lineFields["OzelMusteriKodu"]=extra.CustomerMaterialCode;lineFields["GtipKodu"]=extra.GtipCode;lineFields["KapCinsi"]=extra.PackageType;
                    foreach (var (column,raw) in new[]{("MiktarNetKg","Brm1NetKg"),("MiktarBrutKg","Brm1BrutKg"),("MiktarHacimDs","Brm1Hacim")}) lineFields[column]=line.Quantity*N(material,"Brm"+units[i].Sequence+raw[4..]);
                    // There are six discount slots, each written with its rate and its calculated
                    // amount.
                    for (int d=0;d<6;d++) {lineFields["Isk"+(d+1)]=line.Discounts[d];lineFields["Isk"+(d+1)+"Tutar"]=lineAmounts.DiscountAmounts[d];}
                    if (line.Id==0) { lineFields["EklemeZamani"]=now; lineFields["EkleyenKullaniciId"]=user.Id; lineFields["EkleyenKullaniciAdiSoyadi"]=userName; lineFields["KayitTarihi"]=now; }
                    CurrencyValues(lineFields,line.Currency,lineAmounts.Total,line.Price);
                    ExtraTaxLineValues(line,lineAmounts,lineFields); IncomingLineValues(incoming,i,incomingCurrencyType,lineAmounts,lineFields);
                    int writeId = line.Id;
                    // In the dispatch billing modes, the target row id and fields may be replaced,
                    // so the write can land on the source line instead of the submitted one.
                    if (partialDispatch is not null) (writeId, lineFields) = PartialDispatchValues(partialDispatch,i,lineFields);
                    if (dispatchBilling is not null) (writeId, lineFields) = DispatchBillingValues(dispatchBilling,line,lineFields);
                    // For type 1 documents that target an existing row, the main quantity of the
                    // matching Turu 11 row is captured under lock before the write. The purchase
                    // dispute check at the end compares against these values.
                    if (input.Type==1 && writeId>0) { var activeSource=(await Rows(connection,transaction,"SELECT AnaMiktari FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company AND Turu=11", ct, ("@id",writeId),("@company",menu.SirketNo))).SingleOrDefault(); var activeQuantity=activeSource?.GetValueOrDefault("AnaMiktari"); if(activeQuantity is not null)sourceActiveQuantities[writeId]=Convert.ToDecimal(activeQuantity); }
                    var oldLine = oldLines.SingleOrDefault(row => N(row, "ID") == line.Id);
                    // The variant barcode comes from the checked variant, then from the form, and
                    // otherwise stays empty.
                    if (line.VariantId is int variantId) { lineFields["VaryantMalzemeTabloId"] = variantId; lineFields["VaryantMalzemeBarkodu"]=variantBarcodes.GetValueOrDefault(i) ?? line.VariantBarcode ?? ""; }
                    var lineId = await Write(connection, transaction, "BelgeDetaylari", "ID", writeId, lineFields, ct);
                    // Serials are written when the material is technical-service tracked, or when
                    // the stored line had a service link or serial guid, so existing serial links
                    // are updated too.
                    if (material.GetValueOrDefault("TeknikServisTakipli") is true || (oldLine is not null && (N(oldLine, "TeknikServisMalzemeId") > 0 || !string.IsNullOrEmpty(S(oldLine, "MalzemeSeriGuid")))))
                        await serialStore.Write(serials[i], lineId, headerId, line.MaterialId, S(warehouseRow, "AmbarKodu"), input.Type, StockDirection(line), i + 1, oldLine, ct);
                    if (partialDispatch is not null || dispatchBilling is not null)
                    {
                        // In billing modes the invoice line takes over its source line's lot. A
                        // different lot on the line is refused, and the main quantity is
                        // transferred.
                        var sourceLine = partialDispatch is null ? dispatchBilling!.Sources.SelectMany(s => s.Lines).Single(row => N(row, "ID") == writeId) : partialDispatch.Sources[i].Line;
                        if (line.Lot is { } lineLot && lineLot.LotId != (int)N(sourceLine, "LotId")) throw new ArgumentException("Faturalaştırmada kaynak lot değiştirilemez.");
                        await new LotDocumentGraphStore(connection, transaction, menu.SirketNo, settings.CommandTimeoutSeconds, 3).Transfer(sourceLine, lineId, headerId, line.Quantity * units[i].Factor, lineFields, ct);
                    }
                    else await WriteLot(connection, transaction, input, line, lineId, headerId, lots.GetValueOrDefault(i), material, c, lineFields, ct);
                }
                // Quote links are refreshed only on edits. Source links are refreshed on edits and
                // whenever order sources were appended; appended sources join with zero
                // quantities, so the link store sees them as new.
                if (input.Id>0) await new InvoiceQuoteLinkStore(connection,transaction,settings.CommandTimeoutSeconds,menu.SirketNo,write,user.Id,user.DisplayName).Update(oldLines,headerId,ct);
                if (input.Id>0 || appended.Count>0) await new InvoiceSourceLinkStore(connection,transaction,settings.CommandTimeoutSeconds,menu.SirketNo,write,user.Id,user.DisplayName).Update(oldLines.Concat(appended.Values.Select(row=>new Dictionary<string,object?>{["SiparisId"]=(int)N(row,"ID"),["Miktar"]=0m,["AnaMiktari"]=0m})).ToList(),headerId,InvoiceSourceLinkKind.Order,ct);
                await ApplyPurchaseRules(connection, transaction, input, amounts, options, materials, headerId, ct);
                // Generated sales reload the stored header, so the customer entries and dispatch
                // steps work from persisted values rather than the in-memory fields.
                if (generatedSales) fields = (await Rows(connection, transaction, "SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", headerId), ("@company", menu.SirketNo))).Single();
                await WriteCustomerEntries(connection, transaction, input, amounts, options, fields, customerEntries, paymentEntries, settlementRead.PaymentTerm, headerId, now, userName, ct);
                await CompleteDispatchMutation(connection, transaction, input, dispatchMutation, fields, options, c, orderNumbers, ct);
                if (dispatchBilling is not null) await CompleteDispatchBilling(connection, transaction, dispatchBilling, headerId, ct);
                // An automatic dispatch is created only when neither dispatch billing mode is
                // used.
                if (partialDispatch is null && dispatchBilling is null) await CreateAutomaticDispatch(connection, transaction, input, options, c, fields, headerId, emittedElectronicKind, orderNumbers, ct);
                await ApplySettlement(connection, transaction, input, amounts, settlementRead, headerId, ct);
                await ApplyRetail(connection, transaction, input, amounts, old, settlementRead, ct);
                var log=new Dictionary<string,object?>{{"Tarih",now},{"Header",input.Id==0?"Web App · Fatura ekledi":"Web App · Fatura değiştirdi"},{"Details","Web App · Fatura No: "+input.Number.Trim()},{"KullaniciId",user.Id},{"KullaniciAdiSoyadi",userName},{"ModuleNo",3},{"ProgramNo",0},{"KayitId",headerId},{"SirketKodu",menu.SirketNo},{"Silme",false},{"Ekleme",input.Id==0},{"Degistirme",input.Id>0}};
                // The detail text set above is replaced by InvoiceAuditDescription. For an edit,
                // the previous HTML snapshot is attached to the same log row.
                log["Details"]=InvoiceAuditDescription(fields,old,oldLines.Count,input.Lines.Length,c);
                if (oldHtml is not null) log["OncekiHaliHtml"]=oldHtml;
                await Write(connection, transaction, "Log", "ID", 0, log, ct);
                // Line removals get a log row of their own, listing the removed ids.
                if (removedLineIds.Length>0) await Write(connection,transaction,"Log","ID",0,new Dictionary<string,object?>{{"Tarih",now},{"Header","Web App · Fatura kalemlerini sildi"},{"Details","Web App · Fatura ID: "+headerId+" · Silinen kalem ID: "+string.Join(",",removedLineIds)},{"KullaniciId",user.Id},{"KullaniciAdiSoyadi",userName},{"ModuleNo",3},{"ProgramNo",0},{"KayitId",headerId},{"SirketKodu",menu.SirketNo},{"Ekleme",false},{"Degistirme",true},{"Silme",true}},ct);
                await CompleteIncoming(connection, transaction, input, incoming, headerId, userName, now, ct);
                // Totals are refreshed once per distinct source dispatch header, not once per
                // line.
                if (partialDispatch is not null) foreach (var group in partialDispatch.Sources.GroupBy(s=>N(s.Header,"Id"))) await RefreshDispatchTotals(connection,transaction,group.First().Header,ct,true);
                if (partialDispatch is not null) await LogPartialDispatch(connection,transaction,partialDispatch,headerId,ct);
                if (dispatchBilling is not null) DispatchSourceRules.Verify();
                // The accounting prompt is offered only on a committing save when immediate
                // posting is on. The document must have Durumu 0, no posting, and not be hidden,
                // both as saved and, for an edit, as it was before.
                var accountingPrompt=!rollbackOnly&&Present(options.GetValueOrDefault("MuhasebelestirmeAnlikYapilsin"))&&N(fields,"Durumu")==0&&!HasPosting(fields)&&!Present(fields.GetValueOrDefault("GizliBelge"))&&(old is null||(N(old,"Durumu")==0&&!HasPosting(old)&&!Present(old.GetValueOrDefault("GizliBelge"))));
                var disputeMessage=await CheckPurchaseDispute(connection,transaction,authority,input,headerId,sourceActiveQuantities,ct);
                // Write authority is checked again just before commit. An exception here skips the
                // commit, and disposing an owned, uncommitted transaction rolls it back.
                await ReauthorizeWrite(authority,input.Kind,input.Id>0,ct,importProgram);
                // Only an owned transaction is committed or rolled back here. A shared one stays
                // open for the caller to finish.
                if(batchTransaction is null)
                {
                    if(rollbackOnly)await transaction.RollbackAsync(ct);
                    else await transaction.CommitAsync(ct);
                }
                // The receipt reports whether an electronic document was produced, and passes back
                // the captured authority, the dispute message and the accounting scope.
                return new InvoiceSaveReceipt(headerId,input.Number,amounts,rollbackOnly,false,null,null,emittedElectronicKind!="paper")
                {
                    WriteAuthority=authority,
                    disputeMessage=disputeMessage,
                    accountingPrompt=accountingPrompt,
                    accountingScope=accountingPrompt?input.Scope:null,
                    kind=input.Kind
                };
            }
            finally { ownedTransaction?.Dispose(); }
        }
        finally { ownedConnection?.Dispose(); }
    }
}
