/*
 * Carries a cash document's identifiers, scope, date and department together.
 */
namespace BrivoVel.Server;
internal sealed record CashDocumentDateInput(int CashId,int Id,string Scope,DateTime Date,string Department);
