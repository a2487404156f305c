/*
 * Builds a company's user activity list from ERP log tables and from the created and edited stamps
 * on business record tables, and turns every row into one UserTrackingRow. List normalizes the
 * filter, then reads each enabled source through Read and the shared SQL parameters. Each source
 * is wrapped so that a missing table or column becomes a warning instead of a failure. Record rows
 * are collected first, then customer names are looked up in batches, and only after that are the
 * add and edit entries produced. All entries are returned newest first, along with the distinct
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
using Application;

/// <summary>Read-only ERP source adapter for client/company user tracking.</summary>
internal sealed class UserTrackingStore(SqlConnection connection, string company, int timeout)
{
    /// <summary>
    /// The connection, company code and command timeout are used by every query the store runs.
    /// </summary>
    private readonly SqlConnection con = connection; private readonly string code = company; private readonly int timeout = timeout;
    /// <summary>
    /// Missing user id or name columns in the shared rule sources become the literal NULL, so
    /// RecordSql still yields all twelve columns. The accounting entry has no customer, and it
    /// takes each timestamp and user name from whichever of two columns is filled.
    /// </summary>
    internal static readonly RecordSource[] Records = [.. LogWorkspaceRules.Sources.Select(s => new RecordSource(s.Table, s.Name, s.Amount, s.Customer is not null, s.Document is not null, s.Created, s.Modified, s.CreatedId ?? "NULL", s.ModifiedId ?? "NULL", s.CreatedName ?? "NULL", s.ModifiedName ?? "NULL")), new RecordSource("MuhasebeFisleri", "Muhasebe Fişleri", "Tutar", false, true, "COALESCE(EklemeZamani,KayitTarihi)", "COALESCE(DuzeltmeZamani,DegistirmeTarihi)", "EkleyenKullaniciId", "DuzeltenKullaniciId", "COALESCE(NULLIF(LTRIM(RTRIM(EkleyenKullaniciAdiSoyadi)),N''),Kaydeden)", "COALESCE(NULLIF(LTRIM(RTRIM(DuzeltenKullaniciAdiSoyadi)),N''),Degistiren)")];
    internal sealed record RecordSource(string Table,string Label,string Amount="Tutar",bool Customer=true,bool Document=true,string Added="EklemeZamani",string Edited="DuzeltmeZamani",string AddId="EkleyenKullaniciId",string EditId="DuzeltenKullaniciId",string AddName="EkleyenKullaniciAdiSoyadi",string EditName="DuzeltenKullaniciAdiSoyadi");
    internal static string RecordSql(RecordSource s)=>"SELECT Tarih recordDate,No number,"+(s.Document?"BelgeNo":"NULL")+" document,"+s.Amount+" amount,Aciklama description,"+(s.Customer?"CariId":"NULL")+" customerId,"+s.Added+" added,"+s.Edited+" edited,"+s.AddId+" addId,"+s.EditId+" editId,"+s.AddName+" addName,"+s.EditName+" editName FROM dbo."+"["+s.Table+"] WHERE SirketKodu=@company AND ((@add=1 AND "+s.Added+">=@from AND "+s.Added+"<@until) OR (@edit=1 AND "+s.Edited+">=@from AND "+s.Edited+"<@until))";
    private Task<List<Dictionary<string,object?>>> Read(string sql,UserTrackingFilter f,System.Threading.CancellationToken ct)=>SqlRowReader.Read(con,null,sql,timeout,ct,("@company",code),("@from",f.From),("@until",f.To.AddDays(1)),("@add",f.Added),("@edit",f.Edited));
    /// <summary>
    /// Column names are compared without regard to case, so a check for FormAdi also matches
    /// formadi.
    /// </summary>
    private async Task<HashSet<string>> Columns(string table, System.Threading.CancellationToken ct){ var rows=await SqlRecordSchema.Read(con,null,table,timeout,ct);return rows.Select(r=>Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);}
    /// <summary>
    /// Any column the table lacks is replaced by NULL. For example, without KayitTarihi, Added
    /// becomes COALESCE(EklemeZamani,NULL), and the query does not fail with an invalid column
    /// error.
    /// </summary>
    internal static RecordSource AccountingColumns(RecordSource source,ISet<string> columns){
        string Field(string name)=>columns.Contains(name)?name:"NULL";return source with{
            Added=$"COALESCE({Field("EklemeZamani")},{Field("KayitTarihi")})",Edited=$"COALESCE({Field("DuzeltmeZamani")},{Field("DegistirmeTarihi")})",
            AddId=Field("EkleyenKullaniciId"),EditId=Field("DuzeltenKullaniciId"),
            AddName=$"COALESCE(NULLIF(LTRIM(RTRIM({Field("EkleyenKullaniciAdiSoyadi")})),N''),{Field("Kaydeden")})",
            EditName=$"COALESCE(NULLIF(LTRIM(RTRIM({Field("DuzeltenKullaniciAdiSoyadi")})),N''),{Field("Degistiren")})"};
    }

    internal async Task<(List<UserTrackingRow> Rows, List<string> Warnings)> List(UserTrackingFilter filter, System.Threading.CancellationToken ct)
    {
        var f=filter.Normalize();var items=new List<UserTrackingRow>();var warnings=new List<string>();
        // Only SQL errors 207 (invalid column name) and 208 (invalid object name) are caught and
        // turned into a warning under the source's name; any other exception stops the whole
        // listing.
        async Task Source(string name,Func<Task> action){try{await action();}catch(SqlException ex)when(ex.Number is 207 or 208){warnings.Add(name+": tablo veya alan eksik; bu kaynak okunamadı. ERP şemasını kontrol edin.");}}
        // The number is items.Count+1 at insertion time, so it follows read order and not the
        // final date order.
        void Add(DateTime? date,string action,string? subject,string detail,int? id,string? user,string source)=>items.Add(new UserTrackingRow(items.Count+1,date,action,subject??"",UserTrackingRules.Detail(detail),id,(user??"").Trim(),source));

        if(f.Includes("Log"))await Source("Log",async()=>{var rows=await Read("SELECT Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,Ekleme,Degistirme,Silme FROM dbo.Log WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<@until",f,ct);foreach(var r in rows){var action=UserTrackingRules.LogAction(B(r,"Ekleme"),B(r,"Degistirme"),B(r,"Silme"));if(f.Allows(action))Add(D(r,"Tarih"),action,S(r,"Header"),S(r,"Details"),I(r,"KullaniciId"),S(r,"KullaniciAdiSoyadi"),"Log");}});
        if(f.Includes("E-ticaret"))await Source("E-ticaret",async()=>{var rows=await Read("SELECT Tarih,Rapor,KullaniciAdiSoyadi,LogTuru,LogPlatformu FROM dbo.LogEticaret WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<@until",f,ct);foreach(var r in rows)Add(D(r,"Tarih"),Nonempty(S(r,"LogTuru"),"E-ticaret"),Nonempty(UserTrackingRules.Join(S(r,"LogPlatformu"),S(r,"LogTuru")),"E-ticaret"),S(r,"Rapor"),null,S(r,"KullaniciAdiSoyadi"),"E-ticaret");});
        // If the FormAdi column is absent, a typed NULL under the same alias keeps the row shape
        // the same, and Join receives an empty value.
        if(f.Includes("Hata/Bilgi"))await Source("Hata/Bilgi",async()=>{var table=(await Columns("LogHataBilgi",ct)).Contains("FormAdi")?"FormAdi":"CAST(NULL AS nvarchar(250)) FormAdi";var rows=await Read("SELECT Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,"+table+" FROM dbo.LogHataBilgi WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<@until",f,ct);foreach(var r in rows)Add(D(r,"Tarih"),"Hata/Bilgi",UserTrackingRules.Join(S(r,"Header"),S(r,"FormAdi")),S(r,"Details"),I(r,"KullaniciId"),S(r,"KullaniciAdiSoyadi"),"Hata/Bilgi");});
        // The screen name falls back from MenuFormText to MenuFormAdi to Header, and a missing run
        // time is shown as a duration of zero seconds.
        if(f.Includes("Gezinme")&&f.Viewed)await Source("Gezinme",async()=>{var rows=await Read("SELECT Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,MenuFormAdi,MenuFormText,CalismaZamaniSaniye FROM dbo.LogGezinme WHERE Tarih>=@from AND Tarih<@until",f,ct);foreach(var r in rows)Add(D(r,"Tarih"),"Gezinme",Nonempty(S(r,"MenuFormText"),Nonempty(S(r,"MenuFormAdi"),S(r,"Header"))),UserTrackingRules.Join(S(r,"Details"),"Süre: "+UserTrackingRules.Duration(I(r,"CalismaZamaniSaniye")??0)),I(r,"KullaniciId"),S(r,"KullaniciAdiSoyadi"),"Gezinme");});

        var customers=new Dictionary<int,string>();
        // Record sources are read only when at least one of the add and edit activities is
        // requested, because RecordSql matches nothing when both flags are 0.
        if(f.Includes("Kayıt")&&(f.Added||f.Edited))
        {
            var pending=new List<(Dictionary<string,object?> Row,RecordSource Source)>();
            // Each pending row keeps the source it came from, which for the accounting table is
            // the column-adapted copy.
            foreach(var s in Records)await Source(s.Label,async()=>{var source=s.Table=="MuhasebeFisleri"?AccountingColumns(s,await Columns(s.Table,ct)):s;pending.AddRange((await Read(RecordSql(source),f,ct)).Select(r=>(r,source)));});
            // Distinct positive ids are sent in groups of 1000 parameters plus @company, one query
            // per group. A failing group only adds the Cari adları warning, and its names are left
            // out.
            foreach(var id in pending.Select(p=>I(p.Row,"customerId")).Where(id=>id>0).Select(id=>id!.Value).Distinct().ToArray().Chunk(1000))
                await Source("Cari adları",async()=>{var args=id.Select((v,n)=>("@c"+n,(object)v)).Append(("@company",code)).ToArray();foreach(var c in await SqlRowReader.Read(con,null,"SELECT CariId,Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId IN ("+string.Join(',',id.Select((_,n)=>"@c"+n))+")",timeout,ct,args))customers[(int)I(c,"CariId")!]=S(c,"Adi");});
            foreach(var item in pending)
            {
                // The customer name, when found and not blank, is put in front of the amount and
                // description detail.
                var r=item.Row;var action=UserTrackingRules.Subject(item.Source.Label,S(r,"number"),S(r,"document"),D(r,"recordDate"));var detail=UserTrackingRules.RecordDetail(r["amount"]is null?null:Convert.ToDecimal(r["amount"]),S(r,"description"));var customer=I(r,"customerId");if(customer is int id&&customers.TryGetValue(id,out var name)&&!string.IsNullOrWhiteSpace(name))detail=UserTrackingRules.Join("Cari: "+name.Trim(),detail);
                // One record can give two entries: one for its creation and one for its last edit.
                foreach(var (column,include,activity)in new[]{("added",f.Added,"Ekleme"),("edited",f.Edited,"Düzeltme")})
                {
                    // The SQL OR lets a row through when either stamp is in range. For example, a
                    // record created before From but edited inside the window yields only the
                    // Düzeltme entry.
                    var date=D(r,column);if(!include||date is not {}date0||date0<f.From||date0>=f.To.AddDays(1))continue;var added=column=="added";Add(date,activity,action,detail,I(r,added?"addId":"editId"),S(r,added?"addName":"editName"),"Kayıt");
                }
            }
        }
        // Entries with no date sort last, because null compares lower than any date. The same
        // warning from several chunks appears once.
        return (items.OrderByDescending(x=>x.Date).ToList(),warnings.Distinct().ToList());
    }
    private static string Nonempty(string? value,string fallback)=>string.IsNullOrWhiteSpace(value)?fallback:value.Trim();
    /// <summary>
    /// A missing key or a null value gives an empty string.
    /// </summary>
    private static string S(Dictionary<string,object?> r,string key)=>Convert.ToString(r.GetValueOrDefault(key))??"";
    /// <summary>
    /// A missing key or null gives null; any other value goes through Convert.ToInt32.
    /// </summary>
    private static int? I(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)is null?null:Convert.ToInt32(r[key]);
    private static bool? B(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)is null?null:Convert.ToBoolean(r[key]);
    private static DateTime? D(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)is null?null:Convert.ToDateTime(r[key]);
}
