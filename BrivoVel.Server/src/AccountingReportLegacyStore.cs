/*
 * Stores saved pivot layouts in dbo.ReportsPivotLayout for one Modul/Tur pair. It can list them,
 * save one, delete one or mark one as the default. Each change opens a serializable transaction
 * and reads the rows again. It then compares their Version hash with the Version the caller got
 * from List and fails with 409 if they differ. The ErpBusinessLog entry is written inside the same
 * transaction, so the log entry and the row change commit or roll back together.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Quantum.Shared;

sealed class AccountingReportLegacyStore
{
    private readonly SqlConnection connection;
    private readonly AccountingVoucherContext context;
    /// <summary>
    /// logModule goes only to the business log, while legacyModule and legacyType limit every query
    /// to the Modul and Tur values this store owns.
    /// </summary>
    private readonly int timeout, logModule, legacyModule, legacyType;
    private readonly string reportName;
    public AccountingReportLegacyStore(SqlConnection connection,AccountingVoucherContext context,int timeout,int logModule=13,string reportName="Muhasebe analitik",int legacyModule=4,int legacyType=99){this.connection=connection;this.context=context;this.timeout=timeout;this.logModule=logModule;this.reportName=reportName;this.legacyModule=legacyModule;this.legacyType=legacyType;}
    /// <summary>
    /// Version is the SHA-256 of the rows serialized as JSON, in hex. Rows include ContentHash and
    /// both dates, so any change to a layout's name, design, dates or default flag gives a new
    /// Version, and so does an added or removed row.
    /// </summary>
    internal static string Version(List<Dictionary<string,object?>> rows)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows)));
    internal async Task<List<Dictionary<string,object?>>> Read(SqlTransaction? tx,CancellationToken ct)
    {
        // When HasDefault reports false, a constant 0 bit is selected instead, so every row keeps
        // the same keys and Version is computed the same way.
        bool has = await LegacyPivotSchema.HasDefault(this.connection,tx,this.timeout,ct);
        // Within the callers' serializable transaction, HOLDLOCK keeps the read locks until
        // commit, so the rows checked here cannot change before the write. With a null transaction
        // the locks last only for this statement.
        return await SqlRowReader.Read(this.connection,tx,"SELECT ID Id,Adi Name,"+(has?"Ondeger":"CAST(0 AS bit)")+" Ondeger,KayitTarihi,DuzenlemeTarihi,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Desing)) ContentHash FROM dbo.ReportsPivotLayout WITH(HOLDLOCK) WHERE Modul=@legacyModule AND Tur=@legacyType ORDER BY ID",this.timeout,ct,("@legacyModule",this.legacyModule),("@legacyType",this.legacyType));
    }
    /// <summary>
    /// Default is true for a bool true or for any value whose string form is "1".
    /// </summary>
    internal async Task<object> List(CancellationToken ct){var rows=await this.Read(null,ct);return new{Version=Version(rows),Rows=rows.Select(r=>new{Id=r["Id"],Name=r["Name"],Default=r["Ondeger"] is bool b&&b||Convert.ToString(r["Ondeger"])=="1"})};}
    internal async Task<int> Save(AccountingLegacySave f,byte[] xml,CancellationToken ct)
    {
        if(f.Scope!=this.context.Scope) throw new ErpAccessDeniedException();
        // Id 0 means insert and a positive Id means update. The trimmed name must be between 1 and
        // 100 characters.
        if(!f.Confirmed || f.Id<0 || string.IsNullOrWhiteSpace(f.Name) || f.Name.Trim().Length>100) throw new ArgumentException("Rapor adı ve ERP ortak düzen onayı gereklidir.");
        PivotXmlPolicy.Validate(xml);
        await using var tx=this.connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var rows=await this.Read(tx,ct);
        // A 409 also results when an update targets an Id that is not among the rows just read.
        if(f.Version!=Version(rows) || (f.Id>0 && !rows.Any(r=>Convert.ToInt32(r["Id"])==f.Id))) throw new CardRuleException("ERP pivot düzenleri değişti. Listeyi yenileyin.",409);
        await using var q=new SqlCommand{Connection=this.connection,Transaction=tx,CommandTimeout=this.timeout};
        q.Parameters.AddWithValue("@name",f.Name.Trim());q.Parameters.Add("@xml",System.Data.SqlDbType.Image).Value=xml;q.Parameters.AddWithValue("@id",f.Id);
        q.Parameters.AddWithValue("@legacyModule",this.legacyModule);q.Parameters.AddWithValue("@legacyType",this.legacyType);
        // The update rewrites only the design and the edit date, so @name is used only when
        // inserting. The Modul/Tur filter keeps the update away from rows that belong to other
        // modules or types.
        q.CommandText=f.Id==0?"INSERT dbo.ReportsPivotLayout(Adi,Modul,Tur,Desing,KayitTarihi) OUTPUT INSERTED.ID VALUES(@name,@legacyModule,@legacyType,@xml,GETDATE())":"UPDATE dbo.ReportsPivotLayout SET Desing=@xml,DuzenlemeTarihi=GETDATE() OUTPUT INSERTED.ID WHERE ID=@id AND Modul=@legacyModule AND Tur=@legacyType";
        // OUTPUT INSERTED.ID returns the new Id on insert or the updated Id on update.
        int id=Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        await ErpBusinessLog.Write(this.connection,tx,this.timeout,this.context.Company,this.context.UserId,this.context.UserName,this.logModule,307,id,this.reportName+" ERP pivot düzeni kaydedildi",f.Id==0,ct);
        // If any earlier step throws, disposing the uncommitted transaction rolls back the write
        // and the log entry.
        await tx.CommitAsync(ct);return id;
    }
    internal async Task Delete(AccountingLegacyDefault f,CancellationToken ct)
    {
        if(f.Scope!=this.context.Scope) throw new ErpAccessDeniedException();
        if(!f.Confirmed || f.Id<=0) throw new ArgumentException("Silinecek raporu seçip onaylayın.");
        await using var tx=this.connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var rows=await this.Read(tx,ct);
        if(f.Version!=Version(rows) || !rows.Any(r=>Convert.ToInt32(r["Id"])==f.Id)) throw new CardRuleException("ERP pivot düzenleri değişti. Listeyi yenileyin.",409);
        await using var q=new SqlCommand("DELETE dbo.ReportsPivotLayout WHERE ID=@id AND Modul=@legacyModule AND Tur=@legacyType",this.connection,tx){CommandTimeout=this.timeout};
        q.Parameters.AddWithValue("@id",f.Id);q.Parameters.AddWithValue("@legacyModule",this.legacyModule);q.Parameters.AddWithValue("@legacyType",this.legacyType);await q.ExecuteNonQueryAsync(ct);
        // The name for the log comes from the rows read before the delete, and the check above
        // ensures the Id is among them.
        await ErpBusinessLog.Write(this.connection,tx,this.timeout,this.context.Company,this.context.UserId,this.context.UserName,this.logModule,307,f.Id,this.reportName+" ERP pivot düzeni silindi",false,ct,true,null,ErpBusinessLog.Card(f.Id,rows.Single(r=>Convert.ToInt32(r["Id"])==f.Id)["Name"],null));
        await tx.CommitAsync(ct);
    }
    internal async Task SetDefault(AccountingLegacyDefault f,CancellationToken ct)
    {
        // The schema demand runs first, outside any transaction, before the scope and input
        // checks.
        await LegacyPivotSchema.DemandDefault(this.connection,null,this.timeout,ct);
        if(f.Scope!=this.context.Scope) throw new ErpAccessDeniedException();
        if(!f.Confirmed || f.Id<=0) throw new ArgumentException("Öndeğer için rapor seçip onaylayın.");
        await using var tx=this.connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var rows=await this.Read(tx,ct);
        if(f.Version!=Version(rows) || !rows.Any(r=>Convert.ToInt32(r["Id"])==f.Id)) throw new CardRuleException("ERP pivot düzenleri değişti. Listeyi yenileyin.",409);
        // Sets Ondeger to 1 on the chosen row and to 0 on every other row of this Modul/Tur, so
        // exactly one of them ends up as the default.
        await using var q=new SqlCommand("UPDATE dbo.ReportsPivotLayout SET Ondeger=CASE WHEN ID=@id THEN 1 ELSE 0 END WHERE Modul=@legacyModule AND Tur=@legacyType",this.connection,tx){CommandTimeout=this.timeout};
        q.Parameters.AddWithValue("@id",f.Id);q.Parameters.AddWithValue("@legacyModule",this.legacyModule);q.Parameters.AddWithValue("@legacyType",this.legacyType);await q.ExecuteNonQueryAsync(ct);
        await ErpBusinessLog.Write(this.connection,tx,this.timeout,this.context.Company,this.context.UserId,this.context.UserName,this.logModule,307,f.Id,this.reportName+" pivot ERP öndeğeri değiştirildi",false,ct);
        await tx.CommitAsync(ct);
    }
}
