/*
 * Checks, inside the caller's transaction, whether a set of root records can be removed without
 * leaving outside references behind. The first pass reads every foreign key that points at a dbo
 * table and, for each root, probes each referencing table for a child row linked to that root. The
 * second pass reads columns that belong to no foreign key, keeps those whose names are on a
 * per-root-table list of id column names, and probes them for the root's id. Both passes skip rows
 * listed as owned and throw CardRuleException on the first hit. An empty roots list returns at
 * once.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Linq;
namespace BrivoVel.Server;
internal sealed record OwnedSqlRecord(string Table,string Key,int Id);

internal static class SqlOwnedRecordGraph
{
    /// <summary>
    /// Bracket-quotes an identifier and doubles any closing bracket, so "a]b" becomes "[a]]b]".
    /// </summary>
    static string Q(string value)=>"["+value.Replace("]","]]")+"]";
    internal static async Task DemandRemovable(SqlConnection c,SqlTransaction t,IReadOnlyList<OwnedSqlRecord> roots,IReadOnlyList<OwnedSqlRecord> additionalOwned,int timeout,CancellationToken ct)
    {
        if(roots.Count==0)return;
        // Roots are added to the owned list, so rows that are themselves being removed are
        // excluded from every probe along with the additional owned rows.
        var owned=roots.Concat(additionalOwned).ToArray();
        var fks=await SqlRowReader.Read(c,t,"""
            SELECT fk.constraint_object_id ConstraintId,s.name [Schema],tb.name [Table],cl.name [Field],rt.name RootTable,rc.name RootField
            FROM sys.foreign_key_columns fk JOIN sys.tables tb ON tb.object_id=fk.parent_object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id
            JOIN sys.columns cl ON cl.object_id=tb.object_id AND cl.column_id=fk.parent_column_id JOIN sys.tables rt ON rt.object_id=fk.referenced_object_id JOIN sys.schemas rs ON rs.schema_id=rt.schema_id
            JOIN sys.columns rc ON rc.object_id=rt.object_id AND rc.column_id=fk.referenced_column_id WHERE rs.name='dbo'
            """,timeout,ct);
        foreach(var root in roots)
        {
            // Grouping by constraint id keeps the columns of a composite foreign key together, so
            // the relation below joins every column pair with AND.
            foreach(var group in fks.Where(r=>S(r,"RootTable")==root.Table).GroupBy(r=>r["ConstraintId"]))
            {
                var f=group.First();var schema=S(f,"Schema");var table=S(f,"Table");
                var relation=string.Join(" AND ",group.Select(r=>"child."+Q(S(r,"Field"))+"=parent."+Q(S(r,"RootField"))));
                // UPDLOCK with HOLDLOCK keeps the probed ranges locked until the transaction ends,
                // so the result still holds when the caller goes on to remove the roots.
                string sql=$"SELECT TOP(1) 1 N FROM {Q(schema)}.{Q(table)} child WITH(UPDLOCK,HOLDLOCK) WHERE EXISTS(SELECT 1 FROM dbo.{Q(root.Table)} parent WITH(HOLDLOCK) WHERE parent.{Q(root.Key)}=@id AND {relation})"+Exclude(schema,table,ref owned);
                var rows=await SqlRowReader.Read(c,t,sql,timeout,ct,("@id",root.Id));
                if(rows.Count>0)throw new CardRuleException("Bağlı ödeme kaydının dış ilişkisi var: "+schema+"."+table+". İşlem yapılmadı.");
            }
        }
        var columns=await SqlRowReader.Read(c,t,"SELECT s.name [Schema],tb.name [Table],cl.name [Field] FROM sys.tables tb JOIN sys.schemas s ON s.schema_id=tb.schema_id JOIN sys.columns cl ON cl.object_id=tb.object_id WHERE NOT EXISTS(SELECT 1 FROM sys.foreign_key_columns fk WHERE fk.parent_object_id=tb.object_id AND fk.parent_column_id=cl.column_id)",timeout,ct);
        foreach(var root in roots)
        {
            // Tables not listed here get an empty name list, so the second pass probes nothing for
            // them.
            var names=root.Table switch {
                "CariHareketleri" => new[]{"CariHareketId","KarsiIslemCariHareketId","CariHareketBorcId","CariHareketAlacakId"},
                "KasaFisleri" => new[]{"KasaFisId","KasaFisleriId","KasaHareketId"},
                "KrediKartHarcama" => new[]{"HarcamaId","KrediKartHarcamaId","PesinKartHarcamaId","KrediKartiHarcamaFisId"},
                "BankaHareketleri" => new[]{"BankaHareketId"},
                "CariHareketFisleri" => new[]{"CariHareketFisId","PesinPosFisId"},
                _ => Array.Empty<string>()};
            foreach(var r in columns.Where(r=>names.Contains(S(r,"Field"),StringComparer.OrdinalIgnoreCase)))
            {
                var schema=S(r,"Schema");var table=S(r,"Table");var field=S(r,"Field");
                // Skips the root's own key column, which would otherwise always find the root row
                // itself.
                if(schema=="dbo" && table==root.Table && field==root.Key)continue;
                string sql=$"SELECT TOP(1) 1 N FROM {Q(schema)}.{Q(table)} child WITH(UPDLOCK,HOLDLOCK) WHERE child.{Q(field)}=@id"+
                    (schema=="dbo"?Exclude("dbo",table,ref owned):"");
                var rows=await SqlRowReader.Read(c,t,sql,timeout,ct,("@id",root.Id));
                if(rows.Count>0)throw new CardRuleException("Bağlı ödeme kaydının dış ilişkisi var: "+schema+"."+table+" · "+field+". İşlem yapılmadı.");
            }
        }
    }
    /// <summary>
    /// Builds one NOT IN clause per key column of the owned records in the given table, matched by
    /// table name alone; for example owned (KasaFisleri,KasaFisId,7) and (KasaFisleri,KasaFisId,9)
    /// give " AND child.[KasaFisId] NOT IN(7,9)". Returns an empty string for any schema other than
    /// dbo.
    /// </summary>
    static string Exclude(string schema,string table,ref OwnedSqlRecord[] owned)=>schema!="dbo"?"":string.Concat(owned.Where(o=>o.Table==table).GroupBy(o=>o.Key).Select(g=>" AND child."+Q(g.Key)+" NOT IN("+string.Join(',',g.Select(o=>o.Id))+")"));
    /// <summary>
    /// Reads a row value as text; a key missing from the row makes the dictionary indexer throw.
    /// </summary>
    internal static string S(Dictionary<string,object?> r,string k)=>Convert.ToString(r[k])??"";
}
