/*
 * Builds a priced, hashed plan for importing orders from uploaded Excel files, XML text or pasted
 * clipboard text, and writes grouped Excel lines into an import pool. Plan parses the source rows
 * for the given mode, resolves each row to a material inside the caller's connection and
 * transaction, and looks up price, payment and status for it. It then groups the lines and hashes
 * them together with a proof list of the database rows and settings it read. Material lookups go
 * through ExcelMaterialCandidates, and rows come from ExcelRows or GalreliaRows, which send file
 * bytes through OrderImportBridge. SavePool is separate: it appends one group's lines to an open
 * pool record or creates a new one.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BrivoVel.Server;

sealed partial class OrderImportService
{
    /// <summary>
    /// Tries four lookups in a fixed order and returns the first non-empty result. Each barcode or
    /// customer-code match is joined back to Malzemeler so that only a material of the same company
    /// can be returned.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> ExcelMaterialCandidates(SqlConnection c, SqlTransaction t, string sourceCode, string company, int customerId, CancellationToken ct)
    {
        // A code that is blank after trimming returns an empty list, so Plan treats the row as not
        // found.
        var code = sourceCode.Trim(); if (code.Length == 0) return [];
        (string, object?)[] args = [("@company", company), ("@code", code), ("@customer", customerId)];
        // Sıra: barkod -> müşteri malzeme kodu -> üretici -> iç kod.
        var rows = await Read(c, t,
            "SELECT m.* FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.SirketKodu=@company AND m.MalzemeId=(SELECT TOP(1) b.MalzemeId FROM dbo.MalzemeBarkodlari b WITH(HOLDLOCK) JOIN dbo.Malzemeler x WITH(HOLDLOCK) ON x.MalzemeId=b.MalzemeId AND x.SirketKodu=@company WHERE b.SirketKodu=@company AND b.Barkod=@code ORDER BY ISNULL(b.Oncelik,1),b.ID)",
            ct, args);
        // Customer codes are matched against either of the two code columns, but only for this
        // customer. The earliest Id wins.
        if (rows.Count == 0) rows = await Read(c, t,
            "SELECT m.* FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.SirketKodu=@company AND m.MalzemeId=(SELECT TOP(1) k.MalzemeId FROM dbo.MalzemeMusteriKodu k WITH(HOLDLOCK) JOIN dbo.Malzemeler x WITH(HOLDLOCK) ON x.MalzemeId=k.MalzemeId AND x.SirketKodu=@company WHERE k.CariHesapId=@customer AND (k.MusteriKodu1=@code OR k.MusteriKodu2=@code) ORDER BY k.Id)",
            ct, args);
        // Manufacturer code and internal code fall back to the lowest MalzemeId when several
        // materials share a code.
        if (rows.Count == 0) rows = await Read(c, t,
            "SELECT TOP(1) * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND UreticiKodu=@code ORDER BY MalzemeId", ct, args);
        if (rows.Count == 0) rows = await Read(c, t,
            "SELECT TOP(1) * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY MalzemeId", ct, args);
        return rows;
    }
    /// <summary>
    /// Builds the plan in this order: checks the customer, parses and edits the rows, then
    /// resolves, prices and gives a status to each row. All reads use HOLDLOCK on the same
    /// transaction.
    /// </summary>
    async Task<OrderImportPlan> Plan(SqlConnection c, SqlTransaction t, string mode, OrderImportCommand input, OrderWriteContext context, CancellationToken ct)
    {
        // Only file- and text-based modes are accepted: Excel modes, pano, continuous and xml3.
        if (!OrderImportRules.IsExcel(mode) && mode is not ("pano" or "continuous" or "xml3")) throw new ArgumentException("Bu mod dosya sipariş aktarımı değildir.");
        var options = input.Options;
        var customerRows = await Read(c, t, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id AND ISNULL(Aktif,1)=1", ct, ("@company", context.Company), ("@id", options.CustomerId));
        // A missing or inactive customer throws the same access exception as a customer the user
        // may not see.
        var customer = customerRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Allowed(customer, context.Access, true)) throw new ErpAccessDeniedException();
        // For every Excel mode except excel3, and for pano and continuous, the warehouse and
        // department must still equal the current import defaults. The defaults are serialized to
        // a JsonElement so their properties can be read.
        if ((OrderImportRules.IsExcel(mode) && mode != "excel3") || mode is "pano" or "continuous")
        {
            var current = JsonSerializer.SerializeToElement<object>(await ImportDefaults(ct));
            if (options.WarehouseId != current.GetProperty("warehouseId").GetInt32() || options.Department != current.GetProperty("department").GetString()) throw new CardRuleException("Kaynak aktarımın ilk depo/bölüm tanımı değişti. Ekranı yeniden açın.");
        }
        // The ini is loaded only for Excel modes other than excel3. Later uses rely on this same
        // condition before using ini!.
        OrderImportIni? ini = OrderImportRules.IsExcel(mode) && mode != "excel3" ? await this.Ini(ct) : null;
        OrderImportRow[] rows = mode == "xml3" ? OrderImportRules.Xml(input.Text) : OrderImportRules.IsExcel(mode) ? mode == "excel3" ? await GalreliaRows(input, ct) : await ExcelRows(mode, input, ini!, ct) : OrderImportRules.Clipboard(input.Text, mode == "continuous");
        rows = EditedRows(mode, rows, input);
        // ToDictionary throws if two edits carry the same row number.
        var edits = (input.Edits ?? []).ToDictionary(x => x.Row);
        // Excel modes driven by the ini must use the customer and salesperson codes named in the
        // ini for that mode, and today's date.
        if (OrderImportRules.IsExcel(mode) && mode != "excel3" && (Text(customer, "Kodu") != ini!.Get("SiparisAktarimdiger_ayar", "tanimli_cari" + OrderImportRules.ExcelMode(mode)) || await SalespersonCode(c, t, options.SalespersonId, ct) != ini.Get("SiparisAktarimdiger_ayar", "tanimli_satici" + OrderImportRules.ExcelMode(mode)) || options.Date.Date != Today)) throw new CardRuleException("Excel aktarımı, ERP’de tanımlı cari/Satış Tems(Plasiyer) ve bugünün tarihiyle kaydedilir. Ayarları kontrol edip yeniden açın.");
        // proof collects values read from the database and from settings that shape the result. It
        // is hashed together with the body and the groups.
        var lines = new List<OrderImportLine>(); List<object> proof = [customer, ini?.Version ?? ""];
        // Keeps a material row from being added to proof more than once when several lines use it.
        HashSet<int> provedMaterials = [];
        if (mode == "excel3") { var (lineCurrency, bodyCurrency) = await GalreliaCurrencies(c, t, context, customer, options.Date, ct); proof.Add(new { Line = lineCurrency, Body = bodyCurrency }); }
        // Pricing preferences are read only when ERP pricing is requested and a preferences
        // service exists. Otherwise the flag falls back to VAT-excluded in the pricing call.
        PreferencesSnapshot? pricingPreferences = options.ErpPrice ? preferences == null ? null : await preferences.Read(ct) : null;
        if (pricingPreferences != null) proof.Add(new { pricingPreferences.Scope, pricingPreferences.Revision, pricingPreferences.Values.SalesPriceVatIncluded });
        foreach (var row in rows)
        {
            edits.TryGetValue(row.Row, out var edit);
            // Material lookup by mode: Excel modes use the four-step candidates. Otherwise an
            // edited MaterialId above zero wins. Pano matches the code as a substring of Kodu.
            // Continuous matches it as a substring of a barcode, and the remaining mode needs an
            // exact barcode. Pano passes the code untrimmed.
            var materials = OrderImportRules.IsExcel(mode) ? await ExcelMaterialCandidates(c, t, row.Code, context.Company, options.CustomerId, ct) : edit?.MaterialId > 0 ? await Read(c, t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id", ct, ("@company", context.Company), ("@id", edit.MaterialId)) : mode == "pano" ? await Read(c, t, "SELECT TOP(1) * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu LIKE N'%'+@code+N'%' ORDER BY MalzemeId", ct, ("@company", context.Company), ("@code", row.Code)) : await Read(c, t, "SELECT m.* FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.SirketKodu=@company AND m.MalzemeId=(SELECT TOP(1) b.MalzemeId FROM dbo.MalzemeBarkodlari b WITH(HOLDLOCK) WHERE b.SirketKodu=@company AND " + (mode == "continuous" ? "CHARINDEX(@code,b.Barkod)>0" : "b.Barkod=@code") + " ORDER BY ISNULL(b.Oncelik,1),b.ID)", ct, ("@company", context.Company), ("@code", row.Code.Trim()));
            // Only the first row is used. The row counts as unusable when there is no material,
            // when access is denied, or when Aktif is the boolean false. A null or non-boolean
            // Aktif counts as active.
            var material = materials.FirstOrDefault(); bool assignable = material == null || !Allowed(material, context.Access, false) || material.GetValueOrDefault("Aktif") is bool active && !active;
            // An unusable row is kept with material id 0 and its own price and discounts, but with
            // no amounts. In xml3, a quantity of zero or less is labelled as skipped instead of
            // not found.
            if (assignable) { lines.Add(new(row, 0, "", "", "", 0, "", "", row.Price, row.Discounts, "", mode == "xml3" && row.Quantity <= 0 ? "Sıfır/negatif miktar · Atlandı" : "Bulunamadı", "", 0, null)); continue; }
            var id = Int(material, "MalzemeId"); if (provedMaterials.Add(id)) proof.Add(material!);
            // The status starts as "Yeni". An excluded category only changes it in the continuous,
            // excel1 and excel4 modes.
            var code = Text(material, "Kodu"); var category = Text(material, "Kategorikodu"); string status = mode is "continuous" or "excel1" or "excel4" && OrderImportRules.Excluded(category, options.ExcludedCategories) ? "Hariç kategori" : "Yeni";
            string branchName = ""; decimal comparisonPrice = default;
            // An ERP quote replaces the row's own price unless ERP pricing is off or the mode is
            // pano.
            var pricing = options.ErpPrice && mode != "pano" ? await new ErpPricingService(c, context.Company, settings.CommandTimeoutSeconds, null).OrderImportQuote(material!, customer, context.CompanyOptions, pricingPreferences?.Values.SalesPriceVatIncluded ?? false, options.Date, t, ct) : row.Price;
            var price = pricing; var discounts = row.Discounts;
            // When payment is taken from the material, an empty OdemeKodu falls back to the
            // option's payment.
            var payment = options.MaterialPayment ? Text(material, "OdemeKodu") : options.Payment; if (options.MaterialPayment && payment == "") payment = options.Payment;
            // In xml3 and excel3 this overrides the payment set above. With conditions, payment is
            // "0" and the discounts come from the order conditions, with negatives raised to 0.
            // Without them, Payment "45" stays "45", and a non-numeric value becomes "0".
            if (mode is "xml3" or "excel3") { payment = options.Conditions ? "0" : (int.TryParse(options.Payment, out var due) ? due : 0).ToString(); if (options.Conditions) discounts = (await new ErpOrderConditions(c, context.Company, settings.CommandTimeoutSeconds, t).Read("sales", options.Date, material!, customer, ct)).Select(v => Math.Max(v, 0)).ToArray(); }
            // An xml3 line counts as already saved only if a type 2 order with this composed
            // number already holds the same material. The branch may match Kodu or Ozelkod1, for
            // this company or with no company, and the lowest CariSubeId wins. A missing branch
            // gives a visible placeholder name.
            if (mode == "xml3") { var number = $"AktXml3-{row.Order}_{row.SourceDate}_{row.Branch}"; if ((await Read(c, t, "SELECT d.ID,d.MalzemeId FROM dbo.Siparisler s WITH(HOLDLOCK) JOIN dbo.SiparisDetaylari d WITH(HOLDLOCK) ON d.SiparisId=s.SiparisId WHERE s.SirketKodu=@company AND s.Turu=2 AND s.BelgeNo=@number AND d.MalzemeId=@material", ct, ("@company", context.Company), ("@number", number), ("@material", id))).Count > 0) status = "Kayıtlı"; var branchRows = await Read(c, t, "SELECT CariSubeId,Adi,Kodu,Ozelkod1 FROM dbo.CariSube WITH(HOLDLOCK) WHERE CariId=@customer AND (Kodu=@branch OR Ozelkod1=@branch) AND (SirketKodu=@company OR ISNULL(SirketKodu,'')='') ORDER BY CariSubeId", ct, ("@customer", options.CustomerId), ("@branch", row.Branch), ("@company", context.Company)); proof.Add(branchRows); branchName = branchRows.Count > 0 ? Text(branchRows[0], "Adi") : "Şube Tanımlı Değil! : ŞubeNo:" + row.Branch; comparisonPrice = await new ErpPricingService(c, context.Company, settings.CommandTimeoutSeconds, null).OrderImportComparison(material!, context.CompanyOptions, Now, t, ct); }
            // Payment comes from the ini's due days for this mode, then from the material, then
            // defaults to "30". Unless pooling is on, any type 2 order with the row's order number
            // marks the line as saved, whatever its material.
            if (OrderImportRules.IsExcel(mode) && mode != "excel3") { var due = ini!.Get("SiparisAktarimdiger_ayar", "tanimli_vade" + OrderImportRules.ExcelMode(mode)); payment = due != "" ? due : Text(material, "OdemeKodu"); if (payment == "") payment = "30"; if (!options.Pool && (await Read(c, t, "SELECT SiparisId FROM dbo.Siparisler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Turu=2 AND BelgeNo=@number", ct, ("@company", context.Company), ("@number", row.Order))).Count > 0) status = "Kayıtlı"; }
            // For excel3, the existing order is looked up under the order number with the Akt3-
            // prefix.
            if (mode == "excel3" && (await Read(c, t, "SELECT SiparisId FROM dbo.Siparisler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Turu=2 AND BelgeNo=@number", ct, ("@company", context.Company), ("@number", "Akt3-" + row.Order))).Count > 0) status = "Kayıtlı";
            // These quantity checks run after the saved checks and replace their status. A
            // zero-quantity excel3 row keeps its status, and only xml3 treats a negative quantity
            // as skipped.
            if (row.Quantity == 0 && mode != "excel3") status = mode == "xml3" ? "Sıfır/negatif miktar · Atlandı" : "Sıfır miktar";
            if (row.Quantity < 0 && mode == "xml3") status = "Sıfır/negatif miktar · Atlandı";
            // Amounts are computed only for "Yeni" lines. Pano passes just the first five
            // discounts.
            var amounts = status == "Yeni" ? OrderImportRules.Amounts(row.Quantity, price, Num(material, "Kdv"), mode == "pano" ? discounts.Take(5) : discounts) : null;
            // An edited description replaces the material name only in xml3.
            lines.Add(new(row, id, code, edit?.Description != null && mode == "xml3" ? edit.Description : Text(material, "Adi"), Text(material, "Brm1"), Num(material, "Kdv"), category, payment, price, discounts, OrderSaveStore.MaterialVersion(material), status, branchName, comparisonPrice, amounts));
        }
        // Groups are built from all lines, including unmatched and skipped ones.
        // OrderImportRules.Groups decides which of them count.
        var body = lines.ToArray(); var groups = OrderImportRules.Groups(mode, body, options);
        return new(body, groups, Hash(new { body, groups, proof }));
    }
    /// <summary>
    /// The line currency is the company's sales default for the date. The body currency uses the
    /// customer's DovizTuru when it is above 0, and otherwise equals the line currency. Both are
    /// validated before they are returned.
    /// </summary>
    async Task<(InvoiceCurrency Line, InvoiceCurrency Body)> GalreliaCurrencies(SqlConnection c, SqlTransaction t, OrderWriteContext context, Dictionary<string, object?> customer, DateTime date, CancellationToken ct)
    {
        var line = await DocumentCurrencyDefaults.Read(c, t, context.Company, context.CompanyOptions, "sales", date, settings.CommandTimeoutSeconds, ct);
        var documentCurrencyId = Int(customer, "DovizTuru");
        var body = documentCurrencyId > 0 ? await DocumentCurrencyDefaults.Read(c, t, context.Company, context.CompanyOptions, "sales", date, settings.CommandTimeoutSeconds, ct, documentCurrencyId) : line;
        InvoiceCurrencyRules.Validate(line); InvoiceCurrencyRules.Validate(body); return (line, body);
    }
    /// <summary>
    /// Parses 1 to 100 Excel files through the bridge. Passing rows.Count lets row numbering carry
    /// on across files.
    /// </summary>
    internal static async Task<OrderImportRow[]> GalreliaRows(OrderImportCommand input, CancellationToken ct)
    {
        if (input.Files == null || input.Files.Length is <= 0 or > 100) throw new ArgumentException("Excel dosyalarını seçin.");
        var rows = new List<OrderImportRow>(); long total = 0;
        foreach (var (file, fileIndex) in input.Files.Select((f, i) => (f, i)))
        {
            var extension = Path.GetExtension(file.Name).ToLowerInvariant();
            // Because of short-circuiting, the running total only grows after the extension and
            // per-file size checks pass. For example, two files of 12,000,000 bytes each reach a
            // total of 24,000,000 on the second file and throw.
            if ((extension is not ".xls" and not ".xlsx") || file.Content.Length > 22000000 || (total += file.Content.Length) > 22000000) throw new ArgumentException("Yalnız XLS/XLSX dosyaları yükleyin; toplam 16 MB sınırı vardır.");
            var result = await OrderImportBridge.Run(new { mode = "sheet", content = file.Content, extension }, ct);
            rows.AddRange(OrderImportRules.GalreliaRows(JsonSerializer.Deserialize<string[][]>(result.GetProperty("rows"))!, fileIndex, rows.Count));
            // The 10,000-row limit is checked after each whole file, so one large file is fully
            // parsed before it is rejected.
            if (rows.Count > 10_000) throw new ArgumentException("Bir aktarımda en fazla 10.000 kalem olabilir.");
        }
        if (rows.Count == 0) throw new ArgumentException("Excel dosyasında aktarılacak kalem bulunamadı.");
        return [.. rows];
    }
    /// <summary>
    /// Excel modes 1, 2 and 4: the ini's Siparisparam section names the store, order and date cells
    /// (A1 form), the first item row and the item columns (kalempar: code, quantity, price and the
    /// discount columns, 1-based). Each file is one order; its rows end at the first empty code.
    /// </summary>
    async Task<OrderImportRow[]> ExcelRows(string mode, OrderImportCommand input, OrderImportIni ini, CancellationToken ct)
    {
        if (input.Files == null || input.Files.Length is <= 0 or > 100) throw new ArgumentException("Excel dosyalarını seçin.");
        var rows = new List<OrderImportRow>(); long total = 0;
        // kalembaslangic is 1-based and must be at least 1. kalempar needs 3 to 9 entries, each a
        // whole number of at least 1.
        if (!int.TryParse(ExcelSetting(ini.Values, mode, "kalembaslangic", "2"), out var first) || first < 1 || ExcelSetting(ini.Values, mode, "kalempar", "1,2,3").Split(',') is not { Length: >= 3 and <= 9 } parts || parts.Any(p => !int.TryParse(p.Trim(), out var n) || n < 1)) throw new ArgumentException("Excel aktarım ayarlarında kalem başlangıcı ve sütunlarını kontrol edin.");
        // Converts to zero-based indexes: "1,2,3,5" becomes [0,1,2,4], where the fourth entry is
        // the first discount column.
        var cols = parts.Select(p => int.Parse(p.Trim()) - 1).ToArray();
        foreach (var (file, fileIndex) in input.Files.Select((f, i) => (f, i)))
        {
            var extension = Path.GetExtension(file.Name).ToLowerInvariant();
            if ((extension is not ".xls" and not ".xlsx") || file.Content.Length > 22000000 || (total += file.Content.Length) > 22000000) throw new ArgumentException("Yalnız XLS/XLSX dosyaları yükleyin; toplam 16 MB sınırı vardır.");
            var sheet = JsonSerializer.Deserialize<string[][]>((await OrderImportBridge.Run(new { mode = "sheet", content = file.Content, extension }, ct)).GetProperty("rows"))!;
            // Store, order number and date are read once per file and copied onto each of its
            // rows.
            string branch = Cell(sheet, ExcelSetting(ini.Values, mode, "magaza", "A1")), order = Cell(sheet, ExcelSetting(ini.Values, mode, "siparisno", "B1")), date = Cell(sheet, ExcelSetting(ini.Values, mode, "tarih", "C1"));
            // Reading stops at the end of the sheet or at the first row whose code cell is blank.
            // Discount positions 3 to 8 that are missing from kalempar are filled with 0, so every
            // row has six discounts.
            for (var r = first - 1; r < sheet.Length && ColumnText(sheet, cols, r, 0).Trim().Length > 0; r++)
                rows.Add(new(rows.Count + 1, fileIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), order, branch, date, ColumnText(sheet, cols, r, 0).Trim(), ColumnNumber(sheet, cols, r, 1), ColumnNumber(sheet, cols, r, 2), [.. Enumerable.Range(3, 6).Select(n => n < cols.Length ? ColumnNumber(sheet, cols, r, n) : 0m)]));
            if (rows.Count > 10_000) throw new ArgumentException("Bir aktarımda en fazla 10.000 kalem olabilir.");
        }
        if (rows.Count == 0) throw new ArgumentException("Excel dosyasında aktarılacak kalem bulunamadı.");
        return [.. rows];
    }
    /// <summary>
    /// Writes one group into the Excel pool, inside the caller's transaction.
    /// </summary>
    async Task<int> SavePool(SqlConnection c, SqlTransaction t, OrderImportGroup group, OrderImportOptions o, OrderWriteContext context, CancellationToken ct, string mode = "excel4")
    {
        // TurKodu is PoolType plus 1 for excel1, and plus 4 for any other mode. PoolType 2 in
        // excel4 gives 6.
        if (o.PoolType is < 0 or > 2) throw new ArgumentException("Havuz türü geçersiz.");
        var customerRows = await Read(c, t, "SELECT Kodu FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", o.CustomerId), ("@company", context.Company));
        // Single throws if the customer does not exist in this company.
        var customer = customerRows.Single(); var salesperson = await SalespersonCode(c, t, o.SalespersonId, ct);
        // Bu kaynak tablosunda şirket alanı yok; aynı cari kodu farklı şirkete aitse havuz sahibi
        // belirlenemez. Yazmaya başlamadan dur.
        if ((await Read(c, t, "SELECT CariId FROM dbo.Cariler WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu<>@company", ct, ("@code", Text(customer, "Kodu")), ("@company", context.Company))).Count > 0) throw new CardRuleException("Sipariş havuzunda şirket alanı yok; cari kodu başka şirkette de var. Şirketi belirsiz havuza kayıt yapılmadı.");
        // Reuses the oldest pool record that has not been transferred, from the last ten days, for
        // the same branch, type, salesperson and customer. UPDLOCK keeps other transactions from
        // claiming it meanwhile.
        var poolRows = await Read(c, t, "SELECT * FROM dbo.ExcelSiparisAktarimHavuzKaydi WITH(UPDLOCK,HOLDLOCK) WHERE Sube=@branch AND TurKodu=@type AND GununTarihi>=@start AND StKodu=@sales AND CariKodu=@customer AND ISNULL(Aktarildi,0)=0 ORDER BY Id", ct, ("@branch", group.Branch), ("@type", o.PoolType + (mode == "excel1" ? 1 : 4)), ("@start", Today.AddDays(-10)), ("@sales", salesperson), ("@customer", Text(customer, "Kodu")));
        int id = poolRows.Count == 0 ? await Write(c, t, "ExcelSiparisAktarimHavuzKaydi", "Id", 0, new() { ["Aciklama"] = group.Branch, ["DosyaAdlari"] = "", ["GununTarihi"] = Today, ["SiparisNolari"] = group.DocumentNumber, ["Sube"] = group.Branch, ["TurKodu"] = o.PoolType + (mode == "excel1" ? 1 : 4), ["Aktarildi"] = false, ["AktarilanNo"] = "", ["StKodu"] = salesperson, ["CariKodu"] = Text(customer, "Kodu") }, ct) : Int(poolRows[0], "Id");
        // On reuse, the document number is appended to the record's order list after a " ,"
        // separator.
        if (poolRows.Count > 0) await Write(c, t, "ExcelSiparisAktarimHavuzKaydi", "Id", id, new() { ["SiparisNolari"] = Text(poolRows[0], "SiparisNolari") + " ," + group.DocumentNumber }, ct);
        // Every line of the group is written as a detail row. The Discounts array must hold at
        // least five entries.
        foreach (var line in group.Lines)
            await Write(c, t, "ExcelSiparisAktarimHavuzDetayi", "Id", 0, new() { ["ExcelSiparisAktarimHavuzKaydiId"] = id, ["GununTarihi"] = Today, ["SiparisNo"] = group.DocumentNumber, ["MalzemeKodu"] = line.Code, ["Miktar"] = line.Source.Quantity, ["BrmFiyat"] = line.Price, ["Vade"] = line.Payment, ["Isk1"] = line.Discounts[0], ["Isk2"] = line.Discounts[1], ["Isk3"] = line.Discounts[2], ["Isk4"] = line.Discounts[3], ["Isk5"] = line.Discounts[4] }, ct);
        return id;
    }
}
