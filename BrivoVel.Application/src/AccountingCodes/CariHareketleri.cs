using System;

namespace BrivoVel.Application.AccountingCodes;

public sealed class CariHareketleri
{
    public int? CariId { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizTutar { get; set; }
    public int? HareketBelgeId { get; set; }
    public short? HareketModul { get; set; }
    public int? KrediKartId { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public int? MuhasebeHesapId2 { get; set; }
    public int? ProjeId { get; set; }
    public short? Turu { get; set; }
    public decimal? Tutar { get; set; }
    public int ID { get; set; }
    public decimal? Alacak { get; set; }
    public decimal? Borc { get; set; }
    public int? IslemFisiMuhasebeHesapId { get; set; }
    /// <summary>
    /// PosId is a plain int while the other reference ids are int?. An unset PosId reads as 0 and
    /// cannot be told apart from an explicit 0.
    /// </summary>
    public int PosId { get; set; }
    public string? Aciklama { get; set; }
}
