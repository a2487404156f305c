/*
 * Immutable record that groups company, user, department, module and operation.
 */
namespace BrivoVel.Server;

internal sealed record ErpNumberScope(
    string Company,
    int UserId,
    string Department,
    int Module,
    int Operation);
