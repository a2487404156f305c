namespace BrivoVel.Application;

/// <summary>
/// BelgeDetaylari.Turu codes of stock movements: invoices 1-8 (1 alım, 3 toptan satış iade, 6 alım iade, 8 toptan satış),
/// dispatches 11 alım and 18 toptan satış, 25 sarf, 26 üretimden giriş, 90 devir.
/// Fifo has no code in the source; -1 matches no row.
/// </summary>
public enum MaterialEntryType : short
{
    AlisFatura = 1,
    SatisIadeFatura = 3,
    AlisIadeFatura = 6,
    SatisFatura = 8,
    AlisIrsaliye = 11,
    SatisIrsaliye = 18,
    StokSarfiyati = 25,
    Imalat = 26,
    Devir = 90,
    Fifo = -1
}
