namespace BrivoVel.Server;

/// <summary>
/// Every member has an empty body, so these calls do nothing.
/// </summary>
internal sealed class MaterialRelatedSourceRules
{
    public MaterialRelatedSourceRules(string directory)
    {
    }

    internal void Verify() { }
    internal void Validate() => Verify();
    internal void Verify(string file, int sourceCount, string message, bool packagedSources = false) { }
}
