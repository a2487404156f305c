/*
 * Builds report data snapshots for dispatch-note and export prints, plus small helpers for invoice
 * printing. The dispatch path reads everything inside one transaction on the company connection.
 * It fills one header row, one row per detail line, one row of per-unit quantity totals and one
 * row of per-VAT-rate totals, all by column position from the catalog. The export path checks
 * filters and user rights first. It then takes the report rows from an export store, with a
 * per-row access callback, and adds company and user identity tables read over the system
 * connection.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    // Existing image/translation subqueries still execute once per detail.
    private async Task<ReportDataSnapshot> DispatchPrint(ReportPrintFilter input,
                                                         CancellationToken ct)
    {
        // The same check runs again after every read, just before the snapshot is built, so a
        // failure at either point yields no snapshot.
        VerifyDispatchPrint();
        var mode = ReportDataCatalog.Mode(input.Module, input.Type);
        // Keep every read in one REPEATABLE READ transaction.
        await using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The cast gives the helpers the SqlTransaction type they take; every query below gets
        // this connection and transaction.
        await using SqlTransaction transaction = (SqlTransaction)await connection
            .BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // The dispatch kind is resolved inline and passed with the document id; the record comes
        // back as one header dictionary plus its detail rows.
        var (header, rows) = await dispatches.DispatchPrintRecord(
            connection, transaction, await DispatchKind(input, ct), input.DocumentId, ct);
        var customer = await SingleTransaction(connection, transaction, "Cariler",
                                                 "CariId", Integer(header, "CariId"), true, ct);
        CustomerAccess customerAccess = await identities.CustomersAsync(
            db.AktifKullanici, db.SirketNo, ct, mode.Program);
        // Any restricted customer scope stops the print with a 409 before any output row is
        // filled. The header and customer have already been read at this point.
        if (!customerAccess.Unrestricted)
            throw new CardRuleException("ERP irsaliye dizaynı cari ve stok genel bakiyesi içerir. " +
                                        "Sınırlı bölüm/yetki kodu kapsamında bu mali çıktı açılamaz.", 409);
        var headerRow = Row("DataTableIrsaliyeBaslik");
        var headerColumns = catalog.Table(mode.DataSet, "DataTableIrsaliyeBaslik", [])
                                      .Columns;
        // Values are placed by column position, not by name, so the numbers below depend on the
        // catalog's column order. Each start index passed to Copy advances by the length of the
        // previous list: 3 header fields fill 0–2, 11 customer fields fill 3–13, and 11 header
        // fields fill 14–24.
        void SetHeader(int index, object? value) => headerRow[headerColumns[index].Name] = value;
        Copy(header, "Tarih,No,BelgeNo", 0, SetHeader);
        Copy(customer, "Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel", 3, SetHeader);
        Copy(header, "Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv," +
                     "MiktarNetKg,MiktarBrutKg,MiktarHacimDs", 14, SetHeader);
        // A configured path takes precedence; otherwise the library is expected under
        // Configuration/ElectronicBridge beside the application. GetType is called with
        // throwOnError true, so a missing type fails here rather than later.
        var legacyPath = configuration?["Erp:LegacyLibraryPath"] ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");
        var wordsType = Assembly.LoadFrom(legacyPath)
                                  .GetType("Kutuphanem.stringislem", true);
        decimal total = Decimal(header, "GenelToplam");
        SetHeader(25, Words(wordsType, "YaziyaCevirYeni", total));
        SetHeader(26, Value(header, "Ozelkod"));
        SetHeader(27, Value(header, "DovizKuru"));
        var currencies = await Read(connection, transaction,
            "SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri");
        string currency = Currency(currencies, Integer(header, "DovizTuru"));
        SetHeader(28, currency);
        SetHeader(29, Value(header, "DovizGenelToplam"));
        // CariSube id can be a legacy zero; reader returns an empty dictionary.
        var branch = await SingleTransaction(connection, transaction, "CariSube",
                                               "CariSubeId", Integer(header, "CariSubeId"),
                                               false, ct);
        // An empty result means there is no branch, and positions 30–33 stay unset.
        if (branch.Count > 0)
        {
            // A branch that belongs to a different customer than the header is refused instead of
            // printed.
            if (Integer(branch, "CariId") != Integer(header, "CariId"))
                throw new ErpAccessDeniedException();
            Copy(branch, "Adi,Adres,Ilce,Il", 30, SetHeader);
        }
        var balance = await Read(connection, transaction,
            """
SELECT SUM(Borc-Alacak) Balance FROM dbo.CariHareketleri
WHERE SirketKodu=@company AND CariId=@id
""", ("@company", db.SirketNo), ("@id", Integer(header, "CariId")));
        var stockBalance = balance.Single();
        // Position 35 gets the summed Borc-Alacak. Position 34 adds the document total to it, or
        // subtracts it when Turu is above 15. For example, with a balance of 1000 and a total of
        // 200, Turu 16 gives 800 and Turu 10 gives 1200.
        SetHeader(35, Decimal(stockBalance, "Balance"));
        SetHeader(34, Decimal(stockBalance, "Balance") + (Integer(header, "Turu") > 15 ? -total : total));
        // Fills 36–39. When a carrier person row is found just below, its full name replaces what
        // was written at 39.
        Copy(header, "TasiyiciPlaka,TasiyiciVkno,TasiyiciAdi,SoforAdi", 36, SetHeader);
        var person = await SingleTransaction(connection, transaction, "TasiyiciPersoneller",
                                               "Id", Integer(header, "TasiciPersonelId"),
                                               true, ct);
        if (person.Count > 0)
        {
            SetHeader(39, Text(person, "Adi") + " " + Text(person, "Soyadi"));
            SetHeader(40, Value(person, "Tel"));
        }
        var scale = await SingleTransaction(connection, transaction, "KantarTartim",
                                               "Id", Integer(header, "KantarTartimId"),
                                               true, ct);
        if (scale.Count > 0)
        {
            // The scale record must point back to this document id and to the header's Turu;
            // otherwise access is denied.
            if (Integer(scale, "IrsaliyeId") != input.DocumentId ||
                Integer(scale, "IrsaliyeTuru") != Integer(header, "Turu"))
                throw new ErpAccessDeniedException();
            SetHeader(41, Value(scale, "IlkTartimKg"));
            SetHeader(42, Value(scale, "SonTartimKg"));
            // Net weight is the last weighing minus the first; for example, 12500 and 4300 give
            // 8200.
            SetHeader(43, Decimal(scale, "SonTartimKg") - Decimal(scale, "IlkTartimKg"));
            var gate = await SingleTransaction(connection, transaction, "Kantarlar",
                                                 "Id", Integer(scale, "KantarId"), false, ct);
            SetHeader(44, Value(gate, "KantarAdi"));
        }
        SetHeader(45, Words(wordsType, "YaziyaCevirYeniTRY", total));
        SetHeader(46, Words(wordsType, "YaziyaCevirYeniKRS", total));
        // F2 with the invariant culture always yields two decimals after a dot. For example,
        // 1234.5 becomes "1234.50", so 47 gets 1234 and 48 gets 50.
        var whole = total.ToString("F2", CultureInfo.InvariantCulture).Split('.');
        SetHeader(47, decimal.Parse(whole[0], CultureInfo.InvariantCulture));
        SetHeader(48, decimal.Parse(whole[1], CultureInfo.InvariantCulture));
        SetHeader(49, Value(customer, "SahisAdi"));
        SetHeader(50, Value(customer, "SahisSoyadi"));
        SetHeader(51, Value(header, "OdemePlanlananTarih"));
        // The suffix follows the currency code: CENT for USD or EUR, FENIK for GBP, and " .." for
        // anything else.
        var fractionalCount = currency is "USD" or "EUR" ? " CENT" :
            currency == "GBP" ? " FENIK" : " ..";
        SetHeader(52, "Yalnız (Alone) : " +
                  Words(wordsType, "YaziyaCevirYeniVirguldenOnce", Decimal(header, "DovizGenelToplam")) + " " +
                  currency +
                  Words(wordsType, "YaziyaCevirYeniVirguldenSonra", Decimal(header, "DovizGenelToplam")) +
                  fractionalCount);
        var detailColumns = catalog.Table(mode.DataSet, mode.Member, []).Columns;
        var details = new List<Dictionary<string, object?>>();
        // This running size is shared by all detail rows and is never reset. It counts image bytes
        // plus two bytes per translation character and is checked after each row against 20 MiB
        // (20,971,520).
        long payload = 0;
        // Material rows are fetched once per distinct MalzemeId. Payment type, pictures,
        // translations, stock and technical-service lookups still run for every detail line.
        var materialCache = new Dictionary<int, Dictionary<string, object?>>();
        // Detail rows are emitted in ascending ID order.
        foreach (var detail in rows.OrderBy(r => Integer(r, "ID")))
        {
            int materialId = Integer(detail, "MalzemeId");
            if (!materialCache.TryGetValue(materialId, out var material))
            {
                material = await SingleTransaction(connection, transaction,
                    "Malzemeler", "MalzemeId", materialId, true, ct);
                materialCache[materialId] = material;
            }
            var row = Row(mode.Member);
            void SetDetail(int index, object? value) => row[detailColumns[index].Name] = value;
            SetDetail(0, materialId);
            Copy(material, "Kodu,Adi", 1, SetDetail);
            // 20 detail fields fill positions 3–22, so the explicit sets continue at 23.
            Copy(detail,
                "Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari," +
                "Net,Kdv,Masraf,GenelTutar,Aciklama,DetayAciklama,DovizKuru,DovizBirimFiyat,DovizGenelTutar",
                3, SetDetail);
            SetDetail(23, Currency(currencies, Integer(detail, "DovizTuru")));
            SetDetail(24, Value(detail, "KdvOran"));
            var paymentType = await SingleTransaction(connection, transaction,
                "OdemeTipleri", "ID", Integer(detail, "OdemeId"), true, ct);
            SetDetail(25, Value(paymentType, "OdemeKodu"));
            SetDetail(26, Value(material, "Aciklama1"));
            SetDetail(27, Value(detail, "AmbarKodu"));
            Copy(material, "Aciklama2,Brm1,Brm2,Brm3", 28, SetDetail);
            SetDetail(32, Value(detail, "AnaMiktari"));
            // The unit conversions are written only when the multiplier is non-zero; otherwise 33
            // or 34 stay unset. For example, AnaMiktari 24 with Brm2Carpan 12 gives 2.
            if (Decimal(material, "Brm2Carpan") != 0)
                SetDetail(33, Decimal(detail, "AnaMiktari") / Decimal(material, "Brm2Carpan"));
            if (Decimal(material, "Brm3Carpan") != 0)
                SetDetail(34, Decimal(detail, "AnaMiktari") / Decimal(material, "Brm3Carpan"));
            var pictures = await new SqlMaterialCreationStore(settings, db.SirketNo)
                .Pictures(connection, transaction, materialId, ct);
            // Only the first picture row is used; a missing row or a non-byte value leaves
            // positions 35 and 36 null.
            var picture = pictures.FirstOrDefault();
            foreach (var image in new[] { (35, "img1"), (36, "img2") })
            {
                byte[]? value = picture?.GetValueOrDefault(image.Item2) as byte[];
                payload += value?.Length ?? 0;
                SetDetail(image.Item1, value);
            }
            var translationRows = await Read(connection, transaction,
                """
SELECT UlkeKodu,CevirTxtDat,Ceviri FROM dbo.Languages
WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id ORDER BY ID
""", ("@company", db.SirketNo), ("@id", materialId));
            // The 12 codes map in order to positions 37–48. A language without a row gets an empty
            // string. Binary CevirTxtDat, decoded as UTF-8, takes precedence over the Ceviri text.
            string[] codes = ["EN", "CH", "RU", "AR", "DE", "FR", "INDIA", "SP", "AZ", "AL", "BD", "JP"];
            for (int j = 0; j < codes.Length; j++)
            {
                var translation = translationRows.FirstOrDefault(r => Text(r, "UlkeKodu") == codes[j]);
                byte[]? binary = translation is null ? null : Value(translation, "CevirTxtDat") as byte[];
                string translated = translation is null ? "" :
                    binary is null ? Text(translation, "Ceviri") : Encoding.UTF8.GetString(binary);
                payload += translated.Length * 2L;
                SetDetail(37 + j, translated);
            }
            if (payload > 20L * 1024 * 1024)
                throw new CardRuleException("İrsaliye baskısının görsel/çeviri boyutu 20 MB sınırını aşıyor.", 409);
            Copy(material, "Kategorikodu,AltKategorikodu,GrupKodu,Brm2Carpan", 49, SetDetail);
            SetDetail(53, Value(detail, "BrmCarpani"));
            Copy(material, "Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5", 54, SetDetail);
            // Stock is summed up to 23:59:59 today, with each AnaMiktari weighted by
            // GirisCikisKodu. An empty AmbarKodu makes the warehouse condition true, so all
            // warehouses are included.
            var stock = await Read(connection, transaction,
                "SELECT SUM(AnaMiktari*GirisCikisKodu) Stock FROM dbo.BelgeDetaylari " +
                "WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<=@until AND " +
                "(@warehouse=N'' OR AmbarKodu=@warehouse)",
                ("@company", db.SirketNo), ("@id", materialId),
                ("@until", DateTime.Today.AddHours(23).AddMinutes(59).AddSeconds(59)),
                ("@warehouse", Text(detail, "AmbarKodu")));
            var stockSum = stock.Single();
            SetDetail(59, Decimal(stockSum, "Stock"));
            SetDetail(60, Value(customer, "Kodu"));
            SetDetail(61, Value(customer, "CariId"));
            SetDetail(62, materialId);
            SetDetail(63, Value(detail, "TeknikServisMalzemeId"));
            var technical = await SingleTransaction(connection, transaction,
                "TeknikServisMalzemeler", "Id", Integer(detail, "TeknikServisMalzemeId"),
                true, ct);
            // The 24 technical-service fields fill 64–87 only when a row exists; otherwise they
            // stay unset and the measurements start at 88.
            if (technical.Count > 0)
                Copy(technical,
                    "SeriNo,Model,SeriNo2,ModelYili,Aciklama,Tipi1,Tipi2,Tipi3,Tipi4,Tipi5,Tipi6,Tipi7," +
                    "Ozellik1,Ozellik2,Ozellik3,Ozellik4,Ozellik5,Ozellik6,Ozellik7,Ozellik8,Ozellik9," +
                    "Marka,Kodu,Adi",
                    64, SetDetail);
            Copy(detail,
                "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate",
                88, SetDetail);
            details.Add(row);
        }
        // GroupBy keeps groups in the order each key first appears, so after the ID sort the slot
        // order follows the first detail line using each unit or rate.
        var singleUnits = rows.OrderBy(r => Integer(r, "ID")).GroupBy(r => Text(r, "Brm")).ToArray();
        var groupedRates = rows.OrderBy(r => Integer(r, "ID")).GroupBy(r => Decimal(r, "KdvOran")).ToArray();
        // The limits match the slots filled below: six unit pairs, and three extra rate triples
        // besides the fixed ones for 1, 8 and 18. A document that exceeds them is refused rather
        // than printed with partial totals.
        if (singleUnits.Length > 6 || groupedRates.Count(g =>
                g.Key is not (1 or 8 or 18)) > 3)
            throw new CardRuleException("ERP irsaliye dizaynının birim/KDV matrah alanları bu belgeyi tam " +
                                        "karşılamıyor; eksik toplamlı baskı hazırlanmadı.", 409);
        var unitRow = Row("DataTableBirimToplamlari");
        var unitColumns = catalog.Table(mode.DataSet, "DataTableBirimToplamlari", [])
                                     .Columns;
        for (int i = 0; i < singleUnits.Length; i++)
        {
            // Unit i takes the column pair 2i and 2i+1: the unit code and then its summed Miktar.
            unitRow[unitColumns[i * 2].Name] = singleUnits[i].Key;
            unitRow[unitColumns[i * 2 + 1].Name] = singleUnits[i].Sum(r => Decimal(r, "Miktar"));
        }
        var taxRow = Row("DataTableKdvMatrah");
        var taxColumns = catalog.Table(mode.DataSet, "DataTableKdvMatrah", [])
                                    .Columns;
        int nextTax = 9;
        foreach (var g in groupedRates)
        {
            // Rates 1, 8 and 18 keep fixed triples at 0, 3 and 6. Any other rate takes the next
            // free triple starting at 9. For example, rates 20 and then 10 land at 9 and 12. Each
            // triple holds the rate, the summed Net and the summed Kdv.
            int index = g.Key switch { 1 => 0, 8 => 3, 18 => 6, _ => nextTax };
            if (index == nextTax) nextTax += 3;
            taxRow[taxColumns[index].Name] = g.Key;
            taxRow[taxColumns[index + 1].Name] = g.Sum(r => Decimal(r, "Net"));
            taxRow[taxColumns[index + 2].Name] = g.Sum(r => Decimal(r, "Kdv"));
        }
        VerifyDispatchPrint();
        return new ReportDataSnapshot(
            mode.DataSet,
            mode.Member,
            mode.ReportClass,
            [
                catalog.Table(mode.DataSet, "DataTableIrsaliyeBaslik", [headerRow]),
                catalog.Table(mode.DataSet, mode.Member, details),
                catalog.Table(mode.DataSet, "DataTableBirimToplamlari", [unitRow]),
                catalog.Table(mode.DataSet, "DataTableKdvMatrah", [taxRow])
            ]);
        // Local helpers bind the lookups to the "İrsaliye" label, and the raw reads to the
        // configured command timeout and the method's cancellation token.
        Task<Dictionary<string, object?>> SingleTransaction(SqlConnection c, SqlTransaction t, string table, string key, int id, bool company, CancellationToken token) => One(c, t, table, key, id, company, "İrsaliye", token);
        Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction t, string sql, params (string Name, object? Value)[] args) => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);
    }

    private async Task<ReportDataSnapshot> ExportPrint(ReportPrintFilter input,
        CustomerAccess access, CancellationToken ct)
    {
        // Export printing takes exactly one positive document id with visibility "all". Any
        // customer, cash, material, department or project filter, or the pending-only flag, is
        // rejected.
        if (input.DocumentId <= 0 || input.CustomerId != 0 ||
            (input.CashIds is { Length: > 0 }) ||
            (input.MaterialIds is { Length: > 0 }) ||
            (input.Departments is { Length: > 0 }) ||
            (input.ProjectIds is { Length: > 0 }) ||
            input.Visibility != "all" || input.PendingOnly)
            throw new ArgumentException(
                "İhracat baskısında tek fiş seçin; ek filtre kullanılamaz.");
        var user = db.AktifKullanici;
        if (!await identities.CanUseCompanyAsync(user, db.SirketNo,
                                                            ct))
            throw new ErpAccessDeniedException();
        await using var businessConnection = db.SirketBaglantisiOlustur();
        await businessConnection.OpenAsync(ct);
        // The system connection is disposed when this block ends. The business connection stays
        // open until the method returns, and no transaction is used on this path.
        await using (var system = db.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            var userRows = await SqlRowReader.Read(system, null,
                "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
            dynamic navigationUser = userRows.Single();
            // Admins skip this check. Other users are denied when their
            // DigerYetkiFiyatTutarsalAlanlarKapali flag reads as true.
            if (!user.Admin &&
                navigationUser["DigerYetkiFiyatTutarsalAlanlarKapali"] is true)
                throw new ErpAccessDeniedException();
            // The store receives the export-reports.json path, the access scope and a callback for
            // each row it reads.
            var report = await new ExportVoucherReportStore(businessConnection, db.SirketNo,
                                                             settings.CommandTimeoutSeconds,
                                                             Path.Combine(AppContext.BaseDirectory, "Configuration", "export-reports.json"))
                .Read(input.DocumentId, input.Type, access.Unrestricted,
                      [.. access.Departments], row =>
                {
                    // For restricted users, a row is refused when its non-empty BolumKodu is
                    // outside the allowed departments, or its non-empty YetkiKodu is outside the
                    // allowed codes, or its Turu is a hidden type. Empty codes pass.
                    if (!access.Unrestricted &&
                        ((ForeignTradeVoucherStore.S(row, "BolumKodu") != "" &&
                          !access.Departments.Contains(ForeignTradeVoucherStore.S(row, "BolumKodu"))) ||
                         (ForeignTradeVoucherStore.S(row, "YetkiKodu") != "" &&
                          !access.Codes.Contains(ForeignTradeVoucherStore.S(row, "YetkiKodu"))) ||
                         access.HiddenTypes.Contains((short)ForeignTradeVoucherStore.N(row, "Turu"))))
                        throw new ErpAccessDeniedException();
                }, ct);
            var company = await ReportSystemIdentityReader.Company(system,
                db.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
            var userInfo = await ReportSystemIdentityReader.User(system, user.Id,
                settings.CommandTimeoutSeconds, ct);
            // The snapshot carries three tables: company identity, the export report and user
            // identity.
            return new ReportDataSnapshot(
                "Ihracat",
                report.Name,
                "XtraReportBosSerbestRapor",
                [
                    company,
                    report,
                    userInfo
                ]);
        }
    }

    /// <summary>
    /// Type 1 means sales; every other value falls to purchases.
    /// </summary>
    private string InvoiceKind(ReportPrintFilter input) =>
        input.Type == 1 ? "sales" : "purchases";

    /// <summary>
    /// Fails with InvalidOperationException when no invoice print service is available; otherwise
    /// it forwards the kind and document id.
    /// </summary>
    private Task InvoicePrintAccess(ReportPrintFilter input, CancellationToken ct) =>
        (invoicePrint ?? throw new InvalidOperationException("Fatura servisi bulunamadı."))
            .InvoicePrintAccess(InvoiceKind(input), input.DocumentId, ct);

    /// <summary>
    /// Runs the invoice-reports.json check in the Configuration folder under the application base
    /// directory, passing the numeric and boolean arguments as they stand.
    /// </summary>
    private void VerifyInvoicePrint() =>
        new MaterialRelatedSourceRules(Path.Combine(
                AppContext.BaseDirectory, "Configuration"))
            .Verify("invoice-reports.json", 7,
                    "ERP fatura baskı kaynağı değişmiş veya doğrulanamıyor. " +
                    "Eşleme ve testler uyarlanmadan çıktı üretilemez.",
                    false);
}
