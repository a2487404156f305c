/*
 * Maps an integer mobile operation mode (0–11, the index into Modes) to its table, key column and
 * GET or POST endpoint, and computes annual leave days from seniority and age. Modes in the same
 * group share a table and GET path; the odd-numbered outbound modes additionally have a POST path.
 */
namespace BrivoVel.Application;

public static class PersonnelMobileRules
{
    public static readonly string[] Modes =
    [
        "Mobil Personel Listeleme",
        "Mobil Personel Aktarımı",
        "Mobil Konum Listeleme",
        "Mobil Konum Aktarma",
        "Mobil Giriş Çıkış Listeleme",
        "Mobil İzin Listeleme",
        "Mobil İzin Aktarma",
        "Mobil Talepler Listeleme",
        "Mobil Döküman Listeleme",
        "Mobil Döküman Aktarma",
        "Mobil Vardiya Listeleme",
        "Mobil Vardiya Aktarma"
    ];

    /// <summary>
    /// These are exactly the modes that PostPath accepts, so check this before calling PostPath.
    /// </summary>
    public static bool Outbound(int mode) => mode is 1 or 3 or 6 or 9 or 11;

    public static string Table(int mode) =>
        mode is 0 or 1 ? "Personel" :
        mode is 2 or 3 ? "PersonelDevamKontrolKonumlari" :
        mode == 4 ? "PersonelDevamKontrolMerkezKayitlari" :
        mode is 5 or 6 ? "Personelizin" :
        mode == 7 ? "PersonelTalepleri" :
        mode is 8 or 9 ? "PersonelDokumanBelge" :
        mode is 10 or 11 ? "PersonelVardiya" :
        throw new ArgumentException("Mobil işlem türü geçersiz.");

    /// <summary>
    /// Unlike Table and GetPath, this never throws; any mode outside 0, 1, 5 and 6 falls back to
    /// "Id".
    /// </summary>
    public static string Key(int mode) =>
        mode is 0 or 1 ? "PersonelId" :
        mode is 5 or 6 ? "ID" : "Id";

    public static string GetPath(int mode) =>
        mode is 0 or 1 ? "Personel/GetAllPersonel" :
        mode is 2 or 3 ? "KonumEtiketleri/GetAllKonumEtiketleri" :
        mode == 4 ? "Personel/GetPersonelGirisCikisKayitlari" :
        mode is 5 or 6 ? "PersonelIzinleri/GetAllPersonelIzinTalepleri" :
        mode == 7 ? "PersonelTalepleri/GetAllTalepler" :
        mode is 8 or 9 ? "Personel/GetPersonelDokumanlari" :
        mode is 10 or 11 ? "PersonelVardiya/GetAllVardiyalar" :
        throw new ArgumentException("Mobil işlem türü geçersiz.");

    public static string PostPath(int mode) =>
        mode == 1 ? "Personel/CreateOrUpdatePersonelForErp" :
        mode == 3 ? "KonumEtiketleri/PostCreateOrUpdateKonumEtiketi" :
        mode == 6 ? "PersonelIzinleri/CreateOrUpdatePersonelIzinTalebi" :
        mode == 9 ? "Personel/CreateOrUpdatePersonelDokumani" :
        mode == 11 ? "PersonelVardiya/PostCreateOrUpdateVardiya" :
        throw new ArgumentException("Mobil gönderim türü geçersiz.");

    /// <summary>
    /// Returns annual leave days: 14 for under six full years of seniority, 20 for six to fourteen,
    /// 26 from fifteen, plus one if the age at the end date is under 18 or at least 50.
    /// </summary>
    public static int AnnualDays(
        DateTime? start,
        DateTime? departure,
        DateTime? birth,
        DateTime today)
    {
        // With no start date the base 14 is returned and the age bonus is not applied.
        if (start is null) return 14;

        var end = departure ?? today;

        // Counts full years, subtracting one when the anniversary has not yet arrived: from
        // 2010-03-15 to 2025-03-14 gives 14, and to 2025-03-15 gives 15.
        static int Years(DateTime from, DateTime to) =>
            to.Year - from.Year -
            (to.Month < from.Month ||
             (to.Month == from.Month && to.Day < from.Day) ? 1 : 0);

        // A start date after the end date would give negative years, so seniority is clamped to
        // zero.
        var seniority = Math.Max(0, Years(start.Value, end));

        var value =
            seniority >= 15 ? 26 :
            seniority > 5 ? 20 : 14;

        if (birth is not null)
        {
            var age = Years(birth.Value, end);
            // Age is measured at departure if there is one, otherwise today; 49 earns no bonus, 50
            // does.
            if (age < 18 || age >= 50) value++;
        }

        return value;
    }
}
