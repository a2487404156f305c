/*
 * Fingerprints and deletes a material card and the rows in its owned tables on a SQL Server
 * connection. OwnedVersion builds one SHA-256 over the owned tables' rows for the id, so a caller
 * can compare it with an earlier value before deleting. Delete confirms the manifest's tables and
 * columns exist, finds dbo columns and foreign keys that refer to the material, and throws a 409
 * CardRuleException if any other row refers to the id. Only then does it delete the owned rows
 * and, last, the card itself. Q bracket-quotes each table and column name placed into the SQL
 * text.
 */
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record MaterialCreate(bool Services,int SourceId,string Scope,string SourceVersion,string ChildVersion,Dictionary<string,string> Values,string NumberMode="manual",int NumberId=0,bool CopyPrices=false,string NameConfirmation=null,bool CopyVariants=false,MaterialPendingFile[] Files=null);
internal sealed record MaterialDelete(int Id,string Version,string Scope,string OwnedVersion="");

internal static class SqlMaterialDeletion
{
    internal static async Task<string> OwnedVersion(SqlConnection c,SqlTransaction t,int id,MaterialDeleteManifest manifest,int timeout,CancellationToken ct)
    {
        // Table names are hashed along with the rows, so the same rows under a different table
        // give a different result.
        using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach(var table in manifest.Owned)
        {
            hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(table));
            // Locks are requested only when a transaction is passed, and ORDER BY ID keeps the row
            // order fixed so identical data always hashes the same.
            await using var cmd=new SqlCommand($"SELECT * FROM dbo.{Q(table)} {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE MalzemeId=@id ORDER BY ID",c,t){CommandTimeout=timeout};
            cmd.Parameters.AddWithValue("@id",id);
            await using var reader=await cmd.ExecuteReaderAsync(ct);
            while(await reader.ReadAsync(ct))
            {
                // Ordinal sorted keys make the serialized row independent of the column order the
                // reader returns.
                var row=new SortedDictionary<string,object>(StringComparer.Ordinal);
                for(var i=0;i<reader.FieldCount;i++)
                    row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i) is byte[] bytes?Convert.ToHexString(SHA256.HashData(bytes)):reader.GetValue(i);
                hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(row));
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    internal static async Task Delete(SqlConnection c,SqlTransaction t,int id,string company,MaterialDeleteManifest manifest,int timeout,CancellationToken ct)
    {
        // The full dbo table/column list serves both to check the manifest and to discover
        // reference columns by name.
        var columns=await SqlRowReader.Read(c,t,"SELECT t.name AS TableName,c.name AS ColumnName FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id WHERE s.name=N'dbo'",timeout,ct);
        // Each owned table must have a MalzemeId column, so a missing pair fails before anything
        // is counted or deleted.
        foreach(var rule in manifest.Blockers.Concat(manifest.Owned.Select(name=>new MaterialDeleteDependency(name,"MalzemeId"))))
            if(!columns.Any(r=>string.Equals((string)r["TableName"],rule.Table,StringComparison.OrdinalIgnoreCase)&&string.Equals((string)r["ColumnName"],rule.Column,StringComparison.OrdinalIgnoreCase)))
                throw new CardRuleException("Silme kontrolü için ERP tablo/alanı eksik: "+rule.Table+"."+rule.Column,409,null);
        var references = new HashSet<string>(new[]{"MalzemeId","AnaMalzemeId","MalzemeSinifId","ReceteMalzemeId","KarmaKoliMalzemeId","AksesuarMalzemeId","MuadilMalzemeId"},StringComparer.OrdinalIgnoreCase);
        // Owned tables are left out because their rows are deleted below, and Malzemeler.MalzemeId
        // is dropped because it is the card's own key.
        var dependencies=columns.Where(r=>references.Contains((string)r["ColumnName"])&&!manifest.Owned.Contains((string)r["TableName"],StringComparer.OrdinalIgnoreCase)).Select(r=>new MaterialDeleteDependency((string)r["TableName"],(string)r["ColumnName"])).Where(r=>!(r.Table.Equals("Malzemeler",StringComparison.OrdinalIgnoreCase)&&r.Column.Equals("MalzemeId",StringComparison.OrdinalIgnoreCase))).ToList();
        var foreign=await SqlRowReader.Read(c,t,"SELECT pt.name AS TableName,pc.name AS ColumnName FROM sys.foreign_key_columns fk JOIN sys.tables pt ON pt.object_id=fk.parent_object_id JOIN sys.schemas ps ON ps.schema_id=pt.schema_id JOIN sys.columns pc ON pc.object_id=fk.parent_object_id AND pc.column_id=fk.parent_column_id WHERE fk.referenced_object_id=OBJECT_ID(N'dbo.Malzemeler') AND ps.name=N'dbo'",timeout,ct);
        dependencies.AddRange(foreign.Where(r=>!manifest.Owned.Contains((string)r["TableName"],StringComparer.OrdinalIgnoreCase)).Select(r=>new MaterialDeleteDependency((string)r["TableName"],(string)r["ColumnName"])));
        var blockers=new List<string>();
        // Distinct drops pairs found by both the name scan and the foreign-key scan, using the
        // dependency type's equality.
        foreach(var dependency in dependencies.Distinct())
        {
            // On Malzemeler, a column such as AnaMalzemeId is counted without the card's own row,
            // so self-reference does not block.
            var self=dependency.Table.Equals("Malzemeler",StringComparison.OrdinalIgnoreCase)?" AND MalzemeId<>@id":"";
            // UPDLOCK,HOLDLOCK keep the counted range locked until the transaction ends, so no new
            // reference can appear between the check and the delete.
            var result=await SqlRowReader.Read(c,t,$"SELECT COUNT_BIG(*) AS Total FROM dbo.{Q(dependency.Table)} WITH(UPDLOCK,HOLDLOCK) WHERE {Q(dependency.Column)}=@id{self}",timeout,ct,("@id",id));
            if(Convert.ToInt64(result[0]["Total"])>0)blockers.Add(dependency.Table+"."+dependency.Column);
        }
        // All referencing table.column pairs are reported together rather than stopping at the
        // first.
        if(blockers.Count>0)throw new CardRuleException("Malzeme silinemez; bağlı kayıtlar var: "+string.Join(", ",blockers),409,null);
        foreach(var table in manifest.Owned)
        {
            // Only owned tables with a SirketKodu column get the company check, and a single row
            // under another company blocks the whole delete.
            if(columns.Any(r=>string.Equals((string)r["TableName"],table,StringComparison.OrdinalIgnoreCase)&&string.Equals((string)r["ColumnName"],"SirketKodu",StringComparison.OrdinalIgnoreCase)))
            {
                var rows=await SqlRowReader.Read(c,t,"SELECT COUNT_BIG(*) AS Total FROM dbo."+Q(table)+" WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu<>@company",timeout,ct,("@id",id),("@company",company));
                if(Convert.ToInt64(rows[0]["Total"])>0)throw new CardRuleException("Malzemeye başka şirket kapsamında bağlı kayıt bulundu; silme engellendi.",409,null);
            }
            await using var child=new SqlCommand("DELETE dbo."+Q(table)+" WHERE MalzemeId=@id",c,t){CommandTimeout=timeout};
            child.Parameters.AddWithValue("@id",id);
            await child.ExecuteNonQueryAsync(ct);
        }
        // A card that is still active, or belongs to another company, matches no row and so
        // affects 0 rows.
        await using var card=new SqlCommand("DELETE dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND Aktif=0",c,t){CommandTimeout=timeout};
        card.Parameters.AddWithValue("@id",id);
        card.Parameters.AddWithValue("@company",company);
        var affected=await card.ExecuteNonQueryAsync(ct);
        // The owned rows are already deleted by now, so undoing them depends on the caller's
        // transaction t.
        if(affected!=1)throw new CardRuleException("Malzeme silinemedi; işlem geri alındı.",409,null);
    }
    /// <summary>
    /// Closing brackets are doubled, so a]b becomes [a]]b].
    /// </summary>
    internal static string Q(string value)=>"["+value.Replace("]","]]")+"]";
}
