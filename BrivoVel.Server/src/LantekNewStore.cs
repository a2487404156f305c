/*
 * Creates, opens, edits and attaches files to quote-style work records: rows of dbo.IsTanimlari
 * with Teklif=1, Turu=1 and a job reference, plus their Tur=2 detail lines. Every query is scoped
 * to C.Company and passed through access checks. Create turns a parts snapshot and the selected
 * sheets into lines via Prepare, then writes the header and lines, closes the source Talepler row
 * and audits, all in one serializable transaction. Open returns the record with a protected
 * version token, and Save must receive that token back before it recomputes amounts, deletes
 * omitted lines and returns a fresh Open. Each mutating method calls the caller's authorize
 * delegate just before commit, so a failure there leaves nothing written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Each instance is bound to one SqlConnection, one BankContext and one IDataProtector.
/// Transactions, temp tables and bulk copies all run on Db, so the methods share that connection's
/// session.
/// </summary>
internal sealed class LantekNewStore
{
    private readonly SqlConnection Db;
    private readonly BankContext C;
    private readonly int Timeout;
    private readonly IDataProtector Protector;
    /// <summary>
    /// Whitelists used by Values. Only these client keys are copied into updates, each parsed as
    /// its group's type, and any other key except Id is rejected.
    /// </summary>
    private static readonly string[] HeaderTexts={"Kodu","Adi","Ozelkod","BolumKodu","DurumAciklamasi","DetayliTextNote","OdemeKodu","TerminGun","DosyaAdi"};
    private static readonly string[] HeaderNumbers={"HarcamaButcesi","KazancButcesi","ProjeId","Tipi","Durumu","TalepId"};
    private static readonly string[] HeaderDates={"Tarih","TerminTarihi","BaslamaTarihi","BitirmeTarihi","AnimsatmaZamani"};
    private static readonly string[] LineTexts={"Cins","Aciklama","Birim","Islem","Tip","FaturaKalemAciklamasi"};
    private static readonly string[] LineNumbers={"MalzemeId","Miktar","BirimFiyat","BirimFiyatKesim","BirimFiyatBukum","BirimFiyatPlazma","BirimFiyatFire","NetKg","Uzunluk","Genislik","Adet","TevkifatOran","KdvOrani","Kg","ToplamSureDk","Kalinlik"};
    /// <summary>
    /// Yields eight names: Asama1Var through Asama7Var, then MalzemeMusteriden.
    /// </summary>
    private static readonly string[] LineBools=Enumerable.Range(1,7).Select(n=>"Asama"+n+"Var").Append("MalzemeMusteriden").ToArray();
    public LantekNewStore(SqlConnection db, BankContext context, int timeout, IDataProtector protector)
    {
        Db = db;
        C = context;
        Timeout = timeout;
        Protector = protector;
    }
    /// <summary>
    /// Thin shorthands over LantekNewService readers; most row fields in this class are read
    /// through S, N and I.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string,object?> r,string key)=>LantekNewService.Text(r,key);
    internal static decimal N(IReadOnlyDictionary<string,object?> r,string key)=>LantekNewService.Num(r,key);
    internal static int I(IReadOnlyDictionary<string,object?> r,string key)=>LantekNewService.Int(r,key);
    /// <summary>
    /// Every statement in this class goes through here, including UPDATE, DELETE, SELECT INTO and
    /// DROP. t is null for reads made outside a transaction.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Read(SqlTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(Db,t,sql,Timeout,ct,args);
    /// <summary>
    /// Reads the table schema inside the same transaction and validates the values against it
    /// before writing. id==0 is passed as the insert flag, and Create uses the returned value as
    /// the new header Id.
    /// </summary>
    internal async Task<int> Write(SqlTransaction t,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        var schema=await SqlRecordSchema.Read(Db,t,table,Timeout,ct);
        SqlRecordSchema.Validate(schema,values,id==0);
        return await SqlRecordWriter.Write(Db,t,table,key,id,values,Timeout,ct);
    }
    private bool Allowed(Dictionary<string,object?> row,bool customer=false)=>LantekNewService.Allowed(row,C.Access,customer);
    /// <summary>
    /// UPDLOCK,HOLDLOCK keeps the request row locked until the caller's transaction ends, so two
    /// Creates on one request serialize here. A missing row, a disallowed row and a disallowed
    /// requesting customer all raise ErpAccessDeniedException, so the caller cannot tell them
    /// apart.
    /// </summary>
    private async Task<Dictionary<string,object?>> Request(SqlTransaction t,int id,CancellationToken ct)
    {
        var row=(await Read(t,"SELECT * FROM dbo.Talepler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Turu=5",ct,("@id",id),("@company",C.Company))).SingleOrDefault();
        if(row is null||!Allowed(row))throw new ErpAccessDeniedException();
        if(I(row,"IsteyenCariId")>0)await Customer(t,I(row,"IsteyenCariId"),ct);
        return row;
    }
    /// <summary>
    /// An id of zero or less means no customer and returns null. A row that is missing or fails the
    /// customer-mode check throws instead, so a null result only ever means no customer is set.
    /// </summary>
    private async Task<Dictionary<string,object?>?> Customer(SqlTransaction? t,int id,CancellationToken ct)
    {
        if(id<=0)return null;
        var row=(await Read(t,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id),("@company",C.Company))).SingleOrDefault();
        if(row is null||!Allowed(row,true))throw new ErpAccessDeniedException();
        return row;
    }
    /// <summary>
    /// Lists open Turu=5 requests, newest first. The search is a CHARINDEX substring match over No
    /// and Aciklama joined by a space, and an empty search matches every open row. Access filtering
    /// happens in memory, so SQL returns all open requests and the loop stops after 100 accepted
    /// rows.
    /// </summary>
    internal async Task<object[]> Requests(string search,CancellationToken ct)
    {
        if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var rows=await Read(null,"SELECT t.*,CASE WHEN EXISTS(SELECT 1 FROM dbo.IsTanimlari i WHERE i.TalepId=t.Id AND i.SirketKodu=@company) THEN 1 ELSE 0 END linked FROM dbo.Talepler t WHERE t.SirketKodu=@company AND t.Turu=5 AND ISNULL(t.Kapandi,0)=0 AND (@search='' OR CHARINDEX(@search,ISNULL(t.No,'')+' '+ISNULL(t.Aciklama,''))>0) ORDER BY t.Id DESC",ct,("@company",C.Company),("@search",search));
        var result=new List<object>();
        foreach(var r in rows.Where(r=>Allowed(r)))
        {
            Dictionary<string,object?>? customer=null;
            // A request whose customer fails the access check is skipped rather than failing the
            // whole list. IsteyenCariId 0 gives a null customer and an empty name.
            try{customer=await Customer(null,I(r,"IsteyenCariId"),ct);}catch(ErpAccessDeniedException){continue;}
            result.Add(new{id=I(r,"Id"),no=S(r,"No"),description=S(r,"Aciklama"),customer=customer is null?"":S(customer,"Adi"),linked=I(r,"linked")>0});
            if(result.Count==100)break;
        }
        return [.. result];
    }
    internal async Task<object> Create(LantekNewCreate input,LantekNewSnapshot snapshot,string materialCode,string sessionDepartment,DateTime now,Func<CancellationToken,Task> authorize,CancellationToken ct)
    {
        // At least one sheet is required and duplicates are refused. For example, [3,3] has one
        // distinct value against a length of two, so it is rejected.
        if(input.Sheets is not {Length:>0} selected||selected.Distinct().Count()!=selected.Length)throw new ArgumentException("En az bir saç seçin; yinelenen seçim gönderilemez.");
        var sheets=snapshot.SheetModels.Where(s=>selected.Contains(s.Id)).ToArray();
        // If a selected id is missing from the snapshot's sheet models, the counts differ and the
        // client is asked to refresh with a 409.
        if(sheets.Length!=selected.Length)throw new CardRuleException("Seçilen saçlar bu işe ait değil; listeyi yenileyin.",409);
        // Serializable isolation combined with the locked reads below keeps the request check, the
        // link check and the inserts consistent until commit.
        await using var transaction=await Db.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var t=(SqlTransaction)transaction;
        var request=await Request(t,input.RequestId,ct);
        // `is true` treats a null Kapandi as open. Because the read is locked, a close committed
        // by a competing Create is seen here.
        if(request.GetValueOrDefault("Kapandi") is true)throw new CardRuleException("Talep kapanmış; listeyi yenileyin.",409);
        // An existing record already linked to this request blocks creation with a 409 unless the
        // client resends with AllowLinkedRequest. The range lock stops another link from appearing
        // before commit.
        if((await Read(t,"SELECT Id FROM dbo.IsTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE TalepId=@id AND SirketKodu=@company",ct,("@id",input.RequestId),("@company",C.Company))).Any()&&!input.AllowLinkedRequest)throw new CardRuleException("Bu talep daha önce bir işe bağlanmış. Devam seçimini onaylayın.",409);
        // The session department must be in the user's department set unless access is
        // unrestricted.
        if(!C.Access.Unrestricted&&!C.Access.Departments.Contains(sessionDepartment))throw new ErpAccessDeniedException();
        var customer=await Customer(t,I(request,"IsteyenCariId"),ct);
        // Prepare must run inside t because it builds and queries a session temp table on the same
        // connection.
        var lines=await Prepare(t,snapshot,sheets,input.QuantityMode,ct);
        // A missing material is allowed. Lines are then written without MalzemeId, KdvOrani or
        // TevkifatOran.
        var material=(await Read(t,"SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@code",ct,("@company",C.Company),("@code",materialCode))).SingleOrDefault();
        if(material is not null&&!Allowed(material))throw new ErpAccessDeniedException();
        // Builds the work code from the request number. For example, request No 1042 becomes
        // "T-1042".
        var number="T-"+S(request,"No");
        // Adi is "<customer> <No> İş Kaydı", or "<No>-<Aciklama> İş Kaydı" when there is no
        // customer. End and reminder dates are seven days after now. Teklif=true, Turu=1 and the
        // first sheet's Job in LantekJobref are the conditions Header later filters on.
        var h=new Dictionary<string,object?>{["Kodu"]=number,["Adi"]=customer is null?S(request,"No")+"-"+S(request,"Aciklama")+" İş Kaydı":S(customer,"Adi")+" "+S(request,"No")+" İş Kaydı",["DosyaAdi"]=request.GetValueOrDefault("DosyaAdi"),["DetayliTextNote"]=request.GetValueOrDefault("Aciklama"),["BaslamaTarihi"]=now,["BitirmeTarihi"]=now.AddDays(7),["AnimsatmaZamani"]=now.AddDays(7),["Animsatilacak"]=false,["LantekJobref"]=sheets[0].Job,["HarcamaButcesi"]=0m,["KazancButcesi"]=0m,["Durumu"]=0,["DurumAciklamasi"]="0-Devam Ediyor.",["Ozelkod"]="Lantek",["ProjeId"]=0,["Turu"]=1,["TurAdi"]="Saç Kesim Büküm",["BolumKodu"]=sessionDepartment,["SirketKodu"]=C.Company,["Tipi"]=1,["TipAdi"]="Lantek Lazer Kesim Büküm İşleri",["TamamlandiKapandi"]=false,["Faturalandi"]=false,["Onaylandi"]=false,["TerminGun"]="",["Teklif"]=true,["TalepId"]=input.RequestId};
        if(customer is not null){h["CariHesapId"]=I(customer,"CariId");h["CariAdi"]=S(customer,"Adi");h["CariTel"]=S(customer,"Tel1");h["CariEmail"]=S(customer,"Email");}
        h["EkleyenKullaniciId"]=C.UserId;h["EkleyenKullaniciAdiSoyadi"]=C.UserName+" · Web App";h["EklemeZamani"]=now;
        // Id 0 makes this an insert, and the returned Id becomes the foreign key for each detail
        // line.
        var id=await Write(t,"IsTanimlari","Id",0,h,ct);
        foreach(var l in lines)
        {
            // Miktar and Kg both take the line quantity. Every price and Tutar starts at zero;
            // Save's calculation fills them in later.
            var d=new Dictionary<string,object?>{["IsTanimId"]=id,["Tur"]=2,["Aciklama"]=l.Description,["Miktar"]=l.Quantity,["Adet"]=l.Count,["Kg"]=l.Quantity,["NetKg"]=l.Net,["Tutar"]=0m,["Birim"]="Kg",["BirimFiyatBukum"]=0m,["BirimFiyat"]=0m,["Isk1"]=0m,["Isk2"]=0m,["Isk3"]=0m,["Kalinlik"]=l.Thickness,["Tip"]=l.Quality,["ToplamSureDk"]=l.Minutes,["BirimFiyatFire"]=0m,["BirimFiyatKesim"]=0m,["BirimFiyatPlazma"]=0m,["Uzunluk"]=l.Length,["Genislik"]=l.Width,["Islem"]=l.Operation};
            if(material is not null)
            {
                d["MalzemeId"]=I(material,"MalzemeId");
                d["KdvOrani"]=N(material,"Kdv");
                // The withholding rate is stored as the fraction Pay/Payda. For example, 2 over 10
                // gives 0.2, and a denominator of zero or less gives 0 instead of dividing.
                d["TevkifatOran"]=N(material,"TevfikatSatisPayda")>0?N(material,"TevfikatSatisPay")/N(material,"TevfikatSatisPayda"):0m;
            }
            await Write(t,"IsTanimDetaylari","Id",0,d,ct);
        }
        // Closes the request and appends a note line. An existing Aciklama "abc" becomes
        // "abc\nT-1042 Numaralı İş Teklifi Verildi", and a null Aciklama gives the note alone.
        await Write(t,"Talepler","Id",input.RequestId,new(){["Kapandi"]=true,["Aciklama"]=(request.GetValueOrDefault("Aciklama")==null?"":S(request,"Aciklama")+"\n")+number+" Numaralı İş Teklifi Verildi"},ct);
        // The audit detail records the code, the first sheet's job, the mode ("Adet" for quantity
        // mode, otherwise "İş") and the line count.
        await Audit(t,id,"Lantek iş teklifi oluşturuldu",number+" | Job "+sheets[0].Job+" | "+(input.QuantityMode?"Adet":"İş")+" | "+lines.Length+" satır",ct);
        // Authorization runs after every write but before commit, so a refusal rolls back the
        // header, lines and request close together.
        await authorize(ct);
        await t.CommitAsync(ct);
        return new{id,number,message="Lantek iş teklifi kaydedildi."};
    }
    /// <summary>
    /// The deleted flag is passed to ErpBusinessLog.Write both inverted and as is; delete actions
    /// set it.
    /// </summary>
    private Task Audit(SqlTransaction t,int id,string action,string details,CancellationToken ct,bool deleted=false)
        =>ErpBusinessLog.Write(Db,t,Timeout,C.Company,C.UserId,C.UserName,(short)BusinessProgram.RequestCard,2,id,action,!deleted,ct,deleted,details:details);
    /// <summary>
    /// Only records matching Create's markers (Teklif=1, Turu=1, non-empty LantekJobref) are
    /// reachable here. The record's customer must also pass the access check. With a null t, as in
    /// Files and Download, the read is not held in a transaction.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Header(SqlTransaction? t,int id,CancellationToken ct)
    {
        var h=(await Read(t,"SELECT * FROM dbo.IsTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Teklif=1 AND Turu=1 AND ISNULL(LantekJobref,'')<>''",ct,("@id",id),("@company",C.Company))).SingleOrDefault();
        if(h is null||!Allowed(h))throw new ErpAccessDeniedException();
        await Customer(t,I(h,"CariHesapId"),ct);
        return h;
    }
    /// <summary>
    /// Ordering by Id gives a stable list, which matters because Version and CheckVersion hash the
    /// list as a whole.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> Lines(SqlTransaction? t,int id,CancellationToken ct)=>await Read(t,"SELECT * FROM dbo.IsTanimDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE IsTanimId=@id AND Tur=2 ORDER BY Id",ct,("@id",id));
    /// <summary>
    /// The token binds company, user and a hash of the header plus all lines. A token issued to
    /// another user, or for another company, fails CheckVersion.
    /// </summary>
    private string Version(Dictionary<string,object?> h,List<Dictionary<string,object?>> lines)=>Protector.Protect(C.CompanyId+":"+C.UserId+":"+LantekNewService.Hash(new{h,lines}));
    private void CheckVersion(string version,Dictionary<string,object?> h,List<Dictionary<string,object?>> lines)
    {
        // Tokens over 16000 characters are rejected before Unprotect. A hash mismatch from any
        // change to the header or any line since Open, or a token that Unprotect rejects, ends as
        // the same 409 asking the user to reopen.
        try{if(version.Length>16000||Protector.Unprotect(version)!=C.CompanyId+":"+C.UserId+":"+LantekNewService.Hash(new{h,lines}))throw new CryptographicException();}
        catch(Exception e) when(e is CryptographicException or ArgumentException){throw new CardRuleException("Teklif başka bir işlemde değişti; yeniden açın.",409);}
    }
    /// <summary>
    /// Runs in its own serializable transaction so the header, lines and lookups form one
    /// consistent snapshot; the commit only ends the read.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct)
    {
        await using var transaction=await Db.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var t=(SqlTransaction)transaction;
        var h=await Header(t,id,ct);
        var lines=await Lines(t,id,ct);
        var materialNames=new Dictionary<int,(string,string)>();
        // Each material is queried once per line. A line whose material is denied fails the whole
        // Open rather than being hidden.
        foreach(var line in lines.Where(l=>I(l,"MalzemeId")>0))
        {
            var material=(await Read(t,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",I(line,"MalzemeId")),("@company",C.Company))).SingleOrDefault();
            if(material is null||!Allowed(material))throw new ErpAccessDeniedException();
            materialNames[I(line,"MalzemeId")]=(S(material,"Kodu"),S(material,"Adi"));
        }
        var version=Version(h,lines);
        var types=await Read(t,"SELECT Id id,Adi name FROM dbo.IsTanimTipleri WHERE SirketKodu=@company ORDER BY Kodu",ct,("@company",C.Company));
        var stages=await Read(t,"SELECT Id,Adi,Sira FROM dbo.IsTanimAsamalari WHERE SirketKodu=@company AND Sira BETWEEN 1 AND 7 ORDER BY Sira",ct,("@company",C.Company));
        var states=await Read(t,"SELECT Id id,Adi name FROM dbo.IsTanimDurumlari WHERE SirketKodu=@company ORDER BY Id",ct,("@company",C.Company));
        var projects=(await Read(t,"SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company ORDER BY Kodu",ct,("@company",C.Company))).Where(r=>Allowed(r)).Select(r=>new{id=I(r,"Id"),name=S(r,"Adi")}).ToArray();
        // Collects Cins suggestions from lines across the company. A value is kept only if its
        // header row passes Allowed and its customer passes Customer.
        var cinsSource=await Read(t,"SELECT DISTINCT d.Cins,h.BolumKodu,h.CariHesapId FROM dbo.IsTanimDetaylari d JOIN dbo.IsTanimlari h ON h.Id=d.IsTanimId WHERE h.SirketKodu=@company AND ISNULL(d.Cins,'')<>''",ct,("@company",C.Company));
        var cins=new HashSet<string>();
        var customerAccess=new Dictionary<int,bool>();
        foreach(var line in cinsSource.Where(r=>Allowed(r)))
        {
            var customerId=I(line,"CariHesapId");
            // Caches access per customer id, so each customer is queried once. CariHesapId 0 makes
            // Customer return null and counts as allowed.
            if(!customerAccess.TryGetValue(customerId,out var allowed))
            {
                try{await Customer(t,customerId,ct);allowed=true;}catch(ErpAccessDeniedException){allowed=false;}
                customerAccess[customerId]=allowed;
            }
            if(allowed)cins.Add(S(line,"Cins"));
        }
        // The HTML note is stored as UTF-8 bytes. A non-byte value, such as DBNull, yields an
        // empty string.
        var html=h.GetValueOrDefault("DetayliHtmlNot") is byte[] htmlBytes?Encoding.UTF8.GetString(htmlBytes):"";
        var lineResult=lines.Select(l=>{if(materialNames.TryGetValue(I(l,"MalzemeId"),out var n)){l["MalzemeKodu"]=n.Item1;l["MalzemeAdi"]=n.Item2;}return l;}).ToArray();
        // A copy of the header without DetayliHtmlNot is returned, so the HTML travels only in the
        // separate html field; h itself still holds it for hashing.
        var header=new Dictionary<string,object?>(h);header.Remove("DetayliHtmlNot");
        await transaction.CommitAsync(ct);
        // Cins values are sorted with the current culture's string comparison.
        return new{header,lines=lineResult,version,types,stages,states,projects,checkoutCins=cins.Order(StringComparer.CurrentCulture).ToArray(),html};
    }
    /// <summary>
    /// Parses one JSON object against the given whitelists. Text keys map JSON null to "". Numbers
    /// accept a JSON number or a string parsed with the invariant culture: "12.5" gives 12.5, while
    /// "12,5" throws FormatException. Dates accept null, and since lines pass no dates list, a date
    /// key on a line is rejected.
    /// </summary>
    private static Dictionary<string,object?> Values(Dictionary<string,JsonElement> input,IEnumerable<string> texts,IEnumerable<string> numbers,IEnumerable<string> bools,IEnumerable<string>? dates=null)
    {
        var result=new Dictionary<string,object?>();
        var allowed=texts.Concat(numbers).Concat(bools).Concat(dates??[]).ToHashSet();
        if(input.Keys.Any(k=>!allowed.Contains(k)&&k!="Id"))throw new ArgumentException("Desteklenmeyen teklif alanı gönderildi.");
        foreach(var k in texts)if(input.TryGetValue(k,out var v))result[k]=v.GetString()??"";
        foreach(var k in numbers)if(input.TryGetValue(k,out var v))result[k]=v.ValueKind==JsonValueKind.String?decimal.Parse(v.GetString()!,CultureInfo.InvariantCulture):v.GetDecimal();
        foreach(var k in bools)if(input.TryGetValue(k,out var v))result[k]=v.GetBoolean();
        foreach(var k in dates??[])if(input.TryGetValue(k,out var v))result[k]=v.ValueKind==JsonValueKind.Null?null:v.GetDateTime();
        return result;
    }
    /// <summary>
    /// activeOnly adds the Aktif requirement to newly chosen materials; projectRequired and
    /// withholdingLimit come from the caller.
    /// </summary>
    internal async Task<object> Save(int id,LantekNewEdit input,bool projectRequired,decimal withholdingLimit,Func<CancellationToken,Task> authorize,CancellationToken ct,bool activeOnly=false)
    {
        if(input.Header is null||input.Lines is null)throw new ArgumentException("Teklif girdileri geçersiz.");
        await using var transaction=await Db.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var t=(SqlTransaction)transaction;
        var h=await Header(t,id,ct);
        var old=await Lines(t,id,ct);
        // The version is checked against rows read under lock, before any change, so a stale
        // client gets a 409 and nothing is written.
        CheckVersion(input.Version,h,old);
        // Header updates accept only the whitelisted fields plus Animsatilacak as a boolean.
        var values=Values(input.Header,HeaderTexts,HeaderNumbers,["Animsatilacak"],HeaderDates);
        // The 2,000,000 limit counts string characters; the stored value is the UTF-8 encoding of
        // the string.
        if(input.Html is not null){if(input.Html.Length>2_000_000)throw new ArgumentException("HTML açıklama boyutu sınırı aşıldı.");values["DetayliHtmlNot"]=Encoding.UTF8.GetBytes(input.Html);}
        // candidate is the merged view used for validation. values holds only the columns that
        // will actually be written.
        var candidate=new Dictionary<string,object?>(h);foreach(var k in values)candidate[k.Key]=k.Value;
        // Relinking to a different request locks and checks the new request, then copies its
        // customer into both the candidate and the write set.
        if(I(candidate,"TalepId")!=I(h,"TalepId"))
        {
            var request=await Request(t,I(candidate,"TalepId"),ct);
            if(request.GetValueOrDefault("Kapandi") is true)throw new CardRuleException("Talep kapanmış.",409);
            // This record's own Id is excluded, so only links from other records require
            // AllowLinkedRequest.
            if(!input.AllowLinkedRequest&&(await Read(t,"SELECT Id FROM dbo.IsTanimlari WHERE TalepId=@request AND SirketKodu=@company AND Id<>@id",ct,("@request",I(candidate,"TalepId")),("@company",C.Company),("@id",id))).Count>0)throw new CardRuleException("Talep daha önce bir işe bağlanmış; devam seçimini onaylayın.",409);
            candidate["CariHesapId"]=values["CariHesapId"]=I(request,"IsteyenCariId");
            var newCustomer=await Customer(t,I(request,"IsteyenCariId"),ct);
            // With no customer on the new request, the name, phone and email are cleared and
            // CariHesapId becomes the request's value of 0.
            candidate["CariAdi"]=values["CariAdi"]=newCustomer is null?"":S(newCustomer,"Adi");
            candidate["CariTel"]=values["CariTel"]=newCustomer is null?"":S(newCustomer,"Tel1");
            candidate["CariEmail"]=values["CariEmail"]=newCustomer is null?"":S(newCustomer,"Email");
        }
        // An empty department is denied even for unrestricted users.
        if(S(candidate,"BolumKodu")==""||!C.Access.Unrestricted&&!C.Access.Departments.Contains(S(candidate,"BolumKodu")))throw new ErpAccessDeniedException();
        // The department must also exist in Bolumler for this company; otherwise a 400 is
        // returned.
        if(!(await Read(t,"SELECT ID FROM dbo.Bolumler WHERE BolumKodu=@code AND SirketKodu=@company",ct,("@code",S(candidate,"BolumKodu")),("@company",C.Company))).Any())throw new CardRuleException("Şb/Bölüm seçimi yapılmalıdır.",400);
        if(I(candidate,"Tipi")<=0)throw new CardRuleException("İş tipi zorunludur.",400);
        // TipAdi is refreshed from IsTanimTipleri when the type changes or the stored name is
        // blank.
        if(I(candidate,"Tipi")!=I(h,"Tipi")||S(candidate,"TipAdi")=="")
        {
            var t0=(await Read(t,"SELECT Adi FROM dbo.IsTanimTipleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(candidate,"Tipi")),("@company",C.Company))).SingleOrDefault()??throw new CardRuleException("İş tipi bulunamadı.",400);
            values["TipAdi"]=S(t0,"Adi");
        }
        // DurumAciklamasi is refreshed only when the status actually changes.
        if(I(candidate,"Durumu")!=I(h,"Durumu"))
        {
            var t0=(await Read(t,"SELECT Adi FROM dbo.IsTanimDurumlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(candidate,"Durumu")),("@company",C.Company))).SingleOrDefault()??throw new CardRuleException("İş durumu bulunamadı.",400);
            values["DurumAciklamasi"]=S(t0,"Adi");
        }
        if(projectRequired&&I(candidate,"ProjeId")<=0)throw new CardRuleException("Proje kodu zorunludur.",400);
        // A positive project id must exist for this company and pass the access check.
        if(I(candidate,"ProjeId")>0){var t0=(await Read(t,"SELECT * FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(candidate,"ProjeId")),("@company",C.Company))).SingleOrDefault();if(t0 is null||!Allowed(t0))throw new ErpAccessDeniedException();}
        if(I(candidate,"CariHesapId")<=0&&!input.AllowMissingCustomer)throw new CardRuleException("Talep - Cari Hesap seçilmemiş. Devam seçimini onaylayın.",409);
        // Code uniqueness is checked only when Kodu changes. The range lock stops another record
        // from taking the same code before commit.
        if(S(candidate,"Kodu")!=S(h,"Kodu")&&(await Read(t,"SELECT Id FROM dbo.IsTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id",ct,("@company",C.Company),("@code",S(candidate,"Kodu")),("@id",id))).Count>0)throw new CardRuleException("İş tanım kodu başka bir kartta kullanılmış.",409);
        var ids=new HashSet<int>();
        var calculations=new List<(int Id,Dictionary<string,object?> Values)>();
        decimal total=0,withholding=0;
        var stages=await Read(t,"SELECT Id,Sira FROM dbo.IsTanimAsamalari WHERE SirketKodu=@company AND Sira BETWEEN 1 AND 7 ORDER BY Sira,Id",ct,("@company",C.Company));
        foreach(var row in input.Lines)
        {
            // A missing Id means a new line (rowId 0).
            row.TryGetValue("Id",out var idV);var rowId=idV.ValueKind==JsonValueKind.Undefined?0:idV.GetInt32();
            if(rowId<0||(rowId>0&&!ids.Add(rowId)))throw new ArgumentException("Teklif satır kimliği geçersiz.");
            // A positive Id must belong to this record's locked lines, so a line from another
            // record cannot be edited through this one.
            var existing=rowId<=0?new Dictionary<string,object?>():old.SingleOrDefault(r=>I(r,"Id")==rowId)??throw new ErpAccessDeniedException();
            var detail=Values(row,LineTexts,LineNumbers,LineBools);
            // current merges the stored row with the input, so unchanged fields still feed the
            // calculation. detail keeps only the sent and computed fields.
            var current=new Dictionary<string,object?>(existing);
            foreach(var x in detail)current[x.Key]=x.Value;
            if(I(current,"MalzemeId")>0)
            {
                var material=(await Read(t,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",I(current,"MalzemeId")),("@company",C.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
                if(!Allowed(material))throw new ErpAccessDeniedException();
                // The service-card rule is applied only to new lines or changed materials: Turu
                // must be 4, and with activeOnly, Aktif must be true. An unchanged existing
                // material is not rechecked.
                if((rowId==0||I(current,"MalzemeId")!=I(existing,"MalzemeId"))&&(I(material,"Turu")!=4||(activeOnly&&material.GetValueOrDefault("Aktif") is not true)))throw new CardRuleException("Bu form için geçerli bir hizmet kartı seçin.",400);
            }
            var calc=LantekNewRules.Calculate(new(N(current,"Miktar"),N(current,"NetKg"),N(current,"ToplamSureDk"),N(current,"BirimFiyat"),N(current,"BirimFiyatBukum"),N(current,"BirimFiyatKesim"),N(current,"BirimFiyatPlazma"),N(current,"BirimFiyatFire"),N(current,"KdvOrani"),N(current,"TevkifatOran")));
            total+=calc.Total;withholding+=calc.Withholding;
            // Tutar and Net both receive the calculated net amount.
            detail["Tutar"]=calc.Net;detail["Net"]=calc.Net;detail["KdvTutar"]=calc.Vat;detail["TevkifatTutar"]=calc.Withholding;
            if(rowId==0){detail["Tur"]=2;detail["IsTanimId"]=id;detail["Faturalandi"]=false;detail["Isk1"]=detail["Isk2"]=detail["Isk3"]=0m;}
            // Every saved line is marked not completed and gets Asama1Id to Asama7Id from the
            // current stages; a missing Sira gives 0. def is the same dictionary as detail.
            detail["Tamamlandi"]=false;for(var n=1;n<=7;n++){var def=detail;def["Asama"+n+"Id"]=stages.FirstOrDefault(r=>I(r,"Sira")==n)?.GetValueOrDefault("Id")??0;}
            calculations.Add((rowId,detail));
        }
        // Low withholding needs confirmation. For example, a total of 5000 with withholding 100
        // and a limit of 10000 gives a 409 unless AllowLowWithholding is set. A zero total or zero
        // withholding skips the check.
        if(total>0&&withholding>0&&total<withholdingLimit&&!input.AllowLowWithholding)throw new CardRuleException("Tevkifat sınırının altında tevkifat uygulanmış. Devam seçimini onaylayın.",409);
        // Stored lines absent from the input are deleted. An invoiced one aborts the save, and the
        // rollback also undoes deletes already made in this loop.
        foreach(var r in old.Where(r=>!ids.Contains(I(r,"Id"))))
        {
            var current=r;
            if(current.GetValueOrDefault("Faturalandi") is true)throw new CardRuleException("Faturalanmış satır silinemez.",409);
            // Each deletion is audited before it happens, with the document date (Tarih, else
            // BaslamaTarihi), the code, the line amount, the customer and the line description.
            await Audit(t,id,"Lantek teklif kalemi silindi",ErpBusinessLog.Document(h.GetValueOrDefault("Tarih")??h.GetValueOrDefault("BaslamaTarihi"),S(h,"Kodu"),"Lantek iş teklifi",N(current,"Tutar"),S(h,"CariAdi"),null,null,S(current,"Aciklama"),"Tutar (TL)"),ct,true);
            await Read(t,"DELETE dbo.IsTanimDetaylari WHERE Id=@id AND IsTanimId=@parent",ct,("@id",I(current,"Id")),("@parent",id));
        }
        // The number is consumed after all validation and before the header write, inside the same
        // transaction, using the candidate code and department.
        await ErpNumbering.Consume(Db,t,new(C.Company,C.UserId,S(candidate,"BolumKodu"),21,12),input.NumberMode,input.NumberId,S(candidate,"Kodu"),ct);
        values["DuzeltenKullaniciId"]=C.UserId;values["DuzeltenKullaniciAdiSoyadi"]=C.UserName+" · Web App";values["DuzeltmeZamani"]=LantekNewService.LocalNow;
        // Only values is written: the changed fields, the derived names and the modifier stamps.
        await Write(t,"IsTanimlari","Id",id,values,ct);
        // Lines with Id 0 are inserted and the rest updated, in input order.
        foreach(var item in calculations)await Write(t,"IsTanimDetaylari","Id",item.Id,item.Values,ct);
        await Audit(t,id,"Lantek iş teklifi değiştirildi",S(candidate,"Kodu")+" | "+calculations.Count+" satır | Toplam "+total.ToString(CultureInfo.InvariantCulture)+" TL",ct);
        await authorize(ct);
        await t.CommitAsync(ct);
        // Open runs after commit in its own transaction, so the returned version matches the saved
        // state for the next Save.
        return await Open(id,ct);
    }
    internal async Task<object> Files(int id,CancellationToken ct)
    {
        // Header is called only for its access check. Images are also filtered by company, while
        // documents are filtered by IsTanimId alone.
        await Header(null,id,ct);
        var images=await Read(null,"SELECT ID id,GrupAdi,AnaResim FROM dbo.IsTanimResimleri WHERE IsTanimId=@id AND SirketKodu=@company ORDER BY GrupAdi,ID",ct,("@id",id),("@company",C.Company));
        var docs=await Read(null,"SELECT Id id,DosyaAdi,Aciklama FROM dbo.IsTanimDokuman WHERE IsTanimId=@id ORDER BY Id",ct,("@id",id));
        return new{images,documents=docs,groups=images.Select(r=>S(r,"GrupAdi")).Distinct().ToArray()};
    }
    /// <summary>
    /// Header enforces access first. A file id not under this record is reported as access denied,
    /// and a row with no bytes returns 404.
    /// </summary>
    internal async Task<(byte[] Data,string Type,string Name)> Download(int id,int file,bool image,CancellationToken ct)
    {
        await Header(null,id,ct);
        var data=(await Read(null,image
            ?"SELECT img1 data,GrupAdi name FROM dbo.IsTanimResimleri WHERE IsTanimId=@id AND ID=@file AND SirketKodu=@company"
            :"SELECT Belge data,DosyaAdi name FROM dbo.IsTanimDokuman WHERE IsTanimId=@id AND Id=@file",ct,
            ("@id",id),("@file",file),("@company",C.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(data.GetValueOrDefault("data") is not byte[] bytes)throw new CardRuleException("Dosya boş.",404);
        var type="application/octet-stream";
        // Images are identified and opened, and SVG content is rendered to PNG bytes. Other files
        // are served as application/octet-stream.
        if(image){
            var (format, guessedType) = ErpRasterImage.Identify(bytes);
            using var img = ErpRasterImage.Open(bytes);
            type = guessedType;
            if (format == ImageMagick.MagickFormat.Svg) bytes = img.ToByteArray(ImageMagick.MagickFormat.Png);
        }
        // GetFileName drops any directory part of the stored name.
        return(bytes,type,Path.GetFileName(S(data,"name")));
    }
    internal async Task<object> ChangeFile(int id,LantekNewFile input,Func<CancellationToken,Task> authorize,CancellationToken ct)
    {
        // Exactly five actions are accepted. Name, Description, Group and Bytes must be non-null
        // even for delete and main-image actions.
        if(input.Action is not ("image-add" or "image-delete" or "image-main" or "document-add" or "document-delete"))throw new ArgumentException("Dosya komutu geçersiz.");
        // The 24,000,000-character cap on the base64 text leaves room for the 16,000,000-byte
        // decoded limit, which encodes to about 21.3 million characters.
        if(input.Name is null||input.Description is null||input.Group is null||input.Bytes is null||input.Bytes.Length>24_000_000)throw new ArgumentException("Dosya girdisi geçersiz.");
        await using var transaction=await Db.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var t=(SqlTransaction)transaction;
        var h=await Header(t,id,ct);
        var image=input.Action.StartsWith("image-");
        string table=image?"IsTanimResimleri":"IsTanimDokuman",key=image?"ID":"Id",detail;
        if(input.Action.EndsWith("-add"))
        {
            byte[] bytes;try{bytes=Convert.FromBase64String(input.Bytes);}catch(FormatException){throw new ArgumentException("Dosya içeriği geçersiz.");}
            if(bytes.Length==0||bytes.Length>16_000_000)throw new ArgumentException("Dosya en fazla 16 MB olabilir.");
            Dictionary<string,object?> row;
            if(image){
                using var probe = ErpRasterImage.Open(bytes);
                row = new(){
                    ["img1"] = bytes, ["SirketKodu"] = C.Company, ["IsTanimId"] = id, ["GrupAdi"] = input.Group
                };
            } else {
                var file = Path.GetFileName(input.Name);
                if (file == "") throw new ArgumentException("Dosya adı gereklidir.");
                var extension = Path.GetExtension(file);
                // The extension is matched case-insensitively. "Report.PDF" gives DosyaTuru
                // "application/pdf" while Uzanti keeps ".PDF", and unlisted extensions give
                // "application/diger".
                var typeName = extension.ToLowerInvariant() switch
                {
                    ".pdf" => "pdf",
                    ".xls" => "xls",
                    ".xlsx" => "xlsx",
                    ".jpg" => "jpg",
                    ".png" => "png",
                    ".doc" => "doc",
                    ".docx" => "docx",
                    ".zip" => "zip",
                    ".rar" => "rar",
                    _ => "diger"
                };
                row = new(){
                    ["Belge"]=bytes,
                    ["DosyaAdi"]=file,
                    ["Uzanti"]=extension,
                    ["Aciklama"]=input.Description,
                    ["BelgeTuru"]=0,
                    ["BelgeTuruYazi"]="",
                    ["YuklemeKonumu"]=file,
                    ["IsTanimId"]=id,
                    ["KullaniciId"]=C.UserId,
                    ["DosyaTuru"]="application/"+typeName
                };
            }
            await Write(t,table,key,0,row,ct);detail=S(h,"Kodu")+" | "+Path.GetFileName(input.Name);
        }
        else
        {
            // Table and key come only from the two constant choices above. The row is locked and
            // must belong to this record, and images must also match the company.
            var current=(await Read(t,$"SELECT * FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE {key}=@file AND IsTanimId=@id"+(image?" AND SirketKodu=@company":""),ct,("@file",input.FileId),("@id",id),("@company",C.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
            detail=S(h,"Kodu")+" | "+S(h,"Adi")+" | "+(image?S(current,"GrupAdi"):S(current,"DosyaAdi"))+" | "+(image?"":S(current,"Aciklama"));
            // Clearing AnaResim on all of the record's images before setting the chosen one leaves
            // at most one main image.
            if(input.Action=="image-main"){await Read(t,"UPDATE dbo.IsTanimResimleri SET AnaResim=0 WHERE IsTanimId=@id AND SirketKodu=@company",ct,("@id",id),("@company",C.Company));await Write(t,table,key,input.FileId,new(){["AnaResim"]=true},ct);}
            else await Read(t,$"DELETE dbo.{table} WHERE {key}=@file AND IsTanimId=@id",ct,("@file",input.FileId),("@id",id));
        }
        // Delete actions pass deleted=true to the audit entry.
        await Audit(t,id,"Lantek teklif eki "+input.Action,detail,ct,input.Action.EndsWith("-delete"));
        await authorize(ct);
        // Files re-reads the list after commit, with its own access check.
        await t.CommitAsync(ct);return await Files(id,ct);
    }
    /// <summary>
    /// Copies the snapshot's parts into a session temp table, queries it once per selected sheet,
    /// then drops it. Line creation and merging are left to LantekNewRules.
    /// </summary>
    private async Task<LantekNewLine[]> Prepare(SqlTransaction t,LantekNewSnapshot snapshot,LantekNewSheet[] sheets,bool quantityMode,CancellationToken ct)
    {
        // SELECT TOP(0) INTO creates an empty #QuantumLantekNewParts with the column types of
        // dbo.LantekYeniJobList.
        await Read(t,
            "SELECT TOP(0) JobRef,ParcaAdi,Miktar,Operasyon,Kalite,Kalinlik,NetKg,ToplamBrutKg,NstRef,ToplamSure INTO #QuantumLantekNewParts FROM dbo.LantekYeniJobList",
            ct);
        using var data = new DataTable();
        // Each tuple is (temp column, snapshot key, CLR type). String columns are read through S,
        // and other columns use the raw value or DBNull.
        var columns=new[]{("JobRef","DIS_JobRef",typeof(string)),("ParcaAdi","PrdRef",typeof(string)),("Miktar","ADET",typeof(decimal)),("Operasyon","Operasyon",typeof(string)),("Kalite","DIS_MatRef",typeof(string)),("Kalinlik","DIS_Thickness",typeof(decimal)),("NetKg","Weight",typeof(decimal)),("ToplamBrutKg","TOPLAMBRUT",typeof(decimal)),("NstRef","NstRef",typeof(string)),("ToplamSure","TOPLAMSURE",typeof(decimal))};
        foreach(var column in columns)data.Columns.Add(column.Item1,column.Item3);
        foreach(var part in snapshot.Parts)data.Rows.Add(columns.Select(m=>m.Item3==typeof(string)?(object)S(part,m.Item2):part.GetValueOrDefault(m.Item2)??DBNull.Value).ToArray());
        using (var bulk = new SqlBulkCopy(Db, SqlBulkCopyOptions.Default, t))
        {
            // Passing t enlists the bulk copy in the transaction so it writes into the temp table
            // of this session.
            bulk.DestinationTableName = "#QuantumLantekNewParts";bulk.BulkCopyTimeout=Timeout;foreach(var column in columns)bulk.ColumnMappings.Add(column.Item1,column.Item1);
            await bulk.WriteToServerAsync(data,ct);
        }
        var result=new List<LantekNewLine>();
        foreach(var sheet in sheets)
        {
            // Quantity mode returns each matching part row. Otherwise rows are grouped by
            // Operasyon, summing gross weight and quantity, for the sheet's job, nest, quality and
            // thickness.
            var sql=quantityMode?"SELECT * FROM #QuantumLantekNewParts":"SELECT Operasyon,SUM(ToplamBrutKg) ToplamBrutKg,SUM(Miktar) Miktar FROM #QuantumLantekNewParts";
            sql+=" WHERE JobRef=@job AND NstRef=@nest AND Kalite=@quality AND Kalinlik=@thickness";if(!quantityMode)sql+=" GROUP BY Operasyon";
            var rows=await Read(t,sql,ct,("@job",sheet.Job),("@nest",sheet.Nest),("@quality",sheet.Quality),("@thickness",sheet.Thickness));
            // A null gross weight, including a SUM over only null values, aborts the whole Create
            // with a 409.
            if(rows.Any(r=>r.GetValueOrDefault("ToplamBrutKg") is null))throw new CardRuleException("Lantek brüt ağırlığı hesaplanamıyor. İşin kullanım oranını ve yerleşim verilerini kontrol edin; teklif kaydedilmedi.",409);
            var parts=rows.Select(r=>new LantekNewPart(sheet.Job,sheet.Nest,sheet.Quality,sheet.Thickness,S(r,"Operasyon"),S(r,"ParcaAdi"),N(r,"Miktar"),N(r,"ToplamBrutKg"),N(r,"NetKg"),N(r,"ToplamSure")));
            var lines=LantekNewRules.Create(parts,[sheet],quantityMode);
            // lines[i] is paired with rows[i] by index, so a part with no ToplamSure gets null
            // Minutes instead of a number.
            if(quantityMode)for(var i=0;i<lines.Length;i++)if(rows[i].GetValueOrDefault("ToplamSure")is null)lines[i]=lines[i] with{Minutes=null};
            result.AddRange(lines);
        }
        // Dropping the table lets a later Prepare on the same connection create it again.
        await Read(t,"DROP TABLE #QuantumLantekNewParts",ct);
        // Quantity mode keeps every per-sheet line. Otherwise the lines from all sheets are merged
        // by Combine.
        return quantityMode?[.. result]:LantekNewRules.Combine(result);
    }
}
