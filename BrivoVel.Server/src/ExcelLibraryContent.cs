namespace BrivoVel.Server;

/// <summary>
/// One saved workbook of the Excel report library: its list entry, the file bytes, and the
/// table output saved with it (null when none was saved).
/// </summary>
internal sealed record ExcelLibraryContent(ExcelLibraryItem Item,byte[] Bytes,byte[]? Tables);
