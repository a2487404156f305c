namespace BrivoVel.Server;


/// <summary>
/// MRP parameterless command: zoom / work / unwork (validate -> mutate -> fresh response).
/// </summary>
/// <param name="Scope">Context scope discriminator.</param>
/// <param name="Action">"zoom" | "work" | "unwork".</param>
/// <param name="Id">Entity id.</param>
/// <param name="Version">Concurrency version (base-64), may be null.</param>
/// <param name="Confirm">True when the user has confirmed a soft-block warning being re-sent.</param>
internal sealed record MrpCommand(
	string Scope,
	string Action,
	int Id = 0,
	string? Version = null,
	bool Confirm = false);
