namespace BrivoVel.Application;

/// <summary>
/// A CSV export's bytes with the journal and line ranges it covers.
/// </summary>
public sealed record LedgerCsv(
    byte[] Bytes,
    int FirstJournal,
    int LastJournal,
    int FirstLine,
    int LastLine);
