/*
 * Request records for deleting a pivot layout or importing pivot XML, and a validator that checks
 * a layout against allowed field names, throwing ArgumentException on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record PivotLayoutDelete(int Id, long Revision, string Scope);
internal sealed record PivotXmlImport(string Xml);

internal static class PivotLayoutRules
{
    /// <summary>
    /// Ordinal comparison, so chart names are case-sensitive.
    /// </summary>
    internal static readonly ISet<string> ChartTypes = new HashSet<string>(new[]{"Area3D","Bar","Bar3D","Doughnut","Doughnut3D","FullStackedArea","FullStackedArea3D","FullStackedBar","FullStackedBar3D","FullStackedSplineArea","FullStackedSplineArea3D","Line","Line3D","ManhattanBar","Pie","Pie3D","Point","SideBySideFullStackedBar","SideBySideFullStackedBar3D","SideBySideStackedBar","SideBySideStackedBar3D","Spline","Spline3D","SplineArea","SplineArea3D","StackedArea","StackedArea3D","StackedBar","StackedBar3D","StackedSplineArea","StackedSplineArea3D","StepLine","Area"}, StringComparer.Ordinal);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A field may appear only once across Rows, Columns and Data: with fields {A, B}, Rows [A]
    /// plus Data [A] fails. A null Excluded counts as empty. Caps: 50000 values per filter at 1000
    /// chars each, 10000 collapsed entries at 4000 chars each, and 1,000,000 chars of web-style
    /// JSON.
    /// </summary>
    internal static void Validate(PivotLayout? l, ISet<string> fields)
    { if (l is null || l.Rows is null || l.Columns is null || l.Data is null || l.Filters is null || l.Descending is null || l.Collapsed is null) throw new ArgumentException("Pivot düzeni eksik."); var arr=l.Rows.Concat(l.Columns).Concat(l.Data).ToArray(); if (arr.Length>fields.Count || arr.Distinct(StringComparer.Ordinal).Count()!=arr.Length || arr.Any(f=>!fields.Contains(f)) || l.Filters.Concat(l.Excluded ?? new Dictionary<string,string[]>()).Any(p=>!fields.Contains(p.Key)||p.Value==null||p.Value.Length>50000||p.Value.Any(v=>v==null||v.Length>1000)) || l.Descending.Keys.Any(f=>!fields.Contains(f)) || l.Collapsed.Length>10000 || l.Collapsed.Any(v=>v==null||v.Length>4000) || !ChartTypes.Contains(l.Chart) || JsonSerializer.Serialize(l,Json).Length>1_000_000) throw new ArgumentException("Pivot alanı, sırası veya düzen boyutu geçersiz."); }
}
