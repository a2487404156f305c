/*
 * Immutable records describing database tables, columns, keys, design entries and foreign keys.
 * They carry data only, apart from one computed label.
 */
namespace BrivoVel.Server;

internal sealed record InstallColumn(
    string Name,
    string SqlType,
    bool Nullable,
    bool Identity);

internal sealed record InstallTable(
    string Name,
    InstallColumn[] Columns,
    string[] Keys);

internal sealed record InstallDesign(
    string Name,
    int Module,
    int Kind,
    string File,
    string? Reason = null)
{
    /// <summary>
    /// Example: Name "A" with Reason "B" gives "A — B", while a null, empty or whitespace Reason
    /// gives just "A".
    /// </summary>
    internal string MissingLabel =>
        string.IsNullOrWhiteSpace(Reason)
            ? Name
            : Name + " — " + Reason;
}

internal sealed record InstallForeignKey(
    string Name,
    string Parent,
    string Table,
    string[] Columns,
    string[] ParentColumns,
    bool Cascade);
