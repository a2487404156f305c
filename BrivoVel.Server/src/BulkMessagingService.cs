/*
 * Runs bulk SMS and e-mail messaging for the active user and company: listing the allowed contact
 * sources, paging contacts, showing send history and sending a batch. Every entry point first
 * calls Demand, and in demo mode returns empty data or refuses to send. Send validates the draft,
 * loads and checks every recipient, reads the channel settings and takes a per-user application
 * lock. For each target it checks again that the user may send and that the contact is unchanged,
 * then logs the attempt before and after the transport call. A per-target marker in the log lets a
 * retry with the same RequestId and draft reuse earlier results instead of sending again.
 */
using System.Data.Common;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.Json;
namespace BrivoVel.Server;

internal sealed class BulkMessagingService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, IBulkMessageTransport transport)
{
    /// <summary>
    /// Demo mode applies when the database settings are not configured or the "Platform:ForceDemo"
    /// flag is true.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Send compares this value with input.Scope, so a draft opened under another user or company
    /// is rejected.
    /// </summary>
    string Scope => Demo ? "demo:bulk" : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:bulk";
    /// <summary>
    /// The menu is loaded before the active user is read for the permission check. Demo mode skips
    /// both steps.
    /// </summary>
    async Task Demand(CancellationToken ct){ if(Demo) return; await menu.YukleAsync(ct); if(!await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,"98-008")) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// The personnel source passes if any one of several programs is granted; other sources check
    /// only their own program. Send passes a freshly looked-up actor here, and other callers use
    /// the active user.
    /// </summary>
    async Task<bool> SourceAllowed(BulkMessageSource source,CancellationToken ct,ErpIdentity? actor=null){ if(Demo) return true; actor??=menu.AktifKullanici; foreach(var p in source.Id=="personnel"?PersonnelRules.Programs:[source.Program]) if(await identities.CustomerPermission(actor,"Oku",ct,p)) return true; return false; }
    BulkMessagingStore Store(SqlConnection c)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds);
    internal async Task<object> Catalog(CancellationToken ct)
    {
        await Demand(ct); var sources=new List<BulkMessageSource>(); foreach(var source in BulkMessagingRules.Sources) if(await SourceAllowed(source,ct)) sources.Add(source);
        // available is false in demo mode, which matches Send refusing to run there.
        return new{company=Scope,demo=Demo,sources,available=!Demo};
    }
    /// <summary>
    /// detail is true for admins or when the user's GizliBelgeKullanimi column is true. A missing
    /// row or a null value gives false.
    /// </summary>
    async Task<(CustomerAccess Access,bool Detail)> Access(CancellationToken ct,ErpIdentity? actor=null)
    {
        actor??=menu.AktifKullanici;
        var access=await identities.CustomerScopeAsync(actor,menu.SirketNo,ct);
        using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows=await SqlRowReader.Read(c,null,"SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",actor.Id));
        var detail=actor.Admin || rows.SingleOrDefault()?.GetValueOrDefault("GizliBelgeKullanimi") is true;
        return (access,detail);
    }
    internal async Task<object> Contacts(string source,string search,int page,int pageSize,CancellationToken ct)
    {
        await Demand(ct); var current=BulkMessagingRules.Source(source); if(!await SourceAllowed(current,ct)) throw new ErpAccessDeniedException();
        if(search.Length>100||page<1||page>100000) throw new CardRuleException("Arama veya sayfa geçersiz.",400);
        if(pageSize is not (20 or 50 or 100)) throw new CardRuleException("Sayfa boyutu geçersiz.",400);
        if(Demo) return new{company=Scope,items=Array.Empty<object>(),total=0};
        using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Paging is done in memory over the full list, so total is the complete count. For
        // example, page 3 with pageSize 20 skips 40 rows and takes 20.
        var (access,detail)=await Access(ct); var all=await Store(c).Contacts(source,access,detail,search,0,ct);
        return new{company=Scope,items=all.Skip((page-1)*pageSize).Take(pageSize),total=all.Count};
    }
    internal async Task<object> History(CancellationToken ct)
    {
        await Demand(ct); if(Demo) return new{items=Array.Empty<object>()}; using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows=await Store(c).History(ct);
        return new
        {
            items=rows.Select(r=>new
            {
                id=r["id"],
                date=r["date"],
                address=r["address"],
                sender=r["sender"],
                status=r["success"] is true?"Kabul edildi":r["success"] is false?"Reddedildi":"Belirsiz / bekliyor",
                detail=BulkMessagingStore.S(r,"result").StartsWith("Web App|",StringComparison.Ordinal)?string.Join(" · ",BulkMessagingStore.S(r,"result").Split('|').Skip(5)):"Eski ERP gönderimi"
            })
        };
    }
    internal async Task<object> Send(BulkMessageInput input,CancellationToken ct)
    {
        await Demand(ct); if(Demo) throw new ErpAccessDeniedException(); if(input.Scope!=Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Toplu Mesajlaşma ekranını yeniden açın.",409);
        BulkMessagingRules.Validate(input);
        using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store=Store(c);
        var (access,detail)=await Access(ct); var targets=new List<BulkMessageTarget>();
        var loaded=new Dictionary<string,Dictionary<int,BulkMessageContact>>();
        // Contacts are loaded once per source. A group with one recipient passes that recipient's
        // Id to narrow the query, and larger groups pass 0, as Contacts does.
        foreach(var group in input.Recipients.GroupBy(r=>r.Source)){ var source=BulkMessagingRules.Source(group.Key); if(!await SourceAllowed(source,ct)) throw new ErpAccessDeniedException(); loaded[source.Id]=(await store.Contacts(source.Id,access,detail,"",group.Count()==1?group.First().Id:0,ct)).ToDictionary(r=>r.Id);}
        foreach(var r in input.Recipients)
        {
            var source=BulkMessagingRules.Source(r.Source);
            if(input.Channel=="email"&&!source.Email)throw new CardRuleException(source.Name+" kartlarında e-posta alanı bulunmuyor. SMS seçin.",400);
            if(!source.Phones.Contains(r.Phone))throw new CardRuleException("Telefon alanı geçersiz.",400);
            // A missing row means the contact was not returned for the current access scope, so
            // the client must refresh its list.
            var row=loaded[source.Id].GetValueOrDefault(r.Id)??throw new CardRuleException("Alıcı artık etkin değil veya erişim kapsamınız dışında. Listeyi yenileyin.",409);
            var address=BulkMessagingRules.Address(row,input.Channel,r.Phone);
            // The text is rendered per contact with its name and balance and kept for the
            // comparison made just before sending.
            targets.Add(new(r,row.Name,address,BulkMessagingRules.Render(input.Text,row.Name,row.Balance)));
        }
        ReportSmtpSettings? smtp=null; BulkSmsSettings? sms=null;
        if(input.Channel=="email") smtp=await ErpMailSettings.Read(menu,settings,ct);
        else
        {
            // SMS settings come from the lowest-Id parameter row. If no row exists, the send stops
            // with 409.
            var node=(await store.Rows("SELECT TOP(1) SmsEntegrasyonTuru,SmsMutluCellUserName,SmsMutluCellParola,SmsOrganizatorBaslik FROM dbo.TopluMesajParametreleri ORDER BY Id",ct)).SingleOrDefault()??throw new CardRuleException("ERP Netgsm ayarları tanımlanmamış.",409);
            sms=new(BulkMessagingStore.S(node,"SmsMutluCellUserName"),BulkMessagingStore.S(node,"SmsMutluCellParola"),BulkMessagingStore.S(node,"SmsOrganizatorBaslik"));
            // An integration type other than 1, or a blank user, password or header, stops the
            // send before anything is locked or sent.
            if(Convert.ToInt32(node["SmsEntegrasyonTuru"]??-1)!=1||new[]{sms.User,sms.Password,sms.Header}.Any(string.IsNullOrWhiteSpace))throw new CardRuleException("Email Ve Sms Servisi Ayarları ekranından Netgsm bağlantısını ve gönderici başlığını tanımlayın.",409);
        }
        var resource=$"Web App:bulk:{menu.SirketNo}:{menu.AktifKullanici.Id}";
        // The lock is owned by the session and has a zero timeout, so sp_getapplock returns a
        // negative code at once when another send by this user and company holds it.
        using var take=new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=0; SELECT @r",c){CommandTimeout=settings.CommandTimeoutSeconds};take.Parameters.AddWithValue("@resource",resource);
        if(Convert.ToInt32(await take.ExecuteScalarAsync(ct))<0)throw new CardRuleException("Başka bir toplu gönderiminiz sürüyor.",409);
        var results=new List<BulkMessageResult>();
        try
        {
        // The hash covers the channel, subject, text and recipients. Reusing a RequestId with any
        // change to these is rejected below.
        var draftHash=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{input.Channel,input.Subject,input.Text,input.Recipients})));
        var requestPrefix=$"Web App|{menu.AktifKullanici.Id}|{input.RequestId:N}";
        var prior=await store.Rows("SELECT TOP(1) ResponseContent result FROM dbo.SmsLogs WHERE SirketKodu=@company AND ResponseContent LIKE @prefix",ct,("@prefix",requestPrefix+":%"));
        if(prior.Count>0&&!BulkMessagingStore.S(prior[0],"result").StartsWith(requestPrefix+":"+draftHash+"|",StringComparison.Ordinal))throw new CardRuleException("Bu gönderim kimliği farklı bir taslak için kullanılmış. Yeni gönderim başlatın.",409);
        for(int i=0;i<targets.Count;i++)
        {
            // The marker encodes the request, draft hash, target index and channel. If it already
            // exists, that target was attempted earlier: its stored status (part 5) and detail
            // (part 6) are reported, and nothing is sent again.
            var target=targets[i];var marker=$"{requestPrefix}:{draftHash}|{i}|{input.Channel}";
            if(await store.Existing(marker,CancellationToken.None) is {} existing)
            {
                var p=existing.Split('|');
                results.Add(new BulkMessageResult(i,target.Name,target.Address,p.ElementAtOrDefault(5)??"unknown",p.ElementAtOrDefault(6)??"Önceki deneme kaydı"));
                continue;
            }
            // Cancellation is checked only between targets. Once a target passes this point, it is
            // sent and logged with CancellationToken.None.
            if(ct.IsCancellationRequested) break;
            // External delivery must not continue after its client is gone or ASP.NET aborts the
            // request; use only the already-authorized identity, independent of that token.
            var actor=await identities.FindAsync(menu.AktifKullanici.Id,CancellationToken.None)??throw new ErpAccessDeniedException();
            // Permissions are checked again for every target with a fresh identity, so access
            // revoked mid-batch stops the rest of the batch.
            if(!await identities.CustomerPermission(actor,"Oku",CancellationToken.None,"98-008")||!await SourceAllowed(BulkMessagingRules.Source(target.Reference.Source),CancellationToken.None,actor))throw new ErpAccessDeniedException();
            var (accessNow,detailNow)=await Access(CancellationToken.None,actor);
            var now=(await store.Contacts(target.Reference.Source,accessNow,detailNow,"",target.Reference.Id,CancellationToken.None)).SingleOrDefault()??throw new ErpAccessDeniedException();
            // If the address or rendered text differs from what was built earlier, the batch
            // stops. Targets already sent stay logged.
            if(BulkMessagingRules.Address(now,input.Channel,target.Reference.Phone)!=target.Address||BulkMessagingRules.Render(input.Text,now.Name,now.Balance)!=target.Text)throw new CardRuleException("Alıcı bilgileri veya bakiyesi gönderim sırasında değişti. Geçmişi kontrol edip listeyi yenileyin.",409);
            // Start writes the marker before the transport call, and Finish completes the same row
            // afterwards.
            var id=await store.Start(marker,input.Channel,target.Address,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,CancellationToken.None);
            BulkTransportResult outcome;
            // Network, SMTP, cancellation and JSON errors become an "unknown" outcome so the batch
            // goes on. Other exceptions end the loop, and the finally block still releases the
            // lock.
            try{outcome=input.Channel=="sms"?await transport.SendSms(sms!,target.Address,target.Text,CancellationToken.None):await transport.SendEmail(smtp!,target.Address,input.Subject,target.Text,CancellationToken.None);}
            catch(Exception ex) when(ex is HttpRequestException or System.Net.Mail.SmtpException or OperationCanceledException or System.Text.Json.JsonException)
            {outcome=new("unknown","Bağlantı veya yanıt doğrulanamadı. Yeniden göndermeden önce sağlayıcı sonucunu kontrol edin.");}
            await store.Finish(id,marker,outcome.Status,outcome.Detail,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,CancellationToken.None);
            results.Add(new BulkMessageResult(i,target.Name,target.Address,outcome.Status,outcome.Detail));
        }
        }
        finally{using var release=new SqlCommand("EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner='Session'",c);release.Parameters.AddWithValue("@resource",resource);await release.ExecuteNonQueryAsync(CancellationToken.None);}
        // Results list only targets reached before a cancellation break or exception, in index
        // order.
        return new{results};
    }
}
