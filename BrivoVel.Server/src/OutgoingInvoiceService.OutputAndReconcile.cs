/*
 * Builds printable output for outgoing e-documents and lets users correct their sending state.
 * Output builds the print files first, then in a serializable transaction checks the document
 * version, adopts any stored signed or sent UBL, saves the electronic record and records a token
 * row in WebOutgoingOutput. For print actions, CompleteOutput takes that token and raises the
 * print counter, while matbu-preview is counted and completed at once. Reconcile checks that the
 * document, its e-invoice row and its web operation agree, then writes the chosen state to each.
 * VerifySignature and SignedXml check and return the stored signed UBL.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class OutgoingInvoiceService
{
    /// <summary>
    /// Renders a matbu preview from the stored or default layout with input.Layout applied by
    /// ApplyLayout; this method itself writes nothing to the database.
    /// </summary>
    internal async Task<byte[]> PreviewLayout(string kind, OutgoingLayoutPreviewInput input, CancellationToken ct){
        var work=await Prepare(kind,input.Document,ct,true);
        var layout=ApplyLayout(await MatbuLayout(ct),input.Layout);
        work.Snapshot["Matbu"]=true;work.Snapshot["MatbuLayout"]=layout;
        // The renderer gets the folder of the configured Erp:LegacyExecutablePath, or of the fixed
        // fallback path when that key is absent.
        work.Snapshot["LibraryDirectory"]=Path.GetDirectoryName(configuration["Erp:LegacyExecutablePath"]??@"D:\Belgeler\Visual Studio 2017\Projects\Allevik Erp\Allevik Erp\bin\Debug\Allevik Erp.exe");
        // Builder must implement IOutgoingMatbuRenderer, otherwise the call fails with status 503.
        return await((Builder as IOutgoingMatbuRenderer)??throw new CardRuleException("Matbu oluşturucu kullanılamıyor.",503)).Matbu(work.Snapshot,ct);
    }
    internal async Task<object> Output(string kind,OutgoingOutputInput input,CancellationToken ct){
        // Unknown actions are rejected before authorization or any database work.
        if(input.Action is not ("preview" or "download" or "print" or "matbu-preview" or "matbu-print"))throw new ArgumentException("Çıktı işlemi geçersiz.");
        var access=await Authorize(kind,ct);
        var work=await Prepare(kind,input.Document,ct,true);
        // Files are built before the transaction opens, and the matbu renderer is used when the
        // action starts with "matbu-".
        var files=await PrintFiles(kind,input.Document,ct,input.Action.StartsWith("matbu-",StringComparison.Ordinal));
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await EnsureOutgoingStore(c,ct);
        // Serializable isolation keeps the version check, the locked e-invoice read and the writes
        // below consistent until commit.
        using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var b=await Snapshot(c,tx,kind,work.Id,work.Asset,input.Document.Options??new OutgoingOptions(),access,ct);
        // The version read inside the transaction must equal the one from Prepare, so a document
        // edited in between gives 409 instead of a token for stale content.
        if(b.Version!=work.Version)throw new CardRuleException("Çıktı hazırlanırken belge değişti. Çıktıyı yeniden hazırlayın.",409);
        var a=await SqlRowReader.Read(c,tx,"SELECT XmlUbl,Imzalandi,GibeGonderildi FROM dbo.Efaturalar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND UUID=@uuid AND ISNULL(Silindi,0)=0",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@uuid",work.Uuid));
        byte[]? signed=null;
        // sent is true if any matching row is flagged, but the stored UBL is adopted only when
        // exactly one row matches.
        var sent=a.Any(e=>B(e,"GibeGonderildi"));
        // With one signed or sent row, the stored XML replaces the rebuilt one. For example, a
        // signed unsent row sets both Xml and signed, while a sent unsigned row replaces Xml but
        // leaves signed null.
        if(a.Count==1&&(sent||B(a[0],"Imzalandi"))){
            var stored=a[0].GetValueOrDefault("XmlUbl") as byte[]??[];
            // A signed or sent row without UBL bytes stops the output rather than falling back to
            // freshly built XML.
            if(stored.Length<=0)throw new CardRuleException("İmzalı/gönderilmiş e-belgenin UBL içeriği eksik.",409);
            var signedXml=IncomingInvoiceUbl.Decode(stored);
            ValidateUbl(work,signedXml);
            work=work with{Xml=signedXml};
            if(B(a[0],"Imzalandi"))signed=signedXml;
        }
        await SaveElectronic(c,tx,work,signed,sent,ct);
        var token=Guid.NewGuid();
        // Only matbu-preview is counted and marked complete here. Print and matbu-print stay open
        // for CompleteOutput, and preview and download leave CompletedAt null without counting.
        var completed=input.Action=="matbu-preview";
        if(completed)await OutputCounter(c,tx,work.Id,work.Asset,input.Action,ct);
        // The snapshot is read again after SaveElectronic and the counter, so SourceVersion holds
        // the version after these writes.
        var state=await Snapshot(c,tx,kind,work.Id,work.Asset,input.Document.Options??new OutgoingOptions(),access,ct);
        using var q=new Microsoft.Data.SqlClient.SqlCommand("INSERT dbo.WebOutgoingOutput(Token,SirketKodu,BelgeId,Demirbas,Earsiv,Action,SourceVersion,UserId,UserName,CreatedAt,CompletedAt) VALUES(@token,@company,@id,@asset,@archive,@action,@version,@user,@name,@now,@completed)",c,tx);
        // CreatedAt uses local time, which CompleteOutput compares against its two-hour expiry.
        q.Parameters.AddWithValue("@token",token);q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@id",work.Id);q.Parameters.AddWithValue("@asset",work.Asset);q.Parameters.AddWithValue("@archive",kind=="archive");q.Parameters.AddWithValue("@action",input.Action);q.Parameters.AddWithValue("@version",state.Version);q.Parameters.AddWithValue("@user",menu.AktifKullanici.Id);q.Parameters.AddWithValue("@name",Actor);q.Parameters.AddWithValue("@now",DateTime.Now);q.Parameters.AddWithValue("@completed",completed?DateTime.Now:DBNull.Value);await q.ExecuteNonQueryAsync(ct);await OutgoingAudit(c,tx,work.Id,"E-belge çıktı taslağı hazırlandı: "+input.Action,0,ct);await tx.CommitAsync(ct);
        // The caller gets the token needed for CompleteOutput and each file as a Base64 string.
        return new{Token=token,Number=work.Number,Files=files.Select(Convert.ToBase64String)};
    }
    internal async Task<object> CompleteOutput(string kind,OutgoingOutputCompleteInput input,CancellationToken ct){
        var access=await Authorize(kind,ct);
        if(Demo)throw new CardRuleException("Örnek ortamda çıktı kaydı değiştirilemez.",409);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await EnsureOutgoingStore(c,ct);using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // The token must also match the company, the current user and the archive flag. A token
        // from another user or kind finds no row and ends in access denied.
        var list=await SqlRowReader.Read(c,tx,"SELECT * FROM dbo.WebOutgoingOutput WITH(UPDLOCK,HOLDLOCK) WHERE Token=@token AND SirketKodu=@company AND UserId=@user AND Earsiv=@archive",settings.CommandTimeoutSeconds,ct,("@token",input.Token),("@company",menu.SirketNo),("@user",menu.AktifKullanici.Id),("@archive",kind=="archive"));
        var job=list.SingleOrDefault()??throw new ErpAccessDeniedException();
        // Completion is idempotent, so a second call commits and reports AlreadyCompleted without
        // counting again.
        if(job.GetValueOrDefault("CompletedAt")!=null){await tx.CommitAsync(ct);return new{Completed=true,AlreadyCompleted=true};}
        var action=S(job,"Action");
        if(action is not("print" or "matbu-print"))throw new CardRuleException("Bu çıktı bir yazdırma işlemi değil.",409);
        // A CreatedAt that is missing or more than two hours old is refused. For example, a row
        // created at 10:00 can no longer be completed at 12:01.
        if(job["CreatedAt"] is not DateTime issued||issued<DateTime.Now.AddHours(-2))throw new CardRuleException("Yazdırma kaydının süresi doldu. Çıktıyı tekrar hazırlayın.",409);
        // The snapshot result is discarded; the call runs with the caller's access before the
        // counter is changed.
        await Snapshot(c,tx,kind,N(job,"BelgeId"),B(job,"Demirbas"),new OutgoingOptions(),access,ct);
        await OutputCounter(c,tx,N(job,"BelgeId"),B(job,"Demirbas"),S(job,"Action"),ct);
        using var q=new Microsoft.Data.SqlClient.SqlCommand("UPDATE dbo.WebOutgoingOutput SET CompletedAt=@now WHERE Token=@token",c,tx);q.Parameters.AddWithValue("@now",DateTime.Now);q.Parameters.AddWithValue("@token",input.Token);await q.ExecuteNonQueryAsync(ct);await OutgoingAudit(c,tx,N(job,"BelgeId"),"E-belge yazdırma komutu çalıştırıldı",0,ct);await tx.CommitAsync(ct);
        return new{Completed=true,AlreadyCompleted=false};
    }
    private async Task OutputCounter(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction tx,int id,bool asset,string action,CancellationToken ct){
        // Asset documents have no counter, so nothing is updated for them.
        if(asset)return;
        // The counter starts from 0 when null. The area text depends on the action, and every
        // action other than the two matbu ones gets the generic viewing label.
        using var q=new Microsoft.Data.SqlClient.SqlCommand("UPDATE dbo.Belgeler SET YazdirlimaSayisi=ISNULL(YazdirlimaSayisi,0)+1,YazdirmaAlani=@area,YazdirmaZamani=@now,SonYazdiranKullanici=@actor WHERE SirketKodu=@company AND BelgeId=@id",c,tx);q.Parameters.AddWithValue("@area",action=="matbu-preview"?"E-Belge M.Taslak Görüntüle":action=="matbu-print"?"E-Belge M.Taslak Yaz":"E-belge Görüntüleme");q.Parameters.AddWithValue("@now",DateTime.Now);q.Parameters.AddWithValue("@actor",Actor);q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@id",id);
        // Any affected-row count other than one aborts before the caller commits, so the
        // transaction is never committed.
        if(await q.ExecuteNonQueryAsync(ct)!=1)throw new ErpAccessDeniedException();
    }
    internal async Task<object> Reconcile(string kind,OutgoingReconcileInput input,CancellationToken ct){
        // Both the kind-level permission and the send permission are required.
        var access=await Authorize(kind,ct);await AuthorizeSend(ct);
        // Explicit confirmation and a state of Sent or Rejected are required. The reference may be
        // null but not longer than 4000 characters.
        if(!input.Confirmed||input.State is not("Sent"or"Rejected")||input.Reference?.Length>4000)throw new ArgumentException("Gönderim durumu ve kullanıcı onayı zorunludur.");
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await EnsureOutgoingStore(c,ct);using var t=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var (header,_,_)=await AuthorizedDocument(c,t,kind,input.Id,input.Asset,access,ct);
        var op=await Operation(c,t,kind,input.Id,input.Asset,ct);
        // A Pending or Ready operation updated within the last 20 minutes blocks the change. For
        // example, one updated at 10:00 blocks at 10:15 but not at 10:21.
        if(op is not null&&op["UpdatedAt"] is DateTime active&&active>DateTime.Now.AddMinutes(-20)&&S(op,"State")is "Pending"or"Ready")throw new CardRuleException("Aktif gönderim veya imzalama tamamlanmadan durum değiştirilemez.",409);
        if(op is not null&&S(op,"InvoiceNumber")!=S(header,"No"))throw new CardRuleException("Gönderim kimliği ERP belgesinden farklı; önce ilişkiyi kontrol edin.",409);
        // For a normal document only rows without an asset link match, and for an asset only rows
        // whose DemirbasBelgeId equals input.Id match.
        var rows=await SqlRowReader.Read(c,t,"SELECT Id,UUID FROM dbo.Efaturalar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND FaturaNo=@number AND Earsiv=@archive AND ISNULL(Silindi,0)=0 AND (@asset=0 AND ISNULL(DemirbasBelgeId,0)=0 OR @asset=1 AND DemirbasBelgeId=@id)",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@number",S(header,"No")),("@archive",kind=="archive"),("@asset",input.Asset),("@id",input.Id));
        // Without an operation, zero or one row is accepted. With an operation, exactly one row
        // must exist and its Id and UUID must equal the operation's EfaturaId and InvoiceUuid.
        if(rows.Count>1)throw new CardRuleException("Belge numarasına birden çok aktif e-belge bağlı. İlişki düzeltilmeden durum değiştirilemez.",409);
        if(rows.Count==1&&op is not null&&(N(op,"EfaturaId")!=N(rows[0],"Id")||S(op,"InvoiceUuid")!=S(rows[0],"UUID")))throw new CardRuleException("Gönderim ve ERP e-belgesi ilişkisi uyuşmuyor.",409);
        if(op is not null&&rows.Count!=1)throw new CardRuleException("Gönderime bağlı ERP e-belgesi bulunamadı.",409);
        var sent=input.State=="Sent";
        // Sent writes true and Rejected writes false to the e-invoice row when one exists.
        if(rows.Count==1)await SqlRecordWriter.Write(c,t,"Efaturalar","Id",N(rows[0],"Id"),new(){["GibeGonderildi"]=sent},settings.CommandTimeoutSeconds,ct);
        // input.Asset selects the document table, and the flag, status text and corrector fields
        // are written there.
        await SqlRecordWriter.Write(c,t,input.Asset?"DemirbasBelgeleri":"Belgeler","BelgeId",input.Id,new(){["GibeGonderildi"]=sent,["EfaturaDurumYazi"]=sent?"Gönderildi":"Gönderilmedi",["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=Actor,["DuzeltmeZamani"]=DateTime.Now},settings.CommandTimeoutSeconds,ct);
        // A blank reference is replaced by a fixed confirmation note; otherwise the trimmed
        // reference is stored.
        if(op is not null)await SqlRecordWriter.Write(c,t,"WebOutgoingInvoice","ID",N(op,"ID"),new(){["State"]=input.State,["VerificationNote"]=string.IsNullOrWhiteSpace(input.Reference)?"ERP durum düzeltmesi: kullanıcı onayı.":input.Reference.Trim(),["VerifiedBy"]=Actor,["VerificationUserId"]=menu.AktifKullanici.Id,["VerifiedAt"]=DateTime.Now,["UpdatedAt"]=DateTime.Now},settings.CommandTimeoutSeconds,ct);
        // The audit entry points to the operation ID, or to 0 when no operation exists.
        await OutgoingAudit(c,t,input.Id,"E-belge gönderim durumu kullanıcı onayıyla değiştirildi: "+input.State,op is null?0:N(op,"ID"),ct);await t.CommitAsync(ct);return new{Reconciled=true,State=input.State};
    }
    /// <summary>
    /// The store is not created here, so a missing WebOutgoingInvoice table gives 404 before
    /// Operation runs. An empty SignedXml gives 409. The signed bytes are checked by
    /// ErpUblSigner.Validate against UnsignedXml and the company's VNo, and the reply states that
    /// this is not a sending or acceptance result.
    /// </summary>
    internal async Task<object> VerifySignature(string kind,int id,bool asset,CancellationToken ct){await Authorize(kind,ct);var work=await Prepare(kind,new OutgoingDocumentInput(id,asset,"",null),ct,false);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var q=new Microsoft.Data.SqlClient.SqlCommand("SELECT OBJECT_ID('dbo.WebOutgoingInvoice','U')",c);if(await q.ExecuteScalarAsync(ct) is null or DBNull)throw new CardRuleException("Web imzalama işlemi bulunamadı.",404);var operation=await Operation(c,null,kind,id,asset,ct)??throw new CardRuleException("Web imzalama işlemi bulunamadı.",404);var signed=operation.GetValueOrDefault("SignedXml") as byte[];if(signed is not{Length:>0})throw new CardRuleException("İmzalı UBL bulunamadı.",409);ErpUblSigner.Validate(signed,(byte[])operation["UnsignedXml"],S(work.Company,"VNo"));return new{Valid=true,Uuid=S(operation,"InvoiceUuid"),Number=S(operation,"InvoiceNumber"),Message="İmza ve mali mühür kimliği doğrulandı. Bu kontrol gönderim veya GİB kabul sonucu değildir."};}
    /// <summary>
    /// Runs the full verification first, then reads the operation again on a new connection and
    /// returns its SignedXml bytes.
    /// </summary>
    internal async Task<byte[]> SignedXml(string kind,int id,bool asset,CancellationToken ct){await VerifySignature(kind,id,asset,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var operation=await Operation(c,null,kind,id,asset,ct)??throw new CardRuleException("İmzalı işlem bulunamadı.",404);return(byte[])operation["SignedXml"];}
    internal async Task<byte[][]> PrintFiles(string kind,OutgoingDocumentInput input,CancellationToken ct,bool matbu=false)
    {
        var work=await Prepare(kind,input,ct,true);
        byte[] viewer;
        // Without matbu, work.Xml is rendered to HTML by IncomingInvoiceViewer and then to PDF.
        // Either way the rendered document comes first in the result.
        if(matbu){
            var renderer=Builder as IOutgoingMatbuRenderer??throw new CardRuleException("Matbu oluşturucu kullanılamıyor.",503);
            // This uses the stored or default layout without changes, unlike PreviewLayout.
            work.Snapshot["Matbu"]=true;work.Snapshot["MatbuLayout"]=await MatbuLayout(ct);work.Snapshot["LibraryDirectory"]=Path.GetDirectoryName(configuration["Erp:LegacyExecutablePath"]??@"D:\Belgeler\Visual Studio 2017\Projects\Allevik Erp\Allevik Erp\bin\Debug\Allevik Erp.exe");viewer=await renderer.Matbu(work.Snapshot,ct);
        }else viewer=await HtmlPdfRenderer.Render(IncomingInvoiceViewer.Render(work.Xml,false),configuration,ct);
        var files=new List<byte[]>{viewer};
        var options=input.Options??new OutgoingOptions();
        // Each non-empty lot document must start with the "%PDF-" signature or the whole request
        // fails with 409; empty or missing documents are skipped.
        if(options.LotCertificate&&work.Snapshot.GetValueOrDefault("TBL_DEPO_LOTURUNYERI")is List<Dictionary<string,object?>> lots)foreach(var lot in lots)if(lot.GetValueOrDefault("Dokuman")is byte[] data&&data.Length>0){if(!data.AsSpan().StartsWith("%PDF-"u8))throw new CardRuleException("Lot sertifikası geçerli PDF değil.",409);files.Add(data);}
        // The company attachment gets the same signature check and is appended after any lot
        // certificates.
        if(options.Attachments&&work.Company.GetValueOrDefault("EfaturaEkiDokumanPdf")is byte[] attachment&&attachment.Length>0){if(!attachment.AsSpan().StartsWith("%PDF-"u8))throw new CardRuleException("Şirket e-belge eki geçerli PDF değil.",409);files.Add(attachment);}
        // Lengths are summed as long, and a 60 MB viewer plus a 50 MB certificate exceed the
        // 100,000,000-byte cap.
        if(files.Sum(f=>(long)f.Length)>100_000_000)throw new CardRuleException("Yazdırma dosyaları 100 MB sınırını aşıyor.",409);
        return files.ToArray();
    }
    internal async Task<byte[]> MatbuLayout(CancellationToken ct){
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // A missing layout table falls back to the default layout.
        using var check=new Microsoft.Data.SqlClient.SqlCommand("SELECT OBJECT_ID('dbo.WebOutgoingPrintLayout','U')",c);if(await check.ExecuteScalarAsync(ct) is null or DBNull)return await DefaultMatbuLayout(ct);
        var rows=await SqlRowReader.Read(c,null,"SELECT LayoutXml FROM dbo.WebOutgoingPrintLayout WHERE SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        // Only exactly one company row is used; zero or several rows fall back to the default
        // layout.
        return rows.Count==1?(byte[])rows[0]["LayoutXml"]:await DefaultMatbuLayout(ct);
    }
}
