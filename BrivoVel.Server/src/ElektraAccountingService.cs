/*
 * Holds records for a time-limited ticket and the option set used for accounting transfers.
 */
namespace BrivoVel.Server;

internal sealed record ElektraTicket(string Input, string State, DateTime Expires);
internal sealed record ElektraOptions(string Department, int WarehouseId, int MaterialId, bool SpecialCodeMatch = false, bool CreateCustomers = false, string AccountingCode = "", bool ExtraTax = false, string ExtraTaxCode = "");
