/*
 * Loads an embedded JSON install catalog and uses it to bring a SQL Server application database up
 * to the expected dbo schema. OpenDatabase returns an open connection to the target database. When
 * that database is missing or has no user tables, it first creates it or sets its collation, under
 * a session app lock taken through master. EnsureSchema then reads the live column metadata,
 * creates missing tables, adds nullable missing columns and widens short varchar/nvarchar columns;
 * other mismatches come back as messages and are not altered. Lock takes a transaction-owned app
 * lock, so it is held until the transaction passed to it ends.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// Numbers and Currencies stay as raw JsonElement rows; Values turns each row into plain CLR
/// values.
/// </summary>
sealed record InstallCatalog(InstallTable[] Tables, InstallForeignKey[] ForeignKeys, Dictionary<string, JsonElement>[] Numbers, Dictionary<string, JsonElement>[] Currencies, InstallDesign[] Designs, InstallDesign[] MissingDesigns);

sealed class FirstInstallCatalog
{
    /// <summary>
    /// Used both when creating a database and when an empty existing database has a different
    /// collation.
    /// </summary>
    internal const string NewDatabaseCollation = "Turkish_CI_AS";
    internal InstallCatalog Data { get; }
    public FirstInstallCatalog()
    {
        using var stream = Open("catalog.json");
        // A catalog whose JSON is the literal null deserializes to null and throws instead of
        // leaving Data unset.
        Data = JsonSerializer.Deserialize<InstallCatalog>(stream, JsonOptions) ?? throw new InvalidOperationException("Kurulum kataloğu okunamadı.");
    }
    /// <summary>
    /// The resource name is "Quantum.FirstInstall." followed by the file name; a missing resource
    /// throws rather than returning null.
    /// </summary>
    internal static Stream Open(string file) => typeof(FirstInstallCatalog).Assembly.GetManifestResourceStream("Quantum.FirstInstall."+file) ?? throw new InvalidOperationException("Kurulum kaynağı bulunamadı.");
    /// <summary>
    /// Bracket-quotes an identifier, doubling every ']' so "a]b" becomes "[a]]b]"; every table,
    /// column, constraint and database name concatenated into SQL passes through here.
    /// </summary>
    internal static string Q(string value) => "[" + value.Replace("]","]]") + "]";
    internal static void DemandApplicationDatabase(string database)
    {
        // The name is trimmed and compared case-insensitively, so " Master " is rejected just like
        // an empty or blank name, with status 409.
        if(string.IsNullOrWhiteSpace(database)||new[]{"master","model","msdb","tempdb"}.Contains(database.Trim(),StringComparer.OrdinalIgnoreCase)) throw new CardRuleException("ERP için ayrı bir uygulama veritabanı tanımlayın.",409,null);
    }
    /// <summary>
    /// Strings stay strings, true and false become bools, and numbers go through GetInt32, so a
    /// value like 1.5 or one beyond Int32 range throws; objects, arrays and JSON null all become
    /// null.
    /// </summary>
    internal static Dictionary<string,object?> Values(Dictionary<string,JsonElement> row) => row.ToDictionary(x=>x.Key,x=>x.Value.ValueKind==JsonValueKind.String?(object?)x.Value.GetString():x.Value.ValueKind==JsonValueKind.Number?x.Value.GetInt32():x.Value.ValueKind==JsonValueKind.True?true:x.Value.ValueKind==JsonValueKind.False?false:null);
    internal async Task<string[]> EnsureSchema(SqlConnection connection,SqlTransaction? tx,int timeout,CancellationToken ct,bool loginOnly=false,Func<int,int,string,Task>? progress=null)
    {
        DemandApplicationDatabase(connection.Database);
        // In login-only mode the metadata query is narrowed to the LoginColumns tables, whose
        // names are inlined as N'...' literals.
        var inClause = loginOnly?" AND t.name IN ("+string.Join(',',LoginColumns.Keys.Select(x=>"N'"+x+"'"))+")":"";
        var rows = await SqlRowReader.Read(connection,tx,"SELECT t.name tableName,c.name columnName,TYPE_NAME(c.system_type_id) typeName,c.max_length length,c.is_nullable nullable,c.is_identity identityColumn,c.precision,c.scale,c.collation_name collationName FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=N'dbo'"+inClause,timeout,ct);
        // Builds a case-insensitive lookup of table name to column name to its metadata row.
        var tables = rows.GroupBy(x=>Convert.ToString(x["tableName"])!,StringComparer.OrdinalIgnoreCase).ToDictionary(x=>x.Key,x=>x.ToDictionary(y=>Convert.ToString(y["columnName"])!,StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase);
        var differences = new List<string>();
        var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var step = 0;
        // One extra step covers the foreign-key phase; each table is reported before step
        // increments, so the first report is (0,total).
        var total = Data.Tables.Length + 1;
        foreach(var table in Data.Tables)
        {
            if(progress is not null) await progress(step,total,table.Name+" tablosu kontrol ediliyor…");
            step++;
            // Skipped tables still count toward step, so progress advances evenly in both modes.
            if(loginOnly&&!LoginColumns.ContainsKey(table.Name)) continue;
            var qualified = "dbo."+Q(table.Name);
            // A missing table is created with every catalog column, even in login-only mode.
            if(!tables.TryGetValue(table.Name,out var columns))
            {
                var columnSql=table.Columns.Select(c=>Q(c.Name)+" "+c.SqlType+(c.Identity?" IDENTITY(1,1)":"")+(c.Nullable?" NULL":" NOT NULL"));
                // No primary key clause is written when the catalog lists no keys; otherwise it is
                // named PK_ plus the table name.
                var key=table.Keys.Length==0?"":", CONSTRAINT "+Q("PK_"+table.Name)+" PRIMARY KEY ("+string.Join(',',table.Keys.Select(Q))+")";
                await Execute(connection,tx,"CREATE TABLE "+qualified+"("+string.Join(',',columnSql)+key+");",timeout,ct);
                created.Add(table.Name);
                continue;
            }
            foreach(var expected in table.Columns)
            {
                if(loginOnly&&!LoginColumns[table.Name].Contains(expected.Name,StringComparer.OrdinalIgnoreCase)) continue;
                if(!columns.TryGetValue(expected.Name,out var actual))
                {
                    // A NOT NULL or identity column cannot simply be added to a table that may
                    // already hold rows, so it is only reported; any other missing column is added
                    // as NULL.
                    if(!expected.Nullable||expected.Identity) differences.Add(table.Name+"."+expected.Name+": zorunlu alan için özel güncelleme gerekiyor.");
                    else await Execute(connection,tx,"ALTER TABLE "+qualified+" ADD "+Q(expected.Name)+" "+expected.SqlType+" NULL;",timeout,ct);
                    continue;
                }
                // Type, identity and length checks run only in full mode.
                if(!loginOnly)
                {
                    var actualType=Convert.ToString(actual["typeName"])!;
                    // Only the base type is compared: "nvarchar(50)" becomes "nvarchar"; a live
                    // numeric column is accepted for an expected decimal.
                    var expectedType=expected.SqlType.Split('(')[0];
                    if(actualType!=expectedType&&!(actualType=="numeric"&&expectedType=="decimal")) { differences.Add(table.Name+"."+expected.Name+": tür farklı; otomatik dönüştürülmedi."); continue; }
                    if(expected.Identity!=(actual["identityColumn"] is true))
                    {
                        differences.Add(table.Name+"."+expected.Name+": identity farklı; değiştirilmedi.");
                        continue;
                    }
                    if((actualType is "varchar" or "nvarchar")
                        &&expected.SqlType.IndexOf('(') is var opening&&opening>=0&&expected.SqlType[..opening]==actualType)
                    {
                        var expectedLengthText=expected.SqlType[(opening+1)..^1];
                        // sys.columns.max_length is in bytes, so nvarchar(50) expects 100 while
                        // varchar(50) expects 50; "max" maps to -1, the value max_length reports
                        // for max columns.
                        var expectedLength=expectedLengthText=="max"?-1:int.Parse(expectedLengthText)*(actualType=="nvarchar"?2:1);
                        var actualLength=Convert.ToInt32(actual["length"]);
                        // Columns only ever widen: a live -1 (max) is never touched, and an
                        // nvarchar at 60 bytes against an expected nvarchar(50) (100 bytes) is
                        // altered.
                        if(actualLength>=0&&(expectedLength<0||actualLength<expectedLength))
                        {
                            // ALTER COLUMN restates the column's existing collation and
                            // nullability. The collation is inlined unquoted, so it is rejected
                            // unless it has only ASCII letters, digits and underscores.
                            var expectedCollation=Convert.ToString(actual["collationName"]);
                            if(expectedCollation is not null&&expectedCollation.Any(x=>!char.IsAsciiLetterOrDigit(x)&&x!='_')) throw new InvalidOperationException("SQL collation tanımı geçersiz.");
                            await Execute(connection,tx,"ALTER TABLE "+qualified+" ALTER COLUMN "+Q(expected.Name)+" "+expected.SqlType+(string.IsNullOrEmpty(expectedCollation)?"":" COLLATE "+expectedCollation)+(actual["nullable"] is true?" NULL":" NOT NULL")+";",timeout,ct);
                        }
                    }
                }
            }
        }
        if(progress is not null) await progress(Data.Tables.Length,total,"Tablo ilişkileri kontrol ediliyor…");
        // Foreign keys are added only when both tables were created in this call; existing tables
        // get no new constraints.
        foreach(var key in Data.ForeignKeys.Where(x=>created.Contains(x.Table)&&created.Contains(x.Parent)))
            await Execute(connection,tx,"ALTER TABLE dbo."+Q(key.Table)+" ADD CONSTRAINT "+Q(key.Name)+" FOREIGN KEY ("+string.Join(',',key.Columns.Select(Q))+") REFERENCES dbo."+Q(key.Parent)+"("+string.Join(',',key.ParentColumns.Select(Q))+")"+(key.Cascade?" ON DELETE CASCADE":""),timeout,ct);
        if(progress is not null) await progress(total,total,"ERP şeması kontrolü tamamlandı.");
        return differences.ToArray();
    }
    internal static async Task Execute(SqlConnection c,SqlTransaction? t,string sql,int timeout,CancellationToken ct){using var q=new SqlCommand(sql,c,t){CommandTimeout=timeout};await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// The scalar result goes through Convert.ToInt32, so a null result becomes 0.
    /// </summary>
    internal static async Task<int> Scalar(SqlConnection c,SqlTransaction? t,string sql,int timeout,CancellationToken ct){using var q=new SqlCommand(sql,c,t){CommandTimeout=timeout};return Convert.ToInt32(await q.ExecuteScalarAsync(ct));}

    /// <summary>
    /// XACT_ABORT is on, and the lock is exclusive and waits up to 30000 ms; a negative
    /// sp_getapplock result raises error 51090. The command timeout is at least 35 seconds so the
    /// 30-second wait ends first.
    /// </summary>
    internal static async Task Lock(SqlConnection c,SqlTransaction t,int timeout,CancellationToken ct) => await Execute(c,t,"SET XACT_ABORT ON;DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=N'Web App:DatabaseInstallation',@LockMode=N'Exclusive',@LockOwner=N'Transaction',@LockTimeout=30000;IF @r<0 THROW 51090,N'Veritabanı güncelleme işlemi sürüyor.',1;",Math.Max(35,timeout),ct);
    internal static async Task<SqlConnection> OpenDatabase(string connectionString,int timeout,CancellationToken ct)
    {
        // First tries the target database directly; if it already holds any user table it is
        // returned as is, without touching master.
        var target=new SqlConnectionStringBuilder(connectionString);
        DemandApplicationDatabase(target.InitialCatalog);
        var existing=new SqlConnection(connectionString);
        // An empty database falls through to the master path; its pool is cleared so later opens
        // get fresh physical connections.
        try{await existing.OpenAsync(ct); if(await Scalar(existing,null,"SELECT CASE WHEN EXISTS(SELECT 1 FROM sys.tables WHERE is_ms_shipped=0) THEN 1 ELSE 0 END",timeout,ct)==1) return existing;SqlConnection.ClearPool(existing);}
        catch(SqlException ex)when(ex.Number==4060){SqlConnection.ClearPool(existing);}
        catch{await existing.DisposeAsync();throw;}
        await existing.DisposeAsync();
        // The same credentials are reused against master to create or inspect the target database.
        var masterBuilder=new SqlConnectionStringBuilder(connectionString){InitialCatalog="master"};
        await using var master=new SqlConnection(masterBuilder.ConnectionString);
        await master.OpenAsync(ct);
        // Lock remains owned by the master session, so concurrent installers cannot race either the
        // empty-database check or, in this explicit administrative path, the database creation.
        using var gate=new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=30000;IF @r<0 THROW 51090,N'Veritabanı hazırlanıyor.',1;",master){CommandTimeout=timeout};
        // The lock resource includes the catalog name, so installers for different databases do
        // not block each other.
        gate.Parameters.AddWithValue("@resource","Web App:DatabaseCreation:"+target.InitialCatalog);
        await gate.ExecuteNonQueryAsync(ct);
        try
        {
        using var check=new SqlCommand("SELECT DB_ID(@name)",master){CommandTimeout=timeout};
        check.Parameters.AddWithValue("@name",target.InitialCatalog);
        // DB_ID returns NULL for an unknown name, which is the only case that creates the
        // database.
        if(await check.ExecuteScalarAsync(ct)==DBNull.Value) await Execute(master,null,"CREATE DATABASE "+Q(target.InitialCatalog)+" COLLATE "+NewDatabaseCollation,timeout,ct);
        // Emptiness is checked again through the three-part name, so tables added before the lock
        // was taken keep the database from being altered.
        var empty=await Scalar(master,null,"SELECT CASE WHEN EXISTS(SELECT 1 FROM "+Q(target.InitialCatalog)+".sys.tables WHERE is_ms_shipped=0) THEN 0 ELSE 1 END",timeout,ct)==1;
        if(empty)
        {
            check.CommandText="SELECT HAS_PERMS_BY_NAME(@name,'DATABASE','VIEW DEFINITION')";
            // Without VIEW DEFINITION, sys.tables may hide existing tables and an occupied
            // database would look empty, so this is refused with 409.
            if(Convert.ToInt32(await check.ExecuteScalarAsync(ct))!=1) throw new CardRuleException("Boş veritabanını doğrulamak için SQL şema okuma yetkisi gerekiyor.",409,null);
            check.CommandText="SELECT CONVERT(nvarchar(128),DATABASEPROPERTYEX(@name,'Collation'))";
            if(Convert.ToString(await check.ExecuteScalarAsync(ct))!=NewDatabaseCollation)
            {
                using var unused=new SqlConnection(connectionString);
                // A pooled connection must not outlive its ALTER statement; the next physical open
                // observes the database and server collation actually bound to the new connection.
                SqlConnection.ClearPool(unused);
                await Execute(master,null,"ALTER DATABASE "+Q(target.InitialCatalog)+" COLLATE "+NewDatabaseCollation,timeout,ct);
            }
        }
        // The caller owns and must dispose the returned connection; it is disposed here only if
        // opening fails.
        var connection=new SqlConnection(connectionString);
        try { await connection.OpenAsync(ct);return connection; }
        catch { await connection.DisposeAsync();throw; }
        }
        finally{gate.CommandText="EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner=N'Session';";await gate.ExecuteNonQueryAsync(CancellationToken.None);}
    }
    /// <summary>
    /// Case-insensitive so the catalog's JSON property names need not match the record's casing.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions=new(){PropertyNameCaseInsensitive=true};
    /// <summary>
    /// Per table, the only columns that login-only mode checks or adds; the same keys limit which
    /// tables it visits.
    /// </summary>
    static readonly Dictionary<string,string[]> LoginColumns=new(StringComparer.OrdinalIgnoreCase){["Kullanicilar"]=["ID","KullaniciAdi","AdiSoyadi","AdminYetki","FormFiltreleriSakla","ParolaKey","YetkiGrubuId","AktifSirket","AktifBolum"],["Sirketler"]=["ID","SirketKodu","Adi","Yıl","DatabaseAyri","SqlDatabaseName"],["Bolumler"]=["ID","BolumKodu","Adi","SirketKodu"],["KullaniciBolumYetki"]=["ID","KullaniciId","SirketNo","BolumNo","YetkiVar"],["KullaniciYetkileri"]=["Id","Program","KullaniciId","YetkiGrubuId","Oku"]};
}
