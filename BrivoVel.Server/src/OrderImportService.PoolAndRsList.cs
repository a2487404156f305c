/*
 * Reads, lists and processes rows from the Excel order import pool, and lists RS planning rows,
 * with results filtered by the caller's permissions and customer scope. Pool list and detail calls
 * return each record with a version value computed from the scope, the header row and its lines.
 * PoolExecute expects those versions back and recomputes them under lock inside one serializable
 * transaction, so it only deletes or imports records that have not changed since they were read.
 * Importing turns each record's lines into one or more sales orders and then marks the record
 * transferred, all committed together.
 */
namespace BrivoVel.Server;

using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

sealed partial class OrderImportService
{
    /// <summary>
    /// Reads the table's schema inside the same transaction and validates the values before
    /// writing; an id of 0 is validated as a new record.
    /// </summary>
    internal async Task<int> Write(SqlConnection c,SqlTransaction t,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        var schema=await SqlRecordSchema.Read(c,t,table,settings.CommandTimeoutSeconds,ct);
        SqlRecordSchema.Validate(schema,values,id==0);
        return await SqlRecordWriter.Write(c,t,table,key,id,values,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// When a transaction is given, header rows are read with UPDLOCK,HOLDLOCK so they stay locked
    /// until commit; without one the read takes no such locks. Records already transferred are left
    /// out, and so is any record whose customer code also exists under another company. The
    /// salesperson is the lowest PlasiyerId with a matching code, or null when none matches.
    /// </summary>
    async Task<List<Dictionary<string,object?>>> PoolRows(SqlConnection c,SqlTransaction? t,int? id,int? type,CancellationToken ct)=>await Read(c,t,$@"SELECT h.*,c.CariId,c.BolumKodu,c.YetkiKodu,c.Turu,p.PlasiyerId,c.Adi CariAdi
FROM dbo.ExcelSiparisAktarimHavuzKaydi h {(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")}JOIN dbo.Cariler c ON c.Kodu=h.CariKodu AND c.SirketKodu=@company
OUTER APPLY(SELECT TOP(1) PlasiyerId FROM dbo.Plasiyer WHERE Kodu=h.StKodu AND SirketKodu=@company ORDER BY PlasiyerId) p
WHERE (@id IS NULL OR h.Id=@id) AND (@type IS NULL OR h.TurKodu=@type) AND ISNULL(h.Aktarildi,0)=0 AND NOT EXISTS(
SELECT 1 FROM dbo.Cariler x WHERE x.Kodu=h.CariKodu AND x.SirketKodu<>@company) ORDER BY h.Id",ct,("@company",menu.SirketNo),("@id",id),("@type",type));
    /// <summary>
    /// Uses the same locking rule as PoolRows, returning the lines of one header in Id order.
    /// </summary>
    Task<List<Dictionary<string,object?>>> PoolLines(SqlConnection c,SqlTransaction? t,int id,CancellationToken ct)=>Read(c,t,$"SELECT * FROM dbo.ExcelSiparisAktarimHavuzDetayi {(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")}WHERE ExcelSiparisAktarimHavuzKaydiId=@id ORDER BY Id",ct,("@id",id));
    /// <summary>
    /// Lines are loaded with one query per visible header, and each item's version covers the
    /// header together with its lines.
    /// </summary>
    internal async Task<object> PoolList(int type,CancellationToken ct)
    {
        var user=await Demand("pool","Oku",ct);
        // Only pool types 1 through 6 are accepted.
        if(type<1||type>6)throw new ArgumentException("Havuz türü 1–6 olmalıdır.");
        var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);
        await using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows=await PoolRows(c,null,null,type,ct);
        var items=new List<object>();
        foreach(var row in rows.Where(r=>Allowed(r,access,true))){
            var lines=await PoolLines(c,null,Int(row,"Id"),ct);
            items.Add(new{row,version=Hash(new{scope=Scope,table=row,lines})});
        }
        return new{items};
    }
    internal async Task<object> PoolDetails(int id,CancellationToken ct)
    {
        var user=await Demand("pool","Oku",ct);
        var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);
        await using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows=await PoolRows(c,null,id,null,ct);
        // A missing record raises the same access error as a record outside the caller's scope.
        var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!Allowed(row,access,true))throw new ErpAccessDeniedException();
        var lines=await PoolLines(c,null,id,ct);
        return new{row,lines,version=Hash(new{scope=Scope,table=row,lines})};
    }
    internal async Task<object> PoolExecute(ImportPoolCommand input,bool delete,CancellationToken ct)
    {
        var user=await Demand("pool",delete?"Cikar":"Ekle",ct);
        // The request must name this service's scope and carry an explicit confirmation.
        if(input.Scope!=Scope||!input.Confirmed)throw new ErpAccessDeniedException();
        // The selection must be non-empty, with no null entries, positive and distinct ids, and a
        // version on each entry; the line limit must be between 1 and 100.
        if(input.Records is not{Length:>0}r||r.Any(item=>item==null||item.Id<=0||item.Version==null)||r.Select(item=>item.Id).Distinct().Count()!=r.Length||input.LineLimit is<1 or>100)throw new ArgumentException("Havuz seçimi veya satır sınırı geçersiz.");
        var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);
        // The import context is loaded only for imports; deletes leave it null.
        var context=delete?null:await orders.ImportContext(OrderImportRules.Program("pool"),ct,"Ekle");
        await using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var receipts=new List<object>();
        // Application locks are taken in ascending Id order before any work, so two requests that
        // share records always request those locks in the same order.
        foreach(var selection in input.Records.OrderBy(r=>r.Id))await Lock(c,t,"Pool:"+selection.Id,ct);
        foreach(var selection in input.Records){
            var rows=await PoolRows(c,t,selection.Id,null,ct);
            var row=rows.SingleOrDefault()??throw new CardRuleException("Havuz kaydı değişti veya şirket kapsamından çıktı. Yenileyin.",409);
            if(!Allowed(row,access,true))throw new ErpAccessDeniedException();
            var details=await PoolLines(c,t,selection.Id,ct);
            // A version that differs from the recomputed one means the header or its lines changed
            // after the client read them, so the whole transaction stops with a 409.
            if(Hash(new{scope=Scope,table=row,lines=details})!=selection.Version)throw new CardRuleException("Havuz veya detayları değişti. Yenileyin.",409);
            if(delete){
                // Lines are deleted before their header.
                await using(var d=new SqlCommand("DELETE dbo.ExcelSiparisAktarimHavuzDetayi WHERE ExcelSiparisAktarimHavuzKaydiId=@id;DELETE dbo.ExcelSiparisAktarimHavuzKaydi WHERE Id=@id",c,t){CommandTimeout=settings.CommandTimeoutSeconds}){d.Parameters.AddWithValue("@id",selection.Id);await d.ExecuteNonQueryAsync(ct);}
                // The logged amount is the sum of each line's total from quantity, unit price and
                // the five discounts Isk1 to Isk5.
                await ErpBusinessLog.Write(c,t,settings.CommandTimeoutSeconds,menu.SirketNo,user.Id,user.UserName,5,2,selection.Id,"Excel sipariş havuzu silindi",false,ct,true,null,ErpBusinessLog.Document(row.GetValueOrDefault("GununTarihi"),row.GetValueOrDefault("SiparisNolari"),"Excel Sipariş Havuzu",details.Sum(d=>OrderImportRules.Amounts(Num(d,"Miktar"),Num(d,"BrmFiyat"),0,Enumerable.Range(1,5).Select(n=>Num(d,$"Isk{n}"))).Total),ErpBusinessLog.RecordName(row.GetValueOrDefault("CariKodu"),row.GetValueOrDefault("CariAdi")),null,null,row.GetValueOrDefault("Aciklama"),"TL (KDV hariç)"),null);
                continue;
            }
            // An import needs a salesperson that resolves in this company and at least one line.
            if(Int(row,"PlasiyerId")<=0)throw new CardRuleException("Havuz kaydının Satış Tems(Plasiyer) kodu ERP şirketinde bulunamadı: "+Text(row,"StKodu"),409);
            if(details.Count==0)throw new CardRuleException("Havuz kaydında aktarılacak satır yok.",409);
            // Department and warehouse are read from the serialized import defaults by their JSON
            // property names.
            var defaults=JsonSerializer.SerializeToElement(await ImportDefaults(ct));
            var departmentProperty=defaults.GetProperty("department");var department=departmentProperty.GetString()!;
            var defaultWarehouseId=defaults.GetProperty("warehouseId");var warehouse=defaultWarehouseId.GetInt32();
            var dateValue=row.GetValueOrDefault("GununTarihi");var date=dateValue is DateTime day?day:Today;
            // Example: Id 42 gives "HVZ-E00000042".
            var baseNumber="HVZ-E"+selection.Id.ToString("D8");
            // Example: 250 lines with a limit of 100 give three chunks of 100, 100 and 50 lines,
            // each saved as its own order.
            var chunks=details.Chunk(input.LineLimit).ToArray();
            for(var part=0;part<chunks.Length;part++){
                // A fresh number is read for each chunk, using the first standard-mode template
                // that has a non-empty preview.
                var number=(await ErpNumbering.Read(c,t,new(context!.Company,context.UserId,department,5,2),ct,true)).FirstOrDefault(n=>n.Mode=="standard"&&n.Preview.Length>0)??throw new CardRuleException("Standart sipariş numara şablonu bulunamadı.",409);
                var lines=new List<OrderLineInput>();
                foreach(var detail in chunks[part]){
                    // A material code must match exactly one material in the company, and that
                    // material must also pass the scope check.
                    var materials=await Read(c,t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",ct,("@company",context.Company),("@code",Text(detail,"MalzemeKodu")));
                    var material=materials.SingleOrDefault()??throw new CardRuleException(Text(detail,"MalzemeKodu")+" malzemesi bulunamadı.",409);
                    if(!Allowed(material,access,false))throw new ErpAccessDeniedException();
                    // A payment type that does not match gives 0 on the line instead of an error.
                    var card=await Read(c,t,"SELECT TOP(1) ID FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND OdemeKodu=@code ORDER BY ID",ct,("@company",context.Company),("@code",Text(detail,"Vade")));
                    // The five line discounts are followed by a sixth value of 0.
                    lines.Add(new(Int(material,"MalzemeId"),Text(material,"Brm1"),1,1m,Num(detail,"Miktar"),Num(detail,"BrmFiyat"),Num(material,"Kdv"),Enumerable.Range(1,5).Select(n=>Num(detail,$"Isk{n}")).Append(0).ToArray(),Text(material,"Adi"),0,0,"",0,0,card.Count==0?0:Int(card[0],"ID"),"",false,OrderSaveStore.MaterialVersion(material),0,null,new(1,1),"local",null,null,null,null,false,null,false,null,null,null,0,""));
                }
                // With three chunks, the first two are numbered "-0" and "-1", and the last uses
                // the base number with no suffix.
                var no=part==chunks.Length-1?baseNumber:$"{baseNumber}-{part}";
                // The pool record is marked transferred below (Aktarildi, AktarilanNo); no other link to the order is written.
                var input2=new OrderSaveInput(Guid.NewGuid(),Scope,"sales",number.Preview,date,date,Int(row,"CariId"),department,warehouse,Int(row,"PlasiyerId"),no,"HVZ-"+Text(row,"StKodu"),"",Text(row,"Sube")+" "+Text(row,"SiparisNolari"),"",false,lines.ToArray(),false,number.Mode,number.Id,0,false,null,0,"",0,"",null,0,new(1,1),false,null,null,null,null);
                receipts.Add(await orders.SaveImported(OrderImportRules.Program("pool"),input2,context,c,t,null,ct));
            }
            await Write(c,t,"ExcelSiparisAktarimHavuzKaydi","Id",selection.Id,new(){["Aktarildi"]=true,["AktarilanNo"]=baseNumber},ct);
        }
        // Permission is checked again just before commit; if that check throws, the transaction is
        // disposed without committing.
        await Demand("pool",delete?"Cikar":"Ekle",ct);await t.CommitAsync(ct);
        return new{receipts,message=delete?"Havuz kaydı silindi.":receipts.Count+" sipariş oluşturuldu; havuz kayıtları aktarıldı olarak işaretlendi."};
    }
    /// <summary>
    /// These fields are removed from RS rows for users who may not see amounts.
    /// </summary>
    static readonly HashSet<string> RsAmountFields=new(StringComparer.OrdinalIgnoreCase){"prj_CurrencyTotal","prj_Vat"};
    static Dictionary<string,object?> RsView(Dictionary<string,object?> row,bool money)=>money?row:row.Where(p=>!RsAmountFields.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
    /// <summary>
    /// Admins always see amounts. Other users see them unless their
    /// DigerYetkiFiyatTutarsalAlanlarKapali flag is true, so a null flag also shows them. A missing
    /// user row makes Single throw.
    /// </summary>
    async Task<bool> RsMoney(ErpIdentity user,CancellationToken ct)
    {
        if(user.Admin)return true;
        await using var c=menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows=await Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",ct,("@id",user.Id));
        var v=rows.Single().GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali");return!(v is bool b&&b);
    }
    /// <summary>
    /// Planning counts as available only when dbo.RSProject has a SirketKodu column.
    /// </summary>
    async Task<bool> RsReady(SqlConnection c,SqlTransaction? t,CancellationToken ct){var r=await Read(c,t,"SELECT CASE WHEN COL_LENGTH('dbo.RSProject','SirketKodu') IS NULL THEN 0 ELSE 1 END ready",ct);return Convert.ToInt32(r.Single()["ready"])==1;}
    internal async Task<object> RsList(DateTime start,DateTime end,bool hideClosed,CancellationToken ct)
    {
        var user=await Demand(RsMode,"Oku",ct);
        // Years must fall from 1900 up to 9998, and the start date may not come after the end
        // date.
        if(start.Year<1900||end.Year>=9999||start.Date>end.Date)throw new ArgumentException("Tarih aralığını kontrol edin.");
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var ready=await RsReady(c,null,ct);
        var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);
        // The assignment preview is built for admins even when planning is unavailable.
        object? assignment=user.Admin?await RsAssignmentPreview(c,ready,ct):null;
        if(!ready)return new{rows=Array.Empty<object>(),assignment,planningUnavailable=true};
        var rows=await RsRows(c,null,null,ct,start,end,hideClosed);
        // In production mode every row is a candidate; otherwise only rows with IsEmriVerildi true
        // are shown. Rows with no customer (CariId 0) skip the scope check.
        var visible=rows.Where(r=>(RsMode==RsProductionMode||r.GetValueOrDefault("IsEmriVerildi") is bool b&&b)&&(Int(r,"CariId")==0||Allowed(RsCustomer(r),access,true))).ToArray();
        var money=await RsMoney(user,ct);
        // The version is computed over the full row before amount fields are removed, so it does
        // not change with the caller's amount permission.
        return new{rows=visible.Select(r=>new{row=RsView(r,money),version=Hash(r)}),assignment,planningUnavailable=false};
    }

    /// <summary>
    /// Puts the row's Cari-prefixed columns under the key names that the pool query returns from
    /// Cariler, so the same scope check can be used.
    /// </summary>
    Dictionary<string,object?> RsCustomer(Dictionary<string,object?> row)=>new(){["BolumKodu"]=row.GetValueOrDefault("CariBolumKodu"),["YetkiKodu"]=row.GetValueOrDefault("CariYetkiKodu"),["Turu"]=row.GetValueOrDefault("CariTuru")};
}
