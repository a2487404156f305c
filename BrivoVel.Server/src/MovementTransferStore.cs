/*
 * Moves every related row that points at one card over to another card in the same company, in two
 * phases. Run locks both cards and their related rows in a serializable transaction, checks them,
 * and hashes them into a version token. Without execute, it commits and returns a preview with
 * that token and per-table counts. With execute, the caller must send back the previewed scope and
 * version, so any change after the preview aborts the transfer. Otherwise each relation is
 * repointed, the affected counts are checked, a business log entry is written and the transaction
 * commits.
 */
namespace BrivoVel.Server;

internal sealed class MovementTransferStore
{
    private readonly Microsoft.Data.SqlClient.SqlConnection connection; string company, userName; private readonly int companyId, userId, timeout;
    private readonly MovementTransferDefinition definition; private readonly CustomerAccess? access;
    public MovementTransferStore(Microsoft.Data.SqlClient.SqlConnection connection, string company, int companyId, int userId, string userName, int timeout, MovementTransferDefinition definition,CustomerAccess? access=null) { this.connection=connection;this.company=company;this.companyId=companyId;this.userId=userId;this.userName=userName;this.timeout=timeout;this.definition=definition;this.access=access; }
    /// <summary>
    /// Ties a preview to the user id, company id and company code, so a version computed under
    /// another scope is rejected at execution.
    /// </summary>
    private string Scope => $"{userId}:{companyId}:{company}";
    internal async Task<object> Run(MovementTransferRequest input, bool execute, CancellationToken ct)
    {
        definition.Validate(input.Source, input.Target);
        // Serializable isolation with UPDLOCK/HOLDLOCK keeps the read rows and key ranges stable
        // until commit, so counts read here still hold at update time.
        using var tx = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)!;
        // Ordering by the id column gives the card rows a fixed order, which the fingerprint below
        // depends on.
        var cards = await SqlRowReader.Read(connection, tx, $"SELECT * FROM dbo.[{definition.CardTable}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu IN(@source,@target) ORDER BY [{definition.IdColumn}]", timeout, ct, ("@company", company), ("@source", input.Source.Trim()), ("@target", input.Target.Trim()));
        var source = cards.Where(r => string.Equals(Convert.ToString(r["Kodu"])?.Trim(), input.Source.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        var target = cards.Where(r => string.Equals(Convert.ToString(r["Kodu"])?.Trim(), input.Target.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        // Codes match after trimming and ignoring case, so a code with zero rows or with two rows
        // fails here.
        if (source.Length != 1 || target.Length != 1) throw new Application.CardRuleException("Şirkette eski ve yeni " + definition.Name + " kodu tekil olarak bulunmalıdır.");
        var oldId = Convert.ToInt32(source[0][definition.IdColumn]); var newId = Convert.ToInt32(target[0][definition.IdColumn]);
        // Catches two inputs that resolve to one row, e.g. "abc" and "ABC ".
        if (oldId == newId) throw new ArgumentException("Eski ve yeni " + definition.Name + " farklı olmalıdır.");
        if (access!=null && cards.Any(r=>!BrivoVel.Application.MaterialCardRules.InScope(access.Unrestricted,access.Codes,access.Departments,Convert.ToString(r.GetValueOrDefault("YetkiKodu")),Convert.ToString(r.GetValueOrDefault("BolumKodu"))))) throw new ErpAccessDeniedException();
        var graphs=new List<List<Dictionary<string,object?>>>();
        // TOP(MaximumRows+1) reads one extra row so an overflow is detectable: with a limit of
        // 500, reading 501 rows refuses the whole transfer. Tables without their own company
        // column get it through the parent join as __transferCompany, and every row must carry the
        // current company.
        foreach(var rel in definition.Relations){var parent=rel.Parent;var top=definition.MaximumRows==null?"":$"TOP({definition.MaximumRows.Value+1}) ";var select=parent==null?"d.*":"d.*,p.SirketKodu AS __transferCompany";var scope=parent==null?"":$" LEFT JOIN dbo.[{parent.Table}] p WITH(UPDLOCK,HOLDLOCK) ON p.[{parent.Key}]=d.[{parent.ForeignKey}]";var rows=await SqlRowReader.Read(connection,tx,$"SELECT {top}{select} FROM dbo.[{rel.Table}] d WITH(UPDLOCK,HOLDLOCK){scope} WHERE d.[{rel.Column}]=@id",timeout,ct,("@id",oldId));if(definition.MaximumRows!=null&&rows.Count>definition.MaximumRows)throw new Application.CardRuleException("Aktarım güvenli işlem sınırını aşıyor; kısmi aktarım yapılmadı.");if(rows.Any(r=>!r.TryGetValue(parent==null?"SirketKodu":"__transferCompany",out var c)||Convert.ToString(c)!=company))throw new Application.CardRuleException("Bağlı kayıtların şirket kapsamı uyuşmuyor; aktarım yapılmadı.");graphs.Add(rows);}
        // Each row is serialized with sorted keys, and related rows are sorted within each table,
        // so read order does not affect the SHA-256 hex version. Any changed column value changes
        // it.
        var fp=System.Text.Json.JsonSerializer.Serialize(new{Scope,Card=definition.CardTable,Source=cards.Select(CanonicalJson),Tables=graphs.Select(g=>g.Select(CanonicalJson).OrderBy(s=>s,StringComparer.Ordinal).ToArray())});var version=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fp)));
        var counts=definition.Relations.Select((r,i)=>new{table=r.Table,column=r.Column,count=graphs[i].Count}).ToArray();
        // Nothing was modified; the commit only ends the transaction and releases its locks.
        if(!execute){await tx.CommitAsync(ct);return new{scope=Scope,version,from=new{id=oldId,code=source[0]["Kodu"],name=source[0]["Adi"]},to=new{id=newId,code=target[0]["Kodu"],name=target[0]["Adi"]},counts};}
        if(!input.Confirmed||input.Scope!=Scope||input.Version!=version)throw new Application.CardRuleException("Kart veya bağlı kayıtlar değişti ya da onay kapsamı geçersiz. Önizlemeyi yenileyin.");
        // The update filters by company again, directly or through an EXISTS on the parent.
        // PreserveOrigin also stamps the old card's code and name. An affected count that differs
        // from the locked count throws before commit, so disposing the transaction rolls back
        // every earlier update.
        for(var i=0;i<definition.Relations.Count;i++){var rel=definition.Relations[i];var relationScope=rel.Parent==null?"d.SirketKodu=@company":$"EXISTS(SELECT 1 FROM dbo.[{rel.Parent.Table}] p WHERE p.[{rel.Parent.Key}]=d.[{rel.Parent.ForeignKey}] AND p.SirketKodu=@company)";using var cmd=new Microsoft.Data.SqlClient.SqlCommand("UPDATE d SET ["+rel.Column+"]=@new"+(rel.PreserveOrigin?",VirmanKodu=@code,VirmanAdi=@name":"")+$" FROM dbo.[{rel.Table}] d WHERE d.[{rel.Column}]=@old AND {relationScope}",connection,tx);cmd.CommandTimeout=timeout;cmd.Parameters.AddWithValue("@new",newId);cmd.Parameters.AddWithValue("@old",oldId);cmd.Parameters.AddWithValue("@company",company);if(rel.PreserveOrigin){cmd.Parameters.AddWithValue("@code",source[0]["Kodu"]??DBNull.Value);cmd.Parameters.AddWithValue("@name",source[0]["Adi"]??DBNull.Value);}var affected=await cmd.ExecuteNonQueryAsync(ct);if(affected!=graphs[i].Count)throw new Application.CardRuleException("Bağlı kayıt sayısı değişti; aktarım geri alındı.");}
        // The log entry shares the transaction, so it is kept only if the transfer commits.
        await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,definition.Module,0,0,$"{source[0]["Kodu"]} · {source[0]["Adi"]} {definition.Name} kartının tüm hareketleri {target[0]["Kodu"]} · {target[0]["Adi"]} {definition.Name} kartına aktarıldı.",true,ct);await tx.CommitAsync(ct);return new{message="Aktarım Tamamlandı.",counts};
    }
    /// <summary>
    /// Ordinal key sorting makes the output independent of column enumeration order, so identical
    /// rows serialize, and hash, identically.
    /// </summary>
    internal static string CanonicalJson(Dictionary<string,object?> r)=>System.Text.Json.JsonSerializer.Serialize(r.OrderBy(p=>p.Key,StringComparer.Ordinal).ToDictionary(p=>p.Key,p=>p.Value));
}
