using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The remote field lists by packet class and service version ("clsFaturaGeneric:1"), taken from
/// the wire lists PanoramaWire writes; a packet with no list here has no control listing.
/// </summary>
internal static class PanoramaRemoteFields
{
    internal static readonly IReadOnlyDictionary<string, PanoramaRemoteField[]> All = new Dictionary<string, (string Name, string Type)[]>
    {
        ["clsFaturaGeneric:0"] = PanoramaWire.clsFaturaGeneric, ["clsFaturaGeneric:1"] = PanoramaWire.clsFaturaGenericV2, ["clsFaturaGeneric:2"] = PanoramaWire.clsFaturaGenericVK,
        ["clsTahsilatGeneric:0"] = PanoramaWire.clsTahsilatGeneric, ["clsTahsilatGeneric:1"] = PanoramaWire.clsTahsilatGenericV2, ["clsTahsilatGeneric:2"] = PanoramaWire.clsTahsilatGenericVK
    }.ToDictionary(p => p.Key, p => p.Value.Select(f => new PanoramaRemoteField(f.Name, f.Type)).ToArray());
}
