namespace BrivoVel.Application.InvoiceFlow;

/// <summary>Payment state of the invoice: no payment, open, partly closed or closed.</summary>
public enum FaturaAkisOdemeDurumu { Yok, Acik, Parcali, Kapandi }
