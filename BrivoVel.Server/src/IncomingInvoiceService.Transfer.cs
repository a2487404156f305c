/*
 * Handles incoming e-invoice records: it sets the list's column layout, saves a return analysis,
 * lists companies an invoice may move to, and moves an invoice record to one of them. Both write
 * paths open a company connection with a serializable transaction. Inside it they recompute or
 * re-read the record, compare it with a fingerprint or version the caller sent, write, add an
 * audit entry and commit. TransferCompany is the shared eligibility check, so the company list
 * offers only targets that pass the same checks Transfer runs first. Small static helpers read UBL
 * values, compute a unit price and bracket-quote SQL identifiers.
 */
using System.Data;
using System.IO.Compression;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class IncomingInvoiceService
{
    /// <summary>
    /// Grid layout for the incoming invoice list: each entry gives a field name, a header and a
    /// width, and the date, number and boolean columns also carry a type and three further flags.
    /// </summary>
    internal static readonly ScreenColumn[] Columns = [new("TarihSaat", "Gönderilme Tarihi", 135, "", "date", true, true, true), new("IssueDate", "Fatura Tarihi", 110, "", "date", true, true, true), new("FaturaNo", "Fatura No", 165), new("InvoiceTypeCode", "Fatura Türü", 100), new("ProfileID", "Senaryo", 125), new("GonderenVkno", "Gönderen VKN", 120), new("GonderenUnvani", "Gönderen Ünvanı", 300), new("TaxExclusiveAmount", "KDV Hariç Tutar", 130, "", "number", true, true, true), new("PayableAmount", "Fatura Toplamı", 130, "", "number", true, true, true), new("destinationUrn", "Gönderen Etiketi", 200), new("UUID", "UUID", 280), new("CurrencyCode", "Döviz Tipi", 90), new("NetTutarYerel", "Net Tutar Yerel", 130, "", "number", true, true, true), new("KdvTutarYerel", "KDV Tutar Yerel", 130, "", "number", true, true, true), new("GenlTutarYerel", "Genel Tutar Yerel", 140, "", "number", true, true, true), new("DigerVergiler", "Diğer Vergiler", 120, "", "number", true, true, true), new("Aciklamalar", "Fatura Açıklaması", 200), new("AliciUnvani", "Alıcı Ünvanı", 220), new("YanitTuru", "Yanıt Türü", 100), new("YanitAciklamasi", "Yanıt Açıklaması", 200), new("Okundu", "Okundu", 80, "", "boolean", true, true, true), new("Yazdirildi", "Yazdırıldı", 80, "", "boolean", true, true, true), new("Kaydedildi", "Kaydedildi", 90, "", "boolean", true, true, true), new("Arsivlendi", "Arşivlendi", 90, "", "boolean", true, true, true), new("AtananKullaniciAdi", "Atanan Kullanıcı", 150)];
    internal async Task<object?> SaveReturnAnalysis(IncomingReturnInput input, CancellationToken ct)
    {
        // Both authorization checks run before any connection is opened.
        await Authorize(ct); await AuthorizeArchive(ct);
        // A null note is rejected but an empty one is allowed, and a blank fingerprint is rejected
        // because the save depends on comparing it.
        if (input.Note is null || input.Note.Length > 4000 || string.IsNullOrWhiteSpace(input.Fingerprint)) throw new ArgumentException("Analiz sonucu ve notunu kontrol edin.");
        using SqlConnection c = Menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The analysis is recomputed inside the serializable transaction, so the fingerprint
        // compared next reflects data that stays locked until commit.
        var result = await ReturnAnalysis(c, t, input, ct);
        // A mismatch means the data changed since the client ran its analysis; nothing is written,
        // and the transaction is disposed without a commit.
        if (result.Fingerprint != input.Fingerprint) throw new CardRuleException("Satış geçmişi veya eşleştirme değişmiş. İade analizini yenileyin.");
        string user = Menu.AktifKullanici.DisplayName + " · Web App";
        // When Approve is false, the approver and approval date entries are set to null rather
        // than left out.
        var values = new Dictionary<string, object?>
        {
            ["IadeAnaliziYapildi"] = true, ["IadeAnaliziYapan"] = user,
            ["IadeAnalizFarkTutari"] = result.Difference, ["IadeAnalizNotlari"] = input.Note,
            ["IadeAnaliziOnaylayan"] = input.Approve ? user : null,
            ["IadeanalizOnayTarihi"] = input.Approve ? DateTime.Now : null
        };
        await SqlRecordWriter.Write(c, t, "EfaturalarGelen", "Id", input.Id, values, Settings.CommandTimeoutSeconds, ct);
        await Audit(c, t, input.Id, input.Approve ? "İade analizi onaylandı" : "İade analizi kaydedildi",
            "Fatura: " + result.Number + " · Fark: " + result.Difference, ct, false);
        // The row is read again after the write so the returned version matches the saved state
        // for the client's next optimistic check.
        var source = await Row(c, t, input.Id, ct);
        await t.CommitAsync(ct);
        return new { success = true, version = Version(source), result.Fingerprint };
    }

    // -------- Fingerprint-gated transfer between authorized companies --------

    private async Task<Dictionary<string, object?>> TransferCompany(int id, CancellationToken ct)
    {
        // The target must be in the user's authorized list and must differ from the active
        // company.
        var allowed = await Menu.YetkiliSirketlerAsync(ct);
        if (!allowed.Any(x => x.Id == id) || id == Menu.AktifSirket.Id)
            throw new ErpAccessDeniedException();
        // Company rows come from the system database, outside any transaction; Transfer reads them
        // again under lock.
        using var system = Menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null,
            "SELECT ID,SirketKodu,Adi,VNo,TckNo,[Yıl],"
            + "GelenEfaturaSadeceMaliYilKayitlariGorunsun FROM dbo.Sirketler WHERE ID IN(@source,@target)",
            Settings.CommandTimeoutSeconds, ct, ("@source", Menu.AktifSirket.Id),
            ("@target", id));
        // Single throws if either company row is missing from the result.
        var source = rows.Single(r => (int)r["ID"] == Menu.AktifSirket.Id);
        var target = rows.Single(r => (int)r["ID"] == id);
        if (Text(target, "SirketKodu") == Menu.SirketNo)
            throw new CardRuleException("Hedef şirket kodu kaynakla aynı olamaz.");
        // The check passes if the tax numbers (VNo) match and are non-empty, or the identity
        // numbers (TckNo) match and are non-empty. Example: both VNo empty but both TckNo "X"
        // passes; both VNo empty and both TckNo empty fails.
        if ((Text(source, "VNo").Length == 0 || Text(source, "VNo") != Text(target, "VNo"))
            && (Text(source, "TckNo").Length == 0 || Text(source, "TckNo") != Text(target, "TckNo")))
            throw new CardRuleException("Kaynak ve hedef şirket aynı VKN/TCK bilgisine sahip olmalıdır.");
        // The result of this call is not used; the target is returned only if the call completes.
        await Identity.CustomersAsync(Menu.AktifKullanici, Text(target, "SirketKodu"), ct, MenuCode);
        return target;
    }

    internal async Task<object> TransferCompanies(CancellationToken ct)
    {
        await Authorize(ct); await AuthorizeArchive(ct);
        var items = new List<object?>();
        // Each authorized company except the active one is tried through the full eligibility
        // check.
        foreach (var company in await Menu.YetkiliSirketlerAsync(ct))
            if (company.Id != Menu.AktifSirket.Id) try
            {
                await TransferCompany(company.Id, ct);
                items.Add(new { value = company.Id, label = company.Code + " · " + company.Name + " · " + company.Year });
            }
            catch (CardRuleException) { } catch (ErpAccessDeniedException) { }
        return new { items };
    }

    internal async Task<object?> Transfer(IncomingTransferInput input, CancellationToken ct)
    {
        await Authorize(ct); await AuthorizeArchive(ct);
        var target = await TransferCompany(input.TargetCompanyId, ct);
        string targetCode = Text(target, "SirketKodu");

        // Only the database name is taken from the resolved connection string, and the target is
        // reached by three-part names on the current connection.
        var (targetConnection, _) = await new SqlCompanyCatalog(Settings)
            .ResolveAsync(input.TargetCompanyId, ct);
        string targetDatabase = new SqlConnectionStringBuilder(targetConnection).InitialCatalog;
        string targetTable = Bracket(targetDatabase) + ".dbo.EfaturalarGelen";
        using var c = Menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await Row(c, t, input.Id, ct);
        // Optimistic check: the client's version must still match the row now read inside the
        // transaction.
        if (Version(row) != input.Version)
            throw new CardRuleException("Gelen fatura aktarım öncesinde değişmiş.");
        string sourceDatabase = new SqlConnectionStringBuilder(Settings.SystemConnectionString).InitialCatalog;
        // The company rows are read again with HOLDLOCK through the current connection, using the
        // system database's name, so they stay fixed until commit.
        var rowsAgain = await SqlRowReader.Read(c, t,
            "SELECT ID,SirketKodu,Adi,VNo,TckNo,[Yıl],"
            + "GelenEfaturaSadeceMaliYilKayitlariGorunsun FROM " + Bracket(sourceDatabase)
            + ".dbo.Sirketler WITH(HOLDLOCK) WHERE ID IN(@source,@target)",
            Settings.CommandTimeoutSeconds, ct, ("@source", Menu.AktifSirket.Id),
            ("@target", input.TargetCompanyId));
        var source = rowsAgain.Single(r => (int)r["ID"] == Menu.AktifSirket.Id);
        var targetNow = rowsAgain.Single(r => (int)r["ID"] == input.TargetCompanyId);
        // Because && binds tighter than ||, this rejects if the target row changed since the first
        // read, or if both the tax-number and identity-number matches fail.
        if (Version(targetNow) != Version(target) || (Text(source, "VNo").Length == 0
            || Text(source, "VNo") != Text(targetNow, "VNo"))
            && (Text(source, "TckNo").Length == 0 || Text(source, "TckNo") != Text(targetNow, "TckNo")))
            throw new CardRuleException("Şirket kapsamı veya VKN/TCK bilgileri değişmiş; aktarım yapılmadı.");
        // Records already saved to the ERP, return-analysed, answered commercially or carrying a
        // response type must stay in their company.
        if (row.GetValueOrDefault("Kaydedildi") is true || row.GetValueOrDefault("IadeAnaliziYapildi") is true
            || row.GetValueOrDefault("TicariFaturaYanitVerildi") is true || Text(row, "YanitTuru").Length > 0)
            throw new CardRuleException("ERP faturası, iade analizi veya uygulama yanıtı bağlı kayıt başka şirkete taşınamaz.");
        object? period = target.GetValueOrDefault("GelenEfaturaSadeceMaliYilKayitlariGorunsun");
        // With the fiscal-year flag on, a missing IssueDate gives a null year, which never equals
        // Yıl, so the transfer is rejected.
        if (period is true && Amount(target, "Yıl")
            != (row.GetValueOrDefault("IssueDate") as DateTime?)?.Year)
            throw new CardRuleException("Fatura tarihi hedef şirketin mali yılına uymuyor.");
        var reports = await SqlRowReader.Read(c, t, "SELECT Id FROM dbo.EfaturaUygulamaYaniti WITH(HOLDLOCK) WHERE GelenEfaturaId=@id",
            Settings.CommandTimeoutSeconds, ct, ("@id", input.Id));
        if (reports.Count > 0) throw new CardRuleException("Gelen faturaya bağlı uygulama yanıtı var.");
        using var exists = new SqlCommand("SELECT OBJECT_ID('dbo.WebIncomingInvoiceResponse','U')", c, t);
        // OBJECT_ID returns NULL when the optional table is absent, so its history check is
        // skipped.
        if ((await exists.ExecuteScalarAsync(ct)) as object is not (null or DBNull))
        {
            var responses = await SqlRowReader.Read(c, t,
                "SELECT ID FROM dbo.WebIncomingInvoiceResponse WITH(HOLDLOCK) WHERE SirketKodu=@company AND GelenFaturaId=@id",
                Settings.CommandTimeoutSeconds, ct, ("@company", Menu.SirketNo), ("@id", input.Id));
            if (responses.Count > 0)
                throw new CardRuleException("Gelen faturanın yanıt işlem geçmişi var; taşınamaz.");
        }
        // UPDLOCK with HOLDLOCK stops another transaction from inserting the same UUID into the
        // target before commit. When both companies share one database, @same excludes the row
        // being moved, since it only gets re-tagged.
        var duplicate = await SqlRowReader.Read(c, t,
            "SELECT Id FROM " + targetTable + " WITH(UPDLOCK,HOLDLOCK) WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND UUID=@uuid AND NOT(@same=1 AND Id=@id)",
            Settings.CommandTimeoutSeconds, ct, ("@company", targetCode), ("@uuid", Text(row, "UUID")),
            ("@same", c.Database.Equals(targetDatabase, StringComparison.OrdinalIgnoreCase)), ("@id", input.Id));
        if (duplicate.Count > 0) throw new CardRuleException("Aynı ETTN hedef şirkette zaten var.");

        // For a same-database move the record keeps its Id.
        int newId = input.Id;
        // Same database: moving the record only means changing its company code.
        if (c.Database.Equals(targetDatabase, StringComparison.OrdinalIgnoreCase))
            await SqlRecordWriter.Write(c, t, "EfaturalarGelen", "Id", input.Id,
                new Dictionary<string, object?> { ["SirketKodu"] = targetCode },
                Settings.CommandTimeoutSeconds, ct);
        else
        {
            // Lists insertable columns, with identity and computed columns excluded, in column
            // order.
            Task<List<Dictionary<string, object?>>> ColumnsOf(string database)
                => SqlRowReader.Read(c, t,
                    "SELECT name,system_type_id,max_length,precision,scale FROM " + Bracket(database)
                    + ".sys.columns WHERE object_id=OBJECT_ID(@table) AND is_identity=0 AND is_computed=0 ORDER BY column_id",
                    Settings.CommandTimeoutSeconds, ct, ("@table", Bracket(database) + ".dbo.EfaturalarGelen"));

            // Cross-database eşleşene kadar hedef şemaya otomatik kolon eklenmez
            var source_columns = await ColumnsOf(c.Database);
            var target_columns = await ColumnsOf(targetDatabase);
            var names = source_columns.Select(r => Text(r, "name")).ToArray();
            // Every source column must exist in the target with the same type, length, precision
            // and scale; extra target columns are not checked.
            foreach (var column in source_columns)
            {
                var match = target_columns.SingleOrDefault(r => Text(r, "name") == Text(column, "name"));
                if (match is null || new[] { "system_type_id", "max_length", "precision", "scale" }
                    .Any(f => Amount(match, f) != Amount(column, f)))
                    throw new CardRuleException("Hedef şirket gelen e-fatura şeması kaynakla uyuşmuyor; veri kaybıyla aktarım yapılmadı.");
            }
            // Copies the row with SirketKodu replaced by the target code. Example: columns UUID
            // and SirketKodu give "INSERT [db].dbo.EfaturalarGelen([UUID],[SirketKodu]) SELECT
            // [UUID],@target FROM dbo.EfaturalarGelen WHERE Id=@id", and SCOPE_IDENTITY returns
            // the new Id.
            using var copy = new SqlCommand("INSERT " + targetTable + "(" + string.Join(',', names.Select(Bracket))
                + ") SELECT " + string.Join(',', names.Select(f => f == "SirketKodu" ? "@target" : Bracket(f)))
                + " FROM dbo.EfaturalarGelen WHERE Id=@id;SELECT CAST(SCOPE_IDENTITY() AS int)", c, t)
            { CommandTimeout = Settings.CommandTimeoutSeconds };
            copy.Parameters.AddWithValue("@target", targetCode);
            copy.Parameters.AddWithValue("@id", input.Id);
            newId = Convert.ToInt32(await copy.ExecuteScalarAsync(ct));
            using var delete = new SqlCommand("DELETE dbo.EfaturalarGelen WHERE Id=@id", c, t);
            delete.Parameters.AddWithValue("@id", input.Id);
            // The delete must remove exactly one row; any other count aborts the move, including
            // the copy.
            if (await delete.ExecuteNonQueryAsync(ct) != 1)
                throw new CardRuleException("Kaynak kayıt aktarılamadı.");
        }
        // The source-side audit uses the old Id, and its detail text records the new one.
        await Audit(c, t, input.Id, "Gelen e-fatura başka şirkete aktarıldı",
            "Hedef: " + targetCode + " · Kayıt: " + newId + " · ETTN: " + Text(row, "UUID"), ct, false);
        // The receiving log entry goes into the target database's Log table under the new Id and
        // the target company code.
        using var transferLog = new SqlCommand("INSERT " + Bracket(targetDatabase)
            + ".dbo.Log(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,"
            + "SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,N'Web App · Gelen e-fatura şirket aktarımı alındı',"
            + "@detail,@user,@name,16,1,@id,@company,1,0,0)", c, t)
        { CommandTimeout = Settings.CommandTimeoutSeconds };
        transferLog.Parameters.AddWithValue("@date", DateTime.Now);
        transferLog.Parameters.AddWithValue("@detail", "Web App · Kaynak: " + Menu.SirketNo + " · Kayıt: " + input.Id);
        transferLog.Parameters.AddWithValue("@user", Menu.AktifKullanici.Id);
        transferLog.Parameters.AddWithValue("@name", Menu.AktifKullanici.DisplayName + " · Web App");
        transferLog.Parameters.AddWithValue("@id", newId);
        transferLog.Parameters.AddWithValue("@company", targetCode);
        await transferLog.ExecuteNonQueryAsync(ct);
        // The copy, delete, audit and both log writes commit together, so an earlier exception
        // leaves neither database changed.
        await t.CommitAsync(ct);
        return new { success = true, id = newId, companyId = input.TargetCompanyId, companyCode = targetCode };
    }

    /// <summary>
    /// Returns the trimmed text of a child element in the Cbc namespace, or "" when the parent or
    /// child is missing.
    /// </summary>
    internal static string UblText(System.Xml.Linq.XElement? e, string name)
        => e?.Element(IncomingInvoiceUbl.Cbc + name)?.Value.Trim() ?? "";
    /// <summary>
    /// Same as UblText but keeps surrounding whitespace.
    /// </summary>
    internal static string UblRaw(System.Xml.Linq.XElement? e, string name)
        => e?.Element(IncomingInvoiceUbl.Cbc + name)?.Value ?? "";
    /// <summary>
    /// Net divided by AnaMiktari, with 0 for a null row or a zero quantity; example: Net 150 and
    /// AnaMiktari 4 give 37.5.
    /// </summary>
    internal static decimal UnitPrice(Dictionary<string, object?>? value)
        => value is null || Amount(value, "AnaMiktari") == 0 ? 0 : Amount(value, "Net") / Amount(value, "AnaMiktari");
    /// <summary>
    /// Doubles closing brackets so the name stays one identifier; example: "a]b" becomes "[a]]b]".
    /// </summary>
    internal static string Bracket(string value) => "[" + value.Replace("]", "]]") + "]";
    /// <summary>
    /// Mutable working state for one response; each instance gets fresh response and envelope UUIDs
    /// and records its creation time when constructed.
    /// </summary>
    private sealed class DirectResponseWork
    {
        internal Dictionary<string, object?>? PostboxProfile;
        internal string Number = "";
        internal string Uuid = Guid.NewGuid().ToString(); internal string EnvelopeUuid = Guid.NewGuid().ToString();
        internal string SenderLabel = "", ReceiverLabel = "", Hash = "", InvoiceUuid = "", InvoiceNumber = "";
        internal string SourceEnvelope = "", Response = "", Explanation = "";
        internal DateTime Created = DateTime.Now; internal DateTime? OriginalSignedAt;
        internal IncomingApplicationResponseUbl.UblPartiBilgisi Sender = new(), Receiver = new();
        internal byte[] Unsigned = [], Signed = [], Envelope = [];
        internal bool Dispatched, Recovered; internal string OriginalUser = "";
    }
}
