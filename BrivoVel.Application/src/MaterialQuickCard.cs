/*
 * Request records for quick-saving numbered material rows of field values, each with an optional
 * image.
 */
namespace BrivoVel.Application;

public sealed record MaterialQuickRow(int Row, Dictionary<string, string> Values, string Image = null);

public sealed record MaterialQuickSave(string Scope, int SourceId, string SourceVersion, MaterialQuickRow[] Rows);
