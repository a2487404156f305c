/*
 * Persists quotes and serves the quote editor's lookups against SQL Server for one company and
 * mode. Save and SetStatus each run in a serializable transaction on the shared connection and
 * lock the rows they read. They write rows through Write, which fits decimals to the table schema
 * and validates them before SqlRecordWriter runs. They commit only after logging and the optional
 * reauthorize callback, so any exception before commit leaves the transaction uncommitted, and
 * disposal rolls it back. Save links retries: the request token and a SHA-256 digest of the input
 * go into the business log, and a later call with the same RequestId returns the earlier record
 * instead of writing again. Selection and Barcode only read, and they filter candidates through
 * Cards.Reference access checks.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class QuoteEditorStore
{
    /// <summary>
    /// Inserts when input.Id is 0 and updates otherwise, returning the record id, its number and
    /// whether the call replayed an earlier request. The reauthorize callback, when given, runs
    /// just before commit, so a failure there discards every write.
    /// </summary>
    internal async Task<object> Save(QuoteEditorInput input, CancellationToken ct, Func<Task>? reauthorize = null)
    {
        QuoteEditorRules.Validate(input, true);
        if (input.Scope != Scope || input.Kind != mode.Kind) throw new ErpAccessDeniedException();
        // Serializable isolation keeps the key-range locks from the UPDLOCK,HOLDLOCK reads below
        // until commit, so another transaction cannot add a matching log row or quote number in
        // between.
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The digest is taken from the input as received, before Prepare replaces it, so a retry
        // of the same request gives the same hex string that was written into the log.
        string token = "Request:QuoteEditor:" + input.RequestId.ToString("N"), digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(input)));
        // sp_getapplock returns 0 or 1 when the lock is granted and a negative code on timeout,
        // cancellation or deadlock. Because the transaction owns the lock, it is released at
        // commit or rollback, so concurrent calls for one RequestId in one scope run one at a time
        // and wait up to 15 seconds.
        await using (var gate = new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;SELECT @r;", connection, t) { CommandTimeout = timeout })
        {
            gate.Parameters.AddWithValue("@key", "QuoteEditor:" + Scope + ":" + input.RequestId);
            if (Convert.ToInt32(await gate.ExecuteScalarAsync(ct)) < 0) throw new CardRuleException("Teklif isteği başka bir oturumda işleniyor.", 409);
        }
        // Looks for a log entry from this user whose Details contain the request token; the log
        // text written further down contains exactly that token, so a match means this RequestId
        // was already saved.
        var duplicate = (await Rows(t, "SELECT TOP(1) KayitId,Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=3 AND ProgramNo=3 AND Header LIKE N'Web App%' AND CHARINDEX(@token,Details)>0 ORDER BY Tarih DESC", ct, ("@user", context.UserId), ("@token", token))).SingleOrDefault();
        if (duplicate is not null)
        {
            // A reused RequestId whose digest differs is rejected, so it cannot quietly return a
            // different quote.
            if (!S(duplicate,"Details").Contains("SHA256:" + digest, StringComparison.Ordinal)) throw new CardRuleException("Aynı kayıt isteği farklı içerikle tekrar gönderildi.", 409);
            // Reloads the stored quote by the logged KayitId to report its id and number; this
            // path writes nothing.
            var saved=await Graph((int)N(duplicate,"KayitId"),t,ct);
            if (reauthorize is not null) await reauthorize();
            await t.CommitAsync(ct);
            return new { id=saved.Header["TeklifId"], number=S(saved.Header,"No"), duplicate=true };
        }
        // Prepare returns normalized input with the header and detail dictionaries to write, the
        // stored original for updates and the computed amounts; later steps use p.Input, not the
        // caller's object.
        var p = await Prepare(input, t, true, ct);
        input = p.Input;
        // Rejects a number that another quote of the same type already uses in the company.
        // Excluding the quote's own TeklifId lets an update keep its number.
        if ((await Rows(t, "SELECT TeklifId FROM dbo.Teklifler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number AND TeklifId<>@id", ct, ("@type", mode.Type), ("@number", input.Number), ("@id", input.Id))).Count > 0)
        {
            throw new CardRuleException("Bu numaralı kayıtlı bir teklif var. Numarasını değiştirin.", 409);
        }
        string actor = context.UserName + " · Web App"; var now = DateTime.Now;
        if (input.Id == 0)
        {
            // New quotes consume a number from the scope for this company, user, department and
            // type before the header is written, and in dynamic mode the template id is stored on
            // the header.
            var scope = new ErpNumberScope(context.Company, context.UserId, input.Department, 14, mode.Type);
            var numbering = input.NumberingMode; var templateId = input.NumberTemplateId;
            await ErpNumbering.Consume(connection, t, scope, numbering, templateId, input.Number, ct, false);
            if (numbering == "dynamic") p.Header["DinamikNumaraSablonuId"] = templateId;
            // New quotes start with GerceklesmeDurumu 0, one of the two values SetStatus also
            // accepts.
            p.Header["GerceklesmeDurumu"] = 0; p.Header["EkleyenKullaniciId"] = context.UserId; p.Header["EkleyenKullaniciAdiSoyadi"] = actor; p.Header["EklemeZamani"] = now;
        }
        else { p.Header["DuzeltenKullaniciId"] = context.UserId; p.Header["DuzeltenKullaniciAdiSoyadi"] = actor; p.Header["DuzeltmeZamani"] = now; }

        // Write treats id 0 as an insert and returns the key, so a new quote has its TeklifId
        // before any detail row refers to it. retained collects the existing detail ids that the
        // input still contains.
        int id = await Write(t, "Teklifler", "TeklifId", input.Id, p.Header, ct); var retained = new HashSet<int>();
        // ID and ClientIndex are removed before each detail is written. ID 0 inserts a line and a
        // positive ID updates it. Example: incoming IDs 7, 0 and 9 give two updates and one insert
        // and leave retained = {7, 9}.
        foreach (var row in p.Details) { int detailId=(int)N(row,"ID"); row.Remove("ID"); row.Remove("ClientIndex"); row["TeklifId"]=id; await Write(t,"TeklifDetaylari","ID",detailId,row,ct); if (detailId>0) retained.Add(detailId); }
        // Stored lines whose ID is not in retained are deleted after DemandUnlinked runs for them.
        // The DELETE is limited to this quote and company and must affect exactly one row;
        // otherwise the 409 exception abandons the whole transaction.
        foreach (var old in p.Original?.Lines ?? []) if (!retained.Contains((int)N(old,"ID"))) { await DemandUnlinked(old,t,ct); await using var removed=new SqlCommand("DELETE dbo.TeklifDetaylari WHERE ID=@id AND TeklifId=@parent AND SirketKodu=@company",connection,t){CommandTimeout=timeout}; removed.Parameters.AddWithValue("@id",old["ID"]); removed.Parameters.AddWithValue("@parent",id); removed.Parameters.AddWithValue("@company",context.Company); if (await removed.ExecuteNonQueryAsync(ct)!=1) throw new CardRuleException("Teklif kalemi değişmiş; işlem geri alındı.",409); }
        // Package transfer notes and attachments are updated in the same transaction, after the
        // quote id is known.
        await UpdatePackages(input,t,ct); await Attachments(t,id,p.Original!,input,ct);
        var listed=input.CustomerId>0?await Cards.Reference(true,input.CustomerId,t,false,ct):null;
        // The log text ends with the token and "SHA256:" plus the digest, the two strings the
        // duplicate lookup and its content check search for.
        string log=ErpBusinessLog.Fields(("Teklif No",input.Number),("Teklif Tarihi",input.Date),("Cari",listed is null?null:ErpBusinessLog.RecordName(listed.GetValueOrDefault("Kodu"),listed.GetValueOrDefault("Adi"))),("Genel Toplam (TL)",p.Amounts.Total),("Kalem Sayısı",input.Lines.Length),("Sonuç",input.Id==0?"Yeni teklif kaydedildi.":"Teklif değişiklikleri kaydedildi."))+" · "+token+" · SHA256:"+digest;
        // For updates the audit HTML is built from the original header and lines, so it records
        // the state before this save.
        await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,3,3,id,mode.Name+" "+(input.Id==0?"eklendi":"güncellendi"),input.Id==0,ct,false,p.Original is null?null:RecordAuditHtml.Create(mode.Name,p.Original.Header,p.Original.Lines,context.Company,actor),log);
        if (reauthorize is not null) await reauthorize(); await t.CommitAsync(ct); return new { id, number=input.Number, duplicate=false };
    }

    /// <summary>
    /// Loads the table schema and passes each decimal through SqlRecordSchema.ComputedDecimal
    /// unless its column is in the fixed set below. It then validates the values, as an insert when
    /// id is 0, and writes them, returning the key. values is changed in place.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema=await SqlRecordSchema.Read(connection,t,table,timeout,ct);
        var columns=new HashSet<string>(new[]{"Miktar","BrmCarpani","KdvOran","DovizKuru","TevfikatPay","TevfikatPayda","Isk1","Isk2","Isk3","Isk4","Isk5","Isk6"});
        // Looping over a ToArray snapshot lets the loop assign into the dictionary it reads from.
        foreach (var pair in values.ToArray()) if (pair.Value is decimal raw && !columns.Contains(pair.Key)) values[pair.Key]=SqlRecordSchema.ComputedDecimal(schema,pair.Key,raw);
        SqlRecordSchema.Validate(schema,values,id==0);
        return await SqlRecordWriter.Write(connection,t,table,key,id,values,timeout,ct);
    }

    /// <summary>
    /// Returns picker items for one of six targets after checking the search length and target
    /// name. Branches, variants and serials stop at 101 items, one more than 100, so an extra item
    /// shows the list was cut; only some targets report limited and total.
    /// </summary>
    internal async Task<object> Selection(string target, string search, int material, int customer, CancellationToken ct)
    {
        if (search.Length > 100 || target is not ("serials" or "branches" or "packages" or "variants" or "exports" or "imports")) throw new ArgumentException("Teklif seçim kaynağı geçersiz.");
        if (target is "exports" or "imports") { var foreign=await TradeReferences(null,target,search,0,ct); return new { items=foreign,limited=foreign.Count>100,total=foreign.Count}; }
        // Packages apply only to quote type 2. quantity and lineUnitQuantity fall back to 1 when
        // the stored value is 0 or less. recordVersion leaves out the aliased display columns;
        // UpdatePackages compares the returned version with CardRecordValues.Version of the locked
        // PaketlemeDetaylari row.
        if (target is "packages") { if (mode.Type != 2) throw new ArgumentException("Paket seçimi verilen teklif içindir."); var rows = await ErpPackageSelectionReader.Read(connection, context.Company, context.Access, search, timeout, ct); return new { items = rows.Select(r => new { id=r["Id"], code=r["code"], name=r["name"], packageCode=r["packageCode"], packageDate=r["packageDate"], packageDescription=r["packageDescription"], materialId=r["MalzemeId"], quantity=N(r,"Miktar")>0?N(r,"Miktar"):1, lineUnitQuantity=N(r,"BirimSira")>0?N(r,"BirimSira"):1, lineUnit=S(r,"Birim"), lineUnitMultiplier=N(r,"BirimCarpan"), lineDescription=S(r,"SatirAciklamasi"), measurements=InvoiceLineMeasurements.Fields.ToDictionary(f=>f,f=>r.GetValueOrDefault(f)), recordVersion=CardRecordValues.Version(r.Where(p=>p.Key is not("code" or "name" or "packageCode" or "packageDate" or "packageDescription")).ToDictionary(p=>p.Key,p=>p.Value,StringComparer.OrdinalIgnoreCase))}), limited = rows.Count > 100, total = rows.Count }; }
        // Without a customer nothing is listed. Cards.Reference runs for the customer first, and
        // branches with no company code are listed with those of the current company.
        if (target == "branches") { if (customer == 0) return new { items=Array.Empty<object>() }; await Cards.Reference(true,customer,null,false,ct); var rows=await Rows(null,"SELECT TOP(101) CariSubeId id,CAST(CariSubeId AS varchar(20)) code,Adi name FROM dbo.CariSube WHERE CariId=@customer AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') AND (@search='' OR CHARINDEX(@search,ISNULL(Adi,''))>0) ORDER BY CariSubeId",ct,("@customer",customer),("@search",search)); return new { items=rows }; }
        // When a material is given, the same reference check runs for it before variants or
        // serials are read.
        if (material > 0) await Cards.Reference(false, material, null, false, ct);
        if (target == "variants") { var variants=await Rows(null,"SELECT TOP(101) Id id,Barkod code,Barkod name,MalzemeId materialId FROM dbo.MalzemeVaryantTablosu WHERE SirketKodu=@company AND MalzemeId=@material AND (@search='' OR CHARINDEX(@search,ISNULL(Barkod,''))>0) ORDER BY Id",ct,("@material",material),("@search",search)); return new { items=variants }; }
        // This query has no TOP because rows are filtered afterwards. Each row's material goes
        // through Cards.Reference, rows that raise ErpAccessDeniedException are skipped, and the
        // loop stops once 101 rows are kept.
        var serials = await Rows(null,"SELECT Id id,Kodu code,ISNULL(SeriNo,'')+N' · '+ISNULL(Adi,'') name,MalzemeId materialId FROM dbo.TeknikServisMalzemeler WHERE SirketKodu=@company AND (@material=0 OR MalzemeId=@material) AND (@search='' OR CHARINDEX(@search,ISNULL(SeriNo,'')+N' '+ISNULL(Adi,'')+N' '+ISNULL(Kodu,''))>0) ORDER BY Id",ct,("@material",material),("@search",search));
        var allowed=new List<Dictionary<string,object?>>();
        foreach (var row in serials) { try { await Cards.Reference(false,(int)N(row,"materialId"),null,false,ct); allowed.Add(row); if (allowed.Count==101) break; } catch (ErpAccessDeniedException) { } }
        return new { items=allowed,limited=allowed.Count>100,total=allowed.Count };
    }

    /// <summary>
    /// Resolves a barcode or material code inside a repeatable-read transaction. If the barcode
    /// store finds nothing, it falls back to an exact match on the trimmed material code and
    /// returns one item with id 0 and sequence 1. An inactive material, or one whose Turu is 5, is
    /// refused as access denied.
    /// </summary>
    internal async Task<object> Barcode(string value, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 100) throw new ArgumentException("Barkod veya malzeme kodu girin.");
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var matches = await SqlMaterialBarcodeStore.Candidates(connection, transaction, context.Company, context.Access, value, timeout, ct);
        if (matches.Count == 0)
        {
            // SingleOrDefault expects at most one material with this code in the company.
            var exact = (await Rows(transaction, "SELECT MalzemeId FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@value", ct, ("@value", value.Trim()))).SingleOrDefault()
                ?? throw new CardRuleException("Barkod veya malzeme kodu bulunamadı.", 400);
            var material = await Cards.Reference(false, (int)N(exact, "MalzemeId"), transaction, false, ct);
            if ((material.GetValueOrDefault("Aktif") is bool active && !active) || N(material, "Turu") == 5) throw new ErpAccessDeniedException();
            matches.Add(new Dictionary<string, object?> { ["id"]=0, ["materialId"]=material["MalzemeId"], ["code"]=material["Kodu"], ["name"]=material["Adi"], ["sequence"]=1 });
        }
        await transaction.CommitAsync(ct);
        return new { items=matches,total=matches.Count };
    }

    /// <summary>
    /// Marks each package detail referenced by the quote lines as transferred. Lines are reduced to
    /// one per PackageDetailId, so the first such line supplies the material and version that are
    /// checked. A package reference on a quote whose type is not 2, or on a detail missing from the
    /// company, is refused as access denied; a changed material or version gives a 409.
    /// </summary>
    private async Task UpdatePackages(QuoteEditorInput input, SqlTransaction t, CancellationToken ct)
    {
        foreach (var row in input.Lines.Where(l => l.PackageDetailId > 0).DistinctBy(l => l.PackageDetailId))
        {
            if (mode.Type != 2) throw new ErpAccessDeniedException();
            var detail = (await Rows(t,"SELECT * FROM dbo.PaketlemeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Id=@id",ct,("@id",row.PackageDetailId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (N(detail,"MalzemeId") != row.Value.MaterialId || CardRecordValues.Version(detail) != row.PackageVersion) throw new CardRuleException("Paket kalemi başka bir işlemde değişti. Paketi yeniden seçin.",409);
            // The remark uses the tr-TR general date-time pattern. An existing note is kept,
            // trimmed at its end, and the new remark is added on its own line.
            string remark=DateTime.Now.ToString("g",System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))+" - "+input.Number+" numaralı teklife aktarıldı · Web App";
            await Write(t,"PaketlemeDetaylari","Id",row.PackageDetailId,new(){{"AktarimBilgisi",string.IsNullOrWhiteSpace(S(detail,"AktarimBilgisi"))?remark:S(detail,"AktarimBilgisi").TrimEnd()+Environment.NewLine+remark},{"AktarimZamani",DateTime.Now}},ct);
        }
    }

    /// <summary>
    /// Sets the quote result to 0 or 2 after confirmation. It requires visible prices and the
    /// version the caller last read, and a version that differs from the reloaded graph gives a
    /// 409.
    /// </summary>
    internal async Task<object> SetStatus(int id, int status, QuoteRecordAction input, CancellationToken ct, Func<Task>? reauthorize = null)
    {
        if (!PricesVisible) throw new ErpAccessDeniedException();
        if (status is not (0 or 2) || !input.Confirmed || string.IsNullOrEmpty(input.Version)) throw new ArgumentException("Teklif sonuç durumu, onay veya sürüm geçersiz.");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var graph = await Graph(id, t, ct);
        if (graph.Version != input.Version) throw new CardRuleException("Teklif değişti. Durum işlemini yeniden açın.",409);
        // Leaving status 1 is allowed only when no order line refers to any quote line: each
        // line's summed order quantity must be 0. Because any non-zero sum throws, every
        // GerceklesenMiktar written back is 0.
        if (N(graph.Header,"GerceklesmeDurumu")==1)
        {
            var realized=new Dictionary<int,decimal>();
            foreach (var line in graph.Lines)
            { var orders=await Rows(t,"SELECT ISNULL(SUM(Miktar),0) amount FROM dbo.SiparisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE TeklifDetayId=@id",ct,("@id",N(line,"ID"))); var amount=N(orders.Single(),"amount"); if(amount!=0) throw new CardRuleException("Teklif siparişe dönüşmüş; bu sonuç durumuna alınamaz.",409); realized[(int)N(line,"ID")]=amount; }
            foreach (var pair in realized) await Write(t,"TeklifDetaylari","ID",pair.Key,new() { ["GerceklesenMiktar"]=pair.Value },ct);
        }
        await Write(t,"Teklifler","TeklifId",id,new() { ["GerceklesmeDurumu"]=status },ct);
        // The audit HTML comes from the graph read before the status write.
        await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,3,3,id,mode.Name+" sonuç durumu · "+(status==0?"Sonuçlanmadı (Bekliyor)":"Kabul Edilmedi"),false,ct,false,RecordAuditHtml.Create(mode.Name,graph.Header,graph.Lines,context.Company,context.UserName+" · Web App"));
        if (reauthorize is not null) await reauthorize();
        await t.CommitAsync(ct); return new { id, status };
    }

    /// <summary>
    /// Quotes a SQL Server identifier by doubling each "]" and wrapping it in brackets; for example
    /// "a]b" becomes "[a]]b]".
    /// </summary>
    internal static string Bracket(string s) => "[" + s.Replace("]", "]]") + "]";

    internal static int IntValue(IReadOnlyDictionary<string, object?> r, string key) => (int)N(r, key);

    internal static object? Field(IReadOnlyDictionary<string, object?> r, string key) => r.GetValueOrDefault(key);

    /// <summary>
    /// Splits fields on commas without trimming and calls set with consecutive indexes starting at
    /// index, passing null for a missing key. Example: fields "A,B" with index 3 calls set(3, A's
    /// value) and then set(4, B's value).
    /// </summary>
    internal static void Fill(IReadOnlyDictionary<string, object?> r, string fields, int index, Action<int, object?> set)
    {
        foreach (var name in fields.Split(',')) set(index++, Field(r, name));
    }
}
