/*
 * Validates and carries out whole-order actions (delete, cancel, restore) and list-command
 * previews against SQL Server, and checks edited order lines against the stored ones. Preview and
 * Apply share one path: each opens a Serializable transaction, loads the graph with LoadGraph and
 * runs ValidateAction. Preview returns a Version string, and Apply later requires that same string
 * through DemandVersion before it writes anything. Both set the shared mobileApprovalWorkflow
 * field and call verifySource before committing. Apply can also run inside a caller's transaction,
 * and then it neither commits nor rolls back.
 */
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class OrderSaveStore
{
    /// <summary>
    /// Checks an edit request line by line against the stored lines in graph, and sends every
    /// changed or removed stored line through LineReferences.
    /// </summary>
    private async Task ValidateEditLines(SqlTransaction t, OrderGraph graph, OrderSaveInput input, CancellationToken ct)
    {
        // Keys the stored lines by ID, so a duplicate ID in graph.Lines makes ToDictionary throw.
        var previous = graph.Lines.ToDictionary(l=>(int)N(l,"ID"));
        // Removed lines are the stored IDs missing from the input. For example, stored 3,5,7 with
        // input keeping 5 gives [3,7], so RemovedLineIds must hold exactly 3 and 7 in any order. A
        // null list counts as empty, and a duplicate entry breaks the match.
        var removed = previous.Keys.Where(id=>!input.Lines.Any(l=>l.Id==id)).Order().ToArray();
        if(!removed.SequenceEqual((input.RemovedLineIds??[]).Order()))throw new ArgumentException("Silinen kalem listesi kayıtlı kalem farkıyla uyuşmuyor.");
        // Only positive Ids refer to stored lines; lines with other Ids are not checked in this
        // loop.
        foreach(var line in input.Lines.Where(l=>l.Id>0))
        {
            // A positive Id that is not among this order's stored lines is refused as access
            // denied, not as a validation error.
            if(!previous.TryGetValue(line.Id,out var old))throw new ErpAccessDeniedException();
            if(line.Quantity<N(old,"GerceklesenMiktar"))throw new ArgumentException("Sipariş miktarı sevk edilen miktardan az olamaz.");
            if(line.MaterialId!=N(old,"MalzemeId")||line.UnitSequence!=N(old,"BrmSira")||line.UnitFactor!=N(old,"BrmCarpani"))await LineReferences(t,old,ct);
            var ids=(((IReadOnlyDictionary<string,object?>)old).GetValueOrDefault("WebSerialIds") as int[])??Array.Empty<int>();
            // Because && binds tighter than ||, these are three separate triggers. A null
            // SerialIds, SerialId or ProductionSerialId skips its own comparison.
            if(line.SerialIds is not null &&!line.SerialIds.Order().SequenceEqual(ids.Order()) ||
               line.SerialId is { } serialBefore && serialBefore!=N(old,"TeknikServisMalzemeId") ||
               line.ProductionSerialId is { } productionSerialBefore && productionSerialBefore!=N(old,"MalzemeUretimSeriNoIdBaglantisi"))await LineReferences(t,old,ct);
            // A line with TeklifDetayId above zero keeps its MalzemeId; changing it gives a 409.
            if(N(old,"TeklifDetayId")>0 && line.MaterialId!=N(old,"MalzemeId"))throw new CardRuleException("Teklif bağlantılı kalemin malzemesi değiştirilemez; kalemi kaldırıp yeniden ekleyin.",409);
        }
        foreach(var old in graph.Lines.Where(l=>!input.Lines.Any(i=>i.Id==N(l,"ID"))))await LineReferences(t,old,ct);
        // Once any line has a nonzero GerceklesenMiktar, the header's CariId and AmbarId are
        // frozen.
        if(graph.Lines.Any(l=>N(l,"GerceklesenMiktar")!=0) && (input.CustomerId!=N(graph.Header,"CariId") || input.WarehouseId!=N(graph.Header,"AmbarId")))throw new CardRuleException("Sevk edilmiş siparişin cari veya ambarı değiştirilemez.",409);
    }
    /// <summary>
    /// Table and key go straight into the SQL text, so callers pass fixed names. Exactly one row
    /// must be deleted; zero rows or more than one row throws a 409, which makes Apply roll back
    /// its own transaction.
    /// </summary>
    private async Task DeleteOwned(SqlTransaction t,string table,string key,int id,CancellationToken ct)
    {using var q=new SqlCommand($"DELETE dbo.[{table}] WHERE [{key}]=@id",connection,t){CommandTimeout=timeout};q.Parameters.AddWithValue("@id",id);if(await q.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Silinecek kayıt değişti. İşlem geri alındı.",409);}
    private async Task ValidateAction(SqlTransaction t,OrderGraph graph,string action,CancellationToken ct)
    {
        if(action is not ("delete" or "cancel" or "restore"))throw new ArgumentException("Sipariş işlemi geçersiz.");
        // Every action checks LockedDate on Tarih. A missing Tarih throws ArgumentException, which
        // Preview does not catch, so Preview then fails instead of listing an issue.
        if(action=="delete")await ValidateEditable(t,graph,false,ct,true);var h=graph.Header;await LockedDate(t,(DateTime)(h.GetValueOrDefault("Tarih")?? throw new ArgumentException("Sipariş tarihi eksik.")),ct);
        // GerceklesmeDurumu 1 or 2 blocks all three actions.
        var status=N(h,"GerceklesmeDurumu");if(status is 1 or 2)throw new CardRuleException("Sipariş sevk edilmiş/faturalanmış; bu işlem yapılamaz.",409);
        // Durumu must be 0 to cancel and 1 to restore, which matches the values Apply writes for
        // those actions.
        if(action=="cancel" && N(h,"Durumu")!=0 || action=="restore" && N(h,"Durumu")!=1)throw new CardRuleException("Sipariş zaten bu durumda veya durumu bu işleme uygun değil.",409);
        if(action=="delete" && Present(h.GetValueOrDefault("Birlestirilmis")))throw new CardRuleException("Birleştirilmiş sipariş bağımsız değiştirilemez.",409);
        // Delete checks loading and per-line references; cancel and restore only run Unshipped on
        // each line.
        if(action=="delete")
        {
            await LoadingReferences(t,(int)N(h,"SiparisId"),ct);
            foreach(var line in graph.Lines)await LineReferences(t,line,ct);
        }
        else foreach(var line in graph.Lines)await Unshipped(t,line,ct);
        // The predicate matches only four dbo table/column pairs, among them the detail and
        // document tables that Apply deletes itself.
        if(action=="delete")await SqlRecordReferenceGuard.DemandNone(
            connection,t,timeout,"Siparisler","SiparisId",(int)N(h,"SiparisId"),
            ["SiparisId", "BirlestirilmisSiparisId"],
            (schema,table,column)=>schema=="dbo"&&((table=="Siparisler"&&column=="SiparisId")
                ||(table=="SiparisDetaylari"&&column=="SiparisId")
                ||(table=="BelgeDetaylari"&&column=="SiparisId")
                ||(table=="SiparisDokuman"&&column=="BelgeId")),
            ct);
        // Each document row is checked on its own, with a predicate that matches nothing.
        if(action=="delete")foreach(var d in graph.Documents)await SqlRecordReferenceGuard.DemandNone(connection,t,timeout,"SiparisDokuman","Id",(int)N(d,"Id"),["SiparisDokumanId"],(_,_,_)=>false,ct);
        // Any enabled user trigger on the four order tables blocks delete, and TOP(1) is enough to
        // detect one.
        if(action=="delete" && (await Rows(t,"SELECT TOP(1) name FROM sys.triggers WHERE parent_id IN(OBJECT_ID('dbo.Siparisler'),OBJECT_ID('dbo.SiparisDetaylari'),OBJECT_ID('dbo.SiparisDokuman'),OBJECT_ID('dbo.TeklifDetaylari')) AND is_disabled=0 AND is_ms_shipped=0",ct)).Count>0)throw new CardRuleException("Sipariş tablolarında özel tetikleyici var. Özel tetikleyicinin etkileri doğrulanmadan silme yapılamaz.",409);
    }
    internal async Task<object> Preview(string kind,int id,string action,CancellationToken ct,bool rejectApproval=false){
        mobileApprovalWorkflow=rejectApproval;
        var t=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try{
            var graph=await LoadGraph(t,kind,id,ct);
            var issues=new List<string>();
            // ValidateAction stops at the first failure, so Issues holds at most one message.
            // Exceptions other than CardRuleException propagate, and the transaction is disposed
            // without a commit.
            try{await ValidateAction(t,graph,action,ct);}catch(CardRuleException ex){issues.Add(ex.Message);}
            var result=new{Version=Version(graph),No=S(graph.Header,"No"),Action=action,Allowed=issues.Count==0,Issues=issues,LineCount=graph.Lines.Count,DocumentCount=graph.Documents.Count};
            // Commits even though nothing was written; verifySource runs first.
            verifySource();await t.CommitAsync(ct);return result;
        }finally{t?.Dispose();}
    }
    internal async Task<object> Apply(string kind,int id,string action,OrderActionInput input,CancellationToken ct,Func<Task>? reauthorize=null,bool rejectApproval=false,SqlTransaction? externalTransaction=null)
    {
        // A caller must send the confirmation and the Version taken from Preview.
        if(!input.Confirmed||string.IsNullOrEmpty(input.Version))throw new ArgumentException("Güncel önizleme ve açık işlem onayı gereklidir.");
        mobileApprovalWorkflow=rejectApproval;
        // The reject-approval path is limited to cancel. The user also needs one of two options to
        // be true, chosen by kind: "purchases" uses the first key of each pair, and any other kind
        // uses the sales keys.
        if(rejectApproval && (action!="cancel" || context.UserOptions.GetValueOrDefault(kind=="purchases"?"YetkiSatinalmaOnay":"YetkiSatisOnay") is not true && context.UserOptions.GetValueOrDefault(kind=="purchases"?"VerilenSiparisOnayYetkisi":"AlinanSiparisOnayYetkisi") is not true))throw new ErpAccessDeniedException();
        var owns=externalTransaction is null;
        var ownedTransaction=owns?(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct):null;
        var t=externalTransaction??ownedTransaction!;
        try{
            // The version is compared before validation, so any change since Preview fails first,
            // before any rule check.
            schemas.Clear();var graph=await LoadGraph(t,kind,id,ct);DemandVersion(graph,input.Version);await ValidateAction(t,graph,action,ct);
            Dictionary<string,object?>? customer;
            if(action=="delete")
            {
                // ApplyQuote runs with null before any row is deleted.
                await ApplyQuote(t,graph,null,ct);
                foreach(var d in graph.Documents)await DeleteOwned(t,"SiparisDokuman","Id",(int)N(d,"Id"),ct);
                // Children go before parents: documents first, then each line after its serials
                // are removed, and the header last.
                foreach(var line in graph.Lines){await RemoveOrderSerials(t,line,ct);await DeleteOwned(t,"SiparisDetaylari","ID",(int)N(line,"ID"),ct);}await DeleteOwned(t,"Siparisler","SiparisId",id,ct);
            }else
            {
                var values=new Dictionary<string,object?>{["Durumu"]=action=="cancel"?1:0,["DuzeltenKullaniciId"]=context.UserId,["DuzeltenKullaniciAdiSoyadi"]=context.UserName + " · Web App",["DuzeltmeZamani"]=DateTime.Now};
                if(rejectApproval){values["Onaylandi"]=false;values["Onaylayan"]=context.UserName + " · Web App";values["OnayTarihi"]=DateTime.Now;}
                // A sales order with GerceklesmeDurumu 0 has its control flag and time cleared.
                if(kind=="sales" && N(graph.Header,"GerceklesmeDurumu")==0){values["SiparisKontroluYapildi"]=false;values["SiparisKontrolZamani"]=null;}
                await Write(t,"Siparisler","SiparisId",values,ct,false,id);
            // Cancel sets GirisCikisKodu to 0. Restore sets it to -1 when the kind's document Type
            // is 2 and to 1 otherwise.
            foreach(var line in graph.Lines)await Write(t,"SiparisDetaylari","ID",new Dictionary<string,object?>{["GirisCikisKodu"]=action=="cancel"?0:(OrderDocumentTypes.Get(kind).Type==2?-1:1)},ct,true,(int)N(line,"ID"));
            }
            var title=action=="delete"?"Sildi":action=="cancel"?"İptal Etti":"İptalden Geri Aldı";
            // The customer is read only for delete, to build the log text.
            customer=action=="delete"?(await Rows(t,"SELECT Kodu,Adi FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(graph.Header,"CariId")),("@company",context.Company))).FirstOrDefault():null;
            var documentNo=action=="delete"?ErpBusinessLog.Document(graph.Header["Tarih"],graph.Header["No"],"Sipariş",N(graph.Header,"GenelToplam"),ErpBusinessLog.RecordName(customer?["Kodu"],customer?["Adi"]),null,null,graph.Header["Aciklama"],"TL"):"Web App · Sipariş No: "+S(graph.Header,"No");
            // OncekiHaliHtml is built from the graph loaded before the changes, so it shows the
            // prior state.
            await Write(t,"Log","Id",new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · Sipariş "+title,["Details"]=documentNo,["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=context.UserName + " · Web App",["SirketKodu"]=context.Company,["ModuleNo"]=3,["ProgramNo"]=2,["KayitId"]=id,["Silme"]=action=="delete",["Ekleme"]=false,["Degistirme"]=action!="delete",["OncekiHaliHtml"]=RecordAuditHtml.Create("Sipariş",graph.Header,graph.Lines,context.Company,context.UserName + " · Web App")},ct,false,0);
            verifySource();
            // reauthorize runs after all writes but before the commit; if it throws, the catch
            // rolls back an owned transaction.
            if(reauthorize is not null)await reauthorize();
            // With an external transaction, committing is left to the caller.
            if(owns)await t.CommitAsync(ct);return new{Saved=true,Id=id};
        }catch{if(owns){await Rollback(t);}throw;}
        finally{ownedTransaction?.Dispose();}
    }
    /// <summary>
    /// UPDLOCK and HOLDLOCK keep the warning rows stable until the transaction ends.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> CommandWarnings(SqlTransaction t,int id,CancellationToken ct)
        => await Rows(t,"SELECT * FROM dbo.SiparisUyarilari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id ORDER BY Id",ct,("@id",id));
    /// <summary>
    /// The warnings are folded into the version, so a change in the warnings alone also changes the
    /// version.
    /// </summary>
    private string CommandVersion(OrderGraph graph,List<Dictionary<string,object?>> warnings)
        => AccountingVoucherStore.Version(new{Version=Version(graph),Warnings=warnings});
    /// <summary>
    /// check-documents returns the order's BelgeDetaylari rows, while sales approve and unapprove
    /// return warnings. Every other combination returns an empty list.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> CommandDependencies(SqlTransaction t,string kind,int id,string action,CancellationToken ct)
        => action=="check-documents"?await Rows(t,"SELECT b.* FROM dbo.BelgeDetaylari b WITH(UPDLOCK,HOLDLOCK) JOIN dbo.SiparisDetaylari d ON d.ID=b.SiparisId WHERE d.SiparisId=@id ORDER BY b.ID",ct,("@id",id)):kind=="sales"&&action is "approve" or "unapprove"?await CommandWarnings(t,id,ct):new List<Dictionary<string,object?>>();
    private async Task ValidateListCommand(SqlTransaction t,OrderGraph graph,string action,CancellationToken ct)
    {
        if(OrderListCommandRules.Admin(action)&&!context.Admin)throw new ErpAccessDeniedException();
        var delivered=await Rows(t,"SELECT TOP(1) b.ID FROM dbo.BelgeDetaylari b WITH(UPDLOCK,HOLDLOCK) JOIN dbo.SiparisDetaylari d ON d.ID=b.SiparisId WHERE d.SiparisId=@id AND b.SirketKodu=@company",ct,("@id",(int)N(graph.Header,"SiparisId")),("@company",context.Company));
        // Rule failures from OrderListCommandRules come back as 409 CardRuleException instead of
        // ArgumentException.
        try{OrderListCommandRules.Validate(action,(int)N(graph.Header,"GerceklesmeDurumu"),delivered.Count>0,context.Admin);}
        catch(ArgumentException ex){throw new CardRuleException(ex.Message,409);}
        // check-status and check-documents skip the LockedDate check.
        if(action is not("check-status"or"check-documents"))await LockedDate(t,(DateTime)(graph.Header.GetValueOrDefault("Tarih")?? throw new CardRuleException("Sipariş tarihi eksik.",409)),ct);
    }
    internal async Task<object> ListCommandPreview(string kind,int id,string action,CancellationToken ct)
    {
        // Title is called before the transaction opens, and its result is discarded here.
        OrderListCommandRules.Title(action);var t=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try{
            var graph=await LoadGraph(t,kind,id,ct);await ValidateListCommand(t,graph,action,ct);var warnings=await CommandDependencies(t,kind,id,action,ct);var lines=new List<object>();
            // Only "descriptions" fills Lines. SingleOrDefault throws if more than one material
            // row matches a line.
            if(action=="descriptions")foreach(var line in graph.Lines){var material=(await Rows(t,"SELECT Kodu,Adi FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",(int)N(line,"MalzemeId")),("@company",context.Company))).SingleOrDefault();lines.Add(new{Id=(int)N(line,"ID"),MaterialCode=material?["Kodu"],MaterialExplanation=material?["Adi"],Quantity=line.GetValueOrDefault("Miktar"),Unit=S(line,"Brm"),Description=S(line,"Aciklama"),DetailDescription=S(line,"DetayAciklama")});}
            // A warning counts as remaining unless UyariOnaylandi is exactly true, so rows that
            // lack the column also count.
            var result=new{Version=CommandVersion(graph,warnings),No=S(graph.Header,"No"),Title=OrderListCommandRules.Title(action),DefaultNo=S(graph.Header,"Aciklama"),Lines=lines,RemainingWarnings=warnings.Count(w=>w.GetValueOrDefault("UyariOnaylandi") is not true)};
            verifySource();await t.CommitAsync(ct);return result;
        }finally{t?.Dispose();}
    }
}
