/*
 * Bundles company name and id, user id and name, and customer access.
 */
namespace BrivoVel.Server;
sealed record BankContext(string Company,int CompanyId,int UserId,string UserName,CustomerAccess Access);
