/*
 * Supplies default field values for a personnel invoice header and its lines, as dictionaries
 * keyed by field name. Each call builds a new dictionary, so a caller can overwrite or add keys
 * without changing what later calls return.
 */
namespace BrivoVel.Server;

static class PersonnelVoucherSource
{
    /// <summary>
    /// Header defaults set Turu to 4 and Personel to true, with flags false, ids, currency and rate
    /// fields zero, and nothing for amounts or dates, which the caller must add.
    /// </summary>
    internal static Dictionary<string, object?> InvoiceDefaults() => new()
    {
        ["Turu"] = 4,
        ["Personel"] = true,
        ["PersonelHareketId"] = 0,
        ["PlasiyerId"] = 0,
        ["CariSubeId"] = 0,
        ["DovizTuru"] = 0,
        ["Durumu"] = 0,
        ["Pesin"] = false,
        ["YazdirmaSayisi"] = 0,
        ["Yazdirildi"] = false,
        ["AmbarId"] = 0,
        ["Arsivlendi"] = false,
        ["Banka"] = false,
        ["BankaFisId"] = 0,
        ["BankaHareketId"] = 0,
        ["DinamikNumaraSablonuId"] = 0,
        ["DisTicaret"] = false,
        ["DovizKuru"] = 0
    };

    /// <summary>
    /// Line defaults start each line at a quantity of one (Miktar, AnaMiktari and BrmCarpani all 1,
    /// unit "Ad"), with every discount, VAT, lot and cost field zero or empty. DetayAciklama
    /// carries a fixed description, and GirisCikisKodu is 1.
    /// </summary>
    internal static Dictionary<string, object?> LineDefaults() => new()
    {
        ["AmbarFisAltSatiri"] = false,
        ["AmbarKodu"] = "",
        ["AnaMiktari"] = 1,
        ["BedenId"] = 0,
        ["Brm"] = "Ad",
        ["BrmCarpani"] = 1,
        ["BrmSira"] = 1,
        ["DetayAciklama"] = "Personel Fişinden Gelen Detay",
        ["DovizKuru"] = 0,
        ["DovizTuru"] = 0,
        ["EkKdv"] = 0,
        ["FifoMaliyeti"] = 0,
        ["GenelIsk1"] = 0,
        ["GenelIsk2"] = 0,
        ["GenelIsk3"] = 0,
        ["GenelIskTutar1"] = 0,
        ["GenelIskTutar2"] = 0,
        ["GenelIskTutar3"] = 0,
        ["GirisCikisKodu"] = 1,
        ["IhracKayitliKdv"] = 0,
        ["IrsaliyeId"] = 0,
        ["Isk1"] = 0,
        ["Isk1Tutar"] = 0,
        ["Isk2"] = 0,
        ["Isk2Tutar"] = 0,
        ["Isk3"] = 0,
        ["Isk3Tutar"] = 0,
        ["Isk4"] = 0,
        ["Isk4Tutar"] = 0,
        ["Isk5"] = 0,
        ["Isk5Tutar"] = 0,
        ["Isk6"] = 0,
        ["Isk6Tutar"] = 0,
        ["Isk7"] = 0,
        ["Isk7Tutar"] = 0,
        ["Isk8"] = 0,
        ["Isk8Tutar"] = 0,
        ["IskTutari"] = 0,
        ["TeknikServisMalzemeId"] = 0,
        ["Kdv"] = 0,
        ["KdvMuafiyetKodu"] = "",
        ["KdvOran"] = 0,
        ["LotHareketId"] = 0,
        ["LotId"] = 0,
        ["LotYeniOlustu"] = false,
        ["Masraf"] = 0,
        ["MasrafMerkeziIdKarsi"] = 0,
        ["Miktar"] = 1,
        ["MiktarBrutKg"] = 0,
        ["MiktarHacimDs"] = 0,
        ["MiktarNetKg"] = 0,
        ["OdemeId"] = 0,
        ["PlasiyerId"] = 0,
        ["ProjeId"] = 0,
        ["SiparisId"] = 0,
        ["TevfikatTutar"] = 0
    };
}
