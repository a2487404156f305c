/*
 * Chart point holding a decimal value placed by series name and argument label.
 */
namespace BrivoVel.Server;

internal sealed record PivotChartPoint(string Series, string Argument, decimal Value);
