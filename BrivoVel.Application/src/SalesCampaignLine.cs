/*
 * Carries one campaign material line; its numeric fields may also be read from JSON strings.
 */
using System.Text.Json.Serialization;
namespace BrivoVel.Application;

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesCampaignLine(int MaterialId,string Code,decimal Quantity,string Unit,int UnitOrder,decimal Multiplier,decimal Price,decimal[] Discounts);
