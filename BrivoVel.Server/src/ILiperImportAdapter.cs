namespace BrivoVel.Server;

/// <summary>
/// Scope and Version may be omitted; Confirmed stays false unless the caller sets it.
/// </summary>
internal sealed record LiperImportCommand(string Text, string? Scope = null, string? Version = null, bool Confirmed = false);

internal sealed record LiperImportRow(int Number, string PersonnelCode, string PersonnelName, DateTime? Date, string Time, bool Exit, string Status);

internal sealed record LiperImportResult(string Scope, string Version, IReadOnlyList<LiperImportRow> Rows, int Added, int Updated, int Skipped, string Message);
