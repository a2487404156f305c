namespace BrivoVel.Application.InvoiceFlow;

/// <summary>Stage of a node in the invoice flow diagram.</summary>
public enum FaturaAkisAsama
{
    Teklif,
    Siparis,
    Irsaliye,
    IrsaliyeFatura = Irsaliye,
    Fatura,
    BelgeFatura = Fatura,
    KaynakFatura,
    Iade,
    CariHareket,
    Odeme,
    Muhasebe
}
