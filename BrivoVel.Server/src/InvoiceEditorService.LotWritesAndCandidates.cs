/*
 * Writes the warehouse lot card and lot movement behind each lot-tracked invoice line,
 * fingerprints the lots a document touches, and decides whether a document type opens in the sales
 * or purchases editor. WriteLot runs inside the caller's transaction and finishes by linking the
 * line row to the lot and movement ids. StampLotVersion stores a hash of the lot cards and
 * movements on the header. The candidate methods list document ids for bulk actions, keeping only
 * documents that pass the kind-level Authorize and the per-document Scope checks.
 * MaintenanceReferences locks the rows a maintenance action depends on.
 */
using System.Data;
using System.Text.Json;
using System.Security.Cryptography;
using System.Linq.Expressions;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Incoming documents (positive Direction) create or update a lot card; other documents only
    /// load the existing card at lotId. Either way one movement row is written and its id is stored
    /// on the line.
    /// </summary>
    private async Task WriteLot(SqlConnection c, SqlTransaction t, InvoiceEditInput input, InvoiceLineInput line, int detailId, int documentId, int lotId,
        Dictionary<string, object?> material, Dictionary<string, object?> customer, Dictionary<string, object?> values, CancellationToken ct)
    {
        // Expiry and supplier lot number are written to the line only when the line carries lot
        // data.
        var detail = new Dictionary<string, object?> { ["SktTarihi"] = line.Lot?.ExpiryDate, ["TedarikciLotNo"] = line.Lot?.SupplierLotNumber ?? "" };
        if (line.Lot is not null) await Write(c, t, "BelgeDetaylari", "ID", detailId, detail, ct);
        var incoming = DocumentLotRules.Direction(input.Type) > 0;
        // With && binding tighter than ||, the lot links are cleared when the material is not
        // lot-tracked, or when the document is incoming and lot creation was not requested.
        if (!Present(material.GetValueOrDefault("LotTakibi")) || incoming && !input.CreateLots)
        {
            await Write(c,t,"BelgeDetaylari","ID",detailId,new(){["LotId"]=0,["LotHareketId"]=0,["LotYeniOlustu"]=false},ct);
            return;
        }
        var retainedMovement = await new LotDocumentGraphStore(c, t, menu.SirketNo, settings.CommandTimeoutSeconds, 3).PreservedConsignmentMovement(detailId, lotId, ct);
        var username = menu.AktifKullanici.DisplayName + " · Web App"; var shared = false; Dictionary<string, object?> lot;
        if (incoming)
        {
            string number; Dictionary<string,object?>? current;
            // An existing lot keeps its number; a card that cannot be read counts as access
            // denied.
            if (lotId > 0) { current = await LotStore.DocumentCard(c,t,lotId,menu.SirketNo,settings.CommandTimeoutSeconds,ct); number = S(current ?? throw new ErpAccessDeniedException(), "LOTNO"); }
            else
            {
                // New numbers come from the 19/1 numbering scope for this company, user and
                // department.
                var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, input.Department, 19, 1);
                var options = await ErpNumbering.Read(c, t, scope, ct, true);
                var template = options.FirstOrDefault(item => item.Mode == "standard" && !string.IsNullOrEmpty(item.Preview))
                    ?? throw new CardRuleException("Depo yönetimi lot numara şablonu (19/1) tanımlı değil.", 409);
                // The range lock holds the lot number until the transaction ends, so the occupancy
                // check and the Consume below see the same state.
                number = template.Preview; var occupied = await Rows(c,t,"SELECT ID FROM dbo.TBL_DEPO_LOTURUNYERI WITH(UPDLOCK,HOLDLOCK) WHERE FIRMA=@company AND LOTNO=@no", ct,("@company",menu.SirketNo),("@no",number));
                // A taken number throws before Consume, so the numbering scope is not consumed for
                // a number that cannot be used.
                if (occupied.Count > 0) throw new CardRuleException("Lot numarası kullanılıyor; depo lot numara şablonunu kontrol edin.",409);
                await ErpNumbering.Consume(c,t,scope,"standard",template.Id,number,ct);
            }
            // Types 10 and above get one description text and all lower types the other; a missing
            // volume is written as 0.
            lot = new() { ["LOTNO"]=number,["ANAMIKTAR"]=values["AnaMiktari"],["BIRIMMIKTARI"]=line.Quantity,["CARPAN"]=values["BrmCarpani"],["BELGENO"]=input.Number,["BELGETARIHI"]=input.Date,["FIRMA"]=menu.SirketNo,["MalzemeID"]=line.MaterialId,["URUNKODU"]=S(material,"Kodu"),["URUNADI"]=S(material,"Adi"),["CARIHESAP"]=S(customer,"Adi"),["URETIMSIPARISCARI"]=S(customer,"Adi"),["URETIMNO"]=documentId,["URETIMPARTINO"]=input.Number,["URETIMTARIHI"]=input.Date,["HACIM"]=values.GetValueOrDefault("MiktarHacimDs")??0m,["ACIKLAMA"]=input.Type>=10?"İrsaliyeden Oluşan Lot":"Faturadan Oluşan Lot" };
            // These defaults apply only to a new card. For example, a document dated 2024-03-01
            // gets an SKTDATE of 2026-03-01.
            if (lotId == 0) { foreach (var item in new[]{"BARKODBASIM","BLOKID","BOLUMID","CIKANANAMIKTAR","KATID"}) lot[item] = 0; lot["DURUM"]=1; lot["KALEMSIRANO"]=1; lot["KAPANDI"]=false; lot["TURU"]=2; lot["SKTDATE"]=input.Date.AddYears(2); lot["GIRENKULLANICI"]=username; lot["GIRENTERMINAL"]="Web App"; lot["PERSONELADI"]=username; }
            // The lot is shared when another incoming (TUR=1) movement besides the retained one
            // points at it. Only an existing lot can be shared.
            shared = lotId>0 && (await Rows(c,t,"SELECT TOP(1) ID FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@id AND TUR=1 AND ID<>@retained",ct,("@id",lotId),("@retained",retainedMovement))).Count>0;
            // A shared card is not overwritten with this line's values; the stored card is
            // reloaded so its LOTNO and CARPAN are used below.
            if (shared) { var card=await LotStore.DocumentCard(c,t,lotId,menu.SirketNo,settings.CommandTimeoutSeconds,ct); lot=card ?? throw new ErpAccessDeniedException(); }
            else lotId=await Write(c,t,"TBL_DEPO_LOTURUNYERI","ID",lotId,lot,ct);
        }
        else { var card=await LotStore.DocumentCard(c,t,lotId,menu.SirketNo,settings.CommandTimeoutSeconds,ct); lot=card ?? throw new ErpAccessDeniedException(); }
        Dictionary<string,object?> movementValues=new(){["ANAMIKTAR"]=values["AnaMiktari"],["BelgeDetayId"]=detailId,["IlgiliFisId"]=documentId,["LOTNO"]=lot["LOTNO"],["LOTURUNYERIID"]=lotId,["Modul"]=3,["TARIH"]=input.Date,["TUR"]=DocumentLotRules.Direction(input.Type),["URUNKODU"]=S(material,"Kodu"),["YUKLEMEFISTURU"]=0,["YUKLEMEID"]=0,["EKACIKLAMA"]=S(customer,"Adi")+" · "+input.Number+" · Web App"};
        // When an existing movement is kept, the two loading columns are left out of the write.
        if (retainedMovement>0) { movementValues.Remove("YUKLEMEFISTURU");movementValues.Remove("YUKLEMEID"); }
        var movementId=await Write(c,t,"TBL_DEPO_LOTHAREKET","ID",retainedMovement,movementValues,ct);
        // A shared lot's quantities are rebuilt from all of its incoming movements. For example,
        // movements of 40 and 80 with CARPAN 12 give ANAMIKTAR 120 and BIRIMMIKTARI 10. Both
        // values are checked against the column scales before writing, and a CARPAN of zero or
        // less is rejected.
        if (shared) { var sums=await Rows(c,t,"SELECT SUM(ANAMIKTAR) Amount FROM dbo.TBL_DEPO_LOTHAREKET WHERE LOTURUNYERIID=@id AND TUR=1",ct,("@id",lotId));var total=N(sums.Single(),"Amount");var factor=N(lot,"CARPAN");if(factor<=0)throw new CardRuleException("Paylaşılan giriş lotunun birim çarpanı geçersiz.",409);var schema=SqlDecimalPrecision.Checker(await Rows(c,t,"SELECT name,scale FROM sys.columns WHERE object_id=OBJECT_ID('dbo.TBL_DEPO_LOTURUNYERI')",ct));schema(total,"ANAMIKTAR");schema(total/factor,"BIRIMMIKTARI");await Write(c,t,"TBL_DEPO_LOTURUNYERI","ID",lotId,new(){["ANAMIKTAR"]=total,["BIRIMMIKTARI"]=total/factor},ct); }
        // LotYeniOlustu is true for every incoming line, including one that reuses an existing
        // lot.
        await Write(c,t,"BelgeDetaylari","ID",detailId,new(){["LotId"]=lotId,["LotHareketId"]=movementId,["LotYeniOlustu"]=incoming},ct);
    }
    /// <summary>
    /// The fingerprint changes when any card field or any movement of the line lots changes.
    /// </summary>
    private async Task StampLotVersion(SqlConnection c,SqlTransaction? t,Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,CancellationToken ct)
    {
        // Lot ids are made distinct and sorted so the same lots always give the same snapshot
        // order and hash.
        var ids=lines.Select(l=>(int)N(l,"LotId")).Where(id=>id>0).Distinct().Order().ToArray();
        // A document with no lots carries no fingerprint.
        if(ids.Length==0){header.Remove("WebLotFingerprint");return;}
        // Row locks are taken only when running inside a transaction.
        var snapshot=new List<object>(); var hint=t is null?"":" WITH(UPDLOCK,HOLDLOCK)";
        foreach(var id in ids)
        {
            var card=await LotStore.DocumentCard(c,t,id,menu.SirketNo,settings.CommandTimeoutSeconds,ct);
            var movements=await Rows(c,t,"SELECT * FROM dbo.TBL_DEPO_LOTHAREKET"+hint+" WHERE LOTURUNYERIID=@id ORDER BY ID",ct,("@id",id));
            snapshot.Add(new { LotId=id,Card=card,Movements=movements });
        }
        header["WebLotFingerprint"]=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot)));
    }
    /// <summary>
    /// Values pass through InvoiceEfPrecision.Prepare for the table before being written.
    /// </summary>
    private Task<int> WriteSourceEntity(SqlConnection c,SqlTransaction? t,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)=>Write(c,t,table,key,id,InvoiceEfPrecision.Prepare(table,values),ct);
    private Task<string> InvoiceKind(int type,CancellationToken ct)=>InvoiceKind(menu,settings.CommandTimeoutSeconds,type,ct);
    /// <summary>
    /// Types 3 and 6 follow company settings read over the system connection. Type 3 is purchases
    /// only when its setting is set, and type 6 is sales only when its setting is set. Every other
    /// type follows InvoiceDocumentTypes.Sales.
    /// </summary>
    internal static async Task<string> InvoiceKind(FormMenu menu,int timeout,int type,CancellationToken ct)
    {
        if(type is 3 or 6)
        {
            using var connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);
            var rows=await SqlRowReader.Read(connection,null,"SELECT SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM dbo.Sirketler WHERE ID=@id",timeout,ct,("@id",menu.AktifSirket.Id));
            var settings=rows.Single();return(type==3?Present(settings.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun")):!Present(settings.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun")))?"purchases":"sales";
        }
        return InvoiceDocumentTypes.Sales(type)?"sales":"purchases";
    }
    /// <summary>
    /// Lists documents of the listed types that have at least one line with a project.
    /// </summary>
    internal async Task<object> ProjectCandidates(string kind,CancellationToken ct)
    {
        await AuthorizeContext(kind,"first-project",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var rows=await Rows(c,null,"SELECT BelgeId id,Turu FROM dbo.Belgeler b WHERE SirketKodu=@company AND Turu IN(1,2,3,4,6,7,8,9) AND EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d WHERE d.BelgeId=b.BelgeId AND d.ProjeId IS NOT NULL) ORDER BY BelgeId",ct,("@company",menu.SirketNo));
        var allowed=new List<object>();Dictionary<int,string>modes=[];Dictionary<string,bool>access=[];
        foreach(var row in rows)
        {
            var type=(int)N(row,"Turu");
            // The kind is cached per type and the authorization result per kind, so each type's
            // settings lookup and each kind's Authorize run once per call.
            if(!modes.TryGetValue(type,out var rowKind)){rowKind=await InvoiceKind(type,ct);modes[type]=rowKind;}
            if(!access.TryGetValue(rowKind,out var allowedInvoice))
            {try{await Authorize(rowKind,true,ct);allowedInvoice=true;}catch(ErpAccessDeniedException){allowedInvoice=false;}access[rowKind]=allowedInvoice;}
            if(!allowedInvoice)continue;
            // Documents that fail the per-document Scope check are skipped without error.
            try{await Scope(rowKind,(int)N(row,"id"),ct);allowed.Add(new{Id=(int)N(row,"id"),Kind=rowKind});}catch(ErpAccessDeniedException){}
        }
        return new{Candidates=allowed};
    }
    internal async Task<object> ContextCandidates(string kind,string action,CancellationToken ct)
    {
        // Only the two bulk payment actions are accepted, and only for sales, which is checked
        // after AuthorizeContext.
        if(action is not ("payment-all" or "payment-empty-all") )throw new ArgumentException("Toplu işlem geçersiz.");
        await AuthorizeContext(kind,action,ct); if(kind!="sales")throw new ArgumentException("Toplu ödeme güncelleme satış rehberindedir.");
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Candidates are type 8 documents with no payment plan whose due date is missing or falls
        // on the document date.
        var rows=await Rows(c,null,"SELECT BelgeId id FROM dbo.Belgeler WHERE SirketKodu=@company AND Turu=8 AND ISNULL(OdemePlanlandi,0)=0 AND (Vade IS NULL OR CONVERT(date,Vade)=CONVERT(date,Tarih)) ORDER BY BelgeId",ct,("@company",menu.SirketNo));
        var allowed=new List<object>();foreach(var candidate in rows)try{await Scope(kind,(int)N(candidate,"id"),ct);allowed.Add(candidate);}catch(ErpAccessDeniedException){}
        return new{Candidates=allowed};
    }
    /// <summary>
    /// Each query locks its rows until the transaction ends. Results are appended in query order,
    /// and an action matching several prefixes gets several row sets.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> MaintenanceReferences(SqlConnection c,SqlTransaction t,int id,string action,CancellationToken ct)
    {
        var references=new List<Dictionary<string,object?>>();
        if(action=="first-project") references.AddRange(await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu>=10 ORDER BY ID",ct,("@id",id)));
        if(action.StartsWith("payment",StringComparison.Ordinal)||action.StartsWith("vat",StringComparison.Ordinal)) {references.AddRange(await Rows(c,t,"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10) ORDER BY MalzemeId",ct,("@id",id)));references.AddRange(await Rows(c,t,"SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId IN(SELECT CariId FROM dbo.Belgeler WHERE BelgeId=@id) ORDER BY CariId",ct,("@id",id)));}
        if(action=="electronic-check")references.AddRange(await Rows(c,t,"SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId IN(SELECT CariId FROM dbo.Belgeler WHERE BelgeId=@id) ORDER BY CariId",ct,("@id",id)));
        // Payment types of the company, and those used on the document's lines, are locked
        // together with the payment movements.
        if(action.StartsWith("payment",StringComparison.Ordinal)){references.AddRange(await Rows(c,t,"SELECT * FROM dbo.OdemeTipleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company OR ID IN(SELECT OdemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND Turu<10) ORDER BY ID",ct,("@company",menu.SirketNo),("@id",id)));references.AddRange(await PaymentMovementRows(c,t,id,ct));}
        return references;
    }
    /// <summary>
    /// Payment movements are found through customer movements whose HareketModul is 3 and whose
    /// HareketBelgeId is this document.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> PaymentMovementRows(SqlConnection c,SqlTransaction? t,int id,CancellationToken ct)=>Rows(c,t,"SELECT * FROM dbo.OdemeHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CariHareketId IN(SELECT ID FROM dbo.CariHareketleri WHERE HareketBelgeId=@id AND HareketModul=3) ORDER BY ID",ct,("@id",id));
    private static bool MaintenanceAction(string action)=>action is "electronic-check" or "convert-purchase" or "payment" or "payment-empty" or "payment-all" or "payment-empty-all" or "convert-return" or "convert-service" or "vat" or "vat-selected" or "merge";
    /// <summary>
    /// Some actions belong to both this set and MaintenanceAction, such as payment-all and the
    /// convert actions.
    /// </summary>
    private static bool BulkContextAction(string action)=>action is "post" or "post-selected" or "first-project" or "line-count" or "payment-all" or "payment-empty-all" or "convert-purchase" or "convert-return" or "convert-service" or "vat-selected";
}
