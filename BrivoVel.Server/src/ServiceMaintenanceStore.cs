/*
 * Serves the technical service and maintenance screens for one company: serial cards, service and
 * electric-sector forms, maintenance contracts and periods, tasks, attachments, serial options,
 * billing plans, printed forms and list views. Most reads go through Query or Rows on the shared
 * SqlConnection, and Query splices the caller's material ({m}) and customer ({c}) access
 * predicates and the @company parameter into the SQL. A typical write opens its own transaction,
 * loads a Snapshot of the record and its child rows, and compares its SHA-256 Version with the
 * token the client sent. It then validates references through Raw, Ref and Parent, writes through
 * Write, logs through Audit, runs the Reauthorize hook and only then commits. IssuePlan, Billing
 * and Billed instead run inside a transaction supplied by the caller.
 */
using System.Text.Json;
using System.Globalization;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using BrivoVel.Server;
namespace BrivoVel.Server;

/// <summary>
/// Holds one open connection, the caller's access context (company, user, scope, material and
/// customer restrictions), a command timeout, the mode catalog that maps each mode to its table and
/// fields, and a policy dictionary read only for field captions.
/// </summary>
internal sealed class ServiceMaintenanceStore(SqlConnection connection,ServiceMaintenanceContext context,int timeout,ServiceMaintenanceCatalog catalog,Dictionary<string,object> policy)
{
    private readonly SqlConnection _connection=connection;private readonly ServiceMaintenanceContext _context=context;private readonly int _timeout=timeout;private readonly ServiceMaintenanceCatalog _catalog=catalog;private readonly Dictionary<string,object> _policy=policy;
    /// <summary>
    /// Join pattern for serial-card queries: the material must exist in the same company, while the
    /// customer join is optional so that serial cards without a customer still qualify.
    /// </summary>
    private const string SerialJoins=" JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=@company";
    /// <summary>
    /// Filter paired with SerialJoins; {m} and {c} are placeholders that Query replaces with access
    /// predicates, and a card with CariId null or 0 passes without a customer check.
    /// </summary>
    private const string SerialWhere="s.SirketKodu=@company AND {m} AND (ISNULL(s.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c}))";
    /// <summary>
    /// Join pattern for service-form queries (alias f), where both the linked serial card and the
    /// customer are optional.
    /// </summary>
    private const string ServiceJoins=" LEFT JOIN dbo.TeknikServisMalzemeler s ON s.Id=f.BakimTsMalzemeId AND s.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company";
    /// <summary>
    /// A service form passes when it has no customer or an accessible one, and no serial card or a
    /// serial card whose material exists and passes the material filter.
    /// </summary>
    private const string ServiceWhere="f.SirketKodu=@company AND (ISNULL(f.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND (ISNULL(f.BakimTsMalzemeId,0)=0 OR (s.Id IS NOT NULL AND m.MalzemeId IS NOT NULL AND {m}))";
    /// <summary>
    /// Optional hook that re-checks the caller's rights; the mutating methods here await it just
    /// before CommitAsync, so an exception from it leaves the transaction uncommitted.
    /// </summary>
    internal Func<CancellationToken,Task>? Reauthorize{get;set;}
    /// <summary>
    /// With no hook set this completes at once and the commit goes ahead.
    /// </summary>
    private Task Recheck(CancellationToken ct)=>Reauthorize?.Invoke(ct)??Task.CompletedTask;
    /// <summary>
    /// Builds an electric-sector billing plan and splits its lines into product lines (detail Tur
    /// 1) and service lines (detail Tur 2), all inside the caller's transaction.
    /// </summary>
    internal async Task<(ServiceMaintenanceBillingPlan Plan,InvoiceLineInput[] Products,InvoiceLineInput[] Services)> IssuePlan(ServiceMaintenanceIssue input,SqlTransaction tx,CancellationToken ct)
    {
        // Only the id, version, scope and selections come from the input; the period-related
        // arguments are empty because electric billing uses detail lines, not periods.
        ServiceMaintenanceBillingPlan plan=await Billing(
            "electric",
            new ServiceMaintenanceBill(input.Id,input.Version,input.Scope,null,0,null,false,null,input.Selections),
            tx,
            ct);
        // A second snapshot in the same transaction supplies the Tur of each billed detail line,
        // which the plan lines themselves do not carry.
        Dictionary<string,object> snapshot=await Snapshot("electric",input.Id,tx,ct);
        // Keeps only the detail rows Billing turned into plan lines. Both lists follow the
        // snapshot's ORDER BY Id, so details[i] is the source row of plan.Lines[i].
        Dictionary<string,object>[]details=((List<Dictionary<string,object>>)snapshot["lines"]).Where(r=>plan.LineIds.Contains(I(r,"Id"))).ToArray();
        // Example: unbilled details with Tur 1, 2, 1 give two product lines and one service line,
        // in their original order.
        return (plan,plan.Lines.Where((_,index)=>I(details[index],"Tur")==1).ToArray(),plan.Lines.Where((_,index)=>I(details[index],"Tur")==2).ToArray());
    }

    /// <summary>
    /// Builds the invoice plan for a service, electric, contract or period record: one invoice line
    /// per unbilled detail line or per selected maintenance period, plus the customer, document
    /// number, description and the source ids that Billed later marks as billed.
    /// </summary>
    internal async Task<ServiceMaintenanceBillingPlan> Billing(string mode,ServiceMaintenanceBill input,SqlTransaction tx,CancellationToken ct)
    {
        // Any other mode is rejected before the database is touched.
        if(mode is not("service" or "electric"or "contract" or "period"))throw new ArgumentException("Bu kayıt faturalanamaz.");
        // Snapshot also validates the record's company, customer and serial access through Raw.
        var snapshot = await Snapshot(mode,input.Id,tx,ct); var header=(Dictionary<string,object>)snapshot["values"];
        // Optimistic concurrency: if anything in the record or its child rows changed since the
        // client loaded it, the hash differs and the call fails with 409.
        if(Version(snapshot)!=input.Version)throw new CardRuleException("Faturalanacak servis kaydı değişti. Yeniden açın.",409);
        // The customer defaults to the header's CariId; period billing of a contract period
        // replaces it further down.
        var lines = new List<InvoiceLineInput>();var lineIds=new List<int>();var periodIds=new List<int>();int customer=I(header,"CariId");
        if(mode is "service"or"electric"){
            // Only lines whose Faturalandi is a boxed false are billed; lines already billed, or
            // with a null flag, are skipped.
            foreach(var row in((List<Dictionary<string,object>>)snapshot["lines"]).Where(r=>r.GetValueOrDefault("Faturalandi") is false)){
                // Ref applies the caller's material access, so a line with an inaccessible
                // material fails the whole plan with access denied.
                Dictionary<string,object> material=await Ref("Malzemeler","MalzemeId",I(row,"MalzemeId"),tx,ct);bool service=I(row,"Tur")==2;
                // Service lines (Tur 2) bill quantity 1 at the line's Tutar; material lines bill
                // Miktar at BirimFiyat. Example: Miktar 3, BirimFiyat 50 gives quantity 3 at price
                // 50, while a service line with Tutar 120 gives quantity 1 at price 120. VAT and
                // unit come from the material card.
                lines.Add(new(0,I(material,"MalzemeId"),S(material,"Brm1"),service?1:N(row,"Miktar"),service?N(row,"Tutar"):N(row,"BirimFiyat"),N(material,"Kdv"),new decimal[6],S(row,"Aciklama"),1,1));lineIds.Add(I(row,"Id"));
            }
        } else {
            // Period mode bills the period record itself; contract mode bills only the contract
            // periods whose Id appears in input.PeriodIds, so a null list selects none and leads
            // to the empty-plan error below.
            IEnumerable<Dictionary<string,object>> planned=mode=="period"?[header]:((List<Dictionary<string,object>>)snapshot["periods"]).Where(p=>input.PeriodIds?.Contains(I(p,"Id"))==true);
            foreach(var row in planned){
                // Re-billing a period that is already billed needs the explicit RepeatConfirmed
                // flag, otherwise 409.
                if(B(row,"Faturalandi")&&!input.RepeatConfirmed)throw new CardRuleException("Önceden fatura oluşturulmuş. Tekrar faturalama için açık onay gerekir.",409);
                // Easy-tracking (KolayTakip) periods take their service card from input.ServiceId,
                // other periods use their own MalzemeId; in both cases the card must have Turu 4.
                Dictionary<string,object> material=await Ref("Malzemeler","MalzemeId",B(row,"KolayTakip")?input.ServiceId:I(row,"MalzemeId"),tx,ct);if(I(material,"Turu")!=4)throw new ArgumentException("Bakım faturası için hizmet kartı seçin.");
                // Each period bills as a single unit at its Tutar.
                lines.Add(new(0,I(material,"MalzemeId"),S(material,"Brm1"),1,N(row,"Tutar"),N(material,"Kdv"),new decimal[6],S(row,"Aciklama"),1,1));periodIds.Add(I(row,"Id"));
            }
            // A contract period gets its customer from the parent contract form; an easy-tracking
            // period keeps the header's CariId.
            if(mode=="period"&&!B(header,"KolayTakip"))customer=I(await Parent(I(header,"TeknikServisFisId"),tx,ct),"CariId");
        }
        // An empty plan is an error, so an invoice is never built without lines.
        if(lines.Count==0)throw new ArgumentException("Faturalanacak kalem / periyot seçilmemiş.");
        // Exactly one of the two id lists is filled, and it runs parallel to lines because both
        // were appended in the same loop.
        var sourceIds=lineIds.Count!=0?lineIds:periodIds;
        if(input.Selections!=null){
            // Each selection must name a line of this plan, and no line may be selected twice;
            // otherwise the whole request is rejected.
            if(input.Selections.Any(s=>!sourceIds.Contains(s.LineId))||input.Selections.Select(s=>s.LineId).Distinct().Count()!=input.Selections.Length)throw new ArgumentException("Aktarım kalemi seçimi geçersiz.");
            for(var i=0;i<lines.Count;i++){
                // A matched line gets its serial ids, a lot only when LotId is positive, and extra
                // data that carries the selected project; lines without a selection keep their
                // defaults.
                var selection=input.Selections.SingleOrDefault(s=>s.LineId==sourceIds[i]);if(selection!=null)lines[i]=lines[i] with{SerialIds=selection.SerialIds,Lot=selection.LotId>0?new(selection.LotId,null,""):null,Extra=new(selection.ProjectId,0,0,"",0,0,"","","","","","","","",0,null,false,null)};
            }
        }
        // The header dictionary is passed along so that Billed can audit the record without
        // loading it again.
        return new(customer,S(header,"FisNo"),S(header,"Aciklama"),[.. lines],[.. lineIds],[.. periodIds],header);
    }

    /// <summary>
    /// Read-only preview of a billing plan: for each line it returns the source id, the material
    /// code and name, and whether the material needs serial or lot selection before transfer.
    /// </summary>
    internal async Task<object> BillingPreview(string mode,ServiceMaintenanceBill input,CancellationToken ct)
    {
        // RepeatableRead keeps the rows read while building the plan stable until the commit;
        // nothing is written.
        using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        // Uses detail-line ids when present, otherwise period ids, matching Billing's own choice
        // of source ids.
        ServiceMaintenanceBillingPlan plan=await Billing(mode,input,tx,ct);int[]ids=plan.LineIds.Length!=0?plan.LineIds:plan.PeriodIds;List<object>rows=[];
        for(int index=0;index<plan.Lines.Length;index++){
            InvoiceLineInput line=plan.Lines[index];var material=await Ref("Malzemeler","MalzemeId",line.MaterialId,tx,ct);
            // The Serial and Lot flags come from the material card and tell the client which lines
            // need serial or lot selections.
            rows.Add(new{Id=ids[index],line.MaterialId,Code=S(material,"Kodu"),Name=S(material,"Adi"),Serial=B(material,"TeknikServisTakipli"),Lot=B(material,"LotTakibi")});
        }
        await tx.CommitAsync(ct);return new{Items=rows};
    }

    /// <summary>
    /// Marks every planned detail line and period as billed and writes one audit entry, inside the
    /// caller's transaction so that these flags commit or roll back together with the caller's
    /// other work.
    /// </summary>
    internal async Task Billed(string mode,int id,ServiceMaintenanceBillingPlan plan,int invoice,SqlTransaction tx,CancellationToken ct)
    {
        foreach(int line in plan.LineIds)await Write(tx,"TeknikServisFisDetaylari",line,new(){["Faturalandi"]=true},ct);
        foreach(int period in plan.PeriodIds)await Write(tx,"TeknikServisBakimPeryot",period,new(){["Faturalandi"]=true},ct);
        // The audit uses the header captured in the plan, not a fresh read.
        await Audit(tx,mode,id,plan.Header,"Faturalandır",ct);
    }

