/*
 * Builds the monthly ledger period with its three prefixed keys, tells error responses apart,
 * cleans free text and country values, chooses taxpayer labels, and turns a period's ledger lines
 * into a comma-separated file. Csv takes its date range from a LedgerPeriod and runs Clean on the
 * free-text columns. The last line number it returns can be passed back as previousLine so a later
 * call continues the numbering.
 */
using System.Globalization;
using System.Text;

namespace BrivoVel.Application;

public static class ETransformationRules
{
    public static LedgerPeriod Period(int year, int month)
    {
        // Year stops at 9998, and the month at 12, so the DateOnly values below can always be
        // built.
        if (year is < 1 or > 9998 || month is < 1 or > 12) throw new ArgumentException("Geçerli yıl ve ay seçin.");
        // The key is the year in four digits, then the month in two, then the month again in six.
        // For 2024 and 3 that gives 202403000003.
        var key = year.ToString("0000", CultureInfo.InvariantCulture) + month.ToString("00") + month.ToString("000000");
        return new(year, month, "EDF" + key, "YEV" + key, "KEB" + key, new DateOnly(year, month, 1), new DateOnly(year, month, DateTime.DaysInMonth(year, month)));
    }
    public static LedgerPeriod DefaultPeriod(DateOnly today)
    {
        var reportDate = today.AddMonths(-3);
        // This takes the month after the one three months back, which is two months before today's
        // month. Today 2024-05-10 gives 2024-02-10, so the period is 2024/3. Today 2025-03-15
        // gives December 2024, which rolls over to 2025/1.
        return Period(reportDate.Month == 12 ? reportDate.Year + 1 : reportDate.Year, reportDate.Month == 12 ? 1 : reportDate.Month + 1);
    }
    /// <summary>
    /// A null code or description does not throw. The description matches in either spelling, with
    /// or without the Turkish letter.
    /// </summary>
    public static bool ResponseError(string? code, string? description) => code?.Trim() is "1230" or "1170" or "1163" || (description ?? "").ToUpperInvariant().Contains("BAŞARISIZ") || (description ?? "").ToUpperInvariant().Contains("BASARISIZ");
    /// <summary>
    /// Each listed character becomes a space, so the length is kept. Null becomes an empty string.
    /// </summary>
    public static string Clean(string? text) { var value = text ?? ""; foreach (var c in "',!?+%*\\/&:;\r\n") value = value.Replace(c, ' '); return value; }
    /// <summary>
    /// Null, blank and all-dash values such as "---" become null. Any other value comes back
    /// trimmed.
    /// </summary>
    public static string? NullText(string? value) { var text = value?.Trim(); return string.IsNullOrEmpty(text) || text.All(c => c == '-') ? null : text; }
    public static bool TurkishCountry(string? value)
    {
        // Uppercasing with tr-TR turns 'i' into 'İ', which the folding below maps to 'I'.
        // "Türkiye" ends up as "TURKIYE".
        var country = (value ?? "").Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
        foreach (var pair in new[] { ('İ', 'I'), ('Ü', 'U'), ('Ö', 'O'), ('Ş', 'S'), ('Ğ', 'G'), ('Ç', 'C') })
            country = country.Replace(pair.Item1, pair.Item2);
        foreach (var c in " .-/")
            country = country.Replace(c.ToString(), "");
        return country is "TURKIYE" or "TURKEY";
    }
    /// <summary>
    /// When the tax value is not the listed constant, a blank country is never an export. "TR" is
    /// checked here because TurkishCountry does not accept it.
    /// </summary>
    public static bool ExportCustomer(string? country, string? tax) => tax?.Trim() == "2222222222" || (!string.IsNullOrWhiteSpace(country) && !TurkishCountry(country) && !country.Trim().Equals("TR", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Company type 0 selects the national value. Any other type, null included, selects tax, and a
    /// null result becomes an empty string.
    /// </summary>
    public static string TaxpayerTax(int? companyType, string? tax, string? national) => (companyType == 0 ? national : tax) ?? "";
    public static TaxpayerLabelResult Labels(bool registered, string oldPk, string oldGb, string[] pk, string[] gb, string name)
    {
        // A registered taxpayer with several labels keeps the old label and its gb value only if
        // the old label is still among them. No label is picked from the new list.
        if (registered && pk.Length > 1)
        {
            if (pk.Contains(oldPk)) return new(true, oldPk, oldGb, $"{name} Kullanıcısı Etiket Geçerli");
            return new(false, "", "", $"{name} Kullanıcısı Değil - E-arşiv");
        }
        if (pk.Length == 0) return new(false, "", "", $"{name} Kullanıcısı Değil - E-arşiv");
        var label = pk[0];
        // Past the checks above, a registered taxpayer has exactly one label. The old gb value is
        // kept only when that label equals oldPk; otherwise the first gb entry or an empty string
        // is used.
        return new(true, label, registered && label == oldPk ? oldGb : gb.FirstOrDefault() ?? "", registered ? (label == oldPk ? $"{name} Kullanıcısı Etiket Geçerli" : $"{name} Kullanıcısı Etiket Değişmiş!") : (pk.Length > 1 ? $"Yeni {name} Kullanıcısı Birden Fazla Etiket Var" : $"Yeni {name} Kullanıcısı!"));
    }
    public static LedgerCsv Csv(LedgerPeriod period, string tax, IReadOnlyList<LedgerLine> lines, int previousLine, bool checkComment)
    {
        // Comparer ordering puts lines with a null journal number first. rows[0] may therefore be
        // such a line or one whose Status is not 0.
        var rows = lines.OrderBy(l => l.JournalNumber).ThenBy(l => l.Id).ToArray();
        if (rows.Length == 0 || !rows.Any(l => l.Status == 0)) throw new ArgumentException("İlgili dönemde geçerli muhasebe fişi bulunamadı.");
        // Each voucher takes its comment from its lowest-Id line: the line comment, or the entry
        // comment when that is blank.
        var comments = rows.GroupBy(l => l.VoucherId).ToDictionary(g => g.Key, g => { var first = g.OrderBy(l => l.Id).First(); return string.IsNullOrWhiteSpace(first.LineComment) ? first.EntryComment : first.LineComment; });
        var missing = rows.Where(l => l.Status == 0 && string.IsNullOrWhiteSpace(comments[l.VoucherId])).Select(l => l.VoucherNumber).Distinct().ToArray();
        // When checkComment is false, vouchers without a comment are written with "-" instead.
        if (checkComment && missing.Length > 0) throw new ArgumentException("Bu fişlerde açıklama girili değil. E-Defter çekimi durduruldu: " + string.Join(", ", missing));
        if (rows.Any(l => l.Status == 0 && (l.JournalNumber is null || l.AccountCode is null)))
            throw new ArgumentException("Yevmiye numarası veya muhasebe hesabı bulunmayan satırlar var.");
        static string N(decimal? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";
        var text = new StringBuilder("IDENTIFIER,BATCH_ID,PERIOD_COVERED_START,PERIOD_COVERED_END,ENTERED_BY,ENTERED_DATE,ENTRY_COMMENT,TOTAL_DEBIT,TOTAL_CREDIT,ENTRY_NUMBER_COUNTER,PAYMENT_METHOD,DOCUMENT_TYPE,DOCUMENT_TYPE_DESCRIPTION,DOCUMENT_NUMBER,DOCUMENT_REFERENCE,DOCUMENT_DATE,LINE_NUMBER,ACCOUNT_MAIN_ID,ACCOUNT_MAIN_DESCRIPTION,ACCOUNT_SUB_ID,ACOUNT_SUB_DESCRIPTION,AMOUNT,DEBIT_CREDIT_CODE,DETAIL_COMMEN\n");
        // Numbering starts after previousLine, and checked makes an overflow throw. With
        // previousLine 100 and three lines written, first is 101 and the last returned is 103.
        var line = checked(previousLine + 1); var first = line; var entry = 0;
        foreach (var l in rows.Where(l => l.Status == 0))
        {
            var date = l.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Any unlisted type becomes "other", and its description column is then fixed text.
            var type = l.DocumentType switch { 0 => "check", 1 => "invoice", 2 => "order - customer", 3 => "order - vendor", 4 => "voucher", 5 => "shipment", 6 => "receipt", _ => "other" };
            var comment = Clean(string.IsNullOrWhiteSpace(comments[l.VoucherId]) ? "-" : comments[l.VoucherId]);
            // A main account shorter than three characters, null included, is replaced by up to
            // the first three characters of the account code. "120.01.001" gives "120".
            var mainaccount = l.MainAccount ?? ""; if (mainaccount.Length < 3) mainaccount = l.AccountCode[..Math.Min(3, l.AccountCode.Length)];
            // An empty document number becomes "-". A null one stays empty unless the type is
            // "other".
            var doc = Clean(l.DocumentNumber == "" ? "-" : l.DocumentNumber); if (type == "other" && doc == "") doc = "-";
            // Total fills both total columns. The amount is the debit when it is positive,
            // otherwise the credit, and it is marked C when the credit is positive.
            string[] values = [tax, "NULL", period.From.ToString("yyyy-MM-dd"), period.To.ToString("yyyy-MM-dd"), Clean(l.EnteredBy), date, comment, N(l.Total), N(l.Total), l.JournalNumber.ToString()!, Clean(l.PaymentMethod), type, Clean(type == "other" ? "Diğer" : l.DocumentTypeText ?? "Diğer"), doc, l.VoucherNumber, date, line.ToString(CultureInfo.InvariantCulture), mainaccount, Clean(l.MainAccountName), l.AccountCode, Clean(l.AccountName), N(l.Debit is > 0m ? l.Debit : l.Credit), l.Credit is > 0m ? "C" : "D", comment];
            // Clean already removes commas and line breaks from free text. Quoting still covers
            // unclean fields such as the voucher number and account code.
            text.AppendJoin(',', values.Select(v => v != null && v.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)).Append('\n');
            entry = l.JournalNumber!.Value;
            line = checked(line + 1);
        }
        var encoding = new UTF8Encoding(true);
        // The preamble is the UTF-8 byte order mark, placed before the text.
        var bytes = encoding.GetPreamble().Concat(encoding.GetBytes(text.ToString()));
        return new LedgerCsv(bytes.ToArray(), rows[0].JournalNumber.GetValueOrDefault(), entry, first, line - 1);
    }
}
