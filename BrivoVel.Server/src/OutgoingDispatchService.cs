/*
 * Prepares, checks, sends and records outgoing electronic dispatch notes (UBL DespatchAdvice
 * documents) for one stock document of the active company. Prepare and Snapshot read the document
 * header, its customer, the company row and the tables listed in a JSON manifest into one snapshot
 * dictionary, then derive a content version and a UUID from it. Every later step that writes
 * re-reads the snapshot inside its own serializable transaction and rejects the operation when the
 * version has changed. Send holds a per-document application lock throughout, commits a "Sending"
 * intent row before calling the transport, and afterwards records either success or an "Unknown"
 * outcome.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The constructor parameters are captured for the whole instance; the property defaults below are
/// built from the same configuration when the instance is created.
/// </summary>
internal sealed class OutgoingDispatchService(FormMenu menu, ElectronicDispatchService screens, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Init-only properties let an object initializer replace the builder, transport, license check
    /// and module check; otherwise these defaults are used.
    /// </summary>
    internal IOutgoingUblBuilder Builder { get; init; } = new ErpOutgoingUblBuilder("QuantumDispatchUbl.exe");
    internal IErpElectronicTransport Transport { get; init; } = new ErpElectronicBridge(configuration);
    internal IErpElectronicSendLicense License { get; init; } = new ErpElectronicSendLicense(configuration, 7);
    internal Func<bool> ModuleActive { get; init; } = () => new ErpElectronicModuleLicense(configuration).Read().Dispatch;
    /// <summary>
    /// Reads a row value as trimmed text. A missing key or a null value gives "" because
    /// Convert.ToString returns an empty string for null.
    /// </summary>
    static string S(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key))?.Trim() ?? "";
    /// <summary>
    /// A missing key or a null value becomes 0 before conversion, so absent numeric columns read as
    /// 0.
    /// </summary>
    static int N(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
    /// <summary>
    /// True only for a boxed bool true; null, a missing key or any non-bool value such as an int 1
    /// all read as false.
    /// </summary>
    static bool B(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is bool boolean && boolean;
    /// <summary>
    /// A row counts as a person only when SirketTuru is present and equals 0. A missing or null
    /// SirketTuru counts as a company, so VergiNo is used rather than TckNo.
    /// </summary>
    static bool IsPerson(IReadOnlyDictionary<string, object?> row) => row.GetValueOrDefault("SirketTuru") is not null && N(row, "SirketTuru") == 0;
    /// <summary>
    /// Stores a freshly built XML as an unsent archive draft. `await using` disposes in reverse
    /// order, so the transaction ends before the lock lease is released and the connection closed.
    /// The re-snapshot must match both the version and the UUID of the work the XML was built from.
    /// </summary>
    private async Task SaveDraft(DispatchSendInput input, Work work, byte[] xml, CancellationToken ct)
    {
        var access = await screens.Authorize("send", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var lease = await LockDocument(c, input.Id, ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var current = await Snapshot(c, t, input, access, ct);
        if (current.Version != work.Version || current.Uuid != work.Uuid) throw new CardRuleException("Taslak hazırlanırken irsaliye veya elektronik kimliği değişti. Yeniden hazırlayın.");
        await SaveArchive(c, t, work, xml, false, true, ct);
        await Audit(c, t, input.Id, "E-irsaliye taslağı hazırlandı", ct);
        await t.CommitAsync(ct);
    }
    /// <summary>
    /// Upserts the single archive row keyed by company, dispatch number and profile. Its
    /// UPDLOCK/HOLDLOCK read keeps a concurrent writer from inserting a second row for the same key
    /// until the caller commits.
    /// </summary>
    private async Task SaveArchive(SqlConnection c, SqlTransaction t, Work work, byte[] xml, bool sent, bool preserveSent, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(c, t, "SELECT Id,UUID,GibeGonderildi FROM dbo.EIrsaliyeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND IrsaliyeNo=@number AND ProfileID=@profile", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@number", work.Number), ("@profile", work.Scenario));
        // Precedence gives `rows.Count > 1 || (rows.Count == 1 && uuid differs)`, so a duplicate
        // archive or an archive carrying another UUID aborts the write.
        if (rows.Count > 1 || rows.Count == 1 && S(rows[0], "UUID") != work.Uuid) throw new CardRuleException("E-irsaliye arşiv kimliği değişti. İşlemi yeniden hazırlayın.");
        // With preserveSent (the draft path), nothing is written once the header or any archive
        // row is flagged as sent, so a draft never replaces the XML that was sent.
        if (preserveSent && (B(work.Header, "GibeGonderildi") || rows.Any(r => B(r, "GibeGonderildi")))) return;
        // Turu 16 always gets "SEVK". Other types use EirsaliyeTipiText, which also falls back to
        // "SEVK" when blank.
        var typeCode = N(work.Header, "Turu") == 16 ? "SEVK" : S(work.Header, "EirsaliyeTipiText"); if (typeCode == "") typeCode = "SEVK";
        // Passes the existing archive Id, or 0 when no row exists. The recipient tax number is
        // TckNo for persons and VergiNo otherwise, which matches the check in ValidateUbl.
        await SqlRecordWriter.Write(c, t, "EIrsaliyeler", "Id", rows.Count == 1 ? N(rows[0], "Id") : 0, new Dictionary<string, object?> { ["SirketKodu"] = menu.SirketNo, ["UUID"] = work.Uuid, ["IrsaliyeNo"] = work.Number, ["AliciUnvani"] = S(work.Customer, "Adi"), ["AliciVkno"] = IsPerson(work.Customer) ? S(work.Customer, "TckNo") : S(work.Customer, "VergiNo"), ["ProfileID"] = work.Scenario, ["TypeCode"] = typeCode, ["IssueDate"] = work.Header["Tarih"], ["TarihSaat"] = DateTime.Now, ["XmlUbl"] = xml, ["GibeGonderildi"] = sent }, settings.CommandTimeoutSeconds, ct);
    }
    /// <summary>
    /// Read-only preparation. It validates the request, snapshots the document in a short
    /// serializable transaction and returns the result. When the caller supplies a version, the
    /// current data must still produce that version.
    /// </summary>
    internal async Task<Work> Prepare(DispatchSendInput input, CancellationToken ct)
    {
        var access = await screens.Authorize("send", ct);
        if (input.CompanyId > 0 && input.CompanyId != menu.AktifSirket.Id) throw new CardRuleException("Şirket seçimi değişti; e-irsaliye ekranını yeniden açın.");
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda e-irsaliye işlemi yapılamaz.");
        // Parsed as `Id <= 0 || (Options present && Copies outside 1..100)`. For example, Copies 0
        // or 101 is rejected, while a request with no Options skips the copies check.
        if (input.Id <= 0 || input.Options is not null && input.Options.Copies is < 1 or > 100) throw new ArgumentException("Belge veya nüsha sayısı geçersiz.");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The transaction is committed right after the snapshot, so its range locks are released
        // on return. Callers that write must therefore re-snapshot under their own transaction.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var result = await Snapshot(c, t, input, access, ct);
        await t.CommitAsync(ct);
        // An empty input version skips the comparison, which lets the first review obtain a
        // version. A non-empty version acts as an optimistic concurrency token.
        if (!string.IsNullOrEmpty(input.Version) && input.Version != result.Version) throw new CardRuleException("İrsaliye veya bağlı kartlar değişti. İşlemi yeniden hazırlayın.");
        return result;
    }
    /// <summary>
    /// Builds the full data set the UBL builder consumes, using connection c and transaction t for
    /// every company-database read. The system-database company row is read on a separate
    /// connection outside t.
    /// </summary>
    internal async Task<Work> Snapshot(SqlConnection c, SqlTransaction t, DispatchSendInput input, CustomerAccess access, CancellationToken ct)
    {
        // Local helper that binds every query to the caller's connection, transaction, timeout and
        // cancellation token.
        async Task<List<Dictionary<string, object?>>> r(string sql, params (string, object?)[] args) => await SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);
        var rows = await r("SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ("@id", input.Id), ("@company", menu.SirketNo));
        // A missing document and a document belonging to another company both surface as access
        // denied, with no distinction between them.
        var header = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var type = N(header, "Turu");
        // Pattern precedence makes the type test `< 15 or (> 18 and not 20)`, so only types 15,
        // 16, 17, 18 and 20 pass. Durumu must also be present and equal to 0, Eirsaliye must be
        // true and GizliBelge must not be true.
        if (type is < 15 or > 18 and not 20 || header.GetValueOrDefault("Durumu") is null || N(header, "Durumu") != 0 || !B(header, "Eirsaliye") || B(header, "GizliBelge")) throw new CardRuleException("Belge e-irsaliye gönderimine uygun değil.");
        if (!access.Unrestricted && !access.Departments.Contains(S(header, "BolumKodu"))) throw new ErpAccessDeniedException();
        // Loads the normal customer and, when ResmiFarkli is set, the official customer in one
        // query. Without ResmiFarkli the second id is 0.
        var customers = await r("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId IN(@id,@official)", ("@company", menu.SirketNo), ("@id", N(header, "CariId")), ("@official", B(header, "ResmiFarkli") ? N(header, "ResmiCariId") : 0));
        // The official customer wins only when ResmiFarkli is true and ResmiCariId is positive;
        // otherwise CariId is used.
        var customerId = B(header, "ResmiFarkli") && N(header, "ResmiCariId") > 0 ? N(header, "ResmiCariId") : N(header, "CariId");
        var customer = customers.SingleOrDefault(r => N(r, "CariId") == customerId);
        // Only type 20 with no customer id (0) may continue without a customer row; every other
        // missing customer is an error.
        if (customer is null && (N(header, "Turu") != 20 || customerId > 0)) throw new CardRuleException("İrsaliyenin carisi veya resmi carisi şirket kapsamında bulunamadı.");
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        // For that type-20 case the company itself stands in as the recipient. A VNo of 11
        // characters marks it as a person (SirketTuru 0, with TckNo filled); any other length
        // marks it as a company with an empty TckNo.
        if (customer is null) { customer = new() { ["CariId"] = 0, ["Kodu"] = "", ["Adi"] = S(company, "TicariUnvani"), ["Adi2"] = "", ["Adres"] = S(company, "Adres"), ["Il"] = S(company, "Il"), ["Ilce"] = S(company, "Ilce"), ["Ulke"] = S(company, "Ulke"), ["PostaKodu"] = S(company, "PostaKodu"), ["VergiNo"] = S(company, "VNo"), ["VergiDaire"] = S(company, "Vdairesi"), ["SirketTuru"] = S(company, "VNo").Length == 11 ? 0 : 1, ["TckNo"] = S(company, "VNo").Length == 11 ? S(company, "VNo") : "", ["SahisAdi"] = S(company, "YetkiliAdi"), ["SahisSoyadi"] = S(company, "YetkiliSoyadi"), ["Email"] = S(company, "Email"), ["Tel1"] = S(company, "Tel"), ["Fax"] = S(company, "Fax"), ["WebSite"] = S(company, "InternetAdresi"), ["EIrsaliyePkEtiketi"] = S(company, "EirsaliyeAliciEtiketi") }; customers.Add(customer); }
        var snapshot = new Dictionary<string, object?> { ["MalzemeFisleri"] = new[] { header }, ["Cariler"] = customers };
        // Catalog of every dbo table and column. It is used below to skip tables that do not exist
        // and to add a company filter where a SirketKodu column exists.
        var schema = await r("SELECT t.name [table],c.name [column] FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=N'dbo'");
        // Per-table filters tied to the header's foreign keys. A manifest table without an entry
        // here falls back to `1=1`, which loads the whole table, narrowed only by SirketKodu and
        // by the row cap.
        var predicates = new Dictionary<string, string>
        {
            ["BelgeDetaylari"] = "((BelgeId=@id AND Turu=@type) OR IrsaliyeId=@id OR (@invoice>0 AND BelgeId=@invoice))",
            ["Belgeler"] = "BelgeId=@invoice",
            ["Bolumler"] = "BolumKodu=@department",
            ["CariSube"] = "CariSubeId=@branch",
            ["Plasiyer"] = "PlasiyerId=@salesman",
            ["TasiyiciFirma"] = "Id=@carrier",
            ["TasiyiciPersoneller"] = "Id=@driver",
            ["MalzemeAmbarlari"] = "ID IN(@warehouse,@destination)",
            ["CariHareketleri"] = "CariId=@customer AND Tarih<=@date"
        };
        // The detail predicate is repeated as subqueries so that related tables load only rows
        // reachable from this document's lines, whether those lines are linked by BelgeId/Turu, by
        // IrsaliyeId or by the linked invoice.
        var detailIds = "SELECT ID FROM dbo.BelgeDetaylari WHERE ((BelgeId=@id AND Turu=@type) OR IrsaliyeId=@id OR (@invoice>0 AND BelgeId=@invoice))";
        var detailItems = "SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE ((BelgeId=@id AND Turu=@type) OR IrsaliyeId=@id OR (@invoice>0 AND BelgeId=@invoice))";
        predicates["Malzemeler"] = $"MalzemeId IN({detailItems})";
        predicates["MalzemeBarkodlari"] = $"MalzemeId IN({detailItems})";
        predicates["BelgeDetaySeriler"] = $"BelgeDetayId IN({detailIds})";
        predicates["TeknikServisMalzemeler"] = $"Id IN(SELECT MalzemeSeriId FROM dbo.BelgeDetaySeriler WHERE BelgeDetayId IN({detailIds})) OR Id IN(SELECT TeknikServisMalzemeId FROM dbo.BelgeDetaylari WHERE ((BelgeId=@id AND Turu=@type) OR IrsaliyeId=@id OR (@invoice>0 AND BelgeId=@invoice)))";
        predicates["TBL_DEPO_LOTURUNYERI"] = "ID IN(SELECT LotId FROM dbo.BelgeDetaylari WHERE ((BelgeId=@id AND Turu=@type) OR IrsaliyeId=@id OR (@invoice>0 AND BelgeId=@invoice)))";
        // The manifest's "tables" array decides which tables enter the snapshot, and its
        // "companyFields" array decides which company columns the builder may see.
        using var manifest = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "dispatch-ubl.json"), ct));
        foreach (var item in manifest.RootElement.GetProperty("tables").EnumerateArray())
        {
            var table = item.GetProperty("table").GetString()!;
            // MalzemeFisleri and Cariler are already in the snapshot, so a manifest entry cannot
            // replace the locked header or the resolved customers.
            if (snapshot.ContainsKey(table)) continue;
            // A table absent from the database still gets a key holding an empty array, so the
            // builder finds every manifest table.
            if (!schema.Any(r => S(r, "table") == table)) { snapshot[table] = Array.Empty<object>(); continue; }
            var sql = predicates.GetValueOrDefault(table) ?? "1=1";
            if (schema.Any(r => S(r, "table") == table && S(r, "column") == "SirketKodu")) sql = $"({sql}) AND SirketKodu=@company";
            // Requests 20001 rows so that overflow can be detected. More than 20000 rows aborts
            // the whole snapshot rather than producing a truncated document. Every parameter is
            // always supplied even when a predicate does not use it.
            var loaded = await r($"SELECT TOP(20001) * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE {sql}", ("@id", input.Id), ("@company", menu.SirketNo), ("@type", N(header, "Turu")), ("@invoice", N(header, "FaturaId")), ("@department", S(header, "BolumKodu")), ("@branch", N(header, "CariSubeId")), ("@salesman", N(header, "PlasiyerId")), ("@carrier", N(header, "TasiyiciFirmaId")), ("@driver", N(header, "TasiciPersonelId")), ("@warehouse", N(header, "AmbarId")), ("@destination", N(header, "GirisAmbarId")), ("@customer", customerId), ("@date", header["Tarih"])); if (loaded.Count > 20_000) throw new CardRuleException("E-irsaliye veri sınırı aşıldı; kısmi belge üretilmedi."); snapshot[table] = loaded;
        }
        // Requires the manifest to list Bolumler; otherwise the indexer throws. The department
        // filter must also match exactly one row.
        var departments = (List<Dictionary<string, object?>>)snapshot["Bolumler"]!; if (departments.Count != 1) throw new CardRuleException("İrsaliye bölümü şirket kapsamında tekil bulunamadı.");
        // TOP(2) is enough to tell zero, one or several linked archive rows apart. The profile
        // defaults to TEMELIRSALIYE, the same default applied to the scenario below.
        var electronic = await r("SELECT TOP(2) * FROM dbo.EIrsaliyeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND IrsaliyeNo=@number AND ProfileID=@profile", ("@company", menu.SirketNo), ("@number", S(header,"No")), ("@profile", S(header,"EirsaliyeSenaryoText")==""?"TEMELIRSALIYE":S(header,"EirsaliyeSenaryoText")));
        if (electronic.Count > 1) throw new CardRuleException("İrsaliyeye birden fazla e-belge bağlı. İlişki düzeltilmelidir.");
        // Whitelist comparison ignores case. The six fixed names are always added to the
        // manifest's fields.
        var companyFields = manifest.RootElement.GetProperty("companyFields").EnumerateArray().Select(p=>p.GetString()!).Concat(["ID","EntegratorTuru","EntegratorKullaniciAdi","EirsaliyePortalAdresi","EirsaliyeGondericiEtiketi","EirsaliyeAliciEtiketi"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Even a whitelisted column is dropped when its name contains any of the listed
        // substrings. Only this filtered copy goes into the snapshot; Work.Company keeps the full
        // row, which is where Send reads EntegratorSifre.
        snapshot["Company"] = company.Where(p=>companyFields.Contains(p.Key) && !(new[]{"sifre","password","connection","baglanti","apikey","secret","token","pin"}.Any(k=>p.Key.Contains(k,StringComparison.OrdinalIgnoreCase)))).ToDictionary(p=>p.Key,p=>p.Value);
        // Options and CompanyCode enter the snapshot before the version is computed, so different
        // options yield a different version. ElectronicIdentity is excluded from the version in
        // SourceVersion.
        snapshot["CompanyCode"] = menu.SirketNo; snapshot["Options"] = input.Options ?? new DispatchSendOptions(); snapshot["ElectronicIdentity"] = electronic.Select(r=>new { UUID=S(r,"UUID"), Sent=B(r,"GibeGonderildi") }).ToArray();
        var scenario = S(header, "EirsaliyeSenaryoText"); if(scenario=="") scenario="TEMELIRSALIYE";
        // The department's template name takes priority; the company's design file is used only
        // when that name is blank.
        var designText = S(departments[0], "EirsaliyeXsltSablon"); if(designText=="") designText=S(company, "EirsaliyeDizaynDosyasi");
        var backup = company.GetValueOrDefault("XsltEIrsaliye") as byte[];
        // Stored XSLT bytes on the company row override both template names and are decoded as
        // UTF-8.
        if (backup is { Length: > 0 }) snapshot["TemplateText"] = System.Text.Encoding.UTF8.GetString(backup);
        else snapshot["TemplateText"] = await DispatchDefaultDesigns.Xslt(LegacyDirectory, designText, ct);
        // Computed before Now, DocumentId, Uuid and the other keys below are added, so those
        // values never affect the version.
        var version = SourceVersion(snapshot, header);
        // For a document with no archive row, the UUID is the first 16 bytes of SHA-256 over
        // "company:dispatch:id:version". The same content therefore always yields the same UUID,
        // while a content change yields a new one until an archive row exists.
        var hash=SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Concat(menu.SirketNo,":dispatch:",input.Id.ToString(),":",version)));
        var uuid=electronic.Count==1 ? S(electronic[0],"UUID") : new Guid(hash[..16]).ToString();
        var card=((List<Dictionary<string,object?>>)snapshot["CariSube"]!).SingleOrDefault();
        // The branch card's receiver label wins when it is non-blank; otherwise the customer's
        // label is used. The manifest must list CariSube, because the cast above needs that key.
        var receiver=card is not null && S(card,"EIrsaliyePkEtiketi")!="" ? S(card,"EIrsaliyePkEtiketi") : S(customer,"EIrsaliyePkEtiketi");
        snapshot["Now"] = DateTime.Now; snapshot["DocumentId"] = input.Id; snapshot["Number"] = S(header,"No"); snapshot["Uuid"] = uuid; snapshot["Scenario"] = scenario; snapshot["DispatchNow"] = (input.Options ?? new DispatchSendOptions()).DispatchNow; snapshot["ProducerCode"] = (input.Options ?? new DispatchSendOptions()).ProducerCode;
        return new Work(header, company, customer, snapshot, version, S(header, "No"), uuid, scenario, receiver, S(company, "EirsaliyeGondericiEtiketi"));
    }
    /// <summary>
    /// Produces the version token. The print-tracking columns that Printed updates are removed from
    /// the header first, so recording a print does not invalidate a version the client already
    /// holds.
    /// </summary>
    internal static string SourceVersion(IReadOnlyDictionary<string, object?> snapshot, IReadOnlyDictionary<string, object?> header)
    {
        var source = snapshot.Where(p => p.Key != "ElectronicIdentity").ToDictionary(p => p.Key, p => p.Value);
        source["MalzemeFisleri"] = new[] { header.Where(p => p.Key is not ("YazdirlimaSayisi" or "YazdirmaZamani" or "SonYazdiranKullanici" or "YazdirmaAlani")).ToDictionary(p => p.Key, p => p.Value) };
        return OutgoingSourceVersion.Compute(source);
    }
    /// <summary>
    /// Returns the identity and the version. The client passes that version back to Send or
    /// Printed, and no data is written here.
    /// </summary>
    internal async Task<object> Review(DispatchSendInput input, CancellationToken ct)
    { var data = await Prepare(input, ct); return new { data.Version, data.Number, data.Uuid, Sent = B(data.Header, "GibeGonderildi"), data.Receiver, data.Sender }; }
    /// <summary>
    /// Building happens outside any transaction. SaveDraft then re-checks that version and UUID
    /// still match before the XML is archived.
    /// </summary>
    internal async Task<byte[]> Xml(DispatchSendInput input, CancellationToken ct)
    {
        var data = await Prepare(input, ct);
        var xml = await Build(data, ct); await SaveDraft(input, data, xml, ct); return xml;
    }
    /// <summary>
    /// Output from every builder call passes through ValidateUbl before callers use it.
    /// </summary>
    internal async Task<byte[]> Build(Work work, CancellationToken ct) { var xml = await Builder.Build(work.Snapshot, ct); ValidateUbl(work, xml); return xml; }
    /// <summary>
    /// Checks the generated XML against the work it was built from. The root must be a
    /// DespatchAdvice whose ID, UUID and ProfileID equal Number, Uuid and Scenario, and it must
    /// contain at least one DespatchLine.
    /// </summary>
    internal static void ValidateUbl(Work work, byte[] xml)
    {
        var doc=IncomingInvoiceUbl.Load(xml); var root=doc.Root; var cac=(System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"; var cbc=(System.Xml.Linq.XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        if(root?.Name!=System.Xml.Linq.XName.Get("DespatchAdvice","urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2") || root.Element(cbc+"ID")?.Value!=work.Number || root.Element(cbc+"UUID")?.Value!=work.Uuid || root.Element(cbc+"ProfileID")?.Value!=work.Scenario || !root.Elements(cac+"DespatchLine").Any()) throw new CardRuleException("Üretilen e-irsaliye kimliği veya kalemleri belgeyle uyuşmuyor.");
        // Takes the first PartyIdentification ID whose schemeID is VKN or TCKN; identifications
        // under other schemes are ignored.
        var supplier=root.Element(cac+"DespatchSupplierParty")?.Element(cac+"Party")?.Elements(cac+"PartyIdentification").Select(p=>p.Element(cbc+"ID")).FirstOrDefault(p=>p?.Attribute("schemeID") is {Value:"VKN" or "TCKN"})?.Value;
        var customer=root.Element(cac+"DeliveryCustomerParty")?.Element(cac+"Party")?.Elements(cac+"PartyIdentification").Select(p=>p.Element(cbc+"ID")).FirstOrDefault(p=>p?.Attribute("schemeID") is {Value:"VKN" or "TCKN"})?.Value;
        var expected=IsPerson(work.Customer)?S(work.Customer,"TckNo"):S(work.Customer,"VergiNo");
        // The supplier must carry the company's VNo. The customer must carry TckNo for a person or
        // VergiNo otherwise, the same value SaveArchive stores as AliciVkno.
        if(supplier!=S(work.Company,"VNo") || customer!=expected) throw new CardRuleException("UBL gönderici/alıcı vergi kimliği şirket veya resmi cari ile uyuşmuyor.");
    }
    /// <summary>
    /// Manually sets the sent flag on the document, on its single archive row and, when the table
    /// exists, on the intent row. Setting it to not-sent writes State "Cancelled", which the Send
    /// checks treat as free to send again.
    /// </summary>
    internal async Task<object> SetStatus(DispatchStatusInput input, CancellationToken ct)
    {
        var work = await Prepare(input.Document, ct);
        await SendAuthority(ct);
        var access = await screens.Authorize("send", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var operationLock = await LockDocument(c, input.Document.Id, ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Only the version is compared here; the UUID is not re-checked.
        var current = await Snapshot(c, t, input.Document, access, ct); if (current.Version != work.Version) throw new CardRuleException("İrsaliye değişti; yeniden kontrol edin.");
        var existing = await SqlRowReader.Read(c, t, "SELECT Id FROM dbo.EIrsaliyeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND IrsaliyeNo=@number AND ProfileID=@profile", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@number", work.Number), ("@profile", work.Scenario));
        // Exactly one archive row must exist; zero or several rows stop the change.
        if (existing.Count != 1) throw new CardRuleException("Durumu değiştirilecek tekil e-irsaliye arşivi bulunamadı.");
        await using var direct = new SqlCommand("UPDATE dbo.MalzemeFisleri SET GibeGonderildi=@sent,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdiSoyadi=@actor,DuzeltmeZamani=@now WHERE Id=@id AND SirketKodu=@company; UPDATE dbo.EIrsaliyeler SET GibeGonderildi=@sent WHERE Id=@archive AND SirketKodu=@company; IF OBJECT_ID(N'dbo.WebOutgoingDispatch',N'U') IS NOT NULL UPDATE dbo.WebOutgoingDispatch SET State=@state,UpdatedAt=@now WHERE DispatchId=@id AND SirketKodu=@company", c, t);
        direct.Parameters.AddWithValue("@sent", input.Sent); direct.Parameters.AddWithValue("@id", input.Document.Id); direct.Parameters.AddWithValue("@archive", N(existing[0], "Id")); direct.Parameters.AddWithValue("@company", menu.SirketNo); direct.Parameters.AddWithValue("@state", input.Sent ? "Sent" : "Cancelled"); direct.Parameters.AddWithValue("@user", menu.AktifKullanici.Id); direct.Parameters.AddWithValue("@actor", Actor); direct.Parameters.AddWithValue("@now", DateTime.Now); await direct.ExecuteNonQueryAsync(ct);
        await Audit(c, t, input.Document.Id, "E-irsaliye gönderim durumu kullanıcı onayıyla değiştirildi: " + (input.Sent ? "Gönderildi" : "Gönderilmedi"), ct);
        await t.CommitAsync(ct); return new { Success = true };
    }
    private string Actor => WebAppAudit.UserLabel(menu.AktifKullanici.DisplayName);
    /// <summary>
    /// Takes an exclusive application lock named by company code and document id. Because it is
    /// owned by the session rather than by a transaction, it stays held across several commits on
    /// the same connection. A negative result, such as a timeout after 1000 ms, throws immediately.
    /// </summary>
    private async Task<IAsyncDisposable> LockDocument(SqlConnection c, int id, CancellationToken ct)
    {
        var resource = "Web App:OutgoingDispatch:" + menu.SirketNo + ":" + id;
        await using var lockCommand = new SqlCommand("DECLARE @result int;EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=1000;SELECT @result", c);
        lockCommand.Parameters.AddWithValue("@resource", resource);
        if (Convert.ToInt32(await lockCommand.ExecuteScalarAsync(ct)) < 0) throw new CardRuleException("Bu irsaliye üzerinde e-belge işlemi devam ediyor. Tamamlanmasını bekleyin.");
        return new DocumentLease(c, resource);
    }
    private sealed class DocumentLease(SqlConnection connection, string resource) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            if (connection.State != System.Data.ConnectionState.Open) return; // Broken transport state clears the session lock; never report a recovery release failure over the protocol failure.
            try
            {
                // Uses CancellationToken.None so that a cancelled request still releases the lock.
                await using var release = new SqlCommand("EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner=N'Session'", connection);
                release.Parameters.AddWithValue("@resource", resource); await release.ExecuteNonQueryAsync(CancellationToken.None);
            }
            catch (SqlException) { SqlConnection.ClearPool(connection); }
        }
    }
    /// <summary>
    /// Executes the deployment script on every call from Send, SaveDesigner and Printed, so the
    /// script has to tolerate repeated runs. A missing script is reported with status 503.
    /// </summary>
    private async Task EnsureStore(SqlConnection c, CancellationToken ct)
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Configuration", "017-WebOutgoingDispatch.sql");
        if (!File.Exists(script)) throw new CardRuleException("E-irsaliye gönderim veritabanı scripti dağıtımda bulunamadı.", 503);
        var sql = await File.ReadAllTextAsync(script, ct); await using var command = new SqlCommand(sql, c) { CommandTimeout = settings.CommandTimeoutSeconds }; await command.ExecuteNonQueryAsync(ct);
    }
    private async Task SendAuthority(CancellationToken ct)
    {
        // Admins skip the per-user flag; every other user needs exactly one Kullanicilar row with
        // EBelgeGonderimYetkisi true.
        if (menu.AktifKullanici.Admin) return;
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var rows = await SqlRowReader.Read(c, null, "SELECT EBelgeGonderimYetkisi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id)); if (rows.Count!=1 || !B(rows[0],"EBelgeGonderimYetkisi")) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Writes the audit row inside the caller's transaction, so it commits or rolls back together
    /// with the change it describes. Layout saves pass id 0.
    /// </summary>
    private Task<int> Audit(SqlConnection c, SqlTransaction t, int id, string action, CancellationToken ct) => SqlRecordWriter.Write(c, t, "Log", "ID",0,new Dictionary<string, object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · "+action,["Details"]="Web App · E-İrsaliye Gönder",["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=Actor,["ModuleNo"]=16,["ProgramNo"]=3,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,["Degistirme"]=true,["Ekleme"]=false,["Silme"]=false},settings.CommandTimeoutSeconds,ct);
    internal async Task<object> Send(DispatchSendInput input,CancellationToken ct)
    {
        // A 64-character version is required, so Send works only with a version obtained from an
        // earlier review.
        if ((input.Version ?? "").Length != 64) throw new ArgumentException("Gönderimden önce irsaliye kontrolü yapılmalıdır.");
        await screens.Authorize("send", ct);
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda e-irsaliye gönderilemez.");
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The lock is taken before Prepare and held until Send returns, covering the transport
        // call, so parallel sends of the same document fail fast.
        await using var operationLock = await LockDocument(c, input.Id, ct);
        var work = await Prepare(input, ct); await SendAuthority(ct);
        if (B(work.Header, "GibeGonderildi") && !(input.Options ?? new DispatchSendOptions()).Retry) throw new CardRuleException("İrsaliye gönderilmiş. Hatalı yeniden gönderim seçeneği ve entegratör mutabakatı gerekir.");
        // Unlocked pre-check. The IF returns no result set when the intent table does not exist
        // yet.
        var operations = await SqlRowReader.Read(c, null, "IF OBJECT_ID(N'dbo.WebOutgoingDispatch',N'U') IS NOT NULL SELECT State FROM dbo.WebOutgoingDispatch WHERE SirketKodu=@company AND DispatchId=@id", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", input.Id));
        // An attempt blocks unless its State is Cancelled or Unknown, or is Sent while Retry is
        // requested. For example, "Sending" always blocks, and "Sent" without Retry blocks.
        if (operations.Any(attempt => S(attempt,"State") is not ("Cancelled" or "Unknown") && (S(attempt,"State")!="Sent" || !(input.Options ?? new DispatchSendOptions()).Retry))) throw new CardRuleException("Gönderim devam ediyor veya tamamlanmış. İşlem durumunu kontrol edin.");
        if (!ModuleActive()) throw new CardRuleException("E-İrsaliye modül lisansı bulunmuyor.");
        await License.Verify(work.Company, ct);
        // EntegratorTuru 4 selects the provider whose query endpoint is the company's
        // EirsaliyePortalAdresi. Any other value selects the provider with fixed endpoints.
        var provider = N(work.Company, "EntegratorTuru") == 4 ? "uyumsoft" : "smart";
        var endpoint = provider == "uyumsoft" ? S(work.Company, "EirsaliyePortalAdresi") : "https://servis.smartdonusum.com/QueryDespatchService/QueryDespatchWS";
        var dispatchEndpoint = "https://servis.smartdonusum.com/DespatchService/DespatchWS";
        // Credentials come from Work.Company, the unfiltered company row, because the password
        // column is removed from the snapshot copy.
        if (endpoint == "" || S(work.Company, "EntegratorKullaniciAdi") == "" || S(work.Company, "EntegratorSifre") == "") throw new CardRuleException("Şirket entegratör adresi ve bağlantı bilgileri tamamlanmalıdır.");
        // A postal code is required for the fixed-endpoint provider except on type 20 documents,
        // whose recipient is the company itself.
        if (provider == "smart" && N(work.Header, "Turu") != 20 && S(work.Customer, "PostaKodu") == "") throw new CardRuleException("Cari hesap posta kodu geçerli değil.");
        // The XML is built and validated before any write, so a build failure leaves no intent or
        // archive row behind.
        var xml = await Build(work, ct); var access = await screens.Authorize("send", ct);
        await EnsureStore(c, ct);
        // The first transaction records the intent. It re-checks version and sent state, locks the
        // intent row, writes the archive as unsent (replacing the XML, since preserveSent is
        // false) and sets State "Sending". It commits before the network call, so a crash
        // afterwards leaves "Sending", which blocks a resend until the state is resolved.
        await using (var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct)) {
            await using var exists = new SqlCommand("SELECT OBJECT_ID(N'dbo.WebOutgoingDispatch',N'U')", c, tx);
            // OBJECT_ID yields DBNull when the table is missing, which happens when EnsureStore
            // did not create it.
            if (await exists.ExecuteScalarAsync(ct) is DBNull) throw new CardRuleException("E-irsaliye gönderim altyapısı kurulmalıdır: 017-WebOutgoingDispatch.sql.");
            var current = await Snapshot(c, tx, input, access, ct); if (current.Version != work.Version) throw new CardRuleException("İrsaliye değişti. Gönderimden önce yeniden kontrol edin."); if (B(current.Header,"GibeGonderildi") && !(input.Options ?? new DispatchSendOptions()).Retry) throw new CardRuleException("İrsaliye gönderilmiş. Hatalı yeniden gönderim seçeneği ve entegratör mutabakatı gerekir.");
            var prior = await SqlRowReader.Read(c, tx, "SELECT * FROM dbo.WebOutgoingDispatch WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND DispatchId=@id", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@id", input.Id));
            if (prior.Count>0 && S(prior[0],"State") is not ("Cancelled" or "Unknown") && (S(prior[0],"State")!="Sent" || !(input.Options ?? new DispatchSendOptions()).Retry)) throw new CardRuleException("Gönderim devam ediyor veya tamamlanmış. İşlem durumunu kontrol edin.");
            var rows = await SqlRowReader.Read(c, tx, "SELECT Id,GibeGonderildi FROM dbo.EIrsaliyeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND IrsaliyeNo=@number AND ProfileID=@profile", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@number", work.Number), ("@profile", work.Scenario)); if (rows.Any(r=>B(r,"GibeGonderildi")) && !(input.Options ?? new DispatchSendOptions()).Retry) throw new CardRuleException("E-irsaliye arşivde gönderilmiş görünüyor; tekrar gönderim engellendi.");
            await SaveArchive(c, tx, work, xml, false, false, ct);
            await SqlRecordWriter.Write(c, tx, "WebOutgoingDispatch", "ID", prior.Count==1?N(prior[0],"ID"):0, new Dictionary<string,object?>{["SirketKodu"]=menu.SirketNo,["DispatchId"]=input.Id,["UUID"]=work.Uuid,["SourceVersion"]=work.Version,["State"]="Sending",["UserId"]=menu.AktifKullanici.Id,["CreatedAt"]=DateTime.Now,["UpdatedAt"]=DateTime.Now},settings.CommandTimeoutSeconds,ct);
            await Audit(c, tx, input.Id, "E-irsaliye gönderim niyeti kaydedildi", ct);
            await tx.CommitAsync(ct);
        }
        try {
            // The second transaction re-snapshots and keeps its serializable locks across the
            // transport call, so the document cannot change between the check and the result being
            // recorded.
            await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
            var current=await Snapshot(c,tx,input,access,ct); if(current.Version!=work.Version) throw new CardRuleException("İrsaliye gönderim hazırlanırken değişti. Entegratör mutabakatı ve yeniden kontrol gerekir.");
            // When Retry is set, the fixed-endpoint provider gets "updateDispatch" instead of
            // "sendDispatch". The date goes out as yyyy-MM-dd and the XML as Base64.
            var body=await Transport.Execute(new ElectronicBridgeInput(provider,provider=="smart" && (input.Options ?? new DispatchSendOptions()).Retry?"updateDispatch":"sendDispatch",endpoint,dispatchEndpoint,S(work.Company,"EntegratorKullaniciAdi"),S(work.Company,"EntegratorSifre"),work.Uuid,work.Number,Convert.ToDateTime(work.Header["Tarih"]).ToString("yyyy-MM-dd"),"XML","","",Convert.ToBase64String(xml),"",work.Sender,work.Receiver,"","",false,"",""), ct);
            // A missing, false or non-boolean "accepted" value throws, and the catch below then
            // marks the outcome as Unknown.
            if(!body.TryGetProperty("accepted",out var accepted) || !accepted.GetBoolean()) throw new CardRuleException("Entegratör gönderimi doğrulamadı. Durum mutabakatı gerekir.");
            await using var command=new SqlCommand("UPDATE dbo.MalzemeFisleri SET GibeGonderildi=1 WHERE Id=@id AND SirketKodu=@company; UPDATE dbo.EIrsaliyeler SET GibeGonderildi=1 WHERE UUID=@uuid AND SirketKodu=@company; UPDATE dbo.WebOutgoingDispatch SET State=N'Sent',UpdatedAt=@now WHERE DispatchId=@id AND SirketKodu=@company",c,tx);
            // Once the provider has accepted, the remaining writes use CancellationToken.None so
            // that a cancelled request cannot abandon recording the success.
            command.Parameters.AddWithValue("@id",input.Id);command.Parameters.AddWithValue("@company",menu.SirketNo);command.Parameters.AddWithValue("@uuid",work.Uuid);command.Parameters.AddWithValue("@now",DateTime.Now);await command.ExecuteNonQueryAsync(CancellationToken.None);
            await SqlRecordWriter.Write(c,tx,"MalzemeFisleri","Id",input.Id,new Dictionary<string,object?>{["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=Actor,["DuzeltmeZamani"]=DateTime.Now},settings.CommandTimeoutSeconds,CancellationToken.None); await Audit(c,tx,input.Id,"E-irsaliye entegratöre gönderildi",CancellationToken.None);await tx.CommitAsync(CancellationToken.None);
            return new { Success=true,Document=work.Number,work.Uuid};
        } catch {
            await using var recovery=menu.SirketBaglantisiOlustur(); await recovery.OpenAsync(CancellationToken.None);
            await using var tx=(SqlTransaction)await recovery.BeginTransactionAsync(IsolationLevel.Serializable,CancellationToken.None);
            await using var update=new SqlCommand("UPDATE dbo.WebOutgoingDispatch SET State=N'Unknown',UpdatedAt=@now WHERE DispatchId=@id AND SirketKodu=@company AND State=N'Sending'",recovery,tx); update.Parameters.AddWithValue("@id",input.Id);update.Parameters.AddWithValue("@company",menu.SirketNo);update.Parameters.AddWithValue("@now",DateTime.Now);await update.ExecuteNonQueryAsync(CancellationToken.None);await Audit(recovery,tx,input.Id,"E-irsaliye gönderim sonucu belirsiz",CancellationToken.None);await tx.CommitAsync(CancellationToken.None); throw;
        }
    }
    /// <summary>
    /// Directory of the configured legacy executable, with a fixed fallback path when the setting
    /// is absent. It is used to locate default designs.
    /// </summary>
    private string LegacyDirectory => Path.GetFullPath(Path.GetDirectoryName(configuration["Erp:LegacyExecutablePath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe")!);
    internal async Task<byte[]> Matbu(DispatchSendInput input, CancellationToken ct)
    {
        // The XML is built and validated first. The Matbu flags, layout and library directory are
        // added to the snapshot after the version was computed, so they do not affect it.
        var data = await Prepare(input, ct); var xml = await Build(data, ct); data.Snapshot["Matbu"] = true; data.Snapshot["MatbuLayout"] = await MatbuLayout(ct); data.Snapshot["LibraryDirectory"] = LegacyDirectory;
        var pdf = await new ErpOutgoingUblBuilder("QuantumDispatchUbl.exe").Matbu(data.Snapshot, ct); await SaveDraft(input, data, xml, ct); return pdf;
    }
    /// <summary>
    /// Uses the company's stored layout when the table exists and the value is non-empty. When the
    /// table is missing, ExecuteScalar returns null and the default layout is used.
    /// </summary>
    private async Task<byte[]> MatbuLayout(CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var q = new SqlCommand("IF OBJECT_ID(N'dbo.WebOutgoingDispatchLayout',N'U') IS NOT NULL SELECT LayoutXml FROM dbo.WebOutgoingDispatchLayout WHERE SirketKodu=@company", c); q.Parameters.AddWithValue("@company",menu.SirketNo); if ((object?)await q.ExecuteScalarAsync(ct) is byte[] b && b.Length>0) return b;
        return await DispatchDefaultDesigns.Matbu(LegacyDirectory, ct);
    }
    /// <summary>
    /// Opens a designer session whose version is the hex SHA-256 of the layout it started from.
    /// SaveDesigner compares against that version.
    /// </summary>
    internal async Task<object> Designer(DispatchDesignerInput input, WebReportDesignerHost host, CancellationToken ct)
    { var work=await Prepare(input.Document,ct); var layout=await MatbuLayout(ct); var scope=await host.Create(menu.AktifKullanici.Id,menu.AktifSirket.Id,menu.SirketNo,"dispatch",Convert.ToHexString(SHA256.HashData(layout)),layout,work.Snapshot,ct); return new { scope.Id,Url="/api/report-designer/"+scope.Id+"/Default.aspx",Expires=scope.ExpiresAt}; }
    /// <summary>
    /// A session is usable only by the same user, for the same company id and code, and only when
    /// its kind is "dispatch".
    /// </summary>
    internal async Task<WebReportDesignSession> DesignerScope(Guid id,WebReportDesignerHost host,CancellationToken ct)
    { var session=host.Session(id); await screens.Authorize("send",ct); if(session.Kind!="dispatch" || session.UserId!=menu.AktifKullanici.Id || session.CompanyId!=menu.AktifSirket.Id || session.Company!=menu.SirketNo) throw new ErpAccessDeniedException(); return session; }
    internal async Task<object> SaveDesigner(OutgoingDesignerSaveInput input,WebReportDesignerHost host,CancellationToken ct)
    {
        // The draft must exist and be between 1 and 5,000,000 bytes.
        var session=await DesignerScope(input.SessionId,host,ct); var draft=Path.Combine(session.Directory,"draft.repx"); if(!File.Exists(draft) || new FileInfo(draft).Length>5_000_000 || new FileInfo(draft).Length==0) throw new ArgumentException("Tasarımı önce tasarımcıda kaydedin.");
        var bytes=OutgoingInvoiceService.ValidateDesignerLayout(await File.ReadAllBytesAsync(draft,ct));
        await using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await EnsureStore(c,ct); await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var existing=await SqlRowReader.Read(c,t,"SELECT LayoutXml FROM dbo.WebOutgoingDispatchLayout WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        // Compares against the stored layout, or the default when no row exists, matching what
        // MatbuLayout served when the session opened.
        var current=existing.Count==1 ? (byte[])existing[0]["LayoutXml"]! : await DispatchDefaultDesigns.Matbu(LegacyDirectory,ct);
        // Optimistic concurrency: two sessions open on layout hash H; the first saves and the
        // stored hash becomes H2; the second then compares H2 with its own H and receives a 409.
        if(Convert.ToHexString(SHA256.HashData(current))!=session.Version) throw new CardRuleException("Matbu e-irsaliye tasarımı başka oturumda değişti. Yeniden açın.",409);
        // Updates the row, and inserts one only when no row matched.
        await using var q=new SqlCommand("UPDATE dbo.WebOutgoingDispatchLayout SET LayoutXml=@xml,UserId=@user,UserName=@name,UpdatedAt=@now WHERE SirketKodu=@company; IF @@ROWCOUNT=0 INSERT dbo.WebOutgoingDispatchLayout(SirketKodu,LayoutXml,UserId,UserName,UpdatedAt) VALUES(@company,@xml,@user,@name,@now)",c,t); q.Parameters.AddWithValue("@xml",bytes);q.Parameters.AddWithValue("@user",menu.AktifKullanici.Id);q.Parameters.AddWithValue("@name",Actor);q.Parameters.AddWithValue("@now",DateTime.Now);q.Parameters.AddWithValue("@company",menu.SirketNo);await q.ExecuteNonQueryAsync(ct);
        // The session's version moves to the saved bytes' hash, so the same session can save again
        // without a conflict.
        await Audit(c,t,0,"Matbu e-irsaliye tasarımı güncellendi",ct);await t.CommitAsync(ct); host.UpdateVersion(session.Id,Convert.ToHexString(SHA256.HashData(bytes))); return new{Success=true};
    }
    /// <summary>
    /// Records one print per client token. A repeated token is acknowledged without counting a
    /// second print.
    /// </summary>
    internal async Task<object> Printed(DispatchPrintInput input,CancellationToken ct)
    {
        if(input.Token==Guid.Empty || (input.Document.Version ?? "").Length!=64) throw new ArgumentException("Yazdırma onayı geçersiz.");
        var work=await Prepare(input.Document,ct); var access=await screens.Authorize("send",ct);
        await using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await EnsureStore(c,ct);
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct); var current=await Snapshot(c,tx,input.Document,access,ct); if(current.Version!=work.Version)throw new CardRuleException("İrsaliye değişti. Taslağı yeniden hazırlayın.");
        // A known token must belong to the same document and user; otherwise access is denied. A
        // match commits without writing and reports Duplicate.
        var rows=await SqlRowReader.Read(c,tx,"SELECT DispatchId,UserId FROM dbo.WebOutgoingDispatchPrint WITH(UPDLOCK,HOLDLOCK) WHERE Token=@token AND SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@token",input.Token),("@company",menu.SirketNo)); if(rows.Count>0){if(N(rows[0],"DispatchId")!=input.Document.Id || N(rows[0],"UserId")!=menu.AktifKullanici.Id)throw new ErpAccessDeniedException();await tx.CommitAsync(ct);return new{Success=true,Duplicate=true};}
        // ISNULL makes the first print count as 1. These print columns are excluded from
        // SourceVersion.
        await using var q=new SqlCommand("INSERT dbo.WebOutgoingDispatchPrint(Token,SirketKodu,DispatchId,UserId,CreatedAt) VALUES(@token,@company,@id,@user,@now); UPDATE dbo.MalzemeFisleri SET YazdirlimaSayisi=ISNULL(YazdirlimaSayisi,0)+1,YazdirmaZamani=@now,SonYazdiranKullanici=@actor,YazdirmaAlani=@area WHERE Id=@id AND SirketKodu=@company",c,tx);q.Parameters.AddWithValue("@token",input.Token);q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@id",input.Document.Id);q.Parameters.AddWithValue("@user",menu.AktifKullanici.Id);q.Parameters.AddWithValue("@now",DateTime.Now);q.Parameters.AddWithValue("@actor",Actor);q.Parameters.AddWithValue("@area",input.Matbu?"E-İrsaliye M.Taslak Yazdır":"E-İrsaliye Taslak Yazdır");await q.ExecuteNonQueryAsync(ct);await Audit(c,tx,input.Document.Id,"E-irsaliye yazdırma komutu çalıştırıldı",ct);
        await tx.CommitAsync(ct); return new{Success=true,Duplicate=false};
    }
    /// <summary>
    /// Header, Company and Customer are the raw rows, so Company still holds the credentials.
    /// Snapshot is the builder's input, and Version is the token compared on every write.
    /// </summary>
    internal sealed record Work(Dictionary<string, object?> Header, Dictionary<string, object?> Company, Dictionary<string, object?> Customer, Dictionary<string, object?> Snapshot, string Version, string Number, string Uuid, string Scenario, string Receiver, string Sender);
}
