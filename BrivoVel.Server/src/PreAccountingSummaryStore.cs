/*
 * Loads one company's pre-accounting tables into a SummarySnapshot inside a single serializable
 * transaction, and shapes rows for output. Read walks the generic properties of SummarySnapshot,
 * queries the table with the same name using the element type's property names as columns, and
 * fills typed lists by reflection. Rows and Enrich turn query results into dictionaries for the
 * caller.
 */
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.TransactionSummary;

namespace BrivoVel.Server;

/// <summary>
/// Hidden 0 adds no hidden filter, 1 keeps only rows that are not hidden, and 2 keeps only hidden
/// rows. Documents false skips the document tables.
/// </summary>
internal sealed record SummaryFilter(DateOnly From, DateOnly To, int Hidden = 0, bool Carry = false, bool Documents = true);

internal sealed class PreAccountingSummaryStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task<SummarySnapshot> Read(SummaryFilter filter, CustomerAccess access, bool canHidden, CancellationToken ct)
    { using SqlConnection c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // @until is midnight after To, and the date filter uses Tarih<@until, so every time on the
        // To day is included.
        var snapshot = new SummarySnapshot { Company = menu.SirketNo }; FinancialReportQuery query = new(c, t, settings.CommandTimeoutSeconds, menu.SirketNo, access, ct, ("@from",filter.From.ToDateTime(TimeOnly.MinValue)),("@until",filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue)));
        foreach (var table in typeof(SummarySnapshot).GetProperties().Where(p=>p.PropertyType.IsGenericType))
        { if (!filter.Documents && table.Name is "CariHareketleri" or "CariHareketFisleri" or "Belgeler" or "CekSenetBordrolari" or "DekontFisleri" or "KrediKartHarcama") continue; Type type=table.PropertyType.GetGenericArguments()[0]; var fields=type.GetProperties();
            // Dovizturleri is read whole, BankaFisleri and CariHareketFisleri are filtered by
            // company rather than by date, and every other table is filtered by the date range.
            bool foreign=table.Name=="Dovizturleri"; bool direct=table.Name is "BankaFisleri" or "CariHareketFisleri"; string where=foreign?"1=1":direct?"h.SirketKodu=@company":"h.Tarih>=@from AND h.Tarih<@until";
            // A NULL GizliBelge counts as not hidden. Without canHidden, a Hidden of 2 leaves no
            // rows.
            if (fields.Any(p=>p.Name=="GizliBelge")) { if(!canHidden)where+=" AND (h.GizliBelge IS NULL OR h.GizliBelge=0)"; if(filter.Hidden is 1 or 2) where+=filter.Hidden==2?" AND h.GizliBelge=1":" AND (h.GizliBelge IS NULL OR h.GizliBelge=0)"; }
            // Keeps only card spending rows whose card still exists in KrediKartlari.
            if(table.Name=="KrediKartHarcama") where+=" AND EXISTS(SELECT 1 FROM KrediKartlari k WHERE k.Id=h.KrediKartId)";
            string cmd=$"SELECT {string.Join(',',fields.Select(p=>"h.["+p.Name+"]"))} FROM {table.Name} h WHERE {where}";
            // BankaFisleri bypasses FinancialReportQuery: it is read from the dbo schema, with
            // @company bound here.
            var rows=table.Name=="BankaFisleri"?await SqlRowReader.Read(c,t,cmd.Replace("FROM "+table.Name,"FROM dbo."+table.Name),settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo)):await query.Read(cmd);
            var list=(System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
            foreach(var r in rows)
            { ct.ThrowIfCancellationRequested(); object o=Activator.CreateInstance(type)!; foreach(var p in fields){ if(r.GetValueOrDefault(p.Name) is { } v) p.SetValue(o,Convert.ChangeType(v,Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType,System.Globalization.CultureInfo.InvariantCulture)); } list.Add(o); }
            // The filled List<T> is wrapped through the generic Queryable.AsQueryable so that it
            // fits the IQueryable property.
            var method=typeof(Queryable).GetMethods().Single(m=>m.Name==nameof(Queryable.AsQueryable)&&m.IsGenericMethod).MakeGenericMethod(type); table.SetValue(snapshot,method.Invoke(null,[list]));
        }
        // Active cash vouchers (Durumu=1) whose ID was not already loaded are appended as stubs
        // carrying only ID, company and status.
        var cash=await SqlRowReader.Read(c,t,"SELECT ID FROM dbo.KasaFisleri WHERE SirketKodu=@company AND Durumu=1",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo)); var loadedCash=snapshot.KasaFisleri.Select(k=>k.ID).ToHashSet(); snapshot.KasaFisleri=snapshot.KasaFisleri.Concat(cash.Where(r=>!loadedCash.Contains(Convert.ToInt32(r["ID"]))).Select(r=>new KasaFisi{ID=Convert.ToInt32(r["ID"]),SirketKodu=menu.SirketNo,Durumu=1})).AsQueryable();
