namespace BrivoVel.Application;

/// <summary>
/// Fatura kalemi ek vergisi (stopaj) yansıtması (Scalafatu.f95 SetCalemVergi,
/// Belge_Detaylari.Ek_Vergi_*).
/// </summary>
public sealed record InvoiceExtraTax(
    string Code,
    decimal Rate,
    decimal Amount = 0m,
    decimal VatRate = 0m,
    bool Stopaj = false);
