/*
 * Turns a mode string into its program code, group and defaults. It parses order rows from
 * tab-separated clipboard text, an SIPARISLER XML document or pre-split spreadsheet cells, each
 * capped at 10,000 rows and numbered consecutively. Numbers are read in Turkish format. Groups
 * then cuts imported lines into numbered groups by their source order, branch or key, as the mode
 * demands. Mode comparisons are exact and case-sensitive, so modes should pass through Normalize
 * first.
 */
namespace BrivoVel.Application;

public static class OrderImportRules {
    public static bool IsExcel(string mode) => mode is "excel1" or "excel2" or "excel3" or "excel4";
    public static int ExcelMode(string mode) => mode switch {
        "excel1"=>1,"excel2"=>2,"excel3"=>3,"excel4"=>4,_=>throw new ArgumentException("Excel modu geçersiz.")};
    /// <summary>
    /// Unknown modes throw here, so Program, and ScreenCode with it, doubles as a check that a mode
    /// exists; "lantek" and "lantek-layouts" share one code.
    /// </summary>
    public static string Program(string mode) => mode switch {
        "lantek-new"=>"5-5-6", "lantek" or "lantek-layouts"=>"14-8-1","vp"=>"2-2-7-3","pansis"=>"2-2-7-4","lantek-depot"=>"14-8-3","lantek-tracking"=>"14-8-2","pool"=>"2-2-7-9","excel1"=>"2-2-7-5",
        "excel2"=>"2-2-7-7","excel3"=>"2-2-7-1","rs5"=>"5-5-4","rsproduction"=>"5-5-5","pano"=>"2-2-7-11","continuous"=>"2-2-7-12","excel4"=>"2-2-7-13","settings"=>"2-2-7-10","xml3"=>"2-2-10-2", "rs"=>"14-7-1",
        _=>throw new ArgumentException("Aktarım modu bulunamadı.")};
    /// <summary>The screen a mode opens is named by its program code.</summary>
    public static string ScreenCode(string mode) => Program(mode);
    /// <summary>
    /// The checks run in order, so Excel modes are matched before the prefix tests. The "rs" prefix
    /// covers rs, rs5 and rsproduction, and any unlisted string, valid or not, falls through to
    /// "order"; a null mode throws at StartsWith.
    /// </summary>
    public static string Group(string mode) => IsExcel(mode) ? "excel" : mode.StartsWith("lantek") ? "lantek" : mode.StartsWith("rs") ? "rs" : mode is "vp" or "pansis" ? "invoice" : "order";
    /// <summary>File invoices start as type 8 (FileInvoiceOptions' default); orders as sales orders.</summary>
    public static object DefaultType(string mode) => mode is "vp" or "pansis" ? 8 : "sales";
    /// <summary>
    /// Null becomes an empty string, which Program then rejects and Group maps to "order".
    /// </summary>
    public static string Normalize(string mode) => (mode ?? "").Trim().ToLowerInvariant();
    /// <summary>The first warehouse and department stand for every mode.</summary>
    public static (string Department, int Warehouse) Default(string mode, string department, int warehouse) => (department, warehouse);

    /// <summary>
    /// Uses Turkish number format, where "." groups thousands and "," marks decimals, so "1.234,5"
    /// gives 1234.5; anything unparsable, including an empty string, silently becomes 0.
    /// </summary>
    public static decimal Number(string value) => decimal.TryParse(value, System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out decimal n) ? n : 0;

