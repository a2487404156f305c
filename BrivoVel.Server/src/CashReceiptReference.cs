/*
 * Identifies a cash receipt by module, type, document and cash ids.
 */
namespace BrivoVel.Server;

internal sealed record CashReceiptReference(int Module, int Type, int DocumentId, int[] CashIds);
