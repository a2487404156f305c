/*
 * Deletes one station-shift credit sale together with its ledger movement, and imports a shift's
 * automation file as sales lines plus an optional linked stock consumption voucher. Every
 * operation runs in a serializable transaction and locks the rows it reads with UPDLOCK and
 * HOLDLOCK. CreditDeleteGraph does all validation and builds a version token from the locked rows.
 * CreditDeletePreview returns that token, and DeleteCredit rebuilds the graph and compares tokens
 * before writing. Snapshot supplies the company- and department-scoped shift header that the other
 * methods depend on.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class StationShiftStore{
/// <summary>
/// Reads and validates everything a credit delete touches, under lock. A credit outside the shift
/// or outside CreditScope raises the same access-denied error as a missing one. Invoiced credits
/// are refused. The detail query collects rows that point back to the credit and also the credit's
/// own VardiyaDetayId row, so both directions of the link can be compared.
/// </summary>
private async Task<CreditDeletion>CreditDeleteGraph(int id,int creditId,SqlTransaction tx,CancellationToken ct){var parent=await Snapshot(id,tx,ct);using var q=Query("",tx);q.Parameters.AddWithValue("@id",creditId);q.Parameters.AddWithValue("@shift",id);q.CommandText="SELECT v.* FROM dbo.IstasyonVardiyaVeresiye v WITH(UPDLOCK,HOLDLOCK) WHERE v.Id=@id AND v.VardiyaId=@shift AND "+CreditScope(q,"v");var row=(await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();if(row["Faturalandi"]is bool bit&&bit||UndoId(row,"FaturaId")>0)throw new CardRuleException("Faturalı veresiye bu ekrandan silinmez. Önce bağlı faturayı ortak fatura ekranından iptal edin veya silin.");var fuel=await Rows(tx,"SELECT * FROM dbo.IstasyonVardiyaDetay WITH(UPDLOCK,HOLDLOCK) WHERE VeresiyeId=@id OR Id=@detail ORDER BY Id",ct,("@id",creditId),("@detail",row["VardiyaDetayId"]));
// The credit names a detail row that the query did not return, so the recorded link is broken.
if(UndoId(row,"VardiyaDetayId")>0&&!fuel.Any(r=>UndoId(r,"Id")==UndoId(row,"VardiyaDetayId")))throw new CardRuleException("Veresiyenin kayıtlı satış detayı bulunamıyor. Mali kayıt değiştirilmedi.");
// Every collected detail row must belong to this shift, point to this credit and be uninvoiced. A
// row found only by VardiyaDetayId whose VeresiyeId differs fails here. Each row must also pass
// FuelScope one by one. Other references to the credit block the delete, except the detail
// VeresiyeId column, which DeleteCredit clears. The token hashes the parent version, credit,
// ledger and fuel rows, so a change to any of them changes it.
if(fuel.Any(r=>UndoId(r,"VardiyaId")!=id||UndoId(r,"VeresiyeId")!=creditId||r["Faturalandi"]is bool billed&&billed||UndoId(r,"FaturaId")>0))throw new CardRuleException("Veresiyenin satış bağlantısı başka vardiya/faturaya ait veya tutarsız. Mali kayıt değiştirilmedi.");foreach(var r in fuel){using var visible=Query("",tx);visible.Parameters.AddWithValue("@id",r["Id"]);visible.CommandText="SELECT d.Id FROM dbo.IstasyonVardiyaDetay d WHERE d.Id=@id AND "+FuelScope(visible,"d");if((await SqlRowReader.Read(visible,ct)).Count!=1)throw new ErpAccessDeniedException();}await SqlRecordReferenceGuard.DemandNone(connection,tx,timeout,"IstasyonVardiyaVeresiye","Id",creditId,["VeresiyeId"],(s,t,c)=>s=="dbo"&&t=="IstasyonVardiyaDetay"&&c=="VeresiyeId",ct);var ledger=await CreditLedger(row,tx,ct);await DemandCreditLedgerRemoval(row,ledger,tx,ct);return new(parent,row,ledger,fuel,SaleVersion(new(){["parent"]=parent.Version,["credit"]=row,["ledger"]=ledger,["fuel"]=fuel}));}
/// <summary>
/// Runs the full validation and commits without writing, which releases the locks. The returned
/// version must be sent back to DeleteCredit.
/// </summary>
internal async Task<object>CreditDeletePreview(int id,int creditId,CancellationToken ct){await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var g=await CreditDeleteGraph(id,creditId,tx,ct);await tx.CommitAsync(ct);return new{id,creditId,companyId=context.Scope,version=g.Version,plate=g.Credit["Plaka"],amount=g.Credit["Tutar"],date=g.Credit["Tarih"]};}
/// <summary>
/// demand runs at the start and again just before commit, so a check that fails late still rolls
/// everything back. Detail links are cleared only where VeresiyeId still equals this credit.
/// CariHareketId is nulled before the ledger row is deleted, so the credit no longer refers to it.
/// Each delete is preceded by an audit of the row being removed.
/// </summary>
internal async Task<object>DeleteCredit(StationCreditDelete input,Func<CancellationToken,Task>demand,CancellationToken ct){if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.");if(!input.Confirmed)throw new ArgumentException("Silme işlemini onaylayın.");await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);await demand(ct);var g=await CreditDeleteGraph(input.Id,input.CreditId,tx,ct);if(g.Version!=input.Version)throw new CardRuleException("Veresiye, bağlı cari hareketi veya vardiya değişmiş. Silmeyi yeniden başlatın.");foreach(var r in g.Fuel)await Rows(tx,"UPDATE dbo.IstasyonVardiyaDetay SET VeresiyeId=0,VeresiyeOnayladi=0,Faturalandi=0,FaturaId=0 WHERE Id=@id AND VardiyaId=@shift AND VeresiyeId=@credit",ct,("@id",r["Id"]),("@shift",input.Id),("@credit",input.CreditId));await Rows(tx,"UPDATE dbo.IstasyonVardiyaVeresiye SET CariHareketId=NULL WHERE Id=@id AND VardiyaId=@shift",ct,("@id",input.CreditId),("@shift",input.Id));await AuditUndoRow(g.Ledger,"ID","Vardiya veresiye cari hareketi",99,tx,ct);await Rows(tx,"DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",g.Ledger["ID"]),("@company",context.Company));await AuditUndoRow(g.Credit,"Id","Vardiya veresiye satışı",41,tx,ct);await Rows(tx,"DELETE dbo.IstasyonVardiyaVeresiye WHERE Id=@id AND VardiyaId=@shift",ct,("@id",input.CreditId),("@shift",input.Id));await demand(ct);await tx.CommitAsync(ct);return new{ok=true,creditId=input.CreditId};}

/// <summary>
/// Requires a positive CariHareketId. The ledger row must match the company, the department scope
/// and a visible customer. Otherwise the delete stops without touching financial records.
/// </summary>
private async Task<Dictionary<string,object>>CreditLedger(Dictionary<string,object>credit,SqlTransaction tx,CancellationToken ct){var id=UndoId(credit,"CariHareketId");if(id<=0)throw new CardRuleException("Veresiyenin kesin cari hareket bağlantısı bulunmuyor. Mali kayıt değiştirilmedi.");using var q=Query("",tx);q.Parameters.AddWithValue("@ledger",id);q.CommandText="SELECT * FROM dbo.CariHareketleri c WITH(UPDLOCK,HOLDLOCK) WHERE c.ID=@ledger AND c.SirketKodu=@company AND "+SqlAccessScope.Department(q,context.Access,"c")+" AND "+VisibleCustomer(q,"c.CariId");var ledger=(await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new CardRuleException("Bağlı cari hareketi yetkili şirket kapsamında doğrulanamadı. Mali kayıt değiştirilmedi.");var module=UndoId(ledger,"HareketModul");var type=UndoId(ledger,"Turu");var source=UndoId(ledger,"HareketBelgeId");
// Two shapes are accepted: module 99 and type 99 with source 0 or the credit id, or module 40 and
// type 40 with source exactly the credit id. For example, module 40 with source 0 is rejected.
// CariId must match in both shapes. Exactly one credit may point to this ledger row, namely the
// credit being deleted.
if(UndoId(ledger,"CariId")!=UndoId(credit,"CariId")||(module!=99||type!=99||source!=0&&source!=UndoId(credit,"Id"))&&(module!=40||type!=40||source!=UndoId(credit,"Id")))throw new CardRuleException("Cari hareketi kaynak vardiya/veresiye ilişkisiyle uyuşmuyor. Otomatik silme yapılmadı.");var links=await Rows(tx,"SELECT Id FROM dbo.IstasyonVardiyaVeresiye WITH(UPDLOCK,HOLDLOCK) WHERE CariHareketId=@ledger",ct,("@ledger",id));if(links.Count!=1)throw new CardRuleException("Cari hareketinin başka veresiye bağlantısı var. Mali kayıt değiştirilmedi.");return ledger;}
/// <summary>
/// The ledger row must be unposted, unapproved and unlocked, with no MuhasebeFisId. It must also be
/// untouched: with Tutar 500, it passes only if AcikTutar is 500, Borc is 500, Alacak is 0 and the
/// credit's decimal Tutar is 500. Any other reference through the listed columns blocks the delete,
/// except the credit's own CariHareketId, which DeleteCredit nulls first.
/// </summary>
private async Task DemandCreditLedgerRemoval(Dictionary<string,object>credit,Dictionary<string,object>ledger,SqlTransaction tx,CancellationToken ct){if(new[]{"Muhasebelesti","Onaylandi","Kilitlendi"}.Any(k=>ledger.GetValueOrDefault(k)is bool b&&b)||UndoId(ledger,"MuhasebeFisId")>0)throw new CardRuleException("Cari hareket muhasebeleşmiş, onaylı veya kilitli. Önce ilgili işlemi geri alın.");var movementAmount=MaterialVoucherStore.N(ledger,"Tutar");var openAmount=MaterialVoucherStore.N(ledger,"AcikTutar");if(openAmount!=movementAmount)throw new CardRuleException("Veresiyenin cari hareketi tahsil edilmiş veya kapatılmış. Önce ödeme/kapatma işlemini geri alın.");if(credit.GetValueOrDefault("Tutar")is not decimal creditAmount||creditAmount!=movementAmount||MaterialVoucherStore.N(ledger,"Borc")!=movementAmount||MaterialVoucherStore.N(ledger,"Alacak")!=0)throw new CardRuleException("Veresiye ve cari hareketin kaynak tutar ilişkileri doğrulanamadı.");await SqlRecordReferenceGuard.DemandNone(connection,tx,timeout,"CariHareketleri","ID",UndoId(ledger,"ID"),["CariHareketId","CariHareketleriId","KarsiIslemCariHareketId","CariHareketBorcId","CariHareketAlacakId"],(s,t,c)=>s=="dbo"&&t=="IstasyonVardiyaVeresiye"&&c=="CariHareketId",ct);}
internal async Task<object>Detail(int id,CancellationToken ct){var before=await Snapshot(id,null,ct);var choices=await Personnel(ct);return new{item=BrivoVel.Application.CardRecordValues.GridRow(before.Header,"Id"),version=before.Version,personnelIds=before.Personnel.Where(p=>choices.Any(c=>Convert.ToInt32(c["id"])==Convert.ToInt32(p["PersonelId"]))).Select(p=>Convert.ToInt32(p["PersonelId"])).Distinct().ToArray()};}internal Task<List<Dictionary<string,object>>>Personnel(CancellationToken ct)=>Rows(null,"SELECT PersonelId id,Kodu code,Adi name FROM dbo.Personel WHERE SirketKodu=@company ORDER BY PersonelId",ct,("@company",context.Company));internal Task<List<Dictionary<string,object>>>Warehouses(CancellationToken ct)=>Rows(null,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu,ID",ct,("@company",context.Company));public StationShiftStore(SqlConnection connection,StationShiftContext context,int timeout){this.connection=connection;this.context=context;this.timeout=timeout;}private Task<List<Dictionary<string,object>>>Rows(SqlTransaction? tx,string sql,CancellationToken ct,params(string,object)[]args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,args);private Task<int>Write(SqlTransaction tx,string table,string key,int id,Dictionary<string,object>values,CancellationToken ct)=>SqlRecordWriter.Write(connection,tx,table,key,id,values,timeout,ct);private SqlCommand Query(string sql="",SqlTransaction? tx=null){var q=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@company",context.Company);return q;}private async Task<StationShiftSnapshot>Snapshot(int id,SqlTransaction? tx,CancellationToken ct){if(id<=0)throw new ArgumentException("Vardiya seçin.");using var q=Query("",tx);
// Lock hints are added only inside a transaction. The company comes from the warehouse when it has
// a non-empty SirketKodu, and otherwise from the WebStationShiftCompany mapping. A shift matching
// neither is treated as access denied.
q.CommandText="SELECT v.*,so.CompanyCode,so.Version MappingVersion FROM dbo.IstasyonVardiya v"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +" WHERE v.Id=@id AND ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) "
+" AND "+SqlAccessScope.Department(q,context.Access,"v");q.Parameters.AddWithValue("@id",id);var row=(await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();var x=await Rows(tx,"SELECT * FROM dbo.IstasyonVardiyaPersonel"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE VardiyaId=@id ORDER BY Id",ct,("@id",id));return new(row,x);}

    /// <summary>
    /// Parses and checks the file first, then locks the shift and writes sales, voucher, link,
    /// approval and log in one transaction.
    /// </summary>
    internal async Task<object>Import(StationShiftImport input,StationShiftImportOptions options,Func<CancellationToken,Task> demand,CancellationToken ct)
    {
        if(input.Scope!=this.context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.");
        if(input.File==null)throw new ArgumentException("Otomasyon dosyası seçin.");
        // Parse errors are reported together, prefixed with their line numbers, before any
        // database work.
        var parsed=StationAutomationFile.Parse(input.File);if(parsed.Errors.Count>0)throw new ArgumentException(string.Join("\n",parsed.Errors.Select(e=>$"Satır {e.Line}: {e.Message}")));
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // The version from when the form was opened must still match the locked snapshot.
        await demand(ct);var before=await Snapshot(input.Id,tx,ct);if(before.Version!=input.Version)throw new CardRuleException("Vardiya değişmiş. Formu yeniden açın.");
        // Any existing detail row means the shift was already imported, so the import is refused.
        var open=await Rows(tx,"SELECT TOP(1) Id FROM dbo.IstasyonVardiyaDetay WITH(UPDLOCK,HOLDLOCK) WHERE VardiyaId=@id",ct,("@id",input.Id));if(open.Count>0)throw new CardRuleException("Vardiyanın otomasyon detayları zaten alınmış. Yeniden almadan önce güvenli Geri Al işlemini uygulayın.");
        // A leftover link row without a material voucher is removed and recreated later. A link
        // that has a voucher blocks the import.
        var links=new StationImportVoucherLinks(connection,this.context.Company,timeout);var existingLinks=await Rows(tx,"SELECT ShiftId FROM dbo.WebStationImportVoucherLink WITH(UPDLOCK,HOLDLOCK) WHERE ShiftId=@id",ct,("@id",input.Id));if(existingLinks.Count>0){var old=await links.Demand(input.Id,tx,ct);if(old.MaterialVoucherId!=null)throw new CardRuleException("Vardiyanın bağlı Sarf fişi bulunuyor. Önce güvenli Geri Al işlemini uygulayın.");await links.Remove(old,tx,ct);}
        // The chosen department must be among the user's departments unless access is
        // unrestricted.
        if(!this.context.Access.Unrestricted&&!this.context.Access.Departments.Contains(options.Department))throw new ErpAccessDeniedException();
        // The local context shadows the field, so the store's own settings are read through
        // this.context.
        var context=new StationAutomationContext(this.context.Company,options.Department,this.context.UserId,this.context.UserName,this.context.Access);var resolution=await new StationAutomationResolver(connection,context,timeout).Resolve(parsed.Rows,options.Settings,tx,ct);
        if(resolution.Errors.Count>0)throw new ArgumentException(string.Join("\n",resolution.Errors.Select(e=>$"Satır {e.Line}: {e.Message}")));
        // Each distinct material is looked up once to map its id to its code for the stock lines.
        var vouchers=new MaterialVoucherStore(connection,new(this.context.Company,options.CompanyId,this.context.UserId,this.context.UserName,options.Admin,this.context.Access),timeout,new(),null);var materials=new Dictionary<int,string>();foreach(var item in resolution.Sales.Select(s=>s.MaterialId).Distinct())materials[item]=MaterialVoucherStore.S(await vouchers.Material(item,tx,ct),"Kodu");
        // A warehouse is resolved only when there are stock lines to issue.
        var stock=StationAutomationStock.Lines(resolution.Sales,materials);int? voucher=null;int? warehouse=stock.Count>0?await ImportWarehouse(before.Header,tx,ct):null;var sales=new StationAutomationSales(connection,context,timeout);
        foreach(var line in resolution.Sales)await sales.Insert(input.Id,line,tx,ct);
        // The voucher is dated by the shift's KapanisTarihi when it is a DateTime, and otherwise
        // by the current time.
        if(stock.Count>0&&warehouse!=null)voucher=await vouchers.SaveLinkedConsumption(before.Header["KapanisTarihi"]is DateTime tVal?tVal:DateTime.Now,warehouse.Value,options.Department,$"Vardiya Otomasyon Stok Çıkışı - Vardiya:{input.Id}",stock,tx,ct);
        // The link row is written even when no voucher was created.
        await links.Ensure(input.Id,voucher,this.context.UserId,tx,ct);
        await Write(tx,"IstasyonVardiya","Id",input.Id,new(){["Onaylandi"]=true,["Onaylayan"]=this.context.UserName+" · Web App"},ct);
        await ErpBusinessLog.Write(connection,tx,timeout,this.context.Company,this.context.UserId,this.context.UserName,41,1,input.Id,"Vardiya otomasyonu alındı",false,ct,false,null,ErpBusinessLog.Fields(("Vardiya No",input.Id),("Satır Sayısı",resolution.Sales.Count),("Sarf Fişi",voucher),("Stok Kalemi",voucher==null?0:stock.Count)));
        // The stock line count is reported as zero whenever no voucher was saved.
        await demand(ct);await tx.CommitAsync(ct);return new{ok=true,id=input.Id,salesLines=resolution.Sales.Count,materialVoucherId=voucher,salesStockLines=voucher==null?0:stock.Count};
    }
}
