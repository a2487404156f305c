namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    /// <summary>
    /// Scale defaults to 0 and Nullable defaults to true when they are not given.
    /// </summary>
    internal sealed partial record Column(string Name, string Type, int Length, bool Computed, int Scale = 0, bool Nullable = true);
}
