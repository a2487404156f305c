namespace BrivoVel.Server;

/// <summary>
/// Pairs a material id with a warehouse; as a record, equality compares both.
/// </summary>
internal sealed record DocumentLineStockKey(int MaterialId, string Warehouse);
