/*
 * Provides load, save, delete-preview, delete and linked-cancel operations for a bank service
 * invoice, which is a graph of four linked rows: a bank voucher, an invoice header with its lines,
 * and one bank movement. Every public path runs inside a SQL transaction held in the shared
 * transaction field. Graph loads and locks the rows, Guard checks that the graph is still within
 * the simple form this class can change, and FaturaKaydet writes all four parts. Open and
 * DeletePreview return a SHA-256 Version of the loaded graph, and Save and Delete refuse to run
 * unless the caller sends that same value back.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Globalization;
using BrivoVel.Application;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// The connection, context, policy, command timeout and verify callback are supplied by the caller.
/// The instance holds one mutable transaction, so it should run one operation at a time.
/// </summary>
internal sealed class BankInvoiceStore(SqlConnection connection,BankVoucherContext context,BankInvoicePolicy policy,int timeout,Action verifySource)
{
    /// <summary>
    /// The verify callback runs at the start of each operation and again just before most commits.
    /// If it throws, the transaction is disposed without a commit.
    /// </summary>
    private SqlConnection db=connection;private BankVoucherContext ctx=context;private BankInvoicePolicy access=policy;private int commandTimeout=timeout;private Action verify=verifySource;
    /// <summary>
    /// Set at the start of each operation and cleared in its finally block. Rows, Execute and Write
    /// all pass it to their commands, so every statement in an operation shares the same
    /// transaction.
    /// </summary>
    private SqlTransaction? transaction;
    private BankContext Bank=>ctx.Bank;
    /// <summary>
    /// Movement is an empty dictionary when the invoice has no movement row. Graph allows that only
    /// for a cancelled invoice.
    /// </summary>
    internal sealed record InvoiceGraph(Dictionary<string,object> Voucher,Dictionary<string,object> Invoice,List<Dictionary<string,object>> Lines,Dictionary<string,object> Movement);
    /// <summary>
    /// These are the invoice columns that Open projects to the client. Guard also uses them as an
    /// allow-list: a present value in any other column blocks editing, so a new column that holds
    /// data must be added here.
    /// </summary>
    private static readonly HashSet<string> HeaderFields="BelgeId,Turu,SirketKodu,BolumKodu,Tarih,Vade,No,BelgeNo,Aciklama,CariId,CariSubeId,BankaId,Banka,BankaFisiVar,BankaHareketId,AmbarId,PlasiyerId,Durumu,GizliBelge,Brut,Net,Kdv,GenelToplam,Isk,GenelIsk1,GenelIskTutar1,DovizTuru,DovizKuru,DovizGenelToplam,Ozelkod,KalemSayisi,EklemeZamani,EkleyenKullaniciId,EkleyenKullaniciAdiSoyadi,DuzeltmeZamani,DuzeltenKullaniciId,DuzeltenKullaniciAdiSoyadi".Split(',')
        .ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// This is the allow-list for line columns, used both by Open's projection and by Guard's
    /// extra-column check.
    /// </summary>
    private static readonly HashSet<string> LineFields="ID,BelgeId,SirketKodu,BolumKodu,Turu,Tarih,No,MalzemeId,Miktar,AnaMiktari,Brm,BrmSira,BrmCarpani,BrmFiyati,KdvOran,Brut,Net,Kdv,GenelTutar,GirisCikisKodu,CariHesapId,AmbarKodu,DovizTuru,DovizKuru,DovizBirimFiyat,DovizGenelTutar,GizliBelge,ProjeId,MasrafMerkeziId,PlasiyerId,Aciklama,SiraNo".Split(',').ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// These are the movement columns that Guard tolerates. A present value in any column not
    /// listed here makes the graph uneditable.
    /// </summary>
    private static readonly HashSet<string> MovementFields="ID,SirketKodu,BolumKodu,Turu,Tarih,No,Aciklama,BankaId,BankaFisId,HareketModul,HareketBelgeId,CariId,Tutar,Borc,Alacak,GirisCikisKodu,Komisyon,DovizTuru,DovizKuru,DovizTutar,GizliBelge,ProjeId,PlasiyerId,VirmanSatirHareketi,KayitTarihi,DuzenlemeTarihi".Split(',').ToHashSet();
    /// <summary>
    /// These are the voucher columns that Guard tolerates, under the same rule as the movement
    /// list.
    /// </summary>
    private static readonly HashSet<string> VoucherFields= "ID,SirketKodu,BolumKodu,Turu,No,Tarih,BelgeNo,Aciklama,BankaId,FaturaModulu,BagliBelgeFaturaId,Durumu,GizliBelge,Tutar,Ozelkod,EklemeZamani,EkleyenKullaniciId,EkleyenKullaniciAdiSoyadi,DuzeltmeZamani,DuzeltenKullaniciId,DuzeltenKullaniciAdiSoyadi".Split(',').ToHashSet();
    /// <summary>
    /// Keeps only the listed keys. Decimals are turned into invariant-culture strings, so 1180.50m
    /// becomes "1180.50" whatever the server culture is.
    /// </summary>
    internal static object Project(Dictionary<string,object> row,HashSet<string> fields)=>row.Where(p=>fields.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value is decimal m?m.ToString(System.Globalization.CultureInfo.InvariantCulture):p.Value);
    /// <summary>
    /// Reads a column as an int or a decimal. A missing key or a null value gives 0, so a lookup on
    /// the empty Movement dictionary returns 0.
    /// </summary>
    private static int I(Dictionary<string,object> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);private static decimal N(Dictionary<string,object> r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0);
    /// <summary>
    /// S gives an empty string for a missing key. B is true only when the value is the boxed bool
    /// true.
    /// </summary>
    private static string S(Dictionary<string,object> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";private static bool B(Dictionary<string,object> r,string k)=>r.GetValueOrDefault(k) is true;
    /// <summary>
    /// Decides whether an unlisted column holds data. Null, DBNull, blank strings, false, empty
    /// byte arrays and numeric zero count as absent. Any DateTime counts as present.
    /// </summary>
    private static bool Present(object value)=>value switch{null or DBNull=>false,string s=>!string.IsNullOrWhiteSpace(s),bool b=>b,byte[] bytes=>bytes.Length!=0,DateTime=>true,_=>Convert.ToDecimal(value)!=0m};
    /// <summary>
    /// Serializes the value to JSON, hashes the UTF-8 bytes with SHA-256 and returns the hash as
    /// hex. Any change to any loaded column changes the version. Version(new{}) is the fixed token
    /// for a new form.
    /// </summary>
    private static string Version(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    private System.Threading.Tasks.Task<List<Dictionary<string,object>>> Rows(string sql,System.Threading.CancellationToken ct,params (string Name,object Value)[] args)=>SqlRowReader.Read(db,transaction,sql,commandTimeout,ct,args);
    /// <summary>
    /// Reads the table schema inside the current transaction and validates the values against it.
    /// The id==0 flag marks an insert. The writer then inserts or updates by key and returns the
    /// row id.
    /// </summary>
    private async System.Threading.Tasks.Task<int> Write(string table,string key,int id,Dictionary<string,object> values,System.Threading.CancellationToken ct)
    {SqlRecordSchema.Validate(await SqlRecordSchema.Read(db,transaction,table,commandTimeout,ct),values,id==0);return await SqlRecordWriter.Write(db,transaction,table,key,id,values,commandTimeout,ct);}
    /// <summary>
    /// Null argument values are sent as DBNull.Value.
    /// </summary>
    private async System.Threading.Tasks.Task Execute(string sql,System.Threading.CancellationToken ct,params (string Name,object Value)[] args)
    {using var c=new SqlCommand(sql,db,transaction){CommandTimeout=commandTimeout};foreach(var (n,v) in args)c.Parameters.AddWithValue(n,v??DBNull.Value);await c.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Accepts only years from 1900 through 9998. The HOLDLOCK read, under the serializable
    /// transaction, keeps the lock range in place until commit, so a lock period covering the date
    /// cannot be added concurrently.
    /// </summary>
    private async System.Threading.Tasks.Task GuardDate(DateTime date,System.Threading.CancellationToken ct)
    {if(date.Year<1900||date.Year>=9999)throw new ArgumentException("Fatura tarihi geçersiz.");var l=await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3,7) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",Bank.Company),("@date",date));if(l.Count>0)throw new CardRuleException("Fatura/banka tarihi kilitli dönemdedir.",409);}
    /// <summary>
    /// Loads the bank account for the current company. A missing row and a failed
    /// authorization-code check both throw access denied. Only when active is true does an inactive
    /// account raise a 409.
    /// </summary>
    private async System.Threading.Tasks.Task<Dictionary<string,object>> Account(int id,bool active,System.Threading.CancellationToken ct)
    {var a=(await Rows("SELECT ID,HesapKodu,HesapAdi,DovizTuru,Aktif,YetkiKodu,BolumKodu FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!ctx.Code(a["YetkiKodu"]))throw new ErpAccessDeniedException();if(active&&a["Aktif"] is false)throw new CardRuleException("Banka hesabı pasif.",409);return a;}
    /// <summary>
    /// Accepts only a material of Turu 4 that has a base unit. The department check is skipped when
    /// the material has no BolumKodu. Loads made with active=false let existing invoices open even
    /// after a service card is deactivated.
    /// </summary>
    private async System.Threading.Tasks.Task<Dictionary<string,object>> Service(int id,bool active,System.Threading.CancellationToken ct)
    {var m=(await Rows("SELECT MalzemeId,Kodu,Adi,Brm1,Turu,Aktif,YetkiKodu,BolumKodu,Kdv,AlisKdv FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!ctx.Code(m["YetkiKodu"])||(!string.IsNullOrEmpty(S(m,"BolumKodu"))&&!ctx.Department(m["BolumKodu"])))throw new ErpAccessDeniedException();if(I(m,"Turu")!=4||(active&&m["Aktif"] is false)||string.IsNullOrWhiteSpace(S(m,"Brm1")))throw new CardRuleException("Aktif hizmet kartı ve temel birimi seçilmelidir.",409);return m;}
    /// <summary>
    /// When voucherId is 0, only the type is validated and the Add permission checked, and an empty
    /// form is returned with Version(new{}). Save later expects exactly that token for a new
    /// invoice.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Open(int voucherId,int type,System.Threading.CancellationToken ct,bool inspect=false)
    {verify();await using var t=(SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable,ct);transaction=t;try
    {if(voucherId==0){BankServiceInvoiceRules.DocumentType(type);if(!access.Add)throw new ErpAccessDeniedException();await t.CommitAsync(ct);return new{Id=0,Type=type,Scope=ctx.Scope,Version=Version(new{}),Voucher=(object?)null,Materials=Array.Empty<object>()};}
        // With inspect set, the Guard checks and the Edit permission are skipped, so a graph that
        // cannot be edited can still be viewed.
        var graph=await Graph(voucherId,ct);if(!inspect){await Guard(graph,0,ct);if(!access.Edit)throw new ErpAccessDeniedException();}
        // Loads each distinct service once. For example, lines with services 7, 7 and 9 produce
        // two material entries.
        var materials=new List<object>();foreach(var id in graph.Lines.Select(l=>I(l,"MalzemeId")).Distinct()){var m=await Service(id,false,ct);materials.Add(new{Id=id,Code=S(m,"Kodu"),Name=S(m,"Adi"),Unit=S(m,"Brm1")});}
        // The version is computed before commit from the same locked graph. Save and Delete
        // compare against it to detect any change made in between.
        var version=Version(graph);await t.CommitAsync(ct);return new{Id=voucherId,Type=I(graph.Voucher,"Turu"),Scope=ctx.Scope,Version=version,Inspect=inspect,Voucher=Project(graph.Invoice,HeaderFields),Lines=graph.Lines.Select(l=>Project(l,LineFields)),Materials=materials};
    }finally{transaction=null;}}
    /// <summary>
    /// The beforeCommit callback runs inside the same transaction after all writes. If it throws,
    /// nothing is committed.
    /// </summary>
    internal async System.Threading.Tasks.Task<BankInvoiceResult> Save(BankServiceInvoiceInput input,System.Threading.CancellationToken ct,Func<SqlTransaction,BankInvoiceResult,System.Threading.CancellationToken,System.Threading.Tasks.Task>? beforeCommit=null)
    {if(input.Scope!=ctx.Scope)throw new CardRuleException("Şirket/kullanıcı değişti; formu yeniden açın.",409);verify();await using var t=(SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable,ct);transaction=t;try{
        // When editing, the graph is reloaded and its hash must match the version sent by the
        // client. The graph must pass Guard, and the voucher type cannot change. When creating,
        // the client must send the empty-form token.
        InvoiceGraph? old=null;if(input.Id>0){old=await Graph(input.Id,ct);if(Version(old)!=input.Version)throw new CardRuleException("Fatura veya banka kaydı değişti; yeniden açın.",409);await Guard(old,0,ct);if(I(old.Voucher,"Turu")!=input.Type)throw new ArgumentException("Fatura türü değiştirilemez.");}else if(input.Version!=Version(new{}))throw new CardRuleException("Yeni fatura formunu yeniden açın.",409);
        // Verify runs once more right before commit, after the callback.
        var result=await FaturaKaydet(input,old,ct);if(beforeCommit!=null)await beforeCommit(t,result,ct);verify();await t.CommitAsync(ct);return result;
    }finally{transaction=null;}}
    /// <summary>
    /// Creates an invoice inside a transaction owned by the caller and does not commit. There is no
    /// version check, and the transaction field is cleared while the parent transaction stays open.
    /// </summary>
    internal async System.Threading.Tasks.Task<BankInvoiceResult> CreateInTransaction(BankServiceInvoiceInput input,SqlTransaction parent,System.Threading.CancellationToken ct)
    {transaction=parent;try{verify();var created=await FaturaKaydet(input,null,ct);verify();return created;}finally{transaction=null;}}
    /// <summary>
    /// An id of 0 means no reference and passes. A negative id, or a positive id without exactly
    /// one company row, throws. The table and key names are interpolated, and every call site
    /// passes literal names.
    /// </summary>
    private async System.Threading.Tasks.Task Reference(string table,string key,int id,System.Threading.CancellationToken ct)
    {if(id<0||(id>0&&(await Rows($"SELECT [{key}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company))).Count!=1))throw new ErpAccessDeniedException();}
    /// <summary>
    /// Creating needs the Add permission and editing needs Edit. The amounts are calculated once
    /// here, and the header, line, voucher and movement values are all taken from them.
    /// </summary>
    private async System.Threading.Tasks.Task<BankInvoiceResult> FaturaKaydet(BankServiceInvoiceInput input,InvoiceGraph? old,System.Threading.CancellationToken ct)
    {if(old==null?!access.Add:!access.Edit)throw new ErpAccessDeniedException();int docType=BankServiceInvoiceRules.DocumentType(input.Type);var amounts=BankServiceInvoiceRules.Calculate(input.Type,input.Lines);
        // Negative ids are rejected. Setting the hidden flag requires the hidden-document right.
        if(input.Id<0||!ctx.Department(input.Department)||(input.Hidden==true&&!ctx.CanHidden))throw new ErpAccessDeniedException();
        // The number is required. The description may be empty but is limited to 499 characters,
        // and the document number is limited to 50. Currency id 1 must use rate 1; for example,
        // currency 1 with rate 1.05 is rejected. The department must exist for the company.
        DocumentVisibilityRules.Demand(input.Hidden,old?.Invoice.GetValueOrDefault("GizliBelge") as bool?,old!=null,ctx.CanHidden,ctx.TriState);if(input.NumberMode is not ("manual"or"standard"or"dynamic")||string.IsNullOrWhiteSpace(input.Number)||input.Description==null||input.Description.Length>499||input.DocumentNumber==null||input.DocumentNumber.Length>50)throw new ArgumentException("Fatura numarası ve açıklamasını kontrol edin.");await GuardDate(input.Date,ct);await Account(input.BankId,true,ct);if(input.Rate<=0||input.CurrencyId<=0||(input.CurrencyId==1&&input.Rate!=1)||(await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id",ct,("@id",input.CurrencyId))).Count!=1)throw new ArgumentException("Döviz türü/kur geçersiz.");if((await Rows("SELECT BolumKodu FROM dbo.Bolumler WHERE BolumKodu=@dept AND SirketKodu=@company",ct,("@dept",input.Department),("@company",Bank.Company))).Count!=1)throw new ErpAccessDeniedException();
        // The warehouse row is kept for its AmbarKodu, which is copied onto every line.
        var warehouse=(await Rows("SELECT ID,AmbarKodu FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",input.WarehouseId),("@company",Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // Each required-field flag needs a positive id. Input type 54 also applies the purchase
        // salesperson rule. Each reference id is then checked to exist for the company.
        if((ctx.ProjectRequired&&input.ProjectId<=0)||(access.CostCenterRequired&&input.CostCenterId<=0)||(ctx.SalespersonRequired&&input.SalespersonId<=0)||(input.Type==54&&ctx.PurchaseSalespersonRequired&&input.SalespersonId<=0))throw new ArgumentException("Zorunlu proje, masraf merkezi ve plasiyer alanlarını doldurun.");await Reference("ProjeKodlari","Id",input.ProjectId,ct);await Reference("MasrafMerkezleri","Id",input.CostCenterId,ct);await Reference("Plasiyer","PlasiyerId",input.SalespersonId,ct);
        // Numbers must be unique per company and document type. The record's own BelgeId is
        // excluded, or 0 for a new invoice. The UPDLOCK and HOLDLOCK range lock blocks a
        // concurrent insert of the same number until commit.
        if((await Rows("SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND BelgeId<>@id",ct,("@company",Bank.Company),("@type",docType),("@no",input.Number.Trim()),("@id",old==null?0:I(old.Invoice,"BelgeId")))).Count>0)throw new CardRuleException("Bu tür ve numarada fatura var; numarayı yenileyin.",409);
        // Services are loaded in input order, so services[i] matches input.Lines[i] and
        // amounts.Lines[i].
        var services=new List<Dictionary<string,object>>();foreach(var line in input.Lines)services.Add(await Service(line.ServiceId,true,ct));
        // The foreign-currency total is the local total divided by the rate. For example, 1180 at
        // a rate of 20 gives 59. Brut is set equal to Net because no discount is written.
        var now=DateTime.Now;var who=Bank.UserName+" · Web App";var invoice=new Dictionary<string,object>{["Turu"]=(short)docType,["SirketKodu"]=Bank.Company,["BolumKodu"]=input.Department,["Tarih"]=input.Date,["Vade"]=input.Date,["No"]=input.Number.Trim(),["BelgeNo"]=input.DocumentNumber,["Aciklama"]=input.Description,["CariId"]=0,["CariSubeId"]=0,["BankaId"]=input.BankId,["Banka"]=true,["BankaFisiVar"]=true,["AmbarId"]=input.WarehouseId,["PlasiyerId"]=input.SalespersonId,["Durumu"]=(short)0,["GizliBelge"]=input.Hidden,["Brut"]=amounts.Net,["Net"]=amounts.Net,["Kdv"]=amounts.Vat,["GenelToplam"]=amounts.Total,["Isk"]=0m,["GenelIsk1"]=0m,["GenelIskTutar1"]=0m,["DovizTuru"]=(short)input.CurrencyId,["DovizKuru"]=input.Rate,["DovizGenelToplam"]=amounts.Total/input.Rate,["Ozelkod"]="Banka Hizmet",["KalemSayisi"]=input.Lines.Length};
        // Creation stamps, and the listed flags set to false, are written only on insert. An
        // update writes only the modification stamps and leaves those columns as they were.
        if(old==null){invoice["EklemeZamani"]=now;invoice["EkleyenKullaniciId"]=Bank.UserId;invoice["EkleyenKullaniciAdiSoyadi"]=who;foreach(var flag in "Muhasebelesti,Efatura,Earsivfatura,Eirsaliye,Pesin,Personel,IhracKayitli".Split(','))invoice[flag]=false;}else{invoice["DuzeltmeZamani"]=now;invoice["DuzeltenKullaniciId"]=Bank.UserId;invoice["DuzeltenKullaniciAdiSoyadi"]=who;}
        // An id of 0 inserts a new invoice. Otherwise the existing BelgeId is updated.
        int invoiceId=await Write("Belgeler","BelgeId",old==null?0:I(old.Invoice,"BelgeId"),invoice,ct);
        // Every line has quantity 1 and unit factor 1, with the entered amount as the unit price.
        // GirisCikisKodu is -1 for document type 9 and 1 otherwise. SiraNo numbers the lines from
        // 1.
        for(int i=0;i<input.Lines.Length;i++){var item=input.Lines[i];var a=amounts.Lines[i];var values=new Dictionary<string,object>{["BelgeId"]=invoiceId,["SirketKodu"]=Bank.Company,["BolumKodu"]=input.Department,["Turu"]=(short)docType,["Tarih"]=input.Date,["No"]=input.Number.Trim(),["MalzemeId"]=item.ServiceId,["Miktar"]=1m,["AnaMiktari"]=1m,["Brm"]=S(services[i],"Brm1"),["BrmSira"]=(short)1,["BrmCarpani"]=1m,["BrmFiyati"]=item.Amount,["KdvOran"]=item.Vat,["Brut"]=a.Gross,["Net"]=a.Net,["Kdv"]=a.Tax,["GenelTutar"]=a.Total,["GirisCikisKodu"]=(short)(docType==9?-1:1),["CariHesapId"]=0,["AmbarKodu"]=S(warehouse,"AmbarKodu"),["DovizTuru"]=(short)input.CurrencyId,["DovizKuru"]=input.Rate,["DovizBirimFiyat"]=item.Amount/input.Rate,["DovizGenelTutar"]=a.Total/input.Rate,["GizliBelge"]=input.Hidden,["ProjeId"]=input.ProjectId,["MasrafMerkeziId"]=input.CostCenterId,["PlasiyerId"]=input.SalespersonId,["Aciklama"]=item.Description,["SiraNo"]=i+1};
            // Existing line IDs are reused by position in the SiraNo/ID order that Graph uses. For
            // example, 3 old lines and 4 new ones update three rows and insert one.
            await Write("BelgeDetaylari","ID",old!=null&&i<old.Lines.Count?I(old.Lines[i],"ID"):0,values,ct);}
        // Old lines beyond the new count are deleted. For example, 3 old lines and 2 new ones
        // delete the third.
        if(old!=null)foreach(var old2 in old.Lines.Skip(input.Lines.Length))await Execute("DELETE dbo.BelgeDetaylari WHERE ID=@id AND BelgeId=@invoice",ct,("@id",I(old2,"ID")),("@invoice",invoiceId));
        // The voucher stores the input type, not the document type, and points to the invoice
        // through BagliBelgeFaturaId, which is the link Graph follows. Only the add or the modify
        // stamp fields are set.
        var voucher=new Dictionary<string,object>{["SirketKodu"]=Bank.Company,["BolumKodu"]=input.Department,["Turu"]=(short)input.Type,["No"]=input.Number.Trim(),["Tarih"]=input.Date,["BelgeNo"]=input.DocumentNumber,["Aciklama"]=input.Description,["BankaId"]=input.BankId,["FaturaModulu"]=true,["BagliBelgeFaturaId"]=invoiceId,["Durumu"]=(short)0,["GizliBelge"]=input.Hidden,["Tutar"]=amounts.Total,["Ozelkod"]="Fatura Belge"};voucher[old==null?"EklemeZamani":"DuzeltmeZamani"]=now;voucher[old==null?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=Bank.UserId;voucher[old==null?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=who;
        int voucherId=await Write("BankaFisleri","ID",old==null?0:I(old.Voucher,"ID"),voucher,ct);
        // HareketModul 3 with HareketBelgeId is the pair that Graph queries. The total goes to
        // Borc for document type 9 and to Alacak for type 4. Any other type leaves both at 0.
        var movement=new Dictionary<string,object>{["SirketKodu"]=Bank.Company,["BolumKodu"]=input.Department,["Turu"]=(short)input.Type,["Tarih"]=input.Date,["No"]=input.Number.Trim(),["Aciklama"]=input.Description,["BankaId"]=input.BankId,["BankaFisId"]=0,["HareketModul"]=(short)3,["HareketBelgeId"]=invoiceId,["CariId"]=0,["Tutar"]=amounts.Total,["Borc"]=docType==9?amounts.Total:0m,["Alacak"]=docType==4?amounts.Total:0m,["GirisCikisKodu"]=(short)(docType==9?-1:1),["Komisyon"]=0m,["DovizTuru"]=(short)input.CurrencyId,["DovizKuru"]=input.Rate,["DovizTutar"]=amounts.Total/input.Rate,["GizliBelge"]=input.Hidden,["ProjeId"]=input.ProjectId,["PlasiyerId"]=input.SalespersonId,["VirmanSatirHareketi"]=false};movement[old==null?"KayitTarihi":"DuzenlemeTarihi"]=now;
        int movementId=await Write("BankaHareketleri","ID",old==null?0:I(old.Movement,"ID"),movement,ct);
        // The invoice's back-pointer can be set only after the movement insert returns its id.
        // Guard later requires exactly this pairing.
        await Write("Belgeler","BelgeId",invoiceId,new Dictionary<string,object>{["BankaHareketId"]=movementId},ct);
        // A number is consumed from the numbering series only when creating, so editing never uses
        // a number twice.
        if(old==null)await ErpNumbering.Consume(db,transaction,new(Bank.Company,Bank.UserId,input.Department,3,docType),input.NumberMode,input.NumberTemplateId,input.Number.Trim(),ct);
        await ErpBusinessLog.Write(db,transaction,commandTimeout,Bank.Company,Bank.UserId,Bank.UserName,3,docType,invoiceId,"Banka hizmet faturası",old==null,ct);
        return new(voucherId,invoiceId,movementId,amounts.Total);
    }
    /// <summary>
    /// Loads the voucher with update locks and validates its type. Access is checked on both the
    /// voucher and the invoice, because either row can carry its own department and hidden flag.
    /// </summary>
    private async System.Threading.Tasks.Task<InvoiceGraph> Graph(int voucherId,System.Threading.CancellationToken ct)
    {var voucher=(await Rows("SELECT * FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",voucherId),("@company",Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();BankServiceInvoiceRules.DocumentType(I(voucher,"Turu"));
        if(!ctx.Department(voucher.GetValueOrDefault("BolumKodu"))||(B(voucher,"GizliBelge")&&!ctx.CanHidden))throw new ErpAccessDeniedException();
        // A missing linked invoice is reported as a 409 conflict, not as access denied, because
        // the voucher itself was already accessible.
        var invoice=(await Rows("SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",I(voucher,"BagliBelgeFaturaId")),("@company",Bank.Company))).SingleOrDefault()??throw new CardRuleException("Bağlı banka faturası bulunamadı.",409);
        if(!ctx.Department(invoice.GetValueOrDefault("BolumKodu"))||(B(invoice,"GizliBelge")&&!ctx.CanHidden))throw new ErpAccessDeniedException();
        // The SiraNo, ID order is the positional order that FaturaKaydet uses to reuse line IDs
        // and that Guard uses to compare calculated lines.
        var lines=await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY SiraNo,ID",ct,("@id",I(invoice,"BelgeId")));
        var movements=await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=3 AND HareketBelgeId=@id ORDER BY ID",ct,("@id",I(invoice,"BelgeId")));
        // Exactly one movement is normal. Zero movements are accepted only when Durumu is 1 and
        // BankaHareketId is 0, which is the state CancelLinked leaves behind.
        if(movements.Count!=1&&(movements.Count!=0||I(invoice,"Durumu")!=1||I(invoice,"BankaHareketId")!=0))throw new CardRuleException("Banka faturasının hareket yapısı desteklenmiyor.",409);
        // The account and services are checked for access with active=false, so cards deactivated
        // later do not block loading.
        await Account(I(invoice,"BankaId"),false,ct);foreach(var line in lines)await Service(I(line,"MalzemeId"),false,ct);
        return new(voucher,invoice,lines,movements.FirstOrDefault()??new Dictionary<string,object>());}
    /// <summary>
    /// Throws a 409 unless the graph is still in the simple form that FaturaKaydet and DeleteGraph
    /// write. A positive parentLoan allows links from that loan payment only.
    /// </summary>
    private async System.Threading.Tasks.Task Guard(InvoiceGraph g,int parentLoan,System.Threading.CancellationToken ct)
    {await GuardDate(Convert.ToDateTime(g.Invoice["Tarih"]),ct);int type=I(g.Voucher,"Turu");int docType=BankServiceInvoiceRules.DocumentType(type);
        // Any of the listed flags, or a positive accounting, contract-plan or live-movement link
        // on the invoice, voucher or movement, blocks the change.
        foreach(var row in new[]{g.Invoice,g.Voucher,g.Movement})if(new[]{"Muhasebelesti","Kilitlendi","EmaneteAlindi","KurFarkiHareketineDonustu","DisProgramaAktarim","Efatura","Earsivfatura","Eirsaliye","EntegrasyonKaydi","Onaylandi"}.Any(k=>B(row,k))||I(row,"MuhasebeFisId")>0||I(row,"SozlesmeOdemePlaniId")>0||I(row,"CanliHareketId")>0)throw new CardRuleException("Fatura onaylı, muhasebeleşmiş veya başka akışa bağlı.",409);
        // Durumu must be 0, so a cancelled graph can be loaded but not edited. The totals must
        // agree across all three rows. The movement side holding the total is Alacak for type 54
        // and Borc otherwise.
        if(I(g.Invoice,"Durumu")!=0||I(g.Invoice,"CariId")!=0||I(g.Invoice,"Turu")!=docType||I(g.Invoice,"BankaHareketId")!=I(g.Movement,"ID")||I(g.Movement,"BankaFisId")!=0||I(g.Movement,"BankaId")!=I(g.Invoice,"BankaId")||N(g.Invoice,"GenelToplam")!=N(g.Voucher,"Tutar")||N(g.Movement,"Tutar")!=N(g.Invoice,"GenelToplam")||N(g.Movement,type==54?"Alacak":"Borc")!=N(g.Movement,"Tutar")||S(g.Invoice,"SirketKodu")!=Bank.Company||S(g.Movement,"SirketKodu")!=Bank.Company)throw new CardRuleException("Fatura/banka bağlantıları uyuşmuyor.",409);
        // The opposite movement side and the commission must be 0, and no other link (loan, card,
        // cash and so on) may be set.
        if(!B(g.Invoice,"Banka")||!B(g.Invoice,"BankaFisiVar")||!B(g.Voucher,"FaturaModulu")||I(g.Voucher,"BankaId")!=I(g.Invoice,"BankaId")||I(g.Movement,"CariId")!=0||N(g.Movement,type==54?"Borc":"Alacak")!=0m||N(g.Movement,"Komisyon")!=0m||new[]{"KrediId","KrediKartiId","DbsKayitId","VisaPosId","KasaId","PersonelFisId"}.Any(k=>I(g.Movement,k)>0))throw new CardRuleException("Banka hizmet faturasının özel bağlantıları var.",409);
        var roots=await Rows("SELECT ID FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE BagliBelgeFaturaId=@id",ct,("@id",I(g.Invoice,"BelgeId")));var owners=await Rows("SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BankaHareketId=@id",ct,("@id",I(g.Movement,"ID")));
        // Exactly one voucher may point to the invoice, and exactly one invoice may point to the
        // movement, and each must be this graph's own row.
        if(roots.Count!=1||I(roots[0],"ID")!=I(g.Voucher,"ID")||owners.Count!=1||I(owners[0],"BelgeId")!=I(g.Invoice,"BelgeId"))throw new CardRuleException("Fatura/banka hareketi birden fazla kayda bağlı.",409);
        // Between 1 and 20 lines are allowed. Each line must have quantity 1, factor 1, no
        // discounts or extra taxes, and no dispatch, order or payment link.
        if(g.Lines.Count is <1 or >20||g.Lines.Any(l=>S(l,"SirketKodu")!=Bank.Company||I(l,"Turu")!=docType||N(l,"Miktar")!=1m||N(l,"BrmCarpani")!=1m||N(l,"IskTutari")!=0m||N(l,"GenelIskTutar1")!=0m||N(l,"TevfikatTutar")!=0m||N(l,"EkVergiTutari")!=0m||I(l,"IrsaliyeId")>0||I(l,"SiparisId")>0||I(l,"OdemeId")>0))throw new CardRuleException("Bu faturanın özel kalemleri kolay giriş kapsamı dışında.",409);
        // A present value in any column outside the allow-lists means the row was changed by
        // something other than this form.
        if(g.Invoice.Any(p=>!HeaderFields.Contains(p.Key)&&Present(p.Value))||g.Lines.Any(l=>l.Any(p=>!LineFields.Contains(p.Key)&&Present(p.Value)))||g.Movement.Any(p=>!MovementFields.Contains(p.Key)&&Present(p.Value))||g.Voucher.Any(p=>!VoucherFields.Contains(p.Key)&&Present(p.Value)))throw new CardRuleException("Fatura özel ERP alanları içeriyor; kolay girişten değiştirilemez.",409);
        // Recalculates from the stored unit prices and VAT rates using the same rules that Save
        // uses.
        var calculated=BankServiceInvoiceRules.Calculate(type,g.Lines.Select(l=>new BankServiceInvoiceLine(I(l,"MalzemeId"),N(l,"BrmFiyati"),N(l,"KdvOran"),S(l,"Aciklama"))).ToArray());
        // The stored totals must equal the recalculated ones exactly, both for the header and for
        // each line by position.
        if(calculated.Total!=N(g.Invoice,"GenelToplam")||calculated.Net!=N(g.Invoice,"Net")||calculated.Vat!=N(g.Invoice,"Kdv")||g.Lines.Where((l,i)=>calculated.Lines[i].Total!=N(l,"GenelTutar")||calculated.Lines[i].Tax!=N(l,"Kdv")||calculated.Lines[i].Net!=N(l,"Net")).Any())throw new CardRuleException("Fatura hesapları kolay giriş hesaplarıyla uyuşmuyor.",409);
        // Any current-account movement attached to the invoice blocks the change.
        if((await Rows("SELECT ID FROM dbo.CariHareketleri WHERE HareketModul=3 AND HareketBelgeId=@id",ct,("@id",I(g.Invoice,"BelgeId")))).Count>0)throw new CardRuleException("Faturaya cari hareketi bağlı.",409);
        var loans=await Rows("SELECT ID,HareketBelgeId,HareketModul,SirketKodu FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE KrediMasrafOdemeFaturasi=@id",ct,("@id",I(g.Invoice,"BelgeId")));
        // Loan-cost rows that point to this invoice are allowed only when parentLoan is given and
        // every such row is a module-7 movement of that loan in this company. Open, Save and
        // Delete pass 0, so any such row blocks them.
        if(loans.Count>0&&(parentLoan<=0||loans.Any(h=>I(h,"HareketModul")!=7||I(h,"HareketBelgeId")!=parentLoan||S(h,"SirketKodu")!=Bank.Company)))throw new CardRuleException("Kredi masraf faturası bağlı kredi ödeme fişinden işlenmelidir.",409);
        // The predicate returns true only for the invoice's own key, the line and voucher links,
        // and, when a parent loan is given, the loan-cost column.
        await SqlRecordReferenceGuard.DemandNone(db,transaction,commandTimeout,"Belgeler","BelgeId",I(g.Invoice,"BelgeId"),new[]{"BelgeId","BagliBelgeFaturaId","KrediMasrafOdemeFaturasi"},(s,t,c)=>s=="dbo"&&((t=="Belgeler"&&c=="BelgeId")||(t=="BelgeDetaylari"&&c=="BelgeId")||(t=="BankaFisleri"&&c=="BagliBelgeFaturaId")||(parentLoan>0&&t=="BankaHareketleri"&&c=="KrediMasrafOdemeFaturasi")),ct,null);
        // For the movement, the predicate accepts only the invoice's BankaHareketId back-link.
        await SqlRecordReferenceGuard.DemandNone(db,transaction,commandTimeout,"BankaHareketleri","ID",I(g.Movement,"ID"),new[]{"BankaHareketId","OdemeBankaHareketId","EslenenBankaHareketId"},(s,t,c)=>s=="dbo"&&t=="Belgeler"&&c=="BankaHareketId",ct,null);
        // The predicate accepts no voucher references.
        await SqlRecordReferenceGuard.DemandNone(db,transaction,commandTimeout,"BankaFisleri","ID",I(g.Voucher,"ID"),new[]{"BankaFisId","OdemeBankaFisId","EslenenBankaFisId","VisaPosVirmanFisId"},(_,_,_)=>false,ct,null);
        // Each line is checked separately, and the predicate accepts no line references.
        foreach(var line in g.Lines)await SqlRecordReferenceGuard.DemandNone(db,transaction,commandTimeout,"BelgeDetaylari","ID",I(line,"ID"),new[]{"BelgeDetayId","FaturaKalemId"},(_,_,_)=>false,ct,null);
    }
    /// <summary>
    /// The permission and scope are checked before the transaction opens. The version comes from
    /// DeletePreview, and DeleteGraph runs Guard again on the locked rows.
    /// </summary>
    internal async System.Threading.Tasks.Task Delete(BankVoucherCommand command,System.Threading.CancellationToken ct)
    {if(!access.Delete)throw new ErpAccessDeniedException();if(command.Scope!=ctx.Scope)throw new CardRuleException("Şirket/kullanıcı değişti.",409);verify();await using var t=(SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable,ct);transaction=t;try{var graph=await Graph(command.Id,ct);if(Version(graph)!=command.Version)throw new CardRuleException("Fatura değişti; silme önizlemesini yenileyin.",409);await DeleteGraph(graph,0,ct);verify();await t.CommitAsync(ct);}finally{transaction=null;}}
    /// <summary>
    /// Guard runs here so a graph that cannot be deleted fails before confirmation. Nothing is
    /// written, and the commit only releases the locks.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> DeletePreview(int id,System.Threading.CancellationToken ct)
    {if(!access.Delete)throw new ErpAccessDeniedException();await using var t=(SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable,ct);transaction=t;try{verify();var graph=await Graph(id,ct);await Guard(graph,0,ct);var result=new{Id=id,Scope=ctx.Scope,Version=Version(graph),Summary=S(graph.Invoice,"No")};await t.CommitAsync(ct);return result;}finally{transaction=null;}}
    /// <summary>
    /// The invoice's pointer to the movement is cleared before the movement is deleted, and lines
    /// are deleted before their header. The log call passes an extra true argument that the other
    /// log calls do not pass.
    /// </summary>
    private async System.Threading.Tasks.Task DeleteGraph(InvoiceGraph graph,int parentLoan,System.Threading.CancellationToken ct)
    {if(!access.Delete)throw new ErpAccessDeniedException();await Guard(graph,parentLoan,ct);await Execute("UPDATE dbo.Belgeler SET BankaHareketId=0 WHERE BelgeId=@id",ct,("@id",I(graph.Invoice,"BelgeId")));await Execute("DELETE dbo.BankaHareketleri WHERE ID=@id",ct,("@id",I(graph.Movement,"ID")));await Execute("DELETE dbo.BankaFisleri WHERE ID=@id",ct,("@id",I(graph.Voucher,"ID")));await Execute("DELETE dbo.BelgeDetaylari WHERE BelgeId=@id",ct,("@id",I(graph.Invoice,"BelgeId")));await Execute("DELETE dbo.Belgeler WHERE BelgeId=@id",ct,("@id",I(graph.Invoice,"BelgeId")));await ErpBusinessLog.Write(db,transaction,commandTimeout,Bank.Company,Bank.UserId,Bank.UserName,3,I(graph.Invoice,"Turu"),I(graph.Invoice,"BelgeId"),"Banka hizmet faturası sildi",false,ct,true);}
    /// <summary>
    /// Locates the voucher through the invoice id inside the caller's transaction. SingleOrDefault
    /// throws if more than one voucher links to the same invoice. The return type is object, so
    /// callers cast it.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> LinkedGraph(int invoiceId,SqlTransaction parent,System.Threading.CancellationToken ct){transaction=parent;try{verify();var id=(await Rows("SELECT ID FROM dbo.BankaFisleri WHERE BagliBelgeFaturaId=@id AND SirketKodu=@company",ct,("@id",invoiceId),("@company",Bank.Company))).SingleOrDefault()??throw new CardRuleException("Kredi masraf faturası banka fişi bulunamadı.",409);return await Graph(I(id,"ID"),ct);}finally{transaction=null;}}
    /// <summary>
    /// LinkedGraph clears the transaction field in its finally block, so the parent transaction is
    /// assigned again before Guard runs.
    /// </summary>
    internal async System.Threading.Tasks.Task<InvoiceGraph> GuardLinked(int invoiceId,int parentLoan,SqlTransaction parent,System.Threading.CancellationToken ct)
    {var graph=(InvoiceGraph)await LinkedGraph(invoiceId,parent,ct);transaction=parent;try{await Guard(graph,parentLoan,ct);return graph;}finally{transaction=null;}}
    /// <summary>
    /// Requires the Cancel permission and a Guard check against the parent loan. Nothing is
    /// committed, because the parent transaction belongs to the caller.
    /// </summary>
    internal async System.Threading.Tasks.Task CancelLinked(int invoiceId,int parentLoan,SqlTransaction parent,System.Threading.CancellationToken ct)
    {if(!access.Cancel)throw new ErpAccessDeniedException();var graph=(InvoiceGraph)await LinkedGraph(invoiceId,parent,ct);transaction=parent;try{await Guard(graph,parentLoan,ct);var audit=new Dictionary<string,object>{["Durumu"]=(short)1,["DuzeltmeZamani"]=DateTime.Now,["DuzeltenKullaniciId"]=Bank.UserId,["DuzeltenKullaniciAdiSoyadi"]=Bank.UserName+" · Web App"};
            // The dictionary copy means BankaHareketId=0 is written to the invoice only, not to
            // the voucher. Lines get GirisCikisKodu 0 and the movement is deleted, leaving the
            // Durumu 1 state that Graph still accepts. The log always passes type 4.
            await Write("Belgeler","BelgeId",invoiceId,new(audit){["BankaHareketId"]=0},ct);await Write("BankaFisleri","ID",I(graph.Voucher,"ID"),audit,ct);await Execute("UPDATE dbo.BelgeDetaylari SET GirisCikisKodu=0 WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",invoiceId),("@company",Bank.Company));await Execute("DELETE dbo.BankaHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(graph.Movement,"ID")),("@company",Bank.Company));await ErpBusinessLog.Write(db,transaction,commandTimeout,Bank.Company,Bank.UserId,Bank.UserName,3,4,invoiceId,"Kredi masraf hizmet faturası iptal",false,ct);verify();}finally{transaction=null;}}
}
