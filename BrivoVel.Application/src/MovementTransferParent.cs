/*
 * Pairs a table name with its Key and ForeignKey column names.
 */
namespace BrivoVel.Application;

public sealed record MovementTransferParent(string Table, string Key, string ForeignKey);
