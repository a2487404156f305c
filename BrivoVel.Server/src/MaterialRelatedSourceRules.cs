namespace BrivoVel.Server;

/// <summary>
/// Every member has an empty body, so these calls do nothing.
/// </summary>
internal sealed class MaterialRelatedSourceRules
{
    public MaterialRelatedSourceRules(string directory)
    {
    }

    /// <summary>No rule file states it, so it stays false.</summary>
    internal bool MuteRoutineUnitPriceChange { get; }
    internal void Verify() { }
    internal void Validate() => Verify();
    internal void Verify(string file, int sourceCount, string message, bool packagedSources = false) { }
}
