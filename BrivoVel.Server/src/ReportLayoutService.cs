/*
 * Lists, creates, changes, deletes and exports report layouts, both stored ones and ERP ones, and
 * drives the web designer flow. Every path runs Demand except List in demo mode, which answers
 * without it. Open starts a host session carrying the layout bytes and a revision token. Scope
 * re-checks that session against the active user, company and captured filter. Save takes the
 * host's per-session lock, reruns Scope and reads the designer's draft file. It then persists the
 * draft through one of three store paths and writes the new id or version back to the session.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Body of a designer save request; only the session id is sent, and everything else comes from the
/// server-side session.
/// </summary>
sealed record ReportLayoutDesignerSave(Guid SessionId);

sealed partial class ReportLayoutService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration,
    ReportLayoutStore store, ReportSnapshotReader? reportSnapshots = null,
    MaterialVoucherEditorService? materialVouchers = null)
{
    /// <summary>
    /// Empty A4 layout with top margin, detail and bottom margin bands, used by Create when neither
    /// an ERP id nor XML is supplied.
    /// </summary>
    internal const string Blank = "<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"WebReport\" DisplayName=\"Yeni Tasarım\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Version=\"24.1\">\r\n  <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"50\"/><Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"100\"/><Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"50\"/></Bands>\r\n</XtraReportsLayoutSerializer>";
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is set; a missing
    /// key reads as false.
    /// </summary>
    internal bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Throws before loading anything in demo mode. It then loads the menu so AktifKullanici is
    /// current and requires both the "Oku" permission and the named one. Passing "Oku" simply
    /// checks it twice.
    /// </summary>
    internal async Task Demand(string operation, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda tasarım kaydı ve ERP tasarımlarına erişim kapalıdır.");
        await menu.YukleAsync(ct);
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct) || !await identities.CustomerPermission(menu.AktifKullanici, operation, ct))
            throw new ErpAccessDeniedException();
    }

    internal async Task<object> List(int module, int type, CancellationToken ct)
    {
        // The mode is validated even in demo mode, so bad module or type values fail the same way
        // in both modes.
        ValidateMode(module, type);
        // Demo answer keeps the normal result shape but with empty lists and all permissions
        // false, and never touches the store.
        if (Demo) return new { Custom = Array.Empty<object>(), Erp = Array.Empty<object>(), CanCreate = false, Demo = true, Permissions = new { Create = false, Edit = false, Delete = false }, Reason = "Örnek ortam. ERP tasarımları ve SQL kaydı kullanılmıyor." };
        await Demand("Oku", ct);
        return await store.List(module, type, new { Create = await identities.CustomerPermission(menu.AktifKullanici,"Ekle", ct), Edit = await identities.CustomerPermission(menu.AktifKullanici,"Duzenle", ct), Delete = await identities.CustomerPermission(menu.AktifKullanici,"Cikar", ct) }, ct);
    }

    internal async Task<object> Create(ReportLayoutCreate input, CancellationToken ct)
    {
        // Authorization runs before input validation, so a caller without rights gets access
        // denied rather than an argument error.
        await Demand("Ekle", ct);
        ValidateMode(input.Module, input.Type);
        ValidateMetadata(input.Name, input.Copies);
        // Exactly one source is allowed. ErpId 0 with null Xml gives Blank, ErpId 0 with Xml gives
        // that XML, and ErpId 5 with null Xml gives ERP layout 5. A negative ErpId, or a positive
        // one together with Xml, is rejected.
        if (input.ErpId < 0 || (input.ErpId > 0 && input.Xml != null)) throw new ArgumentException("Tek tasarım kaynağı seçin.");
        var raw = input.ErpId > 0 ? await store.ErpLayout(input.Module, input.Type, input.ErpId, ct) : input.Xml is null ? Encoding.UTF8.GetBytes(Blank) : Encoding.UTF8.GetBytes(input.Xml);
        // ERP bytes are normalized through a renderer built from configuration, while XML and
        // Blank bytes go through ValidateLayout.
        var layout = input.ErpId > 0 ? await NormalizeErpLayout(raw, new ReportRenderer(configuration), ct) : ValidateLayout(raw);
        return new { id = await store.Create(input, layout, ct) };
    }

    internal async Task<object> Change(int id, string operation, ReportLayoutChange input, CancellationToken ct)
    {
        // The operation is whitelisted before any permission check; delete needs "Cikar", and
        // metadata or default need "Duzenle".
        if (operation is not ("metadata" or "default" or "delete")) throw new ArgumentException("Tasarım işlemi geçersiz.");
        await Demand(operation == "delete" ? "Cikar" : "Duzenle", ct);
        if (operation == "metadata") ValidateMetadata(input.Name, input.Copies);
        await store.Change(id, operation, input, ct);
        return new { ok = true };
    }

    internal async Task<object> DeleteErp(int id, int module, int type, ReportLayoutChange input, CancellationToken ct)
    {
        await Demand("Cikar", ct);
        ValidateMode(module, type);
        // Only a positive id is accepted, and the caller's Version is passed to the store along
        // with it.
        if (id <= 0) throw new ArgumentException("Silinecek kayıtlı bir dizayn seçin.");
        await store.DeleteErpLayout(module, type, id, input.Version, ct);
        return new { ok = true };
    }

    internal async Task<byte[]> Export(int id, bool erp, int module, int type, CancellationToken ct)
    {
        await Demand("Oku", ct);
        ValidateMode(module, type);
        if (erp) return await store.ErpLayout(module, type, id, ct);
        var data = await store.Read(id, ct);
        // A stored layout is refused when its saved module or type differs from the requested one,
        // so an id cannot be exported under another mode.
        if (Convert.ToInt32(data["module"]) != module || Convert.ToInt32(data["type"]) != type) throw new ErpAccessDeniedException();
        return (byte[])data["layout"];
    }

    internal async Task<object> Open(int id, WebReportDesignerHost host, CancellationToken ct)
    {
        await Demand("Duzenle", ct);
        var data = await store.Read(id, ct);
        // The session is bound to the user id, company id and company number, with the hex
        // revision of the stored row kept as its version token.
        var session = await host.Create(menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.SirketNo, "layout",
            Convert.ToHexString((byte[])data["revision"]), (byte[])data["layout"], null, ct, layoutId: id);
        return new { id = session.Id, url = "/api/report-designer/" + session.Id + "/Default.aspx", expiresAt = session.ExpiresAt };
    }

    internal async Task<WebReportDesignSession> Scope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        // Delegated material-voucher sessions are evaluated by the voucher editor;
        // this service handles generic DevExpress layout sessions.
        if (session.ReportScope?.StartsWith("material-voucher:", StringComparison.Ordinal) == true)
        {
            // Material-voucher sessions are refused outright when no voucher editor was injected.
            if (materialVouchers == null) throw new ErpAccessDeniedException();
            return await materialVouchers.DesignerScope(id, host, ct);
        }
        await Demand("Duzenle", ct);
        // Rejects sessions of another kind, sessions with neither a saved id nor a pending create,
        // and sessions opened by another user or company.
        if (session.Kind != "layout" || (session.LayoutId <= 0 && session.PendingLayout == null) || session.UserId != menu.AktifKullanici.Id || session.CompanyId != menu.AktifSirket.Id ||
            session.Company != menu.SirketNo) throw new ErpAccessDeniedException();
        // A filtered session needs a snapshot reader whose scope key for the filter still equals
        // the key captured in the session.
        if (session.ReportFilter != null && (reportSnapshots == null || await reportSnapshots.ScopeKey(session.ReportFilter, ct) != session.ReportScope)) throw new ErpAccessDeniedException();
        if (session.PendingLayout is ReportLayoutCreate pending)
        {
            await Demand("Ekle", ct);
            // A pending create must not also point at a saved or ERP layout.
            if (session.LayoutId != 0 || session.ErpLayout) throw new ErpAccessDeniedException();
            ValidateMode(pending.Module, pending.Type);
            ValidateMetadata(pending.Name, pending.Copies);
        }
        else if (session.ErpLayout)
        {
            // Use the exact ERP source captured when the request was launched;
            // a browser must not be able to retarget an ID under another module/type.
            var filter = session.ReportFilter;
            if (filter == null || !filter.Erp || filter.LayoutId != session.LayoutId) throw new ErpAccessDeniedException();
            // The returned bytes are discarded; the call only checks the captured source through
            // the store.
            await store.ErpLayout(filter.Module, filter.Type, session.LayoutId, ct);
        }
        else await store.Read(session.LayoutId, ct);
        return session;
    }

    // Save runs the same authorization checks and concurrency token as the session scope.
    internal Task<object> Save(ReportLayoutDesignerSave input, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock<object>(input.SessionId, async () =>
    {
        // Scope runs inside the lock, so every save repeats the full authorization and session
        // checks.
        var session = await Scope(input.SessionId, host, ct);
        var path = Path.Combine(session.Directory, "draft.repx");
        if (!File.Exists(path)) throw new CardRuleException("Tasarımı önce tasarımcıda kaydedin.");
        var length = new FileInfo(path).Length;
        // The draft must be between 1 and 5,000,000 bytes, and its size is checked before the file
        // is read.
        if (length is > 5_000_000 or 0) throw new ArgumentException("Tasarım boyutu geçersiz.");
        var layout = ValidateLayout(await File.ReadAllBytesAsync(path, ct));
        var actualId = session.LayoutId;
        string version;
        if (session.PendingLayout is { } pending)
        {
            (actualId, version) = await store.CreateSaved(pending, layout, ct);
            // The new id and version are recorded on the session, so later saves in the same
            // session target the created layout.
            host.BindSavedLayout(session.Id, actualId, version);
        }
        else if (session.ErpLayout)
        {
            // The ERP source id is owned by the scoped session Report Filter, not by a mutable query string.
            version = await store.SaveErpLayout(session.ReportFilter!.Module, session.ReportFilter.Type, actualId, session.Version, layout, ct);
            host.UpdateVersion(session.Id, version);
        }
        else
        {
            // The session's version is sent as the expected version, and the returned value
            // replaces it for the next save.
            version = await store.SaveLayout(actualId, session.Version, layout, ct);
            host.UpdateVersion(session.Id, version);
        }
        return new { ok = true, version, layoutId = actualId, erpLayout = session.ErpLayout };
    }, ct);

}
