/*
 * Serves read-only report, lookup and filter-option data from the company SQL Server database.
 * Each instance method opens its own connection from the menu, then hands off to a static method
 * that works on an open connection. Report runs the SQL chosen by RaporKodu inside one
 * serializable transaction. Scope rewrites that SQL so named tables read from access-filtered
 * CTEs. For stock reports, Fifo then recomputes prices from movement rows, and the rows, totals
 * and column metadata are shaped into an anonymous object. Table and Rows turn a reader into a
 * DataTable and then into per-row dictionaries.
 */
#pragma warning disable CS1591
using System.Data;
using System.Net.Mail;
using System.Security.Claims;
using System.Xml;
using System.Xml.Linq;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Newtonsoft.Json;
using BrivoVel.Application;
using BrivoVel.Server.Nostalgic;

namespace BrivoVel.Server;
internal sealed class NostalgicReportStore
{
    private readonly FormMenu _menu;
    /// <summary>
    /// Only CommandTimeoutSeconds is read from these settings; it is applied to every command.
    /// </summary>
    private readonly ErpDatabaseSettings _settings;
    public NostalgicReportStore(FormMenu menu, ErpDatabaseSettings settings) { _menu = menu; _settings = settings; }
    internal async Task<object?> Lookup(string kind, string? search, CustomerAccess access, CancellationToken ct)
    {
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await ReadLookup(c, _menu.SirketNo, _settings.CommandTimeoutSeconds, kind, search, access, ct);
    }
    /// <summary>
    /// Only "customers" gets its own reader; any other kind, unknown ones included, runs the
    /// material query.
    /// </summary>
    internal static async Task<object?> ReadLookup(SqlConnection c, string company, int timeout, string kind, string? search, CustomerAccess access, CancellationToken ct)
    {
        if (kind == "customers") { var customers = await CustomerLookupReader.Read(c, company, access, search, timeout, ct); return new { data = customers }; }
        using var q = new SqlCommand { Connection = c, CommandTimeout = timeout };
        // An empty search makes @search=N'' true, so the first 100 materials by Kodu are returned;
        // otherwise CHARINDEX matches the text anywhere in Kodu or Adi.
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@search", search ?? "");
        // MaterialService.Scope gets q as well as the alias and returns a condition that is
        // spliced into the WHERE clause; ordering by MalzemeId after Kodu keeps ties in a fixed
        // order.
        q.CommandText = "SELECT TOP(100) m.MalzemeId id,m.Kodu code,m.Adi name,"+MaterialLookupPresentation.Columns("m")+" FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu IN(0,1,2,3) AND "+MaterialService.Scope(q,access,"m")+" AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0) ORDER BY m.Kodu,m.MalzemeId";
        var t = await Table(q, ct); return new { data = Rows(t) };
    }
    /// <summary>
    /// For the two CARI reports, CariListeTuru 2 picks the Ozet builder and any other value picks
    /// the Detay builder; an unlisted RaporKodu throws ArgumentException.
    /// </summary>
    internal static SqlCommand Command(NostaljikRaporFiltreDegerleri f, string company)
        => f.RaporKodu switch { "MALZEME_DEGER" => ValuationCommand(f,company), "STOK_DURUM" => NostaljikStokDurumSql.KomutOlustur(f, company), "MALZEME_LISTESI" => NostaljikMalzemeListesiSql.KomutOlustur(f, company), "SATIS_HAREKETSIZ_MALZEME" => NostaljikSatisHareketsizMalzemeSql.KomutOlustur(f, company), "MALZEME_TOPLAMLAR" => NostaljikMalzemeToplamlarSql.KomutOlustur(f, company), "SATIS_HAREKET" => NostaljikSatisHareketleriSql.KomutOlustur(f, company), "ALIS_HAREKET" => NostaljikAlisHareketleriSql.KomutOlustur(f, company), "MALZEME_AYRINTILI_SATIS" => NostaljikMalzemeAyrintiliSatisSql.KomutOlustur(f, company), "MALZEME_AY_DAGILIM" => NostaljikMalzemeAyDagilimSql.KomutOlustur(f, company), "PLASIYER_SATIS_DAGILIM" => NostaljikPlasiyerSatisDagilimSql.KomutOlustur(f, company), "PLASIYER_AY_DAGILIM" => NostaljikPlasiyerAyDagilimSql.KomutOlustur(f, company), "CARI_AYRINTILI_SATIS" => f.CariListeTuru == 2 ? NostaljikCariAyrintiliSatisSql.OzetKomutOlustur(f, company) : NostaljikCariAyrintiliSatisSql.DetayKomutOlustur(f, company), "CARI_AYRINTILI_ALIM" => f.CariListeTuru == 2 ? NostaljikCariAyrintiliAlimSql.OzetKomutOlustur(f, company) : NostaljikCariAyrintiliAlimSql.DetayKomutOlustur(f, company), _ => throw new ArgumentException("Tanımsız rapor modu.") };
    private static SqlCommand ValuationCommand(NostaljikRaporFiltreDegerleri f, string company)
    {
        var q = NostaljikStokDurumSql.KomutOlustur(f, company);
        // Reuses the stock SQL and adds Brm and ValuationTaxRate after MalzemeId; this exact text
        // must appear, or Replace changes nothing and Valuation fails reading those columns.
        q.CommandText = q.CommandText.Replace("m.MalzemeId AS [MalzemeId],","m.MalzemeId AS [MalzemeId], m.Brm1 AS [Brm], ISNULL(m.Kdv,0) AS [ValuationTaxRate],");
        return q;
    }
    internal static void Scope(SqlCommand q, CustomerAccess access)
    {
        var material = MaterialService.Scope(q, access, "x"); var movement=MaterialService.MovementScope(q,access);
        q.Parameters.Add("@nrHidden",SqlDbType.Xml).Value=SqlXmlList.Serialize(access.HiddenTypes).Xml;
        // With unrestricted access Cariler gets no type filter; otherwise rows whose Turu is in
        // HiddenTypes are excluded.
        var ct1 = access.Unrestricted ? "1=1" : "x.Turu NOT IN(SELECT CONVERT(smallint,value) FROM "+SqlXmlList.Rows("@nrHidden")+")";
        var tables = new Dictionary<string,string>{["Malzemeler"]="SELECT x.* FROM dbo.Malzemeler x WHERE x.SirketKodu=@SirketKodu AND "+material,["Cariler"]="SELECT x.* FROM dbo.Cariler x WHERE x.SirketKodu=@SirketKodu AND "+material+" AND "+ct1,["BelgeDetaylari"]="SELECT h.* FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@SirketKodu AND "+movement,["Belgeler"]="SELECT x.* FROM dbo.Belgeler x WHERE x.SirketKodu=@SirketKodu AND "+material,["MalzemeFisleri"]="SELECT x.* FROM dbo.MalzemeFisleri x WHERE x.SirketKodu=@SirketKodu AND "+material};
        // These tables are filtered by company only.
        foreach(var table in new[]{ "Fiyatlar","MalzemeBarkodlari","Plasiyer","CariGruplari","CariBolgeTanimlari","CariAltBolgeTanimlari" })
            tables[table]="SELECT x.* FROM dbo."+table+" x WHERE x.SirketKodu=@SirketKodu";
        var source = q.CommandText;
        // The match is case-insensitive and needs the bare name right after FROM or JOIN, so "join
        // Belgeler b" becomes "join nr_Belgeler b", while "FROM dbo.Belgeler" does not match.
        foreach(var table in tables.Keys)
            source = System.Text.RegularExpressions.Regex.Replace(source, @"\b(FROM|JOIN)\s+"+table+@"\b", m=>m.Groups[1].Value+" nr_"+table, System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        // The leading ';' ends the materialize script, because a WITH clause must start its own
        // statement.
        q.CommandText = SqlXmlList.Materialize("@nrHidden")+";WITH "+string.Join(",\n",tables.Select(d=>"nr_"+d.Key+" AS ("+d.Value+")"))+"\n"+source;
    }
    internal async Task<object?> Options(CustomerAccess access, CancellationToken ct)
    {
        using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await ReadOptions(c,_menu.SirketNo,_settings.CommandTimeoutSeconds,access,ct);
    }
    internal static async Task<object?> ReadOptions(SqlConnection c,string company,int timeout,CustomerAccess access,CancellationToken ct)
    {
        // The Plasiyer query goes through Scope, so its bare "FROM Plasiyer" is rewritten to read
        // nr_Plasiyer.
        async Task<List<Dictionary<string,object?>>> ScopedRows(string sql){using var q=new SqlCommand(sql,c){CommandTimeout=timeout};q.Parameters.AddWithValue("@SirketKodu",company);Scope(q,access);var t=await Table(q,ct);return Rows(t);}
        // Table and column names are put into the SQL text in brackets; here they are only passed
        // as literals.
        async Task<List<Dictionary<string,object?>>> CodeRows(string table,string code)=>await SqlRowReader.Read(c,null,"SELECT ["+code+"] code,Adi name FROM dbo.["+table+"] WHERE SirketKodu=@company ORDER BY ["+code+"]",timeout,ct,("@company",(object?)company));
        // A NULL Aktif counts as active.
        var people=await ScopedRows("SELECT PlasiyerId id,Kodu code,Adi name FROM Plasiyer WHERE Aktif=1 OR Aktif IS NULL ORDER BY Kodu");
        var warehouses=await SqlRowReader.Read(c,null,"SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",timeout,ct,("@company",(object?)company));
        var categories=await CodeRows("MalzemeKategorileri","Kategorikodu");var subcategories=await CodeRows("MalzemeAltKategoriler","AltKategorikodu");var groups=await CodeRows("MalzemeGruplari","GrupKodu");
        return new{people,warehouses,categories,subcategories,groups};
    }
    internal async Task<object?> Report(NostaljikRaporFiltreDegerleri f,CustomerAccess access,bool hidePrices,CancellationToken ct)
    {
        using var c=_menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Read(c,_menu.SirketNo,_settings.CommandTimeoutSeconds,f,access,hidePrices,ct);
    }
    internal static async Task<object?> Read(SqlConnection c,string company,int timeout,NostaljikRaporFiltreDegerleri f,CustomerAccess access,bool hidePrices,CancellationToken ct)
    {
        // The report query and Fifo's movement query share this transaction, so rows read by the
        // first cannot change before the second. Disposal without commit rolls back on failure.
        using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        using var q=Command(f,company);q.Connection=c;q.Transaction=tx;q.CommandTimeout=timeout;Scope(q,access);
        var table=await Table(q,ct);
        // These reports must return MalzemeId for Fifo to key on, and it is removed before the
        // rows are shaped.
        if(f.RaporKodu is "STOK_DURUM" or "SATIS_HAREKETSIZ_MALZEME" or "MALZEME_DEGER")
        {
            // When prices are hidden, Fifo is skipped because its columns are dropped further down
            // anyway.
            if(!hidePrices)await Fifo(table,f,access,c,tx,company,timeout,ct);
            table.Columns.Remove("MalzemeId");
            if(f.RaporKodu=="MALZEME_DEGER")table=Valuation(table);
        }
        // List type 1 replaces the detail rows with rows that also carry subtotals.
        if(f.CariListeTuru==1){if(f.RaporKodu=="CARI_AYRINTILI_SATIS")table=NostaljikCariAyrintiliSatisSql.DetayVeAraToplamTablo(table);if(f.RaporKodu=="CARI_AYRINTILI_ALIM")table=NostaljikCariAyrintiliAlimSql.DetayVeAraToplamTablo(table);}
        var definition=NostalgicReportCatalog.Get(f.RaporKodu);
        // ToArray takes a snapshot so columns can be removed while looping.
        if(hidePrices)foreach(var col in table.Columns.Cast<DataColumn>().Where(col=>NostalgicReportPresentation.Monetary(col.ColumnName)).ToArray())table.Columns.Remove(col);
        // Totals are asked only for columns still present after price hiding.
        var rows=Rows(table);var totals=NostalgicReportPresentation.AddTotals(rows,definition.Totals.Where(table.Columns.Contains),f.RaporKodu);
        var styles=NostalgicColumnStyles.Apply(f.RaporKodu,table.Columns.Cast<DataColumn>().Select(a=>a.ColumnName));
        // A column is a number if the definition lists it as numeric, a date if its type is
        // DateTime, and text otherwise. The alignment is center when the style is MiddleCenter,
        // and otherwise right for numbers and left for the rest.
        var columns=table.Columns.Cast<DataColumn>().Select(col=>new{name=col.ColumnName,title=NostalgicReportPresentation.Title(col.ColumnName),type=definition.Numeric.Contains(col.ColumnName)?"number":col.DataType==typeof(DateTime)?"date":"text",width=styles[col.ColumnName].Width,backColor=styles[col.ColumnName].DefaultCellStyle.BackColor,foreColor=styles[col.ColumnName].DefaultCellStyle.ForeColor,align=styles[col.ColumnName].DefaultCellStyle.Alignment==NostalgicAlignment.MiddleCenter?"center":definition.Numeric.Contains(col.ColumnName)?"right":"left",visible=true,edit=false}).ToArray();
        await tx.CommitAsync(ct);return new{data=rows,columns,totals,readOnly=true,filters=f,retrievedAt=DateTimeOffset.UtcNow};
    }
    private static DataTable Valuation(DataTable source)
    {
        // Builds a new table with eight fixed columns, in place of the stock layout.
        var table=new DataTable();foreach(var n in new[]{"Kodu","Adı","Miktar","Brm","Net Fiyat","Net Değer","KDV Tutarı","KDV Dahil Tutar"})table.Columns.Add(n,n is "Kodu" or "Adı" or "Brm"?typeof(string):typeof(decimal));
        // If Stok Net Tutarı is 1000 and Tax returns 200, KDV Dahil Tutar is 1200; Net Fiyat comes
        // from Ortalama Değeri.
        foreach(DataRow r in source.Rows){var net=Convert.ToDecimal(r["Stok Net Tutarı"]);var vat=NostalgicValuationRules.Tax(net,Convert.ToDecimal(r["ValuationTaxRate"]));table.Rows.Add(r["Malzeme Kodu"],r["Malzeme Açıklaması"],r["Stok Adet"],r["Brm"],r["Ortalama Değeri"],net,vat,net+vat);} return table;
    }
    /// <summary>
    /// Each row becomes a dictionary keyed by column name, with DBNull turned into null.
    /// </summary>
    private static List<Dictionary<string,object?>> Rows(DataTable table)=>table.Rows.Cast<DataRow>().Select(row=>table.Columns.Cast<DataColumn>().ToDictionary(col=>col.ColumnName,col=>row.IsNull(col)?null:row[col])).ToList();
    /// <summary>
    /// Column types come from the reader. A repeated column name makes DataTable.Columns.Add throw.
    /// </summary>
    private static async Task<DataTable> Table(SqlCommand q,CancellationToken ct){using var reader=await q.ExecuteReaderAsync(ct);var table=new DataTable();for(var i=0;i<reader.FieldCount;i++)table.Columns.Add(reader.GetName(i),reader.GetFieldType(i));while(await reader.ReadAsync(ct)){var values=new object[reader.FieldCount];reader.GetValues(values);table.Rows.Add(values);}return table;}
    private static async Task Fifo(DataTable table,NostaljikRaporFiltreDegerleri f,CustomerAccess access,SqlConnection c,SqlTransaction tx,string company,int timeout,CancellationToken ct)
    {
        // An empty report needs no movement lookup.
        if(table.Rows.Count==0)return;
        using var q=new SqlCommand("SELECT h.* FROM BelgeDetaylari h JOIN Malzemeler m ON m.MalzemeId=h.MalzemeId\r\nWHERE h.MalzemeId IN(SELECT CONVERT(int,value) FROM @nrIds_quantumRows) AND h.Tarih<=@nrUntil\r\nORDER BY h.Tarih,h.ID",c,tx){CommandTimeout=timeout};
        // @nrUntil covers the whole end day: day D becomes D plus one day minus one second. Scope
        // turns BelgeDetaylari and Malzemeler into access-filtered CTEs; the id materialization is
        // then put in front of Scope's own prefix.
        q.Parameters.AddWithValue("@SirketKodu",company);q.Parameters.Add("@nrIds",SqlDbType.Xml).Value=SqlXmlList.Serialize(table.Rows.Cast<DataRow>().Select(r=>Convert.ToInt32(r["MalzemeId"]))).Xml;q.Parameters.AddWithValue("@nrUntil",f.TarihBitis.Date.AddDays(1).AddSeconds(-1));Scope(q,access);q.CommandText=SqlXmlList.Materialize("@nrIds")+q.CommandText;
        // Movements are grouped by MalzemeId and kept in the date-then-ID order given by the
        // query. Missing codes default to 0, missing amounts to null, and a missing AmbarKodu to
        // "".
        var rows=Rows(await Table(q,ct));var movements=rows.GroupBy(row=>Convert.ToInt32(row["MalzemeId"])).ToDictionary(g=>g.Key,g=>g.Select(r=>new MaterialCostMovement(Convert.ToInt64(r["ID"]),Convert.ToDateTime(r["Tarih"]),Convert.ToInt32(r.GetValueOrDefault("GirisCikisKodu")??0),Convert.ToInt32(r.GetValueOrDefault("Turu")??0),NullableDecimal(r,"AnaMiktari"),NullableDecimal(r,"Net"),NullableDecimal(r,"YansiyanAntrepoMasraflariNet"),NullableDecimal(r,"YansiyanAntrepoMasraflariFiyat"),NullableDecimal(r,"YansiyanGiderlerNet"),NullableDecimal(r,"YansiyanGiderlerNetFiyat"),NullableDecimal(r,"YansiyanDisTicaretMasraflari"),NullableDecimal(r,"YansiyanDisTicaretMasraflariFiyat"),NullableDecimal(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),NullableDecimal(r,"YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),Convert.ToString(r.GetValueOrDefault("AmbarKodu"))??"")).ToArray());
        // A warehouse code is passed only when exactly one is selected; a material with no
        // movements gets an empty list. With a Fifo of 12.5 and a Stok Adet of 8, the net is 100,
        // rounded to 4 places. If the Ortalama Değeri column exists, that column and Stok Net
        // Tutarı are filled; otherwise only Stok Tutarı is.
        foreach(DataRow row in table.Rows){var sonuc=MaterialMovementCalculations.Calculate(movements.GetValueOrDefault(Convert.ToInt32(row["MalzemeId"]))??[],f.TarihBitis,f.AmbarKodlari.Count==1?f.AmbarKodlari[0]:"");var fiyat=sonuc.Fifo;var net=fiyat*Convert.ToDecimal(row["Stok Adet"]);if(table.Columns.Contains("Ortalama Değeri")){row["Ortalama Değeri"]=Math.Round(fiyat,4);row["Stok Net Tutarı"]=Math.Round(net,4);}else row["Stok Tutarı"]=Math.Round(net,4);}
    }
    /// <summary>
    /// A missing key or a null value gives null; any other value goes through Convert.ToDecimal.
    /// </summary>
    internal static decimal? NullableDecimal(Dictionary<string,object?> row,string k){var v=row.GetValueOrDefault(k);return v is null?null:Convert.ToDecimal(v);}
}
#pragma warning restore CS1591
