using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class StockAgingService
{
    /// <summary>
    /// Opens the aging (or serial) report in a pivot workspace, the way the material stock menus open theirs: the rows
    /// are rebuilt on the server under the caller's current rights, optionally narrowed to the chosen materials or rows,
    /// and the chosen ERP layout (Modul=4/Tur=99, else the default one) becomes the session's pivot draft.
    /// </summary>
    internal async Task<object> Workspace(StockAgingWorkspaceOpen input, WebReportDesignerHost host, CancellationToken ct, bool serial = false)
    {
        // Layout id 0 means the default layout and a negative id is rejected. Both id lists are
        // capped at 50000 entries, material ids must be positive, and a null list means no
        // narrowing.
        if (input.LegacyLayoutId < 0 || input.MaterialIds?.Length > 50000 || input.MaterialIds?.Any(id => id <= 0) == true || input.RowIds?.Length > 50000)
            throw new ArgumentException("Rapor çalışma alanı seçimi geçersiz.");
        var (context, scope, hide) = await WorkspaceAccess(ct, serial);
        StockStatusRules.Validate(input.Filter);
        // The serial report checks program 1-3-15 and the aging report checks 1-3-14.
        var (access, _, _, current) = await _stock.Access(ct, serial ? "1-3-15" : "1-3-14");
        // A row with no MalzemeId counts as 0. Since material ids must be positive, such a row
        // never survives a material filter.
        var rows = (await _store.Aging(input.Filter, access, await _menu.FiiliGercekBelgeYapisiAsync(ct), hide, current, ct))
            .Where(r => input.MaterialIds is null || input.MaterialIds.Contains(Convert.ToInt32(r.GetValueOrDefault("MalzemeId") ?? 0)))
            .Where(r => input.RowIds is null || input.RowIds.Contains(Convert.ToString(r.GetValueOrDefault("id"))))
            .ToArray();
        var title = serial ? "Serili stok" : "Stok yaşlandırma";
        var columns = JsonSerializer.SerializeToElement(Columns(hide), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // When prices are hidden, monetary fields are dropped from the pivot data fields as well
        // as from the columns.
        var design = new Dictionary<string, object?>
        {
            ["mode"] = "invoice-tax", ["worksheetName"] = title, ["title"] = title, ["items"] = rows, ["columns"] = columns,
            ["rowFields"] = new[] { "Stok Kodu", "Stok Adı", "Brm" }, ["dataFields"] = StockAgingRules.Numeric.Where(f => !hide || !StockAgingRules.Monetary.Contains(f))
        };
        var session = await host.Create(context.UserId, context.CompanyId, context.Company, serial ? "accounting-stock-serial" : "accounting-stock-aging", "",
            Array.Empty<byte>(), design, ct, reportScope: scope);
        // The session already exists at this point, so any failure below closes it before the
        // error propagates.
        try
        {
            using var connection = _menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var layouts = await SqlRowReader.Read(connection, null, input.LegacyLayoutId > 0
                ? "SELECT Desing FROM dbo.ReportsPivotLayout WHERE ID=@id AND Modul=4 AND Tur=99"
                : "SELECT TOP(1) Desing FROM dbo.ReportsPivotLayout WHERE Modul=4 AND Tur=99 ORDER BY Ondeger DESC,ID", _settings.CommandTimeoutSeconds, ct, ("@id", input.LegacyLayoutId));
            // Only a single row with binary content becomes the draft. A missing default layout
            // leaves the session without one, but a missing chosen layout is an error.
            if (layouts.Count == 1 && layouts[0]["Desing"] is byte[] bytes)
            {
                // The layout bytes are validated before anything is written to the session
                // directory.
                Quantum.Shared.PivotXmlPolicy.Validate(bytes);
                await File.WriteAllBytesAsync(Path.Combine(session.Directory, "pivot-draft.xml"), bytes, ct);
            }
            else if (input.LegacyLayoutId > 0) throw new ArgumentException("ERP pivot düzeni bulunamadı veya boş.");
        }
        catch { host.Close(session.Id); throw; }
        var prefix = serial ? "/api/stock-serial" : "/api/stock-aging";
        return new { id = session.Id, route = prefix + "/runtime/" + session.Id + "/Accounting.aspx?view=pivot" };
    }
}
