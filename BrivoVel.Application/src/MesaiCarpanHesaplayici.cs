/*
 * Computes overtime pay as hourly rate × hours × a multiplier that depends on the overtime type.
 * Normal, weekend and holiday multipliers come from the payroll constants row for the given
 * company, month and year. Fixed multipliers are used when no such row exists or a stored
 * percentage is missing or not positive. ToplamMesaiUcretiHesapla calls MesaiUcretiHesapla once
 * per type that has hours, and each call opens its own context and query. GeceMesaisiMi is a
 * separate helper that tests whether a start or end time falls in the night window.
 */
using System;
using System.Linq;
using BrivoVel.Application.PersonnelPayroll;
using BrivoVel.Application.PersonnelPayrollModel;

public static class MesaiCarpanHesaplayici
{
    /// <summary>
    /// Mesai türüne göre ücret hesaplar (ConfigPanel'deki yüzdelere göre)
    /// </summary>
    public static decimal MesaiUcretiHesapla(
        decimal saatUcreti,
        decimal mesaiSaati,
        MesaiTuru mesaiTuru,
        int aktifAy,
        int aktifYil,
        string sirketKodu)
    {
        // Any exception, including a failed database read, reaches the caller wrapped in an
        // InvalidOperationException, so default rates are never paid in its place.
        try
        {
            // A new context is created and disposed on each call, so totals over five types can
            // run five separate queries.
            using (var db = PersonelDbContextFactory.Create())
            {
                // ConfigPanel'deki sabitleri çek
                var sabitler = db.PersonelBordroSabitleri
                    .Where(p => p.SirketKodu == sirketKodu && 
                               p.Ay == aktifAy && 
                               p.Yil == aktifYil)
                    .FirstOrDefault();

                // No row for this company, month and year sends every type to the fixed
                // multipliers, with any failure still wrapped by the catch below.
                if (sabitler == null)
                {
                    // Sabit değer bulunamadıysa varsayılan değerleri kullan
                    return MesaiUcretiHesaplaVarsayilan(saatUcreti, mesaiSaati, mesaiTuru);
                }

                // Any type not listed in the switch keeps 1.0, so the pay is just rate × hours.
                decimal fazlaMesaiOrani = 1.0m;

                // Mesai türüne göre ConfigPanel'deki yüzdeyi çek
                switch (mesaiTuru)
                {
                    case MesaiTuru.NormalGun:
                        // Normal gün mesai: FazlaMesaiUcretiYuzdesiCalismaGunu
                        if (sabitler.FazlaMesaiUcretiYuzdesiCalismaGunu.HasValue && 
                            sabitler.FazlaMesaiUcretiYuzdesiCalismaGunu.Value > 0)
                        {
                            // The stored percentage is added on top of the base: a value of 50
                            // gives 1.5, and rate 100 for 10 hours pays 1,500. A null, zero or
                            // negative value falls back to 1.5.
                            fazlaMesaiOrani = 1m + (sabitler.FazlaMesaiUcretiYuzdesiCalismaGunu.Value / 100m);
                        }
                        else
                            fazlaMesaiOrani = 1.5m; // Varsayılan %150
                        break;

                    case MesaiTuru.HaftaSonu:
                        // Hafta sonu mesai: FazlaMesaiUcretiYuzdesiTatilGunu
                        if (sabitler.FazlaMesaiUcretiYuzdesiTatilGunu.HasValue && 
                            sabitler.FazlaMesaiUcretiYuzdesiTatilGunu.Value > 0)
                        {
                            // For example, a stored 100 gives 2.0, so each weekend hour pays
                            // double.
                            fazlaMesaiOrani = 1m + (sabitler.FazlaMesaiUcretiYuzdesiTatilGunu.Value / 100m);
                        }
                        else
                            fazlaMesaiOrani = 2.0m; // Varsayılan %200
                        break;

                    // Holiday overtime reads the same holiday percentage as weekends, so the two
                    // always share a multiplier.
                    case MesaiTuru.Bayram:
                        // Bayram mesai: FazlaMesaiUcretiYuzdesiTatilGunu
                        if (sabitler.FazlaMesaiUcretiYuzdesiTatilGunu.HasValue && 
                            sabitler.FazlaMesaiUcretiYuzdesiTatilGunu.Value > 0)
                        {
                            fazlaMesaiOrani = 1m + (sabitler.FazlaMesaiUcretiYuzdesiTatilGunu.Value / 100m);
                        }
                        else
                            fazlaMesaiOrani = 2.0m; // Varsayılan %200
                        break;

                    // Night and special-day multipliers ignore the stored constants, even when a
                    // row exists.
                    case MesaiTuru.Gece:
                        // Gece mesai: Genellikle %25 artırılır (hardcoded)
                        fazlaMesaiOrani = 1.25m; // %125
                        break;

                    case MesaiTuru.OzelGun:
                        // Özel gün mesai
                        fazlaMesaiOrani = 2.0m; // %200
                        break;
                }

                // Mesai ücreti = Saatlik ücret * Mesai saati * Fazla mesai oranı
                return saatUcreti * mesaiSaati * fazlaMesaiOrani;
            }
        }
        catch (Exception ex)
        {
            // Hata durumunda hatayı çağırana ilet
            throw new InvalidOperationException("Mesai ücreti ayarları okunamadı.", ex);
        }
    }