await t.CommitAsync(ct); return snapshot; }
    /// <summary>
    /// Each row becomes a dictionary: DBNull becomes null, decimals become invariant strings, dates
    /// become yyyy-MM-dd, and "id" is the 1-based row index. A column already named "id" makes the
    /// final ToDictionary throw.
    /// </summary>
    internal static object[] Rows(System.Data.DataTable table) => [.. table.Rows.Cast<System.Data.DataRow>().Select((row,i)=>table.Columns.Cast<System.Data.DataColumn>().ToDictionary(c=>c.ColumnName,c=>row[c] is DBNull?null:row[c] is decimal d?d.ToString(System.Globalization.CultureInfo.InvariantCulture):row[c] is DateTime t?t.ToString("yyyy-MM-dd"):row[c]).Append(new("id",i+1)).ToDictionary(x=>x.Key,x=>x.Value))];
}
internal static class PriceContractSelectionReader
{
    internal static async Task Enrich(List<Dictionary<string,object?>> rows, SqlConnection c, SqlTransaction t, string company, bool selling, DateTime date, int timeout, CancellationToken ct)
    { ErpPricingService pricing=new(c,company,timeout); Dictionary<int,(decimal Rate,string Code,string? Error)> rates=[];
        // Each row is replaced by an ordinal-keyed copy. A missing DovizTuru counts as currency 1.
        for(int i=0;i<rows.Count;i++){ Dictionary<string,object?> row=new(rows[i],StringComparer.Ordinal); rows[i]=row; int currency=row.GetValueOrDefault("DovizTuru") is { } raw?Convert.ToInt32(raw):1; (decimal Rate,string Code,string? Error) val;
            // One rate lookup is made per currency, and failures are cached too. Currency 1 or
            // below is TRY at rate 1. An ArgumentException gives rate 0 and keeps its message as
            // the error.
            if(!rates.TryGetValue(currency,out val)){ try{ if(currency<=1) val=(decimal.One,"TRY",null); else { var r=await pricing.Rate(currency,date,selling,ct,1,false,t); val=(r.Item1,r.Item3!,null);} }catch(ArgumentException ex){ val=(0,"Döviz " + currency,ex.Message);} rates[currency]=val; }
            // TryTutari stays null when conversion failed, and a null Fiyat counts as 0.
            // SourceVersion is computed last, over every key except the code and name fields.
            row["id"]=row["Id"];row["code"]=row["MalzemeKodu"];row["name"]=row["MalzemeAdi"];row["DovizMerkezBankasiKodu"]=val.Code;row["Rate"]=val.Rate;row["ConversionError"]=val.Error;row["TryTutari"]=val.Error is null?PriceContractRules.LocalPrice(Convert.ToDecimal(row["Fiyat"]??0),val.Rate):null;row["SourceVersion"]=CardRecordValues.Version(row.Where(p=>p.Key is not("MalzemeKodu"or"MalzemeAdi"or"code"or"name")).ToDictionary(p=>p.Key,p=>p.Value)); }
    }
}
