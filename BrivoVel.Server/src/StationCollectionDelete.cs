namespace BrivoVel.Server;

/// <summary>
/// Represents a request to delete a specific row from a collection.
/// </summary>
/// <param name="Id">The identifier of the collection the row is deleted from</param>
/// <param name="RowId">The unique identifier of the row to delete</param>
/// <param name="Expense">Whether the entity is an expense (true) or revenue (false)</param>
/// <param name="Scope">The scope of the deletion</param>
/// <param name="Version">The version of the row</param>
/// <param name="Confirmed">Whether the user has confirmed the deletion</param>
internal sealed record StationCollectionDelete(int Id, int RowId, bool Expense, string Scope, string Version, bool Confirmed = false);
