/*
 * Commits an order import that was previewed earlier, and also serves serial and lot lookups for
 * file invoices. Execute accepts only a protected preview ticket whose scope, mode, input hash,
 * context hash, expiry and plan stamp still match what it recomputes. The writes run in one
 * serializable transaction that is serialized per ticket by an application lock. An audit entry
 * carrying a token derived from the ticket is written for each order, so resubmitting the same
 * ticket returns the earlier receipts. EditedRows merges client edits and ordering into source
 * rows, and FileInvoiceReferences reads serial or lot choices outside any transaction.
 */
namespace BrivoVel.Server;
using System.Text.Json;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.DataProtection;
using BrivoVel.Application;
internal sealed partial class OrderImportService
{
    internal async Task<object> Execute(string mode,OrderImportCommand input,CancellationToken ct)
    {await Demand(mode,"Ekle",ct);Check(input);CheckExcel3(mode,input);
        // The length cap on Version is checked before unprotecting, so an oversized ticket never
        // reaches the data protector.
        if(!input.Confirmed||input.Version.Length>20000)throw new ArgumentException("Aktarım için güncel önizleme ve açık onay gerekir.");
        OrderImportTicket t;
        // A ticket protected under a different purpose string, or a tampered one, fails here and
        // is reported as a 409 asking for a new preview.
        try{t=JsonSerializer.Deserialize<OrderImportTicket>(protection.CreateProtector("Allevik.OrderImport.v1").Unprotect(input.Version),Json)!;}
        catch(Exception x)when(x is CryptographicException||x is JsonException)
        {throw new CardRuleException("Aktarım önizlemesi geçersiz. Yeniden önizleyin.",409);}
        // Because the ticket stores InputHash(input), any change to the command after the preview
        // invalidates it, as do a different mode or an expired ticket.
        if(t is null||t.Scope!=Scope||t.Mode!=mode||t.Input!=InputHash(input)||t.Expires<DateTime.UtcNow)throw new CardRuleException("Aktarım önizlemesi değişmiş veya süresi dolmuş.",409);
        OrderWriteContext context=await orders.ImportContext(OrderImportRules.Program(mode),ct,"Ekle");
        // Comparing context hashes catches changes to user or company rules made since the preview
        // was issued.
        if(Hash(context)!=t.Context)throw new CardRuleException("Kullanıcı/şirket kuralları değişti. Yeniden önizleyin.",409);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            // The token depends only on the ticket, so concurrent submissions of one preview
            // contend for the same lock and share the same audit token.
            string token="Aktarım:"+Hash(input.Version);await Lock(c,tx,token,ct);
            // Earlier runs of this ticket are found through log rows whose Details contain the
            // token, because Audit stores the token as details. A hit commits without writing
            // anything, which releases the lock.
            var replay=await Read(c,tx,"SELECT KayitId id FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header=N'Web App · Sipariş aktarımı' AND CHARINDEX(@token,Details)>0",ct,("@company",context.Company),("@user",context.UserId),("@token",token));
            if(replay.Count>0){await tx.CommitAsync(ct);return new{replayed=true,receipts=replay,message="Bu aktarım daha önce tamamlandı; tekrar kayıt oluşturulmadı."};}
            OrderImportPlan plan=await Plan(c,tx,mode,input,context,ct);
            // The plan is rebuilt inside the locked transaction, and its stamp must equal the
            // previewed stamp, so prices, mappings or source changes force a new preview.
            if(plan.Stamp!=t.Plan) throw new CardRuleException("Kaynak, eşleme, fiyat veya kayıt durumu değişti. Yeniden önizleyin.",409);
            if(plan.Lines.Any(l=>l.Status=="Bulunamadı")&&!input.SkipMissing)throw new ArgumentException("Bulunamayan ürünleri atlamak için açık onay verin.");
            if(plan.Groups.Length==0) throw new ArgumentException("Aktarılacak yeni satır bulunmuyor.");
            // Exchange rates default to 1 and 1. Only excel3 resolves them from the customer, and
            // Single throws when that customer is absent.
            var currencies=(new InvoiceCurrency(1,1),new InvoiceCurrency(1,1));
            if(mode=="excel3")
            {var customer=(await Read(c,tx,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",ct,("@company",context.Company),("@id",input.Options.CustomerId))).Single();currencies=await GalreliaCurrencies(c,tx,context,customer,input.Options.Date,ct);}
            var receipts=new List<object>();
            foreach(var(g,index) in plan.Groups.Select((g,i)=>(g,i)))
            {
                // When the import does not go to the pool, an existing document number throws. The
                // transaction is then disposed uncommitted, so orders already written for earlier
                // groups roll back.
                if(OrderImportRules.IsExcel(mode)&&!input.Options.Pool&&(await Read(c,tx,"SELECT SiparisId FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=2 AND BelgeNo=@number",ct,("@company",context.Company),("@number",g.DocumentNumber))).Count>0)throw new CardRuleException(g.DocumentNumber+" numaralı sipariş zaten kayıtlı. Yinelenen dosyaları kontrol edin; aktarım geri alındı.",409);
                // Pool imports bypass numbering and order saving, but they are still audited with
                // the token so replay detection works.
                if(input.Options.Pool&&OrderImportRules.IsExcel(mode)){int id=await SavePool(c,tx,g,input.Options,context,ct,mode);receipts.Add(new{id,number=g.DocumentNumber,replayed=true});await Audit(c,tx,context,id,"Sipariş aktarımı",token,ct);continue;}
                // The first standard numbering template with a non-empty preview is used; without
                // one the import stops.
                var numbers=await ErpNumbering.Read(c,tx,new ErpNumberScope(context.Company,context.UserId,input.Options.Department,5,2),ct,true);var number=numbers.FirstOrDefault(n=>n.Mode=="standard"&&n.Preview.Length>0)??throw new CardRuleException("Kaynak aktarım için geçerli standart sipariş numara şablonu tanımlayın.",409);
                var lines=new List<OrderLineInput>();
                foreach(var l in g.Lines)
                {var discounts=l.Discounts.Concat(Enumerable.Repeat(0m,6)).Take(mode=="pano"?5:6).Concat(Enumerable.Repeat(0m,6)).Take(6).ToArray();
                    // An unknown payment code yields payment id 0 rather than an error.
                    var rows=await Read(c,tx,"SELECT TOP(1) ID FROM dbo.OdemeTipleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND OdemeKodu=@code ORDER BY ID",ct,("@company",context.Company),("@code",l.Payment));
                    lines.Add(new(l.MaterialId,l.Unit,1,1,l.Source.Quantity,l.Price,l.Vat,discounts,mode=="excel3"?l.Source.Name:l.Name,0,0,"",input.Options.ProjectId,0,rows.Count>0?Int(rows[0],"ID"):0,"",false,l.Version,0,null,currencies.Item1,"local",null,null,null,null,false,null,false,null,null,null,0,""));}
                // Only xml3 resolves a customer branch, matching either its code or its special
                // code and accepting rows with this company or no company.
                var branch=mode=="xml3"?await Read(c,tx,"SELECT TOP(1) CariSubeId,Adi FROM dbo.CariSube WITH(HOLDLOCK) WHERE CariId=@customer AND (Kodu=@branch OR Ozelkod1=@branch) AND (SirketKodu=@company OR ISNULL(SirketKodu,'')='') ORDER BY CariSubeId",ct,("@customer",input.Options.CustomerId),("@branch",g.Branch),("@company",context.Company)):[];
                string description=branch.Count>0?g.Branch+"-"+Text(branch[0],"Adi"):g.Description;
                // Label by mode: pano gives "PANAROMA AKT", continuous gives "Excel", excel1 gives
                // "AKT1-" plus the salesperson code, other Excel modes except excel3 give "MOBİL_"
                // plus the code, and everything else gives "T.Aktar" plus the salesperson name.
                string y=mode=="pano"?"PANAROMA AKT":mode=="continuous"?"Excel":mode=="excel1"?"AKT1-"+await SalespersonCode(c,tx,input.Options.SalespersonId,ct):OrderImportRules.IsExcel(mode)&&mode!="excel3"?"MOBİL_"+await SalespersonCode(c,tx,input.Options.SalespersonId,ct):"T.Aktar"+await SalespersonName(c,tx,input.Options.SalespersonId,ct);
                // The order nonce is the first 16 bytes of SHA-256 over the ticket nonce and the
                // group index, so the same ticket always yields the same nonce per group.
                var nonce=new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(t.Nonce+":"+index)).Take(16).ToArray());
                var draft=new OrderSaveInput(nonce,Scope,"sales",number.Preview,input.Options.Date,input.Options.DeliveryDate,input.Options.CustomerId,input.Options.Department,input.Options.WarehouseId,input.Options.SalespersonId,g.DocumentNumber,y,"",description,"",false,lines.ToArray(),false,number.Mode,number.Id,branch.Count>0?Int(branch[0],"CariSubeId"):0,false,null,0,"",0,"",null,0,currencies.Item2,false,null,null,null,null);
                // The callback runs inside the same transaction after the order is saved. It
                // writes the delivery date for xml3 and excel3, marks xml3 orders as needing
                // approval when requested, and then writes the audit row that replay detection
                // looks for.
                var receipt=await orders.SaveImported(OrderImportRules.Program(mode),draft,context,c,tx,async(tx,id)=>{if(mode is"xml3"or"excel3"){using var u=new SqlCommand("UPDATE dbo.Siparisler SET IstenilenTeslimTarihi=@delivery"+(mode=="xml3"&&input.Options.Approval?",OnayGerekli=1,Onaylandi=0":"")+" WHERE SiparisId=@id AND SirketKodu=@company",c,tx);u.Parameters.AddWithValue("@id",id);u.Parameters.AddWithValue("@company",context.Company);u.Parameters.AddWithValue("@delivery",input.Options.DeliveryDate);await u.ExecuteNonQueryAsync(ct);}await Audit(c,tx,context,id,"Sipariş aktarımı",token,ct);},ct,true);
                if(mode=="excel3")receipts.Add(new{receipt.Id,receipt.Number,receipt.Replayed,source=g.DocumentNumber,description=g.Description});else receipts.Add(receipt);
            }
            // Permission is checked again just before commit, so revoking it during a long import
            // still aborts everything.
            await Demand(mode,"Ekle",ct);await tx.CommitAsync(ct);int skipped=plan.Lines.Count(l=>l.Status=="Sıfır/negatif miktar · Atlandı");
            return new{replayed=false,receipts,message=$"{receipts.Count} sipariş aktarıldı."+(skipped>0?$" Sıfır/negatif miktarlı {skipped} XML satırı raporlanıp atlandı.":"")};
        }
        finally{tx.Dispose();}
    }
    /// <summary>
    /// The lock is owned by the transaction, so commit or rollback releases it. A negative
    /// sp_getapplock result, such as a 15-second timeout, is reported as another session processing
    /// the import.
    /// </summary>
    internal async Task Lock(SqlConnection c,SqlTransaction t,string resource,CancellationToken ct)
    {using var lockCommand=new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @r;",c,t){CommandTimeout=settings.CommandTimeoutSeconds};
        // Prefixing the resource with the company number keeps identical tokens in different
        // companies from blocking each other.
        lockCommand.Parameters.AddWithValue("@resource","Allevik.OrderImport:"+menu.SirketNo+":"+resource);
        object? result=await lockCommand.ExecuteScalarAsync(ct);if(Convert.ToInt32(result)<0)throw new CardRuleException("Aktarım başka bir oturumda işleniyor. Yenileyin.",409);
    }
    internal Task Audit(SqlConnection c,SqlTransaction t,OrderWriteContext context,int id,string action,string details,CancellationToken ct,bool deleted=false)=>ErpBusinessLog.Write(c,t,settings.CommandTimeoutSeconds,context.Company,context.UserId,context.UserName,5,2,id,action,!deleted,ct,deleted,null,details,null);
    /// <summary>
    /// Single throws unless exactly one salesperson matches in the current company.
    /// </summary>
    async Task<string> SalespersonCode(SqlConnection c,SqlTransaction t,int id,CancellationToken ct){var p=await Read(c,t,"SELECT Kodu FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE PlasiyerId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo));return Text(p.Single(),"Kodu");}
    async Task<string> SalespersonName(SqlConnection c,SqlTransaction t,int id,CancellationToken ct){var p=await Read(c,t,"SELECT Adi FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE PlasiyerId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo));return Text(p.Single(),"Adi");}
    /// <summary>
    /// Builds the draft row list from source rows: unedited rows pass through, edited rows go
    /// through Apply, removed rows are dropped, and new rows are appended.
    /// </summary>
    static OrderImportRow[] EditedRows(string mode,OrderImportRow[] rows,OrderImportCommand input)
    {var edits=input.Edits??System.Array.Empty<OrderImportEdit>();
 // Each edit must target a row number between 1 and 20000, and two edits for one row are rejected.
 if(edits.Length>10000||edits.Any(e=>e is null||e.Row<=0||e.Row>20000||e.MaterialId<0||e.Order?.Length>100||e.Branch?.Length>200||e.SourceDate?.Length>100||e.Description?.Length>1000)||edits.GroupBy(e=>e.Row).Any(g=>g.Count()!=1))throw new ArgumentException("Aktarım taslak satırları geçersiz veya tekrarlı.");
 // Excel modes take rows only from the uploaded files, so any edit or reordering is refused.
 if(OrderImportRules.IsExcel(mode)&&(edits.Length>0||input.RowOrder is not null))throw new ArgumentException("Aktarım 4 kaynak Excel dosyasını okur; kalem değişikliklerini dosyada yapıp yeniden yükleyin.");
 var changes=edits.ToDictionary(e=>e.Row);var source=rows.ToDictionary(r=>r.Row);var final=new List<OrderImportRow>();
 OrderImportRow Merge(OrderImportRow row,OrderImportEdit edit)=>Apply(mode,row,edit);
 foreach(var row in rows)if(!changes.TryGetValue(row.Row,out var edit))final.Add(row);else if(!edit.Removed)final.Add(Merge(row,edit));
 // Edits for row numbers missing from the source become new rows. This is allowed only in pano and
 // continuous with a material chosen, and continuous also needs an order number.
 foreach(var edit in edits.Where(e=>!source.ContainsKey(e.Row)))
 {if(mode is not("pano"or"continuous")||edit.MaterialId<=0)throw new ArgumentException("Yeni pano satırına malzeme seçin; XML satırları kaynak dosyadan gelmelidir.");if(mode=="continuous"&&string.IsNullOrWhiteSpace(edit.Order))throw new ArgumentException("Yeni devamlı aktarım satırında sipariş numarası gereklidir.");final.Add(Merge(new(edit.Row,"",edit.Order??"",edit.Branch??"",edit.SourceDate??"","",0,0,new decimal[mode=="pano"?8:3],"",0,"","",""),edit));}
 if(final.Count>10000)throw new ArgumentException("Taslak en fazla 10.000 kalem içerebilir.");
 if(input.RowOrder is null)return final.ToArray();
 // RowOrder must be duplicate-free and refer only to rows in the draft.
 var order=input.RowOrder;if(order.Length>10000||order.Distinct().Count()!=order.Length)throw new ArgumentException("Aktarım satır sırası geçersiz.");
 var current=final.ToDictionary(r=>r.Row);if(order.Any(r=>!current.ContainsKey(r)))throw new ArgumentException("Aktarım kapsamındaki satır artık bulunamıyor. Önizlemeyi yenileyin.");
 // Rows left out of RowOrder are dropped. For rows 1, 2 and 3 with order [3,1], the result is row
 // 3 then row 1.
 return order.Select(r=>current[r]).ToArray();
    }
    /// <summary>
    /// Accepts only vp and pansis modes. The material must exist and pass the caller's customer
    /// scope, and the warehouse must exist; otherwise access is denied. Lots come from LotStore,
    /// and serials come from DocumentSerialStore filtered by the warehouse code.
    /// </summary>
    internal async Task<object> FileInvoiceReferences(string mode,string target,int materialId,int warehouseId,string? search,CancellationToken ct)
    {if(mode is not("vp"or"pansis")||target is not("serials"or"lots")||materialId<=0||warehouseId<=0||search?.Length>100)throw new ArgumentException("Seri/lot aramasını kontrol edin.");
        var identity=await Demand(mode,"Oku",ct);var access=await identities.CustomerScopeAsync(identity,menu.SirketNo,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var materials=await Read(c,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",materialId),("@company",menu.SirketNo));var material=materials.SingleOrDefault()??throw new ErpAccessDeniedException();if(!Allowed(material,access,false))throw new ErpAccessDeniedException();
        var wrows=await Read(c,null,"SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company",ct,("@id",warehouseId),("@company",menu.SirketNo));var w=wrows.SingleOrDefault()??throw new ErpAccessDeniedException();
        return new{rows=target=="lots"?await new LotStore(c,null,menu.SirketNo,settings.CommandTimeoutSeconds,access).DocumentChoices(materialId,false,search??"",ct):await new DocumentSerialStore(c,null,settings.CommandTimeoutSeconds,menu.SirketNo).Choices(materialId,Text(w,"AmbarKodu"),search??"",ct)};
    }
}
