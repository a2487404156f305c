/*
 * Builds the first-install set of report designs by pairing distinct report modes from
 * ReportDataCatalog with layout bytes. Each layout comes either from a .repx file under the
 * application's Configuration/Templates folder or from a template built in code. Read looks a mode
 * up in the file map first, then in the generated map, and passes the bytes through
 * ReportLayoutService.ValidateLayout before yielding them.
 */
using System.Reflection;
using System.Text.Json;

namespace BrivoVel.Server;

static class FirstInstallWebDesigns {
    /// <summary>
    /// Maps a report class name to a template file name. When a class is listed here and in
    /// Generated, the file is used.
    /// </summary>
    static readonly Dictionary<string, string> Files = new() {
        ["XtraReportProductionDocumentWeb"] = "production-document.repx",
        ["XtraReportMuhasebeHesapBorcAlacakToplamlariMizan"] = "accounting-period-trial.repx",
        ["XtraReportUretimRecete1"] = "production-recipe.repx",
        ["XtraReportPaletFisi"] = "pallet-voucher.repx",
        ["XtraReportCariHesapBorcAlacakToplamlari"] = "CariHesapBorcAlacakToplamlari.repx",
        ["XtraReportBudgetTargetProduct"] = "budget-target-product.repx",
        ["XtraReportBudgetTargetSalesperson"] = "budget-target-salesperson.repx",
        ["XtraReportButceFormWeb"] = "budget-form.repx",
        ["XtraReportTeklif"] = "quote.repx",
        ["XtraReportIrsaliye"] = "dispatch.repx",
        ["XtraReportMobilTahsilatBodro"] = "mobile-collection.repx",
        ["XtraReportMuhasebeYevmiyeDefteri"] = "MuhasebeYevmiyeDefteri.repx",
        ["XtraReportMuhasebeKebirDefteri"] = "MuhasebeKebirDefteri.repx",
        ["XtraReportBankaExtreWeb"] = "BankaExtreWeb.repx",
        ["XtraReportRiskOnayFormu"] = "risk-approval.repx",
        ["XtraReportMuhasebeFisi"] = "accounting-voucher.repx"
    };
    /// <summary>
    /// A factory runs only when a mode needs it. The three personnel entries share one builder,
    /// chosen by the class name passed in.
    /// </summary>
    static readonly Dictionary<string, Func<byte[]>> Generated = new() {
        ["XtraReportWorkOrderWeb"] = WorkOrderReportTemplate.Bytes,
        ["XtraReportProductionRecipeListWeb"] = ProductionRecipeListTemplate.Bytes,
        ["XtraReportPeriodBalanceWeb"] = AccountingPeriodBalanceTemplate.Bytes,
        ["XtraReportMuhasebeBilancoWeb"] = BalancePlanTemplate.Bytes,
        ["XtraReportOnMuhasebeBilanco"] = PreAccountingBalanceTemplate.Bytes,
        ["XtraReportPersonnelCardWeb"] = () => PersonnelReportTemplate.Bytes("XtraReportPersonnelCardWeb"),
        ["XtraReportPersonnelEntryWeb"] = () => PersonnelReportTemplate.Bytes("XtraReportPersonnelEntryWeb"),
        ["XtraReportPersonnelExitWeb"] = () => PersonnelReportTemplate.Bytes("XtraReportPersonnelExitWeb")
    };
    internal static IEnumerable<(ReportRuntimeMode M, byte[] Layout)> Read() {
        // Keeps only the first catalog mode for each (Module, Type) pair. Later modes sharing that
        // pair get no layout here.
        var modes = ReportDataCatalog.Modes
            .GroupBy(x => (x.Module, x.Type))
            .Select(x => x.First());
        // Iteration is lazy: files are read and factories run only as the caller enumerates. A
        // missing template file makes File.ReadAllBytes throw at that point.
        foreach (var m in modes) {
            byte[]? b;
            if (Files.TryGetValue(m.ReportClass, out var file))
                b = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", file));
            else if (Generated.TryGetValue(m.ReportClass, out var make))
                b = make();
            else continue;
            yield return (m, ReportLayoutService.ValidateLayout(b));
        }
    }
}
