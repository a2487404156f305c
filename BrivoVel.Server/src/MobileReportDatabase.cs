
/*
 * Record bundling a database name, a company and a CustomerAccess value, compared by value.
 */
namespace BrivoVel.Server;

internal sealed record MobileReportDatabase(
    string Database,
    string Company,
    CustomerAccess Access);
