/*
 * Looks up a currency's buying or selling rate for a date, inside the caller's transaction.
 * Currency codes of 1 or lower, and currencies whose type row has KurDovizTuru 1, get a rate of 1.
 * Other currencies try the exact day first, then the preceding Friday when the date is a weekend
 * day, and otherwise the newest rate within a look-back window. A rate of 0 with no date means no
 * rate was found.
 */
using Microsoft.Data.SqlClient;
using System.Data;
namespace BrivoVel.Server;
internal static class ErpCurrencyRateReader
{
    internal static async Task<ErpCurrencyRate> Read(SqlConnection connection,SqlTransaction transaction,string company,int currency,DateTime date,bool buying,int days,int timeout,CancellationToken ct)
    {
        if(currency <= 1)return new ErpCurrencyRate(1M,null);
        days=Math.Max(days,0);
        // Keeps the later subtractions from throwing near DateTime.MinValue. The margin of two
        // covers the weekend step back of up to two days.
        if(date < DateTime.MinValue.AddDays(days+2))return new ErpCurrencyRate(0,null);
        var rows=await SqlRowReader.Read(connection,transaction,"SELECT KurDovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id",timeout,ct,("@id",currency));
        // No matching row throws ArgumentException, and SingleOrDefault also throws if the code
        // matches more than one row.
        var type=rows.SingleOrDefault() ?? throw new ArgumentException("Döviz türü bulunamadı.");
        // A missing or null KurDovizTuru is read as 0, so only an explicit 1 short-circuits to a
        // rate of 1.
        if(Convert.ToInt32(type.GetValueOrDefault("KurDovizTuru") ?? 0)==1)return new ErpCurrencyRate(1M,null);
        var field=buying?"AlisKuru":"SatisKuru";
        async Task<ErpCurrencyRate?> find(bool range,DateTime value)
        {
            // The column name is spliced in from one of the two literals chosen above. In exact
            // mode the lowest ID wins; in range mode the latest date wins, with ties broken by ID.
            // HOLDLOCK keeps the read rows locked for the transaction.
            await using var command=new SqlCommand($"SELECT TOP(1) Tarih,[{field}] FROM dbo.DovizKurlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND DovizTuru=@id AND Tarih{(range?">=":"=")}@date{(range?" AND Tarih<=@upper":"")} ORDER BY {(range?"Tarih DESC,":"")}ID",connection,transaction){CommandTimeout=timeout};
            command.Parameters.AddWithValue("@company",company);command.Parameters.AddWithValue("@id",currency);command.Parameters.Add("@date",SqlDbType.DateTime2).Value=value;
            // @upper is bound in both modes, but only the range query refers to it.
            command.Parameters.Add("@upper",SqlDbType.DateTime2).Value=date;
            await using var reader=await command.ExecuteReaderAsync(ct);
            // A NULL rate becomes 0, and a NULL date gives no date.
            return await reader.ReadAsync(ct)? new ErpCurrencyRate(reader.IsDBNull(1)?0:Convert.ToDecimal(reader[1]),reader.IsDBNull(0)?null:reader.GetDateTime(0)) : null;
        }
        var exact=await find(false,date.Date);if(exact!=null)return exact;
        // Saturday steps back one day and Sunday two, so Sunday the 12th reads Friday the 10th. If
        // Friday has no rate, the result is zero and the look-back search is skipped.
        if(date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)return await find(false,date.Date.AddDays(date.DayOfWeek==DayOfWeek.Saturday?-1:-2))?? new ErpCurrencyRate(0,null);
        // The newest rate dated on or after the look-back start, and not after the date, wins. For example, days=3 on the
        // 10th searches from the 7th.
        return await find(true,date.AddDays(-days))?? new ErpCurrencyRate(0,null);
    }
}
