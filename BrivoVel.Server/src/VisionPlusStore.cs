/*
 * Checks and imports externally supplied documents into ERP tables in two calls. Preview resolves
 * the customer, branch, salesperson, materials and any already-saved document inside a
 * serializable transaction. It enforces the caller's access scope and returns a status row plus an
 * encrypted ticket holding the document and a SHA-256 stamp of what was resolved. Execute decrypts
 * the ticket, re-resolves the same state and stops if the stamp differs. It then optionally
 * creates missing customer and material cards and saves one invoice and a log entry in that
 * transaction.
 */
using System.Data; using System.Security.Cryptography; using System.Text.Json; using Microsoft.Data.SqlClient; using Microsoft.AspNetCore.DataProtection;
using BrivoVel.Application;
namespace BrivoVel.Server;
sealed class VisionPlusStore(SqlConnection db,FourIntegrationContext context,int timeout,IDataProtector protector,string connectionVersion="")
{
    static string S(IReadOnlyDictionary<string,object?>r,string key)=>MelratorStore.S(r,key);static int I(IReadOnlyDictionary<string,object?>r,string key)=>Convert.ToInt32(r?.GetValueOrDefault(key)??0);
    /// <summary>
    /// A row is visible when its YetkiKodu and BolumKodu fall within the user's codes and
    /// departments, or the user is unrestricted.
    /// </summary>
    bool Visible(IReadOnlyDictionary<string,object?>r)=>MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu"));
    Task<List<Dictionary<string,object?>>>Rows(SqlTransaction?tx,string sql,CancellationToken ct,params (string Name,object? Value)[]args)=>SqlRowReader.Read(db,tx,sql,timeout,ct,args);
    /// <summary>
    /// Returns the current company's first row whose key column equals code, or null. UPDLOCK with
    /// HOLDLOCK keeps the row, or the gap where it would be, locked until the transaction ends.
    /// </summary>
    async Task<Dictionary<string,object?>?>Code(string table,string key,string code,SqlTransaction tx,CancellationToken ct)
    {
        var rows=await Rows(tx,$"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND [{key}]=@code",ct,("@c",context.Company),("@code",code));
        return rows.FirstOrDefault();
    }
    /// <summary>
    /// Rows that are not found stay null; any found row outside the user's scope throws
    /// ErpAccessDeniedException at once.
    /// </summary>
    async Task<VisionPlusState>State(VisionPlusDocument document,SqlTransaction tx,CancellationToken ct)
    {
        var customer=await Code("Cariler","Kodu",document.CustomerCode,tx,ct);Dictionary<string,object?>?branch=null;
        // If no customer has the code, it is tried as a branch code and the branch's parent
        // customer is loaded by CariId.
        if(customer==null){branch=await Code("CariSube","Kodu",document.CustomerCode,tx,ct);if(branch!=null){var rows=await Rows(tx,"SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND CariId=@id",ct,("@c",context.Company),("@id",I(branch,"CariId")));customer=rows.SingleOrDefault();}}
        // A restricted user is also denied when the customer's Turu is in HiddenTypes, and the
        // branch itself must be visible.
        if(customer!=null&&(!Visible(customer)||(!context.Access.Unrestricted&&context.Access.HiddenTypes.Contains(Convert.ToInt16(customer.GetValueOrDefault("Turu")??0))))||branch!=null&&!Visible(branch))throw new ErpAccessDeniedException();
        // A missing customer counts as type 0, so a user barred from type 0 cannot preview or
        // create one.
        if(customer==null&&!context.Access.Unrestricted&&context.Access.HiddenTypes.Contains((short)0))throw new ErpAccessDeniedException();
        var sales=await Code("Plasiyer","Kodu",document.Salesperson,tx,ct);if(sales!=null&&!Visible(sales))throw new ErpAccessDeniedException();
        var materials=new Dictionary<string,Dictionary<string,object?>?>();
        // Each distinct material code is looked up once; null marks a material that does not exist
        // yet.
        foreach(var line in document.Lines)if(!materials.ContainsKey(line.Code)){var material=await Code("Malzemeler","Kodu",line.Code,tx,ct);if(material!=null&&!Visible(material))throw new ErpAccessDeniedException();materials[line.Code]=material;}
        // Mode 0 is matched against Belgeler, any other mode against MalzemeFisleri, by the
        // external number in BelgeNo.
        var table=document.Mode==0?"Belgeler":"MalzemeFisleri";var existing=await Code(table,"BelgeNo",document.Number,tx,ct);
        if(existing!=null&&(!Visible(existing)||(existing.GetValueOrDefault("GizliBelge") is true&&!context.CanHidden)))throw new ErpAccessDeniedException();
        return new VisionPlusState(customer,branch,sales,existing,materials);
    }
    /// <summary>
    /// The stamp changes whenever any resolved row or value changes, which is how Execute notices
    /// ERP data moving after the preview.
    /// </summary>
    static string Stamp(VisionPlusState state)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state)));
    internal async Task<object>Preview(VisionPlusDocument document,CancellationToken ct)
    {
        using var tx=db.BeginTransaction(IsolationLevel.Serializable);
        // The ticket binds user id, company id and company code into one scope, expires two hours
        // later in UTC and carries the connection version.
        var state=await State(document,tx,ct);var ticket=protector.Protect(JsonSerializer.Serialize(new VisionPlusTicket($"{context.UserId}:{context.CompanyId}:{context.Company}",DateTime.UtcNow.AddHours(2),document,Stamp(state),connectionVersion)));
        await tx.CommitAsync(ct);
        // Amounts are null when the document has a parse error and dates before 1900 become null.
        // Status takes the first match: the document's own error, already saved, customer missing,
        // any material missing, otherwise ready.
        return new{document.Id,document.Mode,document.Number,document.DocumentNumber,Date=document.Date.Year>=1900?document.Date:(DateTime?)null,document.Currency,document.Description,document.Time,document.CustomerCode,document.CustomerName,document.TaxNumber,document.Salesperson,SalespersonName=S(state.Sales,"Adi"),document.Payment,Gross=document.Error==""?(decimal?)document.Gross:null,Net=document.Error==""?(decimal?)document.Net:null,Discount=document.Error==""?(decimal?)document.Discount:null,Vat=document.Error==""?(decimal?)document.Vat:null,Exists=state.Existing!=null,HasError=document.Error!="",Status=document.Error!=""?document.Error:state.Existing!=null?"Kayıtlı":state.Customer==null?"Cari bulunamadı":state.Materials.Values.Any(m=>m==null)?"Malzeme bulunamadı":"Hazır",document.Lines,Ticket=ticket};
    }
    /// <summary>
    /// If permission or reauthorize throws, the transaction is disposed without commit and every
    /// insert rolls back.
    /// </summary>
    internal async Task<object>Execute(VisionPlusExecute input,InvoiceEditorService invoices,Func<string,string,CancellationToken,Task>permission,Func<CancellationToken,Task>reauthorize,CancellationToken ct)
    {
        // A tampered or malformed ticket becomes a 409 asking for the list to be fetched again.
        VisionPlusTicket ticket;try{ticket=JsonSerializer.Deserialize<VisionPlusTicket>(protector.Unprotect(input.Ticket))??throw new JsonException();}catch(Exception ex)when(ex is CryptographicException or JsonException){throw new CardRuleException("VisionPlus listesini yeniden alın.",409);}
        // The caller's scope must equal both the live context and the ticket's; expiry or another
        // connection version gives the same 409.
        if(input.Scope!=$"{context.UserId}:{context.CompanyId}:{context.Company}"||ticket.Scope!=input.Scope||ticket.Expires<DateTime.UtcNow||ticket.ConnectionVersion!=connectionVersion)throw new CardRuleException("VisionPlus kullanıcı/şirket oturumu veya liste süresi değişti. Yeniden listeleyin.",409);
        // Department must be 1 to 100 characters, the warehouse id positive, and the number
        // non-null and at most 50 characters.
        var options=input.Options;if(options==null||string.IsNullOrWhiteSpace(options.Department)||options.Department.Length>100||options.WarehouseId<=0||options.Number==null||options.Number.Length>50)throw new ArgumentException("Bölüm ve ambar seçin.");
        if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(options.Department))throw new ErpAccessDeniedException();
        var document=ticket.Document;if(document.Error!="")throw new CardRuleException(document.Error,409);
        using var tx=db.BeginTransaction(IsolationLevel.Serializable);
        var state=await State(document,tx,ct);
        // This check precedes the stamp check so a retry after a successful import returns the
        // saved id, since the newly found document would change the stamp.
        if(state.Existing!=null){await reauthorize(ct);await tx.CommitAsync(ct);return new{Id=I(state.Existing,document.Mode==0?"BelgeId":"Id"),Existing=true,Message=$"{document.Number} · Belge zaten kayıtlı."};}
        if(VisionPlusStore.Stamp(state)!=ticket.Stamp)throw new CardRuleException("ERP eşlemeleri değişti. VisionPlus listesini yenileyin.",409);
        var customer=state.Customer;var salespersonId=I(state.Sales,"PlasiyerId");
        if(customer==null){
         if(!options.CreateCustomers)throw new CardRuleException("Cari bulunamadı: "+document.CustomerCode,409);
         await permission("98-014-04","Ekle",ct);var location=document.Location;
         // A 10-digit tax number goes to VergiNo with SirketTuru 1, an 11-digit one to TckNo with
         // SirketTuru 0; other lengths fill neither.
         var values=new Dictionary<string,object?>{["Kodu"]=document.CustomerCode,["Adi"]=document.CustomerName,["Aktif"]=true,["Ilgili"]="Vp Aktarım Oto Eklenen",["TckNo"]=document.TaxNumber.Length==11?document.TaxNumber:"",["VergiNo"]=document.TaxNumber.Length==10?document.TaxNumber:"",["SirketTuru"]=document.TaxNumber.Length==10?1:0,["CepTel"]=location.GetValueOrDefault("GsmNumber")??"",["Adres"]=location.GetValueOrDefault("AddressDescription")??"",["Il"]=location.GetValueOrDefault("City")??"",["Ilce"]=location.GetValueOrDefault("DistrictId")??"",["IlceKodu"]=location.GetValueOrDefault("StreetId")??"",["IlKodu"]="",["Efatura"]=false,["Ozelkod1"]=document.CustomerCode,["PlasiyerId"]=salespersonId,["DevirId"]=0,["AltGrupKodu"]="",["GrupKodu"]=""};
         var id=await ErpImportedCardStore.Insert(db,tx,"Cariler","CariId",values,context.Company,context.UserId,context.UserName,timeout,ct);
         customer=new Dictionary<string,object?>(values){["CariId"]=id};
        }
        var lines=new List<InvoiceLineInput>();
        foreach(var line in document.Lines)
        {
         // A code still null in State is queried again because an earlier line may have created
         // it: for two lines with a new code X, the first inserts X and the second finds it here.
         var material=state.Materials[line.Code]??await Code("Malzemeler","Kodu",line.Code,tx,ct);
         if(material==null)
         {
          if(!options.CreateMaterials)throw new CardRuleException("Malzeme bulunamadı: "+line.Code,409);
          await permission("98-014-04","Ekle",ct);
          material=new Dictionary<string,object?>(){["Kodu"]=line.Code,["Adi"]=line.Name,["Aktif"]=true,["Kdv"]=0m,["AlisKdv"]=0m,["Brm1"]=string.Empty,["Brm2"]="",["Brm3"]="",["Brm2Carpan"]=1m,["Brm3Carpan"]=1m,["Brm1BrutKg"]=0m,["Brm1Hacim"]=0m,["Brm1NetKg"]=0m,["AltKategorikodu"]="",["Ozelkod1"]="Vp Aktarım"};
          var materialId=await ErpImportedCardStore.Insert(db,tx,"Malzemeler","MalzemeId",material,context.Company,context.UserId,context.UserName,timeout,ct);material=new Dictionary<string,object?>(material){["MalzemeId"]=materialId};
         }
         // When the material has no named units, the line's unit is dropped and an empty name is
         // resolved.
         var units=InvoiceUnits.Read(material);var unit=units.All(u=>u.Name=="")?string.Empty:line.Unit;
         // Resolve gets a temporary line only to pick the unit's name, sequence and factor; the
         // saved line adds the two source discounts and zeros the other four slots.
         var resolved=InvoiceUnits.Resolve(material,new InvoiceLineInput(0,I(material,"MalzemeId"),unit,line.Quantity,line.Price,line.Vat,new decimal[6],"",0,line.Factor));
         lines.Add(new InvoiceLineInput(0,I(material,"MalzemeId"),resolved.Name,line.Quantity,line.Price,line.Vat,[line.Discount1,line.Discount2,0,0,0,0],line.Barcode,resolved.Sequence,resolved.Factor));
        }
        // The due date is the document date plus these days: dated 1 March with payment "30" gives
        // 31 March.
        if(!int.TryParse(document.Payment,out var paymentDays))throw new CardRuleException("VisionPlus ödeme vadesi gün olarak çözümlenemedi: "+document.Payment,409);
        var confirmations=options.Confirmations??new GeneratedSalesConfirmations(false,false,false,false,false);
        // Mode 0 maps to type 8, mode 1 to 18, others to 16; a missing branch gives CariSubeId 0
        // through I.
        var edit=new InvoiceEditInput("sales",0,"",document.Mode==0?8:document.Mode==1?18:16,options.Number,document.Date,I(customer,"CariId"),options.Department,options.WarehouseId,salespersonId,document.Date.AddDays(paymentDays),document.Description,"",document.Number,"","",0m,false,lines.ToArray(),$"{context.UserId}:{context.CompanyId}","manual",0,confirmations.WithholdingBelowLimit,false,confirmations.BelowCost,null,confirmations.RiskLimit,null,confirmations.StockWarning,confirmations.ZeroPrice,null,null,null,null,null,I(state.Branch,"CariSubeId"),null,null,true,null,null,null,null,null);
        var invoiceId=await invoices.SaveVisionPlus(edit,db,tx,ct);
        await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,3,edit.Type,invoiceId,"VisionPlus aktarımı",true,ct,false,null,ErpBusinessLog.Document(document.Date,document.Number,edit.Type,null,document.CustomerCode,null,null,null,"Tutar"));
        // reauthorize runs after all writes but before commit, so a session that lost its rights
        // leaves nothing saved.
        await reauthorize(ct);await tx.CommitAsync(ct);return new{Id=invoiceId,Existing=false,Message=$"{document.Number} · Aktarıldı."};
    }
}
