using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Document link rules use the MuhasebeBaglantiKodlari and
// MuhasebeBaglantiKodlariCekSenet tables.  The table is chosen by the cheque
// flag only and is never a client-selectable table name.
internal sealed class DocumentAccountingLinkStore
{
    readonly SqlConnection C; readonly SqlTransaction T; readonly DocumentAccountingLinkContext Q;
    readonly int Timeout; readonly bool Cheque;
    public DocumentAccountingLinkStore(SqlConnection c, SqlTransaction t, DocumentAccountingLinkContext context, int timeout, bool cheque){C=c;T=t;Q=context;Timeout=timeout;Cheque=cheque;}
    string Table=>Cheque?"MuhasebeBaglantiKodlariCekSenet":"MuhasebeBaglantiKodlari";
    /// <summary>
    /// Binds the version token to company, user and table, so a token issued for the cheque table
    /// or another user never matches.
    /// </summary>
    internal string Scope=>Q.User.Company+":"+Q.User.CompanyId+":"+Q.User.UserId+":"+Table;
    /// <summary>
    /// UPDLOCK and HOLDLOCK keep these rows locked until the transaction ends, so the version check
    /// and the writes below see the same state. ORDER BY Id makes the row order, and so the version
    /// hash, deterministic.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Rows(CancellationToken ct)=>await SqlRowReader.Read(C,T,$"SELECT * FROM dbo.[{Table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",Timeout,ct,("@company",Q.User.Company));
    /// <summary>
    /// Any change to any column of any row, or to the set of rows, changes this hash. The client
    /// must echo it back unchanged for Save to proceed.
    /// </summary>
    internal static string Version(List<Dictionary<string,object?>> rows)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows)));
    internal async Task Save(DocumentAccountingLinkSave input,CancellationToken ct)
    {
        var rows=await Rows(ct);
        // VDOC-292: reject payloads containing null rows or out-of-range ids.
        // Id>0 rows update/delete existing records; Id=0 rows insert new ones.
        // Negative IDs are invalid (SQL IDENTITY starts at 1 and is never negative).
        // Null row entries are rejected before any .Type / .AccountId access.
        if(input.Scope!=Scope||input.Version!=Version(rows))throw new CardRuleException("Muhasebe bağlantı kodları değişmiş; ekranı yeniden açın.");
        // Id 0 rows may repeat because each one is a separate insert, but positive ids must be
        // unique. A row may not be both saved and deleted in one request. Each list is capped at
        // 5000 entries.
        if(input.Rows is null
            || input.Deleted is null
            || input.Rows.Any(r=>r is null)
            || input.Rows.Count>5000
            || input.Deleted.Length>5000
            || input.Rows.Any(r=>r.Id < 0)
            || input.Rows.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1)
            || input.Deleted.Distinct().Count()!=input.Deleted.Length
            || input.Rows.Any(r=>input.Deleted.Contains(r.Id)))
            throw new ArgumentException("Bağlantı satırları geçersiz.");
        // Each kind of change needs its own permission, so an edit-only user cannot slip in an
        // insert or a delete.
        if((input.Rows.Any(r=>r.Id==0)&&!Q.Add)||(input.Rows.Any(r=>r.Id>0)&&!Q.Edit)||(input.Deleted.Length>0&&!Q.Delete))throw new ErpAccessDeniedException();
        if(input.Deleted.Length>0&&!input.Confirmed)throw new ArgumentException("Bağlantı kodlarını silmek için açık onay gereklidir.");
        var existing=rows.Select(r=>Convert.ToInt32(r["Id"])).ToHashSet();
        // Ids outside this company's locked rows are reported as access denied rather than not
        // found.
        if(input.Rows.Where(r=>r.Id>0).Select(r=>r.Id).Concat(input.Deleted).Any(id=>!existing.Contains(id)))throw new ErpAccessDeniedException();
        var accounts=await SqlRowReader.Read(C,T,"SELECT Id,Kod,Aktif FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company",Timeout,ct,("@company",Q.User.Company));
        var schema=await SqlRecordSchema.Read(C,T,Table,Timeout,ct);
        foreach(var row in input.Rows)
        {
            // VDOC-291: reject a save that would link a grup/kebir or inactive
            // account before ever reaching the DB.  Check the Type against the
            // allowed set for the table first so a type violation is a 400 not a
            // DB exception.
            if((Cheque&&!(row.Type is 1 or 2 or 3 or 4))
                ||(!Cheque&&!(row.Type is 1 or 2 or 3 or 4 or 11 or 12 or 13 or 14))
                ||row.AccountId<0||row.ProjectId<0)
                throw new ArgumentException("Bağlantı türü veya hesap seçimi geçersiz.");
            if(row.AccountId>0)
            {
                // Reject inactive accounts: a seeded link to an inactive account
                // is unreachable from the enabled dropdown list and nonfunctional.
                // Check the loaded list first (no extra query for the common case
                // of a known account) so we avoid a round-trip per row.
                var linkedAccount=accounts.SingleOrDefault(a=>Convert.ToInt32(a["Id"])==row.AccountId);
                if(linkedAccount is null || linkedAccount["Aktif"] is false)
                    throw new ArgumentException("Aktif bir alt muhasebe hesabı seçin; grup/kebir hesap kullanılamaz.");
                if(await DocumentAccountingAccountPolicy.HasChildren(
                    C,T,Q.User.Company,Convert.ToString(linkedAccount["Kod"])!,Timeout,ct))
                    throw new ArgumentException("Aktif bir alt muhasebe hesabı seçin; grup/kebir hesap kullanılamaz.");
            }
            if(row.ProjectId>0 && (await SqlRowReader.Read(C,T,"SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Durumu=0",Timeout,ct,("@id",row.ProjectId),("@company",Q.User.Company))).Count!=1)throw new ErpAccessDeniedException();
            var values=new Dictionary<string,object?>{["Aciklama"]=row.Description??"",["TurKodu"]=row.Type,["HesapId"]=row.AccountId,["ProjeId"]=row.ProjectId,["SirketKodu"]=Q.User.Company};
            // The two supported tables intentionally have different mandatory
            // columns; supplying every possible field would insert nulls into
            // NOT NULL columns absent from the other visible table.  Select the
            // table shape, then pass the ordinary schema validator.
            if(Cheque)
            {
                // VDOC-290: surface payload from/to range reversal as 400 instead
                // of allowing a DB CHECK-constraint violation to reach the client.
                if(row.From.HasValue && row.To.HasValue && row.From.Value>row.To.Value)
                    throw new ArgumentException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
                // A null currency means all currencies; an explicit value must be positive and
                // must exist.
                if(row.CurrencyId is int currency && currency<=0)throw new ArgumentException("Döviz türü geçersiz; tüm dövizler için boş bırakın.");
                if(row.CurrencyId is int existingCurrency && (await SqlRowReader.Read(C,T,"SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id",Timeout,ct,("@id",existingCurrency))).Count!=1)throw new ArgumentException("Döviz türü bulunamadı.");
                values["Baslangictarihi"]=row.From;values["BitisTarihi"]=row.To;values["DovizTuru"]=row.CurrencyId;
            }
            else if(!decimal.TryParse(row.VatRate??"0",NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var vat))throw new ArgumentException("KDV oranı geçersiz.");
            else values["KdvOrani"]=vat;
            if(!Cheque)
            {
                values["AmbarKodu"]=row.Warehouse??"";values["MalzemeKategoriKodu"]=row.MaterialCategory??"";values["CariGrupKodu"]=row.CustomerGroup??"";
            }
            SqlRecordSchema.Validate(schema,values,row.Id==0);
            await using var q=new SqlCommand{Connection=C,Transaction=T,CommandTimeout=Timeout};int p=0;foreach(var v in values)q.Parameters.AddWithValue("@p"+p++,v.Value??DBNull.Value);
            // Column names come only from the fixed keys of values, and every value is passed as
            // @p0, @p1 and so on, in dictionary order.
            q.CommandText=row.Id==0?$"INSERT dbo.[{Table}]({string.Join(',',values.Keys.Select(f=>"["+f+"]"))}) OUTPUT INSERTED.Id VALUES({string.Join(',',Enumerable.Range(0,values.Count).Select(i=>"@p"+i))})":$"UPDATE dbo.[{Table}] SET {string.Join(',',values.Keys.Select((f,i)=>"["+f+"]=@p"+i))} OUTPUT INSERTED.Id WHERE Id=@id AND SirketKodu=@company";
            if(row.Id>0){q.Parameters.AddWithValue("@id",row.Id);q.Parameters.AddWithValue("@company",Q.User.Company);}
            // With OUTPUT INSERTED.Id, an UPDATE that matches no row of this company returns null.
            // Convert.ToInt32(null) is 0, so that case ends in denial.
            var id=Convert.ToInt32(await q.ExecuteScalarAsync(ct));if(id<=0)throw new ErpAccessDeniedException();
            // VDOC-309: write an audit record within the open transaction so it
            // is committed or rolled-back atomically with the accounting link
            // save.  The log is inserted before COMMIT; any SQL error downstream
            // of this point rolls back both the link change and the audit record
            // together, preventing lost accountability.
            await ErpBusinessLog.Write(C,T,Timeout,Q.User.Company,Q.User.UserId,Q.User.UserName,11,Cheque?8:4,id,"Muhasebe bağlantı kodu",row.Id==0,ct);
        }
        foreach(var id in input.Deleted)
        {
            // The delete is refused whenever any foreign key referencing this table has a cascade
            // or set action (delete_referential_action other than 0), because such a key would
            // change other tables silently.
            var fk=await SqlRowReader.Read(C,T,"SELECT TOP(1) name FROM sys.foreign_keys WHERE referenced_object_id=OBJECT_ID(@table) AND delete_referential_action<>0",Timeout,ct,("@table","dbo."+Table));
            if(fk.Count>0)throw new CardRuleException("Bağlantı tanımının otomatik silme bağı doğrulanamadı; bağlı kayıtlar silinmedi.");
            await using var q=new SqlCommand("DELETE dbo.["+Table+"] WHERE Id=@id AND SirketKodu=@company",C,T){CommandTimeout=Timeout};
            q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",Q.User.Company);
            // Exactly one row must go; zero means the id is not in this company.
            if(await q.ExecuteNonQueryAsync(ct)!=1)throw new ErpAccessDeniedException();
            // VDOC-309: audit delete within the open transaction (same rationale as save).
            await ErpBusinessLog.Write(C,T,Timeout,Q.User.Company,Q.User.UserId,Q.User.UserName,11,Cheque?8:4,id,"Muhasebe bağlantı kodu silindi",false,ct,true);
        }
    }
}

