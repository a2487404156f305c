namespace BrivoVel.Application;

/// <summary>Accounting period represented by one e-ledger file.</summary>
public sealed record LedgerPeriod(int Year, int Month, string Number, string JournalNumber, string GeneralNumber, DateOnly From, DateOnly To);
