namespace BrivoVel.Server;

/// <summary>
/// Module numbers written to dbo.Log.ModuleNo. The construction and property definitions of
/// programs 14-5-x log under module 17, as ConstructionManufacturingStore does.
/// </summary>
internal static class ErpBusinessModules
{
    internal const int Resource = 17;
}
