/*
 * Checks a report request against its catalog definition and rewrites it in place into a
 * consistent form. Fields the report does not use are cleared or reset, codes are trimmed, lists
 * are deduplicated and capped, and the end date is widened to the end of its day. The same object
 * is returned with its title taken from the catalog.
 */
using BrivoVel.Server.Nostalgic;

namespace BrivoVel.Server;

internal static class NostalgicReportValidation
{
    internal static NostaljikRaporFiltreDegerleri Normalize(NostaljikRaporFiltreDegerleri f)
    {
        var definition=NostalgicReportCatalog.Get(f.RaporKodu);
        var cap=definition.Flags;
        // Only reports that use dates get a range check; year 9999 is refused because adding a day
        // below would overflow DateTime.
        if(cap.Tarih&&(f.TarihBaslangic.Year<1753||f.TarihBitis.Year<1753||f.TarihBaslangic.Date>f.TarihBitis.Date||f.TarihBitis.Year==9999))
            throw new ArgumentException("Rapor tarih aralığı geçersiz.");
        var today=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time").Date;
        f.TarihBaslangic=cap.Tarih?f.TarihBaslangic:today.AddYears(-20);
        // The end becomes the last millisecond of its day, so an end at 10:00 on day D covers up
        // to D 23:59:59.999. Reports without dates span twenty years back from today in Turkey
        // time.
        f.TarihBitis=(cap.Tarih?f.TarihBitis:today).Date.AddDays(1).AddMilliseconds(-1);
        f.CariKodBaslangic=cap.Cari?Code(f.CariKodBaslangic):"";
        f.CariKodBitis=cap.Cari?Code(f.CariKodBitis):"";
        f.MalzemeKodBaslangic=Code(f.MalzemeKodBaslangic);
        f.MalzemeKodBitis=Code(f.MalzemeKodBitis);
        f.KategoriKodu=Code(f.KategoriKodu);
        f.AltKategoriKodu=Code(f.AltKategoriKodu);
        f.GrupKodu=Code(f.GrupKodu);
        f.AmbarKodlari=cap.Ambar?Values(f.AmbarKodlari).Select(Code).ToList():new();
        f.CariPlasiyerIdListesi=cap.CariPlasiyer?Values(f.CariPlasiyerIdListesi):new();
        f.BelgePlasiyerIdListesi=cap.BelgePlasiyer?Values(f.BelgePlasiyerIdListesi):new();
        f.BelgeTuruListesi=cap.BelgeTuru?Values(f.BelgeTuruListesi):new();
        // Purchase reports and all other reports accept different document type sets; a selection
        // outside the set, or a negative salesperson id, gives 400.
        var belgeTurleri=f.RaporKodu=="ALIS_HAREKET"||f.RaporKodu=="CARI_AYRINTILI_ALIM"
            ?new[] {1,2,6,11,16}
            :new[] {8,3,18,13,7,9};
        if(f.BelgeTuruListesi.Except(belgeTurleri).Any()||f.CariPlasiyerIdListesi.Any(i=>i<0)||f.BelgePlasiyerIdListesi.Any(i=>i<0))
            throw new ArgumentException("Rapor türü veya Satış Tems(Plasiyer) seçimi geçersiz.");
        // Because && binds tighter than ||, each range applies only when its flag is set: 1 to 3,
        // 1 to 7, and 1 or 2 for the list type.
        if(cap.SatisDegerTuru&&f.SatisDegerTuru is<1 or>3||cap.PlasiyerAyDegerTuru&&f.SatisDegerTuru is<1 or>7||cap.CariListeTuru&&f.CariListeTuru is not (1 or 2))
            throw new ArgumentException("Rapor değer/liste türü geçersiz.");
        // Unused choices are reset to 1 or false so the store receives fixed values for them.
        if(!cap.SatisDegerTuru&&!cap.PlasiyerAyDegerTuru)f.SatisDegerTuru=1;
        if(!cap.CariListeTuru)f.CariListeTuru=1;
        f.SifirStoklariGoster=cap.SifirStok&&f.SifirStoklariGoster;
        f.AktifMalzemeler=!NostaljikRaporKodlari.SatisRaporuMu(f.RaporKodu)&&f.AktifMalzemeler;
        f.RaporAdi=definition.Title;
        return f;
    }

    /// <summary>
    /// Length is checked before trimming, so a 101-character code with padding spaces still fails;
    /// null becomes an empty string.
    /// </summary>
    internal static string Code(string? s) => s?.Length>100?throw new ArgumentException("Filtre kodu en fazla 100 karakter olabilir."):s?.Trim()??"";

    internal static List<T> Values<T>(List<T>? values)
    {
        if(values?.Count>500)throw new ArgumentException("Bir filtrede en fazla 500 seçim olabilir.");
        // Distinct keeps the order of first occurrences, and a null list becomes an empty one.
        return values?.Distinct().ToList()??new();
    }
}
