/*
 * Builds the read-side views of the cooperative member store: filtered lists, one-record
 * snapshots, editor setup data and picker lookups. Every query is scoped to the current company.
 * List routes each mode to its own path. Movement mode computes running balances. Card, list and
 * balance modes add totals from the movement rows. Snapshot gathers a record with its child and
 * linked rows, and Card returns it with a version stamp computed inside Atomic.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class CooperativeStore
{
    internal async Task<List<Dictionary<string, object?>>> List(string mode, CooperativeFilter f, CancellationToken ct)
    {
        CooperativeRules.Program(mode);
        // These modes have no list view and always return an empty list.
        if (mode is "debit-batch" or "interest") return new();
        if (mode == "pivot") return await PivotRows(f, ct);
        if (mode == "movements")
        {
            var rows = await Movements(f, ct); var balances = new Dictionary<int, decimal>();
            foreach (var r in rows)
            {
                // The running balance per member adds debit minus credit plus interest, in the
                // order Movements returns the rows; for example, debit 100 and then credit 40 with
                // interest 5 give 100 and then 65. The balance is shown only when one member is
                // selected and is 0 otherwise. The numeric payment type is kept in OdemeSekliKodu,
                // and OdemeSekliTuru is replaced by its label, with an empty label for unmapped
                // codes.
                var contactId = I(r,"SicilId"); balances[contactId]=balances.GetValueOrDefault(contactId)+N(r,"Borc")-N(r,"Alacak")+N(r,"FaizTutari"); r["Bakiye"]=f.SicilId>0?balances[contactId]:0m; r["OdemeSekliKodu"]=I(r,"OdemeSekliTuru"); r["OdemeSekliYazi"]=I(r,"OdemeSekliTuru") switch {0=>"Banka",1=>"Nakit",2=>"Visa Pos",3=>"Çek",4=>"Senet",5=>"Muhtelif",7=>"Çek Bordrosu",8=>"Senet Bordrosu",90=>"Devir",_=>""}; r["OdemeSekliTuru"]=r["OdemeSekliYazi"];
            }
            // The From filter runs after the balances are built, so rows before From still count
            // toward the balance of the rows that are kept.
            return rows.Where(r=>f.From is not {} fr || D(r,"Tarih") >= fr).Where(r=>Search(r,f.Search)).ToList();
        }
        var result = await Rows($"SELECT * FROM dbo.[{Table(mode)}] WHERE SirketKodu=@company ORDER BY Id",ct,("@company",Current.Company));
        // The To bound is compared against the day after To's date, so all of the To day is
        // included whatever its time.
        if (mode == "collections") result = result.Where(r=>Allowed(r,true)&&(f.To is not {} tt || D(r,"Tarih") < tt.Date.AddDays(1))&&(f.From is not {} fr || D(r,"Tarih")>=fr)&&(f.SicilId==0||I(r,"SicilId")==f.SicilId)).ToList();
        if (mode is"cards" or "list" or "balances") {
            if (mode is"list" or "balances") {
                result = result.Where(r=>B(r,"Aktif") && (f.Groups is null or {Length:0} || f.Groups.Contains(S(r,"GrupKodu")))).ToList();
                // List and balance modes ignore dates and status. Clearing them also means the
                // movement totals below cover every date.
                f = f with {To=null, From=null, Status=0};
            }
            // Status 1 means active and in scope, 2 means Aktif is a boolean false and in scope (a
            // null Aktif matches neither), and 3 means out of scope regardless of Aktif.
            result=result.Where(r=>(f.SicilId==0||I(r,"Id")==f.SicilId)&&(f.Group==""||S(r,"GrupKodu")==f.Group)&&(f.Status==0||f.Status==1&&B(r,"Aktif")&&!B(r,"KapsamDisi")||f.Status==2&&r.GetValueOrDefault("Aktif") is bool aktif&&!aktif&&!B(r,"KapsamDisi")||f.Status==3&&B(r,"KapsamDisi"))).ToList();
            // From is dropped so the totals start from the first movement. In card mode a To date
            // still caps them.
            var movements = await Movements(f with {From=null},ct); var groups = await Rows("SELECT GrupKodu,Adi FROM dbo.SicilKartGruplari WHERE SirketKodu=@company",ct,("@company",Current.Company));
            foreach (var r in result)
            {
                var hareketler = movements.Where(h=>I(h,"SicilId")==I(r,"Id")).ToArray();
                // The stored last-accrual date is copied to SicilSonTahakkukTarihi before the line
                // below overwrites SonTahakkukTarihi with the latest debit date found in the
                // movements.
                r["AdiSoyadi"]=S(r,"Adi")+" "+S(r,"Soyadi"); r["SicilSonTahakkukTarihi"]=r.GetValueOrDefault("SonTahakkukTarihi");
                r["AidatTutari"]=hareketler.Sum(h=>N(h,"Borc")); r["OdemeTutari"]=hareketler.Sum(h=>N(h,"Alacak")); r["FaizTutari"]=hareketler.Sum(h=>N(h,"FaizTutari"));
                // Debt of 500, payments of 300 and interest of 20 give 200 excluding late charges
                // and a balance of 220.
                r["GecikmeHaricBorcu"]=N(r,"AidatTutari")-N(r,"OdemeTutari"); r["Bakiye"]=N(r,"GecikmeHaricBorcu")+N(r,"FaizTutari");
                r["GrupAdi"]=groups.FirstOrDefault(g=>S(g,"GrupKodu")==S(r,"GrupKodu"))?.GetValueOrDefault("Adi");
                r["SonTahakkukTarihi"]=hareketler.Where(h=>N(h,"Borc")>0).Select(h=>D(h,"Tarih")).Max();
                r["SonOdemeYaptigiZaman"]=hareketler.Where(h=>N(h,"Alacak")>0).Select(h=>D(h,"Tarih")).Max();
            }
        }
        // Batch postings are marked only on the rows that passed the filters above.
        if (mode == "collections") await MarkPostings(result,ct);
        return result.Where(r=>Search(r,f.Search)).ToList();
    }
    /// <summary>
    /// Every column value is joined with spaces and searched without regard to case in the current
    /// culture, so a match may span two adjacent values. An empty search matches every row.
    /// </summary>
    static bool Search(Dictionary<string,object?> r,string search)=>search==""||string.Join(' ',r.Values).Contains(search,StringComparison.CurrentCultureIgnoreCase);
    async Task<(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Family,List<Dictionary<string,object?>> Images,List<Dictionary<string,object?>> Lines,object? Linked)> Snapshot(string mode, int id,CancellationToken ct)
    {
        var h = await Raw(mode,id,ct);
        var family = mode=="cards"?await Rows("SELECT * FROM dbo.SicilKartlariAile WHERE SicilId=@id ORDER BY Id",ct,("@id",id)):new();
        var images = mode=="cards"?await Rows("SELECT * FROM dbo.SicilKartResimleri WHERE SicilId=@id ORDER BY Id",ct,("@id",id)):new();
        var movements = mode=="collections"?await Rows("SELECT * FROM dbo.SicilKartHareketleri WHERE TopluOdemeFisId=@id AND SirketKodu=@company ORDER BY Id",ct,("@id",id),("@company",Current.Company)):new();
        // One member movement outside the user's access rejects the whole batch rather than hiding
        // that row.
        if (movements.Any(r=>!Allowed(r,true))) throw new ErpAccessDeniedException();
        var lines = mode=="collections"?await Rows("SELECT * FROM dbo.SicilKartTopluFisDetaylari WHERE TopluOdemeFisId=@id AND SirketKodu=@company ORDER BY Id",ct,("@id",id),("@company",Current.Company)):new();
        var instrumentState=new List<object?>();
        // Each line is copied with Id set to 0 before Linked is called, so the returned line rows
        // keep their own Id.
        foreach (var line in lines) {var rowValues=new Dictionary<string,object?>(line); rowValues["Id"]=0; instrumentState.Add(await Linked(rowValues,ct));}
        object? linked = mode is "movements" or "debt" or "receipt" ? await Linked(h,ct) : mode=="collections"?new{Movements=movements,InstrumentState=instrumentState}:Array.Empty<object>();
        // A movement that belongs to a batch is wrapped with that batch's header, lines and
        // instrument state. The nested call uses collections mode, so this step recurses at most
        // once.
        if (mode is "movements" or "debt" or "receipt" && I(h,"TopluOdemeFisId")>0) {var batch=await Snapshot("collections",I(h,"TopluOdemeFisId"),ct); linked=new{Movement=linked,Batch=batch.Header,BatchLines=batch.Lines,InstrumentState=batch.Linked};}
        return (h,family,images,lines,linked);
    }
    static string SnapshotVersion((Dictionary<string,object?> Header,List<Dictionary<string,object?>> Family,List<Dictionary<string,object?>> Images,List<Dictionary<string,object?>> Lines,object? Linked) s)
        =>Version(new{s.Header,s.Family,s.Images,s.Lines,s.Linked});
    /// <summary>
    /// Only the first image's img1 column is returned.
    /// </summary>
    internal Task<object> Card(string mode,int id,CancellationToken ct)=>Atomic(async ()=>{var snapshot=await Snapshot(mode,id,ct); var image=snapshot.Images.FirstOrDefault()?.GetValueOrDefault("img1"); return new{Header=snapshot.Header,Version=SnapshotVersion(snapshot),Family=snapshot.Family,Image=image,Lines=snapshot.Lines};},ct);
    internal async Task<object> Editor(string mode,CancellationToken ct)
    {
        var depts = await Rows("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",ct,("@company",Current.Company));
        // Restricted users see only the departments in their access list.
        if(!Current.Access.Unrestricted)depts=depts.Where(r=>Current.Access.Departments.Contains(S(r,"code"))).ToList();
        var groups = await Rows("SELECT GrupKodu code,Adi name FROM dbo.SicilKartGruplari WHERE SirketKodu=@company ORDER BY GrupKodu",ct,("@company",Current.Company));
        // The numbering kind is 1 for cards, 2 for debt and 3 for any other mode. Only standard
        // numbering entries are returned.
        var numbers = await ErpNumbering.Read(Db,null,new(Current.Company,Current.UserId,Current.Department,39,mode=="cards"?1:mode=="debt"?2:3),ct,false);
        return new{Groups=groups,Departments=depts,Numbers=numbers.Where(n=>n.Mode=="standard"),ShowHidden=Current.CanHidden,HiddenTruth=B(policy,"GizliBelgeYapisiFiiliGercekSeklindeOlsun"),HiddenDefault=Current.HiddenDefault,Department=Current.Department,MonthlyInterestRate=N(policy,"AylikValorFaizOrani"),CardFields=Enumerable.Range(1,5).ToDictionary(i=>"Ozelkod"+i,i=>S(policy,"SicilOzelKod"+i+"Adi"))};
    }
    internal async Task<object> Lookup(string field,string search,CancellationToken ct)
    {
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // The table and column expressions come only from this fixed map. An unknown field throws
        // before any query runs, and the search text goes in as a parameter.
        var (table,id,code,name)=field switch {"cards"=>("SicilKartlari","Id","Kodu","CONCAT(Adi,' ',Soyadi)"),"groups"=>("SicilKartGruplari","Id","GrupKodu","Adi"),"types"=>("KooperatifOdemeTipleri","Id","CONVERT(nvarchar,OdemeTuru)","OdemeTipiAciklamasi"),"cash"=>("KasaKartlari","ID","KasaKodu","Adi"),"banks"=>("BankaHesaplari","ID","HesapKodu","HesapAdi"),"pos"=>("VisaPoslar","PosId","Kodu","Adi"),"projects"=>("ProjeKodlari","Id","Kodu","Adi"),"salespeople"=>("Plasiyer","PlasiyerId","Kodu","Adi"),"accounting"=>("MuhasebeHesapPlani","Id","Kod","Adi"),_=>throw new ArgumentException("Seçim alanı geçersiz.")};
        var values=await Rows($"SELECT *,[{id}] id,{code} code,{name} name FROM dbo.[{table}] WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,CONCAT({code},' ',{name}))>0) ORDER BY {code},[{id}]",ct,("@company",Current.Company),("@search",search));
        // Cash, bank and POS rows are checked against the user's access codes and departments
        // after the query, so rows can be removed before the 100-row cap is applied.
        if (field is "cash" or "banks" or "pos") values=values.Where(r=>BrivoVel.Application.MaterialCardRules.InScope(Current.Access.Unrestricted,Current.Access.Codes,Current.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu"))).ToList();
        // Capped tells the caller that more than 100 rows matched and only the first 100 were
        // sent.
        return new{Rows=values.Take(100).Select(r=>new{Id=I(r,"id"),Code=S(r,"code"),Name=S(r,"name")}),Capped=values.Count>100};
    }
}