    /// <summary>
    /// Keeps nonzero values in their order, takes at most count of them and pads with zeros to
    /// exactly count; for example, [0, 5, 0, 10] with count 3 gives [5, 10, 0].
    /// </summary>
    public static decimal[] Compress(IEnumerable<decimal> values, int count) => values.Where(v => v != 0).Take(count).Concat(Enumerable.Repeat(0m, count)).Take(count).ToArray();
    /// <summary>
    /// Discounts compound, each taking its percentage of what remains, and the net is floored at 0.
    /// Example: quantity 2 and price 50 give gross 100; discounts 10 and 20 give 90 then 72, a
    /// discount total of 28; VAT 20 adds 14.4 for a total of 86.4.
    /// </summary>
    public static ImportAmounts Amounts(decimal quantity, decimal price, decimal vat, IEnumerable<decimal> discounts) {
        decimal gross = quantity * price;
        decimal net = gross;
        foreach (decimal discount in discounts) net -= net / 100 * discount;
        net = Math.Max(0, net);
        decimal taxAmount = net / 100 * vat;
        return new(gross, gross - net, net, taxAmount, net + taxAmount);
    }

    public static OrderImportRow[] Clipboard(string text, bool continuous) {
        if (text.Length > 8_000_000) throw new ArgumentException("Pano verisi 8 MB sınırını aşıyor.");
        // Line endings are unified before splitting and empty lines are dropped, so the 10,000 cap
        // and the 1-based row numbers in errors count only non-empty lines.
        var lines = text.Replace("\r\n", "\n").Replace('\r','\n').Split('\n').Where(s => s.Length>0).ToArray();
        if (lines.Length > 10000) throw new ArgumentException("Bir seferde en çok 10.000 satır aktarılabilir.");
        return lines.Select((s, i) => {
            // Continuous rows need at least 16 tab columns and other rows 40; in continuous mode C
            // also strips every "?" from a cell.
            string[] c = s.Split('\t'); if (c.Length < (continuous ? 16 : 40)) throw new ArgumentException($"{i+1}. satırda {(continuous?16:40)} pano sütunu bekleniyor.");
            string C(int n) => n < c.Length ? (continuous ? c[n].Replace("?", "") : c[n]) : "";
            // Continuous column 12 loses its " ₺" suffix and all spaces, then is parsed into the
            // argument slot Xml uses for price. Other rows take that value from column 16 and the
            // barcode from the first space-separated word of column 0.
            string barcode = continuous ? C(5) : C(0).Split(' ')[0]; string date = continuous ? C(12).Replace(" ₺", "").Replace(" ", "").Trim() : C(16);
            // Discount columns are 13–15 for continuous rows and eight scattered columns
            // otherwise; Compress shifts the nonzero ones to the front.
            decimal[] discounts = Compress((continuous ? new[]{13,14,15} : new[]{25,27,29,30,33,36,38,39}).Select(n => Number(C(n))), continuous ? 3 : 8);
            // Only continuous rows fill the three text fields after the barcode, from columns 0, 2
            // and 1. The barcode is passed twice, and quantity comes from column 8 or 11.
            return new OrderImportRow(i+1, barcode, continuous?C(0):"", continuous?C(2):"", continuous?C(1):"", barcode, Number(C(continuous?8:11)), Number(date), discounts, "", 0, "", "", "");
        }).ToArray();
    }

