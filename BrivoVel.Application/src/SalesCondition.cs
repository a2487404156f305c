/*
 * Records that carry a sales condition: header fields, material lines with nullable discount
 * slots, and included and excluded customer lists.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// This attribute lets MaterialId, each Discounts entry and Minimum be read from quoted JSON
/// strings such as "12" or "5.5".
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesConditionLine(
	int MaterialId,
	string Code,
	decimal?[] Discounts,
	decimal? Minimum = null);

/// <summary>
/// ExcludedDiscounts is null when it is left out.
/// </summary>
public sealed record SalesConditionCustomer(
	string Code,
	bool[]? ExcludedDiscounts = null);

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesConditionInput(
	int Id,
	string Version,
	string Code,
	string Name,
	DateTime From,
	DateTime To,
	int Application,
	bool Summary,
	int MaterialField,
	string? MaterialValue,
	int CustomerField,
	string? CustomerValue,
	bool AllCustomers,
	decimal?[]? Discounts,
	string? Payment,
	SalesConditionLine[] Lines,
	SalesConditionCustomer[] Customers,
	SalesConditionCustomer[] Excluded);
