/*
 * Plain property bags for online surveys: a template with its question count, a question with its
 * answer type and rating bounds, one recorded answer for a call, and a contact to be called.
 * OnlineAnketSema fills, checks and converts the question and answer types.
 */
using System;

namespace BrivoVel.Server.Online
{
    public sealed class OnlineAnketSablonDto
    {
        public int Id { get; set; }
        public string FirmaNo { get; set; }
        public string Adi { get; set; }
        public string Aciklama { get; set; }
        public bool Aktif { get; set; }
        public DateTime OlusturmaTarihi { get; set; }
        public string Olusturan { get; set; }
        /// <summary>
        /// A stored count; nothing here derives it from the questions.
        /// </summary>
        public int SoruSayisi { get; set; }
    }

    public sealed class OnlineAnketSoruDto
    {
        public int Id { get; set; }
        public int SablonId { get; set; }
        /// <summary>Cevaplarda ve APİ gönderiminde anahtar (ör. tanisiyor_mu).</summary>
        public string SoruKodu { get; set; }
        public string SoruMetni { get; set; }
        /// <summary>Rating | Text | YesNo</summary>
        public string CevapTipi { get; set; }
        /// <summary>
        /// Only meaningful for Rating questions; OnlineAnketSema.SorulariNormalizeEt defaults them
        /// to 1 and 5 and sets them to null for other types.
        /// </summary>
        public int? MinDeger { get; set; }
        public int? MaxDeger { get; set; }
        /// <summary>
        /// Assigned by SorulariNormalizeEt as a 1-based position, counting only questions that have
        /// text.
        /// </summary>
        public int Sira { get; set; }
    }

    public sealed class OnlineAnketCevapDto
    {
        public int Id { get; set; }
        public int AramaId { get; set; }
        public string SoruKodu { get; set; }
        public string SoruMetni { get; set; }
        public string CevapTipi { get; set; }
        /// <summary>
        /// Only the field that matches CevapTipi is expected to hold a value; the others stay
        /// empty.
        /// </summary>
        public string MetinCevap { get; set; }
        public int? Puan { get; set; }
        public bool? EvetHayir { get; set; }
        public bool Cevaplandi { get; set; }
        /// <summary>
        /// OnlineAnketSema.CevapYaziOlustur builds this display text from Cevaplandi, CevapTipi and
        /// the value fields.
        /// </summary>
        public string CevapYazi { get; set; }
    }

    public sealed class OnlineAnketHedefDto
    {
        public int CariId { get; set; }
        public int RehberId { get; set; }
        public string Kaynak { get; set; }
        public string CariKodu { get; set; }
        public string CariAdi { get; set; }
        public string KisiAdi { get; set; }
        public string CepTel { get; set; }
        public string Tel1 { get; set; }
        public string Ilgili { get; set; }
        public string Email { get; set; }
    }
}
