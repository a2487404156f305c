/*
 * Loads, creates, edits and deletes one company's work-type row in dbo.IsTanimTipleri together
 * with its stage rows in dbo.IsTanimTipAsamalari. Each operation runs in one serializable
 * transaction on the supplied connection. Open hands the client a version token built from the row
 * and its stages. Save and Delete rebuild that token under update locks and refuse with 409 when
 * it differs, so two editors cannot overwrite each other. Save and Delete first compare the form's
 * scope with the current context. Each successful change writes a business-log entry inside the
 * same transaction before committing.
 */
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Data;
using BrivoVel.Application;
using ExcelDataReader;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading;
using System.Xml.XPath;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Xml.XPath;
using System.Data.Common;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Reflection.Metadata;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Threading.Channels;
using System.Xml.Serialization;
using System.Text.Json;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed class WorkTypeStore( SqlConnection connection, SectoralDefinitionContext context, int timeout )
{
    SqlConnection _connection = connection;
    SectoralDefinitionContext _context = context;
    int _timeout = timeout;
    /// <summary>
    /// Every query goes through here with the shared connection and command timeout. The DELETE
    /// statements below also use it and ignore the returned list.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows( SqlTransaction? tx, string sql, CancellationToken ct, params (string,object?)[] args )=>SqlRowReader.Read(_connection,tx,sql,_timeout,ct,args);
    /// <summary>
    /// UPDLOCK plus HOLDLOCK keeps the row locked until the transaction ends, so the version check
    /// and the later writes see the same data. The company filter makes another company's id look
    /// the same as a missing one; both raise ErpAccessDeniedException.
    /// </summary>
    async Task<Dictionary<string,object?>> Row( int id, SqlTransaction? tx, CancellationToken ct )=>( await Rows(tx,
    "SELECT * FROM dbo.IsTanimTipleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",_context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
    /// <summary>
    /// This query has no company filter. Every caller runs Row for the same id first, and that call
    /// has already proved ownership. Ordering by Id keeps the stage list, and so the version token,
    /// the same across reads.
    /// </summary>
    Task<List<Dictionary<string,object?>>> Stages( int id, SqlTransaction? tx, CancellationToken ct )=>( Rows(tx,
    "SELECT * FROM dbo.IsTanimTipAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE IsTanimTipId=@id ORDER BY Id",ct,("@id",id)));
    /// <summary>
    /// Row and stages go in as one object so a single token covers both. A changed column, an added
    /// stage or a removed stage should all show up as a mismatch against the token the client got
    /// from Open.
    /// </summary>
    static string Version( object row, object stages )=>SectoralDefinitionStore.Version(new{row,stages});
    /// <summary>
    /// A form opened under one user or company and submitted after the session changed fails here
    /// with 409.
    /// </summary>
    void Scope( string scope ){ if(scope!=_context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.",409); }
    /// <summary>
    /// This list read runs outside any transaction and takes no locks.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> List( CancellationToken ct )=>(Rows(null,"SELECT Id id,Kodu,Adi,HizmetKodu FROM dbo.IsTanimTipleri WHERE SirketKodu=@company ORDER BY Kodu,Id", ct, ("@company",_context.Company)));
    internal async Task<object> Open( int id, CancellationToken ct )
    {
        // Id 0 means a new record and negative ids are rejected. Even this read-only path uses a
        // serializable transaction so the row, stages and departments come from one consistent
        // view.
        if(id<0) throw new ArgumentException("İş tanım tipi kimliği geçersiz."); await using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // A new record gets blank Kodu, Adi and HizmetKodu, no stages and a null version.
        var row= id>0?await Row(id,tx,ct):new(){["Kodu"]="",["Adi"]="",["HizmetKodu"]=""};
        var stages= id>0?await Stages(id,tx,ct):[]; var version=id>0?Version(row,stages):null;
        // The department list feeds the stage department picker and is limited to the current
        // company.
        var departments=await Rows(tx,"SELECT ID id,Kodu code,Adi name FROM dbo.PersonelDepertman WHERE SirketKodu=@company ORDER BY Kodu,ID",ct,("@company",_context.Company));
        await tx.CommitAsync(ct); return new{id,scope=_context.Scope,row,stages,version,departments};
    }
    internal async Task<int> Save( WorkTypeWrite input, CancellationToken ct )
    {
        Scope(input.Scope);
        // Stage id 0 means a new stage, and several new stages are allowed. A positive id may
        // appear only once, since two entries would write the same row. The list is capped at 1000
        // stages.
        if(input.Id<0||input.Values is null||input.Stages is null||input.Stages.Length>1000||input.Stages.Any(s=>s is null||s.Id<0||s.Values is null)||input.Stages.Where(s=>s.Id>0).GroupBy(s=>s.Id).Any(g=>g.Count()>1)) throw new ArgumentException("İş tanım tipi kayıt bilgisi geçersiz.");
        // Parsing happens before the transaction opens, so malformed input fails without taking
        // any locks.
        var values=WorkTypeRules.Parse(input.Values,false); var parsed=input.Stages.Select(s=>WorkTypeRules.Parse(s.Values,true)).ToArray();
        await using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row= input.Id>0?await Row(input.Id,tx,ct):null; var stages= input.Id>0?await Stages(input.Id,tx,ct):[];
        // Only existing records are version-checked, since a new record has nothing to compare.
        if(row is not null && Version(row,stages)!=input.Version) throw new CardRuleException("İş tanım tipi veya aşamaları değişmiş. Formu yeniden açın.",409);
        // On insert, TryAdd fills in blank defaults only where the client sent nothing. SirketKodu
        // is always overwritten with the context company.
        if(row is null){ values.TryAdd("Kodu",""); values.TryAdd("Adi",""); values.TryAdd("HizmetKodu",""); values["SirketKodu"]=_context.Company; }
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection,tx,"IsTanimTipleri",_timeout,ct),values,row is null);
        // When an existing record has no changed values, the write is skipped and the input id is
        // kept. Otherwise the id comes back from SqlRecordWriter.Write.
        var id= values.Count>0? await SqlRecordWriter.Write(_connection,tx,"IsTanimTipleri","Id",input.Id,values,_timeout,ct):input.Id;
        var schema=await SqlRecordSchema.Read(_connection,tx,"IsTanimTipAsamalari",_timeout,ct);
        for(var i=0;i<input.Stages.Length;i++)
        {
            var item=input.Stages[i]; var fields=parsed[i];
            // A positive stage id must be in this type's locked stage list. For a new type that
            // list is empty, so any positive stage id is denied.
            var previous= item.Id>0?stages.SingleOrDefault(s=>Convert.ToInt32(s["Id"])==item.Id)??throw new ErpAccessDeniedException():null;
            // New stages get defaults and are always tied to the parent id from above, whatever
            // the client sent.
            if(previous is null){ fields.TryAdd("Aciklama",""); fields.TryAdd("SureDk",0); fields.TryAdd("DepertmanId",0); fields["IsTanimTipId"]=id; }
            // The description must be unique within the type, checked only for new or changed
            // descriptions. Earlier stages in the loop are already written, so two new stages both
            // named "X" in one batch fail on the second one.
            if(fields.TryGetValue("Aciklama",out var description) && (previous is null || !Equals(previous["Aciklama"],description)))
            {
                // Id<>@id excludes the stage itself. For a new stage @id is 0, which matches no
                // row.
                var exists=await Rows(tx,"SELECT TOP(1) Id FROM dbo.IsTanimTipAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE IsTanimTipId=@type AND Aciklama=@description AND Id<>@id",ct,("@type",id),("@description",description),("@id",item.Id));
                if(exists.Count>0) throw new CardRuleException("Bu iş akışı açıklaması zaten kayıtlı. Açıklamayı değiştirin.",409);
            }
            if(fields.TryGetValue("DepertmanId",out var dep) && (previous is null || !Equals(previous["DepertmanId"],dep)))
            {
                // A department of 0 or null means none. Any other value must exist in the current
                // company, and HOLDLOCK keeps that department from disappearing before commit.
                if(Convert.ToInt32(dep??0)!=0 && (await Rows(tx,"SELECT ID FROM dbo.PersonelDepertman WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",dep),("@company",_context.Company))).Count==0) throw new CardRuleException("Bu şirkete ait bir departman seçin.",400);
            }
            SqlRecordSchema.Validate(schema,fields,previous is null);
            // A stage with no changed fields is not written.
            if(fields.Count>0) await SqlRecordWriter.Write(_connection,tx,"IsTanimTipAsamalari","Id",item.Id,fields,_timeout,ct);
        }
        // The row is reread after the writes so the log shows the saved Kodu and Adi. The commit
        // comes only after the audit entry succeeds.
        await Audit(tx,id,await Row(id,tx,ct),row is null?"Ekle":"Düzenle",ct); await tx.CommitAsync(ct); return id;
    }
    internal async Task<object> Delete( WorkTypeDelete input, bool stage, CancellationToken ct )
    {
        Scope(input.Scope);
        // With stage set, only StageId is deleted; otherwise the whole type with all its stages is
        // removed.
        if(input.Id<=0 || (stage && input.StageId<=0)) throw new ArgumentException("Silinecek kayıt geçersiz.");
        await using var tx=(SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row=await Row(input.Id,tx,ct); var stages=await Stages(input.Id,tx,ct);
        if(Version(row,stages)!=input.Version) throw new CardRuleException("İş tanım tipi veya aşamaları değişmiş. Formu yeniden açın.",409);
        // The stage must belong to this type's locked stage list, or access is denied.
        var item= stage?stages.SingleOrDefault(s=>Convert.ToInt32(s["Id"])==input.StageId)??throw new ErpAccessDeniedException():null;
        // The audit entry is written before the delete, so it records the values as they were.
        await Audit(tx,input.Id,row,stage?"Aşama Sil":"Sil",ct,item);
        // Stages are removed before the type row. @stage is always passed but only referenced when
        // a single stage is deleted.
        await Rows(tx,"DELETE dbo.IsTanimTipAsamalari WHERE IsTanimTipId=@id"+(stage?" AND Id=@stage":""),ct,("@id",input.Id),("@stage",input.StageId));
        if(!stage) await Rows(tx,"DELETE dbo.IsTanimTipleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",_context.Company));
        // After a stage delete, the new version is returned so the client can keep editing without
        // reopening. A full delete returns null.
        var version=stage?Version(row,await Stages(input.Id,tx,ct)):null; await tx.CommitAsync(ct);
        return new{deleted=true,version};
    }
    /// <summary>
    /// The add flag is true only for "Ekle", and the delete flag is true for both delete actions. A
    /// stage summary of description and duration is appended only when a stage row is given.
    /// </summary>
    Task Audit( SqlTransaction tx,int id,IReadOnlyDictionary<string,object?> row,string action,CancellationToken ct,IReadOnlyDictionary<string,object?>? stage=null)=>
        ErpBusinessLog.Write(_connection,tx,_timeout,_context.Company,_context.UserId,_context.UserName,44,1,id,"İş Tanım Tipleri · "+action,action=="Ekle",ct,action is "Sil" or "Aşama Sil",null,ErpBusinessLog.Card(row.GetValueOrDefault("Kodu"),row.GetValueOrDefault("Adi"))+(stage is null?"":" · "+ErpBusinessLog.Fields(("Aşama",stage.GetValueOrDefault("Aciklama")),("Süre (Dk)",stage.GetValueOrDefault("SureDk")))));
}
