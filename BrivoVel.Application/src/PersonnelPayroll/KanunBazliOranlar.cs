using System.Linq;
using BrivoVel.Application.PersonnelPayrollModel;

namespace BrivoVel.Application.PersonnelPayroll
{
    /// <summary>
    /// SGK rates are returned as percentages and stamp duty as per mille. Every lookup first passes
    /// its code through NormalizeKanunId.
    /// </summary>
    public static class KanunBazliOranlar
    {
        /// <summary>
        /// Kanun ID'sine göre SGK işçi payı oranını döndürür
        /// </summary>
        /// <param name="kanunId">Kanun ID'si (657: Devlet Memurları, 5953: Basın İş Kanunu, 854: Deniz İş Kanunu, 5510: Sosyal Sigortalar Kanunu, 0: Varsayılan)</param>
        /// <returns>SGK işçi payı oranı (yüzde olarak, örn: 15 = %15)</returns>
        public static decimal GetSgkIsciOrani(int kanunId)
        {
            // Normalising first lets a definition record id resolve to its law code before
            // matching. For example, 116 resolves to 854 when that record's KanunKodu is 854.
            kanunId = NormalizeKanunId(kanunId);

            // Only 657 differs. Every other code, including unknown ones and 0, gets 15. Rates are
            // percentages: a gross of 10,000 at 15 gives an employee share of 1,500.
            return kanunId switch
            {
                657 => 21.0m,    // Devlet Memurları Kanunu 657: İşçi SGK oranı %21
                854 => 15.0m,   // Deniz İş Kanunu 854: İşçi SGK oranı %15
                5953 => 15.0m,  // Basın İş Kanunu 5953: İşçi SGK oranı %15
                5510 => 15.0m,  // Sosyal Sigortalar Kanunu 5510: İşçi SGK oranı %15
                716 => 15.0m,   // Kamu Görevlileri Sendikaları ve Toplu Sözleşme Kanunu 716: İşçi SGK oranı %15
                796 => 15.0m,   // Türkiye İş Kurumu Kanunu 796: İşçi SGK oranı %15
                932 => 15.0m,   // Borçlar Kanunu 932: İşçi SGK oranı %15
                1475 => 15.0m,  // Eski İş Kanunu 1475: İşçi SGK oranı %15
                2821 => 15.0m,  // Sendikalar Kanunu 2821: İşçi SGK oranı %15
                4747 => 15.0m,  // İnşaat İş Kanunu 4747: İşçi SGK oranı %15
                4751 => 15.0m,  // İşsizlik Sigorta Kanunu 4751: İşçi SGK oranı %15
                4857 => 15.0m,  // İş Kanunu 4857: İşçi SGK oranı %15
                4925 => 15.0m,  // İş Sağlığı ve Güvenliği Kanunu 4925: İşçi SGK oranı %15
                5084 => 15.0m,  // Maden İş Kanunu 5084: İşçi SGK oranı %15
                5269 => 15.0m,  // Özel Öğretim Kurumları Kanunu 5269: İşçi SGK oranı %15
                5746 => 15.0m,  // Mülki İdare Amirleri Kanunu 5746: İşçi SGK oranı %15
                5921 => 15.0m,  // Tarım İş Kanunu 5921: İşçi SGK oranı %15
                6319 => 15.0m,  // Türkiye İş Kurumu Kanunu 6319: İşçi SGK oranı %15
                6356 => 15.0m,  // Sendikalar ve Toplu İş Sözleşmesi Kanunu 6356: İşçi SGK oranı %15
                6573 => 15.0m,  // Mesleki Yeterlilik Kurumu Kanunu 6573: İşçi SGK oranı %15
                _ => 15.0m      // Varsayılan (Kanun seçilmemiş veya bilinmeyen)
            };
        }

