/*
 * Builds a map from display keys such as Tipi1 or EkAlan3 to the label text stored on the active
 * company's row in dbo.Sirketler. It first lists the table's real columns and keeps only the label
 * columns that exist. It then selects just those columns for the active company id and drops blank
 * values.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Reads the material grid header labels configured for the active company from Sirketler.
/// </summary>
/// <param name="menu">Provides the configured system database.</param>
/// <param name="settings">Supplies query timeout settings.</param>
internal sealed class SqlMaterialPresentationReader(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task<Dictionary<string, string>> Labels(CancellationToken ct)
    {
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var columns = await SqlRowReader.Read(
            c, null, "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Sirketler')",
            settings.CommandTimeoutSeconds, ct);
        var available = columns.Select(r => Convert.ToString(r["name"])!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Five indexes give ten candidate pairs; for i=2, column MalzemeTip2Adi maps to key Tipi2
        // and MalzemeEkAlanAdi2 maps to EkAlan2.
        var keys = Enumerable.Range(1, 5).SelectMany(i =>
            new[]
            {
                ($"MalzemeTip{i}Adi", $"Tipi{i}"),
                ($"MalzemeEkAlanAdi{i}", $"EkAlan{i}")
            }).Where(x => available.Contains(x.Item1)).ToArray();
        // With no label column present, the second query would have an empty select list, so an
        // empty map is returned instead.
        if (keys.Length == 0)
            return [];
        var rows = await SqlRowReader.Read(c, null,
            "SELECT " + string.Join(',', keys.Select(k => "[" + k.Item1 + "]")) +
            " FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifSirket.Id));
        // Zero rows, or more than one, for the active company id is treated as an access denial.
        if (rows.Count != 1)
            throw new ErpAccessDeniedException();
        return keys.Where(k => !string.IsNullOrWhiteSpace(Convert.ToString(rows[0][k.Item1])))
            .ToDictionary(k => k.Item2, k => Convert.ToString(rows[0][k.Item1])!);
    }
}
