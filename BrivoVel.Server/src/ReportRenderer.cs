/*
 * Produces report output, templates and converted workbooks by sending a JSON request to a
 * separate report runtime process and decoding the JSON reply it writes back. Each public method
 * builds an anonymous payload with a `format` tag and passes it to `Execute`. `Execute` runs one
 * short-lived process per call: it sends the payload on standard input, reads standard output
 * under a 120-second limit, and converts every failure into a `CardRuleException` carrying an HTTP
 * status. `Template` serves most report classes from built-in generators or `.repx` files on disk,
 * and sends only unknown classes to the runtime. `ReportSystemIdentityReader` loads the company
 * row and user row that reports print from the system database.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

/// <summary>
/// Keeps no state except configuration, so calls can run in parallel, each with its own child
/// process.
/// </summary>
internal sealed class ReportRenderer : IReportRenderer
{
    /// <summary>
    /// Read again on every `Execute`, for the `Erp:ReportRuntimePath` and
    /// `Erp:LegacyExecutablePath` keys.
    /// </summary>
    private readonly IConfiguration _configuration;
    public ReportRenderer(IConfiguration configuration) => _configuration = configuration;

    /// <summary>
    /// Passing `normalizing` as true lets a short error text from the runtime reach the caller
    /// instead of the generic message.
    /// </summary>
    public Task<byte[]> PivotChart(PivotChartRequest chart, CancellationToken ct) =>
        Execute(new {format="pivot-chart", chart}, ct, true);

    /// <summary>
    /// The workbook travels in the `layout` property, which System.Text.Json writes as a base64
    /// string. This request and `PrepareWorkbook` differ only in the format tag.
    /// </summary>
    public Task<byte[]> ConvertWorkbook(byte[] workbook, CancellationToken ct) =>
        Execute(new {format="convert-xls", layout=workbook}, ct, true);

    public Task<byte[]> PrepareWorkbook(byte[] workbook, CancellationToken ct) =>
        Execute(new {format="workbook-xlsx", layout=workbook}, ct, true);

    public Task<byte[]> NormalizeLayout(byte[] layout, CancellationToken ct) =>
        !Encoding.UTF8.GetString(layout).TrimStart('\uFEFF',' ','\r','\n','\t').StartsWith("/// <XRTypeInfo>", StringComparison.Ordinal)
            ? Task.FromResult(layout)
            : Execute(new {format="normalize-legacy", layout}, ct, true);

    /// <summary>
    /// Runs with `normalizing` false, so any failure in the runtime gives only the generic 409
    /// message. `copies` is passed through unchecked.
    /// </summary>
    public Task<byte[]> Render(byte[] layout, ReportDataSnapshot data, string format, int copies, CancellationToken ct) =>
        Execute(new {format, layout, snapshot=data, copies}, ct);

    /// <summary>
    /// Matches are exact and ordinal, and the first match wins. `reportClass[10..]` drops the
    /// ten-character "XtraReport" prefix, so "XtraReportBankaExtreWeb" reads "BankaExtreWeb.repx".
    /// Errors from file reads come straight from `File.ReadAllBytesAsync`, not from `Execute`. Only
    /// unmatched classes start the runtime, with a configured or fallback executable path.
    /// </summary>
    public Task<byte[]> Template(string reportClass, CancellationToken ct) =>
        reportClass is "XtraReportTreeWorkOrderWeb" or "XtraReportTreeOperationsWeb"
            ? Task.FromResult(TreeWorkOrderReportTemplate.Bytes(reportClass == "XtraReportTreeOperationsWeb"))
            : reportClass == "XtraReportProductionDocumentWeb" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "production-document.repx"), ct)
            : reportClass == "XtraReportWorkOrderWeb" ? Task.FromResult(WorkOrderReportTemplate.Bytes())
            : reportClass == "XtraReportMuhasebeHesapBorcAlacakToplamlariMizan" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "accounting-period-trial.repx"), ct)
            : reportClass == "XtraReportProductionRecipeListWeb" ? Task.FromResult(ProductionRecipeListTemplate.Bytes())
            : reportClass == "XtraReportUretimRecete1" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "production-recipe.repx"), ct)
            : reportClass == "XtraReportServiceMaintenanceWeb" ? Task.FromResult(ServiceMaintenancePrintTemplate.Bytes())
            : reportClass.StartsWith("XtraReportCooperative", StringComparison.Ordinal) ? Task.FromResult(CooperativeReportTemplate.Bytes(reportClass))
            : reportClass is "XtraReportMalzemeListesi" or "XtraReportStokDurumRaporu" or "XtraReportStokDurumRaporuKategori" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", reportClass == "XtraReportMalzemeListesi" ? "material-list.repx" : reportClass == "XtraReportStokDurumRaporu" ? "stock-classic.repx" : "stock-classic-category.repx"), ct)
            : reportClass == "XtraReportFinansDurumWeb" ? Task.FromResult(FinanceStatusReportTemplate.Bytes())
            : reportClass == "XtraReportPaletFisi" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "pallet-voucher.repx"), ct)
            : reportClass is "XtraReportDemirbasZimmetFormu" or "XtraReportDemirbasZimmetIadeFormu" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", reportClass[10..] + ".repx"), ct)
            : reportClass is "XtraReportPersonnelCardWeb" or "XtraReportPersonnelEntryWeb" or "XtraReportPersonnelExitWeb" ? Task.FromResult(PersonnelReportTemplate.Bytes(reportClass))
            : reportClass == "XtraReportPeriodBalanceWeb" ? Task.FromResult(AccountingPeriodBalanceTemplate.Bytes())
            : reportClass == "XtraReportMuhasebeBilancoWeb" ? Task.FromResult(BalancePlanTemplate.Bytes())
            : reportClass == "XtraReportTeklif" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "quote.repx"), ct)
            : reportClass == "XtraReportIrsaliye" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "dispatch.repx"), ct)
            : reportClass == "XtraReportOnMuhasebeBilanco" ? Task.FromResult(PreAccountingBalanceTemplate.Bytes())
            : reportClass is "XtraReportMuhasebeYevmiyeDefteri" or "XtraReportMuhasebeKebirDefteri" or "XtraReportBankaExtreWeb" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", reportClass[10..] + ".repx"), ct)
            : reportClass == "XtraReportRiskOnayFormu" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "risk-approval.repx"), ct)
            : reportClass == "XtraReportBosSerbestRapor" ? Task.FromResult(CompanyCreditCardReportTemplate.Bytes())
            : reportClass == "XtraReportMuhasebeFisi" ? File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "accounting-voucher.repx"), ct)
            : Execute(new {format="template", reportClass, legacyExecutable=_configuration["Erp:LegacyExecutablePath"]??@"D:\Belgeler\Visual Studio 2017\Projects\Quantum Erp\Quantum Erp\bin\Debug\Quantum Erp.exe"}, ct);

    /// <summary>
    /// The caller's token and a 120-second timer are linked, so both cancellation and timeout
    /// arrive as `OperationCanceledException`, which kills the process tree and reports 504.
    /// </summary>
    private async Task<byte[]> Execute(object input, CancellationToken ct, bool normalizing = false)
    {
        var executablePath=Path.GetFullPath(_configuration["Erp:ReportRuntimePath"]??Path.Combine(AppContext.BaseDirectory,"Configuration","ReportRuntime","QuantumReportRuntime.exe"));
        // Checked before any process starts, so a missing runtime gives 503 rather than a
        // `Process.Start` exception.
        if(!File.Exists(executablePath)) throw new CardRuleException("Rapor çıktı bileşeni bulunamadı. Build-ReportRuntime.ps1 ile derleyin.",503);
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(120));
        // `UTF8Encoding(false)` writes no BOM, so the runtime's input starts directly with the
        // JSON. The working directory is the executable's folder, so relative paths inside the
        // runtime resolve there.
        using var process=new Process{StartInfo=new(executablePath){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=Encoding.UTF8,WorkingDirectory=Path.GetDirectoryName(executablePath)!}};
        try
        {
            // Both output streams start draining before any input is written, so the child cannot
            // block on a full pipe while this side is still writing.
            process.Start();var errors=process.StandardError.ReadToEndAsync(timeout.Token);var output=Read(process.StandardOutput,timeout.Token);
            // Closing standard input marks the end of the request; the runtime reads until end of
            // stream.
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(input,ErpDecimalJson.Report).AsMemory(),timeout.Token);process.StandardInput.Close();
            // Standard output is parsed only after the process exits. Standard error is awaited so
            // its read ends, then discarded.
            await process.WaitForExitAsync(timeout.Token);var text=await output;using var result=JsonDocument.Parse(text);var _=await errors;
            // A non-zero exit or `ok:false` gives 409. The runtime's `error` text is used only
            // when normalizing and when it is 1 to 499 characters long.
            if(process.ExitCode!=0||!result.RootElement.GetProperty("ok").GetBoolean())
                throw new CardRuleException(normalizing&&result.RootElement.TryGetProperty("error",out var error)&&error.GetString() is {Length:>0 and <500} message?message:"ERP rapor çıktısı oluşturulamadı. Tasarım ve veri alanlarını kontrol edin.",409);
            // On success the reply carries the result as base64 in `content`.
            return Convert.FromBase64String(result.RootElement.GetProperty("content").GetString()!);
        }
        catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);throw new CardRuleException("Rapor oluşturma süresi doldu. Tarih aralığını daraltın.",504);}
        catch(JsonException){throw new CardRuleException("Rapor bileşeni geçerli çıktı döndürmedi.",502);}
    }

    /// <summary>
    /// Reads 8192 characters at a time and stops at 90,000,000 characters. For example, with
    /// 89,995,000 characters already buffered, a full read would make 90,003,192, which throws 409
    /// before appending.
    /// </summary>
    private static async Task<string> Read(StreamReader reader,CancellationToken ct)
    {
        var output=new StringBuilder();var buffer=new char[8192];int read;
        while((read=await reader.ReadAsync(buffer.AsMemory(),ct))>0)
        {
            if(output.Length+read>90000000)throw new CardRuleException("Rapor çıktı boyutu sınırı aşıldı.",409);
            output.Append(buffer,0,read);
        }
        return output.ToString();
    }
}

internal static class ReportSystemIdentityReader
{
    internal static Task<ReportDataTable> Company(SqlConnection system,int company,int timeout,CancellationToken ct)=>
        SqlReportTableReader.Read(system,null,"Sirket","SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Ulke,PostaKodu,Tel,Tel2,Fax,Vdairesi,VNo,TckNo,MersisNo,TicaretSicilNo,YetkiliAdi,YetkiliSoyadi,Email,InternetAdresi,FirmaLogo FROM dbo.Sirketler WHERE ID=@id",timeout,ct,("@id",company));
    internal static Task<ReportDataTable> User(SqlConnection system,int user,int timeout,CancellationToken ct)=>
        SqlReportTableReader.Read(system,null,"Kullanici","SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id",timeout,ct,("@id",user));
}