        /// <summary>
        /// Kanun ID'sine göre SGK işveren payı oranını döndürür
        /// </summary>
        /// <param name="kanunId">Kanun ID'si (657: Devlet Memurları, 5953: Basın İş Kanunu, 854: Deniz İş Kanunu, 5510: Sosyal Sigortalar Kanunu, 0: Varsayılan)</param>
        /// <returns>SGK işveren payı oranı (yüzde olarak, örn: 21.75 = %21.75)</returns>
        public static decimal GetSgkIsverenOrani(int kanunId)
        {
            kanunId = NormalizeKanunId(kanunId);

            // Only 657 differs. Every other code, including unknown ones and 0, gets 21.75
            // percent. For example, a gross of 10,000 gives an employer share of 2,175.
            return kanunId switch
            {
                657 => 32.0m,    // Devlet Memurları Kanunu 657: İşveren SGK oranı %32
                854 => 21.75m,   // Deniz İş Kanunu 854: İşveren SGK oranı %21.75
                5953 => 21.75m,  // Basın İş Kanunu 5953: İşveren SGK oranı %21.75
                5510 => 21.75m,  // Sosyal Sigortalar Kanunu 5510: İşveren SGK oranı %21.75
                716 => 21.75m,   // Kamu Görevlileri Sendikaları ve Toplu Sözleşme Kanunu 716: İşveren SGK oranı %21.75
                796 => 21.75m,   // Türkiye İş Kurumu Kanunu 796: İşveren SGK oranı %21.75
                932 => 21.75m,   // Borçlar Kanunu 932: İşveren SGK oranı %21.75
                1475 => 21.75m,  // Eski İş Kanunu 1475: İşveren SGK oranı %21.75
                2821 => 21.75m,  // Sendikalar Kanunu 2821: İşveren SGK oranı %21.75
                4747 => 21.75m,  // İnşaat İş Kanunu 4747: İşveren SGK oranı %21.75
                4751 => 21.75m,  // İşsizlik Sigorta Kanunu 4751: İşveren SGK oranı %21.75
                4857 => 21.75m,  // İş Kanunu 4857: İşveren SGK oranı %21.75
                4925 => 21.75m,  // İş Sağlığı ve Güvenliği Kanunu 4925: İşveren SGK oranı %21.75
                5084 => 21.75m,  // Maden İş Kanunu 5084: İşveren SGK oranı %21.75
                5269 => 21.75m,  // Özel Öğretim Kurumları Kanunu 5269: İşveren SGK oranı %21.75
                5746 => 21.75m,  // Mülki İdare Amirleri Kanunu 5746: İşveren SGK oranı %21.75
                5921 => 21.75m,  // Tarım İş Kanunu 5921: İşveren SGK oranı %21.75
                6319 => 21.75m,  // Türkiye İş Kurumu Kanunu 6319: İşveren SGK oranı %21.75
                6356 => 21.75m,  // Sendikalar ve Toplu İş Sözleşmesi Kanunu 6356: İşveren SGK oranı %21.75
                6573 => 21.75m,  // Mesleki Yeterlilik Kurumu Kanunu 6573: İşveren SGK oranı %21.75
                _ => 21.75m      // Varsayılan (Kanun seçilmemiş veya bilinmeyen)
            };
        }

        /// <summary>
        /// Kanun ID'sine göre damga vergisi oranını döndürür (ortak oran)
        /// </summary>
        /// <param name="kanunId">Kanun ID'si (657: Devlet Memurları, 5953: Basın İş Kanunu, 854: Deniz İş Kanunu, 5510: Sosyal Sigortalar Kanunu, 0: Varsayılan)</param>
        /// <returns>Damga vergisi oranı (binde olarak, örn: 7.59 = binde 7.59)</returns>
        public static decimal GetDamgaVergisiOrani(int kanunId)
        {
            // Tüm kanunlar için damga vergisi oranı binde 7.59 (6109 Sayılı Kanun)
            kanunId = NormalizeKanunId(kanunId);
            // The same rate is returned for every law. It is per mille, not percent like the SGK
            // rates: a gross of 10,000 gives 10,000 × 7.59 / 1000 = 75.90.
            return 7.59m;
        }

        /// <summary>
        /// Kanun ID'sine göre kanun adını döndürür
        /// </summary>
        /// <param name="kanunId">Kanun ID'si</param>
        /// <returns>Kanun adı</returns>
        public static string GetKanunAdi(int kanunId)
        {
            kanunId = NormalizeKanunId(kanunId);

            // Unknown codes are formatted from the normalised value, not the caller's input. So a
            // definition id that maps to an unlisted code shows that code in the name.
            return kanunId switch
            {
                0 => "Varsayılan",
                657 => "657 - Devlet Memurları Kanunu",
                854 => "854 - Deniz İş Kanunu",
                5953 => "5953 - Basın İş Kanunu",
                5510 => "5510 - Sosyal Sigortalar Kanunu",
                5084 => "5084 - Maden İş Kanunu",
                1475 => "1475 - Eski İş Kanunu",
                2821 => "2821 - Sendikalar Kanunu",
                6356 => "6356 - Sendikalar ve Toplu İş Sözleşmesi Kanunu",
                932 => "932 - Borçlar Kanunu",
                796 => "796 - Türkiye İş Kurumu Kanunu",
                4751 => "4751 - İşsizlik Sigortası Kanunu",
                5269 => "5269 - Özel Öğretim Kurumları Kanunu",
                4747 => "4747 - İnşaat İş Kanunu",
                4925 => "4925 - İş Sağlığı ve Güvenliği Kanunu",
                5921 => "5921 - Tarım İş Kanunu",
                6319 => "6319 - Türkiye İş Kurumu Kanunu",
                716 => "716 - Kamu Görevlileri Sendikaları ve Toplu Sözleşme Kanunu",
                6573 => "6573 - Mesleki Yeterlilik Kurumu Kanunu",
                5746 => "5746 - Mülki İdare Amirleri Kanunu",
                4857 => "4857 - İş Kanunu",
                _ => $"{kanunId} - Bilinmeyen Kanun"
            };
        }

