namespace BrivoVel.Server;

/// <summary>
/// The { id, number } pair of a posted voucher.
/// </summary>
internal sealed record PostedVoucherNumber<T1, T2>(T1 id, T2 number);
