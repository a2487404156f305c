/*
 * Holds static lookup data for the fixed asset service: a table from dotted codes to form names, a
 * set of pivot field names, a record bundling column, field and standard data, and a helper that
 * renders a decimal JSON property as culture-independent text.
 */
using ExcelDataReader;
using System.Text.Json;
using System.Globalization;
using System.Linq.Expressions;
using System.IO.Compression;
using System.Reflection;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;

namespace BrivoVel.Server;

internal sealed partial class FixedAssetService
{
    /// <summary>
    /// Several codes share a form, such as 12-2-1 and 12-2-2, and 12-3-1 through 12-3-3.
    /// </summary>
    internal static readonly Dictionary<string, string> Forms = new()
    {
        ["12-1-2"] = "FormDemirbaslar",
        ["12-1-3"] = "FormFaydaliOmurKodlari",
        ["12-2-1"] = "FormDemirbasAlimSatimFisleri",
        ["12-2-2"] = "FormDemirbasAlimSatimFisleri",
        ["12-2-3"] = "FormDemirbasZimmetleri",
        ["12-2-4"] = "FormDemirbasAmortismanOlustur",
        ["12-2-5"] = "FormDemirBasAmortismanTablosu",
        ["12-2-6"] = "FormDemirBasYenidenDegerleme",
        ["12-2-7"] = "FormDemirBasYenidenDegerlemeTablosu",
        ["12-3-1"] = "FormRaporFiltreDemirbasYeni",
        ["12-3-2"] = "FormRaporFiltreDemirbasYeni",
        ["12-3-3"] = "FormRaporFiltreDemirbasYeni",
        ["12-3-4"] = "FormDemirbasAmortismanRaporuYeniGuncel",
    };

    /// <summary>
    /// The default comparer is ordinal and case-sensitive, so "DemirBasKategori" matches only with
    /// that exact casing.
    /// </summary>
    internal static readonly HashSet<string> PivotFields = new()
    {
        "TurAdi",
        "DemirbasKodu",
        "DemirbasAdi",
        "Yil",
        "Ay",
        "Tutar",
        "BirikmisAmortisman",
        "KalanTutar",
        "ProjeKodu",
        "ProjeAdi",
        "DemirBasKategori",
        "DemirBasGrup",
        "DemirBasAlimFiyat",
        "DemirBasStok",
        "Hesaplayan",
        "HesaplamaYontemi",
        "Oran"
    };

    /// <summary>
    /// Record equality compares the dictionary and arrays by reference, not by contents.
    /// </summary>
    internal sealed record Catalog(
        Dictionary<string, JsonElement[]> Columns,
        ErpField[] Fields,
        FixedAssetLifeStandard[] Standards);

    internal static string DecimalOrZero(JsonElement row, string field)
    {
        // A JSON null gives "0", and 1234.5 gives "1234.5" under any current culture; a missing
        // property or a non-numeric value throws.
        return row.GetProperty(field).ValueKind != JsonValueKind.Null
            ? row.GetProperty(field).GetDecimal().ToString(CultureInfo.InvariantCulture)
            : "0";
    }
}