        /// <summary>
        /// Kanun ID'sini normalize eder.
        /// Bilinen kanun ID setine uymayan bir değer gelirse (örn. tanım kaydının id'si),
        /// PersonelKanunTanimlari üzerinden kaydın kanun koduna çevirir; bulunamazsa değeri olduğu gibi döndürür.
        /// </summary>
        public static int NormalizeKanunId(int kanunId)
        {
            // Codes in this list return immediately without touching the database. A code added to
            // the rate switches should also be added here, or it will first be looked up as a
            // definition record id.
            var original = kanunId;

            // Bilinen kanun kodları (SGK oranlarında kullanılan)
            switch (original)
            {
                case 0:
                case 657:
                case 716:
                case 796:
                case 854:
                case 932:
                case 1475:
                case 2821:
                case 4751:
                case 4857:
                case 4925:
                case 5084:
                case 5269:
                case 5510:
                case 5746:
                case 5921:
                case 5953:
                case 6319:
                case 6356:
                case 6573:
                    return original;
                default:
                    // Gelen değer bilinen kanun setinde yoksa: PersonelKanunTanimlari üzerinden gerçek kanun kodunu bulup normalize et.
                    // Örn: 116 geldiyse ve KanunId=116 kaydının KanunKodu 854 ise -> 854 döneriz.
                    try
                    {
                        // Any value outside the list above costs one database round trip on every
                        // call, and each public getter calls this method. The context is disposed
                        // when the try block ends.
                        using var baglanti = PersonelDbContextFactory.Create();
                        // FirstOrDefault takes an arbitrary record if several share the same
                        // KanunId, and yields null if there is none, which falls through to
                        // returning the input.
                        var kanunKodu = baglanti.PersonelKanunTanimlari
                            .Where(x => x.KanunId == original)
                            .Select(x => x.KanunKodu)
                            .FirstOrDefault();

                        if (!string.IsNullOrWhiteSpace(kanunKodu))
                        {
                            // KanunKodu çoğunlukla sadece kod-id olsa da, güvenli parse için sadece rakamları alırız
                            var digits = new string(kanunKodu.Where(char.IsDigit).ToArray());
                            // This fails on a code with no digits or one too long for an int, and
                            // the input is then returned unchanged.
                            if (int.TryParse(digits, out var parsed))
                            {
                                // The parsed code is not checked against the known list. An
                                // unmatched result reaches the default arms of the getters, not
                                // another lookup.
                                return parsed;
                            }
                        }
                    }
                    catch
                    {
                        // Hesaplama/tanı çekimini asla burada durdurmuyoruz; normalizasyon opsiyoneldir.
                    }

                    // Normalizasyon bulunamazsa orijinali döndür
                    return original;
            }
        }

        /// <summary>
        /// 4857 No'lu Yeni İş Kanunu oranları
        /// </summary>
        public static class IsKanunu4857
        {
            #region SGK Oranları

            // İşçi Payı
            public const decimal SgkIsciGenelSaglik = 5.0m;        // %5
            public const decimal SgkIsciIssizlik = 1.0m;          // %1
            public const decimal SgkIsciMalYasOlum = 9.0m;        // %9
            /// <summary>
            /// Totals are written by hand and not computed from the components. A changed component
            /// needs this total, and the literal in GetSgkIsciOrani, updated too.
            /// </summary>
            public const decimal SgkIsciToplam = 15.0m;            // %5 + %1 + %9

            // İşveren Payı
            public const decimal SgkIsverenGenelSaglik = 7.5m;    // %7.5
            public const decimal SgkIsverenIssizlik = 2.0m;        // %2
            public const decimal SgkIsverenMalYasOlum = 12.0m;      // %12
            public const decimal SgkIsverenKisaVade = 2.25m;       // %2.25
            /// <summary>
            /// 7.5 + 2 + 12 + 2.25 = 21.75. This must match the literal returned by
            /// GetSgkIsverenOrani for the same law.
            /// </summary>
            public const decimal SgkIsverenToplam = 21.75m;        // %7.5 + %2 + %12 + %2.25

            #endregion

            #region Damga Vergisi

            /// <summary>
            /// This matches the literal in GetDamgaVergisiOrani, which returns its own value and
            /// does not read this constant.
            /// </summary>
            public const decimal DamgaVergisiOrani = 7.59m;        // Binde 7.59 (6109 Sayılı Kanun)
            #endregion
        }

