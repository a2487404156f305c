/*
 * Defines the columns and per-document row building for a purchase-invoice VAT report with three
 * modes: deductible, base and official. Row validates the filter, derives one row per document
 * from the document and its lines, and keeps only the keys that Columns gives for the mode. Select
 * passes the same mode's columns, typed as number or text, along with the filter's sort, search
 * and filters to GridRecordQuery.Apply, so both methods depend on one mode-to-column mapping.
 */
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application;

public static class InvoiceTaxReportRules
{
    /// <summary>
    /// Shared by the deductible and official modes; the bool marks amount columns, which Select
    /// types as "number".
    /// </summary>
    public static readonly InvoiceTaxColumn[] Common =
    [
        new("Sira", "Sıra No", false, 85), new("Tarih", "Alış Faturasının Tarihi", false, 170),
        new("Seri", "Alış Faturasının Serisi", false, 170), new("No", "Alış Faturasının Sıra No'su", false, 210),
        new("Cari", "Satıcının Adı - Soyadı / Ünvanı", false, 290),
        new("VergiNo", "Satıcının Vergi Kimlik Numarası / TC Kimlik Numarası", false, 220),
        new("Malzeme", "Alınan Mal ve/veya Hizmetin Cinsi", false, 280),
        new("MiktarBirim", "Alınan Mal ve/veya Hizmetin Miktarı", false, 200),
        new("Net", "Alınan Mal ve/veya Hizmetin KDV Hariç Tutarı", true, 210), new("Kdv", "KDV'si", true, 170)
    ];
    /// <summary>
    /// Also serves as the mode check: Validate and Columns call it only for the exception it throws
    /// on any other mode.
    /// </summary>
    public static string Program(string mode) => mode switch { "deductible" => "13-4-1", "base" => "13-4-2", "official" => "48-004", _ => throw new ArgumentException("Fatura vergi raporu modu geçersiz.") };
    public static string Title(string mode) => mode switch { "deductible" => "İndirilecek KDV Listesi", "base" => "Fatura Matrah Raporu", "official" => "İndirilecek KDV Listesi Resmi", _ => throw new ArgumentException("Fatura vergi raporu modu geçersiz.") };
    public static void Validate(InvoiceTaxFilter f)
    {
        Program(f.Mode);
        // Equal start and end dates are allowed and give a one-day range.
        if (f.From.Year < 1753 || f.From > f.To) throw new ArgumentException("Geçerli bir tarih aralığı seçin.");
    }
    /// <summary>
    /// The end bound is 23:59:59 plus 99 milliseconds on the end date, so it covers that whole day.
    /// </summary>
    public static DateTime End(InvoiceTaxFilter f) => f.To.ToDateTime(new TimeOnly(23, 59, 59, 99));
    public static IReadOnlyList<Dictionary<string, object?>> Select(IEnumerable<Dictionary<string, object?>> rows, InvoiceTaxFilter f) => GridRecordQuery.Apply(rows, Columns(f.Mode).ToDictionary(c => c.Field, c => c.Numeric ? "number" : "text"), f.Sort, f.Descending, f.Search, f.Filters);
    public static InvoiceTaxColumn[] Columns(string mode)
    {
        Program(mode);
        // Base mode has ten fixed columns plus a base and a VAT column for each rate 1, 8, 18, 0,
        // 10 and 20, 22 in all.
        if (mode == "base") return [new("Tarih", "Fatura Tarihi", false, 170), new("No", "Fatura No", false, 210), new("Tur", "Fatura Türü", false, 240), new("Cari", "Cari Hesap Ünvanı", false, 290), new("VergiNo", "Vergi Kimlik Numarası / TC Kimlik Numarası", false, 220), new("Malzeme", "Mal ve/veya Hizmetin Cinsi", false, 280), new("MiktarBirim", "Miktar", false, 170), new("Net", "Kdv Hariç Tutar", true, 170), new("Kdv", "Toplam Kdv", true, 170), new("GenelToplam", "Genel Tutar", true, 170), .. new[] { 1, 8, 18, 0, 10, 20 }.SelectMany(n => new InvoiceTaxColumn[] { new("Matrah" + n, $"Kdv % {n} Matrah", true, 170), new("Kdv" + n, $"Kdv % {n} Tutar", true, 170) })];
        var regional = new InvoiceTaxColumn[] { new("Ggb", "GGB Tescil No'su (Alış İthalat İse)", false, 210), new("Donem", "Belgenin İndirim Hakkının Kullanıldığı KDV Dönemi", false, 200) };
        // Deductible mode adds withholding, description and non-deductible columns, 19 in all.
        if (mode != "official") return [.. Common, .. regional, new("Tevkifat", "Tevkifat", true, 170), new("ToplamTevkifatliKdv", "Toplam Tevkifatlı Kdv", true, 200), new("Aciklama", "Satır Açıklaması", false, 300), new("KkegKdv", "KanuneKabulEdilmeyenKdv", true, 220), new("KkegNet", "KanuneKabulEdilmeyenTutar", true, 220), new("ToplamKdv", "ToplamKdv", true, 170), new("ToplamNet", "ToplamNet", true, 170)];
        // Official mode puts three withholding-based VAT columns before the regional ones, 15 in
        // all.
        var columns = new List<InvoiceTaxColumn>(Common);
        columns.Add(new("Tevkifatsiz", "Tevkifata Tabi Olmayan Ve Bu Dönemde İndirilen Kdv Tutarı", true, 230));
        columns.Add(new("Beyanname2", "2 Nolu Beyannamede Ödenen Kdv Tutarı", true, 220));
        columns.Add(new("Indirilen", "Toplam İndirilen KDV Tutarı", true, 210));
        columns.AddRange(regional);
        return [.. columns];
    }
    public static bool Purchase(int type) => type is >= 1 and <= 5;
    public static string TypeName(int type) => type switch { 1 => "Alım Faturası", 2 => "Müstahsil Makbuzu", 3 => "Toptan Satış İade Faturası", 4 => "Alınan Hizmet Faturası", 5 => "Alınan Serbest Meslek Makbuzu", 6 => "Alım İade faturası", 7 => "Perakende Satış Fişi", 8 => "Toptan Satış Faturası", 9 => "Verilen Hizmet Faturası", 10 => "Kesilen Serbest Meslek Makbuzu", _ => "" };
    /// <summary>
    /// Sixteen characters are kept whole with an empty series; otherwise non-digits and digits are
    /// split, each kept in order, so "A1B2" gives ("AB", "12").
    /// </summary>
    public static (string Series, string Number) Split(string number) => number.Length != 16 ? (new string(number.Where(c => c < '0' || c > '9').ToArray()), new string(number.Where(c => c is >= '0' and <= '9').ToArray())) : ("", number);
    public static Dictionary<string, object?> Row(InvoiceTaxDocument d, IEnumerable<InvoiceTaxLine> source, InvoiceTaxFilter f, int sequence)
    {
        Validate(f);
        var lines = source.ToArray();
        var official = f.Mode == "official";
        var (series, number) = Split(d.Number);
        // Only these lines have 30 percent of their base and VAT cut: visible purchase lines with
        // a base, positive VAT, a non-zero direction and the passenger-expense flag.
        var deductibleLines = lines.Where(l => l.Net is not null && l.Vat is > 0 && !l.Hidden && Purchase(l.Type) && l.Direction is not null and not 0 && l.PassengerExpense).ToArray();
        // A base of 1000 with VAT 200 gives 300 restricted base and 60 restricted VAT.
        var restricted = deductibleLines.Sum(l => (l.Net ?? 0) / 100m * 30m);
        var vatRestricted = deductibleLines.Sum(l => (l.Vat ?? 0) / 100m * 30m);
        decimal? vatName = d.Vat, netName = d.Net;
        if (d.Source == "invoice" && f.Mode != "base")
        {
            var vatGross = d.Vat + (official && d.Withholding > 0 ? d.Withholding ?? 0 : 0);
            // The withholding terms cancel, so with withholding present this is gross VAT minus
            // restricted VAT, otherwise zero; VAT 200, withholding 50 and restricted 60 give 190
            // in official mode and 140 otherwise.
            vatName = d.Withholding is null ? 0m : (vatGross ?? 0) + d.Withholding - vatRestricted - d.Withholding;
            netName = d.Net - restricted;
        }
        var columnKeys = Columns(f.Mode).Select(c => c.Field).ToHashSet(StringComparer.Ordinal);
        // Every column starts as null, and keys written below that are not columns of this mode
        // are dropped on return.
        var row = columnKeys.ToDictionary(c => c, _ => (object?)null);
        row["Sira"] = sequence.ToString(CultureInfo.InvariantCulture);
        row["Tarih"] = d.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        row["Seri"] = series; row["No"] = f.Mode == "base" ? d.Number : number; row["Cari"] = d.Customer;
        row["VergiNo"] = d.TaxNumber; row["Malzeme"] = d.Material;
        // A missing quantity counts as 1, and tr-TR formatting writes it as "1,00".
        row["MiktarBirim"] = (d.Quantity ?? 1).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + d.Unit;
        row["Net"] = netName; row["Kdv"] = vatName; row["Ggb"] = ""; row["Donem"] = d.Date.ToString("yyyyMM", CultureInfo.InvariantCulture);
        if (f.Mode == "base")
        {
            row["Tur"] = TypeName(d.Type); row["GenelToplam"] = d.Total;
            foreach (var n in new[] { 1, 8, 18, 0, 10, 20 }) { row["Matrah" + n] = 0m; row["Kdv" + n] = 0m; }
            foreach (var l in lines.Where(l => l.Type == d.Type))
            {
                // Because "and" binds tighter than "or", only rates 1, 8, 10, 18 and 20 keep their
                // own bucket; null, 0 or a rate of 5 all go to bucket 0.
                var r = l.Rate is >= 0 and <= 20 and 1 or 8 or 10 or 18 or 20 ? (int)l.Rate! : 0;
                if (l.Net is not null) { row["Matrah" + r] = (decimal)row["Matrah" + r]! + l.Net.Value; if (l.Vat is not null) row["Kdv" + r] = (decimal)row["Kdv" + r]! + l.Vat.Value; }
            }
        }
        else if (official) { row["Tevkifatsiz"] = d.Source == "invoice" && d.Withholding > 0 ? vatName - d.Withholding : null; row["Beyanname2"] = d.Source == "invoice" && d.Withholding > 0 ? d.Withholding : null; row["Indirilen"] = vatName; }
        else
        {
            row["Tevkifat"] = d.Source == "invoice" ? d.Withholding : 0m;
            row["ToplamTevkifatliKdv"] = d.Source == "invoice" ? (d.Vat ?? 0) + (d.Withholding ?? 0) : d.Vat;
            row["Aciklama"] = d.Description;
            // The non-deductible amounts are what the cut removed: VAT 200 with a result of 140
            // leaves 60. Non-invoice rows keep these columns null.
            if (d.Source == "invoice") { row["KkegKdv"] = d.Vat - vatName; row["KkegNet"] = d.Net - netName; row["ToplamKdv"] = d.Vat; row["ToplamNet"] = d.Net; }
        }
        return row.Where(p => columnKeys.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
    }
}
