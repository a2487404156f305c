/*
 * Batch of TaxOfficeChange rows paired with one version string.
 */
namespace BrivoVel.Application;

public sealed record TaxOfficeSave(string Version, TaxOfficeChange[] Rows);
