namespace BrivoVel.Server;

/// <summary>Answer of a save or command: the key of the record, { "id": ... }.</summary>
internal sealed record KeyOut<T>(T Id);
