/*
 * Carries one action on a cash record: identifiers, version, scope, and an optional date and note.
 */
namespace BrivoVel.Server;
internal sealed record CashRecordCommand(
    int Id, int CashId, string Version, string Scope, string Action,
    DateTime? Date = null, string Note = "");
