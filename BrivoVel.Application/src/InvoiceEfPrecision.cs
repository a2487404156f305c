/*
 * Truncates decimal values for Belgeler, BelgeDetaylari and CariHareketleri columns to fixed
 * per-column scales. Scales maps a "Table.Column" key to the number of digits kept after the
 * decimal point: 5, 8, or 1 for BelgeDetaylari.KdvOran. Prepare builds that key for each entry of
 * a column-value map, cuts matching decimals toward zero, and copies every other entry unchanged
 * into a new map.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// EF database.f95 fatura dosyasının DATABASE PRECISION ve REAL*8 yazma kuralı.
/// </summary>
public static class InvoiceEfPrecision
{
    // Belgeler/Belge_Detaylari/Cari_Hareketleri EF precision ölçekleri (database.f95).
    private static readonly Dictionary<string, int> Scales = new(System.StringComparer.Ordinal)
    {
        ["Belgeler.Brut"] = 5, ["Belgeler.Isk"] = 5, ["Belgeler.Net"] = 5, ["Belgeler.Masraf"] = 5,
        ["Belgeler.Kdv"] = 5, ["Belgeler.EkKdv"] = 5, ["Belgeler.GenelToplam"] = 5,
        ["Belgeler.MiktarNetKg"] = 5, ["Belgeler.MiktarBrutKg"] = 5, ["Belgeler.MiktarHacimDs"] = 5,
        ["Belgeler.DovizKuru"] = 8, ["Belgeler.DovizGenelToplam"] = 8,
        ["Belgeler.GenelIsk1"] = 8, ["Belgeler.GenelIsk2"] = 8, ["Belgeler.GenelIsk3"] = 8,
        ["Belgeler.GenelIskTutar1"] = 8, ["Belgeler.GenelIskTutar2"] = 8, ["Belgeler.GenelIskTutar3"] = 8,
        ["Belgeler.TevfikatTutar"] = 8, ["Belgeler.IhracKayitliKdv"] = 8, ["Belgeler.EkVergiTutari"] = 8,
        ["Belgeler.GvStopajTutari"] = 8, ["Belgeler.MeraFonuTutari"] = 8, ["Belgeler.SgkPrimKesintisiTutari"] = 8,
        ["Belgeler.BorsaTescilUcretTutari"] = 8, ["Belgeler.DovizliNavlunTutari"] = 8, ["Belgeler.DovizliSigortaTutari"] = 8,
        ["Belgeler.NavlunTutari"] = 8, ["Belgeler.SigortaTutari"] = 8, ["Belgeler.Maliyet"] = 8, ["Belgeler.KarZarar"] = 8,
        ["Belgeler.YuvarlamaTutari"] = 8, ["Belgeler.KomisyonOrani"] = 8, ["Belgeler.KomisyonTutari"] = 8,
        ["Belgeler.KomisyonKdvOrani"] = 8, ["Belgeler.KomisyonKdvTutari"] = 8, ["Belgeler.StopajTutari"] = 8,
        ["Belgeler.DTSevkKuru"] = 8, ["Belgeler.DtIntacKuru"] = 8, ["Belgeler.RaporlamaDovizTutar"] = 8, ["Belgeler.RaporlamaDovizKuru"] = 8,
        ["Belgeler.GizliYansitilanTutarNet"] = 8, ["Belgeler.GizliYansitilanTutarKdv"] = 8,
        ["Belgeler.GizliYansitilanTutarGenel"] = 8, ["Belgeler.GizliYansitilanTutarDovizli"] = 8,
        ["Belgeler.GizliYansitilanTutarDovizKuru"] = 8, ["Belgeler.YatirimTesvikKdvsi"] = 8,
        ["BelgeDetaylari.Miktar"] = 5, ["BelgeDetaylari.BrmCarpani"] = 5, ["BelgeDetaylari.AnaMiktari"] = 5,
        ["BelgeDetaylari.BrmFiyati"] = 5, ["BelgeDetaylari.Brut"] = 5, ["BelgeDetaylari.Isk1"] = 5,
        ["BelgeDetaylari.Isk2"] = 5, ["BelgeDetaylari.Isk3"] = 5, ["BelgeDetaylari.Isk4"] = 5,
        ["BelgeDetaylari.Isk5"] = 5, ["BelgeDetaylari.Isk6"] = 5, ["BelgeDetaylari.Isk7"] = 5,
        ["BelgeDetaylari.Isk8"] = 5, ["BelgeDetaylari.IskTutari"] = 5, ["BelgeDetaylari.Net"] = 5,
        ["BelgeDetaylari.Masraf"] = 5, ["BelgeDetaylari.Kdv"] = 5, ["BelgeDetaylari.EkKdv"] = 5,
        ["BelgeDetaylari.GenelTutar"] = 5, ["BelgeDetaylari.MiktarNetKg"] = 5, ["BelgeDetaylari.MiktarBrutKg"] = 5,
        ["BelgeDetaylari.MiktarHacimDs"] = 5,
        ["BelgeDetaylari.DovizKuru"] = 8, ["BelgeDetaylari.DovizGenelTutar"] = 8,
        ["BelgeDetaylari.DovizBirimFiyat"] = 8, ["BelgeDetaylari.KdvOran"] = 1,
        ["BelgeDetaylari.GenelIsk1"] = 8, ["BelgeDetaylari.GenelIsk2"] = 8, ["BelgeDetaylari.GenelIsk3"] = 8,
        ["BelgeDetaylari.GenelIskTutar1"] = 8, ["BelgeDetaylari.GenelIskTutar2"] = 8, ["BelgeDetaylari.GenelIskTutar3"] = 8,
        ["BelgeDetaylari.TevfikatPay"] = 8, ["BelgeDetaylari.TevfikatPayda"] = 8, ["BelgeDetaylari.TevfikatTutar"] = 8,
        ["BelgeDetaylari.Isk1Tutar"] = 5, ["BelgeDetaylari.Isk2Tutar"] = 5, ["BelgeDetaylari.Isk3Tutar"] = 5,
        ["BelgeDetaylari.Isk4Tutar"] = 5, ["BelgeDetaylari.Isk5Tutar"] = 5, ["BelgeDetaylari.Isk6Tutar"] = 5,
        ["BelgeDetaylari.Isk7Tutar"] = 5, ["BelgeDetaylari.Isk8Tutar"] = 5,
        ["BelgeDetaylari.IhracKayitliKdv"] = 8, ["BelgeDetaylari.FifoMaliyeti"] = 8,
        ["BelgeDetaylari.EkVergiOrani"] = 8, ["BelgeDetaylari.EkVergiTutari"] = 8, ["BelgeDetaylari.EkVergiKdvOrani"] = 8,
        ["BelgeDetaylari.YansiyanDisTicaretMasraflari"] = 5, ["BelgeDetaylari.YansiyanDisTicaretMasraflariFiyat"] = 5,
        ["BelgeDetaylari.YansiyanFiyatFarkiHizmetBedeliGelirleri"] = 5, ["BelgeDetaylari.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"] = 5,
        ["BelgeDetaylari.GvStopajOrani"] = 5, ["BelgeDetaylari.GvStopajTutari"] = 5,
        ["BelgeDetaylari.MeraFonuOrani"] = 5, ["BelgeDetaylari.MeraFonuTutari"] = 5,
        ["BelgeDetaylari.SgkPrimKesintisiOrani"] = 5, ["BelgeDetaylari.SgkPrimKesintisiTutari"] = 5,
        ["BelgeDetaylari.BorsaTescilUcretOrani"] = 5, ["BelgeDetaylari.BorsaTescilUcretTutari"] = 5,
        ["BelgeDetaylari.DovizliNavlunTutari"] = 8, ["BelgeDetaylari.DovizliSigortaTutari"] = 8,
        ["BelgeDetaylari.NavlunTutari"] = 8, ["BelgeDetaylari.SigortaTutari"] = 8,
        ["BelgeDetaylari.YansiyanGiderlerNet"] = 5, ["BelgeDetaylari.YansiyanGiderlerNetFiyat"] = 5,
        ["BelgeDetaylari.KalemDepozito1Miktar"] = 5, ["BelgeDetaylari.KalemDepozito2Miktar"] = 5,
        ["BelgeDetaylari.KzAnalizMaliyetiAnaMiktar"] = 5, ["BelgeDetaylari.KzAnalizMaliyetiMiktar"] = 5,
        ["BelgeDetaylari.KzAnalizNetKarKalemToplami"] = 5, ["BelgeDetaylari.BrmFiyatiPesin"] = 5,
        ["BelgeDetaylari.KgMiktar"] = 5, ["BelgeDetaylari.LotMiktar"] = 5,
        ["BelgeDetaylari.OlcuL"] = 8, ["BelgeDetaylari.OlcuW"] = 8, ["BelgeDetaylari.OlcuTh"] = 8,
        ["BelgeDetaylari.OlcuOuthDim"] = 8, ["BelgeDetaylari.OlcuIInnDim"] = 8, ["BelgeDetaylari.OlcuRoll"] = 8,
        ["BelgeDetaylari.OlcuPiech"] = 8, ["BelgeDetaylari.OlcuCuttToler"] = 8, ["BelgeDetaylari.OlcuScrapRate"] = 8,
        ["BelgeDetaylari.YansiyanAntrepoMasraflariNet"] = 5, ["BelgeDetaylari.YansiyanAntrepoMasraflariFiyat"] = 5,
        ["BelgeDetaylari.GizliFarkiNet"] = 5, ["BelgeDetaylari.GizliFarkiFiyat"] = 5, ["BelgeDetaylari.YatirimTesvikKdv"] = 5,
        ["CariHareketleri.Tutar"] = 8, ["CariHareketleri.DovizTutar"] = 8, ["CariHareketleri.DovizKuru"] = 8,
        ["CariHareketleri.Borc"] = 8, ["CariHareketleri.Alacak"] = 8, ["CariHareketleri.AcikTutar"] = 8,
        ["CariHareketleri.YuvarlamaTutari"] = 8, ["CariHareketleri.AcikTutarOzelHesap"] = 8,
        ["CariHareketleri.RaporlamaDovizTutar"] = 8, ["CariHareketleri.RaporlamaDovizKuru"] = 8
    };

    /// <summary>
    /// Returns a new dictionary with the same keys, so the caller's map is never modified, and an
    /// empty input gives an empty result. The lookup key is table, a dot and the column name,
    /// compared ordinally and case-sensitively. A table name such as "belgeler" therefore matches
    /// nothing, and every value comes back as it was.
    /// </summary>
    public static Dictionary<string, object?> Prepare(
        string table,
        IReadOnlyDictionary<string, object?> values)
    {
        // Keys are copied as they are and only the value is transformed, one entry at a time.
        return values.ToDictionary(p => p.Key, p =>
        {
            // Only boxed decimal values are rounded, so a double, int, string or null passes
            // through even for a listed column. MidpointRounding.ToZero truncates instead of
            // rounding to nearest. At scale 5, 1.234569m becomes 1.23456 and -1.234569m becomes
            // -1.23456. At scale 1, a KdvOran of 18.25m becomes 18.2m.
            if (p.Value is decimal d && Scales.TryGetValue(table + "." + p.Key, out var scale))
                return (object?)decimal.Round(d, scale, System.MidpointRounding.ToZero);
            // A column missing from Scales keeps its original value and type.
            return p.Value;
        });
    }
}
