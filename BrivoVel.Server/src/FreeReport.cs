/*
 * Positional records that bundle the values for opening, saving, uploading, changing, running or
 * importing a free report, with FreeReportDraft shared by the change and run records.
 */
using ExcelDataReader;

namespace BrivoVel.Server;

internal sealed record FreeReportRuntimeOpen(string Scope, int Id, bool Editable,
    Dictionary<string, string>? Values = null);

internal sealed record FreeReportRuntimeSave(Guid SessionId);

internal sealed record FreeReportRuntimeUpload(Guid SessionId, byte[] Content);

/// <summary>
/// All members after Name and Description default to null, so a draft may carry only those two.
/// </summary>
internal sealed record FreeReportDraft(string Name, string Description,
    string? Sql = null, ExcelFunctionParameter[]? Parameters = null, int? QueryId = null,
    int? Type = null, string? Folder = null, byte[]? Icon = null);

internal sealed record FreeReportChange(string Scope, int Id, string Version, FreeReportDraft Draft,
    int CopyFrom = 0, string? CopyVersion = null);

internal sealed record FreeReportRun(string Scope, int Id, FreeReportDraft? Draft = null,
    Dictionary<string, string>? Values = null);

internal sealed record FreeReportImport(string Scope, string Xml);
