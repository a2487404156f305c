namespace BrivoVel.Application;


/// <summary>
/// Names one root record, its child records, and the optional parent record
/// whose reference to it ought to be preserved.
/// </summary>
/// <param name="Table">The root table.</param>
/// <param name="Column">The child table's column pointing at the root.</param>
/// <param name="PreserveOrigin">Whether the child's reference to its origin
/// survives transfer.</param>
/// <param name="Parent">The optional parent record.</param>
public sealed record MovementTransferRelation(
    string Table,
    string Column,
    bool PreserveOrigin = false,
    MovementTransferParent? Parent = null);
