namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UretimPlanlama as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UretimPlanlama
{
}
