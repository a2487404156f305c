namespace BrivoVel.Server;

/// <summary>
/// A layout taken as the source of an advanced layout action: its name, design bytes, the direct
/// copy and standard flags and its copy count.
/// </summary>
internal sealed record ReportLayoutSource(string Name, byte[] Bytes, bool DirectCopy, bool Standard, int Copies);
