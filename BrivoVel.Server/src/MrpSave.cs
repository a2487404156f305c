namespace BrivoVel.Server;


/// <summary>
/// MRP save request (validates context, persists, returns fresh state).
/// </summary>
/// <param name="Scope">Context scope discriminator (default or entry variant).</param>
/// <param name="Id">Entity id (0 for new).</param>
/// <param name="Version">Concurrency version (base-64), may be null on create.</param>
/// <param name="Number">Entity number (client-provided, may be empty).</param>
/// <param name="Date">Order date.</param>
/// <param name="CustomerId">Customer reference.</param>
/// <param name="Description">Description.</param>
/// <param name="Lines">Raw wire lines.</param>
/// <param name="Months">Raw wire months.</param>
/// <param name="Query">Current search state used to scope the response lists.</param>
internal sealed record MrpSave(
	string Scope,
	int Id = 0,
	string? Version = null,
	DateTime? Date = null,
	string Number = "",
	int? CustomerId = null,
	string Description = "",
	MrpLine[]? Lines = null,
	MrpMonth[]? Months = null,
	MrpQuery? Query = null);
