/*
 * Request records for saving or deleting a fixed asset document, with header and line fields held
 * as string maps, and optional numbering, line states and copy source.
 */
namespace BrivoVel.Application;

public sealed record FixedAssetLineState(int Id, string Mode);
public sealed record FixedAssetDocumentSave(
    int Id, string Program, string Scope, string Version,
    Dictionary<string,string> Header, Dictionary<string,string>[] Lines,
    string NumberMode = "manual", int NumberTemplateId = 0,
    FixedAssetLineState[]? LineStates = null, int CopySource = 0);
public sealed record FixedAssetDocumentDelete(int Id, string Program, string Scope, string Version);
