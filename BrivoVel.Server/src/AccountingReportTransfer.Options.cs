/*
 * Serves the accounting transfer reports: option lists, report runs, voucher line details,
 * designer workspaces and the shared ERP pivot layouts. Every request path goes through
 * TransferAccess, which adds a price/amount-field check on the user row to the general Access
 * check for the mode's program. Report and detail reads run inside a serializable transaction on
 * the company database, and their rows pass through AccountingTransferStore.Wire before they
 * leave. TransferWorkspace builds a snapshot and a designer session stamped with
 * TransferRuntimeScope. TransferSession, which TransferLegacySave also uses, later requires the
 * same user, company and scope hash before a session may be reused.
 */
extern alias Platform;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Platform::BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherService
{
    /// <summary>
    /// Access check shared by the transfer endpoints. AccountingTransferRules.Program maps the mode
    /// to its ERP program, Access checks company use plus read and the requested permission, and
    /// then the user row on the system database is read.
    /// </summary>
    internal async Task<AccountingVoucherContext> TransferAccess(string mode, string permission, CancellationToken ct)
    {
        var ctx = await Access(permission, ct, Platform::BrivoVel.Application.AccountingTransferRules.Program(mode));
        using var c = erpForm.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var user = await SqlRowReader.Read(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", ctx.UserId));
        // The user row must exist exactly once. A non-admin whose
        // DigerYetkiFiyatTutarsalAlanlarKapali flag is true is refused; admins pass whatever the
        // flag says, and a null or false value counts as not set.
        if (user.Count != 1 || (!ctx.Admin && user[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is true)) throw new ErpAccessDeniedException();
        return ctx;
    }

    /// <summary>
    /// Gathers the lookup lists for a transfer screen. Every list is filtered by the context's
    /// company code except currencies, which are read for all companies. Warehouses and categories
    /// are read only for official-inventory and are empty arrays otherwise.
    /// </summary>
    internal async Task<object> TransferOptions(string mode, CancellationToken ct)
    {
        var ctx = await TransferAccess(mode, "Oku", ct);
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Local helper that binds the open company connection, timeout, token and @company
        // parameter, so each query below only supplies its SQL.
        async Task<List<Dictionary<string, object?>>> Read(string sql) => await SqlRowReader.Read(c, null, sql, this.settings.CommandTimeoutSeconds, ct, ("@company", ctx.Company));
        var accounts = await Read("SELECT Id id,Kod code,Adi name FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company ORDER BY Kod,Id");
        var projects = await Read("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu,Id");
        var costs = await Read("SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu,Id");
        var currencies = await Read("SELECT DovizTuru id,MerkezBankasıKodu name FROM dbo.Dovizturleri ORDER BY DovizTuru,Id");
        var warehouses = mode == "official-inventory" ? await Read("SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu") : [];
        // Categories are the distinct category codes of materials of types 0 to 3. NULL is turned
        // into an empty string, so materials without a category show up as one blank entry.
        var categories = mode == "official-inventory" ? await Read("SELECT DISTINCT ISNULL(Kategorikodu,N'') code,ISNULL(Kategorikodu,N'') name FROM dbo.Malzemeler WHERE SirketKodu=@company AND Turu IN(0,1,2,3) ORDER BY code") : [];
        // This local is named settings, so inside this method it hides the settings field, and the
        // timeout has to be reached through this.settings.
        object? settings = null;
        // Rounding mode also reads the company's rounding method, debit and credit difference
        // accounts and tolerance from dbo.Sirketler on the system database. Single throws unless
        // exactly one row matches the company id.
        if (mode == "rounding")
        {
            using var s = erpForm.SistemBaglantisiOlustur(); await s.OpenAsync(ct);
            var rows = await SqlRowReader.Read(s, null, "SELECT MuhasebelestirmeYuvarlamaMetodu method,MuhasebelestirmeYuvarlamaFarkHesabiBorc debitAccount,MuhasebelestirmeYuvarlamaFarkHesabiAlacak creditAccount,MuhasebelestirmeYuvarlamaFarkTolerans tolerance FROM dbo.Sirketler WHERE ID=@id", this.settings.CommandTimeoutSeconds, ct, ("@id", ctx.CompanyId));
            var row = rows.Single(); settings = AccountingVoucherStore.Exact(row);
        }
        // legacy and legacyMutation are only computed for legacy-ledger and vat-ledger, and
        // rounding only for rounding mode. Because && short-circuits, other modes run no
        // permission lookup for these flags. rounding needs Duzenle on program 13-2-6; the other
        // two need read or edit rights on the voucher program.
        return new
        {
            scope = ctx.Scope, canHidden = ctx.CanHidden, triState = ctx.TriState, accounts, projects, costs, currencies,
            warehouses, categories, settings,
            legacy = mode is "legacy-ledger" or "vat-ledger" && await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Oku", ct, AccountingVoucherService.Program),
            legacyMutation = mode is "legacy-ledger" or "vat-ledger" && await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, AccountingVoucherService.Program),
            rounding = mode == "rounding" && await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, "13-2-6"),
            types = Platform::BrivoVel.Application.AccountingVoucherRules.Types.Select(t => new { id = t.Key, text = t.Value })
        };
    }

    /// <summary>
    /// Runs a transfer report and returns its wire rows together with a version hash of them.
    /// TransferWorkspace recomputes the same hash and rejects a workspace when the two differ.
    /// </summary>
    internal async Task<object> TransferReport(AccountingTransferFilter input, CancellationToken ct)
    {
        // The filter is validated before any permission or database work.
        AccountingTransferRules.Validate(input);
        var ctx = await TransferAccess(input.Mode, "Oku", ct);
        // Hidden value 2 selects hidden documents and is allowed only when the context grants
        // hidden-document use.
        if (input.Hidden == 2 && !ctx.CanHidden) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The store runs its queries on this connection inside the serializable transaction, so
        // the whole report reads one consistent state.
        var store = new AccountingTransferStore(c, tx, ctx, settings.CommandTimeoutSeconds);
        var table = await store.Report(input, ct);
        // A cancellation after the report is built stops here before commit, and the uncommitted
        // transaction is rolled back when it is disposed.
        ct.ThrowIfCancellationRequested();
        await tx.CommitAsync(ct);
        var result = AccountingTransferStore.Wire(table);
        // version is computed over the serialized result, so any change in the rows or their
        // values gives a different version string.
        return new { scope = ctx.Scope, result, version = AccountingVoucherStore.Version(JsonSerializer.SerializeToElement(result)) };
    }

    internal async Task<object> TransferRounding(AccountingRoundingRequest input, bool save, CancellationToken ct)
    {
        // Preview needs read rights and saving needs Duzenle, both checked against the rounding
        // mode's program.
        var ctx = await TransferAccess("rounding", save ? "Duzenle" : "Oku", ct);
        return await RoundingCore(ctx, input, save, ct);
    }

    /// <summary>
    /// Opens a fresh company connection for each call and leaves the preview or save to the store's
    /// Rounding method.
    /// </summary>
    private async Task<object> RoundingCore(AccountingVoucherContext ctx, AccountingRoundingRequest input, bool save, CancellationToken ct)
    {
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).Rounding(input, save, ct);
    }

    internal async Task<object> TransferDetail(string mode, int id, int hidden, CancellationToken ct)
    {
        // Only legacy-ledger and vat-ledger have voucher details. id must be positive and hidden
        // must be 0, 1 or 2.
        if (mode is not "legacy-ledger" and not "vat-ledger" || id <= 0 || hidden is < 0 or > 2) throw new ArgumentException("Fiş detay seçimi geçersiz.");
        var ctx = await TransferAccess(mode, "Oku", ct);
        if (hidden == 2 && !ctx.CanHidden) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var q = new AccountingTransferQuery(c, tx, ctx, settings.CommandTimeoutSeconds, ct);
        var table = new DataTable();
        // hidden picks the line filter: 0 adds nothing, 1 keeps lines whose GizliBelge is null or
        // 0, and 2 keeps only GizliBelge=1. Foreign amounts go to DovizliBorc or DovizliAlacak
        // depending on which side is positive, rounded to 4 places. Tutar191 and Tutar391 hold
        // debit minus credit only for codes starting with 191 or 391. For example, a 191 line with
        // Borc 100 and Alacak 0 gives Tutar191 100 and Tutar391 0.
        await q.Fill(table, "SELECT d.Id,d.FisId,d.Tarih,a.Kod HesapKodu,a.Adi HesapAdi,a.AnaHesap,d.Aciklama,d.Borc,d.Alacak,d.DovizTutari,f.No,f.Aciklama4 IslemNo,f.Aciklama3 IslemTipi,(SELECT TOP(1) MerkezBankasıKodu FROM Dovizturleri WHERE DovizTuru=d.DovizTuru) DovizTuruYazi,(CASE WHEN d.Borc>0 THEN ROUND(d.DovizTutari,4) ELSE 0 END) DovizliBorc,(CASE WHEN d.Alacak>0 THEN ROUND(d.DovizTutari,4) ELSE 0 END) DovizliAlacak,(CASE WHEN a.Kod LIKE '191%' THEN d.Borc-d.Alacak ELSE 0 END) Tutar191,(CASE WHEN a.Kod LIKE '391%' THEN d.Borc-d.Alacak ELSE 0 END) Tutar391,p.Kodu ProjeKodu,p.Adi ProjeAdi,m.Kodu MasrafMerkeziKodu,m.Adi MasrafMerkeziAdi FROM MuhasebeFisDetaylari d JOIN MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu JOIN MuhasebeHesapPlani a ON a.Id=d.HesapId LEFT JOIN ProjeKodlari p ON p.Id=d.ProjeKoduId LEFT JOIN MasrafMerkezleri m ON m.Id=d.MasrafMerkeziId WHERE d.FisId=" + id + (hidden == 0 ? "" : hidden == 1 ? " AND ISNULL(d.GizliBelge,0)=0" : " AND d.GizliBelge=1") + " ORDER BY d.Tarih,a.Kod,d.Id");
        await tx.CommitAsync(ct);
        return new { scope = ctx.Scope, items = AccountingTransferStore.Wire(table) };
    }

    /// <summary>
    /// Field names a saved web pivot layout may reference. PivotLayoutRules.Validate checks layouts
    /// against this set, and matching is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> AnalyticFields = new(
        "KebirKodu HesapKodu HesapAdi ProjeKodu ProjeAdi MasrafMerkeziKodu MasrafMerkeziAdi Ay Yil No Tarih DovizTuru DovizTutari FisTuru MasrafMerkeziOzelKod1 MasrafMerkeziOzelKod2 MasrafMerkeziOzelKod3 Borc Alacak Bakiye BorcBakiyesi AlacakBakiyesi".Split(' '),
        StringComparer.Ordinal);

    /// <summary>
    /// Fingerprints what the user may see: scope, hidden flags, the unrestricted flag and the
    /// access lists. The lists are sorted so their order does not change the hash. TransferSession
    /// recomputes the hash, so a session stops opening once any of these values change.
    /// </summary>
    private static string TransferRuntimeScope(AccountingVoucherContext c) => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { c.Scope, c.CanHidden, c.TriState,
            unrestricted = c.Access.Unrestricted, codes = c.Access.Codes.Order(), departments = c.Access.Departments.Order(), hidden = c.Access.HiddenTypes.Order() })));

    /// <summary>
    /// Builds a designer workspace for a transfer report. The report is re-run and must match the
    /// version the client holds. The chosen rows then become a snapshot in a new session, which can
    /// also be given an ERP pivot layout file.
    /// </summary>
    internal async Task<object> TransferWorkspace(string mode, AccountingTransferWorkspace input, WebReportDesignerHost host, CancellationToken ct)
    {
        // Rejects a mode that differs from the filter's, the rounding and balance-records modes, a
        // negative layout id, more than 250000 row ids, and any row id that is not above zero. A
        // null RowIds passes and means all rows.
        if (mode != input.Filter.Mode || mode is "rounding" or "balance-records" || input.LegacyLayoutId < 0
            || input.RowIds?.Length > 250000 || input.RowIds?.Any(id => id <= 0) == true) throw new ArgumentException("Rapor çalışma alanı seçimi geçersiz.");
        AccountingTransferRules.Validate(input.Filter);
        var ctx = await TransferAccess(mode, "Oku", ct);
        if (input.Filter.Hidden == 2 && !ctx.CanHidden) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var table = await new AccountingTransferStore(c, tx, ctx, this.settings.CommandTimeoutSeconds).Report(input.Filter, ct);
        var wire = AccountingTransferStore.Wire(table);
        var version = AccountingVoucherStore.Version(JsonSerializer.SerializeToElement(wire));
        // Status 409 tells the client the data changed since it ran the report. The transaction is
        // still uncommitted here and is rolled back on disposal.
        if (input.Version != version) throw new Platform::BrivoVel.Application.CardRuleException("Rapor verileri değişti. Raporu yeniden hazırlayın.", 409);
        await tx.CommitAsync(ct);
        // The snapshot is built from the same table whose version was just checked.
        var snapshot = TransferSnapshot(table, input.Filter, input.RowIds);
        // The session kind is TransferPrefix plus the mode, which TransferSession compares later.
        var session = await host.Create(ctx.UserId, ctx.CompanyId, ctx.Company, TransferPrefix + mode, "", [], snapshot, ct, reportScope: TransferRuntimeScope(ctx));
        // A positive layout id copies that ERP pivot layout into the session folder as
        // pivot-draft.xml.
        if (input.LegacyLayoutId > 0)
        {
            // If reading, validating or writing the layout fails, the new session is closed before
            // the error is rethrown, so no session is left without the layout it was asked for.
            try
            {
                using var layouts = erpForm.SirketBaglantisiOlustur(); await layouts.OpenAsync(ct);
                var rows = await SqlRowReader.Read(layouts, null, "SELECT Desing FROM dbo.ReportsPivotLayout WHERE Modul=4 AND Tur=99 AND ID=@id", this.settings.CommandTimeoutSeconds, ct,
                    ("@id", input.LegacyLayoutId));
                // Exactly one row with a byte array in Desing is required. A missing row and a
                // null column both raise the same argument error.
                if (rows.Count != 1 || rows[0]["Desing"] is not byte[] layout) throw new ArgumentException("ERP pivot düzeni bulunamadı veya boş.");
                ValidatePivotXml(layout);
                await File.WriteAllBytesAsync(Path.Combine(session.Directory, "pivot-draft.xml"), layout, ct);
            }
            catch { host.Close(session.Id); throw; }
        }
        // The view is pivot when an ERP layout was copied or the mode is pre-trial or
        // service-totals, and sheet otherwise.
        return new { id = session.Id, url = "/api/accounting-transfer/" + mode + "/runtime/" + session.Id + "/Accounting.aspx?view=" + (input.LegacyLayoutId > 0 || mode is "pre-trial" or "service-totals" ? "pivot" : "sheet") };
    }

    /// <summary>
    /// Reopens a transfer session. The kind must match this mode's prefix, and the user, company
    /// id, company code and scope hash must all equal those of a fresh access context; otherwise
    /// access is denied.
    /// </summary>
    internal async Task<WebReportDesignSession> TransferSession(string mode, Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var s = host.Session(id);
        if (s.Kind != TransferPrefix + mode) throw new ErpAccessDeniedException();
        var ctx = await TransferAccess(mode, "Oku", ct);
        if (s.UserId != ctx.UserId || s.CompanyId != ctx.CompanyId || s.Company != ctx.Company || s.ReportScope != TransferRuntimeScope(ctx)) throw new ErpAccessDeniedException();
        return s;
    }

    /// <summary>
    /// Lists the shared ERP pivot layouts of Modul 4 and Tur 99. The note warns that saving,
    /// deleting or setting a default affects every report of that kind.
    /// </summary>
    internal async Task<object> TransferLegacy(string mode, CancellationToken ct)
    {
        var ctx = await TransferAccess(mode, "Oku", ct);
        using var c = erpForm.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { scope = ctx.Scope, items = await new AccountingReportLegacyStore(c, ctx, settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99).List(ct), note = "ERP pivot düzenleri Modul=4/Tur=99 raporları için ortaktır. Kaydetme, silme ve öndeğer ortak ERP rapor düzenlerini etkiler." };
    }

    internal async Task<object> TransferLegacyMutate(string mode, AccountingLegacyDefault input, bool delete, CancellationToken ct)
    {
        var ctx = await TransferAccess(mode, "Oku", ct);
        // Read access to the mode is checked first, then Duzenle on the voucher program, before a
        // layout is deleted or made the default.
        if (!await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, AccountingVoucherService.Program)) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new AccountingReportLegacyStore(c, ctx, settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99);
        if (delete) await store.Delete(input, ct); else await store.SetDefault(input, ct); return new { ok = true };
    }

    /// <summary>
    /// Stores the session's pivot-draft.xml as an ERP layout. The session is verified first and
    /// edit rights on the voucher program are checked next; the file is then read under the host's
    /// layout save lock for this session id.
    /// </summary>
    internal async Task<object> TransferLegacySave(string mode, AccountingLegacySave input, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = await TransferSession(mode, input.SessionId, host, ct);
        var ctx = await TransferAccess(mode, "Oku", ct);
        if (!await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, AccountingVoucherService.Program)) throw new ErpAccessDeniedException();
        return await host.WithLayoutSaveLock(input.SessionId, async () =>
        {
            string path = Path.Combine(session.Directory, "pivot-draft.xml");
            if (!File.Exists(path)) throw new ArgumentException("Önce çalışma alanındaki pivot düzenini hazırlayın.");
            // FileShare.ReadWrite and Delete let other handles keep the file open or remove it
            // while it is copied. The bytes are validated from the in-memory copy before they
            // reach the database.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var buffer = new MemoryStream(); await stream.CopyToAsync(buffer, ct); byte[] xml = buffer.ToArray(); ValidatePivotXml(xml);
            using var c = erpForm.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            return (object)new { id = await new AccountingReportLegacyStore(c, ctx, settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99).Save(input, xml, ct) };
        }, ct);
    }

    /// <summary>
    /// Turns a report table into the designer snapshot: column metadata, filtered items, preferred
    /// pivot row and data fields, and for pre-trial a ready web layout.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> TransferSnapshot(DataTable table, AccountingTransferFilter filter, int[]? rowIds = null)
    {
        string mode = filter.Mode; var json = JsonSerializer.SerializeToElement(AccountingTransferStore.Wire(table));
        // A column is numeric only when typed decimal and is formatted as a date only when typed
        // DateTime. visible is false only for the Bakiye column in current-trial without
        // GeneralBalance. For example, current-trial with GeneralBalance false hides Bakiye, while
        // any other mode shows it.
        var columns = table.Columns.Cast<DataColumn>().Select(col => new { field = col.ColumnName, text = TransferCaption(col.ColumnName), numeric = col.DataType == typeof(decimal), visible = mode != "current-trial" || col.ColumnName != "Bakiye" || filter.GeneralBalance, format = col.DataType == typeof(DateTime) ? "date" : null }).ToArray();
        var names = columns.Select(c => c.field).ToHashSet(StringComparer.Ordinal);
        // The preferred fields are filtered against the real column names below, so a missing name
        // is dropped instead of failing. Modes other than pre-trial and service-totals use the
        // first column as the row field, and First throws when the table has no columns.
        string[] preferredRow = mode == "pre-trial" ? ["Muhasebe AnaHesap", "Muhasebe Hesap Kodu", "Muhasebe Hesap Adı"] :
            mode == "service-totals" ? ["Kategorikodu", "Kodu", "Adi"] : [columns.First().field];
        // Other modes use, as data fields, the first four decimal columns in table order, or fewer
        // if there are fewer.
        string[] preferredData = mode == "pre-trial" ? ["NetMutlak"] : mode == "service-totals" ? ["SatisTutari", "Iade", "Alis", "AlimIade", "HizmetAlim", "HizmetSatis", "HizmetDigerGiris", "HizmetDigerCikis", "SatisIrsaliye"] :
            columns.Where(c => c.numeric).Select(c => c.field).Take(4).ToArray();
        // items keeps every row when rowIds is null and otherwise only the rows whose rowId is
        // listed. When rowIds is given, each wire row must carry an integer rowId, or GetProperty
        // or GetInt32 throws.
        var snapshot = new Dictionary<string, object>
        {
            ["mode"] = "invoice-tax",
            ["worksheetName"] = "Muhasebe Raporu",
            ["title"] = TransferCaption(mode) + " · " + filter.From.ToString("dd.MM.yyyy") + " / " + filter.To.ToString("dd.MM.yyyy"),
            ["items"] = json.GetProperty("items").EnumerateArray().Where(r => rowIds == null || rowIds.Contains(r.GetProperty("rowId").GetInt32())).ToArray(),
            ["columns"] = columns,
            ["rowFields"] = preferredRow.Where(names.Contains), ["dataFields"] = preferredData.Where(names.Contains),
            ["columnFields"] = mode == "pre-trial" ? new[] { "BorcAlacak", "Turu" } : []
        };
        // Only pre-trial gets a prebuilt web layout. Its column fields, BorcAlacak and Turu, match
        // columnFields above, and it is serialized with the web JSON options.
        if (mode == "pre-trial")
        {
            snapshot["webLayout"] = JsonSerializer.SerializeToElement(
                new PivotLayout(preferredRow, ["BorcAlacak", "Turu"], preferredData, new(), new(), [], "Bar", false, true, true, true), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        return snapshot;
    }

    /// <summary>
    /// Maps column names and mode keys to display captions. Any other value is returned unchanged.
    /// </summary>
    private static string TransferCaption(string field) => field switch
    {
        "Borc" => "Borç", "Alacak" => "Alacak",
        "HesapKodu" => "Hesap Kodu",
        "HesapAdi" => "Hesap Adı",
        "CariPlasiyer" => "Satış Tems(Plasiyer)",
        "period-trial" => "Tarih Aralıklı Mizan",
        "period-trial-2" => "Tarih Aralıklı Mizan 2",
        "official-inventory" => "Resmi Stok Envanter Raporu",
        "customer-control" => "Cari Hesap Genel Muhasebe Kontrol Raporu",
        "fast-trial" => "Hızlı Tarih Aralıklı Mizan Raporu",
        "legacy-ledger" => "Muavin Raporu",
        "fast-trial-no-inflation" => "Hızlı Tarih Aralıklı Mizan (Enflasyon Hesapları Hariç)",
        "current-trial" => "Mizan Raporu (Güncel Tablo)",
        "service-totals" => "Hizmet Kartları Ön Muhasebe Toplamları",
        "pre-trial" => "Ön Muhasebe Mizan Kontrolü",
        "vat-ledger" => "Muavin Raporu KDV Kontrolü",
        "currency-trial" => "Mizan Raporu (Döviz Dönüşüm)",
        _ => field
    };
}
