using System;

namespace BrivoVel.Application.AccountingCodes;

public sealed class Dovizturleri
{
    /// <summary>
    /// DovizTuru is a non-nullable short, so an unset value reads as 0 and looks the same as a real
    /// 0.
    /// </summary>
    public short DovizTuru { get; set; }
    public int? DovizTuruId { get; set; }
    public int Id { get; set; }
    public string? MerkezBankasıKodu { get; set; }
}
