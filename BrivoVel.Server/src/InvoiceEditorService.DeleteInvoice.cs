/*
 * Deletes a sales or purchase invoice inside one serializable transaction and refuses the delete
 * whenever any row outside the invoice still points at it. DeleteInvoice checks the caller's
 * permission, compares the preview version token and re-reads the invoice state. It then runs the
 * validators, unwinds contract, party, settlement, dispatch, lot and serial links, and deletes
 * payment plans, customer movements, detail lines and the header in that order, checking each
 * count against the state. It writes an audit log, re-authorizes and re-validates before
 * committing. ValidateInvoiceDeletionReferences finds references both through declared foreign
 * keys and through columns whose names look like invoice links. DispatchStockDecrease runs the
 * stock check for dispatch lines by building a synthetic invoice input.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// These expose the captured menu, identity service and database settings under underscore
    /// names for the members below.
    /// </summary>
    private FormMenu _menu=>menu;private ErpIdentityService _identity=>identities;private ErpDatabaseSettings _settings=>settings;
    private static string InvoiceOwnedRows(string table)=>table switch
    {
        "Belgeler" => "BelgeId=@id AND SirketKodu=@company",
        "BelgeDetaylari" => "BelgeId=@id AND Turu<10 AND SirketKodu=@company",
        "CariHareketleri" => "HareketBelgeId=@id AND HareketModul=3 AND SirketKodu=@company",
        "OdemeHareketleri" => "BelgeId=@id AND ModulNo=3 AND SirketKodu=@company",
        _ => throw new InvalidOperationException("Unknown invoice owner")
    };

    /// <summary>
    /// Throws a 409 CardRuleException naming the first table found with a row that references the
    /// invoice's owned rows. It runs two passes: declared foreign keys, then unconstrained columns
    /// matched by name. With customerEntriesOnly set, it checks only references rooted in customer
    /// or payment movements.
    /// </summary>
    private async Task ValidateInvoiceDeletionReferences(SqlConnection c,SqlTransaction? t,InvoiceCancellationState state,CancellationToken ct,bool customerEntriesOnly=false)
    {
        // Returns one row per foreign-key column, so a composite key yields several rows that
        // share ConstraintId and are grouped below.
        var refs=await Rows(c,t,
@"SELECT fk.constraint_object_id ConstraintId,s.name [Schema],tb.name [Table],cl.name [Field],rt.name RootTable,rc.name RootField
          FROM sys.foreign_key_columns fk JOIN sys.tables tb ON tb.object_id=fk.parent_object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id
          JOIN sys.columns cl ON cl.object_id=tb.object_id AND cl.column_id=fk.parent_column_id
          JOIN sys.tables rt ON rt.object_id=fk.referenced_object_id
          JOIN sys.columns rc ON rc.object_id=rt.object_id AND rc.column_id=fk.referenced_column_id
          WHERE fk.referenced_object_id IN(OBJECT_ID('dbo.Belgeler'),OBJECT_ID('dbo.BelgeDetaylari'),OBJECT_ID('dbo.CariHareketleri'),OBJECT_ID('dbo.OdemeHareketleri'))",ct);
        foreach(var group in refs.Where(r=>!customerEntriesOnly||S(r,"RootTable") is "CariHareketleri" or "OdemeHareketleri").GroupBy(row=>N(row,"ConstraintId")))
        {
            var first=group.First();
            var schema=S(first,"Schema");
            var table=S(first,"Table");
            var root=S(first,"RootTable");
            // A single-column FaturaId link from dbo.MalzemeFisleri to the header is never treated
            // as blocking.
            if(root=="Belgeler"&&schema=="dbo"&&table=="MalzemeFisleri"&&group.Count()==1&&S(first,"Field")=="FaturaId")
                continue;
            // Detail-line references that LotDocumentGraphStore reports as its own are skipped,
            // but only when every column of the key targets ID. Those rows belong to the lot graph
            // that DeleteInvoice later deletes.
            if(root=="BelgeDetaylari"&&group.All(r=>LotDocumentGraphStore.OwnReference(S(r,"Schema"),S(r,"Table"),S(r,"Field"))&&S(r,"RootField")=="ID"))continue;
            // Serial rows linked by BelgeId or BelgeDetayId are skipped; DeleteInvoice removes
            // them itself through DocumentSerialStore.
            if(schema=="dbo"&&table=="BelgeDetaySeriler"&&group.All(r=>(root=="Belgeler"&&S(r,"Field")=="BelgeId"&&S(r,"RootField")=="BelgeId")||(root=="BelgeDetaylari"&&S(r,"Field")=="BelgeDetayId"&&S(r,"RootField")=="ID")))continue;
            var dependent=schema=="dbo"&&table is "Belgeler" or "BelgeDetaylari" or "CariHareketleri" or "OdemeHareketleri";
            var rootKey=table=="Belgeler"?"BelgeId":"ID";
            // When the referencing table is one of the four invoice tables, it excludes rows that
            // belong to the same invoice. For example, one of the invoice's own customer movements
            // pointing at another of its own movements does not block the delete.
            var graph=dependent?$" AND child.{InvoiceSqlName(rootKey)} NOT IN(SELECT {InvoiceSqlName(rootKey)} FROM dbo.{InvoiceSqlName(table)} WHERE {InvoiceOwnedRows(table)})":"";
            if(schema=="dbo"&&state.Party is {} party)
            {
                var ids=party.Rows.Where(r=>r.Table==table).ToArray();
                // Party movement rows that the delete will remove are excluded by their ID values,
                // which are inlined as integers.
                if(ids.Length>0)graph+=" AND child.ID NOT IN("+string.Join(',',ids.Select(r=>(int)N(r.Data,r.Key)))+")";
            }
            // Joins every column of the constraint, so a composite key matches only when all of
            // its parts agree.
            var join=string.Join(" AND ",group.Select(row=>"child."+InvoiceSqlName(S(row,"Field"))+"=parent."+InvoiceSqlName(S(row,"RootField"))));
            // UPDLOCK and HOLDLOCK keep the checked ranges locked until commit, so no new
            // reference can appear between this check and the deletes.
            var sql=$"SELECT TOP(1) 1 N FROM {InvoiceSqlName(schema)}.{InvoiceSqlName(table)} child WITH(UPDLOCK,HOLDLOCK) WHERE EXISTS(SELECT 1 FROM dbo.{InvoiceSqlName(root)} parent WITH(HOLDLOCK) WHERE {InvoiceOwnedRows(root)} AND {join}){graph}";
            // All four parameters are always bound. The contract values default to 0 when the
            // state has no contract.
            var found=await Rows(c,t,sql,ct,("@id",(int)N(state.Header,"BelgeId")),("@company",_menu.SirketNo),("@contractLine",state.Contract?.Line??0),("@contract",state.Contract?.Contract??0));
            if(found.Count>0)throw new CardRuleException("Faturanın dış bağlantısı var: "+schema+"."+table+". Bağlı kayıtlar silinmedi.",409);
        }
        // Finds columns with no foreign key whose names look like invoice links and maps each name
        // to its root table and key. For example, KarsiIslemCariHareketId maps to
        // CariHareketleri.ID, and FaturaId maps to Belgeler.BelgeId.
        var references=await Rows(c,t,
@"SELECT s.name [Schema],tb.name [Table],cl.name [Field],CASE WHEN cl.name IN('BelgeId','FaturaId','FaturaBelgeId') THEN 'Belgeler' WHEN cl.name LIKE '%BelgeDetayId' OR cl.name LIKE '%FaturaDetayId' THEN 'BelgeDetaylari' WHEN cl.name IN('OdemeHareketId','OdemeHareketleriId') THEN 'OdemeHareketleri' ELSE 'CariHareketleri' END RootTable,CASE WHEN cl.name IN('BelgeId','FaturaId','FaturaBelgeId') THEN 'BelgeId' ELSE 'ID' END RootField
          FROM sys.tables tb JOIN sys.schemas s ON s.schema_id=tb.schema_id JOIN sys.columns cl ON cl.object_id=tb.object_id
          WHERE (cl.name IN('BelgeId','FaturaId','FaturaBelgeId','CariHareketId','KarsiIslemCariHareketId','CariHareketBorcId','CariHareketAlacakId','OdemeHareketId','OdemeHareketleriId') OR cl.name LIKE '%BelgeDetayId' OR cl.name LIKE '%FaturaDetayId')
          AND NOT EXISTS(SELECT 1 FROM sys.foreign_key_columns fk WHERE fk.parent_object_id=tb.object_id AND fk.parent_column_id=cl.column_id)",ct);
        foreach(var row in references.Where(r=>!customerEntriesOnly||S(r,"RootTable") is "CariHareketleri" or "OdemeHareketleri"))
        {
            var schema=S(row,"Schema");
            var table=S(row,"Table");
            var root=S(row,"RootTable");
            if(root=="Belgeler"&&schema=="dbo"&&table=="MalzemeFisleri"&&S(row,"Field")=="FaturaId")
                continue;
            if(root=="BelgeDetaylari"&&LotDocumentGraphStore.OwnReference(schema,table,S(row,"Field")))continue;
            if(schema=="dbo"&&table=="BelgeDetaySeriler"&&((root=="Belgeler"&&S(row,"Field")=="BelgeId")||(root=="BelgeDetaylari"&&S(row,"Field")=="BelgeDetayId")))continue;
            var dependent=schema=="dbo"&&table is "Belgeler" or "BelgeDetaylari" or "CariHareketleri" or "OdemeHareketleri";
            var rootKey=table=="Belgeler"?"BelgeId":"ID";
            var graph=dependent?$" AND {InvoiceSqlName(rootKey)} NOT IN(SELECT {InvoiceSqlName(rootKey)} FROM dbo.{InvoiceSqlName(table)} WHERE {InvoiceOwnedRows(table)})":"";
            // The contract line that the state names is excluded here;
            // ApplyContractInvoiceLifecycle handles its FaturaId during the delete.
            if(schema=="dbo"&&state.Contract is not null&&table=="SatisSozlesmeDetaylari"&&S(row,"Field")=="FaturaId"&&root=="Belgeler")
                graph+=" AND NOT(Id=@contractLine AND SozlesmeId=@contract)";
            if(schema=="dbo"&&state.Party is {} party)
            {
                var ids=party.Rows.Where(r=>r.Table==table).ToArray();
                if(ids.Length>0)graph+=" AND ID NOT IN("+string.Join(',',ids.Select(r=>(int)N(r.Data,r.Key)))+")";
            }
            if(schema=="dbo"&&table=="MalzemeFisleri"&&S(row,"Field")=="FaturaId"&&root=="Belgeler"&&state.NonInvoiceConsignmentHeaders.Length>0)
                graph+=" AND Id NOT IN("+string.Join(',',state.NonInvoiceConsignmentHeaders)+")";
            // Single-column variant of the same check: any row whose link column is in the set of
            // owned keys blocks the delete.
            var sql=$"SELECT TOP(1) 1 N FROM {InvoiceSqlName(schema)}.{InvoiceSqlName(table)} WITH(UPDLOCK,HOLDLOCK) WHERE {InvoiceSqlName(S(row,"Field"))} IN(SELECT {InvoiceSqlName(S(row,"RootField"))} FROM dbo.{InvoiceSqlName(root)} WITH(HOLDLOCK) WHERE {InvoiceOwnedRows(root)}){graph}";
            var found=await Rows(c,t,sql,ct,("@id",(int)N(state.Header,"BelgeId")),("@company",_menu.SirketNo),("@contractLine",state.Contract?.Line??0),("@contract",state.Contract?.Contract??0));
            if(found.Count>0)throw new CardRuleException("Faturanın dış bağlantısı var: "+schema+"."+table+". Bağlı kayıtlar silinmedi.",409);
        }
    }
    /// <summary>
    /// Returns an object with the id and Deleted=true. It throws 409 when the preview is stale, a
    /// reference remains or a delete count differs; any throw ends the transaction without a
    /// commit.
    /// </summary>
    internal async Task<object> DeleteInvoice(string kind,int id,InvoiceDeleteInput input,CancellationToken ct)
    {
        await AuthorizeInvoiceDeletion(kind,id,ct);
        // Input is rejected before any connection is opened.
        if(!input.Confirmed||string.IsNullOrWhiteSpace(input.Version))throw new ArgumentException("Güncel önizleme ve açık silme onayı gerekir.");
        await using var c=_menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps every row read below stable until commit.
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var state=await ReadCancellation(c,t,id,ct,true);
        // The version token comes from the re-read state. Any change since the preview, including
        // a change of user or company session, causes a 409.
        if(InvoiceDeleteVersion(state)!=input.Version)throw new CardRuleException("Fatura, bağlı hareketler veya kullanıcı/şirket oturumu değişti. Silme önizlemesini yeniden açın.",409);
        var customer=await ValidateInvoiceSnapshotScope(c,t,kind,state.Header,ct);
        await ValidateInvoiceDeletion(c,t,state,input.StockWarningConfirmed,ct);
        var header=state.Header;
        // The description is left out of the log when the document is flagged GizliBelge.
        var details=ErpBusinessLog.Document(header.GetValueOrDefault("Tarih"),header.GetValueOrDefault("No"),InvoicePrintRules.TypeName((int)N(header,"Turu")),N(header,"GenelToplam"),customer,cash:null,bank:null,description:header.GetValueOrDefault("GizliBelge") is true?null:header.GetValueOrDefault("Aciklama"));
        details+=ContractInvoiceAudit(state);
        if(input.StockWarningConfirmed)details+=" · Stok uyarısı onaylandı";
        await ApplyContractInvoiceLifecycle(c,t,state,"delete",ct);
        if(state.Party is {} movementParty)
        {
            // Single() throws unless the party state holds exactly one account.
            var accountRow=movementParty.Accounts.Single();
            // Bank accounts are logged by HesapKodu and HesapAdi; personnel accounts are logged by
            // Kodu and Adi.
            var accountName=ErpBusinessLog.RecordName(accountRow.GetValueOrDefault(movementParty.Kind=="bank"?"HesapKodu":"Kodu"),accountRow.GetValueOrDefault(movementParty.Kind=="bank"?"HesapAdi":"Adi"));
            details+=" · "+ErpBusinessLog.Fields((movementParty.Kind=="bank"?"Banka Hesabı":"Personel",accountName));
        }
        if(state.Party is {} deletedParty)
        {
            var store=await PartyStore(c,t,kind,ct);
            await store.Remove(header,deletedParty,_menu.AktifKullanici.Id,_menu.AktifKullanici.DisplayName,ct,"silinirken");
        }
        await RemoveCancellationSettlement(c,t,kind,state,ct);
        // The returned lines drive the lot, serial and source-link cleanup and set the expected
        // detail-line count.
        var removedLines=await PrepareInvoiceDeleteDispatches(c,t,state,input.DeleteDispatches,ct);
        await new LotDocumentGraphStore(c,t,_menu.SirketNo,_settings.CommandTimeoutSeconds,3).Delete(removedLines,ct,preserveCards:false);
        var serialStore=new DocumentSerialStore(c,t,_settings.CommandTimeoutSeconds,_menu.SirketNo);
        foreach(var line in removedLines)await serialStore.Remove(line,[],ct);
        // Children are deleted before their parents. Each expected count comes from the state read
        // earlier; for example, 2 plans read but 3 deleted throws and nothing is committed.
        foreach(var (table,count) in new[]{("OdemeHareketleri",state.Plans.Count),("CariHareketleri",state.Movements.Count),("BelgeDetaylari",removedLines.Count),("Belgeler",1)})
        {
            // Dispatch headers are removed just before the invoice header, and only when the
            // caller asked for them.
            if(table=="Belgeler"&&input.DeleteDispatches)await DeleteOwnedDispatchHeaders(c,t,state,ct);
            var key = table == "Belgeler"
                ? "BelgeId"
                : "ID";
            // OUTPUT into a table variable lets the count of deleted keys be read back as a single
            // scalar.
            await using var cmd=Command(c,t,$"DECLARE @deleted TABLE(Id int); DELETE dbo.{InvoiceSqlName(table)} OUTPUT DELETED.[{key}] INTO @deleted WHERE {InvoiceOwnedRows(table)}; SELECT COUNT(*) FROM @deleted;");
            cmd.Parameters.AddWithValue("@id",id);
            cmd.Parameters.AddWithValue("@company",_menu.SirketNo);
            var affected=await cmd.ExecuteScalarAsync(ct);if(Convert.ToInt32(affected)!=count)throw new CardRuleException("Silinecek kayıtlar değişti. İşlem geri alındı.",409);
        }
        var customers=await _identity.CustomersAsync(_menu.AktifKullanici,_menu.SirketNo,ct,Program(kind));
        await new InvoiceSourceLinkStore(c,t,_settings.CommandTimeoutSeconds,_menu.SirketNo,customers,_menu.AktifKullanici.Id,_menu.AktifKullanici.DisplayName).Update(removedLines,id,InvoiceSourceLinkKind.Order,ct,deleting:true);
        var actor=_menu.AktifKullanici.DisplayName+" · Web App";
        // The log row keeps an HTML snapshot of the header and lines taken before the delete.
        await Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · Fatura sildi",["Details"]="Web App · Fatura sildi · "+details+" · ID: "+id,["KullaniciId"]=_menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=actor,["ModuleNo"]=3,["ProgramNo"]=0,["KayitId"]=id,["SirketKodu"]=_menu.SirketNo,["Silme"]=true,["Ekleme"]=false,["Degistirme"]=false,["OncekiHaliHtml"]=RecordAuditHtml.Create("Fatura silme öncesi",header,state.Lines,_menu.SirketNo,actor)},ct);
        // Permission, scope and contract rules are checked again on the same transaction after all
        // changes, this time with the invoice type, so a change made during the delete still
        // blocks the commit.
        await AuthorizeInvoiceDeletion(kind,id,ct,c,t,(int)N(state.Header,"Turu"));
        await ValidateInvoiceSnapshotScope(c,t,kind,state.Header,ct);
        await ReauthorizeContractInvoiceLifecycle(c,t,state,"delete",ct);InvoiceLifecycleSourceRules.Verify();
        await t.CommitAsync(ct);
        return new{Id=id,Deleted=true};
    }
    /// <summary>
    /// Locks each distinct material row and the header's depot row, and throws
    /// ErpAccessDeniedException if either is missing for the company. It then runs ValidateStock on
    /// a synthetic sales input built from the dispatch lines. That input uses the header date if it
    /// is in the future, and the current time otherwise.
    /// </summary>
    private async Task DispatchStockDecrease(SqlConnection c,SqlTransaction t,Dictionary<string,object?> h,List<Dictionary<string,object?>> lines,bool confirmed,CancellationToken ct)
    { var materials=new Dictionary<int,Dictionary<string,object?>>();foreach(var id in lines.Select(l=>(int)N(l,"MalzemeId")).Distinct())materials[id]=(await Rows(c,t,"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",_menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();var depots=await Rows(c,t,"SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",(int)N(h,"AmbarId")),("@company",_menu.SirketNo));var depot=depots.SingleOrDefault()??throw new ErpAccessDeniedException();var date=h.GetValueOrDefault("Tarih") is DateTime d&&d>DateTime.Now?d:DateTime.Now;var invoice=new InvoiceEditInput("sales",0,"",8,S(h,"No"),date,(int)N(h,"CariId"),S(h,"BolumKodu"),(int)N(h,"AmbarId"),0,date,"","","","","",0,false,lines.Select(l=>new InvoiceLineInput(0,(int)N(l,"MalzemeId"),S(l,"Brm"),N(l,"Miktar"),N(l,"BrmFiyati"),N(l,"KdvOran"),new decimal[6],"",(int)N(l,"BrmSira"),N(l,"BrmCarpani"))).ToArray(),null,"manual",0,false,false,false,null,false,null,confirmed,false,null,null,null,null,null,null,null,null,true,null,null,null,null,null);await ValidateStock(c,t,invoice,depot,materials,ct);}
}
