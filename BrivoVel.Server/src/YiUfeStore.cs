/*
 * Reads and edits the rows of dbo.EnflasyonYiUfeTablosu, using a SHA-256 hash of each row as its
 * version for optimistic concurrency. Save, Seed and Delete each open a serializable transaction
 * and re-read the table with update locks before anything is written. Every write or delete is
 * logged through ErpBusinessLog inside the same transaction. On any exception the transaction is
 * rolled back and the exception is rethrown.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Scope joins the user id, company id and company name with a fixed suffix, so user 5 in company 2
/// named "X" gives "5:2:X:13-1-7".
/// </summary>
sealed record YiUfeContext(string Company, int CompanyId, int UserId, string UserName) { internal string Scope => $"{UserId}:{CompanyId}:{Company}:13-1-7"; }
sealed record YiUfeBatch(string Scope, YiUfeChange[] Items);
sealed record YiUfeDelete(string Scope, int Id, string Version);
sealed record YiUfeSeed(string Scope);
sealed class YiUfeStore(SqlConnection connection, YiUfeContext context, int timeout)
{
    /// <summary>
    /// The hashed text uses invariant formatting and "null" for missing parts, so id 4, year 2020,
    /// no month and value 1.5 hash "4|2020|null|1.5". A decimal keeps its scale in this text, so
    /// 1.50 and 1.5 give different versions.
    /// </summary>
    private static string Version(int id, int? year, int? month, decimal? value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{id}|{year?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"null"}|{month?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"null"}|{value?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"null"}")));
    internal async Task<List<Dictionary<string,object?>>> Read(SqlTransaction? transaction, CancellationToken ct)
    {
        // Inside a transaction, UPDLOCK,HOLDLOCK keeps the rows locked until commit, so no other
        // writer can change them between the version check and the write.
        var rows=await SqlRowReader.Read(connection,transaction,"SELECT Id,Yil,Ay,YiUfe FROM dbo.EnflasyonYiUfeTablosu "+(transaction==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" ORDER BY Yil DESC,Ay DESC,Id",timeout,ct);
        foreach(var row in rows)
        {
            row["version"]=Version(Convert.ToInt32(row["Id"]),row["Yil"]==null?null:Convert.ToInt32(row["Yil"]),row["Ay"]==null?null:Convert.ToInt32(row["Ay"]),row["YiUfe"]==null?null:Convert.ToDecimal(row["YiUfe"]));
            // The value becomes a string only after hashing, so the version is built from the
            // decimal.
            if(row["YiUfe"] is decimal value)row["YiUfe"]=value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return rows;
    }
    /// <summary>
    /// This expects rows from Read, because it reads the "version" key and the YiUfe string. A null
    /// YiUfe becomes 0.
    /// </summary>
    private static YiUfeRow[] Models(IEnumerable<Dictionary<string,object?>> rows)
        =>rows.Select(r=>new YiUfeRow(Convert.ToInt32(r["Id"]),r["Yil"]==null?null:Convert.ToInt32(r["Yil"]),r["Ay"]==null?null:Convert.ToInt32(r["Ay"]),
            r["YiUfe"]==null?0:YiUfeRules.Parse(Convert.ToString(r["YiUfe"],System.Globalization.CultureInfo.InvariantCulture)!),Convert.ToString(r["version"]))).ToArray();
    internal async Task<int[]> Save(YiUfeChange[] changes,CancellationToken ct)
    {
        using SqlTransaction transaction=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // A null Connection means the transaction has already ended. Rollback is passed
        // CancellationToken.None so that a cancelled request still rolls back.
        try
        {
            var db=Models(await Read(transaction,ct));
            // Apply runs on the locked rows before any write, and an exception from it rolls back
            // the whole batch.
            YiUfeRules.Apply(db,changes);
            var ids=new List<int>();
            // The returned ids follow the order of changes.
            foreach(var item in changes)ids.Add(await Write(transaction,item.Id,item.Yil,item.Ay,YiUfeRules.Parse(item.YiUfe),ct));
            await transaction.CommitAsync(ct);return ids.ToArray();
        }catch{if(transaction.Connection!=null)await transaction.RollbackAsync(CancellationToken.None);throw;}
    }
    private async Task<int> Write(SqlTransaction transaction,int id,int? year,int? month,decimal value,CancellationToken ct)
    {
        var values=new Dictionary<string,object?>{["YiUfe"]=value};
        // Year and month are set only on insert (id 0). An update changes only YiUfe.
        if(id==0){values["Yil"]=year;values["Ay"]=month;}
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,transaction,"EnflasyonYiUfeTablosu",timeout,ct),values,id==0);
        int result=await SqlRecordWriter.Write(connection,transaction,"EnflasyonYiUfeTablosu","Id",id,values,timeout,ct);
        await ErpBusinessLog.Write(connection,transaction,timeout,context.Company,context.UserId,context.UserName,13,7,result,"Yi-Üfe Oranları",id==0,ct);return result;
    }
    internal async Task<int> Seed(CancellationToken ct)
    {
        using SqlTransaction transaction=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try
        {
            var rows=await Read(transaction,ct);
            // Each missing standard row is inserted, and the count is returned. A result of 0
            // means nothing was added.
            var missing=YiUfeRules.MissingStandards(Models(rows));
            foreach(var row in missing)await Write(transaction,0,row.Yil,row.Ay,row.YiUfe,ct);
            await transaction.CommitAsync(ct);return missing.Length;
        }catch{if(transaction.Connection!=null)await transaction.RollbackAsync(CancellationToken.None);throw;}
    }
    internal async Task Delete(YiUfeDelete input,CancellationToken ct)
    {
        // An id of zero or less is rejected before any transaction is opened.
        if(input.Id<=0)throw new ArgumentException("Silinecek Yi-Üfe kaydını seçin.");
        using SqlTransaction transaction=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try
        {
            var row=(await Read(transaction,ct)).SingleOrDefault(r=>Convert.ToInt32(r["Id"])==input.Id);
            // A missing row or a different hash means the client's copy is stale, so nothing is
            // deleted.
            if(row==null||Convert.ToString(row["version"])!=input.Version)throw new InvalidOperationException("Yi-Üfe kaydı değişti veya silindi. Listeyi yenileyin.");
            using SqlCommand command=new("DELETE dbo.EnflasyonYiUfeTablosu WHERE Id=@id",connection,transaction){CommandTimeout=timeout};
            command.Parameters.AddWithValue("@id",input.Id);await command.ExecuteNonQueryAsync(ct);
            await ErpBusinessLog.Write(connection,transaction,timeout,context.Company,context.UserId,context.UserName,13,7,input.Id,"Yi-Üfe Oranları · Sil",false,ct,true);
            await transaction.CommitAsync(ct);
        }catch{if(transaction.Connection!=null)await transaction.RollbackAsync(CancellationToken.None);throw;}
    }
}
