/*
 * Handles the workflow steps for incoming e-invoices and foreign-trade invoices. Batches of
 * incoming invoices are previewed or saved item by item. Material cards are created or reused for
 * chosen UBL lines inside one serializable transaction. Intac/GCB data is read and written with a
 * hash-based version token. A legacy party/project mapping is also derived. The shared helpers
 * (Rows, Present, N, S, Write) read and write row dictionaries on the company connection, and
 * every write path rechecks that the rows belong to the active company.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Serializes with camelCase property names, building a new options object on each call.
    /// </summary>
    private static JsonElement J(object value)=>JsonSerializer.SerializeToElement(value,new JsonSerializerOptions{PropertyNamingPolicy=JsonNamingPolicy.CamelCase});
    /// <summary>
    /// Normalizes unit codes to one key, so "c62", "NIU" and "adet" all give "ADET" and "kg" gives
    /// "KG". Unknown codes come back only upper-cased, with dotted capital İ turned into plain I.
    /// </summary>
    private static string UnitKey(string value)
    {
        var key=value.ToUpperInvariant().Replace('İ','I');
        return key switch{"C62" or "NIU" or "AD" or "ADET"=>"ADET","KGM" or "KG"=>"KG","BX" or "KOLI"=>"KOLI",_=>key};
    }
    private static void ValidateIncomingBatch(IncomingBatchInput input)
    {
        // A batch needs type 1, 3 or 4, between 1 and 100 items, a positive id and non-blank
        // version on each item, and no duplicate ids. Otherwise the whole batch fails before any
        // work starts.
        if(input.Type is not (1 or 3 or 4) || input.Items==null || input.Items.Length is < 1 or > 100 || input.Items.Any(i=>i.Id<=0 || string.IsNullOrWhiteSpace(i.Version)) || input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Length) throw new ArgumentException("Toplu kayıt için 1–100 farklı fatura ve geçerli belge türü seçin.");
    }
    internal async Task<object> SaveIncomingBatch(IncomingBatchInput input,CancellationToken ct)
    {
        // Each item is built and saved on its own, so one failing invoice does not stop the rest.
        ValidateIncomingBatch(input);await Authorize("purchases",false,ct);var items=new List<object>();
        foreach(var item in input.Items)
        {
            ct.ThrowIfCancellationRequested();
            // Only card-rule, argument, access-denied and SQL errors become an item with
            // Saved=false. Access and SQL errors get fixed messages instead of the raw text. Other
            // exceptions, including cancellation, end the whole call.
            try
            {
                var request=await BuildIncomingInput(item,input,ct);var document=await Save(request,ct);items.Add(new{item.Id,Saved=true,Document=document});
            }
            catch(Exception error) when(error is CardRuleException or ArgumentException or ErpAccessDeniedException or SqlException)
            {items.Add(new{item.Id,Saved=false,Error=error is ErpAccessDeniedException ? "Kayıt yetkisi yok." : error is SqlException ? "SQL kayıt hatası; bu faturanın işlemi geri alındı." : error.Message});}
        }
        return new{Items=items};
    }
    /// <summary>
    /// Runs each item as SaveIncomingBatch would, up to the calculated totals, without saving.
    /// </summary>
    internal async Task<object> PreviewIncomingBatch(IncomingBatchInput input,CancellationToken ct)
    {
        ValidateIncomingBatch(input);await Authorize("purchases",false,ct);var items=new List<object>();
        foreach(var item in input.Items)
        {
            ct.ThrowIfCancellationRequested();
            // Runs the same input building and calculation as a save but never calls Save, and
            // returns the number, date, customer and computed amounts. SQL failures here are
            // reported as read errors.
            try{var request=await BuildIncomingInput(item,input,ct);items.Add(new{item.Id,Ready=true,request.Number,request.Date,request.CustomerId,Amounts=await Calculate(request,ct)});}
            catch(Exception error) when(error is CardRuleException or ArgumentException or ErpAccessDeniedException or SqlException)
            {items.Add(new{item.Id,Ready=false,Error=error is ErpAccessDeniedException ? "Kayıt yetkisi yok." : error is SqlException ? "SQL okuma hatası." : error.Message});}
        }
        return new{Items=items};
    }
    internal async Task<object> CreateIncomingMaterials(IncomingMaterialCreateInput input,CancellationToken ct)
    {
        // Needs program 1-1-1 and purchases rights. Line indexes must number 1 to 500 and be
        // distinct.
        await AuthorizeProgram("1-1-1",ct);await Authorize("purchases",false,ct);if(input.Type is not (1 or 3 or 4) || input.LineIndexes==null || input.LineIndexes.Length is < 1 or > 500 || input.LineIndexes.Distinct().Count()!=input.LineIndexes.Length) throw new ArgumentException("Kart açılacak kalemleri ve belge türünü kontrol edin.");
        // Unless the user's customer access is unrestricted, the target department must be in its
        // department list.
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"1-1-1");if(!access.Unrestricted && !access.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        // The price scale is read before the serializable transaction opens, so every later lock
        // and read shares one transaction.
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var priceScale=await PriceScale(c,ct);await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var incoming=Incoming();
        var row=await incoming.Row(c,t,input.Id,ct);
        // The stored version must match the one the client opened, and the invoice must not
        // already be saved; otherwise a 409 asks the client to reopen the matching.
        if(IncomingInvoiceService.Version(row)!=input.Version || Present(row.GetValueOrDefault("Kaydedildi"))) throw new CardRuleException("Gelen fatura değişti veya kaydedilmiş; eşleştirmeyi yeniden açın.",409);
        if(S(row,"YanitTuru")=="RED" || Present(row.GetValueOrDefault("HariciYollaIptalEdildi"))) throw new CardRuleException("Reddedilmiş veya iptal edilmiş faturadan kart açılamaz.",409);
        // Indexes are checked against the parsed UBL line count, so with 4 lines index 4 is
        // rejected.
        var document=IncomingInvoiceUbl.Parse(IncomingInvoiceService.Bytes(row));if(input.LineIndexes.Any(i=>i<0 || i>=document.Lines.Length)) throw new ArgumentException("Kalem sırası geçersiz.");
        // The customer must be active in this company; a missing row counts as access denied
        // rather than not found.
        var customers=await Rows(c,t,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1",ct,("@id",input.CustomerId),("@company",menu.SirketNo));var customer=customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The customer is checked against program 3-2-1 access and the UBL supplier tax id, and
        // the department must exist in this company.
        var assetAccess=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"3-2-1");CheckAssetCustomer(customer,assetAccess,document.SupplierTaxId);var departments=await Rows(c,t,"SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department",ct,("@company",menu.SirketNo),("@department",input.Department));if(departments.Count!=1) throw new ErpAccessDeniedException();
        var created=new List<object>();
        foreach(var index in input.LineIndexes)
        {
            // The origin key makes card creation repeatable. With customer 42 and line code "A1"
            // it hashes "42:A1". A line without a code hashes "42:<uuid>:<index>" instead. The
            // first 32 hex characters of the SHA-256 follow "UBL-".
            var line=document.Lines[index];var origin="UBL-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input.CustomerId+":"+(line.Code==""?document.Uuid+":"+index:line.Code)))).Substring(0,32);
            // UPDLOCK/HOLDLOCK under serializable isolation makes a concurrent call for the same
            // origin wait rather than create a second card. Two existing cards for one origin is a
            // conflict.
            var existing=await Rows(c,t,"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Ozelkod1='EFATURAOTO' AND Ozelkod3=@origin",ct,("@company",menu.SirketNo),("@origin",origin));if(existing.Count>1) throw new CardRuleException("UBL kalemine birden fazla otomatik kart bağlı.",409);var match=existing.SingleOrDefault();
            // A previously created card is reused only if its department, active flag and purchase
            // VAT still match this line.
            if(match!=null && (S(match,"BolumKodu")!=input.Department || !Present(match.GetValueOrDefault("Aktif")) || N(match,"AlisKdv")!=line.Vat)) throw new CardRuleException("Önceden açılmış otomatik kartın kapsamı/durumu değişmiş.",409);
            var id=match==null ? await ErpMaterialCardCreator.Create(c,t,menu.SirketNo,input.Department,S(customer,"Kodu"),line,input.Type,origin,menu.AktifKullanici.DisplayName+" · Web App",menu.AktifKullanici.Id,settings.CommandTimeoutSeconds,ct) : (int)N(match,"MalzemeId");
            // The card is read back so new and reused cards are returned in the same shape.
            var saved=await Rows(c,t,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo));match=saved.Single();created.Add(new{LineIndex=index,Material=MaterialView(match,priceScale)});
        }
        // The commit comes after every line, so an exception on any line leaves none of the cards
        // created.
        await t.CommitAsync(ct);return new{Items=created};
    }
    internal async Task<object> InvoiceIntac(string kind,int id,ExportIntacCommand? input,CancellationToken ct)
    {
        // Demo mode and non-positive ids are rejected before any database work.
        await Authorize(kind,true,ct);if(Demo || id<=0) throw new CardRuleException("Geçerli bir fatura seçin.",409);
        await Scope(kind,id,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=c.BeginTransaction(IsolationLevel.Serializable);
        // The cancellation state supplies the header, movements and version that feed the token
        // below.
        var state=await ReadCancellation(c,t,id,ct);var h=state.Header;await ValidateInvoiceSnapshotScope(c,t,kind,h,ct);
        // Only foreign-trade documents with Turu 7 or higher are accepted, and posted invoices are
        // refused.
        if(!Present(h.GetValueOrDefault("DisTicaret")) || N(h,"Turu")<7) throw new CardRuleException("Belge dış ticaret işlemi için uygun değil.",409);
        if(HasPosting(h)) throw new CardRuleException("Muhasebeleşmiş faturanın İntaç bilgisi değiştirilemez.",409);
        var lines=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id ORDER BY ID",ct,("@id",id));
        if(lines.Any(l=>S(l,"SirketKodu")!=menu.SirketNo) || state.Movements.Any(m=>S(m,"SirketKodu")!=menu.SirketNo)) throw new ErpAccessDeniedException();
        var export=(await Rows(c,t,"SELECT * FROM dbo.DisTicaretIhracatFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",(int)N(h,"IhracatId")),("@company",menu.SirketNo))).SingleOrDefault();
        // IhracatId 0 looks up id 0 and needs no export row. A positive id whose row is missing or
        // in another company is access denied.
        if(N(h,"IhracatId")>0 && export==null) throw new ErpAccessDeniedException();
        await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        // The revalue setting comes from the system database on a separate connection outside the
        // transaction.
        var settings=(await Rows(system,null,"SELECT IntachIslemiFaturaYerelTutariniDegistirsin FROM dbo.Sirketler WHERE ID=@id",ct,("@id",menu.AktifSirket.Id))).Single();
        var revalue=Present(settings.GetValueOrDefault("IntachIslemiFaturaYerelTutariniDegistirsin"));
        var scope=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:invoice-intac";
        // The token covers scope, document version, every line column, the export row and the
        // setting. A change to any of them makes a later save fail with 409.
        var version=Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new{scope,state.Version,lines,export,revalue})));
        // A null input is a read: the commit releases the locks and the current values plus token
        // are returned.
        if(input==null)
        {await t.CommitAsync(ct);return new{Scope=scope,RevalueLocalAmountsAvailable=revalue,Current=new{Header=BankTrackingStore.Exact(h),Export=BankTrackingStore.Exact(export ?? new Dictionary<string,object?>()),Version=version}};}
        if(input.Scope!=scope || input.Version!=version) throw new CardRuleException("Fatura, bağlı kayıt veya şirket ayarı değişti. İntaç formunu yeniden açın.",409);
        // Years before 1753 fall outside SQL datetime. GcbNo must be present and at most 1000
        // characters, while GcbDate may be null.
        if(input.Date.Year<1753 || input.Date.Year>=9999 || input.GcbDate is {Year:<1753} || input.GcbNo is not {Length:<=1000}) throw new ArgumentException("İntaç tarihi veya GÇB bilgisi geçersiz.");
        var invoiceDate=h.GetValueOrDefault("Tarih") is DateTime d ? d : throw new ArgumentException("Fatura tarihi geçersiz.");
        // The shipment rate and date are copied from the header's current values before the intac
        // rate and date are added.
        var actor=menu.AktifKullanici.DisplayName+" · Web App";var now=DateTime.Now;var extensible=new Dictionary<string,object?>{["DTSevkKuru"]=h.GetValueOrDefault("DovizKuru"),["DTSevkTarihi"]=h.GetValueOrDefault("Tarih"),["DtIntacTarihi"]=input.Date,["DtIntacKuru"]=input.Rate,["DuzeltmeZamani"]=now,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=actor};
        // Local amounts are recalculated only when the setting is on, the currency type is above
        // 1, the rate is positive and the user confirmed.
        if(revalue && N(h,"DovizTuru")>1 && input.Rate>0)
        {
            if(!input.ConfirmRevalue) throw new CardRuleException("Yerel tutarların yeni İntaç kuruyla hesaplanması için açık onay gerekir.",409);
            // Apply works on copies, so h keeps its pre-change values for the audit HTML written
            // to the log.
            var headerCopy=new Dictionary<string,object?>(h);var lineCopies=lines.Select(l=>new Dictionary<string,object?>(l)).ToList();var movementCopies=state.Movements.Select(m=>new Dictionary<string,object?>(m)).ToList();
            ExportIntacRules.Apply(headerCopy,lineCopies,movementCopies,input.Rate);
            // Only the fields listed by ExportIntacRules are written back for lines and movements.
            foreach(var line in lineCopies) await WriteSourceEntity(c,t,"BelgeDetaylari","ID",(int)N(line,"ID"),ExportIntacRules.LineFields.ToDictionary(k=>k,k=>line.GetValueOrDefault(k)),ct);
            foreach(var movement in movementCopies) await WriteSourceEntity(c,t,"CariHareketleri","ID",(int)N(movement,"ID"),ExportIntacRules.MovementFields.ToDictionary(k=>k,k=>movement.GetValueOrDefault(k)),ct);
            foreach(var key in ExportIntacRules.HeaderFields) extensible[key]=headerCopy.GetValueOrDefault(key);
        }
        await WriteSourceEntity(c,t,"Belgeler","BelgeId",id,extensible,ct);
        if(export!=null) await Write(c,t,"DisTicaretIhracatFisleri","Id",(int)N(export,"Id"),new Dictionary<string,object?>{["GcbNo"]=input.GcbNo,["GcbTarihi"]=input.GcbDate},ct);
        // The log row records the change and stores the previous header and lines as HTML.
        await Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=now,["Header"]="Web App · Fatura İntaç/GÇB",["Details"]="Web App · Fatura ID: "+id+" · İntaç kuru: "+input.Rate+" · Yerel tutar ayarı: "+revalue,["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=actor,["ModuleNo"]=3,["ProgramNo"]=0,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false,["OncekiHaliHtml"]=RecordAuditHtml.Create("Fatura İntaç/GÇB",h,lines,menu.SirketNo,actor)},ct);
        await t.CommitAsync(ct);return new{Saved=true};
    }
    private async Task<InvoiceLegacyPartyMapping?> LegacyPartyMapping(SqlConnection c,SqlTransaction t,InvoiceCancellationState state,CancellationToken ct)
    {
        // A mapping is produced only for a party whose header Durumu is 1. A logged web
        // cancellation for this document suppresses it.
        var party=state.Party;if(party==null || N(state.Header,"Durumu")!=1) return null;
        if((await Rows(c,t,"SELECT TOP(1) ID FROM dbo.Log WITH(HOLDLOCK) WHERE SirketKodu=@company AND ModuleNo=3 AND ProgramNo=0 AND KayitId=@id AND Header=N'Web App · Fatura iptal etti' ORDER BY ID DESC",ct,("@company",menu.SirketNo),("@id",(int)N(state.Header,"BelgeId")))).Count!=0) return null;
        // Project ids come from the lines plus the header's first project, keeping positive ones,
        // distinct and sorted. They stay empty when the party does not support projects.
        var projects=party.ProjectSupported ? state.Lines.Select(l=>(int)N(l,"ProjeId")).Append((int)N(state.Header,"IlkProjeId")).Where(id=>id>0).Distinct().Order().ToArray() : [];
        var store=await PartyStore(c,t,await InvoiceKind((int)N(state.Header,"Turu"),ct),ct);var options=await store.ProjectOptions(projects,ct);
        return new(party.ProjectSupported,projects,projects.Length>1 ? default(int?) : projects.Length==1 ? projects[0] : 0,options);
    }
}
