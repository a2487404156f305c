/*
 * Computes and posts customer-account exchange-difference entries for one company. Read loads
 * visible customers, their movements up to the filter date, currencies and recent rates inside a
 * serializable transaction, and lets CustomerExchangeDifferenceRules produce the lines. It then
 * hashes everything it read into a version string. Calculate returns that version together with
 * the user scope. Save must receive both back unchanged, re-reads the data under a new transaction
 * and rejects any drift before it writes voucher headers, lines and a business log entry,
 * committing once at the end.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;
using System.Globalization;

namespace BrivoVel.Server;

internal sealed class CustomerExchangeDifferenceStore(SqlConnection connection, BankContext context, bool canHidden, int timeout)
{
    /// <summary>
    /// Ties a calculation to one user and company. Save answers 409 when the scope it receives
    /// differs from this value.
    /// </summary>
    private string Scope => $"{context.UserId}:{context.CompanyId}:{context.Company}:customer-exchange";
    private static int I(Dictionary<string,object?> r,string k)=>CompanyCreditCardStore.I(r,k); private static decimal N(Dictionary<string,object?> r,string k)=>CompanyCreditCardStore.N(r,k);
    private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction tx,string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,[("@company",context.Company),..args]);
    /// <summary>
    /// A customer is visible when access is unrestricted, or when its authorisation code is empty
    /// or granted and its type is not a hidden one.
    /// </summary>
    private bool CustomerVisible(Dictionary<string,object?> r)=>context.Access.Unrestricted||((string.IsNullOrEmpty(Convert.ToString(r["YetkiKodu"]))||context.Access.Codes.Contains(Convert.ToString(r["YetkiKodu"])!))&&!context.Access.HiddenTypes.Contains((short)I(r,"Turu")));
    private bool Department(object? value)=>context.Access.Unrestricted||context.Access.Departments.Contains(Convert.ToString(value)!);
    internal async Task<List<Dictionary<string,object?>>> Departments(SqlTransaction tx,CancellationToken ct)=>(await Rows(tx,"SELECT BolumKodu code,Adi name FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY BolumKodu",ct)).Where(r=>Department(r["code"])).ToList();
    internal async Task<Snapshot> Read(CustomerExchangeFilter filter,SqlTransaction tx,CancellationToken ct)
    {
        // Rule validation runs first. Without the hidden-document permission the whole read is
        // refused.
        CustomerExchangeDifferenceRules.Validate(filter); if(!canHidden) throw new ErpAccessDeniedException();
        // An empty From or To leaves that side of the code range open. The result is keyed by
        // CariId, so a duplicate id would make ToDictionary throw.
        var customers=(await Rows(tx,"SELECT CariId,Kodu,Adi,YetkiKodu,Turu FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND (@from=N'' OR Kodu>=@from) AND (@to=N'' OR Kodu<=@to) ORDER BY CariId",ct,("@from",filter.From),("@to",filter.To))).Where(CustomerVisible).ToDictionary(r=>I(r,"CariId"));
        var movements=(await Rows(tx,"SELECT h.ID,h.CariId,h.Borc,h.Alacak,h.DovizTutar,h.DovizTuru,h.GizliBelge,h.BolumKodu FROM dbo.CariHareketleri h WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company WHERE h.SirketKodu=@company AND h.Tarih<=@date AND (@from=N'' OR c.Kodu>=@from) AND (@to=N'' OR c.Kodu<=@to) ORDER BY h.ID",ct,("@date",filter.Date),("@from",filter.From),("@to",filter.To))).Where(r=>customers.ContainsKey(I(r,"CariId"))).ToList();
        // One movement in a department the user cannot see removes the entire customer and all its
        // movements. For example, customer 7 with movements in departments A and B, for a user
        // limited to A, disappears completely.
        var excluded=movements.Where(r=>!Department(r["BolumKodu"])).Select(r=>I(r,"CariId")).ToHashSet(); movements.RemoveAll(r=>excluded.Contains(I(r,"CariId"))); foreach(var id in excluded) customers.Remove(id);
        var currencies=await Rows(tx,"SELECT DovizTuru,MerkezBankasıKodu,KurDovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) ORDER BY DovizTuru",ct);
        // Only rates dated from two days before the filter date are loaded, newest first, for
        // FinanceExchangeRates.Resolve to choose from.
        var rates=await Rows(tx,"SELECT ID,DovizTuru,Tarih,AlisKuru,SatisKuru FROM dbo.DovizKurlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tarih>=@since ORDER BY Tarih DESC,ID",ct,("@since",filter.Date.Date.AddDays(-2)));
        // Uses the first row per currency id and falls back to the id as text when the central
        // bank code is null.
        var codes=currencies.GroupBy(r=>I(r,"DovizTuru")).ToDictionary(g=>g.Key,g=>Convert.ToString(g.First()["MerkezBankasıKodu"])??g.Key.ToString());
        // A movement without a currency is treated as currency 1.
        var lines=CustomerExchangeDifferenceRules.Calculate(filter,movements.Select(r=>new CustomerExchangeMovement(I(r,"CariId"),r["DovizTuru"]==null?1:I(r,"DovizTuru"),N(r,"Borc"),N(r,"Alacak"),N(r,"DovizTutar"),r["GizliBelge"] as bool?)),id=>FinanceExchangeRates.Resolve(id,filter.Date,filter.Buying,currencies,rates),id=>codes.GetValueOrDefault(id,id.ToString()));
        // The version covers the scope, the filter and every row read, so any change to customers,
        // movements, currencies or rates gives a different value.
        return new(CompanyCreditCardStore.Version(new{Scope,filter,customers,movements,currencies,rates}),lines,customers,codes);
    }
    /// <summary>
    /// Hidden status maps null to Ortak, true to Gizli and false to Normal. Amounts are sent as
    /// invariant-culture strings so the client can echo them back exactly.
    /// </summary>
    internal async Task<object> Calculate(CustomerExchangeFilter filter,CancellationToken ct){await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(filter,tx,ct);var departments=await Departments(tx,ct);await tx.CommitAsync(ct);return new{scope=Scope,version=s.Version,lines=s.Lines.Select(l=>new Dictionary<string,object?>{["customerId"]=l.CustomerId,["currencyId"]=l.CurrencyId,["hidden"]=l.Hidden,["Kodu"]=s.Customers[l.CustomerId]["Kodu"],["Adi"]=s.Customers[l.CustomerId]["Adi"],["DovizTuruYazi"]=s.Codes[l.CurrencyId],["GizliBelgeDurumu"]=l.Hidden is null?"Ortak":l.Hidden==true?"Gizli":"Normal",["Borc"]=l.Debit.ToString(CultureInfo.InvariantCulture),["Alacak"]=l.Credit.ToString(CultureInfo.InvariantCulture),["KalemAciklama"]=l.Description}),departments};}
    internal async Task<object> Save(CustomerExchangeSave input,CancellationToken ct)
    {
        if(input.Scope!=Scope||!input.Confirmed) throw new CardRuleException("Kullanıcı/şirket kapsamını ve kayıt onayını yenileyin.",409);
        // Accepts 1 to 10000 lines. Each line must have exactly one positive side, no two lines
        // may share a customer, currency and hidden value, and descriptions are limited to 4000
        // characters.
        if(input.Lines is null||input.Lines.Length is<1 or>10000||input.Lines.Any(l=>l is null||l.Debit<0||l.Credit<0||l.Debit==0&&l.Credit==0||l.Debit>0&&l.Credit>0||l.Description?.Length>4000)||input.Lines.GroupBy(l=>(l.CustomerId,l.CurrencyId,l.Hidden)).Any(g=>g.Count()>1)||input.Description is null||input.Description.Length>4000) throw new ArgumentException("Kur farkı satırları veya fiş açıklaması geçersiz.");
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // All checks run inside the write transaction. The version must match, the department must
        // be visible, no module lock (module 2 or -1) may cover the date, and each line must match
        // a recalculated line on customer, currency, hidden, debit and credit. Descriptions are
        // not compared.
        var s=await Read(input.Filter,tx,ct); if(s.Version!=input.Version)throw new CardRuleException("Cari hareketleri, kartları veya kurlar değişti. Yeniden hesaplayın.",409); var dep=await Departments(tx,ct); if(!dep.Any(r=>Convert.ToString(r["code"])==input.Department))throw new ErpAccessDeniedException(); var locked=await Rows(tx,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(2,-1) AND Baslangic<=@date AND Bitis>=@date",ct,("@date",input.Filter.Date)); if(locked.Count>0)throw new CardRuleException("Cari işlem tarihi kilitli.",409); foreach(var line in input.Lines)if(!s.Lines.Any(l=>l.CustomerId==line.CustomerId&&l.CurrencyId==line.CurrencyId&&l.Hidden==line.Hidden&&l.Debit==line.Debit&&l.Credit==line.Credit))throw new ErpAccessDeniedException();
        var headerSchema=await SqlRecordSchema.Read(connection,tx,"CariHareketFisleri",timeout,ct);var lineSchema=await SqlRecordSchema.Read(connection,tx,"CariHareketleri",timeout,ct);
        // Validates against the table schema, treating id 0 as an insert, then writes the row and
        // returns its id.
        async Task<int> P(string table,string key,int id,Dictionary<string,object?> values,List<Dictionary<string,object?>> schema){SqlRecordSchema.Validate(schema,values,id==0);return await SqlRecordWriter.Write(connection,tx,table,key,id,values,timeout,ct);}
        // Timestamps use Turkey local time, not UTC.
        var created=new List<object>();var now=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time");var user=context.UserName+" · Web App";
        // Grouping on Hidden==true puts null and false together, and that group is written first.
        // The header amount is the absolute net: debit 100 and credit 30 give 70. After the
        // insert, the header number is overwritten with KURFARKI plus the new id.
        foreach(var group in input.Lines.GroupBy(l=>l.Hidden==true).OrderBy(g=>g.Key)){var scope=new ErpNumberScope(context.Company,context.UserId,input.Department,2,85);var numbers=await ErpNumbering.Read(connection,tx,scope,ct,true);var template=numbers.FirstOrDefault(n=>n.Mode=="standard"&&n.UserId==context.UserId)??(await ErpNumbering.Read(connection,tx,scope,ct,true)).FirstOrDefault(n=>n.Mode=="standard");if(template!=null)await ErpNumbering.Consume(connection,tx,scope,"standard",template.Id,template.Preview,ct,false);var id=await P("CariHareketFisleri","ID",0,new(){["Aciklama"]=input.Description,["BelgeNo"]="",["BolumKodu"]=input.Department,["Tutar"]=Math.Abs(group.Sum(l=>l.Debit-l.Credit)),["Durumu"]=0,["No"]=template?.Preview??"",["Ozelkod"]="Kur Farkı",["SirketKodu"]=context.Company,["Tarih"]=input.Filter.Date,["Turu"]=85,["GizliBelge"]=group.Key,["EklemeZamani"]=now,["EkleyenKullaniciAdiSoyadi"]=user,["EkleyenKullaniciId"]=context.UserId},headerSchema);var no="KURFARKI"+id;await P("CariHareketFisleri","ID",id,new(){["No"]=no},headerSchema);
            // One side is always zero here, so Debit+Credit equals the line amount. GirisCikisKodu
            // is -1 for debit and 1 for credit.
            foreach(var line in group)await P("CariHareketleri","ID",0,new(){["CariId"]=line.CustomerId,["HareketBelgeId"]=id,["GizliBelge"]=line.Hidden,["HareketModul"]=2,["KayitTarihi"]=now,["PlasiyerId"]=null,["Tarih"]=input.Filter.Date,["No"]=no,["Turu"]=85,["SirketKodu"]=context.Company,["BolumKodu"]=input.Department,["Aciklama"]=line.Description,["Borc"]=line.Debit,["Alacak"]=line.Credit,["AcikTutar"]=line.Debit+line.Credit,["DovizTuru"]=line.CurrencyId,["DovizKuru"]=0m,["DovizTutar"]=0m,["BelgeOzelKodu"]="Kur Farkı",["BelgeNo"]=no,["AmbarId"]=-1,["Tutar"]=line.Debit+line.Credit,["Vade"]=input.Filter.Date,["GirisCikisKodu"]=line.Debit>0?-1:1,["KaydedenKullanici"]=user},lineSchema);
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,2,85,id,"Cari Hesap Kur Farkı Fişi · "+no,true,ct,false);created.Add(new{id,number=no,hidden=group.Key,lines=group.Count()});
        }
        // Any exception before this point disposes the transaction uncommitted, so no header, line
        // or log row is kept.
        await tx.CommitAsync(ct);
        return new{created};
    }
    /// <summary>
    /// Carries the version and lines together with the customer rows and currency codes that
    /// Calculate needs to label each line.
    /// </summary>
    internal sealed record Snapshot(string Version,CustomerExchangeLine[] Lines,Dictionary<int,Dictionary<string,object?>> Customers,Dictionary<int,string> Codes);
}
