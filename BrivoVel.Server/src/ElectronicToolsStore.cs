/*
 * Reads and writes the e-document tool tables of the company database for a web front end. It
 * covers definition lists for notes and references, sent e-document listings, user permission
 * flags and customer pickers. It also runs a two-phase send of restaurant bills and producer
 * receipts: ReceiptSnapshot builds a hashed snapshot, ReserveReceipt writes a pending e-document
 * row, and CompleteReceipt or PendingReceipt with MarkReceiptSource settle it afterwards. Methods
 * that take a connection and transaction leave opening, committing and rollback to the caller.
 * Company number, current user and command timeout come from the shared menu and settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Company scoping and the acting user come from the injected menu, so one instance serves one user
/// and company context.
/// </summary>
internal sealed class ElectronicToolsStore(FormMenu menu, ErpDatabaseSettings settings,IConfiguration configuration)
{
    private FormMenu formMenu = menu;
    private ErpDatabaseSettings databaseSettings = settings;
    private IConfiguration config = configuration;
    /// <summary>
    /// Shorthands that forward to the ETransformationStore helpers, so row reads stay short.
    /// </summary>
    static string Text(IReadOnlyDictionary<string, object?> r, string key) => ETransformationStore.S(r, key);
    static int Int(IReadOnlyDictionary<string, object?> r, string key) => ETransformationStore.I(r, key);

    /// <summary>
    /// Returns a sent outgoing e-document row by id. Inside a transaction the row stays locked
    /// until commit, so a following WriteArchive sees the same state.
    /// </summary>
    internal async Task<Dictionary<string, object?>> ArchiveRow(SqlConnection c, SqlTransaction? t, string kind, int id, CancellationToken ct)
    {
        var mode = ElectronicToolsRules.Mode(kind);
        // Only "-outgoing" kinds and positive ids are accepted; Mode runs first, so kind goes
        // through its rules before this check.
        if (!kind.EndsWith("-outgoing") || id <= 0) throw new ArgumentException("Giden e-belge seçin.");
        // Rows with a null company code also match, so shared rows stay visible to every company.
        var rows = await SqlRowReader.Read(c, t, "SELECT * FROM dbo.[" + mode.Table + "] " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE Id=@id AND (SirketKodu=@company OR SirketKodu IS NULL) AND GibeGonderildi=1", databaseSettings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", formMenu.SirketNo));
        // No row gives 404; more than one matching row makes SingleOrDefault throw.
        return rows.SingleOrDefault() ?? throw new CardRuleException("E-belge bulunamadı veya şirket kapsamınız dışında.", 404);
    }
    /// <summary>
    /// Updates an existing e-document row and logs the change, usually after ArchiveRow has locked
    /// it in the same transaction.
    /// </summary>
    internal async Task WriteArchive(SqlConnection c, SqlTransaction? t, string kind, int id, Dictionary<string, object?> values, string message, CancellationToken ct)
    {
        var mode = ElectronicToolsRules.Mode(kind);
        // Validation runs against the live table schema with false, matching Save and
        // ReserveReceipt, which pass true only when inserting a new row.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(c, t, mode.Table, databaseSettings.CommandTimeoutSeconds, ct), values, false);
        await SqlRecordWriter.Write(c, t, mode.Table, "Id", id, values, databaseSettings.CommandTimeoutSeconds, ct);
        await Log(c, t, kind, id, message, false, false, ct);
    }

    /// <summary>
    /// Reports whether the current user has coloured rows turned on in the system database.
    /// </summary>
    internal async Task<bool> ColoredRows(CancellationToken ct)
    {
        using var c = formMenu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT RenkliSatirUygulansin FROM dbo.Kullanicilar WHERE ID=@id", databaseSettings.CommandTimeoutSeconds, ct, ("@id", formMenu.AktifKullanici.Id));
        // True only when exactly one user row exists and the column holds boolean true; null or
        // non-bool values give false.
        return rows.Count == 1 && rows[0].GetValueOrDefault("RenkliSatirUygulansin") is bool b && b;
    }

    /// <summary>
    /// Inserts a log row (id 0) and returns its id. ProgramNo is 5 for notes and references and 0
    /// otherwise. Degistirme is set only when both add and delete are false; for example add=false
    /// and delete=false marks a change.
    /// </summary>
    internal Task<int> Log(SqlConnection c, SqlTransaction? t, string kind, int id, string action, bool add, bool delete, CancellationToken ct)
        => SqlRecordWriter.Write(c, t, "Log", "ID", 0, new() { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · " + ElectronicToolsRules.Mode(kind).Title, ["Details"] = "Web App · " + action, ["KullaniciId"] = formMenu.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = formMenu.AktifKullanici.DisplayName + " · Web App", ["ModuleNo"] = 16, ["ProgramNo"] = kind == "notes" || kind == "references" ? 5 : 0, ["KayitId"] = id, ["SirketKodu"] = formMenu.SirketNo, ["Ekleme"] = add, ["Degistirme"] = !add && !delete, ["Silme"] = delete }, databaseSettings.CommandTimeoutSeconds, ct);
    /// <summary>
    /// Lists every definition row of a kind in Id order, each with a computed "version" that Locked
    /// later compares to detect concurrent edits.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Definitions(string kind, CustomerAccess access, CancellationToken ct)
    {
        // Fields(kind) runs only for its effect; its result is discarded.
        var mode = ElectronicToolsRules.Mode(kind); ElectronicToolsRules.Fields(kind); using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The company filter is added only for company-scoped modes; other modes return the whole
        // table.
        var rows = await SqlRowReader.Read(c, null, "SELECT * FROM dbo.[" + mode.Table + "] WHERE " + (mode.CompanyScoped ? "SirketKodu=@company" : "1=1") + " ORDER BY Id", databaseSettings.CommandTimeoutSeconds, ct, ("@company", formMenu.SirketNo));
        foreach (var r in rows) r["version"] = IncomingInvoiceService.Version(r);
        if (kind=="references"&&rows.Count>0)
        {
            // Only positive, distinct customer ids go into the XML parameter, because id 0 means
            // the reference applies to all customers.
            using var q=new SqlCommand("",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds}; q.Parameters.AddWithValue("@company",formMenu.SirketNo); q.Parameters.Add("@ids",System.Data.SqlDbType.Xml).Value=SqlXmlList.Serialize(rows.Select(r=>Int(r,"UygulanacakCariId")).Where(id=>id>0).Distinct()).Xml;
            // CustomerScope can add its own parameters to q, so it must build the condition on
            // this same command before it runs.
            q.CommandText=SqlXmlList.Materialize("@ids")+"SELECT CariId,Adi FROM dbo.Cariler WHERE SirketKodu=@company AND CariId IN(SELECT value FROM "+SqlXmlList.Rows("@ids")+") AND "+new ETransformationStore(formMenu,databaseSettings).CustomerScope(q,access);
            var names=(await MaterialService.Read(q,ct)).ToDictionary(r=>Int(r,"CariId"),r=>Text(r,"Adi"));
            // Id 0 gets the all-customers label. An id missing from names, because it was deleted
            // or outside the user's access, gets the not-found text rather than failing the list.
            foreach(var r in rows){int id=Int(r,"UygulanacakCariId");r["CariAdi"]=id==0?"Tüm Cariler":names.GetValueOrDefault(id)??"Cari kaydı bulunamadı veya erişiminiz yok.";}
        }
        return rows;
    }
    /// <summary>
    /// Loads a row under update and hold locks and checks the caller's version. A mismatch means
    /// another transaction changed the row since it was read, so 409 is raised instead of
    /// overwriting it.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Locked(SqlConnection c, SqlTransaction? t, string kind, int id, string? version, CancellationToken ct)
    {
        var mode = ElectronicToolsRules.Mode(kind);
        // With the locks held to commit, no other writer can change the row between this check and
        // the write that follows.
        var row = (await SqlRowReader.Read(c, t, "SELECT * FROM dbo.[" + mode.Table + "] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id" + (mode.CompanyScoped ? " AND SirketKodu=@company" : ""), databaseSettings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", formMenu.SirketNo))).SingleOrDefault()
            ?? throw new CardRuleException("Kayıt bulunamadı veya şirket kapsamınız dışında.", 404);
        if (IncomingInvoiceService.Version(row) != version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yenileyip tekrar deneyin.", 409);
        return row;
    }
    /// <summary>
    /// Saves a batch of definitions in one serializable transaction. Any exception leaves it
    /// uncommitted, so disposal rolls back the whole batch.
    /// </summary>
    internal async Task<object> Save(string kind, ElectronicToolSave input, CustomerAccess access, CancellationToken ct)
    {
        var mode = ElectronicToolsRules.Mode(kind);
        // Limits are at most 10000 items, no null items or values, and no negative ids. Positive
        // ids must be unique: ids 0,0,5,5 fail because two positive ids give one distinct value,
        // while repeated 0s are allowed as separate new rows.
        if (input.Items is null || input.Items.Length > 10000 || input.Items.Any(i => i is null || i.Values is null || i.Id < 0) ||
        input.Items.Where(i => i.Id > 0).Select(i => i.Id).Distinct().Count() != input.Items.Count(i => i.Id > 0))
            throw new ArgumentException("Kayıt listesi geçersiz.");
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The schema is read once and reused to validate every item.
        var schema = await SqlRecordSchema.Read(c, t, mode.Table, databaseSettings.CommandTimeoutSeconds, ct);
        var saved = new List<int>();
        foreach (var item in input.Items)
        {
            var values = ElectronicToolsRules.Values(kind, item.Values);
            // A reference without an IDStr is skipped silently: it is neither saved nor logged and
            // does not appear in the returned ids.
            if (kind == "references" && string.IsNullOrWhiteSpace(Convert.ToString(values["IDStr"]))) continue;
            // Existing rows are locked and version-checked; new rows (id 0) have no previous
            // state.
            var previous = item.Id > 0 ? await Locked(c, t, kind, item.Id, item.Version, ct) : null;
            if (kind == "notes")
            {
                string key = "OzelKod";
                // The code must be unique across the whole table, excluding the row itself. The
                // range locks under serializable isolation make a concurrent insert of the same
                // code wait until this transaction ends.
                var rows = await SqlRowReader.Read(c, t, $"SELECT Id FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{key}]=@code AND Id<>@id", databaseSettings.CommandTimeoutSeconds, ct, ("@code", values[key]), ("@id", item.Id));
                if (rows.Count > 0) throw new CardRuleException(Convert.ToString(values[key]) + " kodu zaten kayıtlı. Kodunu değiştirin.", 409);
            }
            // The customer is checked only when it is positive and new or changed, so an unchanged
            // customer is not checked again.
            if (kind=="references" && Convert.ToInt32(values["UygulanacakCariId"])>0 && (previous is null || Convert.ToInt32(previous.GetValueOrDefault("UygulanacakCariId")??0)!=Convert.ToInt32(values["UygulanacakCariId"])))
            {
                // TaxpayerRows must return exactly one row for the customer under this user's
                // access; any other count denies the save.
                var customer=Convert.ToInt32(values["UygulanacakCariId"]); var rows=await new ETransformationStore(formMenu,databaseSettings).TaxpayerRows(c,t,new TaxpayerCheck(true,false,false,false,customer),access,ct); if(rows.Count!=1)throw new ErpAccessDeniedException();
            }
            // The company code is set after the client values, so a scoped row always lands in the
            // current company.
            if (mode.CompanyScoped) values["SirketKodu"] = formMenu.SirketNo;
            SqlRecordSchema.Validate(schema, values, item.Id == 0);
            var id = await SqlRecordWriter.Write(c, t, mode.Table, "Id", item.Id, values, databaseSettings.CommandTimeoutSeconds, ct);
            saved.Add(id);
            await Log(c, t, kind, id, "Tanım kaydedildi", item.Id == 0, false, ct);
        }
        // Saved is the count of written rows and Ids lists them in input order, skipped references
        // excluded.
        await t!.CommitAsync(ct); return new { Saved = saved.Count, Ids = saved };
    }
    /// <summary>
    /// Deletes one definition after a version check. The log detail is taken from the locked row
    /// before deletion, since the row is gone afterwards.
    /// </summary>
    internal async Task<object> Delete(string kind, ElectronicToolDelete input, CancellationToken ct)
    {
        var mode = ElectronicToolsRules.Mode(kind); ElectronicToolsRules.Fields(kind); if (input.Id <= 0) throw new ArgumentException("Kayıt seçin.");
        using var c = formMenu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var old = await Locked(c, t, kind, input.Id, input.Version, ct);
        // Notes log their code and both descriptions; any other kind logs its IDStr and document
        // type fields through the card format.
        var detail=kind=="notes"?ErpBusinessLog.Fields(("Kod",old.GetValueOrDefault("OzelKod")),("Ad",mode.Title),("Fatura açıklaması",old.GetValueOrDefault("EfaturaAciklama")),("İrsaliye açıklaması",old.GetValueOrDefault("EirsaliyeAciklama"))):ErpBusinessLog.Card(old.GetValueOrDefault("IDStr"),old.GetValueOrDefault("DocumentType"),old.GetValueOrDefault("DocumentDescription"));
        await SqlRowReader.Read(c, t, "DELETE FROM dbo.[" + mode.Table + "] WHERE Id=@id" + (mode.CompanyScoped ? " AND SirketKodu=@company" : ""), databaseSettings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@company", formMenu.SirketNo));
        // This business log always uses module 16 and program 5, whatever the kind.
        await ErpBusinessLog.Write(c,t,databaseSettings.CommandTimeoutSeconds,formMenu.SirketNo,formMenu.AktifKullanici.Id,formMenu.AktifKullanici.DisplayName,16,5,input.Id,mode.Title+" · Tanım silindi",false,ct,true,details:detail);
        await t!.CommitAsync(ct); return new { Deleted = true };
    }
    /// <summary>
    /// Reports whether the current user may send e-documents, using the same single-row boolean
    /// rule as ColoredRows.
    /// </summary>
    internal async Task<bool> CanSend(CancellationToken ct)
    {
        using var c = formMenu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT EBelgeGonderimYetkisi FROM dbo.Kullanicilar WHERE ID=@id", databaseSettings.CommandTimeoutSeconds, ct, ("@id", formMenu.AktifKullanici.Id)); return rows.Count == 1 && rows[0].GetValueOrDefault("EBelgeGonderimYetkisi") is bool b && b;
    }

    /// <summary>
    /// Writes the pending e-document row for a receipt send and returns its id. The caller's work
    /// must come from an earlier ReceiptSnapshot whose version still matches a fresh one.
    /// </summary>
    internal async Task<int> ReserveReceipt(SqlConnection c, SqlTransaction? t, string kind, ReceiptInput input, ReceiptWork work, CustomerAccess access, CancellationToken ct)
    {
        // "-send" kinds map to their "-outgoing" mode to reach the e-document table. The snapshot
        // is rebuilt inside this transaction, so its locks cover the rows being compared.
        var mode = ElectronicToolsRules.Mode(kind.Replace("-send", "-outgoing")); var current = await ReceiptSnapshot(c, t, kind, input.Id, access, ct);
        if (current.Version != work.Version) throw new CardRuleException("Belge veya bağlı kayıtları değişti. Önizlemeyi yenileyin.", 409);
        // The existing e-archive row with this number, if any, is locked so that a resend reuses
        // it instead of inserting a second row.
        var rows = await SqlRowReader.Read(c, t, "SELECT * FROM dbo.[" + mode.Table + "] WITH(UPDLOCK,HOLDLOCK) WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND No=@number AND ProfileID=N'EARSIVBELGE'", databaseSettings.CommandTimeoutSeconds, ct, ("@company",formMenu.SirketNo),("@number",work.Number)); var old=rows.SingleOrDefault();
        // Unless this is an update run, a source or e-document already flagged as sent blocks a
        // second send.
        if(!input.Update && (work.Header.GetValueOrDefault("GibeGonderildi") is bool b && b || old?.GetValueOrDefault("GibeGonderildi") is bool o && o)) throw new CardRuleException("Belge GİB'e gönderilmiş. Durumunu sorgulayın; kaynak Hata Aldı Güncelle seçimini yalnız düzeltme işlemi için kullanın.", 409);
        // The buyer tax number is TckNo when SirketTuru is 0 and VergiNo otherwise. DurumYazi
        // carries the pending marker that PendingReceipt and ReceiptMark check by prefix.
        var values = new Dictionary<string,object?> { ["SirketKodu"]=formMenu.SirketNo,["UUID"]=work.Uuid,["No"]=work.Number,["AliciUnvani"]=Text(work.Customer,"Adi"),["AliciVkno"]=Int(work.Customer,"SirketTuru")==0?Text(work.Customer,"TckNo"):Text(work.Customer,"VergiNo"),["ProfileID"]="EARSIVBELGE",["IssueDate"]=work.Header.GetValueOrDefault("Tarih"),["TarihSaat"]=DateTime.Now,["TypeCode"]=kind=="adisyon-send"?"ADISYON":"MUSTAHSILMAKBUZ",["XmlUbl"]=work.Xml,["DosylarVar"]=true,["DurumYazi"]="Web App · Gönderim sonucu bekleniyor",["destinationUrn"]=Text(work.Customer,"Email")};
        // The row is inserted (id 0, validated as new) when none exists, or else it overwrites the
        // old row's id.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,t,mode.Table,databaseSettings.CommandTimeoutSeconds,ct),values,old is null); var electronicId=await SqlRecordWriter.Write(c,t,mode.Table,"Id",old is null?0:Int(old,"Id"),values,databaseSettings.CommandTimeoutSeconds,ct);
        // The bill session set on the snapshot's bill row in ReceiptSnapshot is stored back on the
        // bill; AdisyonId is positive only for restaurant bills.
        if(work.AdisyonId>0){var adsyon=((Dictionary<string,object?>[])work.Snapshot["RestaurantAdisyonlar"])[0];await SqlRecordWriter.Write(c,t,"RestaurantAdisyonlar","Id",work.AdisyonId,new(){["EAdisyonSession"]=adsyon["EAdisyonSession"]},databaseSettings.CommandTimeoutSeconds,ct);}
        await Log(c,t,kind,electronicId,"E-belge gönderim isteği hazırlandı",old is null,false,ct); return electronicId;
    }
    /// <summary>
    /// Records the integrator's answer on the reserved row. Every write uses
    /// CancellationToken.None, so cancelling the request does not skip recording a result that has
    /// already happened.
    /// </summary>
    internal async Task CompleteReceipt(SqlConnection c, SqlTransaction? t, string kind, int electronicId, ReceiptWork work, bool accepted, string explanation)
    {
        var mode = ElectronicToolsRules.Mode(kind.Replace("-send", "-outgoing"));
        // Overwriting DurumYazi removes the pending marker, so PendingReceipt no longer treats the
        // row as awaiting a result.
        var values=new Dictionary<string,object?>{["GibeGonderildi"]=accepted,["HataAldi"]=!accepted,["DurumYazi"]=accepted?"Gönderildi":explanation,["Yazdirildi"]=false};
        await SqlRecordWriter.Write(c,t,mode.Table,"Id",electronicId,values,databaseSettings.CommandTimeoutSeconds,CancellationToken.None);
        // On acceptance the source document is flagged only when id, company and number all still
        // match the snapshot header.
        if(accepted)await SqlRowReader.Read(c,t,"UPDATE dbo.Belgeler SET GibeGonderildi=1 WHERE BelgeId=@id AND SirketKodu=@company AND No=@number",databaseSettings.CommandTimeoutSeconds,CancellationToken.None,("@id",work.DocumentId),("@company",formMenu.SirketNo),("@number",Text(work.Header,"No")));
        await Log(c,t,kind,electronicId,accepted?"E-belge gönderimi entegratör tarafından kabul edildi":"E-belge gönderimi entegratör tarafından reddedildi",false,false,CancellationToken.None);
    }

    /// <summary>
    /// Finds the reserved row by number and UUID for a send whose result is still unknown, so the
    /// caller can settle it.
    /// </summary>
    internal async Task<Dictionary<string,object?>> PendingReceipt(SqlConnection c,SqlTransaction? t,string kind,ReceiptWork work,CancellationToken ct)
    {
        var mode=ElectronicToolsRules.Mode(kind.Replace("-send","-outgoing"));
        var current=(await SqlRowReader.Read(c,t,"SELECT * FROM dbo.["+mode.Table+"] WITH(UPDLOCK,HOLDLOCK) WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND No=@number AND UUID=@uuid",databaseSettings.CommandTimeoutSeconds,ct,("@company",formMenu.SirketNo),("@number",work.Number),("@uuid",work.Uuid)))
            .SingleOrDefault()??throw new CardRuleException("Bu belgeye ait gönderim isteği yok.",404);
        // An ordinal prefix match on the marker written by ReserveReceipt; rows already settled
        // give 409.
        if(!Text(current,"DurumYazi").StartsWith("Web App · Gönderim sonucu bekleniyor",StringComparison.Ordinal))throw new CardRuleException("Uzlaştırılacak bekleyen gönderim bulunamadı.",409);
        return current;
    }
    /// <summary>
    /// Same source flagging as accepted CompleteReceipt, but it honours cancellation.
    /// </summary>
    internal async Task MarkReceiptSource(SqlConnection c,SqlTransaction? t,ReceiptWork work,CancellationToken ct)=>
        await SqlRowReader.Read(c,t,"UPDATE dbo.Belgeler SET GibeGonderildi=1 WHERE BelgeId=@id AND SirketKodu=@company AND No=@number",databaseSettings.CommandTimeoutSeconds,ct,("@id",work.DocumentId),("@company",formMenu.SirketNo),("@number",Text(work.Header,"No")));
    /// <summary>
    /// Collects everything a receipt send depends on, under locks, into one snapshot and hashes it.
    /// Identical data therefore yields the same fingerprint and, for a new e-document, the same
    /// UUID.
    /// </summary>
    internal async Task<ReceiptWork> ReceiptSnapshot(SqlConnection c, SqlTransaction? t, string kind, int id, CustomerAccess access, CancellationToken ct)
    {
        // Only the two send kinds with a positive id are accepted.
        if (kind != "adisyon-send" && kind != "producer-send" || id <= 0) throw new ArgumentException("Gönderim belgesi seçin.");
        // A bill must be closed and have a closing document, otherwise access is denied. Producer
        // receipts use id directly as the document id.
        bool electronicReceipt=kind == "adisyon-send"; var adsyon = electronicReceipt ? (await SqlRowReader.Read(c, t, "SELECT * FROM dbo.RestaurantAdisyonlar WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND Kapatildi=1 AND KapanisBelgeId>0", databaseSettings.CommandTimeoutSeconds, ct, ("@id", id))).SingleOrDefault()
             ?? throw new ErpAccessDeniedException() : null;
        int documentId = electronicReceipt ? Int(adsyon!, "KapanisBelgeId") : id;
        // The document must belong to the company, have Durumu 0 and not be hidden; producer
        // receipts also need Turu 2.
        var h = (await SqlRowReader.Read(c, t, "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Durumu=0 AND ISNULL(GizliBelge,0)=0"+(electronicReceipt?"":" AND Turu=2"), databaseSettings.CommandTimeoutSeconds, ct, ("@id", documentId), ("@company", formMenu.SirketNo)))
            .SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Restricted users may only send documents of their own departments.
        if (!access.Unrestricted && !access.Departments.Contains(Text(h,"BolumKodu"))) throw new ErpAccessDeniedException();
        // The official invoice customer is used when ResmiFaturaFarkli is true and its id is
        // positive. For example, CariId 10 with ResmiFaturaCariId 25 gives 25, and both rows are
        // loaded below.
        int customerId=h.GetValueOrDefault("ResmiFaturaFarkli") is bool b&&b&&Int(h,"ResmiFaturaCariId")>0?Int(h,"ResmiFaturaCariId"):Int(h,"CariId");
        var rows=await SqlRowReader.Read(c,t,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId IN(@customer,@original)",databaseSettings.CommandTimeoutSeconds,ct,("@company",formMenu.SirketNo),("@customer",customerId),("@original",Int(h,"CariId")));
        var customer=rows.SingleOrDefault(r=>Int(r,"CariId")==customerId)??throw new CardRuleException("Belge carisi bulunamadı.",409);
        // Only the whitelisted company fields enter the snapshot, while the full company row is
        // still used for the template lookup.
        var company=await new ETransformationStore(formMenu,databaseSettings).Company(ct); var companyValues=company.Where(p=>ElectronicReceiptCompanyFields.Fields.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
        var snapshot = new Dictionary<string, object?> { ["Company"] = companyValues, ["CompanyCode"] = formMenu.SirketNo, ["Belgeler"] = new[] { h }, ["Cariler"] = rows, ["RestaurantAdisyonlar"] = adsyon != null ? new[] {adsyon} : Array.Empty<object>() };
        // Lists dbo tables and columns so optional tables can be skipped and company filters added
        // only where a SirketKodu column exists.
        var schema=await SqlRowReader.Read(c,t,"SELECT t.name [table],c.name [column] FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=N'dbo'",databaseSettings.CommandTimeoutSeconds,ct);
        // Each related table maps to its filter. A missing table becomes an empty array rather
        // than failing, and every query receives all parameters, used or not.
        foreach (var item in new Dictionary<string,string>{["BelgeDetaylari"]="BelgeId=@doc",["CariHareketleri"]="CariId=@customer AND Tarih<=@date",["CariSube"]="CariSubeId=@branch",["Dovizturleri"]="DovizTuru=@currency",["Malzemeler"]="MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@doc)",["MalzemeBarkodlari"]="MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@doc)",["MalzemeMusteriKodu"]="MalzemeId IN(SELECT MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@doc)",["TasiyiciPersoneller"]="Id=@driver",["YazarKasaPoslar"]="SirketNo=@company",["MalzemeUlusalBrmEsleme"]="1=1"})
        {if(!schema.Any(r=>Text(r,"table")==item.Key)){snapshot[item.Key]=Array.Empty<object>();continue;}
            var where=item.Value+(schema.Any(r=>Text(r,"table")==item.Key&&Text(r,"column")=="SirketKodu")?" AND SirketKodu=@company":"");
            snapshot[item.Key]=await SqlRowReader.Read(c,t,"SELECT * FROM dbo.["+item.Key+"] WITH(HOLDLOCK) WHERE "+where,databaseSettings.CommandTimeoutSeconds,ct,("@company",formMenu.SirketNo),("@doc",documentId),("@customer",customerId),("@date",h.GetValueOrDefault("Tarih")),("@branch",Int(h,"CariSubeId")),("@currency",Int(h,"DovizTuru")),("@driver",Int(h,"TasiciPersonelId")));
        }
        // A template stored on the company row takes priority over files.
        byte[] template = company.GetValueOrDefault(electronicReceipt?"XsltEadisyon":"XsltEmm") as byte[] ?? [];
        string templateText;
        if (template.Length is 0)
        {
            // The file root is the directory of the executable path in "Erp:LegacyExecutablePath",
            // with a fixed path used when the key is absent.
            string root = Path.GetFullPath(Path.GetDirectoryName(config["Erp:LegacyExecutablePath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe")!);
            string templatePath = Path.GetFullPath(Path.Combine(root, Text(company, "EmustahsilDizaynDosyasi") is var p && p.Length > 0 ? p : electronicReceipt ? "generaleadisyon.xslt" : "generalprodreceipt.xslt"));
            // A design name such as "..\x.xslt" resolves outside the root, so it is rejected; the
            // separator suffix also stops a sibling folder that shares the root's prefix.
            if (!templatePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("ERP şablon yolu uygulama klasörü dışında.", 409);
            // Bundled templates are used only when no custom design name is set; a missing custom
            // file falls through to the error below.
            if (!File.Exists(templatePath) && Text(company,"EmustahsilDizaynDosyasi").Length==0) templatePath=Path.Combine(AppContext.BaseDirectory,"Configuration","Templates",electronicReceipt?"electronic-adisyon.xslt":"electronic-producer.xslt");
            if (!File.Exists(templatePath)) throw new CardRuleException("ERP makbuz/adisyon XSLT şablonu bulunamadı.", 409);
            templateText = await File.ReadAllTextAsync(templatePath, ct);
        }
        else templateText = Encoding.UTF8.GetString(template);
        snapshot["TemplateText"] = templateText;
        // The hash covers the template text too, and is taken before the Now value is added, so
        // the time of the call does not change the fingerprint.
        var fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(snapshot)));
        // For bills, the bill's e-number is used when it is set, otherwise the document number.
        var table=electronicReceipt?"EAdisyon":"EMustahsilMakbuzu"; var number=electronicReceipt&&Text(adsyon!,"EAdsiyonNo")!=""?Text(adsyon!,"EAdsiyonNo"):Text(h,"No"); var existing = await SqlRowReader.Read(c, t, "SELECT * FROM dbo.["+table+"] WITH(UPDLOCK,HOLDLOCK) WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND No=@number AND ProfileID=N'EARSIVBELGE'", databaseSettings.CommandTimeoutSeconds, ct, ("@company",formMenu.SirketNo), ("@number",number));
        if (existing.Count > 1) throw new CardRuleException("Belge numarasına bağlı birden fazla e-belge var. ERP ilişkisini düzeltin.", 409);
        // An existing e-document keeps its UUID. Otherwise the first 16 bytes of a SHA-256 over
        // company, kind, id and fingerprint form the UUID, so retries with unchanged data give the
        // same value.
        string uuid = existing.Count is 1 ? Text(existing[0],"UUID") : new Guid(SHA256.HashData(Encoding.UTF8.GetBytes($"{formMenu.SirketNo}:{kind}:{id}:{fingerprint}")).AsSpan(0,16)).ToString();
        if (!Guid.TryParse(uuid,out _)) throw new CardRuleException("E-belge UUID geçersiz.", 409);
        // A missing bill session is derived from the UUID in the same way. The bill dictionary is
        // shared with the snapshot, so ReserveReceipt sees the new value.
        if(adsyon!=null&&string.IsNullOrWhiteSpace(Text(adsyon,"EAdisyonSession"))) adsyon["EAdisyonSession"]=new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(uuid+":session")).AsSpan(0,16)).ToString();
        snapshot["Now"]=DateTime.Now;snapshot["DocumentId"]=documentId;snapshot["AdisyonId"]=electronicReceipt?id:0;snapshot["Number"]=number;snapshot["Uuid"]=uuid;snapshot["Scenario"]="EARSIVBELGE";
        // The last argument starts an empty collection.
        return new ReceiptWork(h,company,customer,snapshot,fingerprint,uuid,number,documentId,electronicReceipt?id:0,[]);
    }
    /// <summary>
    /// Lists either sent e-documents in a date range or source documents that can be sent. The
    /// result shape depends on kind.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Documents(string kind, ElectronicToolsQuery input, CustomerAccess access, CancellationToken ct)
    {
        using var c = formMenu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var q = new SqlCommand("", c) { CommandTimeout = databaseSettings.CommandTimeoutSeconds };
        // Both dates are required. The end is exclusive at the next midnight, so From=To=1 May
        // covers 1 May 00:00 up to 2 May 00:00.
        q.Parameters.AddWithValue("@company", formMenu.SirketNo); q.Parameters.AddWithValue("@from", input.From!.Value.ToDateTime(TimeOnly.MinValue)); q.Parameters.AddWithValue("@to", input.To!.Value.ToDateTime(TimeOnly.MinValue).AddDays(1));
        if (kind.EndsWith("-outgoing"))
        {
            var mode = ElectronicToolsRules.Mode(kind);
            // Status "errors" keeps failed rows, "unprinted" keeps rows never printed, and any
            // other value adds no filter.
            q.CommandText = "SELECT Id,No,TypeCode,IssueDate,ProfileID,TarihSaat,TaxExclusiveAmount,TaxInclusiveAmount,PayableAmount,UUID,AliciUnvani,AliciVkno,AliciVkno GonderenVkno,EnvelopeUUID,HataAldi,Yazdirildi,DurumKodu,DurumYazi,Iptal,EmailAdresi,YenidenMailGonderildi FROM dbo.[" + mode.Table + "] WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND GibeGonderildi=1 AND TarihSaat>=@from AND TarihSaat<@to" + (input.Status == "errors" ? " AND HataAldi=1" : input.Status == "unprinted" ? " AND ISNULL(Yazdirildi,0)=0" : "") + " ORDER BY TarihSaat,Id";
        }
        else
        {
            string scope="1=1";
            // Each department becomes its own parameter. A restricted user with no departments
            // gets "1=0" and sees nothing.
            if(!access.Unrestricted){var d=access.Departments.Select((d,i)=>{var name="@department"+i;q.Parameters.AddWithValue(name,d);return name;}).ToArray();scope=d.Length==0?"1=0":"b.BolumKodu IN("+string.Join(',',d)+")";}
            // For bills, Id is the bill id and only closed bills with a closing document are
            // joined; for producer receipts Id is BelgeId. The source list does not use the date
            // parameters.
            bool electronic=kind=="adisyon-send";q.CommandText="SELECT b.*,b.BelgeId id,"+(electronic?"a.Id Id,a.KisiSayisi,a.AcilisZaman,a.KapanisZaman,m.Adi MasaAdi,":"b.BelgeId Id,")+"c.Kodu CariKodu,c.Adi CariAdi,bol.Adi Bolum,p.Adi PlasiyerAdi,s.Adi Sube,d.[MerkezBankasıKodu] DovizTuruYazi,N'Geçerli' DurumuYazi,N'' TurAdi,CAST(0 AS bit) Gonderilecek FROM dbo.Belgeler b "+(electronic?"INNER JOIN dbo.RestaurantAdisyonlar a ON a.KapanisBelgeId=b.BelgeId AND a.KapanisBelgeId>0 AND a.Kapatildi=1 LEFT JOIN dbo.RestaurantMasalar m ON m.Id=a.MasaId ":"")+"INNER JOIN dbo.Bolumler bol ON bol.BolumKodu=b.BolumKodu AND bol.SirketKodu=b.SirketKodu LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=b.PlasiyerId LEFT JOIN dbo.CariSube s ON s.CariSubeId=b.CariSubeId LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=b.DovizTuru WHERE b.SirketKodu=@company AND b.Durumu=0 AND ISNULL(b.GizliBelge,0)=0 AND "+scope+(electronic?"":" AND b.Turu=2")+
                (input.Update ? "" : " AND ISNULL(b.GibeGonderildi,0)=0") + " ORDER BY b.BelgeId";
        }
        return await MaterialService.Read(q, ct);
    }
    /// <summary>
    /// Returns up to 100 matching customers plus the total match count, for a picker.
    /// </summary>
    internal async Task<object> CustomerChoices(string? search,CustomerAccess access,CancellationToken ct)
    {
        using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var q=new SqlCommand("",c){CommandTimeout=databaseSettings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@company",formMenu.SirketNo);q.Parameters.AddWithValue("@search",search?.Trim()??"");
        // An empty search matches all customers; otherwise it is a substring match on code or
        // name. Access scope parameters stay on q for both queries.
        var scope="SirketKodu=@company AND "+new ETransformationStore(formMenu,databaseSettings).CustomerScope(q,access)+" AND (@search=N'' OR CHARINDEX(@search,ISNULL(Kodu,N''))>0 OR CHARINDEX(@search,ISNULL(Adi,N''))>0)";
        // The count runs first on the same command, so Total can exceed the 100 returned items.
        q.CommandText="SELECT COUNT(*) FROM dbo.Cariler WHERE "+scope;var total=Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        q.CommandText="SELECT TOP(100) CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE "+scope+" ORDER BY Adi,CariId";var rows=await MaterialService.Read(q,ct);
        return new{Items=rows,Total=total};
    }
    /// <summary>
    /// Sets or clears the sent flag by hand for one source document and its e-document, but never
    /// while a send result is pending.
    /// </summary>
    internal async Task<object> ReceiptMark(string kind, ReceiptMarker input, CustomerAccess access, CancellationToken ct)
    {
        // Today's dates are passed only to satisfy Documents, whose source query ignores them.
        // Update true keeps already-sent documents in the list, so they can also be unmarked.
        var original=(await Documents(kind,new(DateOnly.FromDateTime(DateTime.Today),DateOnly.FromDateTime(DateTime.Today),"all",true),access,ct)).SingleOrDefault(r=>Int(r,"Id")==input.Id)??throw new ErpAccessDeniedException();
        if(IncomingInvoiceService.Version(original)!=input.Version)throw new CardRuleException("Belge değişti. Yenileyin.",409);
        // The session lease is keyed by company, table and document number, so concurrent marks of
        // the same document run one after another.
        var mode=ElectronicToolsRules.Mode(kind.Replace("-send","-outgoing"));using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var lease=await SqlSessionLease.Acquire(c,"Web App Receipt:"+formMenu.SirketNo+":"+mode.Table+":"+Text(original,"No"),ct);
        using var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var current=(await SqlRowReader.Read(c,t,"SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",databaseSettings.CommandTimeoutSeconds,ct,("@id",Int(original,"BelgeId")),("@company",formMenu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // The original list row has extra joined columns, so only columns present in the locked
        // row are versioned before the two are compared.
        if(IncomingInvoiceService.Version(current)!=IncomingInvoiceService.Version(original.Where(p=>current.ContainsKey(p.Key)).ToDictionary()))throw new CardRuleException("Belge eşzamanlı değişti. Yenileyin.",409);
        var number=Text(current,"No");
        // Bills are matched by their e-number, and the bill must belong to this closing document.
        if(kind=="adisyon-send"){var adsyon=(await SqlRowReader.Read(c,t,"SELECT * FROM dbo.RestaurantAdisyonlar WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND KapanisBelgeId=@document",databaseSettings.CommandTimeoutSeconds,ct,("@id",input.Id),("@document",Int(current,"BelgeId")))).SingleOrDefault()??throw new ErpAccessDeniedException();number=Text(adsyon,"EAdsiyonNo");}
        // The e-document must already exist under this number; marking never creates one.
        var e=(await SqlRowReader.Read(c,t,"SELECT * FROM dbo.["+mode.Table+"] WITH(UPDLOCK,HOLDLOCK) WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND No=@number",databaseSettings.CommandTimeoutSeconds,ct,("@company",formMenu.SirketNo),("@number",number))).SingleOrDefault()??throw new CardRuleException("Kaynak ERP eşlemesine göre bu belgeye bağlı e-belge bulunamadı.",409);
        // A pending send must be settled through the integrator first, so a guessed flag never
        // replaces an unknown result.
        if(Text(e,"DurumYazi").StartsWith("Web App · Gönderim sonucu bekleniyor",StringComparison.Ordinal))throw new CardRuleException("Gönderim sonucu belirsiz. Önce entegratör sonucunu sorgulayın.",409);
        await SqlRecordWriter.Write(c,t,mode.Table,"Id",Int(e,"Id"),new(){["GibeGonderildi"]=input.Sent},databaseSettings.CommandTimeoutSeconds,ct);
        // The flag goes to the bill and its closing document for restaurant bills and to the
        // document for producer receipts.
        if(kind=="adisyon-send")await SqlRecordWriter.Write(c,t,"Belgeler","BelgeId",Int(current,"BelgeId"),new(){["GibeGonderildi"]=input.Sent},databaseSettings.CommandTimeoutSeconds,ct);
        // For bills this flags the bill row; for producer receipts it flags the document. The log
        // row takes input.Id as its record id.
        await SqlRecordWriter.Write(c,t,kind=="adisyon-send"?"RestaurantAdisyonlar":"Belgeler",kind=="adisyon-send"?"Id":"BelgeId",kind=="adisyon-send"?input.Id:Int(current,"BelgeId"),new(){["GibeGonderildi"]=input.Sent},databaseSettings.CommandTimeoutSeconds,ct); await Log(c,t,kind,input.Id,input.Sent?"ERP gönderildi işareti verildi":"ERP gönderilmedi işareti verildi",false,false,ct);
        await t!.CommitAsync(ct);return new{Marked=true};
    }
}
