using System;

namespace BrivoVel.Application.AccountingCodes;

public sealed class KasaKarti
{
    public string? Adi { get; set; }
    /// <summary>
    /// ID and Id are separate properties, and nothing keeps them equal.
    /// </summary>
    public int ID { get; set; }
    public int Id { get; set; }
    public string? KasaKodu { get; set; }
    public string? MuhasebeHesapKodu { get; set; }
    public string? MuhasebeKodu { get; set; }
}
