/*
 * Imports time-clock text lines into personnel work records, using one serializable transaction
 * per call. Run parses the text, then reads and locks the matching personnel, today's main header
 * and the existing work rows, and plans one insert or update per line. A preview call writes
 * nothing and returns a protected SHA-256 fingerprint of everything it read. An execute call must
 * send that token back with the same scope and a confirmation, or it fails with 409 before any
 * write. Insert is the shared helper that adds a row and returns its new Id.
 */
using System.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class LiperImportStore
{
    /// <summary>
    /// Every command runs on this connection inside the transaction that Run opens, and each one
    /// uses timeout as its CommandTimeout.
    /// </summary>
    SqlConnection connection;
    int timeout;
    /// <summary>
    /// company filters personnel by SirketKodu and guards each update. It is also part of Scope.
    /// </summary>
    string company;
    int companyId;
    int userId;
    string user;
    /// <summary>
    /// protector wraps the preview fingerprint so that a client cannot make up a matching version
    /// token.
    /// </summary>
    IDataProtector protector;
    public LiperImportStore(
        SqlConnection connection,
        int timeout,
        string company,
        int companyId,
        int userId,
        string userName,
        IDataProtector protector)
    {
        this.connection = connection;
        this.timeout = timeout;
        this.company = company;
        this.companyId = companyId;
        this.userId = userId;
        user = userName;
        this.protector = protector;
    }
    /// <summary>
    /// Scope ties a preview to this user and company, and execute rejects a request whose Scope
    /// differs.
    /// </summary>
    string Scope => $"{userId}:{companyId}:{company}:7-2-9";
    internal async Task<LiperImportResult> Run(
        LiperImportCommand input,
        bool execute,
        DateTime today,
        CancellationToken ct,
        bool canAdd = false,
        bool canEdit = false)
    {
        var lines = LiperImportRules.Parse(input.Text);
        // Serializable isolation and the UPDLOCK,HOLDLOCK hints keep the rows read below locked
        // until commit. During execute, the data that was checked therefore cannot change before
        // the writes.
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // Only dated lines contribute codes. RequestedCode repeats the matched code so that
            // each line can find its person.
            var personnel = await SqlRowReader.Read(connection, tx,
                "SELECT p.PersonelId,p.Kodu,p.Adi,xmlValues.value RequestedCode FROM dbo.Personel p WITH(UPDLOCK,HOLDLOCK) INNER JOIN " + SqlXmlList.Rows("@codes") + " ON p.Kodu=xmlValues.value WHERE p.SirketKodu=@company ORDER BY p.PersonelId",
                timeout, ct,
                ("@company", company), ("@codes", SqlXmlList.Serialize(lines.Where(l => l.Date is not null).Select(l => l.PersonnelCode).Distinct())));
            var mains = await SqlRowReader.Read(connection, tx,
                "SELECT TOP(1) * FROM dbo.PersonelCalismaMain WITH(UPDLOCK,HOLDLOCK) WHERE Tarih=@today ORDER BY Id",
                timeout, ct, ("@today", today.Date));
            // The date window runs from the earliest to the latest dated line, and both bounds
            // fall back to today when no line is dated. For example, lines dated the 3rd and the
            // 7th read rows from the 3rd through the 7th inclusive.
            var rows = await SqlRowReader.Read(connection, tx,
                "SELECT c.* FROM dbo.PersonelCalisma c WITH(UPDLOCK,HOLDLOCK) INNER JOIN dbo.Personel p ON p.PersonelId=c.PersonelId WHERE p.SirketKodu=@company AND p.Kodu IN(SELECT value FROM " + SqlXmlList.Rows("@codes") + ") AND c.Tarih>=@start AND c.Tarih<=@end ORDER BY c.Id",
                timeout, ct, ("@company", company), ("@codes", SqlXmlList.Serialize(lines.Where(l => l.Date is not null).Select(l => l.PersonnelCode).Distinct())),
                ("@start", lines.Where(l => l.Date is not null).Select(l => l.Date!.Value).DefaultIfEmpty(today.Date).Min()),
                ("@end", lines.Where(l => l.Date is not null).Select(l => l.Date!.Value).DefaultIfEmpty(today.Date).Max()));
            // Rows are keyed by (PersonelId, Tarih). When several rows share a key, only the first
            // one read, which has the lowest Id, is kept.
            var old = rows.GroupBy(r => (Convert.ToInt32(r["PersonelId"]), Convert.ToDateTime(r["Tarih"])))
                .ToDictionary(g => g.Key, g => new Dictionary<string, object?>(g.First(), StringComparer.OrdinalIgnoreCase));
            var plan = new List<(int ExistingId,int TempId,Dictionary<string,object?> Values)>();
            var result = new List<LiperImportRow>();
            int added = 0, updated = 0, skipped = 0;
            foreach(var line in lines)
            {
                // A line without a date gets no person and is skipped below.
                var person = line.Date is { } d ? personnel.FirstOrDefault(p => Convert.ToString(p["RequestedCode"]) == line.PersonnelCode) : null;
                if(line.Error is not null || person is null){ skipped++; result.Add(new(line.Number,line.PersonnelCode,"",line.Date,line.Time,line.Exit,line.Error??"Personel Bulunamadı !!!")); continue; }
                int person0 = Convert.ToInt32(person["PersonelId"]);
                var key = (person0,line.Date!.Value);
                bool exists = old.TryGetValue(key,out var current);
                int oldId = exists ? Convert.ToInt32(current!["Id"]) : 0;
                var log = new Dictionary<string,object?>{["PersonelId"]=person0,["Tarih"]=line.Date!.Value,["VardiyaId"]=0,["EksikCalismaSaat"]=0m,["FazlaCalismaSaat"]=0m};
                // Each line sets only its entry or exit time. VardiyaId and both hour totals are
                // set to zero, on updates as well.
                log[line.Exit?"CikisSaati":"GirisSaati"]=line.Time;
                if(!exists){ log["Aciklama"]="Pdks Aktarım " + line.Raw; old[key]=new(StringComparer.OrdinalIgnoreCase){["Id"]= -line.Number}; added++; }
                else updated++;
                plan.Add((oldId,-line.Number,log));
                result.Add(new(line.Number,line.PersonnelCode,Convert.ToString(person["Adi"])??"",line.Date,line.Time,line.Exit,exists?"Güncellendi.":"Eklendi"));
            }
            // The hash covers the scope, the date, the parsed lines and every row read, so any
            // change between preview and execute gives a different value.
            var fingerprint=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new{Scope,today=today.Date,lines,personnel,mains,rows}))));
            // Commit here only releases the locks, since a preview writes nothing.
            if(!execute){ await tx.CommitAsync(ct); return new(Scope,protector.Protect(fingerprint),result,added,updated,skipped,$"{added} eklenecek, {updated} güncellenecek, {skipped} satır atlanacak."); }
            string? candidate=null;
            // A missing or altered token fails to unprotect and leaves candidate null, which then
            // fails the check below.
            try{candidate=protector.Unprotect(input.Version??"");}catch(System.Security.Cryptography.CryptographicException){}
            if(!input.Confirmed || input.Scope!=Scope || candidate!=fingerprint)
                throw new CardRuleException("Önizleme, kayıtlar veya işlem kapsamı değişti. Dosyayı yeniden önizleyin.",409);
            // Creating today's main header needs add rights, even when every line is an update.
            if((added>0 || mains.Count==0) && !canAdd || updated>0 && !canEdit) throw new ErpAccessDeniedException();
            int mainId = mains.Count>0 ? Convert.ToInt32(mains[0]["Id"]) : await Insert("PersonelCalismaMain",new()
            {["Aciklama"]="Pdks Aktarım Liper",["Durumu"]=1,["DurumYazi"]="Gerçek",["Onay"]=false,["Tarih"]=today.Date,["VardiyaId"]=0}, tx, ct);
            var inserted=new Dictionary<int,int>();
            foreach(var item in plan)
            {
                item.Values["MainId"]=mainId;
                // A negative id points to a row inserted earlier in this loop. Plan order puts
                // that insert first.
                int rowId = item.ExistingId<0 ? inserted[item.ExistingId] : item.ExistingId;
                if(rowId==0)
                {
                    rowId=await Insert("PersonelCalisma",item.Values,tx,ct);
                    inserted[item.TempId]=rowId;
                    continue;
                }
                const string updateTable="PersonelCalisma";
						var updateFields=string.Join(",",item.Values.Keys.Select((f,i)=>$"[{f}]=@p{i}"));
						// The join on Personel limits updates to this company's staff. Any
						// affected count other than one throws, and the transaction is disposed
						// without a commit.
						using var update=new SqlCommand($"UPDATE c SET {updateFields} FROM dbo.{updateTable} c INNER JOIN dbo.Personel p ON p.PersonelId=c.PersonelId WHERE c.Id=@id AND p.SirketKodu=@company",connection,tx){CommandTimeout=timeout};
						int uindex=0; foreach(var v in item.Values.Values) update.Parameters.AddWithValue("@p"+uindex++,v??DBNull.Value);
						update.Parameters.AddWithValue("@id",rowId); update.Parameters.AddWithValue("@company",company);
						if(await update.ExecuteNonQueryAsync(ct)!=1) throw new CardRuleException("Personel çalışma kaydı değişti. Yeniden önizleyin.",409);
            }
            // The summary log is written in the same transaction, so it is kept only if the import
            // commits.
            await ErpBusinessLog.Write(connection,tx,timeout,company,userId,user,7,9,mainId,$"Liper PDKS aktarımı: {added} eklendi, {updated} güncellendi, {skipped} atlandı.",added>0,ct);
            await tx.CommitAsync(ct);
            return new(Scope,null,result,added,updated,skipped,$"{added} kayıt eklendi, {updated} kayıt güncellendi, {skipped} satır atlandı.");
        }
        finally { tx.Dispose(); }
    }
    /// <summary>
    /// Column names come from the dictionary keys, and the values go in as positional parameters,
    /// with null sent as DBNull. OUTPUT INSERTED.Id returns the new row's Id inside the caller's
    /// transaction.
    /// </summary>
    async Task<int> Insert(string table,Dictionary<string,object?> values,SqlTransaction tx,CancellationToken ct)
    {
        var fields=values.Keys.ToArray();
        var sql=$"INSERT dbo.[{table}](" + string.Join(",",fields.Select(f=>"["+f+"]"))
            + ") OUTPUT INSERTED.Id VALUES(" + string.Join(",",fields.Select((_,i)=>"@p"+i)) + ")";
        using var command=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};
        for(int i=0;i<fields.Length;i++) command.Parameters.AddWithValue("@p"+i,values[fields[i]]??DBNull.Value);
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct));
    }
}
/// <summary>
/// These request records carry a scope string and options, and nothing in this class reads them.
/// </summary>
internal sealed record LoadingBillingPreview(string Scope, DateTime? Date = null, bool Hidden = false, bool CheckTaxpayer = false);
internal sealed record LoadingBillingSave(string Scope, OrderConversionInput[] Items, bool Confirmed = false);
