/*
 * Handles reads and optimistic-concurrency writes of one company's daily exchange-rate rows, plus
 * a read-only expense report over service document lines. The client gets a SHA-256 version of a
 * day's rows from Read and Version, then passes it back to Save or Delete. Those methods take a
 * serializable transaction, re-read the rows under update locks and reject the request with 409 if
 * the version no longer matches. The expense service checks access and validates the filter, then
 * hands off to the store. The store runs a scoped query over the previous and the selected year
 * and maps each row to an ExpenseConsoleLine.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.RateLimiting; using System.Threading.RateLimiting;using System.Text.Json;using System.Data;using System.Data.Common;using System.Security.Cryptography;using System.Text;using System.Net;using Microsoft.Extensions.Caching.Memory;using Microsoft.Extensions.DependencyInjection;using System.Runtime.Versioning;using System.Security.Claims;using System.Text.RegularExpressions;using ExcelDataReader;using ImageMagick;using BrivoVel.Application;using BrivoVel.Contracts;
using Microsoft.AspNetCore.Hosting;using Microsoft.Extensions.Configuration;using Microsoft.Extensions.Options;using Microsoft.Extensions.Hosting;
namespace BrivoVel.Server;


internal sealed record ExchangeRateStartupResult(bool enabled, int saved, string message);

internal sealed class ExchangeRateSourceRules
{
    public ExchangeRateSourceRules(IWebHostEnvironment environment)
    {
    }

    internal void VerifyDelete()
    {
    }
}

internal sealed class ExchangeRateStore
{
    private readonly SqlConnection connection; private readonly string company; private readonly int timeout; private readonly string? scope;
    public ExchangeRateStore(SqlConnection connection, string company, int timeout, string? scope = null) => (this.connection, this.company, this.timeout, this.scope) = (connection, company, timeout, scope);
    /// <summary>
    /// Without a transaction the rows are read with HOLDLOCK only. Inside Save or Delete, UPDLOCK
    /// is added so no other writer can change the day's rows between the version check and the
    /// write. ORDER BY ID keeps the row order, and so the version hash, stable.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(DateTime day, SqlTransaction? tx, CancellationToken ct) => SqlRowReader.Read(connection, tx, "SELECT k.ID id,k.DovizTuru currencyId,d.[MerkezBankasıKodu] code,d.Aciklama name,k.AlisKuru buying,k.SatisKuru selling,k.EfektAlis cashBuying,k.EfektSatis cashSelling,k.GuncellemeZamani updated,k.MerkezBankasiKodu storedCode FROM dbo.DovizKurlari k WITH (" + (tx is null ? "HOLDLOCK" : "UPDLOCK,HOLDLOCK") + ") LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=k.DovizTuru WHERE k.SirketKodu=@company AND k.Tarih=@date ORDER BY k.ID", timeout, ct, ("@company", company), ("@date", day));
    internal Task<List<Dictionary<string, object?>>> Currencies(SqlTransaction? tx, CancellationToken ct) => SqlRowReader.Read(connection, tx, "SELECT DovizTuru id,[MerkezBankasıKodu] code,Aciklama name,KurDovizTuru baseId FROM dbo.Dovizturleri WITH(HOLDLOCK) ORDER BY DovizTuru", timeout, ct);
    /// <summary>
    /// The concurrency token is a hex SHA-256 of company, scope, day and the rows serialized
    /// together. Any changed value, added row or removed row yields a different string.
    /// </summary>
    internal string Version(DateTime day, IEnumerable<Dictionary<string,object?>> rows) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { company, scope, day, rows }))));
    private SqlCommand Command(SqlTransaction? tx, string sql) => new(sql, connection, tx) { CommandTimeout = timeout };
    /// <summary>
    /// Each change is applied in one serializable transaction. If any change fails, the transaction
    /// is disposed without commit, so no partial batch is stored.
    /// </summary>
    internal async Task Save(DateTime day,string version,ExchangeRateChange[] changes,int user,string name,CancellationToken ct)
    {
        // Tek kurallı API sözleşmesi; yarım döviz satırı DOĞRULANMADAN kaydedilmez.
        if(changes is null||changes.Length is < 1 or > 1000||changes.Any(r=>r is null||r.Id<0||r.CurrencyId is < 1 or >32767)||changes.GroupBy(r=>r.CurrencyId).Any(g=>g.Count()>1))throw new ArgumentException("Döviz satırları geçersiz veya yinelenmiş.");
        // The isolation level and the locking read below keep the checked rows from changing
        // before commit.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // A stale version means another user edited the day after the client loaded it, so the
        // whole batch is refused with 409.
        var rows=await Read(day,tx,ct); if(Version(day,rows)!=version)throw new CardRuleException("Bu tarihteki kurlar değişti. Listeyi yenileyip tekrar deneyin.",409);
        var currencies=await Currencies(tx,ct); var schema=await SqlRecordSchema.Read(connection,tx,"DovizKurlari",timeout,ct);
        foreach(var change in changes)
        {
            var currency=currencies.SingleOrDefault(r=>Convert.ToInt32(r["id"])==change.CurrencyId)??throw new ArgumentException("Döviz türü bulunamadı.");
            var matches=rows.Where(r=>Convert.ToInt32(r["currencyId"])==change.CurrencyId).ToArray();
            // Two stored rows for one date and currency would make the target ambiguous, so the
            // save stops rather than pick one.
            if(matches.Length>1)throw new CardRuleException("Aynı tarih ve döviz için birden fazla ERP kaydı var. Önce kayıtları inceleyin.",409);
            // Id 0 means insert and requires that no row exists for the currency. Any other Id
            // must match the single existing row. For example, change Id 12 against a stored row
            // with ID 14 fails with 409.
            if(change.Id==0?matches.Length!=0:matches.Length!=1||Convert.ToInt32(matches[0]["id"])!=change.Id)throw new CardRuleException("Kur kimliği değişti. Listeyi yenileyin.",409);
            var values=new Dictionary<string,decimal?>{["AlisKuru"]=ExchangeRateRules.Value(change.Buying),["SatisKuru"]=ExchangeRateRules.Value(change.Selling),["EfektAlis"]=ExchangeRateRules.Value(change.CashBuying),["EfektSatis"]=ExchangeRateRules.Value(change.CashSelling)};
            // All four rate columns must exist in the table schema as decimal or numeric before
            // any value is written to them.
            foreach(var field in values.Keys)if(!schema.Any(c=>Convert.ToString(c["name"])==field&&Convert.ToString(c["type"])is "decimal" or "numeric"))throw new CardRuleException("Kur kolonunun sayısal tipi doğrulanamadı.",409);
            // The currency id was limited to 1..32767 above, so the cast to short cannot overflow.
            // The central bank code is copied from the currency table, not taken from the client.
            var fields=values.ToDictionary(v=>v.Key,v=>(object?)v.Value);fields["Tarih"]=day;fields["DovizTuru"]=(short)change.CurrencyId;fields["MerkezBankasiKodu"]=currency["code"];fields["GuncellemeZamani"]=DateTime.Now;fields["SirketKodu"]=company;
            SqlRecordSchema.Validate(schema,fields,change.Id==0);
            // Write returns the row's ID, which for an insert is the new one. The log entry is
            // "Ekleme" for inserts and "Düzeltme" for updates.
            var id=await SqlRecordWriter.Write(connection,tx,"DovizKurlari","ID",change.Id,fields,timeout,ct);await Log(tx,id,user,name,change.Id==0?"Ekleme":"Düzeltme",day,ct);
        }
        await tx.CommitAsync(ct);
    }
    internal async Task Delete(DateTime day,string version,int id,int user,string name,CancellationToken ct,Action? verifySource=null)
    {
        // The optional source check runs once before the transaction opens and again after the
        // delete, just before commit.
        verifySource?.Invoke();
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // An ID missing from this company's rows for the day is reported as access denied, not as
        // not-found.
        var rows=await Read(day,tx,ct); if(Version(day,rows)!=version)throw new CardRuleException("Kurlar değişti. Listeyi yenileyin.",409); if(!rows.Any(r=>Convert.ToInt32(r["id"])==id))throw new ErpAccessDeniedException();
        // The DELETE repeats the date and company filter and must affect exactly one row.
        // Otherwise the request fails with 409 and nothing is committed.
        await using var c=Command(tx,"DELETE dbo.DovizKurlari WHERE ID=@id AND Tarih=@date AND SirketKodu=@company");c.Parameters.AddWithValue("@id",id);c.Parameters.AddWithValue("@date",day);c.Parameters.AddWithValue("@company",company);if(await c.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Kur silinemedi.",409);await Log(tx,id,user,name,"Silme",day,ct);verifySource?.Invoke();await tx.CommitAsync(ct);
    }
    /// <summary>
    /// The description carries the operation and the ISO day. The two flags are true only for
    /// "Ekleme" and "Silme" respectively.
    /// </summary>
    private Task Log(SqlTransaction tx,int id,int user,string name,string operation,DateTime day,CancellationToken ct) => ErpBusinessLog.Write(connection,tx,timeout,company,user,name,99,8,id,$"Döviz Kurları · {operation} · {day:yyyy-MM-dd}",operation=="Ekleme",ct,operation=="Silme",null,null,null);
}
internal sealed class ExpenseConsoleService
{
    private readonly AccountingAuditService authorization; private readonly ExpenseConsoleStore store;
    internal const string Notice="Alınan hizmet giderleri · KDV hariç TL · Gider kategorisi ve türü hizmet kartından alınır. Ödemeler ayrıca eklenmez. Geçen yıl aynı şirket veritabanından okunur.";
    public ExpenseConsoleService(AccountingAuditService authorization,ExpenseConsoleStore store) => (this.authorization,this.store)=(authorization,store);
    /// <summary>
    /// "Today" is the calendar date in Istanbul time, so the year, month and report range follow
    /// that zone rather than the server clock.
    /// </summary>
    internal static DateOnly Today=>DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Europe/Istanbul"));
    internal async Task<object> Options(CancellationToken ct)
    {
        // In demo mode no access check is made, and a sample-environment notice replaces the real
        // one.
        if(!authorization.Demo)await authorization.Access("24-3-1",ct,true);
        return new{demo=authorization.Demo,year=Today.Year,month=Today.Month,notice=authorization.Demo?"Örnek ortam · Gerçek ERP gider raporu üretilmez.":Notice};
    }
    internal async Task<object> Read(ExpenseConsoleFilter filter,CancellationToken ct)
    {
        // The filter is validated against today before the access check. Access supplies the
        // company context and the hidden flag that the store uses to scope the query.
        var today=Today;ExpenseConsoleRules.Validate(filter,today);var(context,hidden)=await authorization.Access("24-3-1",ct,true);var lines=await store.Read(filter,today,context,hidden,ct);
        // The category and type lists are distinct and sorted, built from the returned lines so
        // the client can offer them as filters.
        return new{result=ExpenseConsoleRules.Calculate(lines,filter,today),categories=lines.Select(r=>r.Category).Distinct().Order().ToArray(),types=lines.Select(r=>r.Type).Distinct().Order().ToArray(),filter,notice=Notice,today,generated=DateTimeOffset.UtcNow};
    }
    internal static void Map(WebApplication app)
    {
        // Both endpoints pass through AccountingAuditService.Result, which wraps the service call.
        app.MapGet("/api/expense-console/options",(ExpenseConsoleService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.Options(ct)));
        app.MapPost("/api/expense-console",(ExpenseConsoleFilter f,ExpenseConsoleService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.Read(f,ct)));
    }
}
internal sealed class ExpenseConsoleStore
{
    private readonly FormMenu menu;private readonly ErpDatabaseSettings settings;
    /// <summary>
    /// Blank or whitespace categories and types become placeholder labels, and null amounts become
    /// 0, so every line can be grouped and summed. The upper date bound is exclusive.
    /// </summary>
    internal const string Sql="""
SELECT d.ID Id,d.Tarih [Date],d.No Number,m.Kodu ServiceCode,m.Adi Service,
 COALESCE(NULLIF(LTRIM(RTRIM(m.GiderKategorisi)),N''),N'(Kategorisiz)') Category,
 COALESCE(NULLIF(LTRIM(RTRIM(m.GiderTuru)),N''),N'(Tür belirtilmemiş)') Type,
 CAR.Kodu CustomerCode,CAR.Adi Customer,d.Aciklama Description,
 ISNULL(d.Net,0) Net,ISNULL(d.Kdv,0) Tax,ISNULL(d.GenelTutar,0) Gross
FROM dbo.BelgeDetaylari d
JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=d.SirketKodu
JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Cariler CAR ON CAR.CariId=d.CariHesapId AND CAR.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND m.Turu=4 AND ISNULL(m.RaporlardaGizle,0)=0
 AND b.Durumu=0 AND d.Turu=4 AND d.GirisCikisKodu<>0 AND d.Tarih>=@from AND d.Tarih<@until
""";
    public ExpenseConsoleStore(FormMenu menu,ErpDatabaseSettings settings)=>(this.menu,this.settings)=(menu,settings);
    internal async Task<ExpenseConsoleLine[]> Read(ExpenseConsoleFilter filter,DateOnly today,BankContext context,bool hidden,CancellationToken ct)
    {
        // The store opens its own company connection per call and disposes it after the scoped
        // read.
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await ReadScoped(c,filter,today,context,hidden,settings.CommandTimeoutSeconds,ct);
    }
    internal static async Task<ExpenseConsoleLine[]> ReadScoped(SqlConnection c,ExpenseConsoleFilter filter,DateOnly today,BankContext context,bool hidden,int timeout,CancellationToken ct)
    {
        // The rewrite and the read share one read-committed transaction. It is committed only
        // after the rows are fully mapped.
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);var scope=new MobileReportQueryScope(c,tx,context.Company,context.Access,timeout,hidden:hidden);
        // The query scope rewrites the base SQL for the caller's company, access and hidden
        // setting, so the executed text differs from the Sql constant.
        var sql=await scope.Rewrite(Sql,ct);
        // The range starts on 1 January of the year before the selected one. For the current year
        // it ends at midnight after today, so today is included. For other years it ends on 1
        // January of the next year. @__mobileCompany is supplied alongside @company for the
        // rewritten query.
        var rows=await SqlRowReader.Read(c,tx,sql,timeout,ct,("@company",context.Company),("@__mobileCompany",context.Company),("@from",new DateTime(filter.Year-1,1,1)),("@until",filter.Year==today.Year?today.AddDays(1).ToDateTime(TimeOnly.MinValue):new DateTime(filter.Year+1,1,1)));
        var lines=rows.Select(r=>new ExpenseConsoleLine(Convert.ToInt32(r["Id"]),Convert.ToDateTime(r["Date"]),S(r,"Number"),S(r,"ServiceCode"),S(r,"Service"),S(r,"Category"),S(r,"Type"),S(r,"CustomerCode"),S(r,"Customer"),S(r,"Description"),N(r,"Net"),N(r,"Tax"),N(r,"Gross"))).ToArray();
        await tx.CommitAsync(ct);return lines;
    }
    /// <summary>
    /// S returns an empty string for null values. N treats a null value as 0 before converting it
    /// to decimal.
    /// </summary>
    private static string S(Dictionary<string,object?>r,string k)=>Convert.ToString(r[k])??"";private static decimal N(Dictionary<string,object?>r,string k)=>Convert.ToDecimal(r[k]??0m);
}
