/*
 * Loads and applies report designs stored in the ERP database table dbo.ReportsLayout. ErpSource
 * reads one design and checks that its SHA-256 hash still matches the version the client saw.
 * Apply then works inside one serializable transaction: it copies, sets as the mail default or
 * sets as every user's default, re-checking the version under update locks before it writes.
 * UserIds supplies the user list that the all-default action needs. The business log entry is
 * written in the same transaction, so the log and the changes commit or roll back together.
 */
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ReportLayoutAdvancedStore
{
    /// <summary>
    /// Rows whose company is NULL are shared by all companies. Any row count other than one is
    /// treated as no access. The hash is uppercase hex from Convert.ToHexString, compared
    /// case-insensitively against f.Version. DirectCopy and StandartDesing count as true only when
    /// the value is a boxed true. Copies fall back to 1 when the reader returns null.
    /// </summary>
    internal static async Task<ReportLayoutSource> ErpSource(SqlConnection c,int timeout,string company,
        BrivoVel.Application.ReportPrintFilter f,CancellationToken ct)
    {const string q="SELECT Adi,DirectCopy,StandartDesing,KopyaSayisi,Report FROM dbo.ReportsLayout WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)";
     var rows=await SqlRowReader.Read(c,null,q,timeout,ct,("@id",f.LayoutId),("@module",f.Module),("@type",f.Type),("@company",company));
     if(rows.Count!=1)throw new ErpAccessDeniedException();
     var r=rows[0];var xml=r["Report"] as byte[]??throw new BrivoVel.Application.CardRuleException("Dizayn boş.",409);
     if(!string.Equals(Convert.ToHexString(SHA256.HashData(xml)),f.Version,StringComparison.OrdinalIgnoreCase))
        throw new BrivoVel.Application.CardRuleException("Dizayn değişti. Listeyi yenileyin.",409);
     return new ReportLayoutSource(Convert.ToString(r["Adi"])??"",xml,r["DirectCopy"] is true,r["StandartDesing"] is true,
        r["KopyaSayisi"]==null?1:Convert.ToInt32(r["KopyaSayisi"]));
    }

    internal static async Task<int[]> UserIds(SqlConnection system,int timeout,CancellationToken ct)
    {
        // Reads from the system connection, not the company one, and has no filter.
        var rows=await SqlRowReader.Read(system,null,"SELECT ID FROM dbo.Kullanicilar",timeout,ct);
        return rows.Select(r=>Convert.ToInt32(r["ID"])).ToArray();
    }

    internal static async Task<int> Apply(SqlConnection c,int timeout,string company,int user,string userName,
        BrivoVel.Application.ReportPrintFilter f,ReportLayoutSource source,string action,int[] users,CancellationToken ct)
    {
        // Unknown actions fail before a transaction is opened.
        if(action is not ("copy-company" or "mail-default" or "all-default"))throw new ArgumentException("Dizayn komutu geçersiz.");
        // Serializable isolation together with UPDLOCK/HOLDLOCK keeps the checked version row and
        // the default rows stable until commit. An exception before CommitAsync makes the disposed
        // transaction roll back.
        using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=timeout};
        // One command is reused for every statement, so all parameters are bound once here. Only
        // copy-company adds the " (Kopya)" suffix to the name.
        foreach(var(name,value)in new[]{("@company",company as object),("@module",f.Module),("@type",f.Type),("@id",f.LayoutId),("@version",f.Version??""),
            ("@name",source.Name+(action=="copy-company"?" (Kopya)":"")),("@bytes",source.Bytes),("@copies",source.Copies),("@direct",source.DirectCopy),("@standard",source.Standard)})
            q.Parameters.AddWithValue(name,value);
        var id=f.LayoutId;
        // For an ERP design, mail-default and all-default change the existing row and keep its id.
        // HASHBYTES with style 2 yields hex without a 0x prefix, so it matches the format
        // ErpSource produced. A missing row gives an empty string and counts as changed.
        if(action!="copy-company"&&f.Erp)
        {q.CommandText="SELECT CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2) FROM dbo.ReportsLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)";
         var current=Convert.ToString(await q.ExecuteScalarAsync(ct));
         if(string.IsNullOrEmpty(current)||!string.Equals(current,f.Version,StringComparison.OrdinalIgnoreCase))throw new BrivoVel.Application.CardRuleException("Dizayn değişti. Listeyi yenileyin.",409);
        }
        else
        {if(action!="copy-company"){q.CommandText="SELECT CONVERT(varchar(64),CONVERT(varbinary(8),Revision),2) FROM dbo.WebReportLayout WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Modul=@module AND Tur=@type";
                var currentWeb=Convert.ToString(await q.ExecuteScalarAsync(ct));
                if(string.IsNullOrEmpty(currentWeb)||!string.Equals(currentWeb,f.Version,StringComparison.OrdinalIgnoreCase))throw new BrivoVel.Application.CardRuleException("Dizayn değişti. Listeyi yenileyin.",409);}
         q.CommandText="INSERT dbo.ReportsLayout(Adi,DirectCopy,KayitTarihi,Modul,KopyaSayisi,Report,SirketNo,StandartDesing,Tur) OUTPUT INSERTED.ID VALUES(@name,@direct,GETDATE(),@module,@copies,@bytes,@company,@standard,@type)";
         // Rebinding @id makes the later default updates and the log target the new row. For
         // example, mail-default on web layout 7 inserts ERP row 120, and 120 becomes the mail
         // default.
         id=Convert.ToInt32(await q.ExecuteScalarAsync(ct));q.Parameters["@id"].Value=id;
        }
        if(action=="mail-default")
        {q.CommandText="UPDATE dbo.ReportsLayout SET EmailStandartDesing=0 WHERE Modul=@module AND Tur=@type AND SirketNo=@company AND EmailStandartDesing=1;UPDATE dbo.ReportsLayout SET EmailStandartDesing=1 WHERE ID=@id";
         await q.ExecuteNonQueryAsync(ct);
        }
        // Distinct avoids upserting the same user twice. @target is removed after each pass so
        // that the next AddWithValue does not add a duplicate parameter. Each upsert updates first
        // and inserts only when no row was updated, in both the ERP default table and the web
        // preference table.
        if(action=="all-default")foreach(var target in users.Distinct()){q.Parameters.AddWithValue("@target",target);
            q.CommandText="UPDATE dbo.KullaniciDizaynOndegerleri WITH(UPDLOCK,HOLDLOCK) SET DizaynId=@id WHERE KullId=@target AND Modul=@module AND Tur=@type;IF @@ROWCOUNT=0 INSERT dbo.KullaniciDizaynOndegerleri(KullId,Modul,Tur,DizaynId) VALUES(@target,@module,@type,@id);UPDATE dbo.WebReportPrintPreference WITH(UPDLOCK,HOLDLOCK) SET LayoutId=@id,ErpSource=1 WHERE SirketKodu=@company AND UserId=@target AND Module=@module AND ReportType=@type;IF @@ROWCOUNT=0 INSERT dbo.WebReportPrintPreference(SirketKodu,UserId,Module,ReportType,LayoutId,ErpSource) VALUES(@company,@target,@module,@type,@id,1)";
            await q.ExecuteNonQueryAsync(ct);q.Parameters.RemoveAt("@target");}
        // The flag passed here is true exactly when this call inserted a new row.
        await ErpBusinessLog.Write(c,tx,timeout,company,user,userName,f.Module,f.Type,id,
            "Rapor dizaynı · "+action,action=="copy-company"||!f.Erp,ct,false,null,ErpBusinessLog.Card(id,source.Name,null));
        await tx.CommitAsync(ct);return id;
    }
}
