using System;
using System.Collections.Generic;
using System.Text;

namespace BrivoVel.Application.SalesReports
{
    /// <summary>
    /// Fatura Fiyat kontrolü iş kuralları (UI bağımsız, unit test edilebilir).
    /// </summary>
    public static class InvoicePriceControlRules
    {
        #region Constants

        /// <summary>
        /// Fiyat karşılaştırma toleransı (fark &gt; tolerans ise hata).
        /// </summary>
        private static readonly decimal FiyatTolerans = 0.01m;

        /// <summary>
        /// İskonto karşılaştırma toleransı (fark &gt; tolerans ise hata).
        /// </summary>
        private static readonly decimal IskontoTolerans = 0.001m;

        #endregion

        #region FORM BELGE GİBİ — Beklenen iskonto

        /// <summary>
        /// Formüllerden gelen koşulu, Form Belge Gibi iskonto matrisini besleme mantığıyla
        /// [6] dizisine dönüştürür. Pozitif Isk1..Isk6 değerleri aynen aktarılır;
        /// negatif veya sıfır değerler 0.
        /// </summary>
        public static decimal[] FormBelgeYeniGibiBeklenenIskonto(KosulIskontolar kosul)
        {
            // Null gives six zeros, the same as a condition with no positive rate.
            if (kosul == null) return new decimal[6];
            return new decimal[]
            {
                kosul.Isk1 > 0m ? kosul.Isk1 : 0m,
                kosul.Isk2 > 0m ? kosul.Isk2 : 0m,
                kosul.Isk3 > 0m ? kosul.Isk3 : 0m,
                kosul.Isk4 > 0m ? kosul.Isk4 : 0m,
                kosul.Isk5 > 0m ? kosul.Isk5 : 0m,
                kosul.Isk6 > 0m ? kosul.Isk6 : 0m
            };
        }

        #endregion

        #region Koşul tipi

        /// <summary>
        /// Uygulanan iskonto değerlerini karşılaştıran koşul tipini belirler.
        /// </summary>
        public static string KosulTipiBelirle(KosulIskontolar kosulCari, KosulIskontolar kosulGenel, int cariId)
        {
            // With no customer, the result is "Genel" without looking at either condition.
            if (cariId <= 0)
                return "Genel"; /* Cari yoksa Genel */

            /* Cariye özel koşul genel koşuldan ayrışıyorsa */
            if (!IskontoEsit(kosulCari, kosulGenel))
                return "Cariye Özel";

            /* Koşul hiç yoksa */
            if (kosulCari == null || (kosulCari.Isk1 <= 0 && kosulCari.Isk2 <= 0 && kosulCari.Isk3 <= 0 && kosulCari.Isk4 <= 0 && kosulCari.Isk5 <= 0 && kosulCari.Isk6 <= 0))
                return "Koşul Yok";

            // This is reached only when the customer condition matches the general one within
            // tolerance and has at least one positive rate.
            return "Genel";
        }

        public static bool IskontoEsit(KosulIskontolar a, KosulIskontolar b)
        {
            if (a == null && b == null) return true;
            // One null side is unequal even if the other has all rates at zero.
            if (a == null || b == null) return false;
            return Math.Abs(a.Isk1 - b.Isk1) <= IskontoTolerans && Math.Abs(a.Isk2 - b.Isk2) <= IskontoTolerans
                && Math.Abs(a.Isk3 - b.Isk3) <= IskontoTolerans && Math.Abs(a.Isk4 - b.Isk4) <= IskontoTolerans
                && Math.Abs(a.Isk5 - b.Isk5) <= IskontoTolerans && Math.Abs(a.Isk6 - b.Isk6) <= IskontoTolerans;
        }

        #endregion

        #region Uyarı metni

        /// <summary>
        /// Fiyat ve iskonto farklarını tek satırda birleştiren uyarı metni (Fiyat düşük · İskonto yüksek (İsk4) [Cariye Özel]).
        /// </summary>
        public static string UyariOlustur(
            decimal uygFiyat, decimal bekFiyat, string fiyatKaynak,
            decimal[] uygIsk, decimal[] bekIsk, string kosulTipi,
            out bool fiyatHata, out bool iskontoHata)
        {
            StringBuilder sb = new StringBuilder();
            fiyatHata = false;
            iskontoHata = false;

            // Price is undefined only when the source is "Tanımsız" and the expected price is zero
            // or less. Otherwise a zero expected price goes to the tolerance check.
            if (bekFiyat <= 0m && fiyatKaynak == "Tanımsız")
            {
                fiyatHata = true;
                sb.Append("Fiyat tanımsız");
            }
            else if (Math.Abs(uygFiyat - bekFiyat) > FiyatTolerans)
            {
                fiyatHata = true;
                if (uygFiyat < bekFiyat)
                    sb.Append("Fiyat düşük");
                else
                    sb.Append("Fiyat yüksek");
            }

            bool anyHideFark = false;
            bool anySellFark = false;
            List<string> farkIskLabels = new List<string>();

            // Both arrays need at least six elements, or indexing throws.
            for (int i = 0; i < 6; i++)
            {
                if (Math.Abs(uygIsk[i] - bekIsk[i]) > IskontoTolerans)
                {
                    iskontoHata = true;
                    farkIskLabels.Add("İsk" + (i + 1).ToString());
                    // A higher applied rate counts as "yüksek". For applied [10,0,0,0,0,0] and
                    // expected [5,0,0,0,0,0] the text is "İskonto yüksek (İsk1)".
                    if (uygIsk[i] > bekIsk[i])
                        anyHideFark = true;
                    else
                        anySellFark = true;
                }
            }

            if (iskontoHata)
            {
                if (sb.Length > 0)
                    sb.Append(" · ");

                if (anyHideFark && anySellFark)
                    sb.Append("İskonto uyumsuz");
                else if (anyHideFark)
                    sb.Append("İskonto yüksek");
                else
                    sb.Append("İskonto düşük");

                if (farkIskLabels.Count > 0)
                    sb.Append(" (").Append(string.Join(",", farkIskLabels)).Append(")");

                // The condition type tags only the discount part, never a price-only warning.
                if (!string.IsNullOrEmpty(kosulTipi) && kosulTipi != "Koşul Yok")
                    sb.Append(" [").Append(kosulTipi).Append("]");
            }

            if (sb.Length == 0)
                return "Uygun";

            return sb.ToString();
        }

        /// <summary>
        /// İskonto dizisini tek satır metne dönüştürür (tooltip için).
        /// </summary>
        public static string IskontoMetni(decimal[] isk)
        {
            // Needs six elements. Trailing zeros are dropped, so 5 shows as "5".
            return string.Format("{0:0.##} / {1:0.##} / {2:0.##} / {3:0.##} / {4:0.##} / {5:0.##}",
                isk[0], isk[1], isk[2], isk[3], isk[4], isk[5]);
        }

        #endregion
    }
}
