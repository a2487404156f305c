/*
 * Validates a balance report request and turns a computed result of three DataTables into report
 * snapshots. Snapshot converts the result tables, and PrintSnapshot then appends a combined print
 * table built from the snapshot's first two tables. Three small property classes hold two flags,
 * four decimal values and the three result tables.
 */
using System.Data;
using System.Globalization;
using System.Text.Json.Serialization;

namespace BrivoVel.Application.PreAccounting;

/// <summary>
/// The four rate fields also accept JSON strings holding numbers, and Validate allows Hidden only
/// from 0 to 2.
/// </summary>
public sealed record BalanceRequest(
    DateOnly Date, int Hidden = 0, bool Stock = true,
    bool FixedAssets = true, bool Usd = false, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal UsdRate = 0, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal EurRate = 0,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal GbpRate = 0, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal SarRate = 0);

public static class PreAccountingBalanceRules
{
    public const string Program = "4-3-32";

    /// <summary>
    /// Rounds to four decimals with midpoints going away from zero, so 32.12345 becomes 32.1235.
    /// </summary>
    public static decimal InitialQuote(decimal rate) =>
        decimal.Round(rate, 4, MidpointRounding.AwayFromZero);

    public static ReportDataSnapshot PrintSnapshot(ReportDataSnapshot snapshot,
        string company)
    {
        // Only the first table's columns are listed, so rows of the second table are expected to
        // share them. Tables[0] throws if the snapshot has no tables.
        var columns = new[] {
                new ReportDataColumn("BolumSira", "int"),
                new ReportDataColumn("Bolum", "string"),
                new ReportDataColumn("SirketUnvani", "string")}
            .Concat(snapshot.Tables[0].Columns).ToArray();
        // First-table rows get section 1 and second-table rows get section 2, and any further
        // tables are skipped. Each row is copied into a new dictionary, so the source rows are
        // left unchanged.
        var statements = snapshot.Tables.Take(2).SelectMany((t, i) =>
            t.Rows.Select(r => new Dictionary<string, object?>(r)
            {
                ["BolumSira"] = i + 1,
                ["Bolum"] = i == 0
                    ? "AKTİF (Alacaklar / Varlıklar)"
                    : "PASİF (Borçlar / Yabancı Kaynaklar)",
                ["SirketUnvani"] = company
            })).ToArray();
        // The existing tables are kept, and the combined table is appended last as the new data
        // member.
        return snapshot with
        {
            DataMember = "OnMuhasebeBilanco",
            ReportClass = "XtraReportOnMuhasebeBilanco",
            Tables = snapshot.Tables.Append(new ReportDataTable("OnMuhasebeBilanco",
                columns, statements)).ToArray()
        };
    }
    public static void Validate(BalanceRequest r)
    {
        // Rejects years before 1753, the maximum date, and a Hidden value outside 0 to 2. Zero
        // rates pass.
        if (r.Date.Year < 1753 || r.Date == DateOnly.MaxValue ||
            r.Hidden is < 0 or > 2) throw new ArgumentException(
            "Bilanço tarihi veya belge filtresi geçersiz.");
        if (new[] { r.UsdRate, r.EurRate, r.GbpRate, r.SarRate }.Any(v => v < 0))
            throw new ArgumentException("Döviz kuru negatif olamaz.");
    }

    /// <summary>
    /// Decimals become invariant-culture strings, so 1234.5 gives "1234.5", and DBNull becomes
    /// null. Column types other than decimal and int are labelled "string" but keep their raw
    /// values.
    /// </summary>
    public static ReportDataSnapshot Snapshot(OnMuhasebeBilancoSonuc result) =>
        new("NewDataSet", "AlacaklarOzet", "XtraReportBosSerbestRapor",
            [.. new[] { result.AlacaklarOzet, result.BorclarOzet,
                result.DovizDetay }.Select(t =>
        new ReportDataTable(t.TableName, t.Columns.Cast<DataColumn>().Select(c =>
            new ReportDataColumn(c.ColumnName, c.DataType == typeof(decimal) ? "decimal" : c.DataType == typeof(int) ? "int" : "string")).ToArray(),
            [.. t.Rows.Cast<DataRow>().Select(r => t.Columns.Cast<DataColumn>()
                .ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null :
                c.DataType == typeof(decimal) ? ((decimal)r[c])
                .ToString(CultureInfo.InvariantCulture) : r[c]))])) ]);
}

public class OnMuhasebeBilancoSecenekler
{
    public bool StoklarDahil { get; set; } = true;
    public bool DemirbasDahil { get; set; } = true;
}
public class OnMuhasebeBilancoKurlar
{
    public decimal UsdKur { get; set; }
    public decimal EurKur { get; set; }
    public decimal GbpKur { get; set; }
    public decimal SarKur { get; set; }
}

public class OnMuhasebeBilancoSonuc
{
    /// <summary>
    /// These tables must be set before Snapshot reads them.
    /// </summary>
    public System.Data.DataTable AlacaklarOzet { get; set; } = null!;
    public System.Data.DataTable BorclarOzet { get; set; } = null!;
    public System.Data.DataTable DovizDetay { get; set; } = null!;
}
