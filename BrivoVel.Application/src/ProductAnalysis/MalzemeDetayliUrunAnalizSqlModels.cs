/*
 * Row shapes for query results: an account with id, code and name, and a document line whose
 * CariId refers to that account's CariId.
 */
using System;

namespace BrivoVel.Application.ProductAnalysis
{
    public class MalzemeDetayliUrunAnalizCari
    {
        public int CariId { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
    }

    /// <summary>
    /// Every field except MalzemeId is nullable, so Miktar, Tarih or DovizTuru must be unwrapped
    /// before arithmetic or dictionary lookups. MaterialProductAnalysisData keeps four separate
    /// lists of this same shape.
    /// </summary>
    public class MalzemeDetayliUrunAnalizBelge
    {
        public int MalzemeId { get; set; }
        public short? Turu { get; set; }
        public DateTime? Tarih { get; set; }
        public string No { get; set; }
        public decimal? Miktar { get; set; }
        public decimal? AnaMiktari { get; set; }
        public decimal? BrmFiyati { get; set; }
        public decimal? Net { get; set; }
        public decimal? DovizBirimFiyat { get; set; }
        public decimal? DovizKuru { get; set; }
        public short? DovizTuru { get; set; }
        public decimal? BelgeDovizKuru { get; set; }
        public short? BelgeDovizTuru { get; set; }
        public string AmbarKodu { get; set; }
        public string Brm { get; set; }
        public int? CariId { get; set; }
        public DateTime? Termin { get; set; }
        public decimal? GerceklesenMiktar { get; set; }
        public string BelgeNo { get; set; }
        public string Aciklama { get; set; }
    }
}
