/*
 * Serves the e-transformation screens: outgoing application responses, incoming e-archive
 * invoices, e-ledgers with their uploaded archives, and customer e-taxpayer checks. Every entry
 * point first calls Authorize with a screen kind. Authorize resolves the page through Mode,
 * refuses non-read work in demo mode, and returns the customer access scope that the
 * ETransformationStore calls then filter by. Demo mode returns empty data or refuses the request.
 * Taxpayer checks and the e-archive captcha flow keep state between requests in
 * ETransformationSessions: a proposal token bound to Owner, and a per-endpoint lease serialized by
 * a semaphore.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Primary-constructor parameters are captured for the whole service; nothing else is stored on the
/// instance except through Store, which is rebuilt from menu and settings.
/// </summary>
internal sealed class ETransformationService(
  FormMenu menu,
  ErpIdentityService identities,
  ErpDatabaseSettings settings,
  Microsoft.Extensions.Configuration.IConfiguration configuration,
  IErpElectronicTransport transport,
  ErpElectronicModuleLicense licenses,
  ETransformationSessions sessions
) {
  /// <summary>
  /// Web defaults make property matching case-insensitive, so the camelCase invoice items returned
  /// by the e-archive API bind to ArchiveInvoice.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// These two columns are not read from the database; ApplyLedgerArchiveStatus fills them on each
  /// ledger row from approved archive uploads.
  /// </summary>
  internal static readonly ScreenColumn[] LedgerArchiveStatusColumns = [
    new("ApprovedJournalArchive", "Onaylı Yevmiye Beratı", 170, "ApprovedJournalArchive", "text", true, true, true),
    new("ApprovedGeneralArchive", "Onaylı Kebir Beratı", 170, "ApprovedGeneralArchive", "text", true, true, true)
  ];
  /// <summary>
  /// Splices the archive status columns in after the first eight ledger columns, so a base list of
  /// 12 columns becomes 8 + 2 + 4 = 14.
  /// </summary>
  internal static readonly ScreenColumn[] LedgerListColumns =
    [.. ETransformationScreen.Ledgers.Take(8), .. LedgerArchiveStatusColumns, .. ETransformationScreen.Ledgers.Skip(8)];
  /// <summary>
  /// Layout returned by ReadLedgerArchive; Title is filled per row from the parsed file name rather
  /// than read from storage.
  /// </summary>
  internal static readonly ScreenColumn[] ArchiveColumns = [
    new("FileName", "Dosya Adı", 340, "FileName", "text", false, false, true),
    new("Title", "Belge Türü", 220, "Title", "text", false, false, true),
    new("Period", "Dönem", 90, "Period", "text", false, false, true),
    new("Part", "Parça / Şube", 110, "Part", "text", false, false, true),
    new("TaxNumber", "VKN/TCKN", 110, "TaxNumber", "text", false, false, true),
    new("BolumKodu", "Bölüm", 85, "BolumKodu", "text", false, false, true),
    new("UploadedAt", "Yükleme Tarihi", 145, "UploadedAt", "date", false, false, true),
    new("UserName", "Yükleyen", 180, "UserName", "text", false, false, true)
  ];
  /// <summary>
  /// A new store is built on every access, so it carries no state from one call to the next.
  /// </summary>
  private ETransformationStore Store => new(menu, settings);
  /// <summary>
  /// Demo when the database is not configured or the Platform:ForceDemo setting is true; every
  /// method checks this before touching the store.
  /// </summary>
  private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
  /// <summary>
  /// Unknown kinds throw ArgumentException, so Authorize and Read reject them before any data
  /// access.
  /// </summary>
  internal static (string Code, string Permission, string Menu, ScreenColumn[] Columns) Mode(string kind) {
    if (kind == "responses") return ("16-1-4", "FormGidenUygulamaYanitlari", "Giden Uygulama Yanıtları", ETransformationScreen.Responses);
    if (kind == "incoming-archive") return ("16-2-3", "FormEarsivSorgulaYeni", "Gelen Earşiv Fatura Listesi", ETransformationScreen.IncomingArchive);
    if (kind == "ledgers") return ("16-3-1", "FormEdefterler", "E-Defterler", LedgerListColumns);
    if (kind == "ledger-new") return ("16-3-2", "FormEdefterYeni", "Yeni E-defter", ETransformationScreen.LedgerNew);
    if (kind == "taxpayers") return ("16-4-1", "FormCariHesapEfaturaKontrolYeni", "Cari Hesap E-Mükellef Kontrol-Rst", ETransformationScreen.Taxpayers);
    throw new ArgumentException("E-Dönüşüm modu geçersiz.");
  }
  /// <summary>
  /// In demo only the "Oku" operation passes, with an empty access scope; any other operation gets
  /// a 409. Otherwise the menu is loaded and an active user is required. The customer scope comes
  /// from the mode's page, and the operation permission is checked last.
  /// </summary>
  private async Task<CustomerAccess> Authorize(string kind, string operation, CancellationToken ct) {
    var mode = Mode(kind);
    if (Demo) {
      if (operation != "Oku") throw new CardRuleException("Örnek ortamda kayıt ve dış servis işlemleri kapalı.", 409);
      return new(true, [], [], []);
    }
    await menu.YukleAsync(ct);
    var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
    var access = await identities.CustomersAsync(user, menu.SirketNo, ct, mode.Code);
    // Adding a new ledger is checked against the ledger list page "16-3-1", not against the
    // ledger-new page itself.
    var permissionPage = kind == "ledger-new" && operation == "Ekle" ? "16-3-1" : mode.Code;
    if (!await identities.CustomerPermission(user, operation, ct, permissionPage))
      throw new ErpAccessDeniedException();
    // The incoming e-archive list needs one more condition for non-admin users: the store must
    // report amounts as visible.
    if (kind == "incoming-archive" && !user.Admin && !await Store.AmountsVisible(ct)) throw new ErpAccessDeniedException();
    return access;
  }
  /// <summary>
  /// A missing key becomes "" instead of throwing, so callers can compare with "" and Trim safely.
  /// </summary>
  private static string S(IReadOnlyDictionary<string, object> row, string key)
    => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
  /// <summary>
  /// A missing key becomes 0; a value that is present but not numeric still throws from
  /// Convert.ToInt32.
  /// </summary>
  private static int I(IReadOnlyDictionary<string, object> row, string key)
    => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
  /// <summary>
  /// Joins user id, company id and company number, so user 5, company 2 and number 3 gives "5:2:3".
  /// Session tokens and e-archive leases are matched against this value.
  /// </summary>
  private string Owner => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
  internal async Task<object> Read(string kind, ETransformationQuery input, CancellationToken ct) {
    var mode = Mode(kind);
    var access = await Authorize(kind, "Oku", ct);
    var today = DateOnly.FromDateTime(DateTime.Today);
    // Default window starts 44 days back for the incoming archive (45 days inclusive of today) and
    // 25 days back for other screens.
    var from = input.From ?? today.AddDays(kind == "incoming-archive" ? -44 : -25);
    // Responses default to tomorrow as the end, so records stamped later today still fall inside
    // the range.
    var to = input.To ?? today.AddDays(kind == "responses" ? 1 : 0);
    // Rejects reversed ranges and an end at DateOnly.MaxValue.
    if (from > to || to == DateOnly.MaxValue) throw new ArgumentException("Tarih aralığı geçersiz.");
    var items = new List<Dictionary<string, object>>();
    var supported = false;
    var notice = "";
    var invoice = true;
    var dispatch = true;
    var canAdd = false;
    var canUpdate = false;
    // In demo none of this runs, so items stay empty and the invoice and dispatch flags stay true.
    if (!Demo) {
      var company = await Store.Company(ct);
      // Only a stored boolean true counts; null or any other type leaves e-invoice inactive.
      invoice = company.GetValueOrDefault("EfaturaKullanicisi") is bool f && f;
      dispatch = licenses.Read().Dispatch;
      canAdd = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "16-3-1");
      canUpdate = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "16-4-1");
      // The responses screen needs one of the two live-integration flags; otherwise a 409 is
      // thrown before any rows are read.
      if (kind == "responses") {
        supported = (company.GetValueOrDefault("EfaturaCanliEntegrasyonLbModulAktif") is bool m && m)
          || (company.GetValueOrDefault("EfaturaCanliEntegrasyon") is bool c && c);
        if (!supported) throw new CardRuleException("Entegratör tipi uygun değil. Giden uygulama yanıtları doğrudan GİB/Postbox entegrasyonu içindir.", 409);
      }
      items = await Store.Read(kind, input, access, from, to, ct);
      // Each ledger row gets a version stamp from IncomingInvoiceService.Version, which is sent
      // back to the client with the row.
      if (kind == "ledgers")
        foreach (var ledger in items) ledger["version"] = IncomingInvoiceService.Version(ledger);
      // ApplyLedgerArchiveStatus writes the status columns into the same dictionaries that are
      // returned as Items.
      if (kind == "ledgers") {
        var archive = items;
        var uploads = await Store.ReadLedgerArchive(access, ct);
        ApplyLedgerArchiveStatus(archive, uploads);
      }
      if (kind == "responses")
        foreach (var response in items) response["version"] = IncomingInvoiceService.Version(response);
    }
    // Decimals are replaced with invariant-culture text, for example 1234.50m becomes "1234.50",
    // so the client receives the exact digits instead of a JSON number. Keys are copied with
    // ToArray first because the row is changed while it is being walked.
    foreach (var row in items)
      foreach (var key in row.Keys.ToArray())
        if (row[key] is decimal amount) row[key] = amount.ToString(CultureInfo.InvariantCulture);
    // The permission flags are forced to false in demo whatever the user's rights are. Ledger
    // approval depends only on the admin flag.
    return new {
      Items = items, Count = items.Count, mode.Columns, mode.Permission, mode.Menu, Demo, Owner = Demo ? "demo" : Owner,
      From = from, To = to, Default = ETransformationRules.DefaultPeriod(today),
      Years = ETransformationOptions.Years, Months = ETransformationOptions.Months,
      Permissions = new {
        CanAddLedger = !Demo && canAdd,
        CanUpdate = !Demo && canUpdate,
        CanApproveLedger = !Demo && menu.AktifKullanici.Admin
      },
      InvoiceActive = invoice, DispatchActive = dispatch, ResponseSupported = supported, Notice = notice
    };
  }
  /// <summary>
  /// The period is built before the year is checked against the ERP year list. Authorization runs
  /// only after both input checks, under the ledger-new add rule.
  /// </summary>
  internal async Task<object> CreateLedger(LedgerCreate input, CancellationToken ct) {
    var period = ETransformationRules.Period(input.Year, input.Month);
    if (!ETransformationOptions.Years.Contains(input.Year.ToString(CultureInfo.InvariantCulture)))
      throw new ArgumentException("ERP listesinden geçerli bir yıl seçin.");
    var access = await Authorize("ledger-new", "Ekle", ct);
    return await Store.CreateLedger(period, access, ct);
  }
  /// <summary>
  /// Counts approved uploads per (Period, Kind). Each ledger's key is its zero-padded four-digit
  /// year followed by its two-digit month, so month 3 contributes "03". YB feeds the journal column
  /// and KB feeds the general column.
  /// </summary>
  internal static void ApplyLedgerArchiveStatus(List<Dictionary<string, object>> ledgers, List<Dictionary<string, object>> archive) {
    var latest = archive.Where(r => r.GetValueOrDefault("Approved") is bool approved && approved)
      .GroupBy(r => (Period: S(r, "Period"), Kind: S(r, "Kind")))
      .ToDictionary(g => g.Key, g => g.Count());
    foreach (var ledger in ledgers) {
      var key = I(ledger, "Yil").ToString("D4", CultureInfo.InvariantCulture) + I(ledger, "Ay").ToString("D2", CultureInfo.InvariantCulture);
      foreach (var item in new[] { (Key: "ApprovedJournalArchive", Kind: "YB"), (Key: "ApprovedGeneralArchive", Kind: "KB") }) {
        // A missing key yields 0 and shows "Yüklenmedi". Two approved YB rows for the period show
        // "Yüklü (2 dosya)".
        var count = latest.GetValueOrDefault((key, item.Kind));
        ledger[item.Key] = count > 0 ? $"Yüklü ({count} dosya)" : "Yüklenmedi";
      }
    }
  }
  /// <summary>
  /// Lets callers check the ledger add permission before they read an uploaded file.
  /// </summary>
  internal Task<CustomerAccess> AuthorizeArchiveUpload(CancellationToken ct) => Authorize("ledgers", "Ekle", ct);
  internal async Task<object> ReadLedgerArchive(CancellationToken ct) {
    var access = await Authorize("ledgers", "Oku", ct);
    // Demo gets an empty list. Title is taken from the file name parsed as a zip archive name.
    var rows = Demo ? new() : await Store.ReadLedgerArchive(access, ct);
    foreach (var row in rows) row["Title"] = ELedgerArchiveDocument.ParseName(S(row, "FileName"), "zip").Title;
    return new { Items = rows, Columns = ArchiveColumns, Owner = Demo ? "demo" : Owner, Page = "WebELedgerArchive", Demo, CanUpload = !Demo && await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "16-3-1"), Notice = "Y / K / DR: asıl defter · YB / KB: onaysız berat · GIB-: onaylı berat dosyası. İmza doğrulaması yapılmaz." };
  }
  /// <summary>
  /// Order is: authorize, size check (1 byte up to 67,108,864 bytes), company tax number (VNo, else
  /// TckNo), read the whole file into memory, then parse. When the file's tax number differs from
  /// the company's, nothing is saved and a confirmation request is returned. Calling again with
  /// confirmForeignCompany true saves it and passes the mismatch flag to the store.
  /// </summary>
  internal async Task<object> UploadLedgerArchive(IFormFile file, CancellationToken ct, bool confirmForeignCompany = false) {
    var access = await Authorize("ledgers", "Ekle", ct);
    if (file.Length <= 0 || file.Length > 64 * 1024 * 1024) throw new ArgumentException("Tek ZIP dosyası 1 bayt–64 MiB aralığında olmalıdır.");
    var company = await Store.Company(ct);
    var tax = S(company, "VNo").Trim();
    if (tax == "") tax = S(company, "TckNo").Trim();
    if (tax == "") throw new ArgumentException("Şirketin VKN/TCKN tanımı bulunamadı. Şirket tanımını kontrol edin.");
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes, ct);
    var document = ELedgerArchiveDocument.Read(file.FileName, bytes.ToArray(), tax, true);
    var different = document.Name.TaxNumber != tax;
    if (different && !confirmForeignCompany)
      return new { NeedsConfirmation = true, Message = "E-defter seçili şirkete ait değil. Yine de yüklensin mi?", CompanyTax = tax, FileTax = document.Name.TaxNumber };
    return await Store.SaveLedgerArchive(document, access, ct, different);
  }
  /// <summary>
  /// Shared loader for download, view and PDF: it needs ledger read permission, and demo mode has
  /// no archive to read.
  /// </summary>
  private async Task<ELedgerArchiveDocument> ArchiveDocument(int id, CancellationToken ct) {
    var access = await Authorize("ledgers", "Oku", ct);
    if (Demo) throw new ArgumentException("Örnek ortamda arşiv dosyası yok.");
    return await Store.LedgerArchive(id, access, ct);
  }
  /// <summary>
  /// XSLT templates are resolved under the application base directory, not the working directory.
  /// </summary>
  private static string ArchiveTemplateRoot => Path.Combine(AppContext.BaseDirectory, "Configuration", "ELedgerXslt");
  internal async Task<(byte[] Bytes, string Name)> ArchiveDownload(int id, bool xml, CancellationToken ct) {
    var document = await ArchiveDocument(id, ct);
    // For XML, only the file-name part of XmlName is returned; otherwise the stored bytes and file
    // name are returned unchanged.
    return xml ? (document.Xml(), Path.GetFileName(document.XmlName)) : (document.Content, document.FileName);
  }
  internal async Task<string> ArchiveView(int id, CancellationToken ct) {
    var document = await ArchiveDocument(id, ct);
    return document.Render(ArchiveTemplateRoot);
  }
  internal async Task<(byte[] Bytes, string Name)> ArchivePdf(int id, CancellationToken ct) {
    var document = await ArchiveDocument(id, ct);
    // The PDF name swaps the extension, so "x.zip" becomes "x.pdf".
    return (await HtmlPdfRenderer.Render(document.Render(ArchiveTemplateRoot), configuration, ct), Path.ChangeExtension(document.FileName, "pdf"));
  }
  /// <summary>
  /// Approve and generate need read permission plus the admin flag, and demo mode is always denied.
  /// </summary>
  internal async Task<object> ApproveLedger(LedgerGenerate input, CancellationToken ct) {
    var access = await Authorize("ledgers", "Oku", ct);
    if (Demo || !menu.AktifKullanici.Admin) throw new ErpAccessDeniedException();
    return await Store.ApproveLedger(input, access, ct);
  }
  internal async Task<(byte[] Bytes, string Name)> GenerateLedger(LedgerGenerate input, CancellationToken ct) {
    var access = await Authorize("ledgers", "Oku", ct);
    if (Demo || !menu.AktifKullanici.Admin) throw new ErpAccessDeniedException();
    return await Store.GenerateLedger(input, access, await Store.Company(ct), ct);
  }
  /// <summary>
  /// Ledger CSV files come from the store; demo mode answers 404.
  /// </summary>
  internal async Task<(byte[] Bytes, string Name)> LedgerFile(int id, CancellationToken ct) {
    var access = await Authorize("ledgers", "Oku", ct);
    if (Demo) throw new CardRuleException("Örnek ortamda CSV arşivi yok.", 404);
    return await Store.LedgerFile(id, access, ct);
  }
  /// <summary>
  /// The stored UBL is decompressed when XmlSikistirilmis is true. The root element must be
  /// ApplicationResponse and its cbc:UUID must equal the record's UUID, or a 409 is thrown before
  /// anything is rendered.
  /// </summary>
  internal async Task<string> ResponseView(int id, CancellationToken ct) {
    await Authorize("responses", "Oku", ct);
    if (Demo) throw new CardRuleException("Örnek ortamda yanıt arşivi yok.", 404);
    var row = await Store.Response(id, ct);
    byte[] ubl = row.GetValueOrDefault("XmlUbl") as byte[];
    if (ubl == null || ubl.Length <= 0) throw new CardRuleException("Yanıta ait UBL bulunamadı.", 404);
    if (row.GetValueOrDefault("XmlSikistirilmis") is bool gzip && gzip) ubl = IncomingInvoiceUbl.Decode(ubl);
    var xml = IncomingInvoiceUbl.Load(ubl);
    if (xml.Root?.Name.LocalName != "ApplicationResponse"
      || xml.Root.Element(IncomingInvoiceUbl.Cbc + "UUID")?.Value != S(row, "UUID"))
      throw new CardRuleException("Yanıt UBL kimliği arşiv kaydıyla uyuşmuyor.", 409);
    return ETransformationResponseViewer.Render(row, xml);
  }
  /// <summary>
  /// Ids must number 1 to 10000 with no duplicates, and the provider must be gib or postbox. Each
  /// id is processed in turn. A CardRuleException is recorded as a failed item and the loop goes
  /// on; other exceptions leave the method.
  /// </summary>
  internal async Task<object> ResponseStatus(ResponseStatusInput input, CancellationToken ct) {
    await Authorize("responses", "Oku", ct);
    if (Demo) throw new CardRuleException("Örnek ortamda durum sorgusu kapalı.", 409);
    if (input.Ids == null || input.Ids.Length is < 1 or > 10000 || input.Ids.Distinct().Count() != input.Ids.Length)
      throw new ArgumentException("Sorgulanacak yanıtları seçin.");
    var company = await Store.Company(ct);
    var provider = ElectronicProviderConfiguration.Resolve(company, false);
    if (provider.Provider is not "gib" and not "postbox") throw new CardRuleException("Entegratör tipi uygun değil.", 409);
    var results = new List<object>();
    foreach (var id in input.Ids) {
      var row = await Store.Response(id, ct);
      var version = IncomingInvoiceService.Version(row);
      // EnvelopeUUID is preferred and the document UUID is the fallback; if both are empty the id
      // is reported without any remote call.
      var envelope = S(row, "EnvelopeUUID");
      if (string.IsNullOrWhiteSpace(envelope)) envelope = S(row, "UUID");
      if (envelope == "") { results.Add(new { Id = id, Ok = false, Error = "UUID bulunamadı." }); continue; }
      try {
        var code = ""; var description = "";
        if (provider.Provider == "postbox") {
          // The Postbox connection is read again for every id inside the loop.
          var connection = await ErpPostboxConnection.Read(menu, identities, settings, ct,
            S(company, "SirketKodu"), Convert.ToInt32(company.GetValueOrDefault("ID")), company);
          var status = await Store.PostboxStatus(connection, envelope, ct);
          code = S(status, "RESPONSE_CODE").Trim();
          // Different Postbox responses carry the code under RESPONSE_CODE or RESPCODE, so both
          // are tried.
          if (code == "") code = S(status, "RESPCODE").Trim();
          description = S(status, "RESPONSE_DESCRIPTION").Trim();
        }
        else {
          // A copy of the resolved provider is sent with only the operation and UUID changed.
          var response = await transport.Execute(provider with { Operation = "status", Uuid = envelope }, ct);
          code = response.GetProperty("code").GetString()?.Trim() ?? "";
          description = response.GetProperty("description").GetString()?.Trim() ?? "";
        }
        // A blank remote code keeps the stored DurumKodu. A blank description falls back to the
        // stored DurumYazi, and then to the code.
        if (code == "") code = S(row, "DurumKodu");
        if (description == "") description = string.IsNullOrWhiteSpace(S(row, "DurumYazi")) ? code : S(row, "DurumYazi");
        await Store.UpdateResponse(id, version, code, description, ct);
        results.Add(new { Id = id, Ok = true, Error = "" });
      }
      catch (CardRuleException ex) { results.Add(new { Id = id, Ok = false, Error = ex.Message }); }
    }
    return new { Items = results };
  }
  /// <summary>
  /// Only the basic (PK) e-invoice labels are returned; dispatch labels are not queried.
  /// </summary>
  internal async Task<string[]> InvoiceTaxpayerLabels(Dictionary<string, object> company, string tax, CancellationToken ct)
    => (await TaxpayerLabels(company, tax, true, false, ct)).Basic;
  /// <summary>
  /// Looks up the e-invoice (and, when asked, e-dispatch) labels of the customers in scope and keeps
  /// the proposed values under a token that SaveTaxpayers takes. Export customers and invalid tax
  /// numbers are not queried; their rows appear only with ShowErrors.
  /// </summary>
  internal async Task<object> CheckTaxpayers(TaxpayerCheck input, CancellationToken ct) {
    // Demo returns an empty token, so nothing can be saved from it.
    var access = await Authorize("taxpayers", "Oku", ct);
    if (Demo) return new { Token = "", Items = Array.Empty<object>(), Columns = ETransformationScreen.Taxpayers };
    var company = await Store.Company(ct);
    var proposals = new Dictionary<int, TaxpayerProposal>();
    var items = new List<Dictionary<string, object?>>();
    foreach (var row in await Store.Taxpayers(input, access, ct)) {
      // SirketTuru is passed as null when the column has no value; the rules helper picks between
      // VergiNo and TckNo.
      var tax = ETransformationRules.TaxpayerTax(row.GetValueOrDefault("SirketTuru") is null ? null : I(row, "SirketTuru"), S(row, "VergiNo"), S(row, "TckNo")).Trim();
      var export = ETransformationRules.ExportCustomer(S(row, "Ulke"), tax);
      var item = new Dictionary<string, object?> { ["id"] = I(row, "CariId"), ["Kodu"] = S(row, "Kodu"), ["Adi"] = S(row, "Adi"), ["Vkn"] = tax };
      try {
        // Export customers and numbers not 10 or 11 characters long are never sent to the label
        // services. When ShowErrors is set, the catch below lists them with the message.
        if (export || tax.Length is not (10 or 11)) throw new CardRuleException(export ? "Yurt dışı cari; e-mükellef sorgusu yapılmadı." : "Vergi/TC kimlik numarası geçersiz.", 409);
        var labels = await TaxpayerLabels(company!, tax, true, input.Dispatch, ct);
        var invoice = ETransformationRules.Labels(row.GetValueOrDefault("Efatura") is true, S(row, "EfaturaPkEtiketi"), S(row, "EfaturaGbEtiketi"), labels.Basic, labels.Commercial, "E-Fatura");
        var values = new Dictionary<string, object?> { ["Efatura"] = invoice.Registered, ["Etiket"] = invoice.Pk ?? "", ["EtiketGb"] = invoice.Gb ?? "" };
        var description = invoice.Description;
        if (input.Dispatch) {
          var dispatch = ETransformationRules.Labels(row.GetValueOrDefault("EIrsaliye") is true, S(row, "EIrsaliyePkEtiketi"), S(row, "EIrsaliyeGbEtiketi"), labels.DispatchBasic, labels.DispatchCommercial, "E-İrsaliye");
          values["EIrsaliye"] = dispatch.Registered; values["EirsaliyeEtiket"] = dispatch.Pk ?? ""; values["EirsaliyeEtiketGb"] = dispatch.Gb ?? "";
          description += " · " + dispatch.Description;
        }
        // Unmatched rows are skipped before a proposal is stored, so OnlyMatched also keeps them
        // out of what the token can save.
        if (input.OnlyMatched && !invoice.Registered) continue;
        // Proposals are keyed by CariId, so a customer returned twice keeps only its last
        // proposal.
        proposals[I(row, "CariId")] = new(row, values, labels.Basic, labels.Commercial, labels.DispatchBasic, labels.DispatchCommercial, input.Dispatch, export);
        foreach (var value in values) item[value.Key] = value.Value;
        item["Aciklama"] = description; items.Add(item);
      } catch (CardRuleException ex) when (input.ShowErrors) { item["Aciklama"] = ex.Message; items.Add(item); }
    }
    // The token is saved even when there are no proposals, and it is bound to the current Owner.
    return new { Token = sessions.Save(Owner, proposals), Items = items, Columns = ETransformationScreen.Taxpayers };
  }
  /// <summary>
  /// Needs the edit permission, then reloads the customer permissions for the store. The token must
  /// belong to the same Owner. It is removed only after the store save returns, so a failed save
  /// leaves it usable.
  /// </summary>
  internal async Task<object> SaveTaxpayers(TaxpayerSave input, CancellationToken ct) {
    await Authorize("taxpayers", "Duzenle", ct);
    var access = await menu.CariYetkileriniYukleAsync(ct);
    var proposal = sessions.Find(input.Token, Owner);
    var result = await Store.SaveTaxpayers(input, proposal, access, ct);
    sessions.Remove(input.Token);
    return result;
  }
  /// <summary>
  /// Text before the first comma is dropped, so "data:image/png;base64,AAAA" leaves "AAAA".
  /// Decoding serves only to check the image type, and the returned URI keeps the original encoded
  /// text. Input longer than 2,000,000 characters is refused.
  /// </summary>
  internal static string CaptchaDataUri(JsonElement data) {
      string value = data.TryGetProperty("captchaImage", out var v) ? v.GetString() ?? "" : "";
      if (value == "" || value.Length > 2_000_000) throw new CardRuleException("Güvenlik kodu görseli alınamadı.", 502);
      var encoded = value.Contains(',') ? value[(value.IndexOf(',') + 1)..] : value;
      byte[] bytes;
      try { bytes = Convert.FromBase64String(encoded); }
      catch (FormatException) { throw new CardRuleException("Güvenlik kodu görseli geçersiz.", 502); }
      // The leading bytes are compared with the three signatures the code maps to PNG, JPEG and
      // GIF; anything else is a 502.
      var type = bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71 }) ? "image/png"
        : bytes.AsSpan().StartsWith(new byte[] { 255, 216, 255 }) ? "image/jpeg"
        : bytes.AsSpan().StartsWith(Encoding.ASCII.GetBytes("GIF8")) ? "image/gif" : "";
      if (type == "") throw new CardRuleException("Güvenlik kodu görsel biçimi desteklenmiyor.", 502);
      return $"data:{type};base64,{encoded}";
    }
  /// <summary>
  /// Two phases: a null input stores the credentials and starts a captcha; a later call with a code
  /// verifies it, syncs, pages through invoices and saves them.
  /// </summary>
  internal async Task<object> ArchiveCaptcha(ArchiveCaptchaInput input, CancellationToken ct) {
    await Authorize("incoming-archive", "Oku", ct);
    if (Demo) throw new CardRuleException("Örnek ortamda GİB bağlantısı kapalı.", 409);
    var company = await Store.Company(ct);
    string endpoint = S(company, "GibEarsivApiAdresi").Trim(), key = S(company, "GibEarsivApiAnahtari").Trim();
    string username = S(company, "DijitalVergiDairesiKullaniciAdi").Trim(), password = S(company, "DijitalVergiDairesiSifresi");
    if (endpoint == "" || key == "" || username == "" || password == "")
      throw new CardRuleException("Şirket kartında e-Arşiv API adresi/anahtarı ve Dijital GİB kullanıcı adı/şifresi tamamlanmalıdır.", 409);
    // The endpoint must be absolute, either https or http on loopback, with no user info. The
    // added trailing slash keeps relative request paths appended to the base path.
    if (!Uri.TryCreate(endpoint.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
      || (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme != Uri.UriSchemeHttp || !baseUri.IsLoopback))
      || baseUri.UserInfo != "")
      throw new CardRuleException("Şirket e-Arşiv API adresi geçersiz. HTTPS veya yerel servis adresi kullanın.", 409);
    // One lease per endpoint URI. Its Gate semaphore lets only one request at a time use that
    // endpoint, and the finally block releases it.
    var lease = sessions.Get(baseUri.AbsoluteUri);
    await lease.Gate.WaitAsync(ct);
    // Redirects are not followed, so a 3xx answer counts as a non-success status and becomes a
    // 502.
    using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) {
      BaseAddress = baseUri, Timeout = TimeSpan.FromMinutes(5)
    };
    http.DefaultRequestHeaders.Add("X-Api-Key", key);
    http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    try {
      // Another Owner holding an unexpired lease blocks both phases.
      if (lease.Owner != Owner && lease.Until > DateTimeOffset.UtcNow)
        throw new CardRuleException("Bu e-Arşiv API oturumu başka bir kullanıcı/şirket tarafından kullanılıyor. Oturumun bitmesini bekleyin.", 409);

      // GET when body is null, otherwise POST with a JSON body. The body is read fully and then
      // refused above 20,000,000 bytes. The root is cloned so it outlives the disposed
      // JsonDocument.
      async Task<JsonElement> Request(string path, object? body) {
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new CardRuleException("e-Arşiv API isteği tamamlanamadı (HTTP " + ((int)response.StatusCode).ToString() + ").", 502);
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
        if (bytes.Length > 20_000_000) throw new CardRuleException("e-Arşiv API yanıtı boyut sınırını aşıyor.", 502);
        try { using var json = JsonDocument.Parse(bytes); return json.RootElement.Clone(); }
        catch (JsonException) { throw new CardRuleException("e-Arşiv API yanıtı okunamadı.", 502); }
      }

      // Captcha stays false until the image arrives, so a failed start leaves the lease unusable
      // for verification.
      if (input == null) {
        lease.Owner = Owner;
        lease.Until = DateTimeOffset.UtcNow.AddMinutes(5);
        lease.Captcha = false;
        await Request("api/v1/gib/credentials", new { Username = username, Password = password });
        var captcha = await Request("api/v1/gib/captcha/start", new { });
        lease.Captcha = true;
        return new { Image = CaptchaDataUri(captcha), Error = false, From = DateOnly.FromDateTime(DateTime.Today).AddDays(-44), To = DateOnly.FromDateTime(DateTime.Today), Message = "Lütfen güvenlik kodunu girip onaylayın." };
      }
      // Verifying needs a pending captcha from this same Owner, started within the last five
      // minutes.
      if (!lease.Captcha || lease.Owner != Owner || lease.Until < DateTimeOffset.UtcNow)
        throw new CardRuleException("Önce GİB'e bağlanıp güvenlik kodunu alın.", 409);
      if (string.IsNullOrWhiteSpace(input.Code) || input.Code.Length > 100)
        throw new ArgumentException("Lütfen güvenlik kodunu girip onaylayın.");
      var verify = await Request("api/v1/gib/captcha/verify", new { Code = input.Code.Trim() });
      // When sessionActive is missing or false, the lease gets five more minutes and the new image
      // from the verify response is returned.
      if (!verify.TryGetProperty("sessionActive", out var active) || !active.GetBoolean()) {
        lease.Until = DateTimeOffset.UtcNow.AddMinutes(5);
        return new { Image = CaptchaDataUri(verify), Error = false, Message = "Güvenlik kodu hatalı. Lütfen yeniden girip onaylayın." };
      }
      // Cleared before syncing so the same captcha cannot be verified twice.
      lease.Captcha = false;
      await Request("api/v1/gib/sync", new { });
      var rows = new List<ArchiveInvoice>();
      long? cursor = null;
      var seenCursors = new HashSet<long>();
      var today = DateOnly.FromDateTime(DateTime.Today);
      var from = today.AddDays(-44);
      var complete = false;
      // Pages of 500 use an afterId cursor. The loop ends cleanly on an empty page or a missing or
      // null nextAfterId. A repeated cursor ends the loop with complete false: with cursors 500,
      // 1000, 1000, the second 1000 fails the Add.
      do {
        var data = await Request($"api/v1/invoices?pageSize=500&startDate={from:yyyy-MM-dd}&endDate={today:yyyy-MM-dd}" + (cursor.HasValue ? $"&afterId={cursor.Value}" : ""), null);
        var items = JsonSerializer.Deserialize<ArchiveInvoice[]>(data.GetProperty("items"), JsonOptions) ?? [];
        rows.AddRange(items);
        // The cap is checked after each page is added, before anything is saved.
        if (rows.Count > 100_000) throw new CardRuleException("e-Arşiv fatura sayısı sınırı aşıldı; işlem kaydedilmedi.", 409);
        if (items.Length == 0 || !data.TryGetProperty("nextAfterId", out var next) || next.ValueKind == JsonValueKind.Null) { complete = true; break; }
        cursor = next.GetInt64();
      } while (seenCursors.Add(cursor.Value));
      if (!complete) throw new CardRuleException("e-Arşiv API sayfalama imleci ilerlemiyor; işlem kaydedilmedi.", 502);
      var saved = await Store.SaveArchive(rows, ct);
      // MinValue frees the lease at once for any Owner.
      lease.Until = DateTimeOffset.MinValue;
      return new { Complete = true, Error = "", From = from, To = today, Data = saved, Message = "Son 45 gün sorgulandı ve kayıtlar güncellendi." };
    } catch (HttpRequestException) { throw new CardRuleException("e-Arşiv API bağlantısı kurulamadı.", 502); }
    catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new CardRuleException("e-Arşiv API zaman aşımına uğradı. Bağlantıyı yeniden başlatın.", 504); }
    catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { throw new CardRuleException("e-Arşiv API yanıt biçimi geçersiz. İşlem tamamlanamadı.", 502); }
    finally {
      lease.Gate.Release();
    }
  }
  /// <summary>
  /// Integrator types 3 and 4 are queried through the transport, and only when invoice is
  /// requested. Type 3 reads one labels array filtered by IDENTIFIER and UNIT, and reuses its PK
  /// and GB lists for dispatch. Type 4 reads the separate pk, gb, dispatchPk and dispatchGb arrays.
  /// Every other case asks the GIB user client, one call per requested document and alias.
  /// </summary>
  private async Task<(string[] Basic, string[] Commercial, string[] DispatchBasic, string[] DispatchCommercial)> TaxpayerLabels(
    Dictionary<string, object> company, string tax, bool invoice, bool dispatch, CancellationToken ct
  ) {
    var type = I(company, "EntegratorTuru");
    if (invoice && type is 3 or 4) {
      // A copy with both live flags forced to false, so provider resolution takes the non-live
      // path and the caller's company dictionary stays unchanged.
      var legacy = new Dictionary<string, object>(company) { ["EfaturaCanliEntegrasyon"] = false, ["EfaturaCanliEntegrasyonLbModulAktif"] = false };
      var provider = ElectronicProviderConfiguration.Resolve(legacy, false);
      var data = await transport.Execute(provider with { Operation = "taxpayerLabels", ReceiverTaxId = tax }, ct);
      if (type == 3) {
        var rows = data.GetProperty("labels").EnumerateArray()
          .Where(row => row.GetProperty("IDENTIFIER").GetString() == tax).ToArray();
        string[] values(string unit) => [.. rows
          .Where(row => row.GetProperty("UNIT").GetString() == unit)
          .Select(row => row.GetProperty("ALIAS").GetString() ?? "").Where(value => value != "").Distinct()];
        var basic = values("PK");
        var commercial = values("GB");
        return (basic, commercial, dispatch ? basic : [], dispatch ? commercial : []);
      }
      string[] aliases(string key) => data.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array
        ? [.. list.EnumerateArray().Select(row => row.GetProperty("Alias").GetString() ?? "").Where(value => value != "").Distinct()] : [];
      return (aliases("pk"), aliases("gb"), dispatch ? aliases("dispatchPk") : [], dispatch ? aliases("dispatchGb") : []);
    }
    // The client is disposed when the method returns; the up to four label lookups run one after
    // another.
    using var client = new ErpGibUserClient(company);
    Task<string[]> labels(string document, string alias) => client.Labels(tax, document, alias, ct);
    var invoiceBasic = invoice ? await labels("EFATURA", "PK") : [];
    var invoiceCommercial = invoice ? await labels("EFATURA", "GB") : [];
    var dispatchBasic = dispatch ? await labels("EIRSALIYE", "PK") : [];
    var dispatchCommercial = dispatch ? await labels("EIRSALIYE", "GB") : [];
    return (invoiceBasic, invoiceCommercial, dispatchBasic, dispatchCommercial);
  }
}
