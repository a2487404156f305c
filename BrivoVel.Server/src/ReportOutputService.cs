/*
 * Serves a report print dialog and everything launched from it. It lists the layouts a user may
 * pick for a report mode, with permission flags, and resolves the chosen layout to checked bytes.
 * From a data snapshot it renders PDF or Excel, mails the result through the company's ERP SMTP
 * row, opens designer sessions and copies layouts between companies. Most entry points first call
 * Demand, which refuses demo mode and then hands the access check to the snapshot reader. Options,
 * SelectedLayout, Layout and the mutating methods share item keys of the form erp:N or web:N, with
 * erp:0 meaning the built-in standard template. Each of them rejects a Version that no longer
 * matches the stored layout.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
namespace BrivoVel.Server;

/// <summary>
/// The vouchers and orders services are optional; only the print paths that need them throw when
/// they are absent.
/// </summary>
internal sealed class ReportOutputService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    IConfiguration config, ReportSnapshotReader snapshots, ReportOutputStore output,
    ReportLayoutStore layouts, ReportLayoutService design, IReportRenderer renderer,
    IReportMailTransport mail, CustomerVoucherService? vouchers = null,
    OrderEditorService? orders = null)
{
    /// <summary>
    /// Demo mode holds when the ERP database settings are not configured or Platform:ForceDemo is
    /// true; a missing key reads as false.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Rejects demo mode with a 409 before the snapshot reader's own check runs, so no real report,
    /// designer or mail work starts in demo.
    /// </summary>
    private async Task Demand(Application.ReportPrintFilter input, CancellationToken ct)
    {
        if (Demo) throw new Application.CardRuleException("Örnek ortamda gerçek rapor ve e-posta işlemleri kapalıdır.", 409);
        await snapshots.Demand(input, ct);
    }
    /// <summary>
    /// In demo mode returns empty accounting and stock lists without touching the database.
    /// </summary>
    internal async Task<object> FilterOptions(int module, int type, CancellationToken ct)
        => Demo ? new { muhasebe = Array.Empty<object>(), stok = Array.Empty<object>(), stokhizmet = false } : await snapshots.FilterOptions(module, type, ct);

    /// <summary>
    /// Builds the print dialog model: the layout list, availability flags for each button, and
    /// notices about missing setup.
    /// </summary>
    internal async Task<object> Options(Application.ReportPrintFilter input, CancellationToken ct)
    {
        Application.ReportPrintRules.Validate(input);
        ReportLayoutService.ValidateMode(input.Module, input.Type);
        // A pair can pass ValidateMode yet have no catalog entry; mode stays null then, and
        // preview, print, mail and editing stay off.
        var mode = ReportDataCatalog.Modes.SingleOrDefault(m => m.Module == input.Module && m.Type == input.Type);
        if (Demo)
            return new
            {
                items = Array.Empty<object>(), demo = true, title = mode?.Title ?? "Yazdır",
                previewAvailable = false, printAvailable = false, designAvailable = false
            };
        // Without a catalog mode only the designer read right is required, so existing designs can
        // still be listed.
        if (mode is null) await design.Demand("Oku", ct);
        else await Demand(input, ct);
        // All four rights use menu code 99-013, and the later three are asked only when read is
        // granted. A user without read therefore gets every flag false.
        var canExport = await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "99-013");
        var canCreate = canExport && await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "99-013");
        var canEdit = canExport && await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "99-013");
        var canDelete = canExport && await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "99-013");
        var available = await output.Availability(ct);
        object items = await output.Layouts(input, ct);
        // Modes that offer the built-in standard template as erp:0. Layout repeats this exact list
        // and must stay in step, or an item offered here fails there. && binds tighter than ||, so
        // Module 10 with Type 2 qualifies but Module 10 with Type 3 does not.
        bool fiscal = input.Module == 11 && input.Type == 2
            || input.Module is 9 or 39 || (input.Module == 24 && input.Type == 7)
            || (input.Module == 27 && input.Type == 1) || input.Module == 18
            || input.Module == 10 && input.Type is 1 or 2 || input.Module == 14
            || input.Module == 3 && input.Type is 3 or 4
            || input.Module == 11 && input.Type is 7 or 10 or 12
            || input.Module == 46 && input.Type == 1 || input.Module == 2 && input.Type is 5 or 6;
        if (fiscal || input.Module == 1 && input.MaterialStock is not null || ReportSnapshotReader.BooksBankMode(input.Module, input.Type))
        {
            // The standard entry is appended to the list returned by output.Layouts, which must
            // therefore be a List of dictionaries.
            var standardItems = (List<Dictionary<string, object?>>)items;
            // The version is the SHA-256 hex of the current template bytes. Layout recomputes it,
            // so a changed template forces the client to reload the dialog.
            var standardBytes = await renderer.Template(mode!.ReportClass, ct);
            standardItems.Add(new Dictionary<string, object?>
            {
                ["id"] = 0, ["key"] = "erp:0",
                ["name"] = (input.Module is 7 or 18 or 39 ? "Web Standart · " : "ERP Standart · ") + mode!.Title,
                ["copies"] = 1, ["erp"] = true, ["standard"] = true,
                ["version"] = Convert.ToHexString(SHA256.HashData(standardBytes)),
                ["isDefault"] = standardItems.Count == 0
            });
        }
        // ApplyDefault runs after the standard entry is added, so a stored preference can point at
        // erp:0.
        await output.ApplyDefault((List<Dictionary<string, object?>>)items, input, ct);
        var notices = new List<string>();
        if (input.Module == 19 && input.Type is 1 or 2)
        {
            // For lot modules (19, types 1 and 2) a non-empty warning from the layout store is
            // shown as a notice.
            var warning = await layouts.LotFieldWarnings(input.Type, ct);
            if (warning.Length > 0) notices.Add(warning);
        }
        if (mode is null) notices.Add("Dizaynlar listeleniyor. Bu raporun ERP veri/hesap aktarımı eksik; yeni dizayn, düzenleme, öndeğer, önizleme, yazdırma ve e-posta kapalıdır.");
        if (!available.Design) notices.Add("Web dizayn kaydı için 006-WebReportLayout.sql kurulmalıdır.");
        if (!available.Output || !available.Preference || !available.Mail)
            notices.Add("Eksik çıktı/öndeğer/e-posta tabloları için 007-WebReportOutput.sql kurulmalıdır.");
        // Preview needs a catalog mode and the output table, and print also needs the preference
        // table. Designing needs both create and edit rights, and the advanced actions are for
        // admins only.
        return new
        {
            items, demo = false, title = mode?.Title ?? "Yazdır", previewAvailable = mode is not null && available.Output,
            printAvailable = mode is not null && available.Output && available.Preference,
            notes = string.Join("\n", notices),
            designAvailable = mode is not null && available.Design && canCreate && canEdit,
            designNewAvailable = available.Design && canCreate,
            designLoadAvailable = mode is not null && available.Design && canCreate,
            advancedAvailable = menu.AktifKullanici.Admin,
            deleteAvailable = available.Design && canCreate,
            renameAvailable = mode is not null && available.Design && canEdit,
            deleteLayoutAvailable = available.Design && canDelete,
            excelAvailable = canExport,
            mailAvailable = mode is not null && available.Output && available.Mail
        };
    }
    /// <summary>
    /// Imports missing layouts for a mode. The report access check runs only when the catalog knows
    /// the mode, but the designer add right is always required.
    /// </summary>
    internal async Task<object> ImportLayouts(Application.ReportPrintFilter input, CancellationToken ct)
    {
        Application.ReportPrintRules.Validate(input);
        ReportLayoutService.ValidateMode(input.Module, input.Type);
        if (ReportDataCatalog.Modes.Any(m => m.Module == input.Module && m.Type == input.Type)) await Demand(input, ct);
        await design.Demand("Ekle", ct);
        return new { imported = await layouts.ImportMissing(input.Module, input.Type, ct) };
    }

    /// <summary>
    /// Turns the filter's LayoutId, Erp flag and Version into validated layout bytes, throwing 409
    /// when the stored layout changed since the client listed it.
    /// </summary>
    private async Task<byte[]> Layout(Application.ReportPrintFilter input, CancellationToken ct)
    {
        bool fiscal = input.Module == 11 && input.Type == 2 || input.Module is 9 or 39
            || input.Module == 24 && input.Type == 7 || input.Module == 27 && input.Type == 1 || input.Module == 18
            || input.Module == 10 && input.Type is 1 or 2 || input.Module == 14
            || input.Module == 3 && input.Type is 3 or 4
            || input.Module == 11 && input.Type is 7 or 10 or 12
            || input.Module == 46 && input.Type == 1 || input.Module == 2 && input.Type is 5 or 6;
        if (fiscal || input.Module == 1 && input.MaterialStock is not null || ReportSnapshotReader.BooksBankMode(input.Module, input.Type))
        {
            // erp:0 is accepted only in the standard-template modes. Anywhere else it falls
            // through to the LayoutId check below and fails.
            if (input.LayoutId == 0 && input.Erp)
            {
                var standard = await renderer.Template(ReportDataCatalog.Mode(input.Module, input.Type).ReportClass, ct);
                // This comparison is exact, so the client must send back the uppercase hex version
                // it was given.
                if (input.Version != Convert.ToHexString(SHA256.HashData(standard)))
                    throw new Application.CardRuleException("Standart dizayn değişti. Yazdır penceresini yenileyin.", 409);
                return ReportLayoutService.ValidateLayout(standard);
            }
        }
        if (input.LayoutId <= 0) throw new ArgumentException("Yazdırılacak bir tasarım seçin.");
        byte[] bytes;
        string revision;
        // An ERP layout's revision is the hash of its bytes. A web layout has a stored revision
        // column, and its module and type must match the filter, so a layout id from another
        // report is refused.
        if (input.Erp)
        {
            bytes = await layouts.ErpLayout(input.Module, input.Type, input.LayoutId, ct);
            revision = Convert.ToHexString(SHA256.HashData(bytes));
        }
        else
        {
            var row = await layouts.Read(input.LayoutId, ct);
            if (Convert.ToInt32(row["module"]) != input.Module || Convert.ToInt32(row["type"]) != input.Type) throw new ErpAccessDeniedException();
            bytes = (byte[])row["layout"]; revision = Convert.ToHexString((byte[])row["revision"]);
        }
        if (!string.Equals(revision, input.Version, StringComparison.OrdinalIgnoreCase))
            throw new Application.CardRuleException("Seçili tasarım başka bir oturumda değişti. Yazdır penceresini yenileyin.", 409);
        // ERP bytes are normalized by the renderer before validation; web bytes are validated as
        // stored.
        var normalized = input.Erp ? await renderer.NormalizeLayout(bytes, ct) : bytes;
        var validated = ReportLayoutService.ValidateLayout(normalized);
        // Pre-accounting balance modes (module 11, types 10 and 12) get their template adjusted by
        // PreAccountingBalanceTemplate.Ensure after validation.
        return input.Module == 11 && input.Type is 10 or 12 ? PreAccountingBalanceTemplate.Ensure(validated) : validated;
    }
    /// <summary>
    /// Module 30 writes its workbook straight from the snapshot and skips the renderer. The layout
    /// is still resolved, so version and access checks apply.
    /// </summary>
    internal async Task<byte[]> Excel(Application.ReportPrintFilter filter, CancellationToken ct)
    {
        await Demand(filter, ct); var layout = await Layout(filter, ct);
        var data = await snapshots.Read(filter, ct);
        var bytes = filter.Module == 30 ? ReportDataWorkbook.Write(ExcelSnapshot(data, filter)) : await renderer.Render(layout, ExcelSnapshot(data, filter), "xlsx", 1, ct);
        await output.Audit(filter, "ExcelPrepared", null, ct); return bytes;
    }
    /// <summary>
    /// Renders a one-copy preview or a print with the filter's copy count, then records what the
    /// print means for the business documents.
    /// </summary>
    internal async Task<byte[]> Pdf(ReportOutputRequest request, CancellationToken ct)
    {
        if (request.Action is not ("preview" or "print")) throw new ArgumentException("Rapor çıktı işlemi geçersiz.");
        await Demand(request.Filter, ct);
        // For order prints (module 5) the print state is read before rendering; Type 2 means
        // sales, any other type purchases.
        var orderState = request.Action == "print" && request.Filter.Module == 5
            ? await (orders ?? throw new InvalidOperationException("Sipariş servisi bulunamadı."))
                .PrintState(request.Filter.Type == 2 ? "sales" : "purchases", request.Filter.DocumentId, ct)
            : null;
        var layout = await Layout(request.Filter, ct); var data = await snapshots.Read(request.Filter, ct);
        var bytes = await renderer.Render(
            layout,
            request.Action == "print" && request.Filter.Module == 7 && request.Filter.Type == 3
                ? Application.BankVoucherDocumentRules.ForPrint(data) : data, "pdf",
            request.Action == "print" ? request.Filter.Copies : 1, ct);
        // All print records below run only after rendering succeeded, so a failed render records
        // nothing.
        if (request.Action == "print" && request.Filter.Module == 2 && request.Filter.Type is 3 or 4) await snapshots.RecordCustomerGuidePrint(request.Filter, data, ct);
        if (request.Action == "print" && request.Filter.Module == 2 && request.Filter.Type == 10)
            await (vouchers ?? throw new Application.CardRuleException("Cari fiş baskı kayıt servisi bulunamadı.", 409))
                .RecordPrint(request.Filter.DocumentId, ct);
        if (request.Action == "print" && request.Filter.Module == 19 && request.Filter.Type is 1 or 2)
            await snapshots.RecordLotPrint(request.Filter, data, ct);
        // The order is marked printed using the version read before rendering.
        if (orderState is not null)
            await orders!.SetPrintState(
                request.Filter.Type == 2 ? "sales" : "purchases", request.Filter.DocumentId,
                new OrderPrintStateInput("printed", orderState.Version, true), ct);
        await output.Audit(request.Filter, request.Action == "print" ? "PrintDocumentPrepared" : "PreviewPrepared", null, ct);
        // Bank voucher prints are recorded after the audit entry, using the raw snapshot rather
        // than the reshaped print data.
        if (request.Action == "print" && request.Filter.Module == 7 && request.Filter.Type == 3) await snapshots.RecordBankVoucherPrint(request.Filter, data, ct);
        return bytes;
    }
    /// <summary>
    /// Checks a batch print before it starts. Only order, module 11 type 1 and module 3 document
    /// modes are allowed, with 1 to 100 distinct positive ids, so [5, 5] fails because one distinct
    /// id differs from two.
    /// </summary>
    internal async Task<object> BatchPreflight(ReportBatchOutputRequest request, CancellationToken ct)
    {
        var bankBatch = request.Filter.Module == 5 && request.Filter.Type is 1 or 2
            || request.Filter.Module == 11 && request.Filter.Type == 1
            || request.Filter.Module == 3 && request.Filter.Type is 1 or 2;
        if (!bankBatch || request.DocumentIds is null || request.DocumentIds.Length is < 1 or > 100 ||
            request.DocumentIds.Any(id => id <= 0) || request.DocumentIds.Distinct().Count() != request.DocumentIds.Length)
            throw new ArgumentException("Toplu baskı için desteklenen rapor modunda 1–100 farklı belge seçin.");
        // Access and layout are checked once. Each document's snapshot is then read in turn, so
        // the first unreadable id aborts with its own exception.
        await Demand(request.Filter, ct); await Layout(request.Filter, ct);
        foreach (var id in request.DocumentIds) await snapshots.Read(request.Filter with { DocumentId = id }, ct);
        return new { documentIds = request.DocumentIds };
    }
    /// <summary>
    /// Reuses Options, with its permission checks, by serializing the result to JSON. It finds the
    /// item whose key matches the filter, answering 404 when none does and 409 when its version
    /// differs, ignoring case.
    /// </summary>
    private async Task SelectedLayout(Application.ReportPrintFilter input, CancellationToken ct)
    {
        var options = JsonSerializer.SerializeToElement(await Options(input, ct));
        var key = (input.Erp ? "erp:" : "web:") + input.LayoutId;
        var selected = options.GetProperty("items").EnumerateArray().FirstOrDefault(r => r.GetProperty("key").GetString() == key);
        // FirstOrDefault on JsonElement yields the default struct, whose ValueKind is Undefined
        // when nothing matched.
        if (selected.ValueKind == JsonValueKind.Undefined) throw new Application.CardRuleException("Dizayn bulunamadı. Listeyi yenileyin.", 404);
        if (!string.Equals(selected.GetProperty("version").GetString(), input.Version, StringComparison.OrdinalIgnoreCase))
            throw new Application.CardRuleException("Tasarım başka bir oturumda değişti. Listeyi yenileyin.", 409);
    }
    internal async Task<object> SetDefault(Application.ReportPrintFilter input, CancellationToken ct)
    {
        await Demand(input, ct); await SelectedLayout(input, ct); await output.SetDefault(input, ct); return new { ok = true };
    }
    /// <summary>
    /// Renaming the erp:0 standard entry creates a new web layout from the template, with the given
    /// name and copies, and returns its web key. Other ERP layouts are renamed through the ERP
    /// store together with their current name; web layouts get a metadata change.
    /// </summary>
    internal async Task<object> Rename(ReportRenameRequest input, CancellationToken ct)
    {
        await Demand(input.Filter, ct); await design.Demand("Duzenle", ct);
        ReportLayoutService.ValidateMetadata(input.Name, input.Filter.Copies);
        await SelectedLayout(input.Filter, ct);
        var filter = input.Filter;
        if (filter.Erp && filter.LayoutId == 0)
        {
            await design.Demand("Ekle", ct);
            var bytes = ReportLayoutService.ValidateLayout(await renderer.Template(ReportDataCatalog.Mode(filter.Module, filter.Type).ReportClass, ct));
            var id = await layouts.Create(new(filter.Module, filter.Type, input.Name, filter.Copies), bytes, ct);
            return new { ok = true, key = "web:" + id };
        }
        // A Version is required here; ReportLayoutChange carries it so the store can reject a
        // stale rename.
        var change = new ReportLayoutChange(filter.Version!, input.Name, filter.Copies);
        if (filter.Erp) await layouts.RenameErpLayout(filter.Module, filter.Type, filter.LayoutId, change, input.CurrentName, ct);
        else await layouts.Change(filter.LayoutId, "metadata", change, ct);
        return new { ok = true, key = (filter.Erp ? "erp:" : "web:") + filter.LayoutId };
    }
    /// <summary>
    /// Opens a designer session for the selected layout, or for a pending new one, with live report
    /// data attached.
    /// </summary>
    internal async Task<object> Designer(ReportDesignRequest request, WebReportDesignerHost host, CancellationToken ct)
    {
        await Demand(request.Filter, ct); await design.Demand("Duzenle", ct);
        var mode = ReportDataCatalog.Mode(request.Filter.Module, request.Filter.Type);
        var data = await snapshots.Read(request.Filter, ct);
        var filter = request.Filter; ReportLayoutCreate? pending = null;
        byte[] bytes;
        // A new design starts from the catalog template. Editing erp:0 copies the standard layout,
        // and both need the add right.
        if (request.New || filter.Erp && filter.LayoutId == 0)
        {
            await design.Demand("Ekle", ct);
            bytes = request.New ? ReportLayoutService.ValidateLayout(await renderer.Template(mode.ReportClass, ct)) : await Layout(filter, ct);
            var name = string.IsNullOrWhiteSpace(request.Name) ? mode.Title : request.Name;
            ReportLayoutService.ValidateMetadata(name, filter.Copies);
            pending = new(filter.Module, filter.Type, name, filter.Copies);
            // The filter is reset to an unsaved web layout, so the session saves a new web layout
            // instead of overwriting the source.
            filter = filter with { LayoutId = 0, Erp = false, Version = null };
        }
        else bytes = await Layout(filter, ct);
        // The session gets an empty version for new layouts. Its scope key is computed from the
        // reset filter, while the data was read with the original one.
        var session = await host.Create(
            menu.AktifKullanici.Id,
            menu.AktifSirket.Id,
            menu.SirketNo,
            "layout",
            filter.Version ?? "",
            bytes,
            null, ct,
            layoutId: filter.LayoutId,
            reportData: data,
            reportFilter: filter,
            reportScope: await snapshots.ScopeKey(filter, ct),
            pendingLayout: pending,
            erpLayout: filter.Erp);
        return new { session = session.Id, url = "/api/report-designer/" + session.Id + "/Default.aspx", session.ExpiresAt };
    }
    /// <summary>
    /// Mails the report as PDF when Format is "pdf" and as Excel for any other value. PDF uses the
    /// preview path, so it has one copy and triggers no print records.
    /// </summary>
    internal async Task<object> Send(ReportMailRequest request, CancellationToken ct)
    {
        await Demand(request.Filter, ct);
        var pdf = request.Format == "pdf"
            ? await Pdf(new(request.Filter, "preview"), ct)
            : await Excel(request.Filter, ct);
        var data = request.Filter.Module == 30
            ? default(Application.ReportDataSnapshot?)
            : ExcelSnapshot(await snapshots.Read(request.Filter, ct), request.Filter);
        var mode = ReportDataCatalog.Mode(request.Filter.Module, request.Filter.Type);
        // Module 30 types other than 1 and 2 use a fixed export name in the body and the file name
        // instead of the mode title.
        var slaughterWhole = request.Filter.Module == 30 && request.Filter.Type is not (1 or 2);
        // An empty subject or body is replaced with a default built from the company number, name
        // and report title.
        request = request with
        {
            Subject = request.Subject.Length > 0
                ? request.Subject
                : $"{(request.Filter.Module == 2 ? "Ekstre" : "Rapor")} · {menu.SirketNo}",
            Body = request.Body.Length > 0
                ? request.Body
                : $"{menu.AktifSirket.Name} tarafından paylaşılan {(slaughterWhole ? "BakanlıkKesimKayıt" : mode.Title)} dosyası ekte gönderilmiştir."
        };
        var extension = request.Format == "pdf" ? "pdf" : "xlsx";
        var contentType = extension == "pdf" ? "application/pdf"
            : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        // The file name joins the title, the company number, and the From and To dates as
        // yyyyMMdd.
        var file = $"{(slaughterWhole ? "BakanlıkKesimKayıt" : mode.Title)}_{menu.SirketNo}_{request.Filter.From:yyyyMMdd}_{request.Filter.To:yyyyMMdd}.{extension}";
        // SMTP settings are loaded and checked only after the attachment has been built.
        var sender = await Smtp(ct);
        var to = ReportMailTransport.Parse(request.Recipients);
        await mail.SendAttachments(sender, to, request.Subject, request.Body, [new(file, pdf, extension)], ct);
        // The returned size is the attachment's byte length, whichever format was sent.
        return new { ok = true, size = pdf.LongLength };
    }
    /// <summary>
    /// Copies the snapshot with a header dictionary for Excel output. It holds the company, report
    /// and date range, the non-empty filter fields under Turkish labels, the slaughter criteria and
    /// the creation time.
    /// </summary>
    private Application.ReportDataSnapshot ExcelSnapshot(Application.ReportDataSnapshot data, Application.ReportPrintFilter filter)
    {
        var info = new Dictionary<string, string>
        {
            ["Şirket"] = menu.AktifSirket.Name + " · " + menu.SirketNo,
            ["Rapor"] = ReportDataCatalog.Mode(filter.Module, filter.Type).Title,
            ["Tarih aralığı"] = $"{filter.From:dd.MM.yyyy} – {filter.To:dd.MM.yyyy}"
        };
        // Each key is read from ReportPrintFilter by reflection, so every key must name a property
        // of that type.
        foreach (var field in new Dictionary<string, string>
        {
            ["CashIds"] = "Kasa", ["DocumentId"] = "Belge", ["CustomerId"] = "Cari", ["Visibility"] = "Görünürlük",
            ["Departments"] = "Bölüm", ["ProjectIds"] = "Proje", ["MaterialIds"] = "Malzeme",
            ["PendingOnly"] = "Yalnız bekleyenler", ["Year"] = "Yıl", ["Month"] = "Ay",
            ["Minimum"] = "Alt sınır", ["RiskNoFrom"] = "Başlangıç risk no", ["RiskNoTo"] = "Bitiş risk no",
            ["RiskIncludeDispatch"] = "İrsaliyeler dahil", ["RiskUnboundedFrom"] = "Başlangıç sınırsız",
            ["RiskUnboundedTo"] = "Bitiş sınırsız", ["RiskDetailId"] = "Risk detayı", ["RiskLive"] = "Canlı risk",
            ["RiskOrderId"] = "Risk siparişi", ["InvoiceKind"] = "Fatura türü", ["InvoiceIds"] = "Faturalar"
        })
        {
            // Risk fields are shown only for the risk report, module 46.
            if (field.Key.StartsWith("Risk", StringComparison.Ordinal) && filter.Module != 46) continue;
            var value = typeof(Application.ReportPrintFilter).GetProperty(field.Key)!.GetValue(filter);
            if (value is null) continue;
            // Arrays are joined with commas, so Departments [3, 7] shows as "3, 7". Booleans
            // become Evet or Hayır, and decimals use tr-TR with two decimals.
            var text = value is Array array ? string.Join(", ", array.Cast<object?>())
                : value is bool enabled ? enabled ? "Evet" : "Hayır"
                : value is decimal number ? number.ToString("N2",
                    System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
                : Convert.ToString(value, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            // Empty text and "0" are dropped, so unset ids and zero years add no row.
            if (text is { Length: > 0 } and not "0")
            {
                // Visibility codes are mapped to Turkish labels; unknown codes pass through
                // unchanged.
                info[field.Value] = field.Key == "Visibility" ? text switch
                {
                    "all" => "Tümü", "normal" => "Normal", "hidden" => "Gizli", _ => text
                } : text;
            }
        }
        if (filter.Slaughter is { } slaughter)
        {
            if (slaughter.Breeder != "") info["Besici TckNo"] = slaughter.Breeder;
            if (slaughter.CustomerId > 0)
                info["Cari Hesap Kasap"] = slaughter.CustomerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The general and offal states index their name tables from zero, while the animal
            // group counts only above zero.
            if (slaughter.General >= 0)
                info["Genel Durum"] = Application.SlaughterReportRules.GeneralNames[slaughter.General];
            if (slaughter.Offal >= 0)
                info["Sakatat Durum"] = Application.SlaughterReportRules.OffalNames[slaughter.Offal];
            if (slaughter.AnimalGroup > 0)
                info["Hayvan"] = Application.SlaughterReportRules.AnimalGroupNames[slaughter.AnimalGroup];
        }
        // The stamp is taken in Turkey Standard Time, whatever the server's own time zone.
        info["Oluşturulma"] = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Turkey Standard Time").ToString("dd.MM.yyyy HH:mm");
        return data with { ExcelInfo = info };
    }
    /// <summary>
    /// Reads the SMTP settings from the lowest-Id row of TopluMesajParametreleri over the company
    /// connection. It rejects a missing row, a blank host, a port outside 1 to 65535, or a sender
    /// that does not parse to exactly one address.
    /// </summary>
    private async Task<ReportSmtpSettings> Smtp(CancellationToken ct)
    {
        using var management = menu.SirketBaglantisiOlustur();
        await management.OpenAsync(ct);
        var rows = await SqlRowReader.Read(management, null, "SELECT TOP(1) MailSunucu,MailPort,MailSsl,MailUseDefaultCredentials,MailKullaniciAdi,MailParola,MailAdresi,MailBccAdresi FROM dbo.TopluMesajParametreleri ORDER BY Id", settings.CommandTimeoutSeconds, ct);
        if (rows.Count != 1) throw new Application.CardRuleException("ERP e-posta parametreleri tanımlanmamış.", 409);
        var row = rows[0];
        string Text(string key) => Convert.ToString(row.GetValueOrDefault(key))?.Trim() ?? "";
        // A null port becomes 0, which the range check then rejects.
        var port = Convert.ToInt32(row.GetValueOrDefault("MailPort") ?? 0);
        if (string.IsNullOrWhiteSpace(Text("MailSunucu")) || port is < 1 or > 65535)
            throw new Application.CardRuleException("ERP e-posta sunucusu veya portu geçersiz.", 409);
        var from = ReportMailTransport.Parse(Text("MailAdresi")); if (from.Length != 1) throw new Application.CardRuleException("ERP gönderen e-posta adresi geçersiz.", 409);
        // The BCC list is parsed only to validate it; the raw trimmed text is what gets stored.
        if (!string.IsNullOrWhiteSpace(Text("MailBccAdresi"))) ReportMailTransport.Parse(Text("MailBccAdresi"));
        return new()
        {
            Host = Text("MailSunucu"), Port = port,
            Ssl = row["MailSsl"] is true, DefaultCredentials = row["MailUseDefaultCredentials"] is true,
            User = Text("MailKullaniciAdi"), Password = Text("MailParola"), From = from[0], Bcc = Text("MailBccAdresi")
        };
    }
    /// <summary>
    /// Stores an uploaded XML layout as a new web layout with one copy. The text may be at most
    /// 5,000,000 UTF-8 bytes and is normalized like an ERP layout first.
    /// </summary>
    internal async Task<object> LoadLayout(ReportLayoutFileRequest input, CancellationToken ct)
    {
        await Demand(input.Filter, ct);
        await design.Demand("Ekle", ct); ReportLayoutService.ValidateMetadata(input.Name, 1);
        if (input.Xml is null || Encoding.UTF8.GetByteCount(input.Xml) > 5_000_000) throw new ArgumentException("Dizayn dosyası en fazla 5 MB olabilir.");
        var bytes = await ReportLayoutService.NormalizeErpLayout(Encoding.UTF8.GetBytes(input.Xml), renderer, ct);
        return new { key = "web:" + await layouts.Create(new(input.Filter.Module, input.Filter.Type, input.Name, 1), bytes, ct) };
    }
    /// <summary>
    /// Gives the advanced dialog the current company id, the companies the user may use, and the
    /// admin flag.
    /// </summary>
    internal async Task<object> AdvancedOptions(Application.ReportPrintFilter input, CancellationToken ct)
    {
        await Demand(input, ct); await design.Demand("Duzenle", ct);
        return new { current = menu.AktifSirket.Id, companies = await menu.YetkiliSirketlerAsync(ct), admin = menu.AktifKullanici.Admin };
    }
    /// <summary>
    /// Copies the selected layout to another company, or applies it as a default across users. The
    /// caller must confirm one of three actions, all-default is limited to admins, and a company
    /// copy or a web source also needs the add right.
    /// </summary>
    internal async Task<object> Advanced(ReportLayoutAdvancedRequest input, CancellationToken ct)
    {
        if (!input.Confirmed || input.Action is not "copy-company" and not "mail-default" and not "all-default") throw new ArgumentException("Dizayn işlemini onaylayın.");
        var filter = input.Filter;
        await Demand(filter, ct);
        await design.Demand("Duzenle", ct); if (input.Action == "all-default" && !menu.AktifKullanici.Admin) throw new ErpAccessDeniedException();
        if (input.Action == "copy-company" || !filter.Erp) await design.Demand("Ekle", ct);
        // SelectedLayout and Layout both check the version before anything is copied.
        await SelectedLayout(filter, ct); var bytes = await Layout(filter, ct);
        ReportLayoutSource source;
        if (filter.Erp)
        {
            using var con = menu.SirketBaglantisiOlustur(); await con.OpenAsync(ct);
            source = await ReportLayoutAdvancedStore.ErpSource(con, settings.CommandTimeoutSeconds, menu.SirketNo, filter, ct);
        }
        else
        {
            var web = await layouts.Read(filter.LayoutId, ct);
            // A web source is checked once more against the revision of the row just read.
            if (!string.Equals(Convert.ToHexString((byte[])web["revision"]), filter.Version, StringComparison.OrdinalIgnoreCase))
                throw new Application.CardRuleException("Dizayn değişti. Listeyi yenileyin.", 409);
            source = new(Convert.ToString(web["name"]) ?? "", bytes, false, false, Convert.ToInt32(web["copies"]));
        }
        var company = menu.SirketNo; var users = Array.Empty<int>(); string connection;
        // A copy goes to one of the user's authorized companies; any other id is refused. The
        // other actions write back into the current company.
        if (input.Action == "copy-company")
        {
            var companies = await menu.YetkiliSirketlerAsync(ct);
            var target = companies.SingleOrDefault(i => i.Id == input.CompanyId) ?? throw new ErpAccessDeniedException();
            (connection, _) = await new SqlCompanyCatalog(settings).ResolveAsync(target.Id, ct); company = target.Code;
        }
        else
        {
            // This connection is never opened; it only supplies the current company's connection
            // string.
            using var current = menu.SirketBaglantisiOlustur(); connection = current.ConnectionString;
            // For all-default the user ids come from the system database, and Apply receives them
            // as targets.
            if (input.Action == "all-default") { using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct); users = await ReportLayoutAdvancedStore.UserIds(system, settings.CommandTimeoutSeconds, ct); }
        }
        using var destination = new SqlConnection(connection); await destination.OpenAsync(ct);
        // Apply writes into the target company and returns the new ERP layout id, reported back
        // with the target company code.
        var id = await ReportLayoutAdvancedStore.Apply(destination, settings.CommandTimeoutSeconds, company, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, filter, source, input.Action, users, ct);
        return new { key = "erp:" + id, company };
    }
}
