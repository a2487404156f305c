namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UretimKaliteKontrolKriterleri as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UretimKaliteKontrolKriterleri
{
}
