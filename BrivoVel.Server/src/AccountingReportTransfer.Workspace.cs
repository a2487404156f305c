/*
 * Manages the shared ERP pivot layouts for the analytic accounting report. Each method first runs
 * Access against the analytic report program. The methods that change layouts also require the
 * client's scope to equal the current context's scope. Saving additionally needs a session from
 * ReportWorkspaceScope of kind accounting-analytic, and its layout XML passes PivotXmlPolicy
 * before it is stored.
 */
extern alias Platform;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Platform::BrivoVel.Application;
using Quantum.Shared;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherService
{
    /// <summary>
    /// Shared by the transfer and report workspace code before a layout is written to a session
    /// folder or stored.
    /// </summary>
    internal static void ValidatePivotXml(byte[] xml) => PivotXmlPolicy.Validate(xml);

    /// <summary>
    /// Lists the Modul 4 / Tur 99 layouts. The note says the ERP default applies to all such
    /// reports in this database.
    /// </summary>
    internal async Task<object> LegacyReportLayouts(CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, ReportProgram("analytic"));
        using var c = erpForm.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { scope = ctx.Scope, items = await new AccountingReportLegacyStore(c, ctx, settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99).List(ct), note = "ERP öndeğeri bu ERP veritabanındaki Modul=4/Tur=99 raporları için ortaktır." };
    }

    internal async Task<object> SetLegacyReportDefault(AccountingLegacyDefault input, CancellationToken ct)
    {
        var ctx = await Access("Oku", ct, ReportProgram("analytic"));
        // A scope mismatch means the user or company changed since the screen loaded, so the
        // request is refused.
        if (input.Scope != ctx.Scope) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await new AccountingReportLegacyStore(c, ctx, settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99).SetDefault(input, ct);
        return new { ok = true };
    }

    internal async Task<object> SaveLegacyReportLayout(AccountingLegacySave input, WebReportDesignerHost host, CancellationToken ct)
    {
        // The session must pass the user, company and scope checks and be of kind
        // accounting-analytic; any other kind is rejected as having no pivot layout.
        var session = await ReportWorkspaceScope(input.SessionId, host, ct);
        if (session.Kind != "accounting-analytic") throw new ArgumentException("Bu rapor pivot düzeni içermez.");
        var ctx = await Access("Oku", ct, ReportProgram("analytic"));
        if (input.Scope != ctx.Scope) throw new ErpAccessDeniedException();
        // Same read, validate and save sequence as the transfer layout save, with the draft file
        // read under the host's layout save lock for this session.
        return await host.WithLayoutSaveLock(input.SessionId, async () =>
        {
            string path = Path.Combine(session.Directory, "pivot-draft.xml");
            if (!File.Exists(path)) throw new ArgumentException("Önce çalışma alanındaki düzeni hazırlayın.");
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var buffer = new MemoryStream(); await stream.CopyToAsync(buffer, ct); byte[] xml = buffer.ToArray(); ValidatePivotXml(xml);
            using var c = erpForm.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            return (object)new { id = await new AccountingReportLegacyStore(c, ctx, settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99).Save(input, xml, ct) };
        }, ct);
    }

    internal async Task<object> DeleteLegacyReportLayout(AccountingLegacyDefault input, CancellationToken ct)
    {
        // Deleting needs only read access to the analytic program plus a matching scope.
        var ctx = await Access("Oku", ct, ReportProgram("analytic"));
        if (input.Scope != ctx.Scope) throw new ErpAccessDeniedException();
        using var c = erpForm.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await new AccountingReportLegacyStore(c, ctx, settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99).Delete(input, ct);
        return new { deleted = true };
    }
}
