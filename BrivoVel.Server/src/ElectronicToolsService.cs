using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The e-document tools (16-4 to 16-7) that ElectronicToolsEndpoints maps: definition lists, e-adisyon and e-müstahsil
/// receipts and their sent archive. The database work is ElectronicToolsStore's; the provider is reached through the
/// e-invoice bridge (IErpElectronicTransport), the UBL and matbu through the outgoing UBL builder.
/// </summary>
internal sealed class ElectronicToolsService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, IErpElectronicTransport transport, ETransformationService etransformation, OutgoingInvoiceService outgoing)
{
    /// <summary>
    /// A new store is built on every access. It keeps only the menu, settings and configuration, so
    /// nothing carries over between calls.
    /// </summary>
    private ElectronicToolsStore Store => new(menu, settings, configuration);
    private WebDocumentPrintLayoutStore Layouts => new(menu, settings);
    private static ErpOutgoingUblBuilder Builder => new("QuantumOutgoingUbl.exe");
    /// <summary>
    /// Demo holds when no ERP database is configured or Platform:ForceDemo is set. Every database
    /// and provider path below checks it first.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    private string LegacyExecutable => configuration["Erp:LegacyExecutablePath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe";
    static string S(IReadOnlyDictionary<string, object?> r, string key) => ETransformationStore.S(r, key);
    static int I(IReadOnlyDictionary<string, object?> r, string key) => ETransformationStore.I(r, key);
    static string Version(Dictionary<string, object?> row) => IncomingInvoiceService.Version(row);

