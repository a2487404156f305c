/*
 * Reads one customer's account movements for a statement, ordered by date and then ID, in one
 * parameterised SQL query. The WHERE clause is built in steps: the department scope for the
 * caller's allowed departments, then any departments chosen in the filter, each checked against
 * that allowed list, then the hidden-document visibility rule. Each row gives the transaction
 * amounts, the currency-side amounts and the reporting-currency amounts. At most 50,000 rows are
 * accepted; a larger result throws instead of returning a partial statement.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class SqlCustomerStatementReader
{
    /// <summary>
    /// SQL CASE expression that turns the movement type code `h.Turu` into a display name. Codes
    /// listed with an empty name, and any unlisted code, fall to an empty string rather than NULL.
    /// </summary>
    private const string TypeNameSql = "CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END";

    internal static async Task<IReadOnlyList<CustomerStatementMovement>> Read(
        SqlConnection c, string company, CustomerStatementFilter filter, IReadOnlyList<string>? allowedDepartments, bool actual, int timeout,
        CancellationToken ct, bool allDates = false)
    {
        // Validation runs before any command or parameter is created, so a filter that fails it
        // never reaches the database.
        CustomerStatementRules.Validate(filter);
        // The command is created outside the try block and disposed in the finally block, so it is
        // released on success, on an access-denied throw and on a query failure.
        var command = new SqlCommand
        {
            Connection = c,
            CommandTimeout = timeout
        };
        try
        {
            // The scope clause for `allowedDepartments` comes first; the selected-department and
            // visibility conditions below are appended to it with AND.
            var departmentSql = CustomerFinancialReader.DepartmentScope(command, allowedDepartments);
            if (filter.Departments is { Length: > 0 })
            {
                // `Select` is lazy, so the access check and the parameter additions only run when
                // `string.Join` enumerates the sequence below. Because duplicates are removed
                // first, the indices stay dense: selected departments A, A, B give `@selected0`
                // and `@selected1`.
                var parameters = filter.Departments.Distinct(StringComparer.Ordinal).Select((d, i) =>
                {
                    // A null allowed list puts no limit on the choice; otherwise any single
                    // department outside that list rejects the whole request.
                    if (allowedDepartments is not null && !allowedDepartments.Contains(d))
                    {
                        throw new ErpAccessDeniedException();
                    }
                    var parameter = "@selected" + i;
                    command.Parameters.AddWithValue(parameter, d);
                    return parameter;
                });
                departmentSql += " AND h.BolumKodu IN (" + string.Join(',', parameters) + ")";
            }
            // With `actual` false, "hidden" matches only rows flagged 1; with `actual` true it
            // also takes rows whose flag is NULL. "normal" always treats NULL as normal, and any
            // other value adds no condition.
            var visibility = filter.Visibility switch
            {
                "hidden" when !actual => " AND h.GizliBelge=1",
                "hidden" => " AND (h.GizliBelge=1 OR h.GizliBelge IS NULL)",
                "normal" => " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)",
                _ => ""
            };
            departmentSql += visibility;
            // `TOP(50001)` fetches one row more than the limit, so that a result of exactly 50,000
            // can be told apart from one that was cut off. With no foreign amount, the currency
            // columns repeat the local debit or credit. Otherwise a debit of 100 with currency
            // type 2 and a foreign amount of 3 gives CurrencyDebit 3 and CurrencyCredit 0. The
            // reporting amount goes to whichever side is positive.
            command.CommandText = $"""
SELECT TOP(50001) h.ID,h.Tarih,h.No,{TypeNameSql} TypeName,h.Aciklama,h.Borc,h.Alacak,
 COALESCE(d.MerkezBankasıKodu,N'') Currency,
 CASE WHEN h.DovizTutar IS NULL THEN h.Borc WHEN h.Borc>0 THEN CASE WHEN h.DovizTuru=1 OR h.DovizTuru IS NULL THEN h.Borc ELSE h.DovizTutar END ELSE 0 END CurrencyDebit,
 CASE WHEN h.DovizTutar IS NULL THEN h.Alacak WHEN h.Alacak>0 THEN CASE WHEN h.DovizTuru=1 OR h.DovizTuru IS NULL THEN h.Alacak ELSE h.DovizTutar END ELSE 0 END CurrencyCredit,
 CASE WHEN h.Borc>0 THEN h.RaporlamaDovizTutar ELSE 0 END ReportDebit,
 CASE WHEN h.Alacak>0 THEN h.RaporlamaDovizTutar ELSE 0 END ReportCredit
FROM dbo.CariHareketleri h LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
WHERE h.SirketKodu=@company AND h.CariId=@customer AND h.Tarih IS NOT NULL AND (@allDates=1 OR h.Tarih<@until) {departmentSql} ORDER BY h.Tarih,h.ID
""";
            // When `allDates` is true the `@until` bound is ignored; the query has no lower date
            // bound in either case.
            command.Parameters.AddWithValue("@allDates", allDates);
            command.Parameters.AddWithValue("@company", company);
            command.Parameters.AddWithValue("@customer", filter.CustomerId);
            // The bound is midnight at the start of the day after `filter.To`, and the comparison
            // is strict, so every time on the `To` day is included and the next day is not.
            command.Parameters.Add("@until", System.Data.SqlDbType.DateTime).Value = filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue);
            var movements = new List<CustomerStatementMovement>();
            await using (SqlDataReader r = await command.ExecuteReaderAsync(ct))
            {
                while (await r.ReadAsync(ct))
                {
                    // Column ordinals follow the SELECT list order, so adding or reordering a
                    // column means changing these indices.
                    movements.Add(new CustomerStatementMovement(r.GetInt32(0), r.GetDateTime(1), S(2), S(3), S(4),
                        D(5), D(6), S(7), D(8), D(9), D(10), D(11)));
                }
                // Local helpers map NULL to an empty string or to 0, so absent currency codes or
                // amounts never reach the movement as null.
                string S(int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? "";
                decimal D(int i) => r.IsDBNull(i) ? 0 : Convert.ToDecimal(r.GetValue(i));
            }
            // Reached only when the 50,001st row exists.
            if (movements.Count > 50000)
            {
                throw new CardRuleException("Ekstre 50.000 hareket sınırını aşıyor; kısmi ekstre hesaplanmadı.");
            }
            return movements;
        }
        finally
        {
            command.Dispose();
        }
    }
}
