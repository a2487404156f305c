/*
 * Runs the messaging SQL on a system connection the caller has already opened. Contacts lists
 * every user with unread counts and a department label. Conversation pages through the messages
 * between two users, 100 at a time from newest to oldest, and attaches attachment metadata to each
 * page. Send writes the message, its attachments and a business-log entry in one transaction. Seen
 * marks received messages as read. Attachment returns file bytes only to the sender or recipient.
 * EnsureContact checks that the peer exists before Conversation or Send do any work.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
internal sealed class MessagingStore(ErpDatabaseSettings settings){
    private ErpDatabaseSettings _settings=settings;
    /// <summary>
    /// Applies the configured command timeout. Each row comes back as a dictionary keyed by the SQL
    /// column aliases, which later code reads and edits.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>>Read(SqlConnection c,SqlTransaction?t,string sql,CancellationToken ct,params(string,object?)[]args)=>SqlRowReader.Read(c,t,sql,_settings.CommandTimeoutSeconds,ct,args);
    internal async Task<List<Dictionary<string,object?>>>Contacts(SqlConnection c,int actor,CancellationToken ct){
        // The actor's own row sorts first, then the rest by display name and id. unread counts
        // only unseen messages that user sent to the actor, and self-sent messages are left out.
        var rows=await Read(c,null,"SELECT k.ID id,k.KullaniciAdi username,COALESCE(NULLIF(k.AdiSoyadi,N''),k.KullaniciAdi) name,\r\nk.SonOnlineZamani lastOnline,k.AdminYetki admin,k.Email email,COALESCE(NULLIF(k.CepTel,N''),k.Tel1) phone,\r\nk.DepartmanId departmentId,\r\nCAST(CASE WHEN DATALENGTH(k.Resim)>0 THEN 1 ELSE 0 END AS bit) hasAvatar,\r\n(SELECT COUNT(*) FROM dbo.Mesajlar m WHERE m.GonderenKullId=k.ID AND m.AliciKullId=@actor AND m.GonderenKullId<>@actor AND ISNULL(m.Goruldu,0)=0) unread\r\nFROM dbo.Kullanicilar k ORDER BY CASE WHEN k.ID=@actor THEN 0 ELSE 1 END, name,k.ID",ct,("@actor",actor));
        var departments=await new UserManagementStore(_settings).Departments(c,null,ct);
        // Department labels are matched in memory by id. A null or unknown department becomes an
        // empty string, and departmentId is removed so only the label is returned.
        foreach(var row in rows){var d=row["departmentId"]==null?null:departments.FirstOrDefault(x=>Convert.ToInt32(x["id"])==Convert.ToInt32(row["departmentId"]));row["department"]=d?.GetValueOrDefault("label")??string.Empty;row.Remove("departmentId");}
        return rows;
    }
    internal async Task EnsureContact(SqlConnection c,SqlTransaction?t,int peer,CancellationToken ct){
        // A peer of zero or less fails without a query. Inside a transaction, HOLDLOCK keeps the
        // matched user key locked until commit, so the row can't vanish between this check and the
        // insert.
        var exists=peer>0&&(await Read(c,t,$"SELECT ID FROM dbo.Kullanicilar {((object?)t==null?"":"WITH(HOLDLOCK)")} WHERE ID=@peer",ct,("@peer",peer))).Count>0;
        if(!exists)throw new BrivoVel.Application.CardRuleException("Kullanıcı bulunamadı.",404);
    }
    internal async Task<object>Conversation(SqlConnection c,int actor,int peer,int before,CancellationToken ct){
        await EnsureContact(c,null,peer,ct);
        // Asking for 101 rows shows whether an older page exists. A before of zero or less is
        // clamped to 0, which means start from the newest. legacyName is filled only for old-style
        // messages that carry an inline file.
        var rows=await Read(c,null,"SELECT TOP(101) Id id,Tarih date,GonderenKullId sender,AliciKullId recipient,Mesaj text,Goruldu seen,GorulmeZamani seenAt,Begenildi liked,\r\nCASE WHEN ISNULL(EkVar,0)=0 AND DATALENGTH(Dosya)>0 THEN DosyaAdi ELSE NULL END legacyName\r\nFROM dbo.Mesajlar WHERE ((GonderenKullId=@actor AND AliciKullId=@peer) OR (GonderenKullId=@peer AND AliciKullId=@actor)) AND (@before=0 OR Id<@before) ORDER BY Id DESC",ct,("@actor",actor),("@peer",peer),("@before",Math.Max(0,before)));
        // With 101 rows, more becomes true and the extra row is dropped. In descending order that
        // row is the oldest, so 100 remain.
        var more=rows.Count>100;if(more)rows.RemoveAt(rows.Count-1);
        if(rows.Count>0){
            var ids=string.Join(",",rows.Select(r=>Convert.ToInt32(r["id"])));
            // The IN list is built from integer ids read back from the database. Deleted
            // attachments are skipped, and each message's files stay in Sira order.
            var attachments=await Read(c,null,"SELECT Id id,MesajId messageId,Tur kind,DosyaAdi name,BoyutBayt size FROM dbo.MesajEkleri WHERE MesajId IN ("+ids+") AND ISNULL(Silindi,0)=0 ORDER BY Sira,Id",ct);
            foreach(var row in rows)row["attachments"]=attachments.Where(e=>Convert.ToInt32(e["messageId"])==Convert.ToInt32(row["id"])).ToArray();
        }
        // The page is reversed to oldest-first. The smallest id on a page is the before value that
        // fetches the next, older page.
        rows.Reverse();return new{messages=rows,more};
    }
    internal async Task<int>Send(SqlConnection c,int actor,int peer,string text,IReadOnlyList<MessageUpload>files,string company,string actorName,string logDatabase,CancellationToken ct){
        var tx=await c.BeginTransactionAsync(ct);
        // The cast is needed because Read and SqlCommand take a SqlTransaction. Disposing it in
        // finally without a commit rolls everything back.
        var t=(SqlTransaction)tx;
        try{
            await EnsureContact(c,t,peer,ct);
            // Keeps the summary within 260 characters. A 300-character list becomes its first 257
            // characters plus "...".
            var names=string.Join(", ",files.Select(f=>f.Name));if(names.Length>260)names=names[..257]+"...";
            // A message to oneself (actor equals peer) is stored already seen, with a seen time.
            // EkVar marks new-style attachments so the legacy read paths skip the row. Dosya stays
            // NULL.
            var rows=await Read(c,t,"INSERT dbo.Mesajlar(Tarih,GonderenKullId,AliciKullId,Goruldu,Begenildi,Mesaj,DosyaAdi,Dosya,GorulmeZamani,EkOzet,EkVar)\r\nOUTPUT INSERTED.Id id VALUES(GETDATE(),@actor,@peer,@self,0,@text,@name,NULL,CASE WHEN @self=1 THEN GETDATE() ELSE NULL END,@summary,@extras)",ct,("@actor",actor),("@peer",peer),("@self",actor==peer),("@text",text),("@name",files.FirstOrDefault()?.Name??""),("@summary",files.Count>0?names:null),("@extras",files.Count>0));
            var id=Convert.ToInt32(rows.Single()["id"]);byte order=0;
            // The MIME type is detected from the content bytes and not from the name. Image types
            // get kind 1 and everything else kind 2.
            foreach(var f in files){var mime=MessagingRules.Mime(f.Content);
                using var q=new SqlCommand("INSERT dbo.MesajEkleri(MesajId,Tur,DosyaAdi,Uzanti,MimeTuru,BoyutBayt,Icerik,Sira,KayitTarihi,Silindi) VALUES(@id,@kind,@name,@extension,@mime,@size,@content,@order,GETDATE(),0)",c,t){CommandTimeout=_settings.CommandTimeoutSeconds};
                // The pre-increment numbers attachments from 1. The size of -1 sends the content
                // as varbinary(max).
                q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@kind",(byte)(mime.StartsWith("image/")?1:2));q.Parameters.AddWithValue("@name",f.Name);q.Parameters.AddWithValue("@extension",Path.GetExtension(f.Name).TrimStart('.').ToLowerInvariant());q.Parameters.AddWithValue("@mime",mime);q.Parameters.AddWithValue("@size",(long)f.Content.Length);q.Parameters.Add("@content",System.Data.SqlDbType.VarBinary,-1).Value=f.Content;q.Parameters.AddWithValue("@order",++order);await q.ExecuteNonQueryAsync(ct);
            }
            // The log entry shares the transaction, so if logging fails the message is not saved
            // either.
            await ErpBusinessLog.Write(c,t,_settings.CommandTimeoutSeconds,company,actor,actorName,0,0,id,"Mesaj gönderildi",true,ct,false,null,$"Alıcı ID: {peer} · Ek sayısı: {files.Count}",logDatabase);
            await t.CommitAsync(ct);return id;
        }finally{t?.Dispose();}
    }
    internal async Task Seen(SqlConnection c,int actor,int peer,int[]ids,CancellationToken ct){
        // The list is checked before the empty case: more than 100 ids, or any id of zero or less,
        // gives a 400.
        if(ids.Length>100||ids.Any(i=>i<=0))throw new BrivoVel.Application.CardRuleException("Okundu listesi geçersiz.",400);
        if(ids.Length==0)return;
        // Duplicate ids are removed. Only unseen messages sent by peer to actor are updated, so
        // ids from other conversations have no effect.
        using var q=new SqlCommand("UPDATE dbo.Mesajlar SET Goruldu=1,GorulmeZamani=GETDATE() WHERE AliciKullId=@actor AND GonderenKullId=@peer AND ISNULL(Goruldu,0)=0 AND Id IN ("+string.Join(',',ids.Distinct())+")",c){CommandTimeout=_settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@actor",actor);q.Parameters.AddWithValue("@peer",peer);await q.ExecuteNonQueryAsync(ct);
    }
    internal async Task<MessageUpload>Attachment(SqlConnection c,int actor,int id,bool legacy,CancellationToken ct){
        // Both queries return a row only when the actor sent or received the message. The legacy
        // query also requires EkVar to be unset.
        var sql=legacy?"SELECT m.DosyaAdi name,m.Dosya content FROM dbo.Mesajlar m WHERE m.Id=@id AND ISNULL(m.EkVar,0)=0 AND (m.GonderenKullId=@actor OR m.AliciKullId=@actor)":"SELECT e.DosyaAdi name,e.Icerik content FROM dbo.MesajEkleri e JOIN dbo.Mesajlar m ON m.Id=e.MesajId WHERE e.Id=@id AND ISNULL(e.Silindi,0)=0 AND (m.GonderenKullId=@actor OR m.AliciKullId=@actor)";
        var row=(await Read(c,null,sql,ct,("@id",id),("@actor",actor))).SingleOrDefault();
        // A missing row, a denied row and empty content all give the same 404.
        if(row==null||row["content"] is not byte[] bytes||bytes.Length==0)throw new BrivoVel.Application.CardRuleException("Ek bulunamadı veya erişiminiz yok.",404);
        // A blank stored name falls back to "ek". Any other name is passed through
        // MessagingRules.FileName.
        return new MessageUpload(string.IsNullOrWhiteSpace(Convert.ToString(row["name"]))?"ek":MessagingRules.FileName(Convert.ToString(row["name"])!),bytes);
    }
}
