/*
 * Holds one set of payroll constants as settable properties: contribution rates, four income tax
 * bracket pairs, minimum wage and matrah limits, working-hour figures, overtime multipliers and
 * travel-allowance limits. Apart from ID and SirketKodu, every value is nullable, so an unset
 * constant reads as null and arithmetic on it needs a fallback. SirketKodu, Yil and Ay are carried
 * as plain data, and the class does not select or check a record by them.
 */
namespace BrivoVel.Application.PersonnelPayrollModel
{
    /// <summary>
    /// Personel Bordro sabitleri sınıfı
    /// </summary>
    public sealed class PersonelBordroSabitleri
    {
        #region Standart Alanlar
        public int ID { get; set; }
        public string SirketKodu { get; set; }
        /// <summary>
        /// Each rate is stored as given. Nothing here fixes whether it is a fraction or a
        /// percentage, so 0.14 and 14 are both accepted and must match what the calculation
        /// expects.
        /// </summary>
        public decimal? SigortaPrimOranMalYaslilikVeOlumIsci { get; set; }
        public decimal? SigortaPrimOranMalYaslilikVeOlumIsveren { get; set; }
        public decimal? SigortaPrimOranGenelSaglikIsveren { get; set; }
        public decimal? SigortaPrimOranGenelSaglikIsci { get; set; }
        public decimal? SigortaPrimOranSosyalGuvenlikDestekIsci { get; set; }
        public decimal? SigortaPrimOranSosyalGuvenlikDestekIsveren { get; set; }
        public decimal? SigortaPrimOranIssizlikSigortaIsveren { get; set; }
        public decimal? SigortaPrimOranIssizlikSigortaIsci { get; set; }
        /// <summary>
        /// The four Tutar/Oran pairs are independent properties. The class neither sorts them nor
        /// checks that the Tutar values rise from the first bracket to the fourth, and a missing
        /// bracket is simply null.
        /// </summary>
        public decimal? GelirVergi1DilimTutar { get; set; }
        public decimal? GelirVergi1DilimOran { get; set; }
        public decimal? GelirVergi2DilimTutar { get; set; }
        public decimal? GelirVergi2DilimOran { get; set; }
        public decimal? GelirVergi3DilimTutar { get; set; }
        public decimal? GelirVergi3DilimOran { get; set; }
        public decimal? GelirVergi4DilimTutar { get; set; }
        public decimal? GelirVergi4DilimOran { get; set; }
        public decimal? KidemTazminatTavan { get; set; }
        public decimal? KidemTazminat1YilIsGunu { get; set; }
        public decimal? AsgariGecimIndDonemBasiUcret { get; set; }
        public decimal? AsgariGecimIndTavani { get; set; }
        public decimal? AsgariUcret16YasBuyukler { get; set; }
        public decimal? AsgariUcret16YasKucukler { get; set; }
        public decimal? AsgariUcretTabanMatrah { get; set; }
        public decimal? AsgariUcretTavanMatrah { get; set; }
        public decimal? DamgaVerOran { get; set; }
        public decimal? AylikBildDamgaVergisi { get; set; }
        public decimal? Sakatlik1derece { get; set; }
        public decimal? Sakatlik2derece { get; set; }
        public decimal? Sakatlik3derece { get; set; }
        public decimal? AylikPrimGunu { get; set; }
        public decimal? GunlukCalismaSaati { get; set; }
        public decimal? DonemBasi1DilimGelirVergisi { get; set; }
        public decimal? ZiraatKatsayiOrani { get; set; }
        public decimal? IsyeriTekhlikeSinifi { get; set; }
        public decimal? ZiraatSSkIsciPayi { get; set; }
        public decimal? ZiraatSSkIsverenPayi { get; set; }
        public int? Yil { get; set; }
        public int? Ay { get; set; }
        public decimal? ZiraatCocukYardimi6YasKucuk { get; set; }
        public decimal? ZiraatCocukYardimi6YasBuyuk { get; set; }
        public decimal? ZiraatCocukYardimiSskKesintisiYapilmayacakTutar { get; set; }
        /// <summary>
        /// Like the rates above, these two percentages carry no fixed scale and no default. A null
        /// value stays null rather than turning into zero.
        /// </summary>
        public decimal? FazlaMesaiUcretiYuzdesiCalismaGunu { get; set; }
        public decimal? FazlaMesaiUcretiYuzdesiTatilGunu { get; set; }
        public decimal? ZiraatAileYardimKatsayisi { get; set; }
        public decimal? ZiraatTabanAylik { get; set; }
        public decimal? AylikCalismaSaati { get; set; }
        /// <summary>
        /// The seven per-day hour values sit beside GunlukCalismaSaati and AylikCalismaSaati with
        /// nothing tying them together. For example, seven days of 7.5 hours sum to 52.5, and no
        /// check compares that with any other field.
        /// </summary>
        public decimal? Gun1CalismaSaati { get; set; }
        public decimal? Gun2CalismaSaati { get; set; }
        public decimal? Gun3CalismaSaati { get; set; }
        public decimal? Gun4CalismaSaati { get; set; }
        public decimal? Gun5CalismaSaati { get; set; }
        public decimal? Gun6CalismaSaati { get; set; }
        public decimal? Gun7CalismaSaati { get; set; }
        /// <summary>
        /// Being bool?, this has three states, and null must be handled separately from false.
        /// </summary>
        public bool? GunlukPuantaj30GunlukHesapla { get; set; }
        #endregion

        #region Mesai Çarpanları ve Harcırah Alanları
        /// <summary>
        /// The multipliers stay null until set. This class substitutes no default such as 1, so a
        /// caller has to choose one.
        /// </summary>
        public decimal? MesaiCarpaniNormalGun { get; set; }
        public decimal? MesaiCarpaniHaftaSonu { get; set; }
        public decimal? MesaiCarpaniBayram { get; set; }
        public decimal? MesaiCarpaniGece { get; set; }
        public decimal? MesaiCarpaniOzelGun { get; set; }
        public decimal? HarcirahYurtIciGunlukLimit { get; set; }
        public decimal? HarcirahYurtDisiGunlukLimit { get; set; }
        public decimal? HarcirahMuafiyetOrani { get; set; }
        #endregion

        #region Parametresiz Constructor
        /// <summary>
        /// Leaves every property at its language default: ID is 0, SirketKodu is null, and all
        /// nullable values are null.
        /// </summary>
        public PersonelBordroSabitleri()
        {
        }
        #endregion
    }
}
