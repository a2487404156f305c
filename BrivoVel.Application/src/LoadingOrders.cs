/*
 * Holds loading-order rules and the records they use: a capped percentage, document-type names,
 * validation of the candidate filter and a per-line volume. An unknown type or an invalid filter
 * throws CardRuleException with status 400.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

public static class LoadingOrders
{
    public const string Program = "19-2-6";
    /// <summary>
    /// Rounds half away from zero and caps at 100. For example, 1 of 3 gives 33.33, which becomes
    /// 33, and 2 of 3 gives 66.67, which becomes 67. A zero or negative count or total gives 0.
    /// </summary>
    public static int Percent(int count, int total) => count <= 0 || total <= 0 ? 0 : Math.Min(100, (int)Math.Round(count * 100m / total, MidpointRounding.AwayFromZero));
    public static string DocumentType(int type) => type switch { 0 => "Fatura", 1 => "İrsaliye", 2 => "Sipariş", 3 => "Bekleyen Sipariş", _ => throw new CardRuleException("Yükleme belge türü geçersiz.", 400) };
    /// <summary>
    /// DocumentType is called only so an unknown type throws. Dates are compared without their
    /// time, so From and To may fall on the same day.
    /// </summary>
    public static void Filter(LoadingCandidateFilter f) { DocumentType(f.Type); if (f.From.Year < 1753 || f.To.Year >= 9999 || f.From.Date > f.To.Date || f.Search is null || f.Search.Length > 1000) throw new CardRuleException("Yüklenecek belge filtresi geçersiz.", 400); }
    /// <summary>
    /// Uses quantity × stored volume / 100 when that is nonzero or the factor is 0. Otherwise it
    /// derives the volume from the dimensions, dividing each by the unit's divider. For example,
    /// quantity 2, 50×40×30 in CM and factor 1 give 2×0.5×0.4×0.3 = 0.12. An unknown unit gives 0.
    /// </summary>
    public static decimal Volume(decimal quantity, decimal volume, decimal height, decimal width, decimal length, string unit, decimal factor)
    { var direct = quantity * volume / 100m; if (direct != 0 || factor == 0) return direct; var divider = unit switch { "CM" => 100m, "MM" => 1000m, "MT" => 1m, _ => 0m }; return divider == 0 ? 0 : quantity * (height / divider) * (width / divider) * (length / divider) / factor; }
}

public sealed record LoadingOrderHeader(int Id, string Version, string Scope, bool Detailed, DateTime Date, string Number, string Department, int DriverId, string Description);
public sealed record LoadingOrderSelection(int DocumentId, int Type, int LineId = 0);
/// <summary>
/// AllowReadingFromString lets numeric members such as Quantity, LineId or CarrierId arrive as JSON
/// strings.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record LoadingOrderCommand(string Scope, string Version, string Action, int[]? Ids = null, LoadingOrderSelection[]? Documents = null, int LineId = 0, decimal Quantity = 0, int CarrierId = 0, int DriverId = 0, System.Collections.Generic.Dictionary<int, string>? Versions = null, decimal PickedQuantity = 0);
public sealed record LoadingCandidateFilter(int Type, DateTime From, DateTime To, bool Detailed = false, string Search = "");
