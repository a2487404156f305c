using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// One movement of a batch, joined by BordroId. When Cek is true, CekSenetId refers to Cekler;
/// otherwise it refers to Senetler.
/// </summary>
public sealed class CekSenetHareketleri
{
    public int? BankaId { get; set; }
    public int? BordroId { get; set; }
    public int? CariId { get; set; }
    public bool? Cek { get; set; }
    public int? CekSenetId { get; set; }
    public short? CekSenetTuru { get; set; }
    /// <summary>
    /// int? here, while the document types use short? for DovizTuru. The projection lets this value
    /// replace the instrument's currency only when it is above 1.
    /// </summary>
    public int? DovizTuru { get; set; }
    public int Id { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public int? MuhasebeHesapId2 { get; set; }
    public bool? Senet { get; set; }
    public short? SonrakiDurumu { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? DovizTutari { get; set; }
    public int? ProjeId { get; set; }
}