    /// <summary>
    /// Varsayılan mesai ücreti hesaplama (sabit değer yoksa)
    /// </summary>
    private static decimal MesaiUcretiHesaplaVarsayilan(
        decimal saatUcreti,
        decimal mesaiSaati,
        MesaiTuru mesaiTuru)
    {
        // Used only when no constants row is found, with the same fixed values as the fallbacks
        // above.
        decimal fazlaMesaiOrani;

        switch (mesaiTuru)
        {
            case MesaiTuru.NormalGun:
                fazlaMesaiOrani = 1.5m; // %150
                break;

            case MesaiTuru.HaftaSonu:
            case MesaiTuru.Bayram:
                fazlaMesaiOrani = 2.0m; // %200
                break;

            case MesaiTuru.Gece:
                fazlaMesaiOrani = 1.25m; // %125
                break;

            case MesaiTuru.OzelGun:
                fazlaMesaiOrani = 2.0m; // %200
                break;

            // A type outside the enum's listed values is paid at 1.5 here.
            default:
                fazlaMesaiOrani = 1.5m;
                break;
        }

        return saatUcreti * mesaiSaati * fazlaMesaiOrani;
    }

    /// <summary>
    /// Gece mesaisi kontrolü (22:00 - 06:00 arası)
    /// </summary>
    public static bool GeceMesaisiMi(DateTime tarih, TimeSpan? baslangicSaati, TimeSpan? bitisSaati)
    {
        // A missing start or end time always counts as not night.
        if (!baslangicSaati.HasValue || !bitisSaati.HasValue)
            return false;

        var geceBaslangic = new TimeSpan(22, 0, 0); // 22:00
        var geceBitis = new TimeSpan(6, 0, 0);      // 06:00

        // Başlangıç veya bitiş saati gece aralığındaysa
        if (baslangicSaati.Value >= geceBaslangic || baslangicSaati.Value <= geceBitis ||
            bitisSaati.Value >= geceBaslangic || bitisSaati.Value <= geceBitis)
        {
            return true;
        }

        // Gece 22:00'den sonra başlayıp ertesi gün 06:00'a kadar devam ediyorsa
        if (baslangicSaati.Value < bitisSaati.Value && 
            baslangicSaati.Value < geceBaslangic && 
            bitisSaati.Value > geceBaslangic)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Mesai ücreti hesaplama - tüm mesai türlerini toplar
    /// </summary>
    public static decimal ToplamMesaiUcretiHesapla(
        decimal saatUcreti,
        decimal normalMesaiSaati,
        decimal haftaSonuMesaiSaati,
        decimal bayramMesaiSaati,
        decimal geceMesaiSaati,
        decimal ozelGunMesaiSaati,
        int aktifAy,
        int aktifYil,
        string sirketKodu)
    {
        // Types with zero or negative hours are skipped, so they cause no query. The first failing
        // call throws, and no partial total is returned.
        decimal toplamMesaiUcreti = 0m;

        if (normalMesaiSaati > 0)
            toplamMesaiUcreti += MesaiUcretiHesapla(saatUcreti, normalMesaiSaati, MesaiTuru.NormalGun, aktifAy, aktifYil, sirketKodu);

        if (haftaSonuMesaiSaati > 0)
            toplamMesaiUcreti += MesaiUcretiHesapla(saatUcreti, haftaSonuMesaiSaati, MesaiTuru.HaftaSonu, aktifAy, aktifYil, sirketKodu);

        if (bayramMesaiSaati > 0)
            toplamMesaiUcreti += MesaiUcretiHesapla(saatUcreti, bayramMesaiSaati, MesaiTuru.Bayram, aktifAy, aktifYil, sirketKodu);

        if (geceMesaiSaati > 0)
            toplamMesaiUcreti += MesaiUcretiHesapla(saatUcreti, geceMesaiSaati, MesaiTuru.Gece, aktifAy, aktifYil, sirketKodu);

        if (ozelGunMesaiSaati > 0)
            toplamMesaiUcreti += MesaiUcretiHesapla(saatUcreti, ozelGunMesaiSaati, MesaiTuru.OzelGun, aktifAy, aktifYil, sirketKodu);

        return toplamMesaiUcreti;
    }

    /// <summary>
    /// Mesai türü enum'ı
    /// </summary>
    public enum MesaiTuru
    {
        /// <summary>
        /// The explicit values 1 to 5 fix how a stored or cast integer maps to a type; 0 is not a
        /// member.
        /// </summary>
        NormalGun = 1,
        HaftaSonu = 2,
        Bayram = 3,
        Gece = 4,
        OzelGun = 5
    }
}
