/*
 * Reads and updates shipping-planning fields on order and export records, limited to the rows the
 * current user's customer access allows. Every query goes through Read, which appends the company
 * and the access lists as parameters. Predicate builds the SQL row filter that List, Header and so
 * Open and Save all share. List and Open read inside a RepeatableRead transaction. Save runs in a
 * Serializable transaction: it locks the header row, checks the version stamps, writes the
 * changes, adds a notification row and a business-log entry, and commits only after the optional
 * reauthorize callback.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The connection must already be open, because each public method begins a transaction on it.
/// </summary>
internal sealed class ShippingPlanningStore(SqlConnection connection,string company,int timeout,CustomerAccess access)
{
    SqlConnection connection=connection;string company=company;int timeout=timeout;CustomerAccess access=access;
    Task<List<Dictionary<string,object?>>> Read(SqlTransaction t,string sql,CancellationToken ct,params (string,object?)[] args)
        => SqlRowReader.Read(connection,t,sql,timeout,ct,args.Concat([("@company",company),("@codes",JsonSerializer.Serialize(access.Codes)),("@departments",JsonSerializer.Serialize(access.Departments)),("@types",JsonSerializer.Serialize(access.HiddenTypes))]).ToArray());
    /// <summary>
    /// Returns a condition on alias h. When the table has a CariHesapId column, the condition also
    /// requires either no customer (null or 0) or a Cariler row that passes the customer scope
    /// under alias shippingCustomer. The result is spliced into SQL text, not passed as a
    /// parameter.
    /// </summary>
    async Task<string> Predicate(SqlTransaction t,string table,CancellationToken ct)
    {
        var reader=new SqlFinancialReportScope(connection,t,access,timeout);
        var rule=await reader.Where(table,"h",ct,false);
        var columns=await reader.Columns(table,ct);
        if(columns.Contains("CariHesapId"))
        {
            var customer=await reader.Where("Cariler","shippingCustomer",ct,false);
            rule+=" AND (ISNULL(h.CariHesapId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Cariler shippingCustomer WHERE shippingCustomer.CariId=h.CariHesapId AND "+customer+"))";
        }
        return rule;
    }
    internal async Task<List<Dictionary<string,object?>>> List(bool hideClosed,CancellationToken ct)
    {
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        var items=new List<Dictionary<string,object?>>();
        foreach(var kind in new[]{"order","export"})
        {
            // Orders are keyed by SiparisId and exports by Id, and this choice runs through every
            // query below.
            var table=ShippingPlanning.Table(kind);var predicate=await Predicate(t,table,ct);bool order=kind=="order";
            // Orders join Cariler for the customer name and code, and only rows with Ihracat=1 and
            // IhracatOlustu=0 are listed. Exports read the customer from their own columns and
            // return NULL for the desired-date and production-end columns. When @hide is set, a
            // null closed flag still counts as open.
            var rows=await Read(t,$"""
SELECT h.{(order?"SiparisId":"Id")} RecordId,h.No,h.Tarih,
{(order?"CASE WHEN h.SiparisDurumunda=1 THEN N'Sipariş' ELSE N'Teklif' END":"N'İhracat'")} Turu,
{(order?"c.Adi":"h.CariHesapAdi")} CariAdi,{(order?"c.Kodu":"h.CariHesapKodu")} CariKodu,
h.YurtDisiSevkiyatFirması,h.YurtDisiSevkiyatTutari,h.YurtIciSevkiyatFirması,h.YurtIciSevkiyatTutari,
h.TeslimatSekli,h.TeslimatSekliAciklama,h.TasimaSekli,h.TasimaSekliAciklama,
{(order?"h.IstenilenTeslimTarihi,h.UretimPlanlananBitirme,h.TeslimEdildiKapandi":"NULL IstenilenTeslimTarihi,NULL UretimPlanlananBitirme,h.Kapandi")} Kapandi,
h.PlanlananDepoCikisZamani StartDate,h.PlanlananGumrukCikisZamani EndDate,
{(order?"h.Ulke":"h.TeslimUlkesi")} TeslimUlkesi,{(order?"h.Aciklama":"h.Aciklama1")} Aciklama1
FROM dbo.{table} h {(order?"JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu":"")}
WHERE ({predicate}) {(order?"AND h.IhracatOlustu=0 AND h.Ihracat=1":"")}
 AND (@hide=0 OR {(order?"h.TeslimEdildiKapandi":"h.Kapandi")} IS NULL OR {(order?"h.TeslimEdildiKapandi":"h.Kapandi")}=0)
ORDER BY h.{(order?"SiparisId":"Id")}
""",ct,("@hide",hideClosed));
            // Each row gets a composite id such as "order:42". Shipping amounts read as decimal
            // become invariant-culture strings, so 1234.5 is always sent as "1234.5" whatever the
            // server culture.
            foreach(var row in rows){row["kind"]=kind;row["id"]=kind+":"+row["RecordId"];foreach(var f in new[]{"YurtDisiSevkiyatTutari","YurtIciSevkiyatTutari"})
            { if(row[f] is decimal d)row[f]=d.ToString(CultureInfo.InvariantCulture);}items.Add(row);}
        }
        // Both kinds are read in the same transaction before the commit.
        await t.CommitAsync(ct);return items;
    }
    /// <summary>
    /// The transport and delivery lists are ordered by Id because Save treats the client's choice
    /// as a position in these lists. The version string is computed over their JSON, so Save can
    /// detect that a list changed after the form was opened.
    /// </summary>
    internal async Task<(List<Dictionary<string,object?>>,List<Dictionary<string,object?>>,string)> Lookups(SqlTransaction t,CancellationToken ct)
    {
        var transport=await Read(t,"SELECT Id,Aciklama FROM dbo.DisTicaretTasimaTipi ORDER BY Id",ct);
        var delivery=await Read(t,"SELECT Id,Aciklama FROM dbo.DisTicaretTeslimSekli ORDER BY Id",ct);
        return(transport,delivery,CardRecordValues.Version(new Dictionary<string,object?>{["transport"]=JsonSerializer.Serialize(transport),["delivery"]=JsonSerializer.Serialize(delivery)}));
    }
    /// <summary>
    /// UPDLOCK,HOLDLOCK keeps the header row locked until the caller's transaction ends. A row
    /// outside the access predicate or the order conditions gives a 404 CardRuleException, and more
    /// than one matching row makes SingleOrDefault throw.
    /// </summary>
    async Task<Dictionary<string,object?>> Header(string kind,int id,SqlTransaction t,CancellationToken ct)
    {
        var table=ShippingPlanning.Table(kind);var predicate=await Predicate(t,table,ct);bool order=kind=="order";
        return(await Read(t,$"SELECT h.* FROM dbo.{table} h WITH(UPDLOCK,HOLDLOCK) WHERE h.{(order?"SiparisId":"Id")}=@id AND ({predicate}) "+
         (order?"AND h.IhracatOlustu=0 AND h.Ihracat=1 AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu)":""),ct,("@id",id))).SingleOrDefault()
         ?? throw new CardRuleException("Sevkiyat kaydına erişilemiyor veya kayıt artık planlama kapsamında değil.",404);
    }
    /// <summary>
    /// The client must send back both version and lookupsVersion, which Save compares before
    /// writing.
    /// </summary>
    internal async Task<object> Open(string kind,int id,CancellationToken ct)
    {
        if(id<=0)throw new ArgumentException("Sevkiyat kaydı geçersiz.");
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        var header=await Header(kind,id,t,ct);var l=await Lookups(t,ct);
        var result=new{kind,id,version=CardRecordValues.Version(header),values=Project(header,kind),transports=l.Item1,deliveries=l.Item2,lookupsVersion=l.Item3};
        await t.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Fields absent from the header come back null. Address comes from TeslimAdres for orders and
    /// from TeslimUlkesi for exports.
    /// </summary>
    static Dictionary<string,object?> Project(Dictionary<string,object?> h,string kind)
    {
        var values=new[]{"No","PlanlananDepoCikisZamani","PlanlananGumrukCikisZamani","TasimaSekli","TasimaSekliAciklama","TeslimatSekli","TeslimatSekliAciklama","TeslimEdilecekYer","SevkiyatDisTicaretNotu","SevkEdilemez","SevkEdilemezNotu"}
            .ToDictionary(f=>f,f=>h.GetValueOrDefault(f));values["Address"]=h.GetValueOrDefault(kind=="order"?"TeslimAdres":"TeslimUlkesi");return values;
    }
    internal async Task Save(ShippingPlanWrite input,int user,string name,CancellationToken ct,Func<Task>? reauthorize=null)
    {
        var changes=ShippingPlanning.Changes(input);
        await using var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var header=await Header(input.Kind,input.Id,t,ct);
        // A missing version, or a header that changed since Open, gives a 409 before anything is
        // written.
        if(string.IsNullOrEmpty(input.Version)||CardRecordValues.Version(header)!=input.Version)throw new CardRuleException("Sevkiyat kaydı değişti. Formu yeniden açın.",409);
        if(input.Action=="plan")
        {
            var l=await Lookups(t,ct);if(input.LookupsVersion!=l.Item3)throw new CardRuleException("Taşıma/teslim listesi değişti. Formu yeniden açın.",409);
            // A null index leaves the field unchanged. An index of -1 stores -1 with an empty
            // description. Any other value must be a position in the list: with three transport
            // rows, Transport=2 stores TasimaSekli=2 and the third row's Aciklama.
            void Add(string field,string description,int? index,List<Dictionary<string,object?>> values)
            {if(index is not null){if(index<-1||index>=values.Count)throw new ArgumentException("Taşıma/teslim seçimi geçersiz.");changes[field]=index;changes[description]=index==-1?"":values[index.Value]["Aciklama"];}}
            Add("TasimaSekli","TasimaSekliAciklama",input.Transport,l.Item1);Add("TeslimatSekli","TeslimatSekliAciklama",input.Delivery,l.Item2);
        }
        var table=ShippingPlanning.Table(input.Kind);var schema=await SqlRecordSchema.Read(connection,t,table,timeout,ct);
        // The editing-user columns are filled only if the table has them.
        foreach(var meta in new(string,object?)[]{("DuzeltenKullaniciId",user),("DuzeltenKullaniciAdiSoyadi",name+" · Web App")})
            if(schema.Any(c=>Equals(c["name"],meta.Item1)))changes[meta.Item1]=meta.Item2;
        // The changes are validated against the table schema before any write.
        SqlRecordSchema.Validate(schema,changes,false);
        await SqlRecordWriter.Write(connection,t,table,input.Kind=="order"?"SiparisId":"Id",input.Id,changes,timeout,ct);
        // For orders, the customer name is looked up by the header's CariId within this company,
        // and Single throws unless exactly one row matches. Exports use their own CariHesapAdi.
        var customer=input.Kind=="order"?(await Read(t,"SELECT Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,("@id",header["CariId"]))).Single()["Adi"]:header.GetValueOrDefault("CariHesapAdi");
        var subject=customer+" İsimli Cari Hesap İçin Sevkiyat "+(input.Action=="reject"?"Reddi":"Planı");
        // The plan text takes the transport and delivery descriptions from this save's changes
        // when set, otherwise from the stored header.
        var description=header.GetValueOrDefault("No")+" Numaralı "+customer+(input.Action=="reject"?" · Sevk Edilemez · Red Nedenim: "+input.Notes:
         " · Taşıma Şekli: "+(changes.GetValueOrDefault("TasimaSekliAciklama",header.GetValueOrDefault("TasimaSekliAciklama")))
         +" · Teslim Şekli: "+(changes.GetValueOrDefault("TeslimatSekliAciklama",header.GetValueOrDefault("TeslimatSekliAciklama")))
         +" · Eklediğim Notlar: "+input.Notes+" · Depodan Çıkış Zamanı: "+input.Start+" · Gümrükleme Zamanı: "+input.End);
        // DepertmanId and KullaniciId are set to -1, and Tarih is the server's local time.
        var notification=new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Konu"]=subject,["Aciklama"]=description,["DepertmanId"]=-1,
         ["KullaniciId"]=-1,["OlusturanKullanici"]=user,["KullaniciAdiSoyadi"]=name+" · Web App",["SirketKodu"]=company};
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,t,"BildirimMerkezi",timeout,ct),notification,true);
        await SqlRecordWriter.Write(connection,t,"BildirimMerkezi","Id",0,notification,timeout,ct);
        await ErpBusinessLog.Write(connection,t,timeout,company,user,name,22,3,input.Id,
            "Sevkiyat "+input.Kind+" · "+(input.Action=="reject"?"Red":"Planla Onayla"),false,ct);
        // The reauthorize callback runs before the commit. If it throws, the transaction is
        // disposed uncommitted and every write above is rolled back.
        if(reauthorize is not null)await reauthorize();await t.CommitAsync(ct);
    }
}
