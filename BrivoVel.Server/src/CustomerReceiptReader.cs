/*
 * Builds the single-row Table1 data table for a customer movement receipt, then fills in its
 * amount text columns. Read runs one parameterized query over the movement and its joined
 * customer, salesperson and currency rows. It copies the result into column and row lists typed
 * through ReportDataType and appends three empty string columns. AmountWords must run afterwards
 * on that same table: it overwrites those three cells with values from ErpAmountWords built on the
 * configuration. Calling it on a table that does not hold exactly one row throws.
 */
using System.Data.Common;
using System.Threading;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Reads the <c>Table1</c> row of a customer movement receipt.
/// </summary>
internal static class CustomerReceiptReader
{
    /// <summary>
    /// Expects the table produced by Read, because Single throws when the table has zero rows or
    /// several. Missing or null amounts count as 0, so a receipt without a foreign amount still
    /// gets its text cells written, for zero.
    /// </summary>
    internal static void AmountWords(ReportDataTable table, IConfiguration configuration)
    {
        Dictionary<string, object?> row = table.Rows.Single();
        ErpAmountWords words = new(configuration);
        decimal amount = Convert.ToDecimal(row.GetValueOrDefault("Tutar") ?? 0);
        decimal foreignAmount = Convert.ToDecimal(row.GetValueOrDefault("DovizTutar") ?? 0);
        string currency = Convert.ToString(row.GetValueOrDefault("DovizTuruYazi")) ?? "";
        row["TutarYaziile"] = words.Turkish(amount);
        row["TutarYaziileDoviz"] = words.Foreign(foreignAmount, currency);
        // The third value is joined from four pieces: the result for the part before the decimal
        // separator, the currency code, the result for the part after it, and the literal suffix "
        // Cnt".
        row["TutarYaziileDovizTurkce"] = words.Invoke("YaziyaCevirYeniVirguldenOnce", foreignAmount) + " " + currency
            + words.Invoke("YaziyaCevirYeniVirguldenSonra", foreignAmount) + " Cnt";
    }

    /// <summary>
    /// Returns a table with exactly one row or throws. The company code is part of the filter, so
    /// an id that belongs to another company is handled the same way as an id that does not exist.
    /// </summary>
    internal static async Task<ReportDataTable> Read(
        SqlConnection connection,
        SqlTransaction? transaction,
        string company,
        int id,
        int timeout,
        CancellationToken ct)
    {
        using SqlCommand q = new(@"SELECT h.*,COALESCE(p.Kodu,N'') PKodu,COALESCE(p.Adi,N'') PAdi,COALESCE(c.Kodu,N'') CKodu,COALESCE(c.Adi,N'') CAdi,
COALESCE(c.Adres,N'') CAdres,COALESCE(c.Ilce,N'') CIlce,COALESCE(c.Il,N'') CariIl,COALESCE(c.VergiDaire,N'') CVergiDairesi,COALESCE(c.VergiNo,N'') CVergiNo,
COALESCE(d.[MerkezBankasıKodu],N'') DovizTuruYazi,
CAST(CASE WHEN h.Turu=1 THEN 1 ELSE 0 END AS bit) BNakit,CAST(CASE WHEN h.Turu=2 THEN 1 ELSE 0 END AS bit) BKart,CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 3 THEN N'Çek Tahsilat Bordrosu' WHEN 4 THEN N'Senet Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 13 THEN N'Senet İle Ödeme' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' ELSE N'' END TuruSozel,CASE h.HareketModul WHEN 1 THEN N'Malzemeler' WHEN 2 THEN N'Cariler' WHEN 3 THEN N'Faturalar' WHEN 4 THEN N'Kasa' WHEN 5 THEN N'Sipariş' WHEN 6 THEN N'Çek Senet' WHEN 7 THEN N'Banka' WHEN 8 THEN N'Kredi Kartı' WHEN 9 THEN N'Üretim' WHEN 15 THEN N'Mobil Satış' WHEN 16 THEN N'Web Satış' ELSE N'' END HareketModulSozel FROM dbo.CariHareketleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.ID=@id AND h.SirketKodu=@company", connection, transaction)
        { CommandTimeout = timeout };
        // Only the id and the company are bound as parameters; the SQL text itself is fixed.
        // COALESCE on each joined column turns an unmatched LEFT JOIN into empty strings instead
        // of nulls. Turu codes that have no label, including codes not listed, give an empty
        // TuruSozel.
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", company);
        using SqlDataReader reader = await q.ExecuteReaderAsync(ct);
        // Each column's CLR field type is translated by ReportDataType; for example, a bit column
        // such as BNakit arrives as bool and is listed as "boolean".
        List<ReportDataColumn> columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), ReportDataType(reader.GetFieldType(i)))).ToList();
        List<Dictionary<string, object?>> rows = [];
        while (await reader.ReadAsync(ct))
        {
            Dictionary<string, object?> row = new();
            // DBNull is stored as null, so later code can use ?? on missing values, as AmountWords
            // does.
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        // Zero rows (an unknown id or the wrong company) and several rows both end in
        // ErpAccessDeniedException.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // Adding these placeholders makes the three text columns part of the schema before
        // AmountWords writes their real values.
        foreach (string name in new[] { "TutarYaziile", "TutarYaziileDoviz", "TutarYaziileDovizTurkce" })
        {
            columns.Add(new(name, "string"));
            rows[0][name] = "";
        }
        return new ReportDataTable("Table1", columns, rows);
    }

    /// <summary>
    /// Maps a CLR type to the type name stored in ReportDataColumn. Any type not listed, such as
    /// string or Guid, falls back to "string".
    /// </summary>
    internal static string ReportDataType(Type t) =>
        t == typeof(decimal) ? "decimal" :
        t == typeof(int) ? "int" :
        t == typeof(short) ? "short" :
        t == typeof(long) ? "long" :
        t == typeof(DateTime) ? "dateTime" :
        t == typeof(bool) ? "boolean" :
        t == typeof(byte[]) ? "base64Binary" :
        t == typeof(double) ? "double" :
        t == typeof(float) ? "float" :
        "string";
}
