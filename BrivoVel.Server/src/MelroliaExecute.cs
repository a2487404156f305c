namespace BrivoVel.Server;

/// <summary>Melrolia aktarımını yürütme isteği.</summary>
/// <param name="Ticket">Aktarılacak işin bileti.</param>
internal sealed record MelroliaExecute(string Ticket, bool Confirmed = false);
