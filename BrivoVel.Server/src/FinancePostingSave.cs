/*
 * Request body for the Invoice, Bank, Customer and CompanyCard posting POST routes.
 */
namespace BrivoVel.Server;

internal sealed record FinancePostingSave(string Scope, string Version);
