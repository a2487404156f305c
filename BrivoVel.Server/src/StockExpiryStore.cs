/*
 * Reads stock-expiry data for the active company from the ERP database and hands it to
 * StockExpiryRules for the calculation. Options supplies warehouse and category lists plus today's
 * date for a filter form, and Lookup searches material cards by code or name. Report checks the
 * requested code, stages the matching material ids in a temp table, then loads their movements up
 * to the report date, all inside one serializable transaction. Every material and movement query
 * is narrowed by the caller's access through MaterialService, and Read, Text, Int and Dec turn
 * reader rows into dictionaries and typed values.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StockExpiryStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task<object> Options(CustomerAccess access, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var warehouses = await SqlRowReader.Read(c, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        var categories = await SqlRowReader.Read(c, null, "SELECT Kategorikodu code,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Adi", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        return new
        {
            warehouses,
            categories,
            today = DateOnly.FromDateTime(DateTime.Today)
        };
    }

    /// <summary>
    /// With exact set, only an equal code matches. Otherwise an empty search matches every card in
    /// scope, and any other search matches a substring of the code or the name. TOP(101) fetches
    /// one row past 100 so the caller can see the list was cut: 101 rows give total 101 and limited
    /// true.
    /// </summary>
    internal async Task<object> Lookup(string search, CustomerAccess access, CancellationToken ct, bool exact = false)
    {
        // The length is checked before any connection is opened.
        if (search.Length > 100) throw new ArgumentException("Malzeme araması en fazla 100 karakter olabilir.");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var q = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@search", search);
        // MaterialService.Scope adds its parameters to q and returns a predicate on alias "m", so
        // it has to be called on this same command before it runs.
        q.CommandText = $"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {MaterialService.Scope(q,access,"m")} AND "+(exact? "m.Kodu=@search":"(@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0)")+" ORDER BY m.Kodu,m.MalzemeId";
        var rows=await Read(q,ct);return new {items=rows,total=rows.Count,limited=rows.Count>100};
    }

    internal async Task<StockExpiryResult> Report(StockExpiryFilter f, CustomerAccess access, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // All reads share one Serializable transaction, which is committed only after the
        // calculation succeeds.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await using var q = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        // @code is the trimmed code, and an empty code means no material filter in the insert
        // below.
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@code", f.MaterialCode.Trim());
        var scope=MaterialService.Scope(q,access,"m");
        // A code that is missing or outside the caller's scope gives a 404 here instead of an
        // empty report.
        if(f.MaterialCode.Trim().Length>0){q.CommandText="SELECT COUNT(*) FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Kodu=@code AND "+scope;if(Convert.ToInt32(await q.ExecuteScalarAsync(ct))==0)throw new CardRuleException("Malzeme kodu bulunamadı veya bu malzemeye erişim yetkiniz yok.",404);}
        // The temp table belongs to this connection, so it is created on c inside tx so that the
        // later commands can see it. The primary key rejects duplicate ids.
        await using(var create=new SqlCommand("CREATE TABLE #ExpiryMaterials(MalzemeId int NOT NULL PRIMARY KEY)",c,tx){CommandTimeout=settings.CommandTimeoutSeconds}) await create.ExecuteNonQueryAsync(ct);
        // Each distinct category gets its own parameter, so ["A","B","A"] becomes
        // "IN(@cat0,@cat1)". The lazy Select adds the parameters when string.Join enumerates it,
        // which happens once.
        string categorySql="";if(f.Categories is {Length:>0}){var names=f.Categories.Distinct().Select((v,i)=>{var n="@cat"+i;q.Parameters.AddWithValue(n,v);return n;});categorySql=" AND m.Kategorikodu IN("+string.Join(',',names)+")";}
        // A status of "all" adds no filter, "active" keeps Aktif=1, and any other value keeps
        // Aktif=0. TOP(10001) takes one card past the limit so that overflow can be detected.
        q.CommandText="INSERT INTO #ExpiryMaterials(MalzemeId) SELECT TOP(10001) m.MalzemeId FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu IN(0,1,2,3) AND "+scope+" AND (@code=N'' OR m.Kodu=@code)"+categorySql+(f.MaterialStatus=="all"?"":" AND m.Aktif="+(f.MaterialStatus=="active"?"1":"0"))+"; SELECT m.MalzemeId,m.Kodu,m.Adi,m.Brm1,m.Kategorikodu,(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu ORDER BY k.Adi) KategoriAdi FROM dbo.Malzemeler m JOIN #ExpiryMaterials e ON e.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company ORDER BY m.Kodu,m.MalzemeId";
        var cards=await Read(q,ct);if(cards.Count>10000)throw new CardRuleException("SKT raporu 10.000 malzeme sınırını aşıyor. Filtreleri daraltın; kısmi rapor oluşturulmadı.",409);
        // The material-phase parameters, including the scope and category ones, are cleared before
        // the movement query. @until is 23:59:59 on the filter date, so movements on that day are
        // counted. An empty warehouse means all warehouses.
        q.Parameters.Clear();q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@until",f.Date.ToDateTime(new TimeOnly(23,59,59)));q.Parameters.AddWithValue("@warehouse",f.Warehouse);
        var movementScope=MaterialService.MovementScope(q,access);
        // Movements come sorted by date and then ID, and TOP(250001) again reads one row past the
        // limit.
        q.CommandText="SELECT TOP(250001) h.ID,h.MalzemeId,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Miktar,h.SktTarihi,h.BelgeId,h.IrsaliyeId,h.AmbarKodu,h.No,h.Brm,h.TedarikciLotNo,(SELECT TOP(1) COALESCE(a.Kodu,N'')+N' - '+COALESCE(a.Adi,N'') FROM dbo.Cariler a WHERE a.CariId=h.CariHesapId AND a.SirketKodu=@company) Cari FROM dbo.BelgeDetaylari h JOIN #ExpiryMaterials m ON m.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Tarih<=@until AND (@warehouse=N'' OR h.AmbarKodu=@warehouse) AND "+movementScope+" ORDER BY h.Tarih,h.ID";
        var rows=await Read(q,ct);if(rows.Count>250000)throw new CardRuleException("SKT raporu 250.000 hareket sınırını aşıyor. Filtreleri daraltın; kısmi hesaplama yapılmadı.",409);
        var materials=cards.Select(r=>new StockExpiryMaterial(Int(r,"MalzemeId"),Text(r,"Kodu"),Text(r,"Adi"),Text(r,"Brm1"),Text(r,"Kategorikodu"),Text(r,"KategoriAdi")));
        // A null IrsaliyeId stays null, and SktTarihi is kept only when it is a DateTime.
        var movements=rows.Select(r=>new StockExpiryMovement(Int(r,"ID"),Int(r,"MalzemeId"),Convert.ToDateTime(r["Tarih"]),Int(r,"GirisCikisKodu"),Int(r,"Turu"),Dec(r,"AnaMiktari"),Dec(r,"Miktar"),r.GetValueOrDefault("SktTarihi") as DateTime?,Int(r,"BelgeId"),r.GetValueOrDefault("IrsaliyeId")==null?null:Convert.ToInt32(r.GetValueOrDefault("IrsaliyeId")),Text(r,"AmbarKodu"),Text(r,"No"),Text(r,"Brm"),Text(r,"TedarikciLotNo"),Text(r,"Cari")));
        var result=StockExpiryRules.Calculate(f,materials,movements);
        // If any step above throws, this commit is skipped and disposing tx ends the transaction
        // without committing.
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// DBNull becomes null, and keys ignore case, so Text(r,"kodu") finds "Kodu". Repeated column
    /// names keep the last value.
    /// </summary>
    private static async Task<List<Dictionary<string,object?>>> Read(SqlCommand q,CancellationToken ct){await using var reader=await q.ExecuteReaderAsync(ct);var rows=new List<Dictionary<string,object?>>();while(await reader.ReadAsync(ct)){var row=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);for(var i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);rows.Add(row);}return rows;}
    internal static string Text(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
    /// <summary>
    /// A missing or null value reads as 0. Text gives "" in that case, and Dec gives null.
    /// </summary>
    internal static int Int(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
    internal static decimal? Dec(Dictionary<string,object?> r,string k)=>r.GetValueOrDefault(k)==null?null:Convert.ToDecimal(r.GetValueOrDefault(k));
}