        /// <summary>
        /// 5510 No'lu Sosyal Sigortalar Kanunu oranları
        /// </summary>
        public static class SosyalSigortalar5510
        {
            #region SGK Oranları

            // İşçi Payı
            public const decimal SgkIsciGenelSaglik = 5.0m;        // %5
            public const decimal SgkIsciIssizlik = 1.0m;          // %1
            public const decimal SgkIsciMalYasOlum = 9.0m;        // %9
            public const decimal SgkIsciToplam = 15.0m;            // %5 + %1 + %9

            // İşveren Payı
            public const decimal SgkIsverenGenelSaglik = 7.5m;    // %7.5
            public const decimal SgkIsverenIssizlik = 2.0m;        // %2
            public const decimal SgkIsverenMalYasOlum = 12.0m;      // %12
            public const decimal SgkIsverenKisaVade = 2.25m;       // %2.25
            public const decimal SgkIsverenToplam = 21.75m;        // %7.5 + %2 + %12 + %2.25

            #endregion

            #region Damga Vergisi

            public const decimal DamgaVergisiOrani = 7.59m;        // Binde 7.59 (6109 Sayılı Kanun)

            #endregion
        }

        #region Kanun bazlı oranlar

        /// <summary>
        /// 854 Sayılı Deniz İş Kanunu oranları
        /// </summary>
        public static class DenizIsKanunu854
        {
            #region SGK Oranları

            // İşçi Payı
            public const decimal SgkIsciGenelSaglik = 5.0m;        // %5
            public const decimal SgkIsciIssizlik = 1.0m;          // %1
            public const decimal SgkIsciMalYasOlum = 9.0m;        // %9
            public const decimal SgkIsciToplam = 15.0m;            // %5 + %1 + %9

            // İşveren Payı
            public const decimal SgkIsverenGenelSaglik = 7.5m;    // %7.5
            public const decimal SgkIsverenIssizlik = 2.0m;        // %2
            public const decimal SgkIsverenMalYasOlum = 12.0m;      // %12
            public const decimal SgkIsverenKisaVade = 2.25m;       // %2.25
            public const decimal SgkIsverenToplam = 21.75m;        // %7.5 + %2 + %12 + %2.25

            #endregion

            #region Damga Vergisi

            public const decimal DamgaVergisiOrani = 7.59m;        // Binde 7.59 (6109 Sayılı Kanun)
            #endregion
        }

        /// <summary>
        /// 5953 Sayılı Basın İş Kanunu oranları
        /// </summary>
        public static class BasinIsKanunu5953
        {
            #region SGK Oranları

            // İşçi Payı
            public const decimal SgkIsciGenelSaglik = 5.0m;        // %5
            public const decimal SgkIsciIssizlik = 1.0m;          // %1
            public const decimal SgkIsciMalYasOlum = 9.0m;        // %9
            public const decimal SgkIsciToplam = 15.0m;            // %5 + %1 + %9

            // İşveren Payı
            public const decimal SgkIsverenGenelSaglik = 7.5m;    // %7.5
            public const decimal SgkIsverenIssizlik = 2.0m;        // %2
            public const decimal SgkIsverenMalYasOlum = 12.0m;      // %12
            public const decimal SgkIsverenKisaVade = 2.25m;       // %2.25
            public const decimal SgkIsverenToplam = 21.75m;        // %7.5 + %2 + %12 + %2.25

            #endregion

            #region Damga Vergisi

            public const decimal DamgaVergisiOrani = 7.59m;        // Binde 7.59 (6109 Sayılı Kanun)
            #endregion
        }

        /// <summary>
        /// 657 Sayılı Devlet Memurları Kanunu oranları
        /// </summary>
        public static class DevletMemurlari657
        {
            #region SGK Oranları

            // Emekli Kesimleri (Toplam 21%)
            // İşçi Payı
            public const decimal EmekliKesenegiIsci = 16.0m;       // %16
            public const decimal SaglikPrimiIsci = 5.0m;          // %5
            /// <summary>
            /// 16 + 5 = 21, matching the 657 arm of GetSgkIsciOrani. This law splits into pension
            /// and health parts instead of the three-part split used by the others.
            /// </summary>
            public const decimal SgkIsciToplam = 21.0m;            // %21 (16% + 5%)

            // İşveren Payı
            public const decimal EmekliKesenegiIsveren = 20.0m;    // %20
            public const decimal SaglikPrimiIsveren = 12.0m;     // %12
            /// <summary>
            /// 20 + 12 = 32, matching the 657 arm of GetSgkIsverenOrani.
            /// </summary>
            public const decimal SgkIsverenToplam = 32.0m;        // %32 (20% + 12%)

            #endregion

            #region Damga Vergisi

            public const decimal DamgaVergisiOrani = 7.59m;        // Binde 7.59 (6109 Sayılı Kanun)
            #endregion
        }

        #endregion
    }
}
