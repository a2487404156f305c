/*
 * Builds the print snapshot for an order document: one header row, one detail row per order line,
 * a row of quantity totals per unit and a row of net and tax totals per rate. All reads share one
 * connection and a repeatable-read transaction, and the local helpers at the end of the method
 * capture both. The only other queries are a separate system connection for a company e-archive
 * flag and an external assembly that spells amounts in words. Header and detail values are written
 * by column position in the catalog's table layouts. Image and translation sizes are summed across
 * all lines, and the build stops once they pass 20 MB.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using System.Data;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    private async Task<ReportDataSnapshot> OrderPrint(ReportPrintFilter input, CancellationToken ct)
    {
        VerifyOrderPrint();
        ReportRuntimeMode mode = ReportDataCatalog.Mode(input.Module, input.Type);
        using SqlConnection connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        OrderGraph graph = await _orderEditor.PrintRecord(connection, transaction, OrderKind(input), input.DocumentId, ct, true);
        // Refuses the print unless the user's customer access is unrestricted, because the layout
        // shows overall customer and stock balances.
        Dictionary<string, object?> h = graph.Header, customer = await One("Cariler", "CariId", Integer(h, "CariId"), true); CustomerAccess access = await identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, mode.Program); if(!access.Unrestricted)throw new CardRuleException("ERP sipariş dizaynı cari ve stok genel bakiyesi içerir. Sınırlı bölüm/yetki kodu kapsamında bu mali çıktı açılamaz.");
        var header = Row("DataTableSiparisBaslik"); IReadOnlyList<ReportDataColumn> headerColumns = catalog.Table(mode.DataSet,"DataTableSiparisBaslik", []).Columns;
        // Column offsets are chained: 3 header fields fill columns 0–2, then 11 customer fields
        // start at 3, then 11 more header fields start at 14, ending at 24. Column 25 is filled
        // next by the amount in words.
        Copy(h, "Tarih,No,BelgeNo", 0, (i, v) => header[headerColumns[i].Name] = v);
        Copy(customer, "Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel", 3, (i, v) => header[headerColumns[i].Name] = v);
        Copy(h, "Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv,MiktarNetKg,MiktarBrutKg,MiktarHacimDs", 14, (i, v) => header[headerColumns[i].Name] = v);
        string path = _configuration?["Erp:LegacyLibraryPath"] ?? Path.Combine(AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");
        // Passing true to GetType makes a missing type throw here, instead of returning null and
        // failing later at the method lookup.
        Type wordsType = Assembly.LoadFrom(path).GetType("Kutuphanem.stringislem", true)!;
        decimal total = Decimal(h, "GenelToplam"); header[headerColumns[25].Name] = Words(wordsType, "YaziyaCevirYeni", total); header[headerColumns[26].Name] = Value(h, "Ozelkod"); header[headerColumns[27].Name] = Value(h, "DovizKuru");
        // Currency ids from the header and lines are resolved through this list by the local
        // Currency helper, so this query must run before the first Currency call.
        List<Dictionary<string, object?>> currencies = await Rows(connection, transaction, "SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri"); var currencyMap = currencies; string currency = Currency(Integer(h, "DovizTuru")); header[headerColumns[28].Name] = currency; header[headerColumns[29].Name] = Value(h, "DovizGenelToplam");
        // A branch address is copied only if the branch exists and belongs to the same customer as
        // the order. A branch from another customer is rejected.
        Dictionary<string, object?> payTarget = await One("CariSube", "CariSubeId", Integer(h, "CariSubeId"), false); Dictionary<string, object?> pay = payTarget; if (pay.Count > 0) { if (Integer(pay, "CariId") != Integer(h, "CariId")) throw new ErpAccessDeniedException(); Copy(pay, "Adi,Adres,Ilce,Il", 30, (i, v) => header[headerColumns[i].Name] = v); }
        // Single() requires exactly one exposure row. When the order type is 2, the order total is
        // added to the balance; otherwise it is subtracted.
        List<Dictionary<string, object?>> accounts = await CustomerFinancialReader.Exposure(connection, transaction, _menu.SirketNo, Integer(h, "CariId"), false, _database.CommandTimeoutSeconds, ct, false); Dictionary<string, object?> risk = accounts.Single(); decimal open = Decimal(risk, "OpenAccount"), sign = Integer(h, "Turu") == 2 ? 1 : -1; bool approved = Integer(h, "GerceklesmeDurumu") is 0 or 3;
        // Two balances are shown: before and after this order. Example: open 1000, total 200, type
        // 2. If approved, they are 1000 and 1200 because the balance already includes the order.
        // Otherwise they are 800 and 1000.
        header[headerColumns[34].Name]=approved ? open : open - sign * total; header[headerColumns[35].Name]=approved ? open + sign * total : open;
        Dictionary<string, object?> dealerTarget = await One("Plasiyer", "PlasiyerId", Integer(h, "PlasiyerId"), true); Dictionary<string, object?> dealer = dealerTarget; if (dealer.Count > 0) header[headerColumns[36].Name] = $"{Text(dealer, "Kodu")} {Text(dealer, "Adi")}";
        List<Dictionary<string, object?>> printSettingsRows;
        // This runs on a separate system connection outside the transaction, and the connection is
        // disposed as soon as the flag is read.
        using (SqlConnection printSettings = _menu.SistemBaglantisiOlustur())
        {
            await printSettings.OpenAsync(ct);
            printSettingsRows = await SqlRowReader.Read(printSettings, null, "SELECT EarsivKullanicisi FROM dbo.Sirketler WHERE ID=@id", _database.CommandTimeoutSeconds, ct, ("@id", _menu.AktifSirket.Id));
        }
        // The customer's e-invoice flag takes precedence over the company e-archive flag. If
        // neither is true, the column is null.
        header[headerColumns[37].Name] = Value(customer, "Efatura") is true ? "E-Fatura" : printSettingsRows.Single().GetValueOrDefault("EarsivKullanicisi") is true ? "E-ArşivFatura" : null; Copy(h, "OdemePlanlananTarih,Vade", 38, (i, v) => header[headerColumns[i].Name] = v); Copy(customer, "MahalleAdi,Risklimit", 40, (i, v) => header[headerColumns[i].Name] = v); Copy(risk, "OpenAccount,Checks,Notes,Dispatches", 42, (i, v) => header[headerColumns[i].Name] = v); Copy(customer, "Not1,GrupKodu,AltGrupKodu,Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5,OzelAlanStr1,OzelAlanStr2,OzelAlanDecimal1,OzelAlanDecimal2,OzelAlanDate1", 46, (i, v) => header[headerColumns[i].Name] = v);
        string whole = Words(wordsType, "YaziyaCevirYeniVirguldenOnce", Decimal(h, "DovizGenelToplam")), decimals = Words(wordsType, "YaziyaCevirYeniVirguldenSonra", Decimal(h, "DovizGenelToplam"));
        // The currency decides the fraction word, for example USD or EUR gives " CENT" and GBP
        // gives " FENIK".
        header[headerColumns[59].Name] = $"Yalnız (Alone) : {whole} {currency}{decimals}{(currency is "USD" or "EUR" ? " CENT" : currency == "GBP" ? " FENIK" : " ..")}";
        if (input.PendingOnly) header[headerColumns[1].Name] = $"Bekleyen-{Text(h, "No")}";
        decimal volume = 0;
        // The volume per line is quantity × Brm1Hacim / 100. If that is zero and Brm2Carpan is
        // nonzero, the volume comes from the dimensions, converted by unit (CM /100, MM /1000, MT
        // /1). Other units add nothing. Example: 10 × (200/100) × (100/100) × (50/100) / 5 = 2.
        foreach (Dictionary<string, object?> l in graph.Lines) { Dictionary<string, object?> materialTarget = await One("Malzemeler", "MalzemeId", Integer(l, "MalzemeId"), true); Dictionary<string, object?> material = materialTarget; decimal row = Decimal(l, "Miktar") * Decimal(material, "Brm1Hacim") / 100; if (row == 0 && Decimal(material, "Brm2Carpan") != 0) { decimal quotient=Text(material,"OlcuBrm") switch{"CM"=>100M,"MM"=>1000M,"MT"=>1M,_=>0M}; if(quotient!=0)row=Decimal(l,"Miktar")*(Decimal(material,"Yukseklik")/quotient)*(Decimal(material,"En")/quotient)*(Decimal(material,"Boy")/quotient)/Decimal(material,"Brm2Carpan");} volume += row; }
        // A zero total leaves column 24 unset rather than showing 0.
        if (volume > 0) header[headerColumns[24].Name] = volume;
        var detailColumns = catalog.Table(mode.DataSet, mode.Member, []).Columns;
        List<Dictionary<string, object?>> details = [];
        long payload = 0;
        Dictionary<int, Dictionary<string, object?>> materialCache = [];
        // Lines are sorted by ID so detail rows print in entry order. The material cache keeps a
        // repeated material from being queried again.
        foreach (Dictionary<string, object?> l in graph.Lines.OrderBy(r => Integer(r, "ID")))
        {
            if (input.PendingOnly && Decimal(l, "Miktar") <= Decimal(l, "GerceklesenMiktar")) continue;
            int mid = Integer(l, "MalzemeId");
            if (!materialCache.TryGetValue(mid, out var material))
            {
                material = await One("Malzemeler", "MalzemeId", mid, true);
                materialCache[mid] = material;
            }
            var row = Row(mode.Member); row[detailColumns[0].Name] = mid; Copy(material, "Kodu,Adi", 1, (i, v) => row[detailColumns[i].Name] = v);
            Copy(l, "Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,Net,Kdv,Masraf,GenelTutar,Aciklama,DetayAciklama,DovizKuru,DovizBirimFiyat,DovizGenelTutar", 3, (i, v) => row[detailColumns[i].Name] = v);
            if (input.PendingOnly) row[detailColumns[3].Name] = Decimal(l, "Miktar") - Decimal(l, "GerceklesenMiktar");
            // The tax rate is derived as Kdv / (Net / 100), rounded. Example: Net 250, Kdv 45
            // gives 18. A zero Net gives 0 instead of dividing by zero.
            row[detailColumns[23].Name] = Currency(Integer(l, "DovizTuru")); row[detailColumns[24].Name] = Decimal(l, "Net") == 0 ? 0 : Math.Round(Decimal(l, "Kdv") / (Decimal(l, "Net") / 100), 0);
            Dictionary<string, object?> paymentTarget = await One("OdemeTipleri", "ID", Integer(l, "OdemeId"), true); Dictionary<string, object?> payment = paymentTarget; row[detailColumns[25].Name] = Value(payment, "OdemeKodu");
            row[detailColumns[26].Name] = Value(material, "Aciklama1"); row[detailColumns[27].Name] = Value(l, "AmbarKodu"); Copy(material, "Aciklama2", 28, (i, v) => row[detailColumns[i].Name] = v);
            // Takes the first barcode of unit order 1 by ID, or an empty string when the material
            // has none.
            var barcodes = await Rows(connection, transaction, "SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=@id AND BirimSira=1 ORDER BY ID", ("@id", mid)); row[detailColumns[29].Name] = barcodes.FirstOrDefault()?.GetValueOrDefault("Barkod") ?? "";
            Copy(material, "Brm2Carpan,Brm2,Brm1", 30, (i, v) => row[detailColumns[i].Name] = v); row[detailColumns[33].Name] = Value(l, "AnaMiktari"); if (Decimal(material, "Brm2Carpan") != 0) row[detailColumns[34].Name] = Decimal(l, "AnaMiktari") / Decimal(material, "Brm2Carpan");
            var pictures = await new SqlMaterialCreationStore(_database, _menu.SirketNo).Pictures(connection, transaction, mid, ct);
            var picture = pictures.FirstOrDefault();
            // Only the first picture row is used. Its img1 and img2 go to columns 35 and 36, and
            // their sizes count toward the shared payload.
            foreach ((int index, string name) in new[] { (35, "img1"), (36, "img2") })
            {
                byte[]? image = picture?.GetValueOrDefault(name) as byte[];
                payload += image?.Length ?? 0;
                row[detailColumns[index].Name] = image;
            }
            var language = await Rows(connection, transaction, "SELECT UlkeKodu,CevirTxtDat,Ceviri FROM dbo.Languages WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id ORDER BY ID", ("@company", _menu.SirketNo), ("@id", mid));
            string[] codes = ["EN", "CH", "RU", "AR", "DE", "FR", "INDIA", "SP", "AZ", "AL", "BD", "JP"];
            // Each of the 12 language codes owns one column from 37 to 48. Stored bytes are
            // decoded as UTF-8, otherwise the plain text is used. Missing translations become
            // empty strings. Each character counts as 2 bytes in the payload.
            for (int j = 0; j < codes.Length; j++)
            {
                Dictionary<string, object?>? translation = language.FirstOrDefault(r => Text(r, "UlkeKodu") == codes[j]);
                string text = translation is null ? "" : Value(translation, "CevirTxtDat") is byte[] tb ? Encoding.UTF8.GetString(tb) : Text(translation, "Ceviri");
                payload += text.Length * 2L;
                row[detailColumns[37 + j].Name] = text;
            }
            // The payload is a running total over all lines so far, not just this row.
            if (payload > 20971520L) throw new CardRuleException("Sipariş baskısının görsel/çeviri boyutu 20 MB sınırını aşıyor.");
            Copy(l, "AnalizAlisfiyati,AnalizSatisfiyati,AnalizKzOran", 49, (i, v) => row[detailColumns[i].Name] = v);
            // For non-admin users, the first and third of the three analysis values copied above
            // are blanked.
            if (!_menu.AktifKullanici.Admin) { row[detailColumns[49].Name] = null; row[detailColumns[51].Name] = null; }
            // The main quantity is split into whole packs and a remainder. Example: 23 with a
            // factor of 10 gives 2 packs and 3 left over, both formatted with Turkish grouping.
            // Zero parts are left unset.
            if (Decimal(material, "Brm2Carpan") != 0) { decimal full = Math.Floor(Decimal(l, "AnaMiktari") / Decimal(material, "Brm2Carpan")), sheets = Decimal(l, "AnaMiktari") - full * Decimal(material, "Brm2Carpan"); if (full > 0) row[detailColumns[52].Name] = full.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")); if (sheets > 0) row[detailColumns[53].Name] = sheets.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")); }
            Copy(material, "Kategorikodu,AltKategorikodu,GrupKodu,Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5", 54, (i, v) => row[detailColumns[i].Name] = v);
            // Stock is the signed sum of main quantities up to now. An empty warehouse code on the
            // line matches every warehouse.
            List<Dictionary<string, object?>> stockRows = await Rows(connection, transaction, "SELECT SUM(AnaMiktari*GirisCikisKodu) Stock FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<=@until AND (@warehouse=N'' OR AmbarKodu=@warehouse)", ("@company", _menu.SirketNo), ("@id", mid), ("@until", DateTime.Now), ("@warehouse", Text(l, "AmbarKodu"))); Dictionary<string, object?> stock=stockRows.Single(); row[detailColumns[62].Name] = Decimal(stock, "Stock"); row[detailColumns[63].Name] = Value(customer, "Kodu"); row[detailColumns[64].Name] = Value(customer, "CariId"); row[detailColumns[65].Name] = mid;
            // Technical service fields fill columns 67 to 90 only when a service record is found.
            row[detailColumns[66].Name] = Value(l, "TeknikServisMalzemeId"); Dictionary<string, object?> serviceTarget = await One("TeknikServisMalzemeler", "Id", Integer(l, "TeknikServisMalzemeId"), true); Dictionary<string, object?> service = serviceTarget; if (service.Count > 0) Copy(service, "SeriNo,Model,SeriNo2,ModelYili,Aciklama,Tipi1,Tipi2,Tipi3,Tipi4,Tipi5,Tipi6,Tipi7,Ozellik1,Ozellik2,Ozellik3,Ozellik4,Ozellik5,Ozellik6,Ozellik7,Ozellik8,Ozellik9,Marka,Kodu,Adi", 67, (i, v) => row[detailColumns[i].Name] = v);
            Copy(l, "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate", 91, (i, v) => row[detailColumns[i].Name] = v);
            // Up to five gallery images are taken, with the main image first, into columns
            // 100–104. Unused slots stay unset.
            var specificImages = await Rows(connection, transaction, "SELECT TOP(5) img1 FROM dbo.MalzemeResimleriGaleri WHERE MalzemeId=@id AND SirketKodu=@company AND img1 IS NOT NULL ORDER BY CASE WHEN AnaResim=1 THEN 0 ELSE 1 END,ID", ("@id", mid), ("@company", _menu.SirketNo));
            for (int image = 0; image < specificImages.Count; image++)
            {
                byte[]? bytes = Value(specificImages[image], "img1") as byte[];
                payload += bytes?.Length ?? 0;
                row[detailColumns[100 + image].Name] = bytes;
            }
            // Column 105 repeats img1 from the first picture row already used for column 35.
            row[detailColumns[105].Name] = picture?.GetValueOrDefault("img1"); row[detailColumns[106].Name] = Value(material, "Katalog");
            if (payload > 20971520L) throw new CardRuleException("Sipariş görselleri 20 MB sınırını aşıyor.");
            details.Add(row);
        }
        // Both summaries use every line with a nonzero Net, regardless of the pending filter
        // applied to the detail rows.
        var unitRows = graph.Lines.Where(r => Decimal(r, "Net") != 0).ToArray();
        // The totals rows hold six unit pairs and three extra tax rates beyond 1, 8 and 18. A
        // document needing more is refused rather than printed with incomplete totals.
        var groups = unitRows.OrderBy(r => Integer(r, "ID")).GroupBy(r => Text(r, "Brm")).ToArray(); var taxGroups = unitRows.OrderBy(r => Integer(r, "ID")).GroupBy(r => Decimal(r, "Net") == 0 ? 0 : Math.Round(Decimal(r, "Kdv") / (Decimal(r, "Net") / 100), 0)).ToArray(); if (groups.Length > 6 || taxGroups.Count(g => g.Key is not (1 or 8 or 18)) > 3) throw new CardRuleException("ERP sipariş dizaynının birim/KDV matrah alanları bu belgeyi tam karşılamıyor; eksik toplamlı baskı hazırlanmadı.");
        var totals = Row("DataTableBirimToplamlari"); var totalColumns = catalog.Table(mode.DataSet, "DataTableBirimToplamlari", []).Columns;
        // Each unit takes a column pair: name at 2i and summed quantity at 2i+1, in order of first
        // appearance by line ID.
        for (int i = 0; i < groups.Length; i++) { totals[totalColumns[i * 2].Name] = groups[i].Key; totals[totalColumns[i * 2 + 1].Name] = groups[i].Sum(r => Decimal(r, "Miktar")); }
        var taxMatrix = Row("DataTableKdvMatrah"); var taxColumns = catalog.Table(mode.DataSet, "DataTableKdvMatrah", []).Columns; int extra = 9;
        foreach (var group in taxGroups)
        {
            // Rates 1, 8 and 18 have fixed triples at columns 0, 3 and 6. Any other rate takes the
            // next free triple from 9 in order of appearance. Example: rates 18, 10, 20 land at 6,
            // 9 and 12.
            int first = group.Key switch
            {
                1 => 0,
                8 => 3,
                18 => 6,
                _ => extra
            };
            if (first == extra) extra += 3;
            taxMatrix[taxColumns[first].Name] = group.Key;
            taxMatrix[taxColumns[first + 1].Name] = group.Sum(r => Decimal(r, "Net"));
            taxMatrix[taxColumns[first + 2].Name] = group.Sum(r => Decimal(r, "Kdv"));
        }
        VerifyOrderPrint();
        // The four tables are returned in a fixed order: header, details, unit totals, tax matrix.
        return new(mode.DataSet, mode.Member, mode.ReportClass, [catalog.Table(mode.DataSet, "DataTableSiparisBaslik", [header]), catalog.Table(mode.DataSet, mode.Member, details), catalog.Table(mode.DataSet, "DataTableBirimToplamlari", [totals]), catalog.Table(mode.DataSet, "DataTableKdvMatrah", [taxMatrix])]);
        // Local helpers reuse the method's connection, transaction and cancellation token, so
        // every lookup sees the same locked snapshot.
        Task<Dictionary<string, object?>> One(string table, string key, int id, bool company) => this.One(connection, transaction, table, key, id, company, "Sipariş", ct);
        Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction t, string sql, params (string Name, object? Value)[] args) => SqlRowReader.Read(c, t, sql, _database.CommandTimeoutSeconds, ct, args);
        string Currency(int id) => ReportSnapshotReader.Currency(currencyMap, id);
    }

    /// <summary>
    /// Creates a balance service on each call and throws when no configuration is available.
    /// </summary>
    private PreAccountingBalanceService BalanceService() => new(_menu, identities, _database, _configuration ?? throw new InvalidOperationException("Bilanço yapılandırması bulunamadı."), new WebPreferencesStore(_menu, _database, _configuration));

}
