/*
 * Records carrying quick price requests: saves send scoped options, switches and versioned per-id
 * value changes; calculations send options, margin, target and rows.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record QuickPriceChange(int Id, string Version, Dictionary<string, string> Values);

internal sealed record QuickPriceSave(string Scope, QuickPriceOptions Options, QuickPriceSwitches Switches, QuickPriceChange[] Changes);
internal sealed record QuickPriceCalculation(QuickPriceOptions Options, string Margin, string Target, Dictionary<string, string>[] Rows);
