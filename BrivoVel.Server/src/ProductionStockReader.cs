/*
 * Computes production stock figures from movement, work-order and sales-order rows. These cover a
 * unit cost chosen by the policy's UretimMaliyetYontemi value, on-hand quantity, open work-order
 * consumption, reserved sales quantity, entry document numbers still covering stock, and last
 * purchase, entry or sale prices. Each query uses the shared connection, the optional transaction
 * and the given timeout, filters by company, and appends the condition
 * MaterialService.MovementScope returns for access. ProductionPrice falls back through FIFO,
 * SourceLast and the newest entry's unit cost, taking the first positive value.
 */
using BrivoVel.Application;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server;

internal sealed class ProductionStockReader(SqlConnection connection, string company, CustomerAccess access, Dictionary<string, object?>? policy, int timeout, bool sourcePrices = false)
{
    static decimal N(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    static int I(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0, System.Globalization.CultureInfo.InvariantCulture);
    static string S(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    internal async Task<decimal> ProductionPrice(SqlTransaction? t, Dictionary<string, object?> m, string warehouse, DateTime date, string department, CancellationToken ct, bool fifoOnly = false)
    {
        // A missing policy or key gives method 0. Method 1 prefers source prices, method 2
        // delegates to ErpPricingService, and any other value prefers FIFO.
        var method = policy?.GetValueOrDefault("UretimMaliyetYontemi") is { } value ? Convert.ToInt32(value) : 0;
        if (sourcePrices && method == 1)
        {
            var purchase = await SourceLast(t, I(m, "MalzemeId"), "purchase", ct);
            return purchase > 0 ? purchase : await SourceLast(t, I(m, "MalzemeId"), "entry", ct);
        }
        // The date argument only matters on this path.
        if (method == 2) return await new ErpPricingService(connection, company, timeout, t).ProductionPurchase(m, date, ct);
        // The command is created before its text because MovementScope takes it and returns the
        // SQL condition appended below.
        using var q = new SqlCommand("", connection, t) { CommandTimeout = timeout };
        var scope = MaterialService.MovementScope(q, access);
        // Fetching one row over the 250000 limit detects overflow without counting separately.
        // When t is set, UPDLOCK/HOLDLOCK keep the rows and range locked until t ends.
        q.CommandText = "SELECT TOP(250001) h.* FROM dbo.BelgeDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.MalzemeId=@id AND h.SirketKodu=@c AND h.Tarih<=@now AND " + scope + " ORDER BY h.Tarih,h.ID";
        q.Parameters.AddWithValue("@id", I(m, "MalzemeId")); q.Parameters.AddWithValue("@c", company); q.Parameters.AddWithValue("@now", DateTime.Now.Date.AddDays(1).AddSeconds(-1));
        var rows = await MaterialService.Read(q, ct);
        if (rows.Count > 250000) throw new CardRuleException("Üretim fiyatı hareket sınırını aşıyor.", 409, null);
        var movements = rows.Select(r => new MaterialCostMovement(I(r, "ID"), Convert.ToDateTime(r["Tarih"]), I(r, "GirisCikisKodu"), I(r, "Turu"), Q(r, "AnaMiktari"), Q(r, "Net"), Q(r, "YansiyanAntrepoMasraflariNet"), Q(r, "YansiyanAntrepoMasraflariFiyat"), Q(r, "YansiyanGiderlerNet"), Q(r, "YansiyanGiderlerNetFiyat"), Q(r, "YansiyanDisTicaretMasraflari"), Q(r, "YansiyanDisTicaretMasraflariFiyat"), Q(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"), Q(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), S(r, "AmbarKodu"))).ToArray();
        var stock = MaterialMovementCalculations.Calculate(movements, DateTime.Now, warehouse);
        // An empty department keeps every row for FIFO, while stock always uses all movements.
        var fifoIds = rows.Where(r => department == "" || S(r, "BolumKodu") == department).Select(r => I(r, "ID")).ToHashSet();
        var fifo = MaterialMovementCalculations.Calculate(movements.Where(r => fifoIds.Contains((int)r.Id)), DateTime.Now, warehouse).Fifo;
        if (fifoOnly) return fifo;
        // Method 1 without source prices skips FIFO and goes to last purchase. Otherwise a zero or
        // negative FIFO falls through.
        if (method != 1 && fifo > 0) return fifo;
        // This is only reached when method is not 1 and FIFO gave no positive value: the last
        // purchase price is tried first, then the last entry price.
        if (sourcePrices) { var p = await SourceLast(t, I(m, "MalzemeId"), "purchase", ct); return p > 0 ? p : await SourceLast(t, I(m, "MalzemeId"), "entry", ct); }
        if (stock.LastPurchase > 0) return stock.LastPurchase;
        // This is the last resort: the newest entry by date, then ID, priced by UnitCost. With no
        // entries the price is 0.
        var last = movements.Where(r => r.Direction == 1).OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).FirstOrDefault();
        return last is null ? 0 : MaterialMovementCalculations.UnitCost(last);
    }
    /// <summary>
    /// Sums quantity times direction (+1 in, -1 out) up to 23:59:59 of at, or of today. For
    /// example, entries of 10 and 5 and an exit of 4 give 11.
    /// </summary>
    internal async Task<decimal> ProductionStock(SqlTransaction? t,int material,string warehouse,string department,CancellationToken ct,DateTime? at=null){using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,access);q.CommandText="SELECT ISNULL(SUM(h.AnaMiktari*h.GirisCikisKodu),0) n FROM dbo.BelgeDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.AmbarKodu=@w AND h.Tarih<=@now AND (@d='' OR h.BolumKodu=@d) AND "+scope;q.Parameters.AddWithValue("@c",company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@now",(at??DateTime.Now).Date.AddDays(1).AddSeconds(-1));q.Parameters.AddWithValue("@d",department);return N((await MaterialService.Read(q,ct)).Single(),"n");}
    /// <summary>
    /// Counts only orders with Durumu 0 dated within the last 30 days. A missing AnaMiktari falls
    /// back to Miktar times BrmCarpani, with a zero multiplier read as 1 (Miktar 3, multiplier 0
    /// gives 3). A zero or null SarfAmbar uses the header's AmbarId.
    /// </summary>
    internal async Task<decimal> ProductionReserved(SqlTransaction? t,int material,int warehouse,string department,CancellationToken ct){using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,access);q.CommandText="SELECT ISNULL(SUM(COALESCE(d.AnaMiktari,d.Miktar*COALESCE(NULLIF(d.BrmCarpani,0),1))),0) n FROM dbo.UretimIsEmriDetaylari d WITH(HOLDLOCK) JOIN dbo.UretimIsEmirleri h WITH(HOLDLOCK) ON h.IsEmriId=d.IsEmriId WHERE h.SirketKodu=@c AND h.Durumu=0 AND h.Tarih>=@from AND d.MalzemeId=@m AND COALESCE(NULLIF(d.SarfAmbar,0),h.AmbarId)=@w AND (@department='' OR h.BolumKodu=@department) AND "+scope;q.Parameters.AddWithValue("@c",company);q.Parameters.AddWithValue("@from",DateTime.Now.AddDays(-30));q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@department",department);return N((await MaterialService.Read(q,ct)).Single(),"n");}
    /// <summary>
    /// Open quantity per line is ordered minus realised, with realised capped at ordered. Ordered
    /// 10 with realised 12 gives 0; with realised 4 it gives 6.
    /// </summary>
    internal async Task<decimal> ProductionSalesReservations(SqlTransaction? t,int material,string warehouse,CancellationToken ct){using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,access);q.CommandText="SELECT ISNULL(SUM(h.AnaMiktari-CASE WHEN h.GerceklesenAnaMiktar>h.AnaMiktari THEN h.AnaMiktari ELSE h.GerceklesenAnaMiktar END),0) n FROM dbo.SiparisDetaylari h WITH(UPDLOCK,HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.AmbarKodu=@w AND h.RezerveEdilsin=1 AND "+scope;q.Parameters.AddWithValue("@c",company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@w",warehouse);return N((await MaterialService.Read(q,ct)).Single(),"n");}
    /// <summary>
    /// Walks entries newest first, consuming the net balance until it reaches zero. Example: entry
    /// A 5, exit 3, entry B 4, entry C 2 gives a balance of 8. A leaves 3 and B leaves -1, so the
    /// result is "A\nB\n". Each listed number is followed by a newline, and no entries gives an
    /// empty string.
    /// </summary>
    internal async Task<string> ProductionReferences(SqlTransaction? t,int material,string warehouse,string department,CancellationToken ct,DateTime? at=null){using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};q.CommandText="SELECT TOP(250001) h.ID,h.Tarih,h.No,h.AnaMiktari,h.GirisCikisKodu FROM dbo.BelgeDetaylari h WITH(HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND h.Tarih<=@end AND h.AmbarKodu=@w AND (@d='' OR h.BolumKodu=@d) AND "+MaterialService.MovementScope(q,access)+" ORDER BY h.Tarih DESC,h.ID DESC";q.Parameters.AddWithValue("@c",company);q.Parameters.AddWithValue("@m",material);q.Parameters.AddWithValue("@end",(at??DateTime.Now).Date.AddDays(1).AddSeconds(-1));q.Parameters.AddWithValue("@w",warehouse);q.Parameters.AddWithValue("@d",department);var rows=await MaterialService.Read(q,ct);if(rows.Count>250000)throw new CardRuleException("FIFO belge referansları hareket sınırını aşıyor.",409,null);var remaining=rows.Sum(r=>N(r,"AnaMiktari")*I(r,"GirisCikisKodu"));var refs=new List<string>();foreach(var row in rows.Where(r=>I(r,"GirisCikisKodu")==1)){if(remaining<=0)break;refs.Add(S(row,"No"));remaining-=N(row,"AnaMiktari");}return string.Join("\n",refs)+(refs.Count>0?"\n":"");}
    internal async Task<decimal> SourceLast(SqlTransaction? t, int material, string kind, CancellationToken ct)
    {
        // An unknown kind throws before any query runs.
        var filter = kind switch{"purchase"=>"h.GirisCikisKodu=1 AND h.Turu=1","sale"=>"h.GirisCikisKodu=-1 AND h.Turu IN(7,8,9,17,18)","entry"=>"h.GirisCikisKodu=1",_=>throw new ArgumentException("Son fiyat türü geçersiz.")};
        // Non-sale kinds use landed cost: Net plus the reflected Yansiyan cost amounts, minus the
        // reflected price-difference income, divided by quantity. Net 100, costs 10+5+5, income 20
        // and quantity 10 give 10. A zero quantity gives 0.
        var expression=kind=="sale"?"CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE Net/AnaMiktari END":"CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END";
        using var q=new SqlCommand("",connection,t){CommandTimeout=timeout};var scope=MaterialService.MovementScope(q,access);
        q.CommandText=$"SELECT TOP(1) {expression} price FROM dbo.BelgeDetaylari h WITH(HOLDLOCK) WHERE h.SirketKodu=@c AND h.MalzemeId=@m AND {filter} AND {scope} ORDER BY h.Tarih DESC,h.ID DESC";
        // No matching row or a NULL price yields 0.
        q.Parameters.AddWithValue("@c",company);q.Parameters.AddWithValue("@m",material);var value=await q.ExecuteScalarAsync(ct);return value is null or DBNull?0:Convert.ToDecimal(value,System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Unlike N, a missing or null value stays null instead of becoming 0.
    /// </summary>
    internal static decimal? Q(Dictionary<string,object?> r,string key){var v=r.GetValueOrDefault(key);return v is null?null:Convert.ToDecimal(v);}
}