    /// <summary>
    /// Runs a named action on a record of the given mode. Bulk serial import, serial correction and
    /// invalid-movement cleanup have their own paths; every other action loads and version-checks
    /// the record, applies one change and audits it in a serializable transaction.
    /// </summary>
    internal async Task<object> Command(string mode,ServiceMaintenanceCommand input,CancellationToken ct)
    {
        // The client's scope token must match the current context, otherwise access is denied
        // before any work.
        if(input.Scope!=_context.Scope)throw new ErpAccessDeniedException();
        // Each special action is accepted only from its own mode, so a request for one screen
        // cannot trigger another screen's bulk work.
        if(input.Action=="bulk"){if(mode!="bulk")throw new ArgumentException("Toplu seriyi kendi menüsünden açın.");return await Bulk(input,ct);}
        if(input.Action=="correct-serials"){if(mode!="serial")throw new ArgumentException("Seri düzeltmeyi kendi menüsünden açın.");return await CorrectSerials(input,ct);}
        if(input.Action=="cleanup")
        {
            // Cleanup deletes serial movements that have a non-zero in/out code but no existing
            // document detail.
            if(mode!="serial")throw new ArgumentException("Seri temizliğini kendi menüsünden açın.");
            // Serializable isolation together with UPDLOCK and HOLDLOCK on the select keeps the
            // set of matching rows fixed until the delete runs.
            using var cleanup=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
            // Same predicate as InvalidSerialCount, so the count the client saw and the rows
            // deleted are selected alike.
            const string s="SirketKodu=@company AND ISNULL(GirisCikisKodu,0)<>0 AND (BelgeDetayId IS NULL OR BelgeDetayId<=0 OR NOT EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d WHERE d.ID=BelgeDetaySeriler.BelgeDetayId))";
            var rows=await Rows(cleanup,"SELECT Id FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE "+s,ct,("@company",_context.Company));
            // input.Count is the count the client displayed; if the set changed in between,
            // nothing is deleted and 409 is returned. Example: the client saw 12 and now 13 match,
            // so the request fails.
            if(rows.Count!=input.Count)throw new CardRuleException("Geçersiz hareket sayısı değişti. Listeyi yenileyin.",409);
            // Deletes, logs the number of removed movements, runs the rights hook and commits; the
            // response reports that number.
            await Execute(cleanup,"DELETE dbo.BelgeDetaySeriler WHERE "+s,ct,("@company",_context.Company));await ErpBusinessLog.Write(_connection,cleanup,_timeout,_context.Company,_context.UserId,_context.UserName,11,1,0,"Geçersiz seri hareketleri iptal edildi",false,ct,true,null,"Yetkili şirketin belge detayı olmayan geçersiz seri hareketleri: "+rows.Count);await Recheck(ct);await cleanup.CommitAsync(ct);return new{Cleaned=rows.Count};
        }
        // Remaining actions share one serializable transaction; the branch chosen depends on both
        // mode and action, and any pair not listed falls through to the final invalid-command
        // error.
        using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // Snapshot validates company and access for the record and loads its child rows, so the
        // version also covers lines, periods, people, covered items and tasks.
        Dictionary<string,object> snapshot=await Snapshot(mode,input.Id,tx,ct);
        if(Version(snapshot)!=input.Version)throw new CardRuleException("Kayıt veya bağlı kayıtlar değişmiş. Yeniden açın.",409);
        // values holds the action arguments for the local helpers below. add-line reads MalzemeId,
        // Tur, Miktar, BirimFiyat and Aciklama; a type 1 line must use a material whose Turu is
        // not 4 and a type 2 line one whose Turu is 4, and type 2 forces quantity 1. delete-line
        // and unbill-line first lock the line by Id, form and sector, and deny access if no such
        // line exists.
        var raw=(Dictionary<string,object>)snapshot["values"];Dictionary<string,JsonElement>values=input.Values??new();
        // Deletion audits before any row is removed, so Audit can still read the record and its
        // detail totals; if a later check throws, the audit entry is rolled back with the rest.
        if(input.Action=="delete"){
            await Audit(tx,mode,input.Id,raw,"Sil",ct);
            if(mode=="serial"){
                // An active serial card cannot be deleted; it has to be deactivated first.
                if(B(raw,"Aktif"))throw new CardRuleException("Teknik servis malzemesi aktif; silinemez.",409);
                // Adds up every reference to the serial card: live stock movements, service and
                // electric forms, easy-tracking periods, contract coverage, document details and
                // order details. Any non-zero total blocks deletion.
                var counts=await Rows(tx,"SELECT (SELECT COUNT(*) FROM dbo.BelgeDetaySeriler h WHERE h.MalzemeSeriId=@id AND (ISNULL(h.GirisCikisKodu,0)=0 OR EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d WHERE d.ID=h.BelgeDetayId)))+(SELECT COUNT(*) FROM dbo.TeknikServisFisi WHERE BakimTsMalzemeId=@id)+(SELECT COUNT(*) FROM dbo.TeknikServisFisiElektrikSektoru WHERE BakimTsMalzemeId=@id)+(SELECT COUNT(*) FROM dbo.TeknikServisBakimPeryot WHERE MalzemeId=@id AND KolayTakip=1)+(SELECT COUNT(*) FROM dbo.TeknikServisFisiBakimaTabiMalzemeler WHERE TeknikServisMalzemeId=@id)+(SELECT COUNT(*) FROM dbo.BelgeDetaylari WHERE TeknikServisMalzemeId=@id)+(SELECT COUNT(*) FROM dbo.SiparisDetaylari WHERE TeknikServisMalzemeId=@id) Adet",ct,("@id",input.Id));
                if(I(counts.Single(),"Adet")>0)throw new CardRuleException("Teknik servis malzemesi hareket görmüş; silinemez.",409);
            } else {
                // Children go before the main row: attachments for service and electric forms,
                // detail lines of the matching sector (1 for electric, 0 otherwise), then, except
                // for electric forms, non-easy periods, covered items, personnel, task gallery
                // images and the tasks themselves.
                if(mode is "service"or"electric"or"contract"){if(mode!="contract")await DeleteAssets(mode,input.Id,tx,ct);await Execute(tx,"DELETE dbo.TeknikServisFisDetaylari WHERE FisId=@id AND SektorKodu=@sector",ct,("@id",input.Id),("@sector",mode=="electric"?1:0));if(mode!="electric")await Execute(tx,"DELETE dbo.TeknikServisBakimPeryot WHERE TeknikServisFisId=@id AND ISNULL(KolayTakip,0)=0; DELETE dbo.TeknikServisFisiBakimaTabiMalzemeler WHERE TeknikServisFisId=@id; DELETE dbo.TeknikServisFisiPersonel WHERE TeknikServisFisId=@id; DELETE dbo.TeknikServisFisGaleriResimleri WHERE SirketKodu=@company AND GorevId IN(SELECT Id FROM dbo.TeknikServisFisiGorevleri WHERE TeknikServisFisId=@id); DELETE dbo.TeknikServisFisiGorevleri WHERE TeknikServisFisId=@id",ct,("@id",input.Id),("@company",_context.Company));}
                else if(mode=="tasks")await Execute(tx,"DELETE dbo.TeknikServisFisGaleriResimleri WHERE GorevId=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",_context.Company));
            }
            // The table name comes from the mode catalog, not from input. The approve action,
            // outside this branch, stamps approver and time, and approving a record whose
            // DurumKodu is 8 also moves it to status 0; record-maintenance validates the
            // technician and defaults the date to now.
            await Execute(tx,"DELETE dbo.["+_catalog.Mode(mode).Table+"] WHERE Id=@id",ct,("@id",input.Id));
        } else if(mode=="serial"&&input.Action is "activate"or"deactivate")await Write(tx,"TeknikServisMalzemeler",input.Id,new(){["Aktif"]=input.Action=="activate"},ct);
        else if(mode=="service"&&input.Action is "approve"or"unapprove"){bool approved=input.Action=="approve";var change=new Dictionary<string,object?>{["Onaylandi"]=approved,["Onaylayan"]=approved?_context.UserName+" · Web App":"",["OnayTarihi"]=approved?DateTime.Now:null};if(approved&&I(raw,"DurumKodu")==8){change["DurumKodu"]=(short)0;change["Durumu"]="Servise Alındı";change["TalepOnaylandi"]=true;}await Write(tx,"TeknikServisFisi",input.Id,change,ct);}
        else if(mode=="period"&&input.Action is "complete"or"reopen"or"record-maintenance"){var change=new Dictionary<string,object?>{["BakimYapildi"]=input.Action!="reopen"};if(input.Action=="record-maintenance"){var personel=await Personnel(Int("BakimYapanTeknisyenId"),tx,ct);change["BakimYapanTeknisyenId"]=I(personel,"PersonelId");change["BakimTarihi"]=Nullable("BakimTarihi")??DateTime.Now;change["Aciklama"]=Text("Aciklama");change["Konu"]=Text("Konu");}await Write(tx,"TeknikServisBakimPeryot",input.Id,change,ct);}
        else if(mode is "service"or"electric"&&input.Action is "add-line"or"delete-line"or"unbill-line"){int sector=mode=="electric"?1:0;if(input.Action=="add-line"){var material=await Ref("Malzemeler","MalzemeId",Int("MalzemeId"),tx,ct);int type=Int("Tur");if(type==1&&I(material,"Turu")==4||type==2&&I(material,"Turu")!=4)throw new ArgumentException("Malzeme/hizmet türü seçilen kalemle uyuşmuyor.");decimal quantity=type==2?1:Decimal("Miktar"),price=Decimal("BirimFiyat"),total=ServiceMaintenanceRules.LineTotal(type,quantity,price);await Write(tx,"TeknikServisFisDetaylari",0,new(){["FisId"]=input.Id,["SektorKodu"]=sector,["Tur"]=type,["MalzemeId"]=I(material,"MalzemeId"),["Miktar"]=quantity,["BirimFiyat"]=price,["Tutar"]=total,["Aciklama"]=Text("Aciklama"),["Faturalandi"]=false},ct);}else{var matches=await Rows(tx,"SELECT * FROM dbo.TeknikServisFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@line AND FisId=@id AND SektorKodu=@sector",ct,("@line",input.RelatedId),("@id",input.Id),("@sector",sector));var current=matches.SingleOrDefault()??throw new ErpAccessDeniedException();await Ref("Malzemeler","MalzemeId",I(current,"MalzemeId"),tx,ct);if(input.Action=="delete-line")await Execute(tx,"DELETE dbo.TeknikServisFisDetaylari WHERE Id=@line AND FisId=@id AND SektorKodu=@sector",ct,("@line",input.RelatedId),("@id",input.Id),("@sector",sector));else await Write(tx,"TeknikServisFisDetaylari",input.RelatedId,new(){["Faturalandi"]=false},ct);}
        }
        else if(mode is "contract"&&input.Action is "add-covered"or"delete-covered"){if(input.Action=="add-covered"){await Raw("serial",input.RelatedId,tx,ct);await Write(tx,"TeknikServisFisiBakimaTabiMalzemeler",0,new(){["TeknikServisFisId"]=input.Id,["TeknikServisMalzemeId"]=input.RelatedId},ct);}else await Execute(tx,"DELETE dbo.TeknikServisFisiBakimaTabiMalzemeler WHERE Id=@related AND TeknikServisFisId=@id",ct,("@related",input.RelatedId),("@id",input.Id));}
        else if(mode=="contract"&&input.Action=="create-periods"){
            // create-periods needs a service card (Turu 4) and both contract dates; Kind is an
            // index into the contract's period-type options, and an index outside the list is
            // rejected.
            var service=await Ref("Malzemeler","MalzemeId",Int("ServiceId"),tx,ct);if(I(service,"Turu")!=4)throw new ArgumentException("Hizmet kartı seçin.");var start=D(raw,"BakimSozlesmeBaslangic")??throw new ArgumentException("Sözleşme başlangıcı seçilmemiş.");var end=D(raw,"BakimSozlesmeBitisi")??throw new ArgumentException("Sözleşme bitişi seçilmemiş.");int kind=Int("Kind");string[]options=_catalog.Mode("contract").Fields.Single(f=>f.Field=="SozlesmePeriyoduTipi").Options??[];string type=options.ElementAtOrDefault(kind)??throw new ArgumentException("Periyot türü geçersiz.");
            // Inserts one unbilled, not-yet-done period per date that
            // ServiceMaintenanceRules.PeriodDates yields between the contract dates, each carrying
            // the same Amount and service card.
            foreach(var date in ServiceMaintenanceRules.PeriodDates(start,end,kind,Int("Value"),Nullable("Selected")))await Write(tx,"TeknikServisBakimPeryot",0,new(){["TeknikServisFisId"]=input.Id,["Aciklama"]="",["BakimYapildi"]=false,["Faturalandi"]=false,["PeryotAdi"]=type,["PeryotTuru"]=type,["PeryotTuruKodu"]=kind,["Tarih"]=date,["TeknisyenNot1"]="",["Tutar"]=Decimal("Amount"),["MalzemeId"]=I(service,"MalzemeId")},ct);
        }else throw new ArgumentException("Servis-Bakım komutu geçersiz veya bu modda desteklenmiyor.");
        // Delete has already been audited above; every other action is audited here with the
        // action name, then the rights hook runs before the commit.
        if(input.Action!="delete")await Audit(tx,mode,input.Id,raw,input.Action,ct);await Recheck(ct);await tx.CommitAsync(ct);
        return new{Changed=true};
        // A missing value or a JSON null string gives an empty string.
        string Text(string name)=>values.TryGetValue(name,out var element)?element.GetString()??"":"";
        // A missing value gives 0; a present value that is not a JSON number makes GetInt32 throw.
        int Int(string name)=>values.TryGetValue(name,out var element)?element.GetInt32():0;
        // Decimals go through the shared ErpDecimalJson.Api options so they are read the same way
        // as in Parse; a missing value gives 0.
        decimal Decimal(string name)=>values.TryGetValue(name,out var element)?JsonSerializer.Deserialize<decimal>(element.GetRawText(),ErpDecimalJson.Api):0;
        // Missing or JSON null gives null, and callers then fall back, for example to
        // DateTime.Now.
        DateTime? Nullable(string name)=>values.TryGetValue(name,out var element)&&element.ValueKind!=JsonValueKind.Null?element.GetDateTime():null;
    }

    /// <summary>
    /// Creates serial cards from pasted text in one serializable transaction. Bad rows are
    /// collected as errors rather than thrown, so valid rows are committed and every failing row is
    /// reported by its row number.
    /// </summary>
    private async Task<object>Bulk(ServiceMaintenanceCommand input,CancellationToken ct)
    {
        // Caps the raw text at 4,000,000 characters before parsing.
        if(input.Text.Length>4000000)throw new ArgumentException("Toplu seri içeriği çok büyük.");
        IReadOnlyList<ServiceSerialImportRow>rows=ServiceMaintenanceRules.ParseSerials(input.Text,input.DefaultCode);
        // At least one parsed row is required, and at most 10,000 rows are accepted per call.
        if(rows.Count==0)throw new ArgumentException("Seri satırı girilmemiş.");if(rows.Count>10_000)throw new ArgumentException("Tek işlemde en fazla 10.000 seri oluşturulabilir.");
        using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var errors=new List<object>();var created=new List<int>();
        foreach(var row in rows){
            // Rows the parser already marked as invalid are reported without a database lookup.
            if(row.Error!=null){errors.Add(new{Row=row.Row,row.Error});continue;}
            // Finds the material by code within the company and the caller's material access,
            // excluding service cards (Turu 4); TOP(1) takes the first match.
            var materials=await Query(tx,"SELECT TOP(1) m.* FROM dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) WHERE m.SirketKodu=@company AND m.Kodu=@code AND m.Turu<>4 AND {m}",ct,("@code",row.Code));
            if(materials.Count==0){errors.Add(new{Row=row.Row,Error="Malzeme bulunamadı veya erişilemiyor."});continue;}
            var material=materials[0];
            // The duplicate check runs in the same transaction as the inserts, so a serial
            // repeated later in the same batch finds the earlier insert and is reported as an
            // error.
            var existing=await Rows(tx,"SELECT TOP(1) Id FROM dbo.TeknikServisMalzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id AND SeriNo=@serial",ct,("@id",I(material,"MalzemeId")),("@serial",row.Serial),("@company",_context.Company));
            if(existing.Count>0){errors.Add(new{Row=row.Row,Error="Bu malzemenin seri numarası mevcut."});continue;}
            // New cards are active, have no customer, and use the serial number as their code,
            // with the material's name.
            Dictionary<string,object?>values=new(){
                ["SirketKodu"]=_context.Company,["MalzemeId"]=I(material,"MalzemeId"),["Kodu"]=row.Serial,["Adi"]=S(material,"Adi"),["SeriNo"]=row.Serial,["SeriNo2"]=row.Serial2,["SeriNo3"]=row.Serial3,["Aciklama"]=row.Description,["Aktif"]=true,
                ["CariId"]=0,["ServisTakipDurumuAciklama"]="Taslak Hızlı",["Durumu"]=0,["ServisTakipDurumu"]=0,["IsEmriId"]=0
            };
            // Write with id 0 inserts and returns the new Id, which is both audited and returned
            // to the client.
            int id=await Write(tx,"TeknikServisMalzemeler",0,values,ct);created.Add(id);await Audit(tx,"serial",id,values,"Ekle",ct);
        }
        // The response gives the count and ids of created cards plus the per-row errors.
        await Recheck(ct);await tx.CommitAsync(ct);return new{Created=created.Count,CreatedIds=created,Errors=errors};
    }

    /// <summary>
    /// Lists every accessible serial card of one material. With a transaction the rows are locked
    /// for update; without one they are read unlocked for display.
    /// </summary>
    private Task<List<Dictionary<string,object>>>CorrectionRows(int material,SqlTransaction? tx,CancellationToken ct)=>Query(tx,"SELECT s.* FROM dbo.TeknikServisMalzemeler s"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=@company WHERE s.SirketKodu=@company AND {m} AND (ISNULL(s.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND s.MalzemeId=@material ORDER BY s.Id",ct,("@material",material));

    /// <summary>
    /// Returns the serial cards of one material with their three serial fields and a version token;
    /// CorrectSerials expects that token back.
    /// </summary>
    internal async Task<object>Corrections(int material,CancellationToken ct)
    {await Ref("Malzemeler","MalzemeId",material,null,ct);var rows=await CorrectionRows(material,null,ct);return new{Version=Version(rows),Items=rows.Select(r=>new Dictionary<string,object?>{["Id"]=I(r,"Id"),["SeriNo"]=S(r,"SeriNo"),["SeriNo2"]=S(r,"SeriNo2"),["SeriNo3"]=S(r,"SeriNo3")})};}

    /// <summary>
    /// Rewrites SeriNo, SeriNo2 and SeriNo3 for all serial cards of one material in a single
    /// serializable transaction; input.Id is the material id here.
    /// </summary>
    private async Task<object>CorrectSerials(ServiceMaintenanceCommand input,CancellationToken ct)
    {
        // Checks material access first, then reads the card rows with update locks.
        using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);await Ref("Malzemeler","MalzemeId",input.Id,tx,ct);var rows=await CorrectionRows(input.Id,tx,ct);
        // The version is computed over the locked rows, so any card added, removed or edited since
        // the list was shown causes 409.
        if(input.Version!=Version(rows))throw new CardRuleException("Malzemenin seri kayıtları değişti. Yeniden açın.",409);
        var values=input.Values??new();string[]fields={"SeriNo","SeriNo2","SeriNo3"};
        // Each card needs one key per field, such as SeriNo_15, SeriNo2_15 and SeriNo3_15 for card
        // 15; two cards mean exactly six keys.
        var expected=rows.SelectMany(r=>fields.Select(f=>$"{f}_{I(r,"Id")}")).ToHashSet(StringComparer.Ordinal);
        // The submitted keys must match that set exactly, with no missing and no extra keys.
        if(values.Count!=expected.Count||values.Keys.Any(k=>!expected.Contains(k)))throw new ArgumentException("Toplu seri alanları geçersiz.");
        // Values are trimmed; a card is written and audited, with its old row, only when at least
        // one field differs from the stored text.
        foreach(var row in rows){int id=I(row,"Id");var desired=fields.ToDictionary(f=>f,f=>(object)(values[$"{f}_{id}"].GetString()?.Trim()??""));if(!desired.All(p=>S(row,p.Key)==Convert.ToString(p.Value))){await Write(tx,"TeknikServisMalzemeler",id,desired,ct);await Audit(tx,"serial",id,row,"Toplu Seri Düzeltme",ct);}}
        // Changed reports the number of cards checked, including any left as they were.
        await Recheck(ct);await tx.CommitAsync(ct);return new{Changed=rows.Count};
    }
    /// <summary>
    /// Missing or null values read as 0; conversion uses the invariant culture.
    /// </summary>
    private static int I(IReadOnlyDictionary<string,object?>row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0,CultureInfo.InvariantCulture);
    /// <summary>
    /// Missing or null values read as 0.
    /// </summary>
    private static decimal N(IReadOnlyDictionary<string,object?>row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0,CultureInfo.InvariantCulture);
    /// <summary>
    /// Missing or null values read as an empty string.
    /// </summary>
    private static string S(IReadOnlyDictionary<string,object?>row,string key)=>Convert.ToString(row.GetValueOrDefault(key),CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// True only for a boxed bool true; 1, "true" or null all read as false.
    /// </summary>
    private static bool B(IReadOnlyDictionary<string,object?>row,string key)=>row.GetValueOrDefault(key) is true;
    /// <summary>
    /// Only a stored DateTime counts; anything else gives null.
    /// </summary>
    private static DateTime?D(IReadOnlyDictionary<string,object?>row,string key)=>row.GetValueOrDefault(key) is DateTime value?value:null;
    /// <summary>
    /// Concurrency token: SHA-256 over the JSON form of the row or snapshot (ErpDecimalJson.Report
    /// options), as uppercase hex. Any change in a serialized value changes the token.
    /// </summary>
    internal static string Version(object row)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row,ErpDecimalJson.Report)));
    private Task<List<Dictionary<string,object?>>>Rows(SqlTransaction?tx,string sql,CancellationToken ct,params (string,object?)[]args)=>SqlRowReader.Read(_connection,tx,sql,_timeout,ct,args);
    /// <summary>
    /// Runs a statement with no result set; null arguments are sent as DBNull.
    /// </summary>
    private async Task Execute(SqlTransaction tx,string sql,CancellationToken ct,params (string,object?)[]args){using var q=new SqlCommand(sql,_connection,tx){CommandTimeout=_timeout};foreach(var(key,value)in args)q.Parameters.AddWithValue(key,value??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Builds an access predicate for alias m (materials) or c (customers) and copies its
    /// parameters onto q under alias-prefixed names.
    /// </summary>
    private string Access(SqlCommand q,string alias,bool customer)
    {
        // A throwaway command collects the parameters that SqlAccessScope generates.
        using var scope = new SqlCommand();
        string sql=customer?SqlAccessScope.Customer(scope,_context.Customers,alias):SqlAccessScope.Material(scope,_context.Materials,alias);
        // Prefixing the alias keeps m and c parameters apart in one query. Example: @p0 from the
        // material scope becomes @mp0. Only occurrences followed by a comma or a closing
        // parenthesis are renamed, so renaming @p1 leaves @p10 untouched.
        foreach(SqlParameter parameter in scope.Parameters){string name="@"+alias+parameter.ParameterName[1..];sql=sql.Replace(parameter.ParameterName+",",name+",").Replace(parameter.ParameterName+")",name+")");q.Parameters.AddWithValue(name,parameter.Value);}
        return sql;
    }
    private async Task<List<Dictionary<string,object?>>>Query(SqlTransaction?tx,string sql,CancellationToken ct,params (string,object?)[]args)
    {
        using var q=new SqlCommand{Connection=_connection,Transaction=tx,CommandTimeout=_timeout};if(sql.Contains("{m}"))sql=sql.Replace("{m}",Access(q,"m",false));if(sql.Contains("{c}"))sql=sql.Replace("{c}",Access(q,"c",true));q.CommandText=sql;q.Parameters.AddWithValue("@company",_context.Company);foreach(var(key,value)in args)q.Parameters.AddWithValue(key,value??DBNull.Value);
        // Listing queries ask for TOP(100001), so going past 100,000 rows fails with 409 instead
        // of returning a silently truncated list.
        var rows=await MaterialService.Read(q,ct);if(rows.Count>100000)throw new CardRuleException("Servis-Bakım sorgusu 100.000 satırı aştı; kısmi sonuç gösterilmedi.",409);return rows;
    }
    /// <summary>
    /// Returns the catalog definition for a mode with field and column titles replaced by the
    /// company's configured captions where present.
    /// </summary>
    internal Task<ServiceMaintenanceMode>Definition(string mode,CancellationToken ct){var definition=_catalog.Mode(mode);return Task.FromResult(definition with{Fields=definition.Fields.Select(f=>f with{Title=Caption(f.Field,f.Title)}).ToArray(),Columns=definition.Columns.Select(c=>c with{Title=Caption(c.Field,c.Title)}).ToArray()});}
    /// <summary>
    /// Loads one row by key within the company. Customers and materials also get the caller's
    /// access filter, and inside a transaction the row is locked for update.
    /// </summary>
    private async Task<Dictionary<string,object?>>Ref(string table,string key,int id,SqlTransaction?tx,CancellationToken ct)
    {
        // Customer rows use alias c and the customer filter, material rows alias m and the
        // material filter; any other table still uses alias m but gets no access filter.
        string alias=table=="Cariler"?"c":"m";string access=table=="Cariler"?" AND {c}":table=="Malzemeler"?" AND {m}":"";
        var rows=await Query(tx,$"SELECT {alias}.* FROM dbo.[{table}] {alias} {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE {alias}.[{key}]=@id AND {alias}.SirketKodu=@company{access}",ct,("@id",id));
        // A missing row and a row outside the caller's access both surface as access denied, so
        // the two cannot be told apart.
        return rows.SingleOrDefault()??throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Loads a record of a mode's table by Id and validates everything it links to: company,
    /// customer, material or serial card, or parent form, depending on the mode.
    /// </summary>
    private async Task<Dictionary<string,object?>>Raw(string mode,int id,SqlTransaction?tx,CancellationToken ct)
    {
        // Modes with no table, and the bulk and maintenance list modes, cannot be loaded as
        // records.
        var definition = _catalog.Mode(mode);string table=definition.Table;if(string.IsNullOrEmpty(table)||mode is "bulk"or"maintenance")throw new ArgumentException("Kayıt modu geçersiz.");
        // The select has no company filter; company ownership is checked in code below, or through
        // the parent or serial card.
        var rows=await Rows(tx,$"SELECT * FROM dbo.[{table}] {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE Id=@id",ct,("@id",id));var raw=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        if(mode is "serial"or"service"or"electric"or"contract"or"request"){
            // Company-owned record types must belong to the caller's company, and a linked
            // customer must be accessible.
            if(S(raw,"SirketKodu")!=_context.Company)throw new ErpAccessDeniedException();if(I(raw,"CariId")>0)await Ref("Cariler","CariId",I(raw,"CariId"),tx,ct);
            // A serial card checks its material; forms check their serial card recursively, which
            // in turn checks that card's company, customer and material.
            if(mode=="serial")await Ref("Malzemeler","MalzemeId",I(raw,"MalzemeId"),tx,ct);else if(I(raw,"BakimTsMalzemeId")>0)await Raw("serial",I(raw,"BakimTsMalzemeId"),tx,ct);
            // The form type must fit the mode: contracts have Tur 2 and the service mode refuses
            // Tur 2, so a contract opened as a service, or the reverse, is rejected.
            if((mode=="contract"&&I(raw,"Tur")!=2)||(mode=="service"&&I(raw,"Tur")==2))throw new ArgumentException("Servis kayıt türü değişti; doğru moddan açın.");
        }else if(mode=="tasks")await Parent(I(raw,"TeknikServisFisId"),tx,ct);
        else if(mode=="period"){if(B(raw,"KolayTakip"))await Raw("serial",I(raw,"MalzemeId"),tx,ct);else await Parent(I(raw,"TeknikServisFisId"),tx,ct);}
        // Returns the raw row with every column of the table.
        return raw;
    }

    /// <summary>
    /// Resolves a parent form by id within the company and loads it as a contract when Tur is 2,
    /// otherwise as a service form, so Raw's full checks apply.
    /// </summary>
    private async Task<Dictionary<string,object?>>Parent(int id,SqlTransaction?tx,CancellationToken ct)
    {
        var rows=await Rows(tx,"SELECT Tur FROM dbo.TeknikServisFisi WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",_context.Company));
        var parent=rows.SingleOrDefault()??throw new ErpAccessDeniedException();return await Raw(I(parent,"Tur")==2?"contract":"service",id,tx,ct);
    }
    /// <summary>
    /// Captures a record together with its child rows as one dictionary; Version over it detects
    /// changes anywhere in that graph.
    /// </summary>
    private async Task<Dictionary<string,object?>>Snapshot(string mode,int id,SqlTransaction?tx,CancellationToken ct)
    {
        // The pseudo-mode service-parent loads the form through Parent, which picks contract or
        // service from its Tur.
        Dictionary<string,object?>raw=mode=="service-parent"?await Parent(id,tx,ct):await Raw(mode,id,tx,ct);Dictionary<string,object?>snapshot=new(){["values"]=raw};
        // Detail lines are filtered by sector: 1 for electric forms, 0 for service and contract
        // forms, ordered by Id so that Billing and IssuePlan see a stable order.
        if(mode is "service"or"electric"or"contract"){int sector=mode=="electric"?1:0;var lines=snapshot["lines"]=await Rows(tx,"SELECT * FROM dbo.TeknikServisFisDetaylari WHERE FisId=@id AND SektorKodu=@sector ORDER BY Id",ct,("@id",id),("@sector",sector));
            // Service and contract forms also carry personnel, non-easy periods, covered serial
            // cards and tasks; electric forms have only their lines.
            if(mode!="electric"){snapshot["people"]=await Rows(tx,"SELECT * FROM dbo.TeknikServisFisiPersonel WHERE TeknikServisFisId=@id ORDER BY Id",ct,("@id",id));snapshot["periods"]=await Rows(tx,"SELECT * FROM dbo.TeknikServisBakimPeryot WHERE TeknikServisFisId=@id AND ISNULL(KolayTakip,0)=0 ORDER BY Id",ct,("@id",id));snapshot["covered"]=await Rows(tx,"SELECT * FROM dbo.TeknikServisFisiBakimaTabiMalzemeler WHERE TeknikServisFisId=@id ORDER BY Id",ct,("@id",id));snapshot["tasks"]=await Rows(tx,"SELECT * FROM dbo.TeknikServisFisiGorevleri WHERE TeknikServisFisId=@id ORDER BY Id",ct,("@id",id));}}
        // Other modes return only the values entry.
        return snapshot;
    }
    /// <summary>
    /// Loads a record for editing: the snapshot, its version, the mode definition, and display
    /// names for integer lookup fields.
    /// </summary>
    internal async Task<object>Card(string mode,int id,CancellationToken ct)
    {
        // RepeatableRead holds the snapshot rows stable while the version and display names are
        // computed.
        using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        var snapshot=await Snapshot(mode,id,tx,ct);var result=new Dictionary<string,object?>(snapshot){["version"]=Version(snapshot),["mode"]=await Definition(mode,ct)};
        var values=(Dictionary<string,object?>)snapshot["values"];var displays=new Dictionary<string,string>();
        // Only lookup fields of kind integer with a positive value get a display name.
        foreach(var f in _catalog.Mode(mode).Fields.Where(f=>f.Lookup!=null&&f.Kind=="integer"&&I(values,f.Field)>0)){
            // Each lookup kind uses the matching access-checked loader, so a referenced record the
            // caller may not see makes the whole card load fail.
            int key=I(values,f.Field);Dictionary<string,object?>?reference=f.Lookup=="customers"?await Ref("Cariler","CariId",key,tx,ct):f.Lookup=="materials"?await Ref("Malzemeler","MalzemeId",key,tx,ct):f.Lookup=="serials"?await Raw("serial",key,tx,ct):f.Lookup=="personnel"?await Ref("Personel","PersonelId",key,tx,ct):f.Lookup=="services"?await Parent(key,tx,ct):null;
            // The label is built from the record's code (Kodu, or FisNo for forms) and name (Adi,
            // or AdiSoyadi), falling back to the raw key.
            if(reference!=null)displays[f.Field]=ErpBusinessLog.RecordName(reference.GetValueOrDefault("Kodu")??reference.GetValueOrDefault("FisNo"),reference.GetValueOrDefault("Adi")??reference.GetValueOrDefault("AdiSoyadi"))??key.ToString();
        }
        result["displays"]=displays;await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Offers the standard numbering options for new service, electric, contract and request forms;
    /// contracts use a different document series than the others, and other modes get an empty
    /// list.
    /// </summary>
    internal async Task<object>Editor(string mode,CancellationToken ct)=>(object)new{Numbers=(mode is "service"or"electric"or"contract"or"request"?(await ErpNumbering.Read(_connection,null,new(_context.Company,_context.UserId,_context.Department,11,mode=="contract"?2:1),ct)).Where(n=>n.Mode=="standard"):Array.Empty<ErpNumberOption>())};

    /// <summary>
    /// Validates the values against the table's live column schema, as an insert when id is 0 and
    /// an update otherwise, then writes and returns the row id.
    /// </summary>
    private async Task<int>Write(SqlTransaction tx,string table,int id,Dictionary<string,object?>values,CancellationToken ct)
    {
        var columns=await SqlRecordSchema.Read(_connection,tx,table,_timeout,ct);SqlRecordSchema.Validate(columns,values,id==0);
        return await SqlRecordWriter.Write(_connection,tx,table,"Id",id,values,_timeout,ct);
    }
    /// <summary>
    /// Writes one business-log entry for an action on a record, including customer name, amount and
    /// description where they apply.
    /// </summary>
    private async Task Audit(SqlTransaction tx,string mode,int id,IReadOnlyDictionary<string,object?>row,string action,CancellationToken ct)
    {
        // Tasks are logged through their parent form's date and number together with the task
        // text, then return early.
        if(mode=="tasks"){var parent=await Parent(I(row,"TeknikServisFisId"),tx,ct);string detail=ErpBusinessLog.Fields(("Fiş Tarihi",D(parent,"Tarih")),("Fiş No",S(parent,"FisNo")),("Tür","Teknik Servis Görevi"),("Görev",S(row,"GorevAciklamasi")),("Açıklama",S(row,"Notlar")));await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,11,2,id,"Servis-Bakım · "+action,action=="Ekle",ct,action=="Sil",null,detail);return;}
        string? customer=null;
        // Customer access is checked again through Ref while the name is built.
        if(I(row,"CariId")>0){var reference=await Ref("Cariler","CariId",I(row,"CariId"),tx,ct);customer=ErpBusinessLog.RecordName(reference.GetValueOrDefault("Kodu"),reference.GetValueOrDefault("Adi"));}
        // For forms the logged amount is the sum of the detail lines in the form's sector (0 when
        // there are none), not the header's Tutar.
        decimal amount=N(row,"Tutar");if(mode is "service"or"electric"or"contract"){var total=await Rows(tx,"SELECT COALESCE(SUM(Tutar),0) Tutar FROM dbo.TeknikServisFisDetaylari WHERE FisId=@id AND SektorKodu=@sector",ct,("@id",id),("@sector",mode=="electric"?1:0));amount=N(total.Single(),"Tutar");}
        // Serial cards are logged as cards (code, name, description); everything else as a
        // document with its date, or AtamaZamani when there is no date.
        string detailText=mode=="serial"?ErpBusinessLog.Card(S(row,"Kodu"),S(row,"Adi"),S(row,"Aciklama")):ErpBusinessLog.Document(D(row,"Tarih")??D(row,"AtamaZamani"),S(row,"FisNo"),_catalog.Mode(mode).Title,amount,customer,null,null,S(row,"Aciklama"),"Tutar (TL)");
        // Serial cards and other records go to separate log categories; the two booleans flag
        // inserts and deletions.
        await ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,11,mode=="serial"?1:2,id,"Servis-Bakım · "+action,action=="Ekle",ct,action=="Sil",null,detailText);
    }
    /// <summary>
    /// Attachments exist only for service, electric and task records; a task's attachments hang off
    /// its parent form id.
    /// </summary>
    private async Task<int>AssetParent(string mode,int id,SqlTransaction?tx,CancellationToken ct)
    {if(mode is not("service"or"electric"or"tasks"))throw new ArgumentException("Bu mod dosya galerisi içermiyor.");var raw=await Raw(mode,id,tx,ct);return mode=="tasks"?I(raw,"TeknikServisFisId"):id;}
    /// <summary>
    /// Tag stored with new attachments so that the form type owning them can be recognized later.
    /// </summary>
    private static string AssetTag(string mode)=>mode=="electric"?"Web App Elektrik":mode=="tasks"?"Gorev":"Web App Servis";
    /// <summary>
    /// Lists gallery images or documents of a record, locked when a transaction is given,
    /// optionally narrowed to one attachment id.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>>AssetRows(string mode,int id,string kind,SqlTransaction?tx,CancellationToken ct,int?asset=null)
    {
        int parent=await AssetParent(mode,id,tx,ct);
        // Tasks have only a gallery, no documents.
        if(kind is not("gallery"or "documents")||(mode=="tasks"&&kind!="gallery"))throw new ArgumentException("Dosya türü geçersiz.");
        // Counts a record with the same Id in the other form table; attachments are keyed only by
        // FisId, so an id used by both tables makes untagged attachments ambiguous.
        var present=await Rows(tx,"SELECT COUNT(*) Adet FROM dbo."+(mode=="electric"?"TeknikServisFisi":"TeknikServisFisiElektrikSektoru")+" WHERE Id=@id",ct,("@id",parent));
        // Task images match their task id. Form images and documents match this form's tag, or,
        // when @legacy is 1 (no id clash), untagged attachments whose type does not start with Web
        // App.
        string filter=kind=="gallery"?"FisId=@parent AND SirketKodu=@company AND "+(mode=="tasks"?"GorevId=@task":"ISNULL(GorevId,0)=0 AND (ResimTuru=@tag OR (ISNULL(ResimTuru,'') NOT LIKE 'Web App%' AND @legacy=1))"):"FisId=@parent AND (DokumanTuru=@tag OR (ISNULL(DokumanTuru,'') NOT LIKE 'Web App%' AND @legacy=1))";
        // The gallery table names its key ID and the documents table Id, so both the asset filter
        // and the ordering switch column names.
        return await Rows(tx,"SELECT * FROM dbo."+(kind=="gallery"?"TeknikServisFisGaleriResimleri":"TeknikServisFisiDokumanBelge")+" "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE "+filter+(asset.HasValue?" AND "+(kind=="gallery"?"ID":"Id")+"=@asset":"")+" ORDER BY "+(kind=="gallery"?"ID":"Id"),ct,("@parent",parent),("@task",id),("@company",_context.Company),("@tag",AssetTag(mode)),("@legacy",I(present.Single(),"Adet")==0),("@asset",asset));
    }
    /// <summary>
    /// Lists attachments for display, each with its own version token for later deletion.
    /// </summary>
    internal async Task<object>Assets(string mode,int id,string kind,CancellationToken ct)
    {
        var rows=await AssetRows(mode,id,kind,null,ct);int parent=await AssetParent(mode,id,null,ct);
        // neutral is true when the form id also exists in the other form table; untagged legacy
        // attachments are then hidden and the client gets an explanation.
        bool neutral=mode!="tasks"&&(await Rows(null,"SELECT COUNT(*) Adet FROM dbo."+(mode=="electric"?"TeknikServisFisi":"TeknikServisFisiElektrikSektoru")+" WHERE Id=@id",ct,("@id",parent))).Any(r=>I(r,"Adet")>0);
        return new{ServiceFilterLimited=neutral?"Eski ERP eklerinde servis ayrımı bulunmuyor. Sahibi belirsiz eski ekler korunuyor ve burada gösterilmiyor. Yeni ekler bu servise özel saklanır.":null,Items=rows.Select(row=>new{Id=I(row,kind=="gallery"?"ID":"Id"),Name=kind=="gallery"?"Resim "+I(row,"ID"):S(row,"DosyaAdi"),Description=S(row,"Aciklama"),Date=(D(row,"YuklemeTarihi"))??D(row,"KayitZamani"),Version=Version(row)}).ToArray()};
    }
    /// <summary>
    /// Deletes only the attachments AssetRows shows for this record, so ambiguous legacy
    /// attachments are kept.
    /// </summary>
    private async Task DeleteAssets(string mode,int id,SqlTransaction tx,CancellationToken ct){foreach(string kind in new[]{"gallery","documents"})foreach(var row in await AssetRows(mode,id,kind,tx,ct))await Execute(tx,"DELETE dbo."+(kind=="gallery"?"TeknikServisFisGaleriResimleri WHERE ID":"TeknikServisFisiDokumanBelge WHERE Id")+"=@id",ct,("@id",I(row,kind=="gallery"?"ID":"Id")));}
    /// <summary>
    /// Returns one attachment's content, a file name and a content type.
    /// </summary>
    internal async Task<ServiceMaintenanceAssetBytes>AssetBytes(string mode,int id,string kind,int fileId,CancellationToken ct)
    {
        // An attachment not visible to this record reads as access denied.
        var rows=await AssetRows(mode,id,kind,null,ct,fileId);var row=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
        // Gallery content is in img1 and document content in Belge; BelgeWeb is the fallback, and
        // an attachment with no content gives 404.
        byte[]bytes=row.GetValueOrDefault(kind=="gallery"?"img1":"Belge")as byte[]??row.GetValueOrDefault("BelgeWeb")as byte[]??throw new CardRuleException("ERP kaydında dosya içeriği bulunmuyor.",404);
        // Detects PNG (first bytes 137, 80) and JPEG (255, 216) by their file signatures; anything
        // else is sent as a generic binary stream.
        string content=kind=="gallery"&&bytes.Length>3&&bytes[0]==137&&bytes[1]==80?"image/png":kind=="gallery"&&bytes.Length>2&&bytes[0]==255&&bytes[1]==216?"image/jpeg":"application/octet-stream";
        // Gallery files are named resim-{id} with an extension from the detected type; documents
        // keep their stored file name.
        return new(bytes,kind=="gallery"?"resim-"+fileId+(content=="image/png"?".png":".jpg"):S(row,"DosyaAdi"),content);
    }
    /// <summary>
    /// Adds or deletes one attachment of a service, electric or task record, then audits the owning
    /// record.
    /// </summary>
    internal async Task<object>AssetSave(string mode,int id,string kind,ServiceMaintenanceAsset input,CancellationToken ct)
    {
        if(input.Scope!=_context.Scope)throw new ErpAccessDeniedException();
        using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // Resolves the owning form first, so a record outside the caller's access is rejected
        // before the table is chosen.
        int parent=await AssetParent(mode,id,tx,ct);string table=kind=="gallery"?"TeknikServisFisGaleriResimleri":kind=="documents"&&mode!="tasks"?"TeknikServisFisiDokumanBelge":throw new ArgumentException("Dosya türü geçersiz.");
        if(input.Action=="delete"){
            // Deleting needs the attachment's version token from the listing; a changed row gives
            // 409.
            var existing=(await AssetRows(mode,id,kind,tx,ct,input.Id)).SingleOrDefault()??throw new ErpAccessDeniedException();if(Version(existing)!=input.Version)throw new CardRuleException("Dosya kaydı değişti. Yenileyin.",409);
            await Execute(tx,"DELETE dbo."+table+" WHERE "+(kind=="gallery"?"ID":"Id")+"=@id",ct,("@id",input.Id));
        } else if(input.Action=="add"){
            // Malformed base64 becomes an argument error instead of a format exception.
            byte[] bytes;try{bytes=Convert.FromBase64String(input.Base64);}catch(FormatException){throw new ArgumentException("Dosya içeriği geçersiz.");}
            // Accepts 1 byte up to 16 MB (16,777,216 bytes).
            if(bytes.Length==0||bytes.Length>16*1024*1024)throw new ArgumentException("Dosya boyutu 1 bayt ile 16 MB arasında olmalıdır.");
            // FisId is the owning form, for a task its parent form.
            Dictionary<string,object?>values=new(){["FisId"]=parent,["Aciklama"]=input.Description};
            // Gallery images must carry a PNG or JPEG signature, the same check AssetBytes uses
            // for content type.
            if(kind=="gallery"){if(!(bytes.Length>3&&bytes[0]==137&&bytes[1]==80)&&!(bytes.Length>2&&bytes[0]==255&&bytes[1]==216))throw new ArgumentException("Galeri için PNG veya JPEG resmi seçin.");
                // Tagging the image with AssetTag is what lets AssetRows tell it apart from the
                // other form type's images later.
                values["img1"]=bytes;values["SirketKodu"]=_context.Company;values["GorevId"]=mode=="tasks"?id:null;values["ResimTuru"]=AssetTag(mode);values["GrupAdi"]=mode=="tasks"?"Görev":"Servis";values["Yukleyen"]=_context.UserName+" · Web App";values["YuklemeTarihi"]=DateTime.Now;values["MobildenEklenen"]=false;
            } else {values["Belge"]=bytes;values["DosyaAdi"]=Path.GetFileName(input.Name.Replace('\\','/'));values["Uzanti"]=Path.GetExtension(input.Name);values["DosyaTuru"]="application/octet-stream";values["DokumanTuru"]=AssetTag(mode);values["KullaniciId"]=_context.UserId;values["KayitZamani"]=DateTime.Now;values["BelgeTuru"]=0;values["BelgeTuruYazi"]="";values["YuklemeKonumu"]="";}
            // Validates against the table schema as an insert, then writes with the table's own
            // key column name.
            var columns=await SqlRecordSchema.Read(_connection,tx,table,_timeout,ct);SqlRecordSchema.Validate(columns,values,true);await SqlRecordWriter.Write(_connection,tx,table,kind=="gallery"?"ID":"Id",0,values,_timeout,ct);
        } else throw new ArgumentException("Dosya işlemi geçersiz.");
        // The owning record is reloaded through Raw for the audit entry, after the attachment
        // change.
        var raw=await Raw(mode,id,tx,ct);await Audit(tx,mode,id,raw,input.Action=="delete"?"Dosya Sil":"Dosya Ekle",ct);await Recheck(ct);await tx.CommitAsync(ct);return new{Changed=true};
    }
    /// <summary>
    /// Gathers a serial card's option set: its questions, their allowed answers, and the answers
    /// saved for this card.
    /// </summary>
    private async Task<Dictionary<string,object?>>OptionGraph(int id,SqlTransaction? tx,CancellationToken ct)
    {
        // The set group comes from the serial card's material; a material without a set yields 0.
        var serial=await Raw("serial",id,tx,ct);var material=await Ref("Malzemeler","MalzemeId",I(serial,"MalzemeId"),tx,ct);int set=I(material,"OzellikOpsiyonSetId");
        var questions=await Rows(tx,"SELECT * FROM dbo.MalzemeOzellikOpsiyonSetleri WHERE SetGrupId=@set ORDER BY OzellikKategori,Id",ct,("@set",set));
        var options=await Rows(tx,"SELECT d.* FROM dbo.MalzemeOzellikOpsiyonSetDetayi d JOIN dbo.MalzemeOzellikOpsiyonSetleri s ON s.Id=d.OzellikSetId WHERE s.SetGrupId=@set ORDER BY d.Id",ct,("@set",set));
        var existing=await Rows(tx,"SELECT * FROM dbo.MalzemeSeriNumaraOzellikOpsiyon WHERE TeknikServisMalzemelerId=@id ORDER BY Id",ct,("@id",id));
        // SaveOptions compares the version of this whole graph, so changes to the definitions or
        // to saved answers are detected.
        return new()
        {
            ["serial"]=serial,["set"]=set,["questions"]=questions,["options"]=options,["existing"]=existing
        };
    }
    /// <summary>
    /// Read-only view of a serial card's option questions, choices and saved answers, with the
    /// version SaveOptions expects back.
    /// </summary>
    internal async Task<object>Options(int id,CancellationToken ct)
    {var graph=await OptionGraph(id,null,ct);return new{Version=Version(graph),Questions=graph["questions"],Options=graph["options"],Existing=graph["existing"]};}
    /// <summary>
    /// Replaces all saved option answers of a serial card, or clears them when input.Clear is set.
    /// </summary>
    internal async Task<object>SaveOptions(int id,ServiceMaintenanceOptionsSave input,CancellationToken ct)
    {
        if(input.Scope!=_context.Scope)throw new ErpAccessDeniedException();using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // The graph is reloaded inside the serializable transaction and compared with the client's
        // version before anything changes.
        var graph=await OptionGraph(id,tx,ct);if(Version(graph)!=input.Version)throw new CardRuleException("Seri özellikleri veya opsiyon tanımı değişti. Yeniden açın.",409);
        var questions=(List<Dictionary<string,object?>>)graph["questions"];var existing=(List<Dictionary<string,object?>>)graph["existing"];var options=(List<Dictionary<string,object?>>)graph["options"];
        if(!input.Clear){
            // Saving answers needs at least one question defined for the material's set.
            if(questions.Count==0)throw new ArgumentException("Bu malzeme için özellik opsiyon seti tanımlı değil.");
            // Exactly one item per question is required, with no repeated set id.
            if(input.Items==null||input.Items.Length!=questions.Count||input.Items.Select(r=>r.SetId).Distinct().Count()!=questions.Count)throw new ArgumentException("Tüm özellikler için bir seçenek belirleyin.");
            // Every question must be answered by an item with its set id.
            if(questions.Any(q=>!input.Items.Any(r=>r.SetId==I(q,"Id"))))throw new ArgumentException("Özellik seçimi eksik.");
        }
        // All previous answers are deleted, then reinserted below, so Clear leaves the card with
        // none.
        await Execute(tx,"DELETE dbo.MalzemeSeriNumaraOzellikOpsiyon WHERE TeknikServisMalzemelerId=@id",ct,("@id",id));
        if(!input.Clear)foreach(var question in questions){
            // The previously saved answer is found by set id, or by question title for answers
            // saved without a set id.
            var item=input.Items!.Single(r=>r.SetId==I(question,"Id"));var row=existing.FirstOrDefault(r=>I(r,"OzellikOpsiyonSetId")==item.SetId)??existing.FirstOrDefault(r=>S(r,"OzellikSoru")==S(question,"OzellikBaslik"));
            // An answer is valid if it matches one of the question's choices after trimming, or
            // equals the previously saved answer, which keeps older answers that are no longer in
            // the choice list.
            if(string.IsNullOrWhiteSpace(item.Selection)||(!options.Any(o=>I(o,"OzellikSetId")==item.SetId&&S(o,"Ozellik").Trim()==item.Selection.Trim())&&(row==null||S(row,"OzellikSecimi").Trim()!=item.Selection.Trim())))throw new ArgumentException("Özellik seçeneği geçersiz: "+S(question,"OzellikBaslik"));
            // The question title is copied into the answer row together with the answer and its
            // extra prices.
            await Write(tx,"MalzemeSeriNumaraOzellikOpsiyon",0,new(){["TeknikServisMalzemelerId"]=id,["OzellikOpsiyonSetId"]=item.SetId,["OzellikSoru"]=S(question,"OzellikBaslik"),["OzellikSecimi"]=item.Selection,["ExtraFiyat"]=item.ExtraPrice,["ExtraFiyatDovizTuru"]=item.Currency,["ExtraFiyatAlim"]=item.PurchasePrice,["ExtraFiyatAlimDovizTuru"]=item.PurchaseCurrency},ct);
        }
        // Audited against the serial card row loaded in the graph.
        await Audit(tx,"serial",id,(Dictionary<string,object?>)graph["serial"],input.Clear?"Özellik Kaldır":"Özellik Kaydet",ct);await Recheck(ct);await tx.CommitAsync(ct);return new{Changed=true};
    }

    /// <summary>
    /// Builds the report data for a printed service form: header fields repeated on every detail
    /// row plus one row per line.
    /// </summary>
    internal async Task<ReportDataSnapshot>Print(string mode,int id,CancellationToken ct)
    {
        // The service mode goes through Parent, so the record is loaded as a contract when its Tur
        // is 2. Missing customer or device gives empty dictionaries, which print as blank text.
        var header=mode=="service"?await Parent(id,null,ct):await Raw(mode,id,null,ct);Dictionary<string,object?>customer=I(header,"CariId")>0?await Ref("Cariler","CariId",I(header,"CariId"),null,ct):new();
        Dictionary<string,object?>device=I(header,"BakimTsMalzemeId")>0?await Raw("serial",I(header,"BakimTsMalzemeId"),null,ct):new();
        var fields=new Dictionary<string,object?>
        {
            ["Title"]=mode=="electric"?"ELEKTRİK TEKNİK SERVİS FORMU":"TEKNİK SERVİS FORMU",
            ["NumberDate"]="Fiş No: "+S(header,"FisNo")+"     Tarih: "+D(header,"Tarih")?.ToString("dd.MM.yyyy"),
            ["Customer"]="Cari: "+S(customer,"Kodu")+" / "+S(customer,"Adi")+"\n"+S(customer,"Adres")+" "+S(customer,"Ilce")+" "+S(customer,"Il"),
            ["Device"]="Cihaz: "+S(device,"Adi")+"   "+S(device,"Marka")+" "+S(device,"Model")+"\nSeri: "+S(device,"SeriNo")+" / "+S(device,"SeriNo2")+" / "+S(device,"SeriNo3"),
            ["Status"]="Durum: "+S(header,"Durumu")+"    Servis Türü: "+S(header,"ServisTipi"),
            ["Subject"]="Konu: "+S(header,"ServisKonusu"),
            ["Technician"]="Teknisyen: "+S(header,"Teknisyen")
        };
        // HeaderDetails joins the customer, device, status and subject blocks with blank lines
        // between them.
        fields["HeaderDetails"]=string.Join("\n\n",new[]{S(fields,"Customer"),S(fields,"Device"),S(fields,"Status"),S(fields,"Subject")});
        var fieldDefinition=await Definition(mode,ct);
        // Notes lists description and technician notes, plus the check and complaint fields on
        // electric forms, skipping empty values; booleans print as Evet or Hayır.
        fields["Notes"]=string.Join("\n",fieldDefinition.Fields.Where(f=>f.Field is "Aciklama"or"TeknisyenNot1"or"TeknisyenNot2"or"TeknisyenNot3"||(mode=="electric"&&(f.Field.StartsWith("Kontrol")||f.Field.StartsWith("Koıntrol")||f.Field is "MusteriSikayeti"or"TeknikServisTespiti"or"ServisSonrasiDurum"))).Where(f=>S(header,f.Field)!="").Select(f=>f.Title+": "+(header.GetValueOrDefault(f.Field)is bool b?b?"Evet":"Hayır":S(header,f.Field))));
        // Lines are read in the same sector split as Snapshot: 1 for electric, 0 otherwise.
        var details=await Rows(null,"SELECT * FROM dbo.TeknikServisFisDetaylari WHERE FisId=@id AND SektorKodu=@sector ORDER BY Id",ct,("@id",id),("@sector",mode=="electric"?1:0));
        // The total is the plain sum of line amounts.
        fields["Total"]=details.Sum(r=>N(r,"Tutar"));
        var rows=new List<Dictionary<string,object?>>();
        foreach(var detail in details){
            var material=await Ref("Malzemeler","MalzemeId",I(detail,"MalzemeId"),null,ct);
            // Each row starts as a copy of the header fields, so the report template can read
            // header values from any row.
            rows.Add(new(fields){["Code"]=S(material,"Kodu"),["Name"]=S(material,"Adi")+(S(detail,"Aciklama")==""?"":"\n"+S(detail,"Aciklama")),["Quantity"]=N(detail,"Miktar"),["Unit"]=S(material,"Brm1"),["Price"]=N(detail,"BirimFiyat"),["Amount"]=N(detail,"Tutar")});
        }
        // A form without lines still prints one placeholder row.
        if(rows.Count==0)rows.Add(new(fields){["Code"]="",["Name"]="Malzeme / hizmet kalemi bulunmuyor.",["Quantity"]=null,["Unit"]="",["Price"]=null,["Amount"]=null});
        // The report carries its report name, the template name and one Form data source with the
        // fixed print columns.
        return new("ServiceMaintenance","Form","XtraReportServiceMaintenanceWeb",[new("Form",ServiceMaintenancePrintTemplate.Columns,rows)]);
    }
    /// <summary>
    /// Counts invalid serial movements with the same predicate Command's cleanup deletes, so this
    /// count is the one the client sends back as input.Count.
    /// </summary>
    internal async Task<int>InvalidSerialCount(CancellationToken ct){var rows=await Rows(null,"SELECT COUNT(*) Adet FROM dbo.BelgeDetaySeriler WHERE SirketKodu=@company AND ISNULL(GirisCikisKodu,0)<>0 AND (BelgeDetayId IS NULL OR BelgeDetayId<=0 OR NOT EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d WHERE d.ID=BelgeDetaySeriler.BelgeDetayId))",ct,("@company",_context.Company));return I(rows.Single(),"Adet");}
    /// <summary>
    /// Returns list data for a mode. The combined work, calendar and analysis views merge services,
    /// electric forms, maintenance periods and tasks, limited to the source modes in allowed.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>>List(string mode,HashSet<string>allowed,CancellationToken ct)
    {
        // The bulk and maintenance screens share the serial list; maintenance also spreads
        // easy-tracking plans into columns.
        if(mode is "serial"or"bulk"or"maintenance")return await Serials(mode=="maintenance",ct);
        if(mode is "service"or"electric"or"contract"or"request")return await Services(mode=="electric",ct);
        if(mode=="tasks")return await Tasks(ct);
        // Combined views turn each source row into the common Work shape.
        if(mode is "work"or"calendar"or"analysis"){
            var items=new List<Dictionary<string,object?>>();
            if(allowed.Contains("service"))foreach(var r in await Services(false,ct)){
                // In calendar mode a service counts as complete at DurumKodu 6 or above; other
                // views ask ServiceMaintenanceRules.ServiceCompleted.
                var item=Work(r,I(r,"Tur")==2?"contract":"service","Servis",I(r,"Id"),D(r,"Tarih"),S(r,"FisNo"),S(r,"ServisKonusu"),S(r,"Teknisyen"),S(r,"ServisTipi"),S(r,"Durumu"),mode=="calendar"?I(r,"DurumKodu")>=6:ServiceMaintenanceRules.ServiceCompleted(I(r,"Tur"),I(r,"DurumKodu")),0);
                // Calendar items get an -arrival suffix, such as service:42-arrival, so the
                // delivery entry of the same form has a different id.
                if(mode=="calendar"){item["id"]=item["id"]+"-arrival";item["Konu"]=S(item,"Konu")+" · Servise Alındı";}
                items.Add(item);
                // Tur 1 forms with a delivery date add a second calendar entry on that date.
                if(mode=="calendar"&&I(r,"Tur")==1&&D(r,"TeslimTarihi") is DateTime delivery)items.Add(new Dictionary<string,object?>(item){["TeslimKaydi"]=true,["id"]=S(item,"id")+"-delivery",["Tarih"]=delivery,["Konu"]=S(r,"ServisKonusu")+" · Teslim Zamanı"});
            }
            // Electric forms and tasks are left out of the calendar.
            if(mode!="calendar"&&allowed.Contains("electric"))foreach(var r in await Services(true,ct))items.Add(Work(r,"electric","Elektrik",I(r,"Id"),D(r,"Tarih"),S(r,"FisNo"),S(r,"MusteriSikayeti"),S(r,"Teknisyen"),S(r,"ServisTipi"),S(r,"Durumu"),ServiceMaintenanceRules.ServiceCompleted(1,I(r,"DurumKodu")),0));
            if(allowed.Contains("maintenance"))foreach(var r in await Periods(ct))items.Add(Work(r,"period","Bakım",I(r,"Id"),D(r,"Tarih"),S(r,"FisNo"),S(r,"Konu")==""?S(r,"PeryotAdi"):S(r,"Konu"),S(r,"Teknisyen"),B(r,"KolayTakip")?"Kolay Bakım":"Sözleşme Bakımı",B(r,"BakimYapildi")?"Yapıldı":"Bekliyor",B(r,"BakimYapildi"),N(r,"Tutar")));
            if(mode!="calendar"&&allowed.Contains("tasks"))foreach(var r in (await Tasks(ct)).Where(r=>I(r,"GorevId")>0))items.Add(Work(r,"tasks","Görev",I(r,"GorevId"),D(r,"AtamaZamani")??D(r,"Tarih"),S(r,"FisNo"),S(r,"GorevAciklamasi"),S(r,"AtananPersonel"),S(r,"GorevDepertmani"),S(r,"GorevDurumu"),I(r,"GorevDurumKodu")==3,0));
            // The calendar keeps maintenance periods and Tur 1 services only, so contract arrival
            // entries are dropped here.
            if(mode=="calendar")items=items.Where(r=>S(r,"Kaynak")=="Bakım"||(S(r,"Kaynak")=="Servis"&&I(r,"Tur")==1)).ToList();
            // Sorted by date (null dates first), then by id for a stable order.
            return items.OrderBy(r=>D(r,"Tarih")).ThenBy(r=>S(r,"id")).ToList();
        }
        // Any other mode is rejected.
        throw new ArgumentException("Servis-Bakım modu geçersiz.");
    }
    /// <summary>
    /// Maps a source row into the common list shape; id joins source mode and record id, such as
    /// period:7, so ids from different tables stay unique.
    /// </summary>
    private static Dictionary<string,object?>Work(Dictionary<string,object?>row,string mode,string source,int id,DateTime? date,string number,string subject,string technician,string type,string status,bool completed,decimal amount)=>new(){["id"]=mode+":"+id,["sourceMode"]=mode,["sourceId"]=id,["Kaynak"]=source,["Tarih"]=date,["FisNo"]=number,["Konu"]=subject,["Teknisyen"]=technician,["ServisTipi"]=type,["Durumu"]=status,["Tamamlandi"]=completed,["Tutar"]=amount,["CariAdi"]=S(row,"CariAdi"),["CariKodu"]=S(row,"CariKodu"),["SeriNo"]=S(row,"SeriNo"),["Tur"]=I(row,"Tur"),["Aciklama"]=S(row,"Aciklama"),["Faturalandi"]=B(row,"Faturalandi")};
    /// <summary>
    /// Lists accessible serial cards with material and customer data, stock and order totals, and a
    /// flag for saved options.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>>Serials(bool maintenance,CancellationToken ct)
    {
        // Stock sums the in/out codes of movements whose document detail exists and is itself a
        // movement; a card with no such movement gets a NULL sum, which is reported as Hareketsiz.
        // Orders sum quantity times in/out code.
        var rows=await Query(null,"SELECT TOP(100001) s.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,COALESCE(m.Brm1,N'') Brm1,m.Kategorikodu,m.AltKategorikodu,m.Marka MalzemeMarka,c.Kodu CariKodu,c.Adi CariAdi,c.Adres,c.Il,c.Ilce,c.Tel1,c.CepTel,b.Adi CariSubesi,COALESCE(stock.Stok,0) StokMiktari,COALESCE(stock.Cikis,0) ToplamCikis,orders.Siparis SiparisMiktari,CAST(CASE WHEN stock.Stok IS NULL THEN 1 ELSE 0 END AS bit) Hareketsiz,CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.MalzemeSeriNumaraOzellikOpsiyon op WHERE op.TeknikServisMalzemelerId=s.Id) THEN 1 ELSE 0 END AS bit) OzellikVar FROM dbo.TeknikServisMalzemeler s JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=@company LEFT JOIN dbo.CariSube b ON b.CariSubeId=s.CariSubeId AND b.CariId=s.CariId AND b.SirketKodu=@company OUTER APPLY(SELECT SUM(h.GirisCikisKodu) Stok,SUM(CASE WHEN h.GirisCikisKodu=-1 THEN 1 ELSE 0 END) Cikis FROM dbo.BelgeDetaySeriler h JOIN dbo.BelgeDetaylari d ON d.ID=h.BelgeDetayId AND d.SirketKodu=@company WHERE h.MalzemeSeriId=s.Id AND h.SirketKodu=@company AND ISNULL(h.GirisCikisKodu,0)<>0 AND ISNULL(d.GirisCikisKodu,0)<>0) stock OUTER APPLY(SELECT SUM(o.AnaMiktari*o.GirisCikisKodu) Siparis FROM dbo.SiparisDetaylari o WHERE o.TeknikServisMalzemeId=s.Id AND o.SirketKodu=@company) orders WHERE s.SirketKodu=@company AND {m} AND (ISNULL(s.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) ORDER BY s.Kodu,s.Id",ct);
        // Adds the alias columns the list screens bind to; stock status is Hareketsiz, Var for
        // positive stock, otherwise Yok.
        foreach(var row in rows){row["id"]=row["Id"];row["Stok"]=row["StokMiktari"];row["Siparis"]=row["SiparisMiktari"];row["MalzemeSeriNo"]=row["SeriNo"];row["MalzemeSubesi"]=row["CariSubesi"];row["StokDurumu"]=B(row,"Hareketsiz")?"Hareketsiz":N(row,"Stok")>0?"Var":"Yok";row["OzellikDurumu"]=B(row,"OzellikVar")?"Özellikleri var":"";}
        // Easy-tracking periods store the serial card id in MalzemeId; each card gets slots 1 to
        // 21 from its plans by SiraNo. Example: a plan with SiraNo 3 fills Bakim3, BkmKontrol3 and
        // PeriodId3, and empty slots get null, false and 0.
        if(maintenance){var plans=await Periods(ct);var easy=plans.Where(r=>B(r,"KolayTakip")).ToLookup(r=>I(r,"MalzemeId"));foreach(var row in rows)for(int sequence=1;sequence<=21;sequence++){var plan=easy[I(row,"Id")].FirstOrDefault(p=>I(p,"SiraNo")==sequence);row["Bakim"+sequence]=plan?.GetValueOrDefault("Tarih");row["BkmKontrol"+sequence]=plan!=null&&B(plan,"BakimYapildi");row["PeriodId"+sequence]=plan==null?0:I(plan,"Id");}}
        return rows;
    }
    /// <summary>
    /// Lists accessible service or electric forms with customer and serial data, newest first.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>>Services(bool electric,CancellationToken ct)
    {
        // Service forms also get a task summary: open tasks, all tasks done, or no tasks.
        string table=electric?"TeknikServisFisiElektrikSektoru":"TeknikServisFisi";string work=electric?"":" ,CASE WHEN EXISTS(SELECT 1 FROM dbo.TeknikServisFisiGorevleri g WHERE g.TeknikServisFisId=f.Id AND g.IsTamamlanmaZamani IS NULL) THEN N'Açık Görev' WHEN EXISTS(SELECT 1 FROM dbo.TeknikServisFisiGorevleri g WHERE g.TeknikServisFisId=f.Id) THEN N'Tamamlandı' ELSE N'Görevlendirilmedi' END GorevlendirmeDurumu";
        var rows=await Query(null,$"SELECT TOP(100001) f.*,c.Kodu CariKodu,c.Adi CariAdi,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,s.SeriNo,s.SeriNo2,s.SeriNo3,s.Marka{work} FROM dbo.{table} f"+" LEFT JOIN dbo.TeknikServisMalzemeler s ON s.Id=f.BakimTsMalzemeId AND s.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE f.SirketKodu=@company AND (ISNULL(f.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND (ISNULL(f.BakimTsMalzemeId,0)=0 OR (s.Id IS NOT NULL AND m.MalzemeId IS NOT NULL AND {m})) ORDER BY f.Tarih DESC,f.Id DESC",ct);
        // Forms with DurumKodu 8 are listed as requests, all others as real services.
        foreach(var row in rows){row["id"]=row["Id"];row["KayitTuru"]=I(row,"DurumKodu")==8?"Arıza Talepleri":"Gerçek Servisler";}return rows;
    }
    /// <summary>
    /// Lists tasks of service forms; the left join also returns forms that have no task, as rows
    /// without a task id.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>>Tasks(CancellationToken ct)
    {
        var rows=await Query(null,"SELECT TOP(100001) g.*,g.Id GorevId,f.Id FisId,f.Tur,f.FisNo,f.Tarih,f.ServisKonusu,f.Durumu ServisDurumu,f.Teknisyen,c.Kodu CariKodu,c.Adi CariAdi,s.SeriNo FROM dbo.TeknikServisFisi f LEFT JOIN dbo.TeknikServisMalzemeler s ON s.Id=f.BakimTsMalzemeId AND s.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company LEFT JOIN dbo.TeknikServisFisiGorevleri g ON g.TeknikServisFisId=f.Id WHERE f.SirketKodu=@company AND (ISNULL(f.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND (ISNULL(f.BakimTsMalzemeId,0)=0 OR (s.Id IS NOT NULL AND m.MalzemeId IS NOT NULL AND {m})) ORDER BY f.Tarih DESC,f.Id DESC,g.Id DESC",ct);
        // Rows without a task get an f: id built from the form id; the status code and name come
        // from ServiceMaintenanceRules and are copied into the generic Durumu fields.
        foreach(var row in rows){int code=ServiceMaintenanceRules.TaskStatus(I(row,"GorevId"),I(row,"AtananPersonelId"),D(row,"IsTamamlanmaZamani"));row["id"]=I(row,"GorevId")>0?"g:"+I(row,"GorevId"):"f:"+I(row,"FisId");row["GorevDurumKodu"]=code;row["DurumKodu"]=code;row["GorevDurumu"]=ServiceMaintenanceRules.TaskStatusName(code);row["Durumu"]=row["GorevDurumu"];}
        // Sorted by status code, then newest date first.
        return rows.OrderBy(r=>I(r,"GorevDurumKodu")).ThenByDescending(r=>D(r,"Tarih")).ToList();
    }
    /// <summary>
    /// Lists contract periods, checked through their form's customer and serial access, followed by
    /// easy-tracking periods, checked through their serial card's access.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>>Periods(CancellationToken ct)
    {
        var normal=await Query(null,"SELECT TOP(100001) p.*,f.FisNo,f.Tur,c.Kodu CariKodu,c.Adi CariAdi,c.Adres,c.Il,c.Ilce,s.SeriNo,f.Teknisyen FROM dbo.TeknikServisBakimPeryot p JOIN dbo.TeknikServisFisi f ON f.Id=p.TeknikServisFisId LEFT JOIN dbo.TeknikServisMalzemeler s ON s.Id=f.BakimTsMalzemeId AND s.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE ISNULL(p.KolayTakip,0)=0 AND f.SirketKodu=@company AND (ISNULL(f.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND (ISNULL(f.BakimTsMalzemeId,0)=0 OR (s.Id IS NOT NULL AND m.MalzemeId IS NOT NULL AND {m})) ORDER BY p.Id",ct);
        var easy=await Query(null,"SELECT TOP(100001) p.*,c.Kodu CariKodu,c.Adi CariAdi,c.Adres,c.Il,c.Ilce,s.SeriNo FROM dbo.TeknikServisBakimPeryot p JOIN dbo.TeknikServisMalzemeler s ON s.Id=p.MalzemeId JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=@company WHERE p.KolayTakip=1 AND s.SirketKodu=@company AND {m} AND (ISNULL(s.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) ORDER BY p.Id",ct);
        // Each query is capped separately, then contract periods come first in the result.
        normal.AddRange(easy);return normal;
    }
    /// <summary>
    /// Search lookup for pickers: up to 100 matches with a TooMany flag, each query restricted to
    /// the company and, where it applies, the caller's access.
    /// </summary>
    internal async Task<object>Lookup(string field,string search,int parent,CancellationToken ct)
    {
        // Long searches are rejected before any query runs.
        if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // Serial and lot lookups for a line first check that the caller can see the parent
        // material.
        if(field is "line-serials"or"line-lots")await Ref("Malzemeler","MalzemeId",parent,null,ct);
        // Mobile users come from the context, not the database, matched by name without regard to
        // case.
        if(field=="mobile")return new{Items=(_context.MobileUsers??new Dictionary<int,string>()).Where(p=>search==""||p.Value.Contains(search,StringComparison.CurrentCultureIgnoreCase)).Take(100).Select(p=>new{Id=p.Key,Name=p.Value})};
        // An empty @search matches everything; otherwise CHARINDEX looks for the text in code and
        // name together. TOP(101) fetches one row more than is shown so the TooMany flag can be
        // set.
        string sql=field switch{
            "materials"=>"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,COALESCE(m.Brm1,N'') Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu<>4 AND {m} AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu,m.MalzemeId",
            "all-materials"=>"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,COALESCE(m.Brm1,N'') Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka,m.Turu FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {m} AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu,m.MalzemeId",
            "customers"=>"SELECT TOP(101) c.CariId id,c.Kodu code,c.Adi name FROM dbo.Cariler c WHERE c.SirketKodu=@company AND {c} AND (@search='' OR CHARINDEX(@search,CONCAT(c.Kodu,' ',c.Adi))>0) ORDER BY c.Kodu,c.CariId",
            "branches"=>"SELECT TOP(101) b.CariSubeId id,b.Adi name FROM dbo.CariSube b JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=@company WHERE b.SirketKodu=@company AND b.CariId=@parent AND {c} AND (@search='' OR CHARINDEX(@search,b.Adi)>0) ORDER BY b.Adi,b.CariSubeId",
            "personnel"or"personnel-name"=>"SELECT TOP(101) PersonelId id,Kodu code,Adi name FROM dbo.Personel WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,CONCAT(Kodu,' ',Adi))>0) ORDER BY Adi,PersonelId",
            "warehouses"=>"SELECT TOP(101) ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,CONCAT(AmbarKodu,' ',Adi))>0) ORDER BY AmbarKodu,ID",
            "projects"=>"SELECT TOP(101) m.Id id,m.Kodu code,m.Adi name,m.BolumKodu FROM dbo.ProjeKodlari m WHERE m.SirketKodu=@company AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu,m.Id",
            "line-serials"=>"SELECT TOP(101) s.Id id,s.SeriNo code,s.Adi name FROM dbo.TeknikServisMalzemeler s JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=@company WHERE s.SirketKodu=@company AND {m} AND (ISNULL(s.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND s.MalzemeId=@parent AND (@search='' OR CHARINDEX(@search,CONCAT(s.SeriNo,' ',s.Adi))>0) ORDER BY s.SeriNo,s.Id",
            "line-lots"=>"SELECT TOP(101) ID id,LOTNO code,ACIKLAMA name FROM dbo.TBL_DEPO_LOTURUNYERI WHERE FIRMA=@company AND MalzemeID=@parent AND TURU=2 AND (@search='' OR CHARINDEX(@search,CONCAT(LOTNO,' ',ACIKLAMA))>0) ORDER BY ID",
            "departments"=>"SELECT TOP(101) m.BolumKodu id,m.BolumKodu code,m.Adi name FROM dbo.Bolumler m WHERE m.SirketKodu=@company AND (@search='' OR CHARINDEX(@search,CONCAT(m.BolumKodu,' ',m.Adi))>0) ORDER BY m.BolumKodu",
            "templates"=>"SELECT TOP(101) Id id,GorevTanimi name,GorevBirimDepartmani department FROM dbo.GorevSablonlariTeknikServis WHERE SirketKodu=@company AND Aktif=1 AND (@search='' OR CHARINDEX(@search,GorevTanimi)>0) ORDER BY Id","serials"=>"SELECT TOP(101) s.Id id,s.Kodu code,s.Adi name,s.SeriNo,s.CariId,s.MalzemeId FROM dbo.TeknikServisMalzemeler s JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=@company WHERE s.SirketKodu=@company AND {m} AND (ISNULL(s.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND (@search='' OR CHARINDEX(@search,CONCAT(s.Kodu,' ',s.Adi,' ',s.SeriNo,' ',c.Adi))>0) ORDER BY s.SeriNo,s.Id",
            "services"=>"SELECT TOP(101) f.Id id,f.FisNo code,f.ServisKonusu name,f.Tur FROM dbo.TeknikServisFisi f LEFT JOIN dbo.TeknikServisMalzemeler s ON s.Id=f.BakimTsMalzemeId AND s.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE f.SirketKodu=@company AND (ISNULL(f.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND (ISNULL(f.BakimTsMalzemeId,0)=0 OR (s.Id IS NOT NULL AND m.MalzemeId IS NOT NULL AND {m})) AND (@search='' OR CHARINDEX(@search,CONCAT(f.FisNo,' ',f.ServisKonusu))>0) ORDER BY f.Tarih DESC,f.Id DESC",_=>throw new ArgumentException("Servis-Bakım seçim türü geçersiz.")};
        // Every query gets both @search and @parent, whether it uses them or not.
        var rows=await Query(null,sql,ct,("@search",search),("@parent",parent));
        // Restricted users see only projects with no department or with one of their departments.
        if(field=="projects"&&!_context.Materials.Unrestricted)rows=rows.Where(r=>S(r,"BolumKodu")==""||_context.Materials.Departments.Contains(S(r,"BolumKodu"))).ToList();
        // Restricted users see only their own departments.
        if(field=="departments"&&!_context.Materials.Unrestricted)rows=rows.Where(r=>_context.Materials.Departments.Contains(S(r,"id"))).ToList();
        // Example: 101 rows fetched returns 100 items with TooMany set.
        return new{Items=rows.Take(100),TooMany=rows.Count>100};
    }
    /// <summary>
    /// Returns records linked to a record: for a serial card the forms that use it, otherwise the
    /// snapshot with material code, name and unit added to each line.
    /// </summary>
    internal async Task<object>Related(string mode,int id,CancellationToken ct)
    {
        // Raw validates access before anything is listed.
        var raw=await Raw(mode,id,null,ct);
        if(mode=="serial")return new{Items=await Query(null,"SELECT TOP(100001) f.* FROM dbo.TeknikServisFisi f LEFT JOIN dbo.TeknikServisMalzemeler s ON s.Id=f.BakimTsMalzemeId AND s.SirketKodu=@company LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company WHERE f.SirketKodu=@company AND (ISNULL(f.CariId,0)=0 OR (c.CariId IS NOT NULL AND {c})) AND (ISNULL(f.BakimTsMalzemeId,0)=0 OR (s.Id IS NOT NULL AND m.MalzemeId IS NOT NULL AND {m})) AND f.BakimTsMalzemeId=@id ORDER BY f.Tarih DESC",ct,("@id",id))};
        // Modes without detail lines get an empty list.
        var snapshot=await Snapshot(mode,id,null,ct);var lines=(List<Dictionary<string,object?>>)snapshot.GetValueOrDefault("lines",new List<Dictionary<string,object?>>());
        // Ref checks access to each line's material while filling in its code and name.
        foreach(var row in lines){var material=await Ref("Malzemeler","MalzemeId",I(row,"MalzemeId"),null,ct);row["Kodu"]=material["Kodu"];row["Adi"]=material["Adi"];row["Brm"]=S(material,"Brm1");}
        return snapshot;
    }
    /// <summary>
    /// Returns the stock movements of a serial card, with column definitions, using the shared
    /// serial reader and the caller's access.
    /// </summary>
    internal async Task<object>Movements(int id,SqlMaterialSerialReader reader,CancellationToken ct)
    {
        // Raw checks the serial card first; its material id scopes the reader.
        var raw=await Raw("serial",id,null,ct);var columns=SqlMaterialSerialReader.Columns(false);var rows=await reader.Read(_connection,_context.Company,_context.Materials,_context.Customers,I(raw,"MalzemeId"),false,id,null,false,ct);return new{Columns=columns,Items=rows};
    }
    /// <summary>
    /// Turns client JSON into typed values using the mode's field catalog; unknown keys and wrong
    /// types become argument errors that name the field.
    /// </summary>
    private Dictionary<string,object?>Parse(string mode,IReadOnlyDictionary<string,JsonElement>input)
    {
        var definition=_catalog.Mode(mode);Dictionary<string,object?>result=new();
        // Every key must be a defined field of the mode.
        foreach(var(key,value)in input){var field=definition.Fields.SingleOrDefault(f=>f.Field==key)??throw new ArgumentException("Servis-Bakım alanı geçersiz: "+key);
            // JSON null stays null; integer, decimal, date and boolean fields are converted by
            // kind, and everything else is read as a string.
            try{result[key]=value.ValueKind==JsonValueKind.Null?null:field.Kind switch{"integer"=>value.GetInt32(),"decimal"=>JsonSerializer.Deserialize<decimal>(value.GetRawText(),ErpDecimalJson.Api),"date"=>value.GetDateTime(),"boolean"=>value.GetBoolean(),_=>value.GetString()??""};}
            catch(Exception ex)when(ex is InvalidOperationException or FormatException or JsonException){throw new ArgumentException(field.Title+" değeri geçersiz.");}
        }
        // Only fields present in the input appear in the result, so an update leaves other columns
        // untouched.
        return result;
    }
    /// <summary>
    /// Loads a personnel row by PersonelId within the company; a missing row is reported as access
    /// denied.
    /// </summary>
    private async Task<Dictionary<string,object?>>Personnel(int id,SqlTransaction?tx,CancellationToken ct){var rows=await Ref("Personel","PersonelId",id,tx,ct);return rows;}
    /// <summary>
    /// Checks the references in a merged record before it is saved.
    /// </summary>
    private async Task ValidateReferences(string mode,Dictionary<string,object?>row,SqlTransaction? tx,CancellationToken ct)
    {
        if(I(row,"CariId")>0)await Ref("Cariler","CariId",I(row,"CariId"),tx,ct);
        // Serial cards need a non-service material, and a chosen branch must belong to the card's
        // customer.
        if(mode=="serial"){var material=I(row,"MalzemeId")>0?await Ref("Malzemeler","MalzemeId",I(row,"MalzemeId"),tx,ct):throw new ArgumentException("Malzeme seçilmemiş.");if(I(material,"Turu")==4)throw new ArgumentException("Seri kartı için malzeme seçin.");if(I(row,"CariSubeId")>0){var branch=await Ref("CariSube","CariSubeId",I(row,"CariSubeId"),tx,ct);if(I(branch,"CariId")!=I(row,"CariId"))throw new ErpAccessDeniedException();}}
        // Service, electric and contract forms need a customer and a serial card the caller can
        // see.
        if(mode is "service"or"electric"or"contract"){if(I(row,"CariId")<=0)throw new ArgumentException("Cari hesap seçilmemiş.");if(I(row,"BakimTsMalzemeId")<=0)throw new ArgumentException("Malzeme serisi seçilmemiş.");await Raw("serial",I(row,"BakimTsMalzemeId"),tx,ct);}
        // A task needs a visible parent form, and a template when one is set.
        if(mode=="tasks"){await Parent(I(row,"TeknikServisFisId"),tx,ct);if(I(row,"GorevSablonId")>0)await Ref("GorevSablonlariTeknikServis","Id",I(row,"GorevSablonId"),tx,ct);}
    }
    /// <summary>
    /// Checks option-list fields: integer fields need an index inside the option list, and text
    /// fields need one of the listed strings.
    /// </summary>
    private void ValidateOptions(string mode,Dictionary<string,object?>values,Dictionary<string,object?>? old)
    {
        foreach(var field in _catalog.Mode(mode).Fields.Where(f=>f.Options is{Length:>0}&&values.ContainsKey(f.Field))){
            // Example: with three options, an integer field accepts 0, 1 or 2.
            object? value=values[field.Field];bool valid=field.Kind=="integer"?value is int i&&i>=0&&i<field.Options!.Length:value is string s&&field.Options!.Contains(s);
            // An invalid value is still accepted on update when it equals the stored value, so
            // older data does not block unrelated edits.
            if(!valid&&(old==null||S(old,field.Field)!=S(values,field.Field)))throw new ArgumentException(field.Title+" seçimi geçersiz.");
        }
    }
    /// <summary>
    /// Inserts (Id 0) or updates a record of the given mode, with mode-specific rules, optional new
    /// customer and serial cards, numbering, personnel lists and audit, all in one serializable
    /// transaction.
    /// </summary>
    internal async Task<object>Save(string mode,ServiceMaintenanceSave input,CancellationToken ct)
    {
        // Scope must match, the id cannot be negative, and values are required.
        if(input.Scope!=_context.Scope||input.Id<0||input.Values==null)throw new ErpAccessDeniedException();
        if(mode is not("serial"or"period"or"service"or"request"or"electric"or"contract"or"tasks"))throw new ArgumentException("Bu modda kayıt yapılamaz.");
        // Parsed before the transaction opens, so malformed input costs no locks.
        var values=Parse(mode,input.Values);
        using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // An update loads the snapshot and checks its version; an insert has no old row.
        var current=input.Id>0?await Snapshot(mode,input.Id,tx,ct):null;var old=current==null?null:(Dictionary<string,object?>)current["values"];
        if(current!=null&&Version(current)!=input.Version)throw new CardRuleException("Kayıt veya bağlı kayıtlar değişmiş. Yeniden açın.",409);
        ValidateOptions(mode,values,old);
        // row is the stored record overlaid with the new values and is used for every validation;
        // values holds only the columns actually written.
        var row=old==null?new Dictionary<string,object?>():new Dictionary<string,object?>(old);foreach(var item in values)row[item.Key]=item.Value;
        if(input.NewCustomer!=null||input.NewSerial!=null){
            // New customer and serial cards can be created only from service, electric and
            // contract forms.
            if(mode is not("service"or"electric"or"contract"))throw new ArgumentException("Yeni cari/seri yalnız servis formunda hazırlanabilir.");
            if(input.NewCustomer is{} customer){
                // Only these customer columns may be supplied.
                string[]allowed="Kodu Adi Tel1 Tel2 CepTel Email Il Ilce VergiDaire VergiNo".Split(' ');if(customer.Keys.Any(k=>!allowed.Contains(k)))throw new ArgumentException("Yeni cari alanı geçersiz.");
                // The customer code must be unused in the company; the lock holds that check until
                // the commit.
                if((await Rows(tx,"SELECT TOP(1) CariId FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",ct,("@company",_context.Company),("@code",customer.GetValueOrDefault("Kodu")??""))).Count>0)throw new CardRuleException("Cari hesap kodu başka bir kartta kullanılmış.",409);
                var card=customer.ToDictionary(p=>p.Key,p=>(object?)p.Value);card["Aktif"]=true;int customerId=await ErpImportedCardStore.Insert(_connection,tx,"Cariler","CariId",card,_context.Company,_context.UserId,_context.UserName,_timeout,ct);
                // Creates the customer's image row, links the customer to the form, and consumes
                // the standard customer number when the code equals its preview.
                await SqlRecordWriter.Write(_connection,tx,"CariResimleri","ID",0,new(){["CariId"]=customerId,["SirketKodu"]=_context.Company},_timeout,ct);values["CariId"]=row["CariId"]=(object)customerId;var numbering=new ErpNumberScope(_context.Company,_context.UserId,_context.Department,2,210);var options=await ErpNumbering.Read(_connection,tx,numbering,ct,true);var option=options.FirstOrDefault(n=>n.Mode=="standard"&&n.Preview==S(card,"Kodu"));if(option!=null)await ErpNumbering.Consume(_connection,tx,numbering,option.Mode,option.Id,option.Preview,ct);
            }
            if(input.NewSerial is{} serial){
                // A new serial card needs a non-service material the caller can see.
                var material=await Ref("Malzemeler","MalzemeId",serial.MaterialId,tx,ct);if(I(material,"Turu")==4)throw new ArgumentException("Yeni seri için malzeme seçin.");
                // The code is Seri followed by the serial number; the second and third serial
                // numbers, brand and model are kept only for electric forms.
                var serialValues=new Dictionary<string,object?>{["SirketKodu"]=_context.Company,["Adi"]=S(material,"Adi"),["Aktif"]=true,["CariId"]=I(row,"CariId"),["MalzemeId"]=serial.MaterialId,["Kodu"]="Seri"+serial.Serial,["SeriNo"]=serial.Serial,["SeriNo2"]=mode=="electric"?serial.Serial2:"",["SeriNo3"]=mode=="electric"?serial.Serial3:"",["Marka"]=mode=="electric"?serial.Brand:"",["Model"]=mode=="electric"?serial.Model:"",["ModelYili"]=""
                };
                // Electric forms also store chassis and battery details.
                if(mode=="electric"){serialValues["SaseNo"]=serial.Chassis;serialValues["AkuMarka"]=serial.BatteryBrand;serialValues["AkuModel"]=serial.BatteryModel;serialValues["AkuImalYili"]=serial.BatteryYear;serialValues["AkuGrubu"]=serial.BatteryGroup;serialValues["AkuKabini"]=serial.BatteryCabinet;}
                // The new serial card is audited and becomes the form's device.
                int serialId=await Write(tx,"TeknikServisMalzemeler",0,serialValues,ct);await Audit(tx,"serial",serialId,serialValues,"Ekle",ct);values["BakimTsMalzemeId"]=row["BakimTsMalzemeId"]=(object)serialId;
            }
        }
        // Runs after any new customer or serial card is linked, so their ids pass the checks too.
        await ValidateReferences(mode,row,tx,ct);
        if(mode=="request"){
            // Requests can only be created here; saved requests are edited through the service
            // form.
            if(input.Id>0)throw new ArgumentException("Kaydedilmiş talebi standart servis formundan düzenleyin.");
            var date=D(row,"Tarih")??throw new ArgumentException("Talep tarihi seçilmemiş.");if(string.IsNullOrWhiteSpace(S(row,"ServisKonusu")))throw new ArgumentException("Arıza notu girilmelidir.");
            // A chosen serial card supplies the customer when none is set. A main material without
            // a serial reuses that customer's serial-less card for the material, or creates one.
            int material=I(row,"BakimTsMalzemeId");if(material>0){var selected=await Raw("serial",material,tx,ct);if(I(row,"CariId")<=0&&I(selected,"CariId")>0){values["CariId"]=row["CariId"]=(object)I(selected,"CariId");}}else if(I(row,"MainMaterialId")>0){var item=await Ref("Malzemeler","MalzemeId",I(row,"MainMaterialId"),tx,ct);var matches=await Rows(tx,"SELECT TOP(1) Id FROM dbo.TeknikServisMalzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND (CariId=@customer OR (CariId IS NULL AND @customer=0)) AND ISNULL(SeriNo,'')='' ORDER BY Id",ct,("@company",_context.Company),("@material",I(row,"MainMaterialId")),("@customer",I(row,"CariId")));int mappedId=matches.Count>0?I(matches[0],"Id"):await Write(tx,"TeknikServisMalzemeler",0,new(){["Adi"]=S(item,"Adi"),["Kodu"]=S(item,"Kodu"),["MalzemeId"]=I(item,"MalzemeId"),["CariId"]=I(row,"CariId")>0?I(row,"CariId"):null,["Aktif"]=true,["SeriNo"]="",["SirketKodu"]=_context.Company},ct);material=mappedId;}
            // A request is saved as a Tur 1 form with status 8, a request flag and opening time,
            // the fault note copied into description and note, and no technician or receiver.
            values.Remove("MainMaterialId");values["BakimTsMalzemeId"]=material>0?material:null;values["Tur"]=1;values["DurumKodu"]=(short)8;values["Durumu"]="Yeni Arıza Servis Talep";values["TalepKaydi"]=true;values["TalepAcilisTarihi"]=DateTime.Now;values["TalepGelisKanali"]="Hızlı Servis Talebi";values["Aciklama"]=S(row,"ServisKonusu");values["TeknisyenNot1"]=S(row,"ServisKonusu");values["TeknisyenId"]=0;values["Teknisyen"]="";values["ServiseAlanId"]=0;values["ServiseAlan"]="";
            // Consumes the standard number only when FisNo equals the current preview.
            var numbers=await ErpNumbering.Read(_connection,tx,new(_context.Company,_context.UserId,_context.Department,11,1),ct,true);var option=numbers.FirstOrDefault(n=>n.Mode=="standard"&&n.Preview==S(row,"FisNo"));if(option!=null)await ErpNumbering.Consume(_connection,tx,new(_context.Company,_context.UserId,_context.Department,11,1),option.Mode,option.Id,option.Preview,ct);
        }
        if(mode=="serial"){
            // A serial number is required, and a tracking status is required on insert or whenever
            // it is sent; its text is taken from the option list.
            if(S(row,"SeriNo")=="")throw new ArgumentException("Seri numarası girilmemiş.");if((old==null||values.ContainsKey("ServisTakipDurumu"))&&(!row.ContainsKey("ServisTakipDurumu")||row["ServisTakipDurumu"]==null))throw new ArgumentException("Malzeme servis takip durumu seçilmemiş.");if(values.ContainsKey("ServisTakipDurumu"))values["ServisTakipDurumuAciklama"]=_catalog.Mode(mode).Fields.Single(f=>f.Field=="ServisTakipDurumu").Options?.ElementAtOrDefault(I(row,"ServisTakipDurumu"))??S(row,"ServisTakipDurumuAciklama");
            // Rejects a serial number already used by another card of the same material only when
            // that card has positive stock.
            var duplicate=await Rows(tx,"SELECT TOP(1) s.Id FROM dbo.TeknikServisMalzemeler s WITH(UPDLOCK,HOLDLOCK) WHERE s.MalzemeId=@material AND s.SeriNo=@serial AND s.Id<>@id AND s.SirketKodu=@company AND (SELECT COALESCE(SUM(h.GirisCikisKodu),0) FROM dbo.BelgeDetaySeriler h JOIN dbo.BelgeDetaylari d ON d.ID=h.BelgeDetayId WHERE h.MalzemeSeriId=s.Id AND h.SirketKodu=@company AND ISNULL(h.GirisCikisKodu,0)<>0 AND ISNULL(d.GirisCikisKodu,0)<>0)>0",ct,("@company",_context.Company),("@material",I(row,"MalzemeId")),("@serial",S(row,"SeriNo")),("@id",input.Id));if(duplicate.Count>0)throw new CardRuleException("İlgili malzeme için bu seri numarası stokta mevcut.",409);
        }
        if(mode is "service"or"electric"or"contract"){
            // The form type always follows the mode: 2 for contracts, 1 for the others.
            var date=D(row,"Tarih")??throw new ArgumentException("Servis tarihi girilmemiş.");values["Tur"]=mode=="contract"?2:1;
            // The status text is derived from the chosen status code through the option list.
            if(values.ContainsKey("DurumKodu"))values["Durumu"]=_catalog.Mode(mode).Fields.Single(f=>f.Field=="DurumKodu").Options?.ElementAtOrDefault(I(row,"DurumKodu"))??S(row,"Durumu");
            // Type 1 marks warranty; for other types Ucretli is true only for type 0, and type 1
            // leaves Ucretli unchanged.
            if(values.ContainsKey("ServisTipiKodu")){int type=I(row,"ServisTipiKodu");values["ServisTipi"]=_catalog.Mode(mode).Fields.Single(f=>f.Field=="ServisTipiKodu").Options?.ElementAtOrDefault(type)??S(row,"ServisTipi");values["GarantiKapsami"]=type==1;if(type!=1)values["Ucretli"]=type==0;}
            if(mode=="service"){
                // Missing receiver or technician lists fall back to the ids stored on the form.
                var receivers=input.Receivers??new[]{I(row,"ServiseAlanId")}.Where(i=>i>0).ToArray();var technicians=input.Technicians??new[]{I(row,"TeknisyenId")}.Where(i=>i>0).ToArray();
                // A receiver is required; the technician rules depend on the status code.
                if(receivers.Length==0)throw new ArgumentException("Servise alan personel seçilmemiş.");ServiceMaintenanceRules.ValidateTechnician(I(row,"DurumKodu"),technicians.FirstOrDefault(),false);
                // The first receiver and first technician become the form's main names.
                var receiver=await Personnel(receivers[0],tx,ct);values["ServiseAlanId"]=receivers[0];values["ServiseAlan"]=S(receiver,"Adi");values["TeknisyenId"]=technicians.FirstOrDefault();values["Teknisyen"]=technicians.Length==0?"":S(await Personnel(technicians[0],tx,ct),"Adi");
                if(input.MobileUsers!=null)values["MobilKullaniciId"]=input.MobileUsers.FirstOrDefault();
                // Status 8 makes the form a request and sets the opening time once.
                if(I(row,"DurumKodu")==8){values["TalepKaydi"]=true;if(D(row,"TalepAcilisTarihi")==null)values["TalepAcilisTarihi"]=DateTime.Now;}
            } else if(mode=="electric") {
                // The electric technician is free text, but it must match a personnel name in the
                // company when set on insert or changed.
                ServiceMaintenanceRules.ValidateTechnician(I(row,"DurumKodu"),S(row,"Teknisyen")==""?0:1,true);if((old==null||values.ContainsKey("Teknisyen"))&&S(row,"Teknisyen")!="")if(await Rows(tx,"SELECT TOP(1) PersonelId FROM dbo.Personel WHERE SirketKodu=@company AND Adi=@name",ct,("@company",_context.Company),("@name",S(row,"Teknisyen"))) is [])throw new ErpAccessDeniedException();
            }
            // Consumes the standard number only when FisNo equals its preview and differs from the
            // stored number.
            var numbers=await ErpNumbering.Read(_connection,tx,new(_context.Company,_context.UserId,_context.Department,11,mode=="contract"?2:1),ct,true);var options=numbers.Where(n=>n.Mode=="standard").ToArray();var option=options.FirstOrDefault(n=>n.Preview==S(row,"FisNo"));if(option!=null&&(old==null||S(old,"FisNo")!=option.Preview))await ErpNumbering.Consume(_connection,tx,new(_context.Company,_context.UserId,_context.Department,11,mode=="contract"?2:1),option.Mode,option.Id,option.Preview,ct);
        }
        // A task needs a description.
        if(mode is "tasks"){if(string.IsNullOrWhiteSpace(S(row,"GorevAciklamasi")))throw new ArgumentException("Görev açıklaması boş olamaz.");
            // A task cannot be moved to another form.
            if(old!=null&&I(old,"TeknikServisFisId")!=I(row,"TeknikServisFisId"))throw new ArgumentException("Görevin bağlı servis kaydı değiştirilemez.");
            // Personnel names are copied from the chosen ids, or cleared when the id is 0.
            foreach(var(fieldId,fieldName)in new[]{("AtananPersonelId","AtananPersonel"),("IsiYapanPersonelId","IsiYapanPersonel")})if(values.ContainsKey(fieldId))values[fieldName]=I(row,fieldId)>0?S(await Personnel(I(row,fieldId),tx,ct),"Adi"):null;
        }
        if(mode=="period"){
            // Only easy-tracking periods are edited here; contract periods belong to their form.
            if(old!=null&&!B(old,"KolayTakip"))throw new ArgumentException("Sözleşme bakımını bağlı servis formundan düzenleyin.");
            // The serial card must be accessible, and the sequence must be 1 to 21, one per Bakim
            // column of the maintenance list.
            var plan=await Raw("serial",I(row,"MalzemeId"),tx,ct);int sequence=I(row,"SiraNo");if(sequence is< 1 or> 21)throw new ArgumentException("Bakım sırası 1–21 arasında olmalıdır.");
            // A past date on a new period needs ConfirmWarnings.
            var date=D(row,"Tarih")??throw new ArgumentException("Bakım tarihi seçilmemiş.");if(old==null&&date<DateTime.Now&&!input.ConfirmWarnings)throw new CardRuleException("Tarih önceki bir zaman seçilmiş. Devam etmek için uyarıları onaylayın.",409);
            // The sequence must not exist yet for the same serial card.
            if(old==null&&(await Rows(tx,"SELECT TOP(1) Id FROM dbo.TeknikServisBakimPeryot WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND KolayTakip=1 AND SiraNo=@sequence",ct,("@id",I(row,"MalzemeId")),("@sequence",I(row,"SiraNo")))).Count>0)throw new CardRuleException("Bu bakım sırası başka bir oturumda oluşturuldu. Listeyi yenileyin.",409);
            // Easy periods get fixed type fields and the serial card's customer; new ones start as
            // not done.
            values["KolayTakip"]=true;values["PeryotTuruKodu"]=-1;values["PeryotTuru"]="Kolay Takip";values["PeryotAdi"]="Kolay Takip";values["CariId"]=I(plan,"CariId");if(old==null)values["BakimYapildi"]=false;
        }
        // Company-owned records get the company only on insert.
        if(old==null&&mode is "serial"or"service"or"electric"or"contract"or"request")values["SirketKodu"]=_context.Company;
        int id=await Write(tx,_catalog.Mode(mode).Table,input.Id,values,ct);
        // Personnel lists are replaced per type only when sent: 1 technicians, 2 receivers, 3
        // mobile users.
        if(mode=="service")foreach(var(type,technicians) in new[]{(1,input.Technicians),(2,input.Receivers),(3,input.MobileUsers)})if(technicians!=null){
            await Execute(tx,"DELETE dbo.TeknikServisFisiPersonel WHERE TeknikServisFisId=@id AND PerTur=@type",ct,("@id",id),("@type",type));
            // Duplicate ids are written once; mobile users must exist in the context.
            foreach(int person in technicians.Distinct()){string name=type==3?_context.MobileUsers?.GetValueOrDefault(person)??throw new ErpAccessDeniedException():S(await Personnel(person,tx,ct),"Adi");await Write(tx,"TeknikServisFisiPersonel",0,new(){["TeknikServisFisId"]=id,["PerTur"]=type,["PersonelId"]=person,["PersonelAdi"]=name},ct);}
        }
        // The audit receives the record as saved, with derived values merged in.
        foreach(var item in values)row[item.Key]=item.Value;await Audit(tx,mode,id,row,old==null?"Ekle":"Düzenle",ct);await Recheck(ct);await tx.CommitAsync(ct);return new{Id=id};
    }
    /// <summary>
    /// An empty or missing policy value falls back to the given default.
    /// </summary>
    private string Setting(string key,string fallback){string value=S(_policy,key);return value.Length>0?value:fallback;}
    /// <summary>
    /// Example: field Tipi3 reads TeknikServisSeriTip3Adi and Ozellik5 reads
    /// TeknikServisSeriOzellik5Adi; other fields keep their default title.
    /// </summary>
    private string Caption(string field,string fallback)=>field switch{
        "SeriNo"=>Setting("TeknikServisSeriNo1Adi",fallback),
        "SeriNo2"=>Setting("TeknikServisSeriNo2Adi",fallback),
        "SeriNo3"=>Setting("TeknikServisSeriNo3Adi",fallback),
        _ when field.StartsWith("Tipi")=>Setting("TeknikServisSeriTip"+field[4..]+"Adi",fallback),
        _ when field.StartsWith("Ozellik")=>Setting("TeknikServisSeriOzellik"+field[7..]+"Adi",fallback),
        _=>fallback};
}
