/*
 * Loads a document's header, detail lines and linked records from SQL Server into an
 * AccountingCodeSnapshot, using the caller's connection and transaction. Along the way it checks
 * company scope, the user's access filters, period locks and links to other documents, then
 * projects accounting code rows or posting plans from that snapshot. Load must run first, because
 * it fills the per-instance records cache and the referenceSources set. References, the posting
 * methods, the version hash and Save all read them. Save checks the scope and version tokens from
 * Load again, validates each requested account change against the loaded rows, and updates rows
 * only within the company. Reads use HOLDLOCK, so rows that have been examined stay locked until
 * the transaction ends.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;
using CashPostingDocument = BrivoVel.Application.AccountingCodes.KasaFisi;
namespace BrivoVel.Server
{
internal sealed class DocumentAccountingCodeStore
{
    /// <summary>
    /// Every query and update below runs on this connection and transaction, and timeout is passed
    /// to each command.
    /// </summary>
    private SqlConnection connection;
    private SqlTransaction transaction;
    private BankContext context;
    private int timeout;
    /// <summary>
    /// Caches column descriptions per table for the life of this instance. Each entry is a list of
    /// dictionaries whose "name" key holds the column name.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<Dictionary<string, object>>> schemas = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the most recent rows read for each table. Read overwrites a table's entry, so a second
    /// read of the same table replaces the first. Save treats these rows as the only ones it may
    /// write to, and the text policy and version hash are built from them.
    /// </summary>
    private readonly Dictionary<string, List<object>> records = new(StringComparer.Ordinal);
    /// <summary>
    /// Lists the tables whose loaded rows References scans for foreign-key ids. Which tables are in
    /// the set at each call in Load decides which rows feed each later lookup.
    /// </summary>
    private readonly HashSet<string> referenceSources = new(StringComparer.Ordinal);

    /// <summary>
    /// Maps every public property of AccountingCodeSnapshot by name. Read rejects any table not
    /// listed here and takes the row type from the property's first generic argument.
    /// </summary>
    private static readonly Dictionary<string, System.Reflection.PropertyInfo> Tables =
        typeof(AccountingCodeSnapshot).GetProperties().ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);

    public DocumentAccountingCodeStore(SqlConnection connection, SqlTransaction transaction, BankContext context, int timeout)
    {
        this.connection = connection;
        this.transaction = transaction;
        this.context = context;
        this.timeout = timeout;
    }

    /// <summary>
    /// Builds a text comparison policy from every table name and row loaded so far plus the
    /// company, then projects the cash posting plan. Null, invalid-state, divide-by-zero and
    /// overflow errors from the projection become a CardRuleException, so bad source accounts or
    /// amounts reach the user as a rule message and nothing is posted.
    /// </summary>
    internal async Task<InvoicePostingPlan> CashPosting(DocumentAccountingState state, int id, CancellationToken ct)
    {
        var compare = await DocumentAccountingTextPolicy.Create(connection, transaction, records.Keys, records.Values.SelectMany(r => r).Append(state.Company), timeout, ct);
        try
        {
            return new DocumentAccountingProjection(state.Snapshot, state.Company) { CompareText = compare }.PostCash(id);
        }
        catch (Exception exception) when (exception is NullReferenceException or InvalidOperationException or DivideByZeroException or OverflowException)
        {
            throw new CardRuleException("Kasa muhasebe kaynak hesapları veya tutarları doğrulanamadı. Kayıt yapılmadı.");
        }
    }

    /// <summary>
    /// Does the same as CashPosting but for the cheque/note plan, with its own message. Any other
    /// exception type passes through unchanged.
    /// </summary>
    internal async Task<InvoicePostingPlan> ChequePosting(DocumentAccountingState state, int id, CancellationToken ct)
    {
        var compare = await DocumentAccountingTextPolicy.Create(connection, transaction, records.Keys, records.Values.SelectMany(r => r).Append(state.Company), timeout, ct);
        try
        {
            return new DocumentAccountingProjection(state.Snapshot, state.Company) { CompareText = compare }.PostCheque(id);
        }
        catch (Exception exception) when (exception is NullReferenceException or InvalidOperationException or DivideByZeroException or OverflowException)
        {
            throw new CardRuleException("Çek/senet muhasebe kaynak hesapları veya tutarları doğrulanamadı. Kayıt yapılmadı.");
        }
    }

    /// <summary>
    /// Returns the hex SHA-256 of a JSON object holding company, company id, user id, kind and
    /// document id. Save compares this against the client's scope, so a token issued for another
    /// user, company, kind or document fails. Renaming or reordering the anonymous members changes
    /// every hash.
    /// </summary>
    internal string Scope(DocumentAccountingDefinition mode, int id)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            sirket = context.Company,
            companyId = context.CompanyId,
            userId = context.UserId,
            mode.Kind,
            id
        })));

    /// <summary>
    /// Reads a table's schema at most once per instance and serves later calls from the cache.
    /// </summary>
    private async Task<IReadOnlyList<Dictionary<string, object>>> Schema(string table, CancellationToken ct)
    {
        if (schemas.TryGetValue(table, out var existing)) return existing;
        var value = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
        schemas[table] = value;
        return value;
    }

    /// <summary>
    /// Reads the rows of a snapshot table that match the predicate and maps each one onto the
    /// table's row type. It enforces company scope and the user's access filters, and stores the
    /// result in records. The predicate is inserted as SQL text, so values must come in through
    /// args.
    /// </summary>
    private async Task<List<object>> Read(string table, string predicate, CancellationToken ct, params (string Name, object Value)[] args)
    {
        if (!Tables.TryGetValue(table, out var property)) throw new InvalidOperationException("Bilinmeyen muhasebe snapshot tablosu.");
        // These column names drive the checks below. Every property of the row type must exist as
        // a column, or the read fails and names up to eight missing fields.
        var columns = (await Schema(table, ct)).Select(c => Convert.ToString(c["name"])!).ToHashSet(StringComparer.Ordinal);
        var type = property.PropertyType.GetGenericArguments()[0];
        var props = type.GetProperties();
        var missingFields = props.Where(p => !columns.Contains(p.Name)).Select(p => p.Name).ToArray();
        if (missingFields.Length > 0) throw new CardRuleException(table + " muhasebe şeması güncel değil. Eksik alan: " + string.Join(", ", missingFields.Take(8)));
        // For a table with SirketKodu this yields " AND h.SirketKodu=@company". TevkifatKodlari
        // also accepts rows with no company. Dovizturleri and EkVergiKodlari without the column
        // are read unscoped, and any other table without it is rejected.
        var company = columns.Contains("SirketKodu") ? " AND h.SirketKodu=@company" : "";
        if (table == "TevkifatKodlari") company = " AND (h.SirketKodu=@company OR h.SirketKodu IS NULL)";
        if (company.Length == 0 && table is not ("Dovizturleri" or "EkVergiKodlari")) throw new CardRuleException(table + " şirket kapsamı doğrulanamıyor.");
        var denials = new List<string>();
        // Restricted users get a filter per access column. A row passes when YetkiKodu or
        // BolumKodu is null or empty, or holds a value from the user's list. For Cariler, the
        // row's Turu, with null read as 0, must also be outside the hidden types.
        if (!context.Access.Unrestricted)
        {
            foreach (var column in new[] { ("YetkiKodu", "@codes"), ("BolumKodu", "@departments") })
            {
                if (columns.Contains(column.Item1)) denials.Add($"(NULLIF(h.[{column.Item1}],N'') IS NULL OR h.[{column.Item1}] IN(SELECT value FROM {SqlXmlList.Rows(column.Item2)}))");
            }

            if (table == "Cariler") denials.Add("COALESCE(h.Turu,0) NOT IN(SELECT value FROM " + SqlXmlList.Rows("@hiddenTypes") + ")");
        }
        // All tables share the same parameter set, including lists not referenced by the current
        // SQL, so the filter texts can name them freely.
        var parameters = args.Concat(new[]
        {
            ("@company", (object)context.Company),
            ("@codes", SqlXmlList.Serialize(context.Access.Codes)),
            ("@departments", SqlXmlList.Serialize(context.Access.Departments)),
            ("@hiddenTypes", SqlXmlList.Serialize(context.Access.HiddenTypes))
        }).ToArray();
        // First probes for any matching row that fails the access filters. If one exists, the
        // whole read is denied, rather than returning only the visible rows as a partial set.
        if (denials.Count > 0)
        {
            var denied = await SqlRowReader.Read(connection, transaction,
                $"SELECT TOP(1) 1 denied FROM dbo.[{table}] h WITH(HOLDLOCK) WHERE ({predicate}){company} AND NOT({string.Join(" AND ", denials)})",
                timeout, ct, parameters);
            if (denied.Count > 0) throw new ErpAccessDeniedException();
        }
        // Asks for one row more than the limit, so that 50001 returned rows reveal an oversized
        // scope without reading the full table.
        var rows = await SqlRowReader.Read(connection, transaction,
            $"SELECT TOP(50001) {string.Join(',', props.Select(p => $"h.[{p.Name}]"))} FROM dbo.[{table}] h WITH(HOLDLOCK) WHERE ({predicate}){company}",
            timeout, ct, parameters);
        if (rows.Count > 50000)
            throw new CardRuleException("Muhasebe kodu kaynak kapsamı çok büyük; kısmi belge üretilmedi.");
        var result = new List<object>();
        foreach (var row in rows)
        {
            // Each instance starts at its type's defaults. Non-null values are converted with the
            // invariant culture to the property type, using the underlying type for nullable
            // properties. A null column leaves the default in place.
            var instance = Activator.CreateInstance(type)!;
            foreach (var p in props)
            {
                var raw = row[p.Name];
                if (raw != null)
                    p.SetValue(instance, Convert.ChangeType(raw, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
            }

            result.Add(instance);
        }
        records[table] = result;
        return result;
    }

    /// <summary>
    /// Appends rows to the snapshot list property named by table. That property's value must be an
    /// IList.
    /// </summary>
    private void Attach(AccountingCodeSnapshot snapshot, string table, IEnumerable<object> rows)
    {
        var list = (System.Collections.IList)Tables[table].GetValue(snapshot)!;
        foreach (var row in rows) list.Add(row);
    }

    /// <summary>
    /// Collects the positive integer values of the named properties from every loaded row in the
    /// referenceSources tables. Example: a header with CariId 12 and detail rows with CariId 12 and
    /// 0 yields {12}.
    /// </summary>
    private HashSet<int> References(params string[] names)
        => records.Where(p => referenceSources.Contains(p.Key)).SelectMany(p => p.Value).SelectMany(r => r.GetType().GetProperties()
            .Where(p => names.Contains(p.Name)).Select(p => p.GetValue(r))).Where(v => v != null)
            .Select(v => Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture)).Where(id => id > 0).ToHashSet();

    /// <summary>
    /// Loads the rows of table whose key is one of the referenced ids, after the company check.
    /// With no ids it returns without querying. The ids are serialized in ascending order.
    /// </summary>
    private async Task LoadReferences(AccountingCodeSnapshot snapshot, string table, string key, CancellationToken ct, params string[] fields)
    {
        var ids = References(fields);
        if (ids.Count == 0) return;
        await CheckReferenceCompany(table, key, ids, ct);
        Attach(snapshot, table, await Read(table, $"h.[{key}] IN(SELECT value FROM {SqlXmlList.Rows("@ids")})", ct,
            ("@ids", SqlXmlList.Serialize(ids.Order()))));
    }

    /// <summary>
    /// Applies only to tables with a SirketKodu column. If any requested id belongs to a row with
    /// another company or no company, it throws. Ids with no row at all pass here, and the later
    /// Read simply returns fewer rows.
    /// </summary>
    private async Task CheckReferenceCompany(string table, string key, HashSet<int> ids, CancellationToken ct)
    {
        if (!(await Schema(table, ct)).Any(c => Convert.ToString(c["name"]) == "SirketKodu")) return;
        var denied = await SqlRowReader.Read(connection, transaction,
            $"SELECT TOP(1) 1 denied FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}] IN(SELECT value FROM {SqlXmlList.Rows("@ids")}) AND (SirketKodu IS NULL OR SirketKodu<>@company)",
            timeout, ct, ("@ids", SqlXmlList.Serialize(ids)), ("@company", context.Company));
        if (denied.Count > 0) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Rejects edits to locked or linked documents. It checks the module lock periods, where module
    /// -1 locks every module, and for cash documents the cash book's lock date. For company card
    /// spending it checks for links to a document or to a bank receipt in module 38.
    /// </summary>
    private async Task Guard(DocumentAccountingDefinition mode, object header, CancellationToken ct)
    {
        if (Value(header, "Tarih") is not DateTime date) throw new CardRuleException("Belge tarihi doğrulanamadı.");
        var locked = await SqlRowReader.Read(connection, transaction,
            "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date", timeout, ct, ("@company", context.Company), ("@module", mode.Module), ("@date", date));
        if (locked.Count > 0) throw new CardRuleException("Belge dönemi kilitli; muhasebe kodları değiştirilemez.");
        var kasaLock = mode.Kind == DocumentAccountingKind.Cash && await SqlRowReader.Read(connection, transaction,
            "SELECT TOP(1) ID FROM dbo.KasaKartlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company AND CONVERT(date,@date)<=CONVERT(date,KilitTarihi)", timeout, ct,
            ("@id", Number(header, "KasaId")), ("@company", context.Company), ("@date", date)) is { Count: > 0 };
        if (kasaLock) throw new CardRuleException("Kasa geçmişi kilitli; muhasebe kodları değiştirilemez.");
        if (mode.Kind == DocumentAccountingKind.CompanyCard)
        {
            if (await SqlRowReader.Read(connection, transaction,
                "SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE PesinKartHarcamaId=@id AND SirketKodu=@company",
                timeout, ct, ("@id", Number(header, "HarcamaId")), ("@company", context.Company)) is { Count: > 0 })
                throw new CardRuleException("Bu kayıt bir belgeye bağlıdır. Muhasebe kodları işlemini ilgili belgeden yapmalısınız.");

            if (await SqlRowReader.Read(connection, transaction,
                "SELECT TOP(1) d.Id FROM dbo.BankaHareketleri b WITH(HOLDLOCK) INNER JOIN dbo.DekontFisleri d WITH(HOLDLOCK) ON d.Id=b.HareketBelgeId AND d.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.HareketModul=38 AND (b.ID=@bank OR b.KrediKartiHarcamaFisId=@id)",
                timeout, ct,
                ("@id", Number(header, "HarcamaId")),
                ("@bank", Number(header, "BankaHareketId")),
                ("@company", context.Company)) is { Count: > 0 })
                throw new CardRuleException("Bu kayıt bir dekont fişine bağlıdır. Muhasebe kodları işlemini ilgili dekont fişinden yapmalısınız.");
        }
    }

    /// <summary>
    /// Builds the snapshot for one document. The order matters: each reference lookup only sees
    /// rows from tables already registered and loaded. The posted and redirect checks come after
    /// all reads, so access and company checks on linked records run first.
    /// </summary>
    internal async Task<DocumentAccountingState> Load(DocumentAccountingDefinition mode, int id, Sirketler company, CancellationToken ct, bool bulk = false, bool authorizeOnly = false, bool posting = false)
    {
        // Registers the header, detail and three lookup tables before any reads happen, so their
        // rows feed every later reference lookup once they are loaded.
        referenceSources.Add(mode.Table);
        if (mode.Detail != null) referenceSources.Add(mode.Detail);
        foreach (var source in new[] { "VisaPoslar", "KrediKartlari", "PersonelHareketleri" }) referenceSources.Add(source);
        var snapshot = new AccountingCodeSnapshot();
        // A missing header is reported as access denied, which does not reveal whether the record
        // exists. More than one row makes SingleOrDefault throw.
        var header = (await Read(mode.Table, $"h.[{mode.Key}]=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        Attach(snapshot, mode.Table, new[] { header });
        // The definition resolved from the kind and the header's Turu must belong to the same
        // program as mode. Otherwise the id is treated as another screen's record.
        if (DocumentAccountingDefinition.Get(mode.Kind, Number(header, "Turu")).Program != mode.Program) throw new ErpAccessDeniedException();
        // Hidden documents are only opened when posting and the company setting allows posting
        // them.
        if (Value(header, "GizliBelge") is true && !(posting && company.GizliBelgeMuhasebelestirilsin == true)) throw new CardRuleException("Gizli belgelerin muhasebe kodları açılamaz.");
        await Guard(mode, header, ct);
        // Captured here but acted on near the end, after all reference reads and their access
        // checks.
        bool posted = Value(header, "Muhasebelesti") is true || Number(header, "MuhasebeFisId") > 0;
        if (mode.Detail != null)
        {
            // Customer details are limited to HareketModul 2, and company card details to
            // HareketModul 8 with Turu 11. Other kinds read every detail row with the foreign key.
            var extra = mode.Kind == DocumentAccountingKind.Customer ? " AND h.HareketModul=2" : mode.Kind == DocumentAccountingKind.CompanyCard ? " AND h.HareketModul=8 AND h.Turu=11" : "";
            // Any detail row of this document that belongs to another company, or to none, denies
            // the whole load.
            var denied = await SqlRowReader.Read(connection, transaction,
                $"SELECT TOP(1) 1 denied FROM dbo.[{mode.Detail}] h WITH(HOLDLOCK) WHERE h.[{mode.ForeignKey}]=@id{extra} AND (h.SirketKodu IS NULL OR h.SirketKodu<>@company)", timeout, ct,
                ("@id", id), ("@company", context.Company));
            if (denied.Count > 0) throw new ErpAccessDeniedException();
            Attach(snapshot, mode.Detail, await Read(mode.Detail, $"h.[{mode.ForeignKey}]=@id" + extra, ct, ("@id", id)));
        }

        // Cash posting refuses opening records (Turu 90), closed-invoice entries without a CariId,
        // and cash entries linked from an invoice.
        if (posting && mode.Kind == DocumentAccountingKind.Cash)
        {
            CashPostingDocument cash = (CashPostingDocument)header;
            if (cash.Turu == 90) throw new CardRuleException("Devir / açılış kayıtları muhasebeleştirilemez.");
            if ((cash.Aciklama ?? "").Contains("Kapalı Fatura") && !(cash.CariId > 0)) throw new CardRuleException("Kapalı fatura tahsilat/ödemesini ilgili faturadan muhasebeleştirin.");
            if (await SqlRowReader.Read(connection, transaction, "SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND KasaHareketId=@id", timeout, ct, ("@company", context.Company), ("@id", id)) is { Count: > 0 })
                throw new CardRuleException("Faturaya bağlı kasa fişini ilgili faturadan muhasebeleştirin.");
            // For a transfer (Turu 91), the counterpart must point back to this id, also be Turu
            // 91, pass Guard and not be posted yet.
            if (cash.Turu == 91)
            {
                var other = await Read("KasaFisleri", "h.ID=@id", ct, ("@id", cash.KasaFisId.GetValueOrDefault()));
                var t = other.SingleOrDefault() as CashPostingDocument ?? throw new ErpAccessDeniedException();
                if (t.KasaFisId != id || t.Turu != 91) throw new CardRuleException("Virman karşı fiş bağlantısı doğrulanamadı.");
                await Guard(mode, t, ct);
                if (t.Muhasebelesti == true || t.MuhasebeFisId > 0) throw new CardRuleException("Virman karşı fişi muhasebeleşmiş.");
                snapshot.KasaFisleri.Add(t);
                // The Read above replaced the KasaFisleri entry with only the counterpart. This
                // line stores both rows, so References, Save and the hashes see the pair.
                records["KasaFisleri"] = new List<object> { header, t };
            }
        }
        await LoadReferences(snapshot, "Cariler", "CariId", ct, "CariId", "ResmiFaturaCariId", "VerenCariId", "VerilenCariId");
        await LoadReferences(snapshot, "VisaPoslar", "PosId", ct, "PosId", "PesinPosId");
        // Card spending is registered as a source only after its own load, so its rows feed later
        // lookups but not this one.
        if (posting) { await LoadReferences(snapshot, "KrediKartHarcama", "HarcamaId", ct, "PesinKartHarcamaId"); referenceSources.Add("KrediKartHarcama"); }
        await LoadReferences(snapshot, "KrediKartlari", "Id", ct, "KrediKartId", "PesinFirmaKKartId");
        await LoadReferences(snapshot, "KasaKartlari", "ID", ct, "KasaId", "PesinKasaId");
        await LoadReferences(snapshot, "PersonelHareketleri", "ID", ct, "PersonelFisDetayId", "PersonelFisHareketId");
        await LoadReferences(snapshot, "Personel", "PersonelId", ct, "PersonelId");
        // Loan rows are registered after loading, so they feed the cheque, material and bank
        // account lookups below.
        await LoadReferences(snapshot, "Kredi", "Id", ct, "KrediId"); referenceSources.Add("Kredi");
        // Cheque and note ids come from the movement rows, split by the Cek flag. Cheques also
        // take any CekSenId found in the loaded rows. Each table is registered afterwards, so its
        // rows feed the material and bank lookups.
        foreach (var (table, isCheque) in new[] { ("Cekler", true), ("Senetler", false) })
        {
            var ids = snapshot.CekSenetHareketleri.Where(r => r.Cek.GetValueOrDefault() == isCheque).Select(r => r.CekSenetId.GetValueOrDefault()).Where(v => v > 0).ToHashSet();
            if (isCheque) ids.UnionWith(References("CekSenId"));
            if (ids.Count == 0) continue;
            await CheckReferenceCompany(table, "Id", ids, ct);
            Attach(snapshot, table, await Read(table, "h.Id IN(SELECT value FROM " + SqlXmlList.Rows("@ids") + ")", ct, ("@ids", SqlXmlList.Serialize(ids))));
            referenceSources.Add(table);
        }
        await LoadReferences(snapshot, "Malzemeler", "MalzemeId", ct, "MalzemeId", "HizmetKartiIdFaiz");
        await LoadReferences(snapshot, "BankaHesaplari", "ID", ct, "BankaId", "BankaHesapId", "BankaHesabiId", "GirisBankaId", "KrediBankaId", "TahsileCikilanBankaHesapId");
        // Warehouses, withholding codes and posting settings are only needed to build a posting,
        // so plain edits skip them.
        if (posting)
        {
            await LoadReferences(snapshot, "MalzemeAmbarlari", "ID", ct, "AmbarId");
            foreach (var table in new[] { "TevkifatKodlari", "MuhasebelestirmeAyar" })
                Attach(snapshot, table, await Read(table, "1=1", ct));
        }

        // An invoice raised from the invoice module that links to another invoice sends the caller
        // to that invoice instead.
        if (mode.Kind == DocumentAccountingKind.Invoice && Value(header, "FaturaModulu") is true && Number(header, "BagliBelgeFaturaId") > 0)
            throw new DocumentAccountingRedirectException(Number(header, "BagliBelgeFaturaId"));
        // A posted document with a voucher id reports that voucher. A posted flag without a
        // voucher is a rule error.
        if (posted)
        {
            int fis = Number(header, "MuhasebeFisId");
            if (fis > 0) throw new DocumentAccountingPostedException(fis);
            throw new CardRuleException("Belge muhasebeleşmiş olarak işaretli, ancak bağlı muhasebe fişi yok. Muhasebe işaretini ilgili belgeden kontrol edin.");
        }
        // Authorization-only calls stop here with no rows and an empty version.
        if (authorizeOnly) return new(snapshot, company, header, Array.Empty<DocumentAccountingRow>(), "");

        // These lookup tables are read whole, within the company where they have the column.
        foreach (var table in new[] { "Dovizturleri", "EkVergiKodlari", "Bolumler", "MuhasebeHesapPlani", "MuhasebeBaglantiKodlari", "MuhasebeBaglantiKodlariCekSenet" })
            Attach(snapshot, table, await Read(table, "1=1", ct));

        // Built after every read, so the policy covers all loaded tables and the company row.
        var compare = await DocumentAccountingTextPolicy.Create(connection, transaction, records.Keys, records.Values.SelectMany(r => r).Append(company), timeout, ct);

        IReadOnlyList<DocumentAccountingRow> rows;

        try
        {
            var projection = new DocumentAccountingProjection(snapshot, company) { CompareText = compare };
            // For cash posting, rows come from the plan's lines, with missing currency amount and
            // rate taken as zero. Otherwise the bulk invoice projection or the kind's projection
            // runs.
            rows = posting && mode.Kind == DocumentAccountingKind.Cash
                ? projection.PostCash(id).Lines.Select(line => new DocumentAccountingRow
                {
                    Id = id, HesapId = line.HesapId, Borc = line.Borc, Alacak = line.Alacak,
                    DovizTuru = Convert.ToString(line.DovizTuru),
                    DovizTutari = line.DovizTutari.GetValueOrDefault(),
                    DovizKuru = line.DovizKuru.GetValueOrDefault()
                }).ToArray()
                : bulk ? projection.ProjectBulkInvoice(id) : projection.Project(mode.Kind, id);
        }
        catch (Exception exception) when (exception is NullReferenceException or InvalidOperationException or DivideByZeroException or OverflowException)
        {
            throw new CardRuleException("Belgenin muhasebe kodu kaynak ilişkileri veya tutarları doğrulanamadı. Kayıt yapılmadı.");
        }
        if (rows.Count == 0) throw new CardRuleException("Bu belge için ERP kaynak kod satırı üretilmedi. Belge türü ve bağlı kayıtları kontrol edin.");
        // Hashes the result with every loaded table's rows, each sorted by its own JSON text so
        // SQL row order cannot change the value. Any change to a source row between Load and Save
        // changes the version.
        var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            mode.Kind, id, bulk, company, rows,
            shown = records.OrderBy(p => p.Key).Select(p => new { p.Key, rows = p.Value.OrderBy(r => System.Text.Json.JsonSerializer.Serialize(r, r.GetType())) })
        })));
        return new(snapshot, company, header, rows, version);
    }

    /// <summary>
    /// Applies account changes chosen on screen. The state must come from Load in this same
    /// instance, because the records cache limits which rows may be written.
    /// </summary>
    internal async Task Save(DocumentAccountingDefinition mode, int id, DocumentAccountingState state, DocumentAccountingSave input, CancellationToken ct)
    {
        // Both tokens must match. A scope from another user or document, or a version from before
        // a source change, forces the screen to reload.
        if (input.Scope != Scope(mode, id) || input.Version != state.Version)
            throw new CardRuleException("Belge, kaynak hesap veya şirket ayarları değişmiş. Ekranı yeniden açın.");
        // Only the period lock is checked again here. Guard's other checks ran during Load within
        // the same transaction.
        if (Value(state.Header, "Tarih") is not DateTime date) throw new CardRuleException("Belge tarihi doğrulanamadı.");
        var locked = await SqlRowReader.Read(connection, transaction,
            "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date", timeout, ct, ("@company", context.Company), ("@module", mode.Module), ("@date", date));
        if (locked.Count > 0) throw new CardRuleException("Belge dönemi kilitli; muhasebe kodları değiştirilemez.");

        // Changes must be non-null, contain no null entries, be no more than the number of rows,
        // and have distinct row indexes. With 3 rows, [0,2] passes and [1,1] fails.
        if (input.Changes == null || input.Changes.Any(x => x == null) || input.Changes.Count > state.Rows.Count || input.Changes.Select(x => x.Row).Distinct().Count() != input.Changes.Count)
            throw new ArgumentException("Muhasebe kodu satır seçimi geçersiz.");

        var writes = new Dictionary<(string Table, string Key, int Id, string Field), int>();

        foreach (var change in input.Changes)
        {
            if (change.Row < 0 || change.Row >= state.Rows.Count || change.AccountId <= 0)
                throw new ArgumentException("Geçerli bir alt muhasebe hesabı seçin.");

            var row = state.Rows[change.Row];

            // A null binding means the row comes from company settings or a calculation and has no
            // stored field to write.
            var target = DocumentAccountingBindings.Resolve(mode.Kind, row) ?? throw new CardRuleException("Şirket tanımından gelen veya hesaplanan satır belgeye kaydedilemez.");

            // The target record must be one of the rows loaded for that table, so an id outside
            // the loaded scope is denied.
            if (!records.TryGetValue(target.Table, out var allowed) || !allowed.Any(r => Number(r, target.Key) == target.Id))
                throw new ErpAccessDeniedException();

            var account = state.Snapshot.MuhasebeHesapPlani.SingleOrDefault(a => a.Id == change.AccountId && a.SirketKodu == context.Company);
            // Only an active account of this company with no child accounts is accepted.
            if (account is null || account.Aktif == false || await DocumentAccountingAccountPolicy.HasChildren(connection, transaction, context.Company, account.Kod, timeout, ct))
                throw new ArgumentException("Aktif bir alt muhasebe hesabı seçin; grup/kebir hesabı kullanılamaz.");
            // Two rows can bind to the same stored field. Example: rows 0 and 1 both map to
            // Cariler 12; choosing 100 for both stores 100 once, while 100 and 101 fail.
            foreach (var field in target.Fields)
            {
                var key = (target.Table, target.Key, target.Id, field);
                if (writes.TryGetValue(key, out var current) && current != change.AccountId)
                    throw new ArgumentException("Aynı kaynak hesabına bağlı satırlarda farklı hesap seçilemez.");
                writes[key] = change.AccountId;
            }
        }

        // Each write is checked against the schema and must update exactly one row in this
        // company. Otherwise the save is denied.
        foreach (var write in writes)
        {
            var schema = await Schema(write.Key.Table, ct);
            SqlRecordSchema.Validate(schema, new Dictionary<string, object?> { [write.Key.Field] = write.Value }, false);
            using var command = new SqlCommand($"UPDATE dbo.[{write.Key.Table}] SET [{write.Key.Field}]=@account WHERE [{write.Key.Key}]=@id AND SirketKodu=@company", connection, transaction) { CommandTimeout = timeout };
            command.Parameters.AddWithValue("@account", write.Value);
            command.Parameters.AddWithValue("@id", write.Key.Id);
            command.Parameters.AddWithValue("@company", context.Company);
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new ErpAccessDeniedException();
        }

        // An empty change list writes nothing, leaves no edit stamp and logs nothing.
        if (writes.Count == 0) return;
        var editSchema = await Schema(mode.Table, ct);
        var columns = editSchema.Select(c => Convert.ToString(c["name"])!).ToHashSet(StringComparer.Ordinal);
        var setFields = new Dictionary<string, object?>();
        // The editor name and time are stamped only if the header table has those columns.
        if (columns.Contains("DuzeltenKullaniciAdiSoyadi")) setFields["DuzeltenKullaniciAdiSoyadi"] = context.UserName + " · Web App";
        if (columns.Contains("DuzeltmeZamani")) setFields["DuzeltmeZamani"] = DateTime.Now;
        if (setFields.Count > 0)
        {
            SqlRecordSchema.Validate(editSchema, setFields, false);
            using var command = new SqlCommand($"UPDATE dbo.[{mode.Table}] SET {string.Join(',', setFields.Keys.Select((f, i) => $"[{f}]=@s{i}"))} WHERE [{mode.Key}]=@id AND SirketKodu=@company", connection, transaction) { CommandTimeout = timeout };
            { int o = 0; foreach (var f in setFields) command.Parameters.AddWithValue("@s" + o++, f.Value); }
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@company", context.Company);
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new ErpAccessDeniedException();
        }
        // Writes one business log entry for the document in the same transaction.
        await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName,
            mode.Module, 1, id, "Belge muhasebe kodları düzeltildi", false, ct);
    }
    /// <summary>
    /// Reads a property by name with reflection and returns null if the row type has no such
    /// property.
    /// </summary>
    internal static object? Value(object row, string field) => row.GetType().GetProperty(field)?.GetValue(row);
    /// <summary>
    /// A missing property or a null value counts as 0, so ids compare as "not set".
    /// </summary>
    internal static int Number(object row, string field) => Convert.ToInt32(Value(row, field) ?? 0, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Projects the invoice posting plan with the same text policy. Unlike the cash and cheque
    /// paths, projection exceptions pass through unchanged.
    /// </summary>
    internal async Task<InvoicePostingPlan> Posting(DocumentAccountingState state, int id, CancellationToken ct)
    {
        var compare = await DocumentAccountingTextPolicy.Create(connection, transaction, records.Keys, records.Values.SelectMany(r => r).Append(state.Company), timeout, ct);
        return new DocumentAccountingProjection(state.Snapshot, state.Company) { CompareText = compare }.PostInvoice(id);
    }
    /// <summary>
    /// Projects the finance posting plans for the given kind from the loaded snapshot. Exceptions
    /// pass through unchanged.
    /// </summary>
    internal async Task<IReadOnlyList<FinancePostingPlan>> FinancePosting(DocumentAccountingKind kind, DocumentAccountingState state, int id, CancellationToken ct)
    {
        var compare = await DocumentAccountingTextPolicy.Create(connection, transaction, records.Keys, records.Values.SelectMany(r => r).Append(state.Company), timeout, ct);
        return new DocumentAccountingProjection(state.Snapshot, state.Company) { CompareText = compare }.PostFinance(kind, id);
    }
}
}
