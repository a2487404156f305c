/*
 * Serves the trial, ledger and analytic accounting reports, their web pivot layouts and their
 * designer workspaces. ReportProgram maps each mode to its ERP program, and the report methods
 * check Access against it. Web pivot layouts live on the system database through
 * WebPivotLayoutStore, while report data and ERP layouts come from the company database.
 * OpenReportWorkspace reuses Report to build a snapshot, can store an ERP layout file in the
 * session folder, and stamps the session with WorkspaceScope so ReportWorkspaceScope can verify it
 * later.
 */
extern alias Platform;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Platform::BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherService
{
    /// <summary>
    /// General trial balance options, under the fixed program 13-3-5: only the scope and whether
    /// hidden documents are allowed.
    /// </summary>
    internal async Task<object> GeneralTrialOptions(CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, "13-3-5");
        return new { scope = ctx.Scope, canHidden = ctx.CanHidden };
    }

    internal async Task<object> GeneralTrial(GeneralTrialFilter input, CancellationToken ct)
    {
        // The filter is checked before access, so an invalid filter fails with an argument error
        // even for users without rights.
        GeneralTrialRules.Validate(input);
        var ctx = await Access("Oku", ct, "13-3-5");
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).GeneralTrial(input, ct);
    }

    /// <summary>
    /// Any other mode throws ArgumentException before access is checked.
    /// </summary>
    private static string ReportProgram(string mode) => mode switch
    {
        "trial" => "13-3-21",
        "ledger" => "13-3-19",
        "analytic" => "13-3-7",
        _ => throw new ArgumentException("Muhasebe rapor modu geçersiz.")
    };

    /// <summary>
    /// Lists active projects (Durumu=0) and the company's accounts for the report filters.
    /// </summary>
    internal async Task<object> ReportOptions(string mode, CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, ReportProgram(mode));
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var projects = await SqlRowReader.Read(c, null, "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu,Id", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Company));
        var accounts = await SqlRowReader.Read(c, null, "SELECT Id id,Kod code,Adi name FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company ORDER BY Kod,Id", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Company));
        return new { mode, projects, accounts, canHidden = ctx.CanHidden, triState = ctx.TriState, scope = ctx.Scope };
    }

    internal async Task<object> Report(AccountingReportFilter input, CancellationToken ct)
    {
        AccountingReportRules.Validate(input);
        var ctx = await Access("Oku", ct, ReportProgram(input.Mode));
        // Visibility hidden needs the hidden-document right; other visibility values pass this
        // check.
        if (input.Visibility == "hidden" && !ctx.CanHidden) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).Report(input, ct);
    }

    /// <summary>
    /// Web layouts are keyed by user, company and the fixed kind accounting-analytic.
    /// </summary>
    private WebPivotLayoutStore PivotStore(SqlConnection c, AccountingVoucherContext ctx) =>
        new(c, settings.CommandTimeoutSeconds, ctx.UserId, ctx.CompanyId, ctx.UserName, "accounting-analytic");

    internal async Task<object> ReportLayouts(CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, ReportProgram("analytic"));
        using var c = erpForm.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // SQL error 208 means an object name is invalid, which here means the web layout table is
        // not installed. The screen then gets an empty list marked unavailable instead of an
        // error.
        try
        {
            var items = await PivotStore(c, ctx).List(ct);
            return new { items, scope = ctx.Scope, available = true };
        }
        catch (SqlException error) when (error.Number == 208)
        {
            return new { items = Array.Empty<object>(), scope = ctx.Scope, available = false, warning = "Pivot düzenlerini kaydetmek için SystemDb 015-WebPivotLayout.sql kurulumu gerekli." };
        }
    }

    internal async Task<object> ReportLayoutSave(PivotLayoutSave input, CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, ReportProgram("analytic"));
        if (input.Scope != ctx.Scope) throw new ErpAccessDeniedException();
        PivotLayoutRules.Validate(input.Layout, AnalyticFields);
        // The layout may only reference AnalyticFields. The name must be non-blank and at most 200
        // characters, and id and revision must be zero or above.
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 200 || input.Id < 0 || input.Revision < 0)
            throw new ArgumentException("Rapor düzeni adı veya sürümü geçersiz.");
        using var c = erpForm.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var (id, revision) = await PivotStore(c, ctx).Save(input, ct);
        return new { id, revision };
    }

    internal async Task<object> ReportLayoutDelete(PivotLayoutDelete input, CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, ReportProgram("analytic"));
        if (input.Scope != ctx.Scope) throw new ErpAccessDeniedException();
        // Deleting needs a positive id and a revision of at least 1.
        if (input.Id <= 0 || input.Revision < 1) throw new ArgumentException("Silinecek rapor düzenini seçin.");
        using var c = erpForm.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        await PivotStore(c, ctx).Delete(input, ct);
        return new { deleted = true };
    }

    /// <summary>
    /// Access against the voucher program for callers outside this class.
    /// </summary>
    internal async Task<AccountingVoucherContext> CustomerSourceAccess(string permission, CancellationToken ct) =>
        await Access(permission, ct, AccountingVoucherService.Program);

    internal AccountingVoucherStore SourcePostingStore(SqlConnection connection, AccountingVoucherContext context) => Store(connection, context);

    /// <summary>
    /// Unlike TransferRuntimeScope, this hash leaves out the access codes and hidden types. Only
    /// scope, hidden flags, the unrestricted flag and the sorted departments bind a report session.
    /// </summary>
    private static string WorkspaceScope(AccountingVoucherContext c) => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { c.Scope, c.CanHidden, c.TriState,
            unrestricted = c.Access.Unrestricted, departments = c.Access.Departments.Order() })));

    internal async Task<object> OpenReportWorkspace(AccountingWorkspaceOpen input, WebReportDesignerHost host, CancellationToken ct)
    {
        AccountingReportRules.Validate(input.Filter);
        var ctx = await Access("Oku", ct, ReportProgram(input.Filter.Mode));
        // ERP layout ids are allowed only with analytic mode, and a negative id is always
        // rejected.
        if (input.LegacyLayoutId < 0 || input.LegacyLayoutId > 0 && input.Filter.Mode != "analytic")
            throw new ArgumentException("ERP pivot düzeni bu rapora uygulanamaz.");
        // Report validates the filter and checks access again. Its result is turned into a JSON
        // element so the items can be lifted out.
        var data = JsonSerializer.SerializeToElement(await Report(input.Filter, ct));
        byte[] layout = [];
        if (input.WebLayout != null) PivotLayoutRules.Validate(input.WebLayout, AnalyticFields);
        // For analytic mode an ERP layout is loaded when an id is given or no web layout was sent.
        // Without an id, the default layout with the lowest ID (Ondeger=1) is used; if there is
        // none, layout stays empty.
        if (input.Filter.Mode == "analytic" && (input.LegacyLayoutId > 0 || input.WebLayout == null))
        {
            using var c = erpForm.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            string sql = input.LegacyLayoutId > 0 ? "SELECT Desing FROM dbo.ReportsPivotLayout WHERE ID=@id AND Modul=4 AND Tur=99" : "SELECT TOP(1) Desing FROM dbo.ReportsPivotLayout WHERE Modul=4 AND Tur=99 AND Ondeger=1 ORDER BY ID";
            var rows = await SqlRowReader.Read(c, null, sql, settings.CommandTimeoutSeconds, ct, ("@id", input.LegacyLayoutId));
            // An explicit id must match exactly one row, while the default query may find none.
            if (input.LegacyLayoutId > 0 && rows.Count != 1) throw new ArgumentException("ERP muhasebe pivot düzeni bulunamadı.");
            if (rows.Count > 0)
            {
                // A null Desing column is an error even for the default layout.
                layout = rows[0]["Desing"] as byte[] ?? throw new ArgumentException("ERP pivot düzeni boş.");
                ValidatePivotXml(layout);
            }
        }
        // The web layout is stored with the web JSON options, or as null when none was sent.
        var snapshot = new Dictionary<string, object>
        {
            ["mode"] = input.Filter.Mode,
            ["items"] = data.GetProperty("items"),
            ["filter"] = input.Filter,
            ["webLayout"] = input.WebLayout == null ? null! : JsonSerializer.SerializeToElement(input.WebLayout, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            ["title"] = input.Filter.Mode == "ledger" ? "Muavin Raporu (Güncel Tablo)" : input.Filter.Mode == "trial" ? "Mizan Raporu (Güncel Tablo - Yeni)" : "Mizan Analitik Rapor(Pivot)",
            ["columns"] = WorkspaceColumns(input.Filter)
        };
        // The kind is accounting- plus the mode, which ReportWorkspaceScope strips off to recover
        // the program.
        var session = await host.Create(ctx.UserId, ctx.CompanyId, ctx.Company, "accounting-" + input.Filter.Mode, "", [], snapshot, ct, reportScope: WorkspaceScope(ctx));
        // The draft file is written only when layout bytes were loaded above.
        if (layout.Length != 0) await File.WriteAllBytesAsync(Path.Combine(session.Directory, "pivot-draft.xml"), layout, ct);
        return new { id = session.Id, url = "/api/accounting/reports/runtime/" + session.Id + "/Accounting.aspx", expiresAt = session.ExpiresAt };
    }

    internal async Task<WebReportDesignSession> ReportWorkspaceScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var s = host.Session(id);
        if (!s.Kind.StartsWith("accounting-", StringComparison.Ordinal)) throw new ErpAccessDeniedException();
        // Kind[11..] drops the 11-character accounting- prefix, so accounting-ledger yields
        // ledger. ReportProgram throws for any other suffix.
        var ctx = await Access("Oku", ct, ReportProgram(s.Kind[11..]));
        if (s.UserId != ctx.UserId || s.CompanyId != ctx.CompanyId || s.Company != ctx.Company || s.ReportScope != WorkspaceScope(ctx)) throw new ErpAccessDeniedException();
        return s;
    }

    private static object[] WorkspaceColumns(AccountingReportFilter f)
    {
        (string Field, string Text)[] columns = f.Mode == "ledger"
            ? new[] { ("Tarih", "Hesap Kodu-Tarih"), ("FisNo", "Fiş No"), ("Aciklama", "Hesap Adı-Açıklama"), ("Borc", "Borç"), ("Alacak", "Alacak"), ("Bakiye", "Bakiye"),
                ("DovizBorc", "Dövizli Borç"), ("DovizAlacak", "Dövizli Alacak"), ("DovizTutari", "Döviz Tutarı"), ("DovizTuru", "Döviz Türü"), ("ProjeKodu", "Proje Kodu"),
                ("ProjeAdi", "Proje Adı"), ("BelgeTuru", "K.Belge Tür") }
            : new[] { ("HesapTuru", "Hesap Türü"), ("HesapKodu", "Hesap Kodu"), ("HesapAdiGosterim", "Hesap Adı"), ("Borc", "Borç"), ("Alacak", "Alacak"), ("BorcBakiyesi", "Borç Bakiyesi"),
                ("AlacakBakiyesi", "Alacak Bakiyesi"), ("Bakiye", "Bakiye"), ("KontDenetim", "Kont/Denetim"), ("DovizBorc", "Dövizli Borç"), ("DovizAlacak", "Dövizli Alacak"),
                ("DovizBakiye", "Dövizli Bakiye"), ("HesapDovizTuru", "Döviz Türü") };
        // Columns counted as numeric for the workspace grid; all others are text.
        var numeric = new HashSet<string> { "Borc", "Alacak", "Bakiye", "BorcBakiyesi", "AlacakBakiyesi", "DovizBorc", "DovizAlacak", "DovizTutari", "DovizBakiye" };
        // && binds tighter than ||, so Doviz columns and HesapDovizTuru stay only when Foreign is
        // set, and Bakiye is dropped for trial without GeneralBalance. For trial with neither
        // flag, 8 of the 13 columns remain: HesapTuru, HesapKodu, HesapAdiGosterim, Borc, Alacak,
        // BorcBakiyesi, AlacakBakiyesi and KontDenetim.
        return columns.Where(p => (f.Foreign || !p.Field.StartsWith("Doviz", StringComparison.Ordinal) && p.Field != "HesapDovizTuru") && (f.Mode != "trial" || f.GeneralBalance || p.Field != "Bakiye"))
            .Select(p => new { field = p.Field, text = p.Text, numeric = numeric.Contains(p.Field) }).ToArray<object>();
    }

    /// <summary>
    /// Access against the voucher program for callers outside this class.
    /// </summary>
    internal async Task<AccountingVoucherContext> CooperativeAccess(string permission, CancellationToken ct) =>
        await Access(permission, ct, AccountingVoucherService.Program);
}
