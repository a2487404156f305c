/*
 * Builds the printable data set for a saved quote and the priced preview of an unsaved one. Print
 * opens a repeatable-read transaction, loads the quote graph, and fills four report tables:
 * header, lines, unit totals and VAT bases. Values go into catalog columns by position, so each
 * offset must match the column order of the report design. One, Put, Value and Int are the helpers
 * that turn database rows into those positioned values. Preview runs Prepare inside a serializable
 * transaction, commits, and then reshapes the result for the client.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace BrivoVel.Server;

internal sealed partial class QuoteEditorStore
{
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes; once size passes it, the line loop throws a 409 with a
    /// 20 MB message.
    /// </summary>
    private const int QuoteNativeAttachmentBudget = 20 * 1024 * 1024;

    /// <summary>
    /// Returns one header row, one row per quote line, one unit-totals row and one VAT row, all
    /// shaped by the report catalog for the dataset chosen by mode.Type. The transaction is only
    /// read from and is disposed without a commit.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(
        int id, ReportDataCatalog catalog, Microsoft.Extensions.Configuration.IConfiguration configuration, CancellationToken ct)
    {
        // Printing exposes prices, so a user who cannot see prices is refused before any query
        // runs.
        if (!PricesVisible) throw new ErpAccessDeniedException();
        var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        ReportRuntimeMode report;
        QuoteEditorGraph graph;
        Dictionary<string, object> h, customer, employee, exchange;
        string currency;
        IReadOnlyList<ReportDataColumn> headerColumns;

        try
        {
            graph = await Graph(id, t, ct);
            h = graph.Header;
            report = ReportDataCatalog.Mode(14, mode.Type);
            var scopes = new SqlFinancialReportScope(connection, t, context.Access, timeout);
            var header = new Dictionary<string, object>();
            // The header table is requested with no rows so that its column list can be used as
            // the index map for every header[headerColumns[n]] assignment below.
            headerColumns = catalog.Table(report.DataSet, "DataTableTeklifBaslik", []).Columns;
            customer = await One(t, "Cariler", "CariId", Int(h, "CariId"), false); employee = await One(t, "Plasiyer", "PlasiyerId", Int(h, "PlasiyerId"), false);
            // Put writes consecutive columns, so the three fields here take columns 0–2, the
            // eleven customer fields take 3–13, and the eleven totals take 14–24.
            Put(h, "Tarih,No,BelgeNo", 0, (i, v) => header[headerColumns[i].Name] = v);
            Put(customer, "Kodu,Adi,Adres,Il,Ilce,VergiNo,VergiDaire,TckNo,Tel1,Tel2,CepTel", 3, (i, v) => header[headerColumns[i].Name] = v);
            Put(h, "Aciklama,Brut,Isk,Net,Kdv,GenelToplam,Masraf,EkKdv,MiktarNetKg,MiktarBrutKg,MiktarHacimDs", 14, (i, v) => header[headerColumns[i].Name] = v);
            // The library path comes from configuration. If it is absent, it falls back to a file
            // under the application's Configuration folder.
            var legacyPath = configuration["Erp:LegacyLibraryPath"] ?? Path.Combine(
                AppContext.BaseDirectory, "Configuration", "ElectronicBridge", "Kutuphanem.dll");
            var stringType = Assembly.LoadFrom(legacyPath).GetType("Kutuphanem.stringislem", true)!;
            // The static method is found by reflection with public and non-public binding and is
            // invoked with the grand total. A missing type or method throws rather than leaving
            // the column empty.
            header[headerColumns[25].Name] = stringType.GetMethod("YaziyaCevirYeni", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [N(h, "GenelToplam")])!;
            header[headerColumns[26].Name] = Value(h, "Ozelkod"); header[headerColumns[27].Name] = Value(h, "DovizKuru");
            // The currency list is loaded once and reused for every line. The header currency code
            // is the MerkezBankasıKodu of the first row whose DovizTuru matches the quote's.
            var currencies = await Rows(t, "SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri", ct); currency = S(currencies.FirstOrDefault(r => S(r, "DovizTuru") == S(h, "DovizTuru")), "MerkezBankasıKodu");
            header[headerColumns[28].Name] = currency; header[headerColumns[29].Name] = Value(h, "DovizGenelToplam");
            var rate = N(h, "DovizKuru");
            // CariSube is read as a shared table, with no company filter. Ownership is checked in
            // the next line instead: a branch whose CariId differs from the quote's customer is
            // refused.
            exchange = await One(t, "CariSube", "CariSubeId", Int(h, "CariSubeId"), true);
            if (exchange.Count != 0) { if (Int(exchange, "CariId") != Int(h, "CariId")) throw new ErpAccessDeniedException(); Put(exchange, "Adi,Adres,Ilce,Il", 30, (i, v) => header[headerColumns[i].Name] = v); }
            // The balance is the customer's total debits minus total credits, with nulls counted
            // as zero. Single() expects the aggregate to return exactly one row.
            var balance = N((await Rows(t, "SELECT SUM(ISNULL(r.Borc,0)-ISNULL(r.Alacak,0)) balance FROM dbo.CariHareketleri r WHERE r.CariId=@id", ct,
                ("@id", Int(h, "CariId")))).Single(), "balance");
            // The projected balance subtracts the grand total when mode.Type is 2 and adds it
            // otherwise. For example, a balance of 1000 with a total of 200 gives 800 or 1200.
            header[headerColumns[34].Name] = balance + (mode.Type == 2 ? -1 : 1) * N(h, "GenelToplam");
            // Column 35 keeps the balance as it stands, before the quote is applied.
            header[headerColumns[35].Name] = balance;
            // The foreign-currency amounts are written only for a non-zero rate, which avoids
            // dividing by zero. For example, Brut 1000 at rate 25 gives 40.
            if (rate != 0) { header[headerColumns[36].Name] = N(h, "Brut") / rate; header[headerColumns[37].Name] = N(h, "Isk") / rate; header[headerColumns[38].Name] = N(h, "Net") / rate; header[headerColumns[39].Name] = N(h, "Kdv") / rate; }
            Put(employee, "Kodu,Adi", 40, (i, v) => header[headerColumns[i].Name] = v);
            Put(context.CompanyOptions, "TicariUnvani,Tel", 42, (i, v) => header[headerColumns[i].Name] = v); header[headerColumns[44].Name] = S(context.CompanyOptions, "VNo") + " " + S(context.CompanyOptions, "TckNo");
            header[headerColumns[45].Name] = Value(context.CompanyOptions, "Vdairesi"); header[headerColumns[46].Name] = Value(customer, "MahalleAdi"); header[headerColumns[49].Name] = Value(employee, "Tel");
            // The payment code, the due date and the second write of the salesperson phone depend
            // on a customer row having been found.
            if (customer.Count != 0)
            {
                header[headerColumns[47].Name] = Value(customer, "OdemeKodu");
                // The payment-type filter comes from the report scope, and the user's access codes
                // and departments are passed to it as JSON parameters. Only the first row, ordered
                // by code, is used.
                var payment = await Rows(t, "SELECT Gun FROM dbo.OdemeTipleri r" + " WHERE " + await scopes.Where("OdemeTipleri", "r", ct) + " AND r.OdemeKodu=@code ORDER BY r.OdemeKodu", ct, ("@codes", System.Text.Json.JsonSerializer.Serialize(context.Access.Codes)), ("@departments", System.Text.Json.JsonSerializer.Serialize(context.Access.Departments)), ("@code", S(customer, "OdemeKodu")));
                // A stored Vade wins. Otherwise the due date is the quote date plus the Gun of the
                // payment type, or plus 0 days when none matches; for example, a payment type with
                // Gun 30 gives the quote date plus 30 days.
                header[headerColumns[48].Name] = Value(h, "Vade") ?? (object)Convert.ToDateTime(h["Tarih"], CultureInfo.InvariantCulture).AddDays(payment.Count == 0 ? 0 : (double)N(payment[0], "Gun"));
                if (employee.Count != 0) header[headerColumns[49].Name] = Value(employee, "Tel");
            }
            // The foreign grand total is passed to two separate methods, one for the part before
            // the decimal separator and one for the part after it.
            var lira = stringType.GetMethod("YaziyaCevirYeniVirguldenOnce", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [N(h, "DovizGenelToplam")])!;
            var usd = stringType.GetMethod("YaziyaCevirYeniVirguldenSonra", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [N(h, "DovizGenelToplam")])!;
            // The suffix after the fractional part depends on the currency code: CENT for USD or
            // EUR, FENIK for GBP, and ".." for any other code.
            header[headerColumns[49].Name] = "Yalnız (Alone) : " + lira + " " + currency + usd + (currency is "USD" or "EUR" ? " CENT" : currency == "GBP" ? " FENIK" : " ..");

            // The lines table uses report.Member as its name, and its column list is the
            // positional map for each row.
            var detailColumns = catalog.Table(report.DataSet, report.Member, []).Columns;
            var details = new List<Dictionary<string, object>>();
            long size = 0;
            foreach (var d in graph.Lines)
            {
                // Each line looks up its material within the company. A missing material gives an
                // empty row, and Put then writes nulls for its fields.
                var m = await One(t, "Malzemeler", "MalzemeId", Int(d, "MalzemeId"), false); var row = new Dictionary<string, object>();
                row[detailColumns[0].Name] = Int(d, "MalzemeId"); Put(m, "Kodu,Adi", 1, (i, v) => row[detailColumns[i].Name] = v);
                Put(d, "Miktar,Brm,BrmFiyati,Brut,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,IskTutari,Net,Kdv,Masraf,GenelTutar,Aciklama,DetayAciklama,DovizKuru,DovizBirimFiyat,DovizGenelTutar", 3, (i, v) => row[detailColumns[i].Name] = v);
                // Column 24 is the VAT percentage rounded to a whole number, for example Net 500
                // and Kdv 90 give 90 / 5 = 18. A zero net gives 0 rather than dividing by zero.
                row[detailColumns[23].Name] = S(currencies.FirstOrDefault(r => S(r, "DovizTuru") == S(d, "DovizTuru")), "MerkezBankasıKodu"); row[detailColumns[24].Name] = N(d, "Net") == 0 ? 0 : Math.Round(N(d, "Kdv") / (N(d, "Net") / 100), 0);
                var payment = await One(t, "OdemeTipleri", "ID", Int(d, "OdemeId"), false); row[detailColumns[25].Name] = Value(payment, "OdemeKodu");
                row[detailColumns[26].Name] = Value(m, "Aciklama1"); row[detailColumns[27].Name] = Value(d, "AmbarKodu"); row[detailColumns[28].Name] = Value(m, "Aciklama2");
                if (rate != 0) { row[detailColumns[29].Name] = N(d, "Brut") / rate; row[detailColumns[30].Name] = N(d, "IskTutari") / rate; row[detailColumns[31].Name] = N(d, "Net") / rate; row[detailColumns[32].Name] = N(d, "Kdv") / rate; }
                // Only the first picture returned for the material is used, in columns 33, 34 and
                // again in 100.
                var pictures = await new SqlMaterialCreationStore(new ErpDatabaseSettings(configuration), context.Company).Pictures(connection, t, Int(d, "MalzemeId"), ct);
                var picture = pictures.FirstOrDefault(); row[detailColumns[33].Name] = picture?.GetValueOrDefault("img1"); row[detailColumns[34].Name] = picture?.GetValueOrDefault("img2");
                var li = await Rows(t, "SELECT r.* FROM dbo.Languages r WHERE r.Module=1 AND r.Turu=1 AND r.SourceId=@id", ct, ("@id", Int(d, "MalzemeId")));
                // The twelve language codes fill columns 35–46 in this order.
                var languages = new[] { "EN", "CH", "RU", "AR", "DE", "FR", "INDIA", "SP", "AZ", "AL", "BD", "JP" };
                // A language with no translation row gets an empty string. A binary CevirTxtDat is
                // decoded as UTF-8, and otherwise the text of Ceviri is used.
                for (var j = 0; j < languages.Length; j++) { var xs = li.FirstOrDefault(r => S(r, "Dil") == languages[j]); row[detailColumns[35 + j].Name] = xs is null ? "" : Value(xs, "CevirTxtDat") is byte[] xb ? Encoding.UTF8.GetString(xb) : S(xs, "Ceviri"); }
                Put(m, "Kategorikodu,AltKategorikodu,GrupKodu,Ozelkod1,Ozelkod2,Ozelkod3,Ozelkod4,Ozelkod5", 47, (i, v) => row[detailColumns[i].Name] = v);
                // Stock is the sum of each quantity times its direction code, up to the current
                // time. An empty line warehouse (@warehouse = '') counts every warehouse.
                var stock = await Rows(t, "SELECT SUM(r.AnaMiktari*r.GirisCikisKodu) stock FROM dbo.BelgeDetaylari r WHERE r.MalzemeId=@id AND r.Tarih<=@until AND (@warehouse=N'' OR r.AmbarKodu=@warehouse)", ct, ("@id", Int(d, "MalzemeId")), ("@until", DateTime.Now), ("@warehouse", S(d, "AmbarKodu")));
                // MalzemeId1 is set by name rather than by column position.
                row[detailColumns[55].Name] = N(stock.Single(), "stock"); row[detailColumns[56].Name] = Value(customer, "Kodu"); row[detailColumns[57].Name] = Value(customer, "CariId"); row[detailColumns[58].Name] = Int(d, "MalzemeId"); row["MalzemeId1"] = Int(d, "MalzemeId");
                row[detailColumns[59].Name] = Value(d, "TeknikServisMalzemeId"); var service = await One(t, "TeknikServisMalzemeler", "Id", Int(d, "TeknikServisMalzemeId"), false);
                // The 24 service-material fields take columns 60–83, and the nine measurement
                // fields that follow take 84–92.
                Put(service, "SeriNo,Model,SeriNo2,ModelYili,Aciklama,Tipi1,Tipi2,Tipi3,Tipi4,Tipi5,Tipi6,Tipi7,Ozellik1,Ozellik2,Ozellik3,Ozellik4,Ozellik5,Ozellik6,Ozellik7,Ozellik8,Ozellik9,Marka,Kodu,Adi", 60, (i, v) => row[detailColumns[i].Name] = v);
                Put(d, "OlcuL,OlcuW,OlcuTh,OlcuOuthDim,OlcuIInnDim,OlcuRoll,OlcuPiech,OlcuCuttToler,OlcuScrapRate", 84, (i, v) => row[detailColumns[i].Name] = v);
                // SerialOptionHtml returns an empty string for a serial of 0 or less and refuses a
                // serial that belongs to another material or company.
                var detailSerial = Int(d, "MalzemeSeriNoId"); var selectedSerialInformation = await SerialOptionHtml(detailSerial, Int(d, "MalzemeId"), t, ct);
                row[detailColumns[93].Name] = selectedSerialInformation; row[detailColumns[94].Name] = detailSerial == 0 ? "" : S(d, "MalzemeSeriNoId");
                var gallery = await Rows(t, "SELECT r.* FROM dbo.MalzemeResimleriGaleri r WHERE r.MalzemeId=@id AND r.img1 IS NOT NULL", ct, ("@id", Int(d, "MalzemeId")));
                // Gallery images are ordered with the main image (AnaResim true) first, then by
                // ID. At most five are taken, into columns 95–99.
                var picMax = gallery.OrderByDescending(r => Value(r, "AnaResim") is true).ThenBy(r => Int(r, "ID")).Take(5).ToArray();
                for (var z = 0; z < picMax.Length; z++) row[detailColumns[95 + z].Name] = Value(picMax[z], "img1");
                row[detailColumns[100].Name] = picture?.GetValueOrDefault("img1"); row[detailColumns[101].Name] = Value(m, "Katalog");
                var features = await Rows(t, "SELECT o.Ozellik,o.OzellikDeger FROM dbo.MalzemeOzellik o JOIN dbo.Malzemeler m ON m.MalzemeId=o.MalzemeId AND m.SirketKodu=@company WHERE o.MalzemeId=@id ORDER BY o.Id", ct, ("@id", Int(d, "MalzemeId")));
                var feature = new StringBuilder(); var n = 0;
                foreach (var item in features)
                {
                    // Feature name and value are trimmed and joined. A pair where both are blank
                    // is skipped and does not advance the row counter.
                    var line = (S(item, "Ozellik").Trim() + " " + S(item, "OzellikDeger").Trim()).Trim();
                    if (line.Length == 0) continue;
                    // Rows alternate white and grey by counter parity, and the text is
                    // HTML-encoded before it is appended.
                    feature.Append("<tr><td style=\"padding:2px 6px;background-color:").Append(n++ % 2 == 0 ? "#ffffff" : "#eeeeee").Append(";\">").Append(System.Net.WebUtility.HtmlEncode(line)).Append("</td></tr>");
                }
                // A material with no non-blank features gets an empty string instead of an empty
                // table.
                row[detailColumns[102].Name] = n == 0 ? "" : "<table style=\"width:100%;border-collapse:collapse;font-size:9pt;font-family:Tahoma;\">" + feature + "</table>";
                if (size > QuoteNativeAttachmentBudget)
                    throw new CardRuleException("Teklif görsel/özellik içeriği 20 MB sınırını aşıyor.", StatusCodes.Status409Conflict);
                details.Add(row);
            }
            // Lines are grouped by unit, and then by the same rounded VAT percentage that column
            // 24 uses.
            var groups = graph.Lines.GroupBy(r => S(r, "Brm")).ToArray();
            var taxes = graph.Lines.GroupBy(r => N(r, "Net") == 0 ? 0 : Math.Round(N(r, "Kdv") / (N(r, "Net") / 100), 0)).ToArray();
            // The design has room for six unit pairs and for three VAT rates besides 1, 8 and 18.
            // A quote that needs more is rejected with 409 rather than printed with totals left
            // out.
            if (groups.Length > 6 || taxes.Count(g => g.Key is not (1 or 8 or 18)) > 3)
                throw new CardRuleException("ERP teklif dizaynının birim/KDV matrah alanları bu belgenin tüm toplamlarını karşılamıyor.", StatusCodes.Status409Conflict);
            var totals = new Dictionary<string, object>();
            var totalColumns = catalog.Table(report.DataSet, "DataTableBirimToplamlari", []).Columns;
            // Unit j takes columns 2j and 2j+1, for its name and its summed quantity.
            for (var j = 0; j < groups.Length; j++)
            {
                totals[totalColumns[j * 2].Name] = groups[j].Key; totals[totalColumns[j * 2 + 1].Name] = groups[j].Sum(r => N(r, "Miktar"));
            }
            var taxRow = new Dictionary<string, object>();
            var taxColumns = catalog.Table(report.DataSet, "DataTableKdvMatrah", []).Columns;
            // Rates 1, 8 and 18 have fixed triples at columns 0, 3 and 6. Every other rate takes
            // the next triple from column 9, in group order. For example, rates 18, 10 and 20 fill
            // columns 6–8, 9–11 and 12–14.
            var max = 9;
            foreach (var tax in taxes)
            {
                var i = tax.Key == 1 ? 0 : tax.Key == 8 ? 3 : tax.Key == 18 ? 6 : max;
                if (i == max) max += 3;
                taxRow[taxColumns[i].Name] = tax.Key; taxRow[taxColumns[i + 1].Name] = tax.Sum(r => N(r, "Net")); taxRow[taxColumns[i + 2].Name] = tax.Sum(r => N(r, "Kdv"));
            }
            // The four tables are rebuilt from the catalog with their rows and returned together
            // with the dataset, member and report class of the chosen mode.
            return new ReportDataSnapshot(report.DataSet, report.Member, report.ReportClass,
                [catalog.Table(report.DataSet, "DataTableTeklifBaslik", [header]), catalog.Table(report.DataSet, report.Member, details), catalog.Table(report.DataSet, "DataTableBirimToplamlari", [totals]), catalog.Table(report.DataSet, "DataTableKdvMatrah", [taxRow])]);
        }
        finally { if (t is not null) t.Dispose(); }
    }

    /// <summary>The row of table whose key column is id, or an empty row; shared tables (CariSube) carry no company column.</summary>
    async Task<Dictionary<string, object>> One(SqlTransaction t, string table, string key, int id, bool shared, CancellationToken ct = default) =>
        id <= 0 ? [] : (await Rows(t, $"SELECT TOP(1) * FROM dbo.[{table}] WHERE [{key}]=@id" + (shared ? "" : " AND SirketKodu=@company"), ct, ("@id", id))).FirstOrDefault()?.ToDictionary(p => p.Key, p => p.Value!) ?? [];
    /// <summary>
    /// Int casts whatever N returns for the key to int.
    /// </summary>
    static int Int(IReadOnlyDictionary<string, object?> r, string k) => (int)N(r, k);
    /// <summary>
    /// DBNull becomes null, and so does a missing key, because GetValueOrDefault returns the
    /// default for it.
    /// </summary>
    static object? Value(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is DBNull ? null : r.GetValueOrDefault(k);
    /// <summary>Hands the named fields of r, in order, to set with the column index from offset on.</summary>
    static void Put(IReadOnlyDictionary<string, object?> r, string fields, int offset, Action<int, object?> set) { foreach (var (f, i) in fields.Split(',').Select((f, i) => (f, i))) set(offset + i, Value(r, f)); }

    private async Task<string> SerialOptionHtml(int serial, int material, SqlTransaction t, CancellationToken ct)
    {
        // renders the option answers of the serial selected on a quote line as an HTML table
        if (serial <= 0) return "";
        // The serial must exist for this company and for the line's material. Any other count is
        // treated as an access violation, not as an empty result.
        var owned = await Rows(t, "SELECT Id FROM dbo.MalzemeSeriNumaralari WHERE Id=@id AND SirketKodu=@company AND MalzemeId=@material", ct, ("@id", serial), ("@material", material));
        if (owned.Count != 1) throw new ErpAccessDeniedException();
        // Ordering by category and then by Id keeps each category's answers together, so a
        // category heading is written only when the category changes.
        var rows = await Rows(t,
            "SELECT op.OzellikSoru,op.OzellikSecimi,s.OzellikKategori FROM dbo.MalzemeSeriNumaraOzellikOpsiyon op " +
            "LEFT JOIN dbo.MalzemeOzellikOpsiyonSetleri s ON s.Id=op.OzellikOpsiyonSetId WHERE op.MalzemeSeriNoId=@id ORDER BY s.OzellikKategori,op.Id",
            ct, ("@id", serial));
        // A serial with no option answers gives an empty string rather than an empty table.
        if (rows.Count == 0) return "";
        var html = new StringBuilder("<table style=\"width:100%;max-width:595px;border-collapse:collapse;font-size:9pt;font-family:Tahoma;\">");
        string? last = null;
        foreach (var row in rows)
        {
            var question = S(row, "OzellikSoru");
            var answer = S(row, "OzellikSecimi");
            // Rows whose question and answer are both empty are skipped before a heading is
            // written for them.
            if (question.Length == 0 && answer.Length == 0) continue;
            var category = S(row, "OzellikKategori").Trim();
            // Answers with a blank category are grouped under the heading "Diğer".
            if (category.Length == 0) category = "Diğer";
            if (category != last)
            {
                last = category;
                html.Append("<tr><td colspan=\"3\" style=\"background-color:#e9e9e9;padding:4px 6px;font-weight:bold;\">")
                    .Append(System.Net.WebUtility.HtmlEncode(category)).Append("</td></tr>");
            }
            html.Append("<tr><td style=\"width:46%;padding:2px 6px;vertical-align:top;\">")
                .Append(System.Net.WebUtility.HtmlEncode(question))
                .Append("</td><td style=\"width:8%;padding:2px 0;vertical-align:top;text-align:center;\">:</td><td style=\"width:46%;padding:2px 6px;vertical-align:top;text-align:right;\">")
                .Append(System.Net.WebUtility.HtmlEncode(answer)).Append("</td></tr>");
        }
        return html.Append("</table>").ToString();
    }

    internal async Task<object> Preview(
        QuoteEditorInput input, CancellationToken ct)
    {
        // Prepare is run in a serializable transaction, which is committed before the result is
        // reshaped for the client.
        var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var p = await Prepare(input, t, false, ct);
            await t.CommitAsync(ct);
            var header = new Dictionary<string, object?>(p.Header);
            // Non-admin users do not receive the Maliyet and KarZarar header values.
            if (!context.Admin) { header.Remove("Maliyet"); header.Remove("KarZarar"); }
            return new
            {
                Details = p.Details.Select(row =>
                {
                    var r = new Dictionary<string, object?>(row);
                    // ClientIndex links each prepared row to its input line and its computed
                    // amount line, so those lists must stay in the same order as the indexes.
                    var index = (int)N(row, "ClientIndex");
                    // Brut is replaced by the gross computed for that line, and DisplayPrice is
                    // derived from the input line together with its amounts.
                    r["Brut"] = p.Amounts.Lines[index].Gross;
                    r["DisplayPrice"] = DisplayUnitPrice(p.Input.Lines[index], p.Amounts.Lines[index]);
                    return PriceContractStore.Exact(r);
                }), Header = PriceContractStore.Exact(header), p.Amounts
            };
        }
        finally { if (t is not null) t.Dispose(); }
    }
}
