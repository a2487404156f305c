/*
 * Immutable records that carry data for previewing and transferring accounting vouchers to a
 * target, and for saving or deleting account plan entries.
 */
namespace BrivoVel.Server;

internal sealed record SourcePostingPreview(int Id, string Number, string Version);
/// <summary>
/// Only Ids and TargetId must be given; Version and Scope default to null and Confirmed to false.
/// </summary>
internal sealed record AccountingVoucherTransfer(int[] Ids, int TargetId, string Version = null, string Scope = null, bool Confirmed = false);
internal sealed record AccountingTransferTarget(int Id, string Name, string Database, AccountingVoucherContext Context, bool CreateAccounts);

/// <summary>
/// Lets Id, Type, Operation and Vat deserialize from quoted JSON values such as "12" as well as
/// from plain numbers.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
internal sealed record AccountPlanSave(int Id, string Version, string Scope, string Code, string Name, string Description, string EnglishName, string Category, string SpecialCode, int Type, int Operation, bool Active, bool NonMonetary, bool ExcludeBalance, string InflationAccount, decimal Vat);
internal sealed record AccountPlanDelete(int Id, string Version, string Scope);
