namespace BrivoVel.Server;

/// <summary>
/// Module numbers written to dbo.Log.ModuleNo by name: stock records log under module 1, as the
/// material card and material voucher logs do.
/// </summary>
internal static class ErpBusinessLogCategory
{
    internal const int Stok = 1;
}
