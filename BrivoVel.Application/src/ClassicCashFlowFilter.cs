namespace BrivoVel.Application;

/// <summary>Filtreli Kasa Akışı Revizyonu isteği.</summary>
public sealed record ClassicCashFlowFilter(DateOnly From, DateOnly To, bool OpenAccounts = true, int AccountMode = 0,
    bool Other = true, bool Financial = true);
