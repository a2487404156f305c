namespace BrivoVel.Application.InvoiceFlow;

/// <summary>Kind of an edge in the invoice flow diagram, named after the two stages it joins.</summary>
public enum FaturaAkisBagTipi
{
    TekliftenSiparis,
    TekliftenIrsaliye,
    TekliftenFatura,
    SiparistenIrsaliye,
    SiparistenFatura,
    IrsaliyedenFatura,
    FaturadanCari,
    FaturadanMuhasebe,
    FaturadanIade,
    KaynakFaturadanIade,
    CaridenOdeme,
    CaridenAcikBakiye
}
