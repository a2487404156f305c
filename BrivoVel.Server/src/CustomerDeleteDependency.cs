/*
 * Describes a table and its columns to check before deleting a customer.
 */
namespace BrivoVel.Server;

internal sealed record CustomerDeleteDependency(string Label,string Table,string[] Columns);
