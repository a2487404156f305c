namespace BrivoVel.Application;

/// <summary>
/// Kind of a Pelbetra collection. The value is written as TURKOD of ST_TABLO_TAHSILATDETAY
/// (1 nakit, 2 kredi kartı, 3 çek, 4 senet, as the other collection imports write it).
/// </summary>
public enum PelbetraTahsilatTur
{
    Nakit = 1,
    Kart = 2,
    KrediKarti = Kart,
    Cek = 3,
    Senet = 4,
    KarsiliksizSenet = Senet
}
