/*
 * Two guards refuse an operation while another table still refers to a record. DemandNoCode finds
 * every column with one of the given names and probes it for a text code. It limits each probe to
 * the company when the table has a company column. DemandNone adds the columns of foreign keys
 * pointing at the target key and probes all of them for an integer id. Both skip columns the owned
 * callback claims, can run against another database, lock what they read, and throw
 * CardRuleException on the first match.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SqlRecordReferenceGuard
{
    internal static async Task DemandNoCode(SqlConnection c,SqlTransaction t,int timeout,string value,string? company,string[] columns,
        Func<string,string,string,bool> owned,CancellationToken ct,string? database=null)
    {
        // A null database keeps the current one; otherwise catalog and table names are prefixed
        // with the bracketed database name.
        string prefix=database==null?"":Bracket(database)+".";
        var related=await SqlRowReader.Read(c,t,$"""
            SELECT s.name [schema],tb.name tab,col.name col,
             (SELECT TOP(1) scope.name FROM {prefix}sys.columns scope WHERE scope.object_id=tb.object_id AND scope.name IN(N'SirketKodu',N'SirketNo',N'AktifSirket') ORDER BY CASE scope.name WHEN N'SirketKodu' THEN 0 WHEN N'SirketNo' THEN 1 ELSE 2 END) scopeColumn
            FROM {prefix}sys.tables tb JOIN {prefix}sys.schemas s ON s.schema_id=tb.schema_id JOIN {prefix}sys.columns col ON col.object_id=tb.object_id
            WHERE col.name IN(SELECT value FROM STRING_SPLIT(@names,','))
            """,timeout,ct,("@names",string.Join(',',columns)));
        foreach(var r in related)
        {
            string schema=Convert.ToString(r["schema"])!;string table=Convert.ToString(r["tab"])!;string column=Convert.ToString(r["col"])!;
            // The callback gets schema, table and column; returning true treats that column as
            // part of the record and skips it.
            if(owned(schema,table,column))continue;
            string scopeColumn=Convert.ToString(r["scopeColumn"])!;
            // Without a company, or when the table has no company column, the probe checks every
            // company's rows.
            string scope=company!=null && !string.IsNullOrEmpty(scopeColumn)?" AND "+Bracket(scopeColumn)+"=@company":"";
            // UPDLOCK with HOLDLOCK keeps the probed range locked until the caller's transaction
            // ends.
            var used=await SqlRowReader.Read(c,t,$"SELECT TOP(1) 1 used FROM {prefix}{Bracket(schema)}.{Bracket(table)} WITH(UPDLOCK,HOLDLOCK) WHERE {Bracket(column)}=@value{scope}",timeout,ct,("@value",value),("@company",company));
            if(used.Count>0)throw new CardRuleException("Bağlı kayıt nedeniyle işlem yapılamaz: "+schema+"."+table+" ("+column+").");
        }
    }
    internal static async Task DemandNone(SqlConnection c,SqlTransaction t,int timeout,string target,string key,int id,
        string[] conventionalColumns,Func<string,string,string,bool> owned,CancellationToken ct,string? database=null)
    {
        string prefix=database==null?"":Quote(database)+".";
        // Each distinct name gets its own parameter, @name0, @name1 and so on; an empty list gives
        // IN(NULL), which matches nothing and leaves only the foreign key branch.
        var names=conventionalColumns.Distinct(StringComparer.Ordinal)
            .Select((name,i)=>(Parameter:"@name"+i,Value:(object)name)).ToArray();
        string typed=names.Length==0?"NULL":string.Join(",",names.Select(p=>p.Parameter));
        const string sql="""
            SELECT DISTINCT s.name [schema],tb.name tab,col.name col FROM sys.tables tb
            JOIN sys.schemas s ON s.schema_id=tb.schema_id JOIN sys.columns col ON col.object_id=tb.object_id
            WHERE col.name IN(%NAMES%)
            UNION
            SELECT s.name,tb.name,col.name FROM sys.foreign_key_columns fk
            JOIN sys.tables tb ON tb.object_id=fk.parent_object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id
            JOIN sys.columns col ON col.object_id=tb.object_id AND col.column_id=fk.parent_column_id
            JOIN sys.columns dest ON dest.object_id=fk.referenced_object_id AND dest.column_id=fk.referenced_column_id
            WHERE fk.referenced_object_id=OBJECT_ID(@target) AND dest.name=@key
            """;
        // Every "sys." in the text gets the database prefix, and the target name carries it too,
        // so OBJECT_ID resolves in that database. UNION drops columns found by both branches.
        var related=await SqlRowReader.Read(c,t,sql.Replace("%NAMES%",typed,StringComparison.Ordinal)
            .Replace("sys.",prefix+"sys.",StringComparison.Ordinal),timeout,ct,[.. names,("@target",prefix+"dbo."+target),("@key",key)]);
        foreach(var r in related)
        {
            string schema=Convert.ToString(r["schema"])!;string table=Convert.ToString(r["tab"])!;string column=Convert.ToString(r["col"])!;
            if(owned(schema,table,column))continue;
            var used=await SqlRowReader.Read(c,t,$"SELECT TOP(1) 1 used FROM {prefix}{Quote(schema)}.{Quote(table)} WITH(UPDLOCK,HOLDLOCK) WHERE {Quote(column)}=@id",timeout,ct,("@id",id));
            if(used.Count>0)throw new CardRuleException("Bağlı kayıt nedeniyle işlem yapılamaz: "+schema+"."+table+" ("+column+").");
        }
    }
    /// <summary>
    /// Bracket and Quote do the same thing: they wrap the value in brackets and double any closing
    /// bracket inside it.
    /// </summary>
    internal static string Bracket(string v)=>"["+v.Replace("]","]]")+"]";
    internal static string Quote(string value)=>"["+value.Replace("]","]]")+"]";
}
