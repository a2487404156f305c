/*
 * Computes area, volume and weight of a material from optional dimensions, summing separate
 * contributions from flat sheet, roll and round cross-section, then applying piece count, scrap
 * percentage and density. Missing inputs count as zero except piece count, which defaults to one.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// Numeric fields may arrive as JSON strings.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed class DimInputs
{
    public decimal? OlcuL { get; set; }
    public decimal? OlcuW { get; set; }
    public decimal? OlcuTh { get; set; }
    public decimal? OlcuOuthDim { get; set; }
    public decimal? OlcuIInnDim { get; set; }
    public decimal? OlcuRoll { get; set; }
    public decimal? OlcuPiech { get; set; }
    public decimal? OlcuCuttToler { get; set; }
    public decimal? OlcuScrapRate { get; set; }
}

public sealed class CalcOutputs
{
    public decimal CalcM2 { get; set; }
    public decimal CalcM3 { get; set; }
    public decimal CalcKG { get; set; }
}

public static class OlcuHesaplayici
{
    const decimal ONE_MILLION = 1000000m;
    const decimal ONE_BILLION = 1000000000m;

    private static decimal Nz(decimal? v, decimal d = 0m) => v ?? d;

    /// <summary>
    /// For L 1000, W 500, th 2, three pieces and 10 percent scrap: m2 = 0.5×3×1.1 = 1.65, m3 =
    /// 0.001×3×1.1 = 0.0033, and density 7850 gives 25.905, rounded to 25.91.
    /// </summary>
    public static CalcOutputs Compute(DimInputs x, decimal densityKgPerM3, int KesimToleransTipi)
    {
        var Piech = Nz(x.OlcuPiech, 1m);
        var ScrapRateK = 1m + (Nz(x.OlcuScrapRate, 0m) / 100m);
        var CuttToler = Nz(x.OlcuCuttToler, 0m);

        // Tolerance type 0 adds nothing, 3 adds to both length and width, and any other value adds
        // to length only.
        var L = MaxZero(Nz(x.OlcuL) + (KesimToleransTipi == 0 ? 0m : CuttToler));
        var W = MaxZero(Nz(x.OlcuW) + (KesimToleransTipi == 3 ? CuttToler : 0m));
        var thIn = Nz(x.OlcuTh);
        var outthDimIn = Nz(x.OlcuOuthDim);
        var innerDimIn = Nz(x.OlcuIInnDim);

        // An absent inner size is derived from outer minus twice the thickness, e.g. 50 and 5 give
        // 40.
        if (innerDimIn <= 0m && outthDimIn > 0m && thIn > 0m && (outthDimIn - (2m * thIn)) > 0m)
            innerDimIn = outthDimIn - (2m * thIn);

        var RollD = Nz(x.OlcuRoll);

        decimal m2 = 0m, m3 = 0m;

        if (L > 0 && W > 0)
        {
            var m2Add = (L * W) / ONE_MILLION;
            m2 += (m2Add * Piech);

            if (thIn > 0)
            {
                var m3Add = (L * W * thIn) / ONE_BILLION;
                m3 += (m3Add * Piech);
            }
        }

        // Roll length is not divided by 1000, so it is used against width in millimetres converted
        // to metres; this area adds to any sheet area.
        if (RollD > 0 && W > 0)
        {
            var len = RollD * (W / 1000m);
            m2 += (len * Piech);

            if (thIn > 0)
            {
                var m3Add = (len * (thIn / 1000m));
                m3 += (m3Add * Piech);
            }
        }

        if (L > 0 && outthDimIn > 0)
        {
            // Annulus area in square millimetres; outer 50 and inner 40 give about 706.86, so a
            // length of 1000 adds about 0.000707 m3.
            var areaPerUnit = (3.14159265358979m) * ((outthDimIn * outthDimIn) - (innerDimIn * innerDimIn)) / 4m;

            if (areaPerUnit <= 0 && innerDimIn <= 0)
                areaPerUnit = (3.14159265358979m) * (outthDimIn * outthDimIn) / 4m;

            // An inner size at or above the outer size leaves no positive area, so no volume is
            // added.
            if (areaPerUnit > 0)
            {
                var m3Add = (areaPerUnit * L) / ONE_BILLION;
                m3 += (m3Add * Piech);
            }
        }

        // Scrap is applied after all contributions, so weight includes it too.
        m2 *= ScrapRateK;
        m3 *= ScrapRateK;
        var kgVal = (m3) * densityKgPerM3;

        return new CalcOutputs
        {
            CalcM2 = Math.Round(m2, 4, MidpointRounding.AwayFromZero),
            CalcM3 = Math.Round(m3, 6, MidpointRounding.AwayFromZero),
            CalcKG = Math.Round(kgVal, 2, MidpointRounding.AwayFromZero),
        };
    }

    private static decimal MaxZero(decimal x) => x < 0m ? 0m : x;
}