    public static OrderImportRow[] Xml(string text) {
        if (text.Length > 8_000_000) throw new ArgumentException("XML dosyası 8 MB sınırını aşıyor.");
        // DTDs are prohibited and no resolver is set, so a DTD makes loading fail and no external
        // resource is resolved; the reader also caps the document at 8,000,000 characters.
        using var reader = System.Xml.XmlReader.Create(new StringReader(text), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8_000_000 });
        System.Xml.Linq.XDocument doc;
        // Malformed XML, including a forbidden DTD, is rethrown as ArgumentException like the
        // other validation errors here.
        try { doc = System.Xml.Linq.XDocument.Load(reader); } catch (System.Xml.XmlException) { throw new ArgumentException("XML dosyası geçersiz; SIPARISLER/SATIR biçimini kontrol edin."); }
        if (doc.Root?.Name != "SIPARISLER") throw new ArgumentException("XML kökü SIPARISLER olmalıdır.");
        var rows = doc.Root.Elements("SATIR").ToArray(); if (rows.Length is 0 or > 10000) throw new ArgumentException("XML 1–10.000 SATIR içermelidir.");
        // This local Number shadows the class one and omits AllowExponent. It reads MIKTAR in
        // Turkish format, while prices, discounts and GELENMIKTAR go through XmlConvert, which
        // expects invariant XML format such as "12.5".
        static decimal Number(string value) => decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out decimal n) ? n : 0;
        // A missing element yields 0, but one that is present and empty, or not a valid XML
        // decimal, throws with the 1-based row number.
        decimal XNumber(System.Xml.Linq.XElement row, string name, int i) {
            if (row.Element(name)==null) return 0;
            try { return System.Xml.XmlConvert.ToDecimal(X(row, name)); }
            catch (Exception ex) when (ex is FormatException or OverflowException) { throw new ArgumentException($"{i+1}. XML satırında {name} sayısı geçersiz."); }
        }
        string X(System.Xml.Linq.XElement row,string n)=>(string?)row.Element(n)??"";
        return rows.Select((r, i) => {
            string unit=X(r,"BIRIM"); decimal quantity=Number(X(r,"MIKTAR")), price=XNumber(r,"BRUTFIYAT",i);
            // A box quantity such as "2 (24 Adet)" is converted to pieces: the number before "("
            // counts boxes, the number inside counts pieces, and the box price is divided by
            // pieces per box, so price 120 becomes 120 / (24 / 2) = 10 with quantity 24.
            if (unit == "Koli" && X(r, "MIKTAR").Contains('(')) {
                string quantityText=X(r, "MIKTAR");
                int start=quantityText.IndexOf('('), end=quantityText.IndexOf(')');
                // A missing ")" gives an index of -1, which also fails this check.
                if (end <= start) throw new ArgumentException($"{i+1}. satırdaki koli/adet ifadesi geçersiz.");
                decimal boxQuantity=Number(quantityText[..start].Trim());
                quantity=Number(quantityText[(start+1)..end].Replace("Adet","").Trim());
                if (boxQuantity == 0 || quantity == 0) throw new ArgumentException($"{i+1}. satırdaki koli/adet çarpanı sıfır olamaz.");
                price /= quantity / boxQuantity;
                unit="Kl den Çevrim";
            }
            // The six discount slots ISK1–ISK6 are read without compression, and the last argument
            // stays empty.
            return new OrderImportRow(i+1,X(r,"BARKOD"),X(r,"SIPARISNO"),X(r,"SUBE"),X(r,"TARIH"),X(r,"BARKOD"),quantity,price,Enumerable.Range(1,6).Select(n=>XNumber(r,"ISK"+n,i)).ToArray(),unit,XNumber(r,"GELENMIKTAR",i),X(r,"URUNNO"),X(r,"SIRANO"), "");
        }).ToArray();
    }

    /// <summary>
    /// Reads rows until the first one with a blank column 0 and ignores any rows after it. Because
    /// the rows read are contiguous, result.Count equals r, so row numbers start at firstRow + 1,
    /// letting several files continue one numbering; fileIndex fills the second argument.
    /// </summary>
    public static OrderImportRow[] GalreliaRows(string[][] rows, int fileIndex, int firstRow = 0) {
        var result = new List<OrderImportRow>();
        for (int r = 0; r < rows.Length; r++) {
            static string C(string[] row,int c)=>c<row.Length?row[c]:"";
            // Blank cells count as 0, but a non-blank cell that fails tr-TR parsing throws with
            // 1-based row and column numbers, unlike the lenient class-level Number.
            decimal Number(string[] row, int col) => col < row.Length && !string.IsNullOrWhiteSpace(row[col])
                ? decimal.TryParse(row[col],System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent,System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),out decimal n) ? n
                    : throw new ArgumentException($"{r+1}. satırın {col+1}. sütununda geçerli bir sayı girin.") : 0;
            if (string.IsNullOrWhiteSpace(C(rows[r],0))) break;
            if (r >= 10000) throw new ArgumentException("Şablon 3 dosyası en fazla 10.000 kalem içerebilir.");
            if (string.IsNullOrWhiteSpace(C(rows[r],2))) throw new ArgumentException($"{r+1}. satırda sipariş numarası boş.");
            // Column 2 fills both the third and the last argument, and the five discount columns
            // 8–12 get a trailing 0 to match the six slots Xml produces.
            result.Add(new(firstRow + result.Count + 1, fileIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), C(rows[r],2), C(rows[r],1), C(rows[r],0),
                C(rows[r],3), Number(rows[r],6), Number(rows[r],7), Enumerable.Range(8,5).Select(i=>Number(rows[r],i)).Append(0).ToArray(), C(rows[r],5), 0, C(rows[r],4), "", C(rows[r],2)));
        }
        return result.ToArray();
    }

    /// <summary>
    /// A category matches one comma-separated entry after trimming, ignoring case, and a blank
    /// category is never excluded; for example, list "Gıda, Temizlik" with category " temizlik "
    /// returns true.
    /// </summary>
    public static bool Excluded(string category, string excluded) => excluded.Split(',').Select(s=>s.Trim()).Contains(category.Trim(), StringComparer.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(category);
    /// <summary>
    /// Only "Yeni" lines are grouped, and only by adjacency. A new group starts when the order
    /// changes, when the branch changes in xml3, or when an Excel line's key differs from the
    /// group's first line, so non-contiguous lines of one order land in separate groups.
    /// </summary>
    public static OrderImportGroup[] Groups(string mode, OrderImportLine[] lines, OrderImportOptions options) {
        if (options.LineLimit < 1 || options.LineLimit > 500) throw new ArgumentException("Sipariş satır sınırı kaynak ERP gibi 1–500 olmalıdır.");
        var ready = lines.Where(l => l.Status == "Yeni").ToArray();
        // Clipboard mode puts every ready line into one group, ignoring order and branch.
        if (mode == "pano") return ready.Length == 0 ? [] : [new(options.AutoNumber ? "PANO-AKT" : options.DocumentNumber, options.Description, "", ready, 1)];
        var groups = new List<OrderImportGroup>(); List<OrderImportLine> current = [];
        string order = "", branch = "";
        int part = 1;
        void Flush() {
            if (current.Count == 0) return;
            // Flush runs before order and branch are overwritten, so both still describe the group
            // being closed, and xml3 numbers embed the last line's source date. Example:
            // continuous mode, LineLimit 2, AutoNumber on, three lines of order A give "Ex-A" with
            // two lines and "Ex-A-2" with one.
            string number = mode switch { "xml3" => $"AktXml3-{order}_{current[^1].Source.SourceDate}_{branch}", "excel3" => $"Akt3-{order}", _ when IsExcel(mode) => order, _ => (options.AutoNumber ? "Ex-" : "Ex_") + order + (part > 1 ? "-" + part : "")};
            groups.Add(new(number, mode is "xml3" or "excel3" ? branch : IsExcel(mode) ? $"{branch} - {order}" : $"{branch} {order} {options.Description}", branch, current.ToArray(), part));
            current.Clear();
        }
        foreach (var line in ready) {
            bool split = current.Count>0 && (line.Source.Order != order || (mode == "xml3" && line.Source.Branch != branch) || (IsExcel(mode) && line.Source.Key != current[0].Source.Key));
            // Only continuous mode enforces LineLimit. A limit cut keeps the order and increments
            // part, while a real split resets part to 1.
            bool explicitLimit = mode == "continuous" && current.Count >= options.LineLimit;
            if (split || explicitLimit) { Flush(); part = split ? 1 : part + 1; }
            order = line.Source.Order; branch = line.Source.Branch; current.Add(line);
        }
        // This final Flush emits the last open group.
        Flush();
        return groups.ToArray();
    }
}
