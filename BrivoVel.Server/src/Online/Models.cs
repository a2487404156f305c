/*
 * Plain property classes for online survey calls, online current-account reconciliation records
 * and the reconciliation settings, with no serialization attributes and no behaviour. Nullable
 * value types mark values that may be unset. The non-nullable ones default to 0 or
 * DateTime.MinValue when never assigned. Call fields such as AramaQueryGuid, YzDurumu and
 * AramaTranskript appear on both record classes as strings, next to the Arama settings, and
 * nothing here converts them to or from the Guid-typed wire models.
 */
using System;

namespace BrivoVel.Server.Online
{
    /// <summary>
    /// Online anket arama kaydi.
    /// </summary>
    public class OnlineAnketArama
    {
        /// <summary>
        /// Non-nullable, so a new instance holds 0 until assigned.
        /// </summary>
        public int Id { get; set; }
        public string FirmaNo { get; set; }
        public int? SablonId { get; set; }
        public string AnketAdi { get; set; }
        public int? CariId { get; set; }
        public string CariKodu { get; set; }
        public string CariAdi { get; set; }
        public string Telefon { get; set; }
        public string ExternalReference { get; set; }
        /// <summary>
        /// Stored as a string, unlike the Guid-typed queryGuid on the wire models, so any text is
        /// accepted and parsing is up to whoever reads it.
        /// </summary>
        public string AramaQueryGuid { get; set; }
        public string YzDurumu { get; set; }
        public string TaskStatus { get; set; }
        public string DetailResult { get; set; }
        /// <summary>
        /// Nullable here, whereas the wire models use a non-nullable int.
        /// </summary>
        public int? AttemptCount { get; set; }
        public DateTime? GonderimZamani { get; set; }
        public DateTime? SonucZamani { get; set; }
        /// <summary>
        /// A single string, while the wire transcript is a list of segments. Nothing in this class
        /// joins them.
        /// </summary>
        public string AramaTranskript { get; set; }
        /// <summary>
        /// Kept as a raw string, and nothing here parses it.
        /// </summary>
        public string SorularJson { get; set; }
        /// <summary>
        /// Non-nullable DateTime, so an unassigned value is DateTime.MinValue.
        /// </summary>
        public DateTime OlusturmaTarihi { get; set; }
        public string Olusturan { get; set; }
    }

    /// <summary>
    /// Online cari hesap mutabakati kaydi.
    /// </summary>
    public class OnlineCariHesapMutabakati
    {
        public int Id { get; set; }
        public DateTime? MutabakatTarihi { get; set; }
        public DateTime? GonderimZamani { get; set; }
        public DateTime? LinkTiklamaZamani { get; set; }
        public bool? LinkTiklandi { get; set; }
        /// <summary>
        /// Nullable, so a record with no decision can hold null. The numeric codes are not defined
        /// here.
        /// </summary>
        public short? OnayRedDurum { get; set; }
        public DateTime? OnayRedZamani { get; set; }
        public string OnayRedAciklamasi { get; set; }
        /// <summary>
        /// File contents are held as byte arrays paired with name and type strings. The same triple
        /// repeats for Extre and for MutabakatDosyaOnayli.
        /// </summary>
        public byte[] MutabakatDosya { get; set; }
        public string MutabakatDosyaAdi { get; set; }
        public string MutabakatDosyaTuru { get; set; }
        public string CariKodu { get; set; }
        public string CariAdi { get; set; }
        public string VergiNo { get; set; }
        public string Email { get; set; }
        public byte[] ExtreDosya { get; set; }
        public string ExtreDosyaAdi { get; set; }
        public string ExtreDosyaTuru { get; set; }
        public string MutabakatMailKey { get; set; }
        public DateTime? SonYanitlamaZamani { get; set; }
        public bool? Kilitlendi { get; set; }
        public string ErisimIp { get; set; }
        public string ErisimUser { get; set; }
        public string ErisimHost { get; set; }
        /// <summary>
        /// MutabakatBakiye, GuncelBakiye and GuncelBakiyeDovizli are independent nullable decimals,
        /// and no relation between them is enforced.
        /// </summary>
        public decimal? MutabakatBakiye { get; set; }
        public string FirmaNo { get; set; }
        public string MailHatasi { get; set; }
        public bool? ExtreGorebilsin { get; set; }
        public string EmailAciklama { get; set; }
        public bool? MailIleMutabakatIste { get; set; }
        public string CariAdres { get; set; }
        public string VergiDairesi { get; set; }
        public decimal? GuncelBakiye { get; set; }
        public DateTime? BakiyeGuncellemeZamani { get; set; }
        public bool? KontrolYapildi { get; set; }
        public byte[] MutabakatDosyaOnayli { get; set; }
        public string MutabakatDosyaAdiOnayli { get; set; }
        public string MutabakatDosyaTuruOnayli { get; set; }
        public string Tel { get; set; }
        public bool? WebeGonderildi { get; set; }
        public string WebGlobalId { get; set; }
        public bool? MutabakatDosyaZorunlu { get; set; }
        public bool? MutabikDegilseExtreZorunlu { get; set; }
        /// <summary>
        /// Nullable counter, so null and 0 are distinct states.
        /// </summary>
        public int? MailgonderimSayisi { get; set; }
        public decimal? GuncelBakiyeDovizli { get; set; }
        public string GuncelBakiyeDovizTuru { get; set; }
        public string MutabakatGonderimTuru { get; set; }
        public string MutabakatTelNo { get; set; }
        /// <summary>
        /// Same call fields as OnlineAnketArama, also stored as strings.
        /// </summary>
        public string YzDurumu { get; set; }
        public string AramaQueryGuid { get; set; }
        public string AramaTranskript { get; set; }
    }

    /// <summary>
    /// Online mutabakat parametreleri.
    /// </summary>
    public class OnlineMutabakatParametreleri
    {
        public int Id { get; set; }
        public string MailAdresi { get; set; }
        /// <summary>
        /// MailPort is a string, so numeric parsing happens wherever it is used.
        /// </summary>
        public string MailPort { get; set; }
        public string MailKullaniciAdi { get; set; }
        public string MailParola { get; set; }
        public string FirmaUnvani { get; set; }
        public string MutabakatAdresi { get; set; }
        public string MailServer { get; set; }
        public string MailYaziAna { get; set; }
        public string MailYaziButce { get; set; }
        public string WebYaziButceUst { get; set; }
        public string WebYaziButceAlt { get; set; }
        public string MailYaziAnaBaBs { get; set; }
        /// <summary>
        /// Nullable bools let null differ from false, and the effective default is chosen by the
        /// reader.
        /// </summary>
        public bool? MailSsl { get; set; }
        public bool? UseDefaultCreadential { get; set; }
        public int? Turu { get; set; }
        public string MailBcc { get; set; }
        public string WebKullaniciAdi { get; set; }
        public string WebParola { get; set; }
        /// <summary>
        /// Call settings: the active flag is nullable, and the address, tenant, keys and query id
        /// are plain strings with no validation here.
        /// </summary>
        public bool? AramaAktif { get; set; }
        public string AramaApiAdresi { get; set; }
        public string AramaTenantId { get; set; }
        public string AramaWriterKey { get; set; }
        public string AramaAdminKey { get; set; }
        public string AramaQueryGuid { get; set; }
    }
}
