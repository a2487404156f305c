/*
 * Contract for producing report output bytes from a layout and a data snapshot. Implementers must
 * supply Render and Template. NormalizeLayout returns its input by default, and the chart and
 * workbook members throw NotSupportedException unless overridden.
 */
namespace BrivoVel.Server;

internal interface IReportRenderer
{
    Task<byte[]> Render(byte[] layout, BrivoVel.Application.ReportDataSnapshot data, string format, int copies, CancellationToken ct);
    Task<byte[]> Template(string reportClass, CancellationToken ct);
    Task<byte[]> NormalizeLayout(byte[] layout, CancellationToken ct) => Task.FromResult(layout);
    Task<byte[]> PivotChart(PivotChartRequest chart, CancellationToken ct)
        => throw new NotSupportedException();
    Task<byte[]> ConvertWorkbook(byte[] workbook, CancellationToken ct) => throw new NotSupportedException();
    Task<byte[]> PrepareWorkbook(byte[] workbook, CancellationToken ct) => throw new NotSupportedException();
}
