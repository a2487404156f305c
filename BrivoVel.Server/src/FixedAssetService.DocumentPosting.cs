/*
 * Previews and writes the accounting voucher for a fixed-asset document, toggles a document's
 * posted mark, builds custody print data and deletes revaluation records. PostDocumentCore runs
 * inside the caller's connection and transaction: it checks rights, locks every row the posting
 * depends on, folds them into one version string, projects voucher lines and either returns them
 * as a preview or hands them to the voucher writer. A save must send back the version its preview
 * returned, so a change made between preview and save is refused. SharedPosting picks the program
 * from the document type, calls the document or depreciation posting and reshapes a preview into
 * one line format for both kinds.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;
using System.Globalization;
using System.Text.Json;

/// <summary>
/// Fixed-asset write operations with server-enforced program access and separate connections.
/// </summary>
internal sealed partial class FixedAssetService
{
    /// <summary>
    /// With save false only a preview is built; savedDocument skips the version comparison on save.
    /// The caller owns the transaction, and nothing here commits it.
    /// </summary>
    private async Task<object> PostDocumentCore(FixedAssetPostingCommand input, bool save, SqlConnection c, SqlTransaction tx, bool savedDocument, CancellationToken ct)
    {
        int type = FixedAssetDocumentRules.Type(input.Program); await Demand(input.Program, "Oku", ct); CheckScope(input.Scope);
        AccountingVoucherContext ledger = await accounting.CustomerSourceAccess("Ekle", ct);
        FixedAssetStore store = Store(c);
        FixedAssetStore.DocumentGraph graph = await store.Document(input.Id, type, tx, ct);
        // Unless access is unrestricted, the document's department must be among the allowed
        // departments, and a hidden document also needs the hidden-document right.
        if (!(ledger.Access.Unrestricted || ledger.Access.Departments.Contains(FixedAssetStore.S(graph.Header, "BolumKodu"))) || (graph.Header.GetValueOrDefault("GizliBelge") is bool hidden && hidden && !ledger.CanHidden)) throw new ErpAccessDeniedException();
        // A set posted flag or any voucher id above zero both count as already posted, giving 409.
        if (graph.Header.GetValueOrDefault("Muhasebelesti") is bool accounted && accounted || FixedAssetStore.N(graph.Header, "MuhasebeFisId") > 0) throw new CardRuleException("Belge önceden muhasebeleşmiş. İlgili muhasebe fişini açın.", 409);
        await store.DemandDocumentDate(FixedAssetStore.Date(graph.Header, "Tarih"), tx, ct);
        await ErpDocumentPeriodRules.DemandDate(c, tx, menu.SirketNo, 11, FixedAssetStore.Date(graph.Header, "Tarih"), settings.CommandTimeoutSeconds, ct);
        // HOLDLOCK keeps the customer row locked until the transaction ends, so the version
        // computed below stays valid for the save. A missing customer is reported as access
        // denied.
        var customers = await store.Read("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", tx, ct, ("@id", FixedAssetStore.N(graph.Header, "CariId"))); Dictionary<string, object?> customer = customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Empty authorization and department codes on the customer always pass; a non-empty one
        // must be in the allowed lists, and the customer type must not be hidden.
        if (!ledger.Access.Unrestricted && ((FixedAssetStore.S(customer, "YetkiKodu") != "" && !ledger.Access.Codes.Contains(FixedAssetStore.S(customer, "YetkiKodu"))) || (FixedAssetStore.S(customer, "BolumKodu") != "" && !ledger.Access.Departments.Contains(FixedAssetStore.S(customer, "BolumKodu"))) || ledger.Access.HiddenTypes.Contains((short)FixedAssetStore.N(customer, "Turu")))) throw new ErpAccessDeniedException();
        var accounts = await store.Read("SELECT * FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id", tx, ct);
        var options = await store.Read("SELECT * FROM dbo.MuhasebelestirmeAyar WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id", tx, ct);
        var currencies = await store.Read("SELECT * FROM dbo.Dovizturleri WITH(HOLDLOCK) ORDER BY ID", tx, ct);
        List<Dictionary<string, object?>> cards = [];
        // Card ids are de-duplicated and sorted, so lines with cards 7, 3, 7 read card 3 and then
        // card 7, giving the version a stable order.
        foreach (int cardId in graph.Lines.Select(static r => FixedAssetStore.N(r, "DemirbasId")).Distinct().Order()) cards.Add(await store.Card(cardId, tx, ct));
        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var companies = await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        Dictionary<string, object?> company = companies.Single();
        // Every row read above feeds the version, so a change to the document, customer, company,
        // account plan, posting options, currencies or cards changes it.
        string version = FixedAssetStore.Version([graph.Header, customer, company, .. graph.Lines, .. accounts, .. options, .. currencies, .. cards]);
        // Previews never check the version; only a fresh save compares it with the one the client
        // got from its preview.
        if (save && !savedDocument && version != input.Version) throw new CardRuleException("Belge, hesap planı veya muhasebe ayarları değişti. Önizlemeyi yenileyin.", 409);
        AccountingCodeSnapshot snapshot = new AccountingCodeSnapshot(); snapshot.Cariler.Add(CardRecordValues.Materialize<Cari>(customer)); snapshot.MuhasebeHesapPlani.AddRange(accounts.Select(CardRecordValues.Materialize<MuhasebeHesapPlani>)); snapshot.MuhasebelestirmeAyar.AddRange(options.Select(CardRecordValues.Materialize<MuhasebelestirmeAyar>)); snapshot.Dovizturleri.AddRange(currencies.Select(CardRecordValues.Materialize<Dovizturleri>));
        FixedAssetPostingSnapshot assets = new FixedAssetPostingSnapshot(); assets.DemirbasBelgeleri.Add(CardRecordValues.Materialize<DemirbasBelgeleri>(graph.Header)); assets.DemirbasBelgeDetaylari.AddRange(graph.Lines.Select(CardRecordValues.Materialize<DemirbasBelgeDetaylari>)); assets.Demirbaslar.AddRange(cards.Select(CardRecordValues.Materialize<Demirbaslar>));
        Sirketler companyModel = CardRecordValues.Materialize<Sirketler>(company);
        // Account plan, customer, card and company records are passed to the text policy, and the
        // returned comparer is used by the projection for text matching.
        var textRecords = snapshot.MuhasebeHesapPlani.Cast<object>().Concat(snapshot.Cariler).Concat(assets.Demirbaslar).Append(companyModel).ToArray();
        Func<string, string, string, bool> culture = await DocumentAccountingTextPolicy.Create(c, tx, ["MuhasebeHesapPlani"], textRecords, settings.CommandTimeoutSeconds, ct, ["Kod", "SirketKodu"]);
        var posting = new DocumentAccountingProjection(snapshot, companyModel) { AssetSource = assets, CompareText = culture }.PostFixedAsset(input.Id);
        // Lines are numbered from 1, and each account code is looked up in the locked plan; Single
        // throws if a line's account is absent from it.
        var lines = posting.Lines.Select((line, i) => new Dictionary<string, object?> { ["id"] = i + 1, ["HesapId"] = line.HesapId, ["code"] = snapshot.MuhasebeHesapPlani.Single(a => a.Id == line.HesapId).Kod, ["Borc"] = line.Borc, ["Alacak"] = line.Alacak, ["DovizTuru"] = line.DovizTuru, ["DovizKuru"] = line.DovizKuru, ["DovizTutari"] = line.DovizTutari, ["MasrafMerkeziId"] = line.MasrafMerkeziId, ["ProjeKoduId"] = line.ProjeKoduId }).ToArray();
        // SharedPosting reads these exact property names, including items, code, Borc and Alacak.
        if (!save) return new { scope = Scope, version, number = FixedAssetStore.S(graph.Header, "No"), description = posting.Description, items = lines };
        BankContext bank = new(ledger.Company, ledger.CompanyId, ledger.UserId, ledger.UserName, ledger.Access);
        // The version and snapshots go to the writer with the lines, and the new voucher id is
        // returned.
        int voucherId = await new DocumentPostingWriter(c, tx, bank, settings.CommandTimeoutSeconds).FixedAsset(input.Id, graph.Header, posting, new DocumentAccountingState(snapshot, companyModel, assets.DemirbasBelgeleri[0], [], version), menu.BolumNo ?? "", ledger.TriState, ct);
        return new { id = voucherId };
    }

    /// <summary>
    /// Flips the posted flag on a document and clears its voucher id, under a serializable
    /// transaction and an optimistic version check.
    /// </summary>
    internal async Task<object> MarkDocument(FixedAssetPostingCommand input, CancellationToken ct)
    {
        await Demand(input.Program, "Duzenle", ct); CheckScope(input.Scope);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable); FixedAssetStore store = Store(c);
        FixedAssetStore.DocumentGraph graph = await store.Document(input.Id, FixedAssetDocumentRules.Type(input.Program), tx, ct);
        if (input.Version != graph.Version) throw new CardRuleException("Belge değişti. Yeniden açın.", 409);
        // Visibility is taken from the customer rights for this program; the document's department
        // must be allowed unless access is unrestricted.
        var cv = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, input.Program); if (!cv.Unrestricted && !cv.Departments.Contains(FixedAssetStore.S(graph.Header, "BolumKodu"))) throw new ErpAccessDeniedException();
        await store.DemandDocumentDate(FixedAssetStore.Date(graph.Header, "Tarih"), tx, ct);
        // A document that has a voucher is left unchanged, and the existing voucher id is
        // returned.
        if (FixedAssetStore.N(graph.Header, "MuhasebeFisId") > 0) return new { id = FixedAssetStore.N(graph.Header, "MuhasebeFisId") };
        // The flag is inverted: true becomes false, while false or null becomes true.
        // MuhasebeFisId is always reset to 0.
        await SqlRecordWriter.Write(c, tx, "DemirbasBelgeleri", "BelgeId", input.Id, new Dictionary<string, object?> { ["Muhasebelesti"] = !(graph.Header.GetValueOrDefault("Muhasebelesti") is bool cur && cur), ["MuhasebeFisId"] = 0 }, settings.CommandTimeoutSeconds, ct);
        await store.Log(tx, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, input.Id, "Demirbaş muhasebe işaretini değiştirdi", false, ct);
        // The id is 0 after a toggle, which tells the caller apart from the early return of an
        // existing voucher id.
        await tx.CommitAsync(ct); return new { id = 0 };
    }

    /// <summary>
    /// Only the selected custody ids are accepted: module 10, type 1 or 2, positive distinct ids,
    /// visibility "all" and every other filter empty, or the filter is rejected.
    /// </summary>
    internal async Task<ReportDataSnapshot> CustodyPrint(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        if (input.Module != 10 || input.Type is not (1 or 2) || input.FixedAssetCustodyIds is not { Length: > 0 } ids || ids.Any(static id => id <= 0) || ids.Distinct().Count() != ids.Length || input.DocumentId != 0 || input.CustomerId != 0 || input.Visibility != "all" || input.Departments is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.CashIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 }) throw new ArgumentException("Zimmet baskısı için seçili zimmet kayıtlarını kullanın.");
        await Demand("12-2-3", "Oku", ct); using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Ids are joined as an XML list and ordered by its key, so rows come back in the order the
        // ids were sent. Custody, personnel and asset rows must all belong to the current company,
        // and the value column is always 0.
        List<Dictionary<string, object?>> rows = await Store(c).Read("SELECT z.ZimmetTarihi Tarih,p.Kodu PersonelKodu,p.Adi PersonelAdi,d.Kodu DemirbasKodu,d.Adi DemirbasAdi,CAST(0 AS decimal(18,2)) Degeri,d.Ozelkod1 SeriNo,d.Ozelkod2 KullanimYeri,z.Zimmetleyen,z.Miktar,d.Aciklama1 DemirBasNot1,d.Aciklama2 DemirbasNot2 FROM dbo.DemirBasZimmetleri z JOIN " + SqlXmlList.Rows("@ids") + " ON z.Id=xmlValues.value JOIN dbo.Personel p ON p.PersonelId=z.PersonelId AND p.SirketKodu=@company JOIN dbo.Demirbaslar d ON d.Id=z.DemirbasId AND d.SirketKodu=@company WHERE z.SirketKodu=@company ORDER BY xmlValues.[key]", null, ct, ("@ids", SqlXmlList.Serialize(input.FixedAssetCustodyIds)));
        // Fewer rows than ids means one id was missing or filtered out, which is reported as
        // access denied.
        if (rows.Count != input.FixedAssetCustodyIds.Length) throw new ErpAccessDeniedException();
        // Type 1 selects the custody form and type 2 the return form.
        return new("DataSetDemirbasReportYeni", "DataTableDemirbasZimmet", input.Type == 1 ? "XtraReportDemirbasZimmetFormu" : "XtraReportDemirbasZimmetIadeFormu", [catalog.Table("DataSetDemirbasReportYeni", "DataTableDemirbasZimmet", rows)]);
    }

    internal async Task<object> DeleteRevaluation(FixedAssetCommand input, CancellationToken ct)
    {
        // Besides the program right, only admin users may delete.
        await Demand("12-2-7", "Oku", ct); CheckScope(input.Scope); if (!menu.AktifKullanici.Admin) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable); FixedAssetStore store = Store(c);
        // The record is searched in the revaluation list; an unknown id is reported as access
        // denied.
        var current = (await store.Revaluations(0, tx, ct)).SingleOrDefault(r => FixedAssetStore.N(r, "Id") == input.Id) ?? throw new ErpAccessDeniedException();
        // The client's version must match the current row, so a stale list gets 409 instead of
        // deleting changed data.
        if (CardRecordValues.Version(current) != input.Version) throw new CardRuleException("Yeniden değerleme kaydı değişti. Listeyi yenileyin.", 409);
        await store.Execute("DELETE dbo.DemirbasYenidenDegerleme WHERE Id=@id", tx, ct, ("@id", input.Id));
        await store.Log(tx, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, input.Id, "Demirbaş yeniden değerleme sildi", false, ct, true);
        await tx.CommitAsync(ct); return new { ok = true };
    }

    internal async Task<object> SharedPosting(string kind, int id, FixedAssetSharedPostingInput? input, CancellationToken ct)
    {
        if (kind is not ("documents" or "depreciation") || id <= 0) throw new ArgumentException("Demirbaş muhasebeleştirme kaydı geçersiz.");
        // The menu is loaded before the demo check, and demo environments refuse posting with 409.
        await menu.YukleAsync(ct); if (Demo) throw new CardRuleException("Örnek ortamda demirbaş muhasebeleştirilemez.", 409);
        string program = "12-2-5";
        // 12-2-5 stays as the program for depreciation. For documents, type 1 maps to 12-2-1, type
        // 5 to 12-2-2 and any other type is rejected; a missing document or one in another company
        // counts as access denied.
        if (kind == "documents") { using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var rows = await SqlRowReader.Read(c, null, "SELECT Turu FROM dbo.DemirbasBelgeleri WHERE BelgeId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo)); if (rows.Count != 1) throw new ErpAccessDeniedException(); program = Convert.ToInt32(rows[0]["Turu"]) switch { 1 => "12-2-1", 5 => "12-2-2", _ => throw new ArgumentException("Demirbaş alım veya satış belgesi seçin.") }; }
        // Without input the current scope and an empty version are used, and posting runs as a
        // preview.
        var posting = new FixedAssetPostingCommand(id, program, input?.Scope ?? Scope, input?.Version ?? "");
        var innerResult = kind == "documents" ? await PostDocument(posting, input is not null, ct) : await PostDepreciation(posting, input is not null, ct);
        if (input is not null) return innerResult;
        // The anonymous result is serialized to JSON so both kinds can be read by property name:
        // items, code and Borc for documents; lines, account and debit for depreciation.
        JsonElement result = JsonSerializer.SerializeToElement(innerResult); bool document = kind == "documents"; var lines = result.GetProperty(document ? "items" : "lines").EnumerateArray().ToArray();
        var cases = lines.Select(r => new { account = r.GetProperty(document ? "code" : "account").GetString()!, debit = DecimalOrZero(r, document ? "Borc" : "debit"), credit = DecimalOrZero(r, document ? "Alacak" : "credit"), currency = r.GetProperty(document ? "DovizTuru" : "currency").ToString(), rate = DecimalOrZero(r, document ? "DovizKuru" : "rate"), foreignAmount = DecimalOrZero(r, document ? "DovizTutari" : "foreignAmount") }).ToArray();
        // Total sums debit only, written in invariant culture, so 1000 and 250.50 give "1250.50".
        // Owner joins user id and company id, as in "5:2".
        return new { scope = result.GetProperty("scope").GetString()!, owner = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", version = result.GetProperty("version").GetString()!, number = document ? result.GetProperty("number").GetString() : "", description = result.GetProperty("description").GetString(), total = lines.Sum(r => r.GetProperty(document ? "Borc" : "debit").GetDecimal()).ToString(CultureInfo.InvariantCulture), lines = cases };
    }
}
