/*
 * Holds one person's timesheet and payroll figures for a Yil/Ay period: day counts, overtime
 * hours, wage inputs, SGK and tax amounts, deductions, employer costs and Ziraat allowances. Many
 * names match properties of BordroHesaplamaSonucu, but those are plain decimals while most here
 * are nullable. Copying into this class is therefore direct, while copying out needs a null
 * fallback. Every member is a stored auto-property, and none is computed from another.
 */
using System;

namespace BrivoVel.Application.PersonnelPayrollModel
{
    public sealed class PersonelPuantaj
    {
        public int ID { get; set; }
        public int? PersonelId { get; set; }
        /// <summary>
        /// Yil and Ay are unchecked nullable ints, so an Ay outside 1 to 12 or a missing period is
        /// accepted.
        /// </summary>
        public int? Yil { get; set; }
        public int? Ay { get; set; }
        /// <summary>
        /// Both dates are optional, and nothing here requires CikisTarihi to fall on or after
        /// GirisTarihi.
        /// </summary>
        public DateTime? GirisTarihi { get; set; }
        public DateTime? CikisTarihi { get; set; }
        public int? Kanun { get; set; }
        /// <summary>
        /// Day counts are decimals, so fractional days such as 0.5 can be stored. None of them is
        /// bounded by the month's length.
        /// </summary>
        public decimal? NormalGun { get; set; }
        public decimal? HaftaSonuGunu { get; set; }
        public decimal? BayramGunu { get; set; }
        public decimal? ResmiTatil { get; set; }
        public decimal? YillikIzin { get; set; }
        public decimal? CalisilanHaftaSonu { get; set; }
        public decimal? CalisilanBayramGunu { get; set; }
        public decimal? CalisilanResmiTatilGunu { get; set; }
        public decimal? RaporGunu { get; set; }
        public decimal? UcretsizIzinGunu { get; set; }
        /// <summary>
        /// TopGun and ToplamPrimGunu are stored, not summed from the day fields above. Setting the
        /// parts alone leaves these totals unchanged, and the two can disagree.
        /// </summary>
        public decimal? TopGun { get; set; }
        public decimal? ToplamPrimGunu { get; set; }
        public decimal? FazlaMesaiSaati { get; set; }
        public decimal? HaftaSonuFazlaMesaiSaati { get; set; }
        public decimal? BayramFazlaMesaiSaati { get; set; }
        /// <summary>
        /// UcretTuru, BelgeTuru, SakatlikDerecesii and MesaiTuruId are bare nullable ints. No enum
        /// or range is attached to them here.
        /// </summary>
        public int? UcretTuru { get; set; }
        public decimal? Ucreti { get; set; }
        public decimal? Prim { get; set; }
        public int? BelgeTuru { get; set; }
        public int? SakatlikDerecesii { get; set; }
        public decimal? FazlaMesaiUcretleri { get; set; }
        public decimal? HaftaTatilUcretleri { get; set; }
        public decimal? GenelTatilUcretleri { get; set; }
        public decimal? NormalKazanc { get; set; }
        public decimal? ToplamUcret { get; set; }
        public decimal? SgkMatrahi { get; set; }
        public decimal? DonemSgkMatrahi { get; set; }
        public decimal? IlaveSgkMatrahi { get; set; }
        public decimal? IsciSgkPrimi { get; set; }
        public decimal? IsciIssizlikPrimi { get; set; }
        public decimal? GelirVergisiMatrah { get; set; }
        public decimal? BrutGelirVerMatrahi { get; set; }
        public decimal? GelirVergIndTutar { get; set; }
        public decimal? GelirVergisi { get; set; }
        public decimal? TopGelirVergMatrahi { get; set; }
        public decimal? DamgaVergMatrahi { get; set; }
        /// <summary>
        /// BrutKazanc, NetUcret and OdenecekTutar are independent fields. Changing one earning or
        /// deduction does not update them, so they must be recalculated together.
        /// </summary>
        public decimal? BrutKazanc { get; set; }
        public decimal? Avans { get; set; }
        public decimal? Icra { get; set; }
        /// <summary>
        /// This total is not derived from Avans or Icra, so all three must be kept in step by
        /// whoever writes them.
        /// </summary>
        public decimal? KesintilerToplami { get; set; }
        public decimal? OdenmisAgiTutar { get; set; }
        public decimal? NetUcret { get; set; }
        public decimal? OdenecekTutar { get; set; }
        public decimal? IsverenOdenPrimTutari { get; set; }
        public decimal? IsverenSgkPrimIstis { get; set; }
        public decimal? NetIsverenSgkPrimi { get; set; }
        public decimal? IsverenOdenIssizlikPrimi { get; set; }
        public decimal? IsciMaliyeti { get; set; }
        public decimal? Gunlukucret { get; set; }
        public decimal? SaatUcret { get; set; }
        public int? PuantajKaydiId { get; set; }
        public string EksikGunTuru { get; set; }
        /// <summary>
        /// AgiOrani, AgiTutari and OdenmisAgiTutar carry no Obsolete attribute here, unlike the AGI
        /// members of BordroHesaplamaSonucu, so using them gives no compiler warning.
        /// </summary>
        public decimal? AgiOrani { get; set; }
        public decimal? DamgaVergisi { get; set; }
        public decimal? AgiTutari { get; set; }
        public decimal? SskIsciPayiToplami { get; set; }
        /// <summary>
        /// This is the only payroll amount here that is not nullable, so an unset value reads 0
        /// rather than null. It matches the plain decimal of the same name in
        /// BordroHesaplamaSonucu.
        /// </summary>
        public decimal SskIsverenPayiToplami { get; set; }
        public decimal? ZiraatTabanAylik { get; set; }
        public decimal? ZiraatBrutUcret { get; set; }
        public decimal? ZiraatMakamTazminati { get; set; }
        public decimal? ZiraatKasaTazminati { get; set; }
        public decimal? ZiraatAileYardimi { get; set; }
        public decimal? ZiraatCocukYardimi { get; set; }
        public decimal? DigerOdemeNet { get; set; }
        public decimal? DigerOdemeBrut { get; set; }
        /// <summary>
        /// DigerOdemeToplami is stored separately from DigerOdemeNet and DigerOdemeBrut and is not
        /// recomputed from them.
        /// </summary>
        public decimal? DigerOdemeToplami { get; set; }
        public decimal? SuregelenMatrah { get; set; }
        public decimal? IssizlikSskIsci { get; set; }
        public decimal? IssizlikSskIsveren { get; set; }
        public decimal? ZiraatEgitimYardimi { get; set; }
        public decimal? ZiraatGiyimYardimi { get; set; }
        public decimal? ZiraatTasitYardimi { get; set; }
        public decimal? ZiraatBayramYardimi { get; set; }
        public decimal? ZiraatOzelHizmetTazimati { get; set; }
        public decimal? GeceMesaiSaati { get; set; }
        public decimal? OzelGunMesaiSaati { get; set; }
        public int? MesaiTuruId { get; set; }
        public decimal? GeceMesaiUcretleri { get; set; }
        public decimal? OzelGunMesaiUcretleri { get; set; }
        /// <summary>
        /// ToplamMesaiUcretleri is likewise stored on its own. It does not follow
        /// FazlaMesaiUcretleri, GeceMesaiUcretleri or OzelGunMesaiUcretleri when they change.
        /// </summary>
        public decimal? ToplamMesaiUcretleri { get; set; }
    }
}
