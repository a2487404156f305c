/*
 * Reads NCR point-of-sale log text into sale movements and writes customer and product records in
 * the fixed-width layout that NCR expects. Parse walks the header rows that start with H, reads
 * the number of sub-rows each header gives, and builds one NcrMovement from those sub-rows.
 * Amounts and Discount then work out VAT-exclusive prices and the header-level discount from the
 * parsed lines. Customer and Product pad, trim and transliterate their fields so that each record
 * gets its exact column widths.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record NcrMovement(int Index, int Store, int Terminal, int Operator, int Number, string Type, DateTime Date, decimal Total, NcrLine[] Lines, NcrNote[] Notes, string TaxId, string Invoice)
{
    /// <summary>
    /// The parts are joined with no separator, so type "01", location 3, store 12, terminal 4,
    /// operator 7 and number 55 give "P3124755".
    /// </summary>
    public string Key(int location, bool merged = false) => (merged ? "FIT" : Type == "01" ? "P" : Type == "02" ? "FT" : "") + location + Store.ToString(CultureInfo.InvariantCulture) + Terminal + Operator + Number;
}
public sealed record NcrAmounts(decimal Price, decimal Gross, decimal Net, decimal Vat, decimal Total);

public static class NcrPosRules
{
    public static string[] FileNames(DateTime start, DateTime end)
    {
        start = start.Date;
        end = end.Date;
        // A span of at most 366 days allows up to 367 daily files.
        if (end < start || end - start > TimeSpan.FromDays(366)) throw new ArgumentException("Tarih aralığı geçersiz; en fazla 367 gün seçin.");
        // Each name is CON, the last digit of the year, then MMdd, so the day 0305 in a year
        // ending in 4 gives CON40305.log.
        return Enumerable.Range(0, (end - start).Days + 1).Select(i => "CON" + (start.AddDays(i).Year % 10).ToString(CultureInfo.InvariantCulture) + start.AddDays(i).ToString("MMdd", CultureInfo.InvariantCulture) + ".log").ToArray();
    }
    static string Part(string s, int offset, int length) => s.Length >= offset + length ? s.Substring(offset, length) : throw new ArgumentException("NCR kaydı eksik uzunlukta.");
    /// <summary>
    /// Fields are trimmed, then read as whole numbers with an optional sign, so amounts hold
    /// implied cents and callers divide them by 100.
    /// </summary>
    static decimal N(string s, int offset, int length) => decimal.TryParse(Part(s, offset, length).Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : throw new ArgumentException("NCR kaydında geçersiz sayı var.");
    static int I(string s, int offset, int length) => (int)N(s, offset, length);
    public static NcrMovement[] Parse(string text, DateTime today)
    {
        if (text.Length > 16 * 1024 * 1024) throw new ArgumentException("NCR dosyası 16 MB sınırını aşıyor.");
        var lines = text.Replace("\r", "").Split('\n');
        var result = new List<NcrMovement>();
        for (var i = 0; i < lines.Length; i++)
        {
            var row = lines[i];
            if (!row.StartsWith('H')) continue;
            // The count includes the header row itself, so sub-rows run from i+1 to i+count-1.
            var count = I(row, 38, 4);
            if (count < 1 || i + count > lines.Length) throw new ArgumentException("NCR hareketinin alt satır sayısı dosyayla uyuşmuyor.");
            // A header whose status field does not begin with '0' is skipped along with all of its
            // sub-rows.
            if (Part(row, 55, 8)[0] != '0') { i += count - 1; continue; }
            // The century comes from today, so a two-digit year of 24 read in the 2000s becomes
            // 2024.
            var date = new DateTime(today.Year / 100 * 100 + I(row, 26, 2), I(row, 28, 2), I(row, 30, 2), I(row, 32, 2), I(row, 34, 2), I(row, 36, 2));
            var items = new List<NcrLine>(); var notes = new List<NcrNote>(); var payments = 0; var tax = 0; var paid = false;
            var taxId = ""; var customerTaxId = ""; var invoice = "";
            var ready = false; // S precedes every ECR item row and defines the row's tax mode.
            for (var p = i + 1; p < i + count; p++)
            {
                var r = lines[p];
                if (r.Length == 0) throw new ArgumentException("NCR hareketinde boş alt satır var.");
                switch (r[0])
                {
                    case 'S':
                        tax = I(r, 23, 4) / 100; paid = Part(r, 55, 1) == "1"; taxId = Part(r, 8, 13); ready = true;
                        break;
                    case 'E':
                        if (!ready) throw new ArgumentException("NCR ürün satırının S kaydı yok.");
                        // Flag 1 marks a weighed quantity in thousandths. For example, 2500
                        // becomes 2.5, and an amount of 1250 then gives 12.50 / 2.5 = 5.00 per
                        // unit.
                        var qty = N(r, 15, 6) / (N(r, 14, 1) == 1 ? 1000 : 1);
                        items.Add(new NcrLine(Part(r, 49, 20).Trim(), taxId, qty, N(r, 1, 13) / 100 / (qty == 0 ? 1 : qty), tax, paid));
                        break;
                    case 'B': invoice = Part(r, 63, 10); break;
                    // Only the second R row sets the customer tax id; any later R rows are counted
                    // but ignored.
                    case 'R': if (++payments == 2) customerTaxId = Part(r, 1, 12).Trim(); break;
                    case 'D': notes.Add(new NcrNote("discount", "İndirim", N(r, 5, 13) / 100, N(r, 1, 4) / 100)); break;
                    case 'P': notes.Add(new NcrNote("payment", Part(r, 1, 2), N(r, 3, 13) / 100, 0)); break;
                    case 'C': notes.Add(new NcrNote("customer", Part(r, 18, 35).Trim(), 0, 0)); break;
                    // Row letters not listed here are also ignored, because the switch has no
                    // default.
                    case 'F': case 'G' or 'Q': break;
                    // A nested H means the header's count reached into the next movement.
                    case 'H': throw new ArgumentException("NCR alt satır sayısı sonraki hareketi kapsıyor.");
                }
            }
            // The movement takes the tax id from the R row, not from the S row. Index numbers only
            // the movements that are kept, starting at 1.
            result.Add(new NcrMovement(result.Count + 1, I(row, 1, 5), I(row, 6, 3), I(row, 15, 8), I(row, 9, 6), Part(row, 23, 2), date, N(row, 42, 13) / 100, items.ToArray(), notes.ToArray(), customerTaxId, invoice));
            i += count - 1;
        }
        return result.ToArray();
    }

    public static NcrAmounts Amounts(NcrLine line)
    {
        if (line.Quantity == 0 || 1 + line.Vat / 100 == 0)
            throw new ArgumentException("NCR satırı sıfır miktar veya hesaplanamayan KDV içeriyor.");
        // The unit price has VAT taken out: Total 118, quantity 1 and Vat 18 give a price of 100,
        // VAT 18 and a total of 118.
        var price = line.Total / line.Quantity / (1 + line.Vat / 100);
        // Only Gross can be negative, because Net, and the VAT and Total built on it, are clamped
        // at zero.
        return new NcrAmounts(price, price * line.Quantity, Math.Max(0, price * line.Quantity), Math.Max(0, price * line.Quantity) / 100 * line.Vat, Math.Max(0, price * line.Quantity) + Math.Max(0, price * line.Quantity) / 100 * line.Vat);
    }
    public static (decimal Rate, decimal Relief) Discount(IEnumerable<NcrLine> rows, decimal header)
    {
        var active = rows.Where(l => !l.Cancelled).ToArray();
        var total = active.Sum(l => l.Total);
        if (total == 0) throw new ArgumentException("NCR kalem toplamı sıfır; kaynak indirim oranı hesaplanamıyor.");
        var vat = active.Sum(l => l.Total / (1 + l.Vat / 100) / 100 * l.Vat);
        // The rate is the percentage by which the header falls below the item sum: 200 against 180
        // gives 10.
        var rate = ((header / total * 100) - 100) * -1;
        // Relief applies the rate to the VAT-free sum: items of 236 that hold 36 of VAT, at a rate
        // of 10, give 20.
        return (rate, (total - vat) / 100 * rate);
    }
    static string Left(string s, int n) => s.PadRight(n)[..n];
    /// <summary>
    /// The value is zero-padded on the left, and when it is longer than n only its last n
    /// characters are kept.
    /// </summary>
    static string Right(string s, int n) => s.PadLeft(n, '0')[^n..];
    public static string Transliterate(string text)
    {
        // Turkish casing turns i into İ, which the next step then maps to I.
        text = text.ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
        foreach (var p in new[] { ('İ','I'),('Ö','O'),('Ü','U'),('Ş','S'),('Ğ','G'),('Ç','C') }) text = text.Replace(p.Item1, p.Item2);
        foreach (var c in ":;/\\?[}{" ) text = text.Replace(c, ' ');
        return text;
    }
    /// <summary>
    /// The A record repeats the first 25 address characters after the full 35-character address
    /// field.
    /// </summary>
    public static string[] Customer(string code, string name, string address, string phone, string office, string tax) =>
        new[] { "A" + Transliterate(Right(code,16)+Left(name,40)+Left(address,35)+Left(address,25)+new string(' ',9)+Left(phone,22)), "B                    0000000000000000000001012000" + Transliterate(Left(office,20) + Left(tax,20)) + "00000000000000000                                          " };
    public static string[] Product(string code, string name, string barcode, decimal price, decimal vat, string weightPrefix)
    {
        if (price <= 0) throw new ArgumentException("Ürün fiyatı eksik.");
        // The VAT-inclusive price is rounded and written as cents in 12 digits: 10 at 20% gives
        // 000000001200.
        var cents = Right((Math.Round(price + price / 100 * vat, 2) * 100).ToString("0", CultureInfo.InvariantCulture), 12);
        var a = "10" + Left(code,20) + Left(name,20) + "0" + barcode + "0" + new string('0',20) + "0" + new string('0',20) + new string('0',43);
        // VAT rates 1, 10 and 20 get codes 02, 03 and 04, and any other rate gets 01. The weight
        // flag is set when the barcode is 13 zeros followed by weightPrefix.
        var b = "2" + Left(name,50) + cents + cents + new string('0',32) + "1111000100010001" + (vat == 1 ? "02" : vat == 10 ? "03" : vat == 20 ? "04" : "01") + (barcode.StartsWith(new string('0',13)+weightPrefix, StringComparison.Ordinal) ? "1" : "0") + new string('0',22);
        // Record b always comes to 148 characters, and record a reaches 148 only when the barcode
        // is exactly 20 characters long.
        return a.Length == 148 && b.Length == 148 ? new[] { a, b } : throw new ArgumentException("Ürün kodu/barkodu NCR 148 karakter biçimine uymuyor.");
    }
}
