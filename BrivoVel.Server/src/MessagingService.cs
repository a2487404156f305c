/*
 * Serves the messaging endpoints for whichever user and company are active in the menu. Each
 * method first reloads that state through YukleAsync, then opens a new system-database connection
 * and either hands it to a MessagingStore or runs one command itself. Scope joins the active user
 * id and company id. Contacts and Conversation return it, and Send, Seen and Heartbeat compare the
 * value sent back against a freshly loaded Scope. A caller whose session has switched user or
 * company is refused with a 409 before anything is written.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
internal sealed class MessagingService(FormMenu menu, ErpDatabaseSettings settings){
    private FormMenu _menu=menu;
    private ErpDatabaseSettings _settings=settings;
    /// <summary>
    /// For user 7 in company 3 this gives "7:3". A change to either id makes an earlier value
    /// stale.
    /// </summary>
    internal string Scope=>$"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}";
    internal async Task Load(CancellationToken ct)=>await _menu.YukleAsync(ct);
    internal void CheckScope(string scope){
        // Callers run Load first, so the comparison is made against the current session and not a
        // cached one.
        if(scope!=Scope)throw new BrivoVel.Application.CardRuleException("Kullanıcı veya şirket oturumu değişti. Mesajlaşmayı yeniden açın.",409);
    }
    internal async Task<object> Contacts(CancellationToken ct){
        await Load(ct);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new{scope=Scope,actor=_menu.AktifKullanici.Id,contacts=await new MessagingStore(_settings).Contacts(c,_menu.AktifKullanici.Id,ct)};
    }
    internal async Task<object> Conversation(int peer,int before,CancellationToken ct){
        await Load(ct);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new{scope=Scope,messages=await new MessagingStore(_settings).Conversation(c,_menu.AktifKullanici.Id,peer,before,ct)};
    }
    internal async Task<object> Send(string scope,int peer,string?text,IReadOnlyList<MessageUpload>files,CancellationToken ct){
        await Load(ct);
        CheckScope(scope);
        // MessagingRules.Text settles the stored text from text and files before any connection is
        // opened, so a rejected message costs no database work.
        var value=MessagingRules.Text(text,files);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Reads the live column schema of Mesajlar so the Mesaj value is checked against its
        // actual definition before the insert.
        var schema=await SqlRecordSchema.Read(c,null,"Mesajlar",_settings.CommandTimeoutSeconds,ct);
        SqlRecordSchema.Validate(schema,new Dictionary<string,object?>{["Mesaj"]=value},false);
        // This connection is never opened here. It is only used for its Database name, which tells
        // the store where to write the business log.
        using var business=_menu.SirketBaglantisiOlustur();
        var id=await new MessagingStore(_settings).Send(c,_menu.AktifKullanici.Id,peer,value,files,_menu.SirketNo,_menu.AktifKullanici.DisplayName,business.Database,ct);
        return new{id};
    }
    internal async Task Seen(MessageSeenInput input,CancellationToken ct){
        await Load(ct);
        CheckScope(input.Scope);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // A null Ids list becomes an empty array, which the store treats as nothing to mark.
        await new MessagingStore(_settings).Seen(c,_menu.AktifKullanici.Id,input.Peer,input.Ids??[],ct);
    }
    internal async Task Heartbeat(string scope,CancellationToken ct){
        await Load(ct);
        CheckScope(scope);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Stamps the database server's own clock, not the web server's, as the user's last online
        // time.
        using var q=new SqlCommand("UPDATE dbo.Kullanicilar SET SonOnlineZamani=GETDATE() WHERE ID=@id",c){CommandTimeout=_settings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@id",_menu.AktifKullanici.Id);
        await q.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// legacy chooses between a file kept inline on the message row (true) and a row in the
    /// attachments table (false).
    /// </summary>
    internal async Task<MessageUpload>Attachment(int id,bool legacy,CancellationToken ct){
        await Load(ct);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new MessagingStore(_settings).Attachment(c,_menu.AktifKullanici.Id,id,legacy,ct);
    }
    /// <summary>
    /// There is no scope check here. The as cast returns null both when the user is missing and
    /// when the stored value is not binary.
    /// </summary>
    internal async Task<byte[]?>Avatar(int id,CancellationToken ct){
        await Load(ct);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var q=new SqlCommand("SELECT Resim FROM dbo.Kullanicilar WHERE ID=@id",c){CommandTimeout=_settings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@id",id);
        // ExecuteScalarAsync yields null when no row matches, which also ends up as a null result.
        return await q.ExecuteScalarAsync(ct)as byte[];
    }
}
