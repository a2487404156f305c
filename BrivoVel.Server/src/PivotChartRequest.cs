/*
 * Chart request bundling a chart type and title with its array of points.
 */
namespace BrivoVel.Server;

internal sealed record PivotChartRequest(string Type, string Title, PivotChartPoint[] Points);