internal static class DocumentAccountingTextPolicy
{
    internal static readonly string[] Fields={"Kod","SirketKodu","AmbarKodu","MalzemeKategoriKodu","CariGrupKodu"};
    internal static async Task<Func<string,string,string,bool>> Create(SqlConnection c,SqlTransaction t,IEnumerable<string> tables,IEnumerable<object> records,int timeout,CancellationToken ct,IReadOnlyList<string>? selectedFields=null)
    {
        var fields=selectedFields??Fields;
        // A caller-supplied field list must be non-empty and a subset of Fields.
        if(fields.Count==0||fields.Except(Fields).Any())throw new ArgumentException("Muhasebe karşılaştırma alanları geçersiz.");
        // One catalog round trip learns only the selected columns' collations;
        // no table contents are fetched.
        var metadata=await SqlRowReader.Read(c,t,$"SELECT c.name field,c.collation_name collationName FROM sys.columns c INNER JOIN sys.tables t ON t.object_id=c.object_id INNER JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=N'dbo' AND t.name IN(SELECT value FROM {SqlXmlList.Rows("@tables")}) AND c.name IN(SELECT value FROM {SqlXmlList.Rows("@fields")}) AND c.collation_name IS NOT NULL",timeout,ct,("@tables",SqlXmlList.Serialize(tables)),("@fields",SqlXmlList.Serialize(fields)));
        var collations=new Dictionary<string,string>(StringComparer.Ordinal);
        // A field without exactly one collation cannot be authoritatively
        // column-scoped in this database; fail closed instead of comparing it
        // under another or the connection's host collation.
        foreach(var field in fields)
        {
            var names=metadata.Where(r=>Convert.ToString(r["field"])==field).Select(r=>Convert.ToString(r["collationName"])).Distinct().ToArray();
            // The collation name is spliced into SQL text below, so only ASCII letters, digits and
            // underscores are accepted.
            if(names.Length!=1||names[0]!.Any(ch=>!char.IsAsciiLetterOrDigit(ch)&&ch!='_'))
            {
                throw new CardRuleException(field+" muhasebe kodu karşılaştırma düzeni doğrulanamadı.");
            }
            collations[field]=names[0]!;
        }
        var recordArray=records.ToArray();
        // Every delimiter position inside a record's Kod yields a prefix that is
        // compared alongside the record's own text values.
        var companions=recordArray.Select(r=>r.GetType().GetProperty("Kod")?.GetValue(r) as string).Where(s=>s?.Length>1).SelectMany(s=>Enumerable.Range(1,s!.Length-1).Where(i=>".,- ()*_".Contains(s[i])).Select(i=>s[..i]));
        // Every candidate receives a dense equality class in each distinct
        // column collation.  The candidate set is capped at 100000 values;
        // exceeding that bound is an explicit denial rather than a truncated
        // success path.
        var values=recordArray.SelectMany(r=>r.GetType().GetProperties().Where(p=>p.PropertyType==typeof(string)).Select(p=>(string?)p.GetValue(r))).Where(s=>s is not null)
            .SelectMany(s=>new[]{s!,s!.Trim()}).Concat(companions).Append(string.Empty).Distinct(StringComparer.Ordinal).ToArray();
        if(values.Length>100000)throw new CardRuleException("Muhasebe kodu metin karşılaştırma kapsamı çok büyük; kısmi hesap seçilmedi.");
        var groups=new Dictionary<string,Dictionary<string,long>>(StringComparer.Ordinal);
        // Identical catalog collations share one table-valued dense-rank query.
        foreach(var collation in collations.Values.Distinct())
        {
            // [key] is the index into values. DENSE_RANK gives strings that are equal under the
            // collation the same class; under a case-insensitive collation, "abc" and "ABC" share
            // one number.
            var rows=await SqlRowReader.Read(c,t,"SELECT [key],DENSE_RANK() OVER(ORDER BY value COLLATE "+collation+") equalityClass FROM "+SqlXmlList.Rows("@values"),timeout,ct,("@values",SqlXmlList.Serialize(values)));
            groups[collation]=rows.ToDictionary(r=>values[Convert.ToInt32(r["key"])],r=>Convert.ToInt64(r["equalityClass"]),StringComparer.Ordinal);
        }
        // Strings outside the candidate set throw instead of falling back to a .NET comparison.
        return (left,right,field)=>{var g=groups[collations[field]];if(!g.TryGetValue(left,out var a)||!g.TryGetValue(right,out var b))throw new InvalidOperationException("SQL metin karşılaştırma girdisi doğrulanamadı.");return a==b;};
    }
}
