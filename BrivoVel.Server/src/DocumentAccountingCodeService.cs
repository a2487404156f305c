/*
 * Holds the dependencies shared by every part of the service. It implements bulk account-code
 * saving for invoices, the company loader, the single-document editor view and the account search.
 * Bulk preview and bulk save both lock and load the same document set through BulkStates. The save
 * goes ahead only when the scope and SHA-256 version computed now equal those the preview
 * returned. Open and Accounts authorize through Access first, then load the document in a
 * serializable transaction, so redirects to a linked invoice and posted documents are handled
 * before any data is returned.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Server;

sealed partial class DocumentAccountingCodeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    IConfiguration configuration, IWebHostEnvironment environment)
{
    /// <summary>
    /// Bulk work is governed by program 13-2-7. Oku is required, and the returned flag says whether
    /// Duzenle is also held; when save is set, a user without Duzenle is refused.
    /// </summary>
    private async Task<bool> BulkAccess(bool save, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda toplu kod kaydı kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, "Oku", ct, "13-2-7"))
            throw new ErpAccessDeniedException();
        bool canSave = await identities.CustomerPermission(user, "Duzenle", ct, "13-2-7");
        if (save && !canSave) throw new ErpAccessDeniedException();
        return canSave;
    }

    private async Task<List<(DocumentAccountingDefinition Mode, int Id, DocumentAccountingCodeStore Store, DocumentAccountingState State)>> BulkStates(
        SqlConnection c, SqlTransaction t, DocumentAccountingBulkFilter filter, bool save, CancellationToken ct)
    {
        // The lower bound is the earliest year SQL Server's datetime type accepts; a From date
        // after To is rejected.
        if (filter.From > filter.To || filter.From.Year < 1753 || filter.To.Year >= 9999)
            throw new ArgumentException("Toplu kod kaydetme tarih aralığı geçersiz.");
        // TOP(201) fetches one row more than the limit, so an oversized range can be detected.
        // Update locks are held on the selected invoices. Only unposted documents with Durumu=0
        // and Turu below 10 are included, ordered by id so the version hash is stable. To is made
        // inclusive: the end date becomes 23:59:59 of that day.
        var ids = await SqlRowReader.Read(c, t,
            "SELECT TOP(201) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu<10 AND ISNULL(Muhasebelesti,0)=0 AND Durumu=0 AND Tarih>=@from AND Tarih<=@to ORDER BY BelgeId",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@from", filter.From.ToDateTime(TimeOnly.MinValue)),
            ("@to", filter.To.ToDateTime(TimeOnly.MinValue).AddDays(1).AddSeconds(-1)));
        // More than 200 documents abort the whole operation instead of processing part of it.
        if (ids.Count > 200)
            throw new CardRuleException("Tek işlemde en fazla 200 belge işlenebilir. Tarih aralığını daraltın; kısmi kayıt yapılmadı.", 409);
        Sirketler company = await Company(ct);
        var states = new List<(DocumentAccountingDefinition Mode, int Id, DocumentAccountingCodeStore Store, DocumentAccountingState State)>();
        foreach (var row in ids)
        {
            int id = Convert.ToInt32(row["BelgeId"]);
            // Each document is authorized on its own under the bulk program, so one denied
            // document fails the entire batch.
            var (mode, context) = await Access(DocumentAccountingKind.Invoice, id, save, ct, c, t, "13-2-7");
            var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
            var state = await store.Load(mode, id, company, ct, true);
            states.Add((mode, id, store, state));
        }
        return states;
    }

    /// <summary>
    /// Binds a bulk preview to the company code, the company id, the user and the program.
    /// </summary>
    private string BulkScope => $"{menu.SirketNo}:{menu.AktifSirket.Id}:{menu.AktifKullanici!.Id}:13-2-7";

    /// <summary>
    /// Hashes the filter together with every document id and version, in order. Adding, removing or
    /// editing any document in the range changes the digest.
    /// </summary>
    private static string BulkVersion(DocumentAccountingBulkFilter filter,
        IEnumerable<(DocumentAccountingDefinition Mode, int Id, DocumentAccountingCodeStore Store, DocumentAccountingState State)> states) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            filter,
            documents = states.Select(s => new { s.Id, s.State.Version })
        })));

    /// <summary>
    /// Preview runs in read mode. coded and missing count only rows that
    /// DocumentAccountingBindings.Resolve maps for the kind, split by whether HesapId is positive.
    /// </summary>
    internal async Task<object> BulkPreview(DocumentAccountingBulkFilter filter, CancellationToken ct)
    {
        bool canSave = await BulkAccess(false, ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var states = await BulkStates(c, t, filter, false, ct);
        var result = new
        {
            canSave,
            scope = BulkScope,
            version = BulkVersion(filter, states),
            count = states.Count,
            documents = states.Select(s => new
            {
                id = s.Id,
                no = DocumentAccountingCodeStore.Value(s.State.Header, "No"),
                date = DocumentAccountingCodeStore.Value(s.State.Header, "Tarih"),
                rows = s.State.Rows.Count,
                coded = s.State.Rows.Count(r => DocumentAccountingBindings.Resolve(s.Mode.Kind, r) is not null && r.HesapId > 0),
                missing = s.State.Rows.Count(r => DocumentAccountingBindings.Resolve(s.Mode.Kind, r) is not null && !(r.HesapId > 0))
            }).ToArray(),
            note = "Geçerli ve muhasebeleşmemiş belgelerin kodları güncellenir. İhraç kayıtlı satış belgeleri kapsam dışıdır. Eksik hesaplar tahmin edilmez; mevcut kodlar silinmez. Hata olursa hiçbir belge kaydedilmez."
        };
        // The commit ends the transaction and releases the locks taken in BulkStates.
        await t.CommitAsync(ct);
        return result;
    }

    internal async Task<object> BulkSave(DocumentAccountingBulkSave input, CancellationToken ct)
    {
        // An explicit confirmation flag is required before any permission check or database work.
        if (!input.Confirmed) throw new ArgumentException("Toplu muhasebe kodu kaydı için açık onay gereklidir.");
        await BulkAccess(true, ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var filter = new DocumentAccountingBulkFilter(input.From, input.To);
            var states = await BulkStates(c, t, filter, true, ct);
            // The set is reloaded and rehashed under lock; any difference from the preview throws
            // 409, and nothing is saved.
            if (input.Scope != BulkScope || input.Version != BulkVersion(filter, states))
                throw new CardRuleException("Belge listesi, muhasebe kodu veya şirket ayarları değişti. Toplu önizlemeyi yenileyin.", 409);
            foreach (var (mode, id, store, state) in states)
            {
                // Only rows that already have a positive account and a resolvable binding are
                // resubmitted, with their current account and keyed by row index. No account is
                // guessed and no existing code is cleared. Example: rows with HesapId 0, 17 and 17
                // that all resolve give changes for indexes 1 and 2.
                List<DocumentAccountingChange> changes = state.Rows.Select((row, index) => (row, index))
                    .Where(x => x.row.HesapId > 0 && DocumentAccountingBindings.Resolve(DocumentAccountingKind.Invoice, x.row) is not null)
                    .Select(x => new DocumentAccountingChange(x.index, x.row.HesapId)).ToList();
                // Each save is given the scope and the version of the state that was just loaded.
                await store.Save(mode, id, state, new DocumentAccountingSave(store.Scope(mode, id), state.Version, changes), ct);
            }
            // One commit covers every document, so a failure in any of them rolls back all of
            // them.
            await t.CommitAsync(ct);
            return new { success = true, count = states.Count };
        }
        catch { await Rollback(t); throw; }
    }

    /// <summary>
    /// Loads the active company from the system database, selecting one column per Sirketler
    /// property; a null column leaves its property at the default. The row must exist exactly once
    /// and its code must equal the menu's company, or access is denied.
    /// </summary>
    private async Task<Sirketler> Company(CancellationToken ct)
    {
        await using SqlConnection c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        PropertyInfo[] props = typeof(Sirketler).GetProperties();
        var rows = await SqlRowReader.Read(c, null, "SELECT " + string.Join(',', props.Select(p => $"[{p.Name}]")) +
            " FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        var value = new Sirketler();
        foreach (PropertyInfo property in props)
        {
            object? source = rows[0][property.Name];
            if (source is not null) property.SetValue(value, Convert.ChangeType(source,
                Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, CultureInfo.InvariantCulture));
        }
        if (value.SirketKodu != menu.SirketNo) throw new ErpAccessDeniedException();
        return value;
    }

    /// <summary>
    /// Read-only editor view of one document's codes, authorized in read mode.
    /// </summary>
    internal async Task<object> Open(string kind, int id, CancellationToken ct)
    {
        var bound = await Access(Kind(kind), id, false, ct);
        DocumentAccountingDefinition mode = bound.Mode;
        BankContext context = bound.Context;
        var company = await Company(ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
        DocumentAccountingState state;
        object? redirect = null;
        // A redirect is recorded and handled after the try. A posted document ends the transaction
        // and returns only the voucher id.
        try { state = await store.Load(mode, id, company, ct); }
        catch (DocumentAccountingRedirectException e) { redirect = e; state = null!; }
        catch (DocumentAccountingPostedException e) { await Rollback(t); return new { postedId = e.Id }; }
        // A redirect rolls back, then checks that the user may open the linked invoice before
        // telling the client to switch to it.
        if (redirect is DocumentAccountingRedirectException target)
        {
            await t.RollbackAsync(ct);
            await Access(DocumentAccountingKind.Invoice, target.Id, false, ct);
            return new { redirect = "Invoice", id = target.Id };
        }
        // Edit permission is checked against the program of the document's type. A row is editable
        // only with this permission and when its kind resolves a binding.
        bool canEdit = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, mode.Program);
        // Names resolves project and cost-center ids to names on the same transaction; an id that
        // is not found gets an empty name.
        var projects = await Names("ProjeKodlari", state.Rows.Select(r => r.ProjeKoduId));
        var costs = await Names("MasrafMerkezleri", state.Rows.Select(r => r.MasrafMerkeziId));
        var result = new
        {
            id,
            kind = mode.Kind.ToString(),
            title = mode.Title,
            form = mode.Kind == DocumentAccountingKind.Invoice ? "FormBelgeMuhasebeKodlari" : mode.Kind == DocumentAccountingKind.Cash ? "FormMuhasebeKodlariKasaFisi" : mode.Kind == DocumentAccountingKind.Bank ? "FormMuhasebeKodlariBankaFisi" : mode.Kind == DocumentAccountingKind.Customer ? "FormMuhasebeKodlariCariFisi" : mode.Kind == DocumentAccountingKind.Cheque ? "FormMuhasebeKodlariCekSenet" : "FormMuhasebeKodlariFirmaKrediKarti",
            no = Convert.ToString(DocumentAccountingCodeStore.Value(state.Header, "No"))!,
            date = DocumentAccountingCodeStore.Value(state.Header, "Tarih"),
            scope = store.Scope(mode, id),
            version = state.Version,
            canEdit,
            totals = new { debit = H(state.Rows.Sum(r => r.Borc)), credit = H(state.Rows.Sum(r => r.Alacak)) },
            rows = state.Rows.Select((r, index) => new
            {
                index, id = r.Id, itemType = r.KalemTuru, sourceType = r.KaynakTuru, accountId = r.HesapId,
                accountCode = r.HesapKodu, accountName = r.HesapAdi, type = r.Tipi, description = r.Aciklama,
                debit = H(r.Borc), credit = H(r.Alacak), currency = r.DovizTuru, currencyAmount = H(r.DovizTutari),
                exchangeRate = H(r.DovizKuru), projectId = r.ProjeKoduId, costCenterId = r.MasrafMerkeziId,
                projectName = projects.GetValueOrDefault(r.ProjeKoduId ?? 0, ""),
                costCenterName = costs.GetValueOrDefault(r.MasrafMerkeziId ?? 0, ""),
                editable = canEdit && DocumentAccountingBindings.Resolve(mode.Kind, r) is not null
            }).ToArray()
        };
        await t.CommitAsync(ct);
        return result;

        // Uses only positive, distinct ids, and issues no query when there are none. The ids are
        // passed as one XML parameter, so a document with many rows needs a single query.
        async Task<Dictionary<int, string>> Names(string table, IEnumerable<int?> ids)
        {
            int[] values = ids.Where(x => x > 0).Select(x => x!.Value).Distinct().ToArray();
            if (values.Length == 0) return [];
            var rows = await SqlRowReader.Read(c, t, $"SELECT Id,Adi FROM dbo.[{table}] WHERE SirketKodu=@company AND Id IN(SELECT value FROM {SqlXmlList.Rows("@ids")})",
                settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@ids", SqlXmlList.Serialize(values)));
            return rows.ToDictionary(r => Convert.ToInt32(r["Id"]), r => Convert.ToString(r["Adi"]) ?? "");
        }
    }

    /// <summary>
    /// Account search for a document. Access runs in edit mode, so Duzenle is required even though
    /// nothing is written, and the document must load without redirecting.
    /// </summary>
    internal async Task<object> Accounts(string kind, int id, string search, CancellationToken ct, bool exact = false)
    {
        var bound = await Access(Kind(kind), id, true, ct);
        DocumentAccountingDefinition mode = bound.Mode;
        BankContext context = bound.Context;
        if (search.Length > 100) throw new ArgumentException("Hesap araması en fazla 100 karakter olabilir.");
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
            _ = await store.Load(mode, id, await Company(ct), ct);
        }
        catch (DocumentAccountingRedirectException) { throw new CardRuleException("Hesap seçimini bağlı faturadan yapın.", 409); }
        // With exact set, the code must match exactly. Otherwise an empty term lists every
        // account, and a non-empty one is matched in the code or the name with escaped LIKE
        // wildcards. At most 150 rows are returned.
        var rows = await SqlRowReader.Read(c, t,
            "SELECT TOP(150) Id id,Kod code,Adi name,Aktif active FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND ((@exact=1 AND Kod=@term) OR (@exact=0 AND (@term=N'' OR Kod LIKE @search OR Adi LIKE @search))) ORDER BY Kod,Id",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@term", search), ("@exact", exact),
            ("@search", "%" + search.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"));
        await t.CommitAsync(ct);
        return new { accounts = rows };
    }
}