    /// <summary>
    /// Demo allows reads only, with unrestricted empty access. Otherwise the user needs the operation on the tool's
    /// program code.
    /// </summary>
    private async Task<CustomerAccess> Authorize(string kind, string operation, CancellationToken ct)
    {
        // mode.Program picks the program whose permission and customer scope apply to this tool.
        var mode = ElectronicToolsRules.Mode(kind);
        if (Demo) { if (operation != "Oku") throw new CardRuleException("Örnek ortamda kayıt ve dış servis işlemleri kapalı.", 409); return new(true, [], [], []); }
        // YukleAsync has to run before AktifKullanici is read. A null user after loading is
        // refused.
        await menu.YukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // The customer scope is read before the permission check, but a failed permission still
        // throws and discards it.
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, mode.Program);
        if (!await identities.CustomerPermission(user, operation, ct, mode.Program)) throw new ErpAccessDeniedException();
        return access;
    }
    /// <summary>
    /// Callers own the returned open connection and dispose it. In demo this throws 404 instead of
    /// opening anything.
    /// </summary>
    private async Task<SqlConnection> Open(CancellationToken ct) { if (Demo) throw new CardRuleException("Örnek ortamda e-belge yok.", 404); var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return c; }

    internal async Task<object> Read(string kind, ElectronicToolsQuery query, CancellationToken ct)
    {
        var mode = ElectronicToolsRules.Mode(kind); var access = await Authorize(kind, "Oku", ct);
        // A missing From or To falls back to today, so an empty query lists today only.
        var today = DateOnly.FromDateTime(DateTime.Today); var from = query.From ?? today; var to = query.To ?? today;
        // DateOnly.MaxValue is refused because Documents adds one day to To for its exclusive
        // bound, and that day would fall outside DateTime's range. Status must be one of the three
        // values Documents knows.
        if (from > to || to == DateOnly.MaxValue || query.Status is not ("all" or "errors" or "unprinted")) throw new ArgumentException("E-belge filtresi geçersiz.");
        List<Dictionary<string, object?>> items = [];
        // Editable kinds list their definition rows. Outgoing and send kinds list documents. Any
        // other kind, and every kind in demo, returns an empty list.
        if (!Demo && ElectronicToolsRules.Editable(kind)) items = await Store.Definitions(kind, access, ct);
        // The version hashes the bare listing row, as ReceiptMark compares it.
        else if (!Demo && (kind.EndsWith("-outgoing") || kind.EndsWith("-send"))) { items = await Store.Documents(kind, query with { From = from, To = to }, access, ct); foreach (var r in items) r["version"] = Version(r); }
        return new { Items = items, Count = items.Count, Columns = ElectronicToolsScreen.Columns(kind), Title = ElectronicToolsTitles.Title(kind), mode.Form, mode.Program, From = from, To = to, Demo,
            Editable = ElectronicToolsRules.Editable(kind), ColoredRows = !Demo && await Store.ColoredRows(ct), CanSend = !Demo && kind.EndsWith("-send") && await Store.CanSend(ct) };
    }
    /// <summary>
    /// Any new item (Id 0) in the batch requires Ekle, and a batch of only existing items requires
    /// Duzenle. A null item list asks for Duzenle and is then rejected by the store.
    /// </summary>
    internal async Task<object> Save(string kind, ElectronicToolSave input, CancellationToken ct) { ElectronicToolsRules.Fields(kind); var access = await Authorize(kind, input.Items?.Any(i => i?.Id == 0) == true ? "Ekle" : "Duzenle", ct); return await Store.Save(kind, input, access, ct); }
    internal async Task<object> Delete(string kind, ElectronicToolDelete input, CancellationToken ct) { ElectronicToolsRules.Fields(kind); await Authorize(kind, "Sil", ct); return await Store.Delete(kind, input, ct); }

    /// <summary>
    /// The online payment screens hand the client what the integrator's payment page asks for: the company's
    /// integrator and user code and its tax number. The password is not returned.
    /// </summary>
    internal async Task<object> Payment(string kind, CancellationToken ct)
    {
        // Only the two payment kinds reach the company's integrator settings here.
        if (kind is not ("payment" or "payment-tools")) throw new ArgumentException("E-Dönüşüm aracı geçersiz.");
        var mode = ElectronicToolsRules.Mode(kind); await Authorize(kind, "Oku", ct);
        // Authorize lets reads through in demo, so demo is refused explicitly after it.
        if (Demo) throw new CardRuleException("Örnek ortamda online ödeme kapalı.", 409);
        var company = await new ETransformationStore(menu, settings).Company(ct); var provider = ElectronicProviderConfiguration.Resolve(company, true);
        // The tax number is VNo after trimming. A blank VNo falls back to TckNo.
        return new { mode.Title, mode.Form, provider.Provider, provider.Username, TaxNumber = S(company, "VNo").Trim() is { Length: > 0 } tax ? tax : S(company, "TckNo").Trim() };
    }
    /// <summary>
    /// Usage is counted from the company's sent e-documents: all time and this month.
    /// </summary>
    internal async Task<object> Credits(CancellationToken ct)
    {
        // In demo, credits return an empty list rather than an error.
        await Authorize("credits", "Oku", ct); if (Demo) return new { Items = Array.Empty<object>(), Demo };
        // month is local midnight on the first of the current month. On the 17th, rows stamped
        // from the 1st at 00:00 onward count in BuAy.
        await using var c = await Open(ct); var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // E-invoice and e-archive share Efaturalar and are split by Earsiv. The receipt tables
        // also count rows with NULL SirketKodu. With no matching rows COUNT gives 0 but SUM gives
        // NULL, so BuAy can be NULL while Toplam is 0.
        var items = await SqlRowReader.Read(c, null, "SELECT N'E-Fatura' Tur,COUNT(*) Toplam,SUM(CASE WHEN TarihSaat>=@month THEN 1 ELSE 0 END) BuAy FROM dbo.Efaturalar WHERE SirketKodu=@company AND Earsiv=0 AND GibeGonderildi=1 " +
            "UNION ALL SELECT N'E-Arşiv',COUNT(*),SUM(CASE WHEN TarihSaat>=@month THEN 1 ELSE 0 END) FROM dbo.Efaturalar WHERE SirketKodu=@company AND Earsiv=1 AND GibeGonderildi=1 " +
            "UNION ALL SELECT N'E-Adisyon',COUNT(*),SUM(CASE WHEN TarihSaat>=@month THEN 1 ELSE 0 END) FROM dbo.EAdisyon WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND GibeGonderildi=1 " +
            "UNION ALL SELECT N'E-Müstahsil',COUNT(*),SUM(CASE WHEN TarihSaat>=@month THEN 1 ELSE 0 END) FROM dbo.EMustahsilMakbuzu WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND GibeGonderildi=1",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@month", month));
        return new { Items = items, Demo };
    }
    /// <summary>
    /// Lists the incoming documents of the integrator's test account (the one the ERP build carries) day by day.
    /// </summary>
    internal async Task<object> TestList(ElectronicTestInput input, CancellationToken ct)
    {
        await Authorize("test", "Oku", ct); if (Demo) throw new CardRuleException("Örnek ortamda entegratör sorgusu kapalı.", 409);
        // A DayNumber gap of at most 31 allows 32 calendar days, inclusive. From Jan 1 to Feb 1 is
        // a gap of 31 and is accepted. Each day costs one provider call.
        if (input.From > input.To || input.To.DayNumber - input.From.DayNumber > 31) throw new ArgumentException("En fazla 32 günlük geçerli sorgu aralığı seçin.");
        var account = ErpElectronicTestAccount.Read(LegacyExecutable); var company = await new ETransformationStore(menu, settings).Company(ct);
        // The copy switches off live integration, forces integrator type 0 and puts in the test
        // account's credentials. The company dictionary itself is left unchanged.
        var provider = ElectronicProviderConfiguration.Resolve(new Dictionary<string, object?>(company) { ["EfaturaCanliEntegrasyon"] = false, ["EfaturaCanliEntegrasyonLbModulAktif"] = false, ["EntegratorTuru"] = 0, ["EntegratorKullaniciAdi"] = account.Company, ["EntegratorSifre"] = account.Password });
        var items = new List<JsonElement>();
        // Days are queried one at a time, in order. One failing day aborts the whole list.
        for (var date = input.From; date <= input.To; date = date.AddDays(1))
            items.AddRange((await transport.Execute(provider with { Operation = "list", Date = date.ToString("yyyy-MM-dd") }, ct)).GetProperty("items").EnumerateArray().Select(e => e.Clone()));
        return new { Items = items, Count = items.Count };
    }
    internal async Task<object> TestTaxpayer(ElectronicTaxpayerInput input, CancellationToken ct)
    {
        await Authorize("test", "Oku", ct); if (Demo) throw new CardRuleException("Örnek ortamda entegratör sorgusu kapalı.", 409);
        // After trimming, only 10 or 11 ASCII digits pass: a 10-digit tax number or an 11-digit
        // national id.
        var tax = input.Tax?.Trim() ?? ""; if (tax.Length is not (10 or 11) || !tax.All(char.IsAsciiDigit)) throw new ArgumentException("Vergi/TC kimlik numarası geçersiz.");
        var labels = await etransformation.InvoiceTaxpayerLabels(await new ETransformationStore(menu, settings).Company(ct), tax, ct);
        // Registered is true as soon as the provider returns any label for the number.
        return new { Tax = tax, Registered = labels.Length > 0, Labels = labels };
    }
    internal async Task<object> ReferenceCustomers(string? search, CancellationToken ct)
    {
        // In demo, an empty page is returned without touching the database.
        var access = await Authorize("references", "Oku", ct); if (Demo) return new { Items = Array.Empty<object>(), Total = 0 };
        return await Store.CustomerChoices(search, access, ct);
    }

    /// <summary>
    /// The receipt snapshot with its UBL built by the outgoing UBL builder.
    /// </summary>
    private async Task<ReceiptWork> Work(SqlConnection c, SqlTransaction? t, string kind, int id, CustomerAccess access, CancellationToken ct)
    { var work = await Store.ReceiptSnapshot(c, t, kind, id, access, ct); return work with { Xml = await Builder.Build(work.Snapshot!, ct) }; }
    private async Task<(ReceiptWork Work, CustomerAccess Access)> Receipt(string kind, int id, string operation, CancellationToken ct)
    { var access = await Authorize(kind, operation, ct); await using var c = await Open(ct); return (await Work(c, null, kind, id, access, ct), access); }
    private async Task<SqlSessionLease> Lease(SqlConnection c, string kind, string number, CancellationToken ct) =>
        await SqlSessionLease.Acquire(c, "Web App Receipt:" + menu.SirketNo + ":" + ElectronicToolsRules.Mode(kind.Replace("-send", "-outgoing")).Table + ":" + number, ct);
    /// <summary>
    /// The receiver id follows the same rule as AliciVkno in ReserveReceipt: TckNo when SirketTuru
    /// is 0, VergiNo otherwise. A header date that is not a DateTime is sent as an empty string.
    /// </summary>
    private static ElectronicBridgeInput Delivery(ReceiptWork work, string operation) => ElectronicProviderConfiguration.Resolve(work.Company, true) with
    {
        Operation = operation, Uuid = work.Uuid, Number = work.Number, Date = (work.Header.GetValueOrDefault("Tarih") as DateTime?)?.ToString("yyyy-MM-dd") ?? "", Content = Convert.ToBase64String(work.Xml),
        SenderTaxId = S(work.Company, "VNo"), ReceiverTaxId = I(work.Customer, "SirketTuru") == 0 ? S(work.Customer, "TckNo") : S(work.Customer, "VergiNo"), Archive = true
    };
    /// <summary>
    /// Only a JSON true under "accepted" counts as accepted. The provider's explanation is used
    /// only when it is a string; otherwise the fixed rejection text is used.
    /// </summary>
    private static (bool Accepted, string Explanation) Outcome(JsonElement result) =>
        (result.TryGetProperty("accepted", out var a) && a.ValueKind == JsonValueKind.True, result.TryGetProperty("explanation", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "Entegratör belgeyi kabul etmedi.");

    internal async Task<object> ReceiptPreview(string kind, ReceiptInput input, CancellationToken ct)
    {
        var (work, _) = await Receipt(kind, input.Id, "Oku", ct);
        // A null or false GibeGonderildi counts as unsent. Update always allows a send.
        return new { version = work.Version, no = work.Number, uuid = work.Uuid, html = IncomingInvoiceViewer.Render(work.Xml), xmlBase64 = Convert.ToBase64String(work.Xml), canSend = input.Update || work.Header.GetValueOrDefault("GibeGonderildi") is not true };
    }
    /// <summary>
    /// The e-document row is reserved (pending) and committed before the provider is called, so an unanswered send
    /// stays pending for ReceiptReconcile. The outcome is written once the provider answers.
    /// </summary>
    internal async Task<object> ReceiptSend(string kind, ReceiptInput input, CancellationToken ct)
    {
        // Reading the tool is enough here. The right to send comes from the user's own flag,
        // checked next.
        var access = await Authorize(kind, "Oku", ct); if (Demo) throw new CardRuleException("Örnek ortamda e-belge gönderilmez.", 409);
        if (!await Store.CanSend(ct)) throw new ErpAccessDeniedException();
        await using var c = await Open(ct); var work = await Work(c, null, kind, input.Id, access, ct);
        // The version the client previewed must still match the rebuilt snapshot. ReserveReceipt
        // checks it again under locks.
        if (work.Version != input.Version) throw new CardRuleException("Belge veya bağlı kayıtları değişti. Önizlemeyi yenileyin.", 409);
        // The license is verified before anything is written, so a refused license leaves no
        // pending row.
        await new ErpElectronicSendLicense(configuration).Verify(work.Company, ct);
        // The lease is held until the method returns. This covers the reservation, the provider
        // call and the completion.
        await using var lease = await Lease(c, kind, work.Number, ct); int electronicId;
        await using (var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)) { electronicId = await Store.ReserveReceipt(c, t, kind, input, work, access, ct); await t.CommitAsync(ct); }
        // If this call throws, the committed row keeps its pending text, and ReceiptReconcile can
        // resolve it later.
        var outcome = Outcome(await transport.Execute(Delivery(work, input.Update ? "receiptUpdate" : "receiptSend"), ct));
        // Both beginning and committing use CancellationToken.None, so a client abort after the
        // provider answers still records the outcome.
        await using (var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, CancellationToken.None)) { await Store.CompleteReceipt(c, t, kind, electronicId, work, outcome.Accepted, outcome.Explanation); await t.CommitAsync(CancellationToken.None); }
        return new { id = electronicId, accepted = outcome.Accepted, message = outcome.Accepted ? "Gönderildi" : outcome.Explanation };
    }
    internal async Task<object> ReceiptReconcile(string kind, ReceiptInput input, CancellationToken ct)
    {
        var access = await Authorize(kind, "Oku", ct); if (Demo) throw new CardRuleException("Örnek ortamda sağlayıcı sorgusu kapalı.", 409);
        if (!await Store.CanSend(ct)) throw new ErpAccessDeniedException();
        // The UUID comes from the existing e-document row for this number. It therefore matches
        // the pending row even if the source changed after the send.
        await using var c = await Open(ct); var work = await Work(c, null, kind, input.Id, access, ct);
        await using var lease = await Lease(c, kind, work.Number, ct);
        // The pending state is confirmed before the provider is asked, so a completed send is
        // never queried again.
        var pending = await Store.PendingReceipt(c, null, kind, work, ct);
        // Content is cleared so the query does not carry the UBL again.
        var outcome = Outcome(await transport.Execute(Delivery(work, "receiptQuery") with { Content = "" }, ct));
        // PendingReceipt runs again under the transaction to lock the row. If another call
        // completed it in the meantime, this throws 409 and nothing is written. The Id still comes
        // from the first read.
        await using (var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, CancellationToken.None)) { await Store.PendingReceipt(c, t, kind, work, CancellationToken.None); await Store.CompleteReceipt(c, t, kind, I(pending, "Id"), work, outcome.Accepted, outcome.Explanation); await t.CommitAsync(CancellationToken.None); }
        return new { id = I(pending, "Id"), accepted = outcome.Accepted, message = outcome.Accepted ? "Gönderildi" : outcome.Explanation };
    }
    internal async Task<object> ReceiptMark(string kind, ReceiptMarker input, CancellationToken ct) { var access = await Authorize(kind, "Duzenle", ct); return await Store.ReceiptMark(kind, input, access, ct); }
    /// <summary>
    /// The PDF is rendered from a freshly built UBL, not from an archived file.
    /// </summary>
    internal async Task<byte[]> ReceiptPdf(string kind, int id, CancellationToken ct) => await HtmlPdfRenderer.Render(IncomingInvoiceViewer.Render((await Receipt(kind, id, "Oku", ct)).Work.Xml), configuration, ct);
    private Task<byte[]> ReceiptLayout(string kind, CancellationToken ct) => Layouts.Read(ElectronicToolsRules.Mode(kind).Form, () => outgoing.MatbuLayout(ct), ct);
    internal async Task<byte[]> ReceiptMatbu(string kind, int id, CancellationToken ct)
    {
        var (work, _) = await Receipt(kind, id, "Oku", ct);
        // These keys are added after the fingerprint was taken, so they never change the version
        // or the UUID. LibraryDirectory is the folder of the legacy executable.
        work.Snapshot["Matbu"] = true; work.Snapshot["MatbuLayout"] = await ReceiptLayout(kind, ct); work.Snapshot["LibraryDirectory"] = Path.GetDirectoryName(LegacyExecutable);
        return await Builder.Matbu(work.Snapshot!, ct);
    }
    internal async Task<object> ReceiptDesigner(string kind, ReceiptInput input, WebReportDesignerHost host, CancellationToken ct)
    {
        // Opening the designer already requires Duzenle, not just Oku.
        var (work, _) = await Receipt(kind, input.Id, "Duzenle", ct); var layout = await ReceiptLayout(kind, ct);
        // The session records user, company and kind, which SaveReceiptDesigner compares before
        // accepting a save.
        var session = await host.Create(menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.SirketNo, kind, WebDocumentPrintLayoutStore.Version(layout), layout, work.Snapshot, ct);
        return new { sessionId = session.Id, url = "/api/report-designer/" + session.Id + "/Default.aspx", expiresAt = session.ExpiresAt };
    }
    /// <summary>
    /// Only the user and company that opened the session may save it, for the same kind; the layout is checked as the
    /// outgoing invoice designer checks it.
    /// </summary>
    internal async Task<object> SaveReceiptDesigner(string kind, OutgoingDesignerSaveInput input, WebReportDesignerHost host, CancellationToken ct)
    {
        await Authorize(kind, "Duzenle", ct); var session = host.Session(input.SessionId);
        if (session.Kind != kind || session.UserId != menu.AktifKullanici.Id || session.CompanyId != menu.AktifSirket.Id || session.Company != menu.SirketNo) throw new ErpAccessDeniedException();
        var path = Path.Combine(session.Directory, "draft.repx"); if (!File.Exists(path)) throw new CardRuleException("Tasarımı önce tasarımcıda kaydedin.", 409);
        // Only a file of 1 to 5,000,000 bytes is read.
        var info = new FileInfo(path); if (info.Length > 5_000_000 || info.Length == 0) throw new ArgumentException("Tasarım boyutu geçersiz.");
        var bytes = OutgoingInvoiceService.ValidateDesignerLayout(await File.ReadAllBytesAsync(path, ct));
        // The layout version captured when the session opened is passed along with the new bytes.
        // The log row is written on the same connection and transaction, with record id 0.
        await Layouts.Save(ElectronicToolsRules.Mode(kind).Form, session.Version, bytes, () => outgoing.MatbuLayout(ct), (c, t) => Store.Log(c, t, kind, 0, "Matbu tasarım güncellendi", false, false, ct), ct);
        // The session moves to the saved version, so a later save from the same session compares
        // against these bytes.
        host.UpdateVersion(session.Id, WebDocumentPrintLayoutStore.Version(bytes));
        return new { saved = true, version = WebDocumentPrintLayoutStore.Version(bytes) };
    }

    private async Task<(SqlConnection Connection, Dictionary<string, object?> Row)> Archive(string kind, int id, string? version, CancellationToken ct)
    {
        await Authorize(kind, "Oku", ct); var c = await Open(ct);
        // A null version skips the check and is used by read-only callers. On a mismatch the
        // connection is disposed here, because the caller never receives it.
        var row = await Store.ArchiveRow(c, null, kind, id, ct); if (version != null && Version(row) != version) { await c.DisposeAsync(); throw new CardRuleException("Belge değişti. Yenileyin.", 409); }
        return (c, row);
    }
    /// <summary>
    /// The row is locked and version-checked again inside the transaction before the write.
    /// </summary>
    private async Task Write(SqlConnection c, string kind, int id, string version, Dictionary<string, object?> values, string action, CancellationToken ct)
    {
        // Under Serializable, the lock taken by ArchiveRow is held until the commit, so no other
        // write can slip in between the check and the write.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (Version(await Store.ArchiveRow(c, t, kind, id, ct)) != version) throw new CardRuleException("İşlem sırasında belge değişti. Yenileyin.", 409);
        await Store.WriteArchive(c, t, kind, id, values, action, ct); await t.CommitAsync(ct);
    }
    private static ElectronicBridgeInput Provider(Dictionary<string, object?> company, Dictionary<string, object?> row) =>
        ElectronicProviderConfiguration.Resolve(company, true) with { Uuid = S(row, "UUID"), Number = S(row, "No"), Date = (row.GetValueOrDefault("IssueDate") as DateTime?)?.ToString("yyyy-MM-dd") ?? "", Archive = true };
    /// <summary>
    /// A missing or empty UBL gives 409 with a request to fetch the files first.
    /// </summary>
    private static byte[] Xml(Dictionary<string, object?> row) => row.GetValueOrDefault("XmlUbl") as byte[] is { Length: > 0 } xml ? xml : throw new CardRuleException("UBL arşivde yok. Dosyaları alın.", 409);

    internal async Task<object> ArchiveRecord(string kind, int id, CancellationToken ct)
    {
        var (c, row) = await Archive(kind, id, null, ct); await using var _ = c;
        // Only a flag is sent for the UBL, and its bytes are kept out of the item.
        return new { id, version = Version(row), xml = row.GetValueOrDefault("XmlUbl") is byte[] { Length: > 0 }, item = row.Where(p => p.Key != "XmlUbl").ToDictionary(p => p.Key, p => p.Value) };
    }
    /// <summary>
    /// Only the status values the provider answered, and that the e-document table has, are written.
    /// </summary>
    internal async Task<object> ArchiveRefresh(string kind, ReceiptInput input, CancellationToken ct)
    {
        var (c, row) = await Archive(kind, input.Id, input.Version, ct); await using var _ = c;
        var provider = Provider(await new ETransformationStore(menu, settings).Company(ct), row);
        var result = await transport.Execute(provider with { Operation = "sentQuery" }, ct);
        // The row came from SELECT *, so its keys are the table's columns. Status fields the table
        // lacks are dropped.
        var values = SentElectronicRules.Status(provider.Provider, result).Where(p => row.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        // With nothing to write, the row and its version stay unchanged and updated is false.
        if (values.Count > 0) await Write(c, kind, input.Id, input.Version, values, "Entegratör durumu güncellendi", ct);
        return new { updated = values.Count > 0, response = result };
    }
    /// <summary>
    /// A missing UBL is downloaded from the provider into the archive; the files are then served by the file route.
    /// </summary>
    internal async Task<object> ArchiveFiles(string kind, ReceiptFileInput input, CancellationToken ct)
    {
        // No formats means XML only. An empty array, or any value other than xml or pdf, is
        // refused.
        var formats = input.Formats ?? ["xml"]; if (formats.Length == 0 || formats.Any(f => f is not ("xml" or "pdf"))) throw new ArgumentException("Dosya biçimi geçersiz.");
        var (c, row) = await Archive(kind, input.Id, input.Version, ct); await using var _ = c;
        if (row.GetValueOrDefault("XmlUbl") is not byte[] { Length: > 0 })
        {
            var provider = Provider(await new ETransformationStore(menu, settings).Company(ct), row);
            var xml = Convert.FromBase64String((await transport.Execute(provider with { Operation = "sentDownload", Format = "XML" }, ct)).GetProperty("content").GetString()!);
            // The download must unpack to exactly one UBL. Zero or several give 409 before
            // anything is written.
            var document = IncomingInvoiceUbl.Unpack(xml).ToArray(); if (document.Length != 1) throw new CardRuleException("Entegratör tek bir UBL dosyası döndürmedi.", 409);
            // The write re-checks the version under lock, so a row changed since the client's read
            // is not overwritten.
            await Write(c, kind, input.Id, input.Version, new() { ["XmlUbl"] = document[0], ["DosylarVar"] = true }, "Giden UBL arşivi alındı", ct);
        }
        // Only the route paths are returned. The bytes are served later by ArchiveFile.
        return new { ok = true, files = formats.Select(f => $"/api/electronic-tools/{kind}/{input.Id}/file/{f}") };
    }
    internal async Task<object> ArchiveState(string kind, ReceiptState input, CancellationToken ct)
    {
        // The action text is also used as the log message.
        if (input.Action is not ("printed" or "unprinted")) throw new ArgumentException("Durum komutu geçersiz.");
        await Authorize(kind, "Duzenle", ct); var (c, _) = await Archive(kind, input.Id, input.Version, ct); await using var __ = c;
        await Write(c, kind, input.Id, input.Version, new() { ["Yazdirildi"] = input.Action == "printed" }, input.Action, ct); return new { ok = true };
    }
    /// <summary>
    /// Only the smart provider's e-archive cancel is carried by the bridge; others are refused.
    /// </summary>
    internal async Task<object> ArchiveCancel(ReceiptCancel input, CancellationToken ct)
    {
        // Cancellation exists only for the producer receipt archive.
        const string kind = "producer-outgoing"; await Authorize(kind, "Duzenle", ct);
        // The reason must hold non-whitespace text and be at most 4000 characters.
        if (string.IsNullOrWhiteSpace(input.Explanation) || input.Explanation.Length > 4000) throw new ArgumentException("İptal nedenini girin (en fazla 4000 karakter).");
        var (c, row) = await Archive(kind, input.Id, input.Version, ct); await using var _ = c;
        // An already cancelled receipt is refused before the provider is contacted.
        if (row.GetValueOrDefault("Iptal") is true) throw new CardRuleException("Makbuz zaten iptal edilmiş.", 409);
        var provider = Provider(await new ETransformationStore(menu, settings).Company(ct), row);
        if (provider.Provider != "smart") throw new CardRuleException("Bu entegratörün e-belge iptal aktarımı doğrulanmadı. Sağlayıcı portalından işlem yapın ve durum sorgulayın.", 409);
        var result = await transport.Execute(provider with { Operation = "cancelArchive", Explanation = input.Explanation, Date = input.Date.ToString("yyyy-MM-dd") }, ct);
        // Anything but a JSON true is reported as 502, and the row stays uncancelled.
        if (!result.TryGetProperty("accepted", out var accepted) || accepted.ValueKind != JsonValueKind.True) throw new CardRuleException("İptal sonucu doğrulanamadı. Sağlayıcıdan kontrol edin.", 502);
        await Write(c, kind, input.Id, input.Version, new() { ["Iptal"] = true }, "E-müstahsil iptali sağlayıcı tarafından kabul edildi", ct); return new { ok = true };
    }
    internal async Task<object> ArchiveMail(string kind, SentMailInput input, IReportMailTransport mail, CancellationToken ct)
    {
        var recipients = ReportMailTransport.Parse(input.Recipients);
        // CR and LF are refused so the subject stays a single header line. The subject may be up
        // to 500 characters and the body up to 20000.
        if (string.IsNullOrWhiteSpace(input.Subject) || input.Subject.Length > 500 || input.Subject.Any(a => a is '\n' or '\r') || input.Body.Length > 20000) throw new ArgumentException("E-posta konusu veya metni geçersiz.");
        var (c, row) = await Archive(kind, input.Id, input.Version, ct); await using var _ = c;
        // Xml throws before any mail goes out when the archive holds no UBL.
        var pdf = await HtmlPdfRenderer.Render(IncomingInvoiceViewer.Render(Xml(row)), configuration, ct); var smtp = await ErpMailSettings.Read(menu, settings, ct);
        // Every send failure becomes the same 502. Its text warns that the mail may still have
        // been delivered.
        try { await mail.Send(smtp, recipients, input.Subject, input.Body, pdf, "pdf", ct); } catch { throw new CardRuleException("E-posta gönderim sonucu doğrulanamadı. Yeniden göndermeden önce alıcıyı kontrol edin.", 502); }
        // ArchiveRow here locks the row and throws 404 if it is gone. Its result is not compared
        // with the version.
        await using (var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)) { await Store.ArchiveRow(c, t, kind, input.Id, ct); await Store.WriteArchive(c, t, kind, input.Id, new() { ["YenidenMailGonderildi"] = true }, "PDF e-posta gönderildi", ct); await t.CommitAsync(ct); }
        return new { ok = true };
    }
    internal async Task<string> ArchiveView(string kind, int id, CancellationToken ct) { var (c, row) = await Archive(kind, id, null, ct); await using var _ = c; return IncomingInvoiceViewer.Render(Xml(row)); }
    internal async Task<(byte[], string)> ArchiveFile(string kind, int id, string format, CancellationToken ct)
    {
        var (c, row) = await Archive(kind, id, null, ct); await using var _ = c; var xml = Xml(row);
        // Any format other than "pdf" returns the stored XML.
        return format == "pdf" ? (await HtmlPdfRenderer.Render(IncomingInvoiceViewer.Render(xml), configuration, ct), $"e-belge-{id}.pdf") : (xml, $"e-belge-{id}.xml");
    }
}
