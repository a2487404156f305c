namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    internal sealed partial record Column(string Name, string Type, int Length, bool Computed, int Scale, bool Nullable);
}
