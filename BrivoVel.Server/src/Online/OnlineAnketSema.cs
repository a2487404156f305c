/*
 * Sets the rules for survey questions and answers exchanged with the calling API. Answer types are
 * normalised to Rating, Text or YesNo, and question lists are validated and renumbered with unique
 * codes before being mapped to API questions. After a call, answers come from the API result when
 * any carry a value. Otherwise they are pulled from the transcript by matching assistant lines to
 * question texts and parsing the next reply. Status codes 4–6 write the record's status strings,
 * which AramaSonucuBekliyor reads back and TranskriptBelgesiOlustur prints in a text document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace BrivoVel.Server.Online
{
    /// <summary>Anket cevap tipleri APİ cevap_tipi ile uyumludur.</summary>
    internal static class OnlineAnketSema
    {
        public const string CevapTipiRating = "Rating";
        public const string CevapTipiText = "Text";
        public const string CevapTipiYesNo = "YesNo";

        /// <summary>
        /// Maps the accepted spellings to one constant. For example, " puan " becomes Rating, and
        /// any text containing "Evet" becomes YesNo. Blank input gives "", and unknown values are
        /// returned trimmed but unchanged, so callers must compare against the constants.
        /// </summary>
        public static string CevapTipiNormalize(string deger)
        {
            if (string.IsNullOrWhiteSpace(deger))
                return "";
            var d = deger.Trim();
            if (string.Equals(d, CevapTipiRating, StringComparison.OrdinalIgnoreCase) || string.Equals(d, "Puan", StringComparison.OrdinalIgnoreCase))
                return CevapTipiRating;
            if (string.Equals(d, CevapTipiText, StringComparison.OrdinalIgnoreCase) || string.Equals(d, "Metin", StringComparison.OrdinalIgnoreCase))
                return CevapTipiText;
            if (string.Equals(d, CevapTipiYesNo, StringComparison.OrdinalIgnoreCase) || string.Equals(d, "EvetHayir", StringComparison.OrdinalIgnoreCase) ||
                d.IndexOf("Evet", StringComparison.OrdinalIgnoreCase) >= 0)
                return CevapTipiYesNo;
            return d;
        }

        /// <summary>
        /// Gives the Turkish label for a known type; for an unknown type it returns the original
        /// argument, untrimmed.
        /// </summary>
        public static string CevapTipiYazi(string deger)
        {
            var n = CevapTipiNormalize(deger);
            if (n == CevapTipiRating)
                return "Puan";
            if (n == CevapTipiText)
                return "Metin";
            if (n == CevapTipiYesNo)
                return "Evet/Hayır";
            return deger ?? "";
        }

        /// <summary>
        /// Builds a slug-style code. "Bizi tanıyor musunuz?" lowercases, maps ı to i, drops the
        /// question mark and turns spaces into single hyphens, giving "bizi-taniyor-musunuz".
        /// </summary>
        public static string SoruKoduOlustur(string metin, int sira)
        {
            var t = (metin ?? "").Trim().ToLowerInvariant();
            t = t.Replace("ç", "c").Replace("ğ", "g").Replace("ı", "i").Replace("ö", "o").Replace("ş", "s").Replace("ü", "u");
            var sb = new StringBuilder();
            foreach (var ch in t)
            {
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9'))
                    sb.Append(ch);
                else if ((ch == ' ' || ch == '-' || ch == '_') && sb.Length > 0 && sb[sb.Length - 1] != '-')
                    sb.Append('-');
            }
            // Removes a trailing hyphen left by a final separator. If nothing usable remains, the
            // code falls back to "soru-" plus the position.
            var kod = sb.ToString().Trim('-');
            if (string.IsNullOrEmpty(kod))
                kod = "soru-" + sira.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Cutting at 50 characters can end on a hyphen, so the string is trimmed again; the
            // result is therefore at most 50 characters.
            if (kod.Length > 50)
                kod = kod.Substring(0, 50).Trim('-');
            return kod;
        }

        /// <summary>
        /// Returns null when the list is acceptable, otherwise the first Turkish error message. It
        /// checks count, length, type, code uniqueness and rating bounds, in that order.
        /// </summary>
        public static string SorulariDogrula(IList<OnlineAnketSoruDto> sorular)
        {
            if (sorular == null)
                return "En az 1 soru girin.";
            // Questions that are null or have no text are ignored, so positions in messages and
            // generated codes count only the kept questions. SorulariNormalizeEt numbers the same
            // way.
            var liste = sorular.Where(s => s != null && !string.IsNullOrWhiteSpace(s.SoruMetni)).ToList();
            if (liste.Count < 1)
                return "En az 1 soru girin.";
            if (liste.Count > 20)
                return "Bir ankette en fazla 20 soru olabilir.";

            var kodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < liste.Count; i++)
            {
                var s = liste[i];
                var metin = (s.SoruMetni ?? "").Trim();
                var nra = i + 1;
                if (metin.Length > 500)
                    return nra.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". soru metni 500 karakteri aşamaz.";
                var tip = CevapTipiNormalize(s.CevapTipi);
                if (tip != CevapTipiRating && tip != CevapTipiText && tip != CevapTipiYesNo)
                    return nra.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". sorunun cevap tipi Puan, Metin veya Evet/Hayır olmalıdır.";
                // Unlike SorulariNormalizeEt, duplicates are rejected here rather than suffixed.
                // Two questions with the same text and no code generate the same code and fail.
                var kod = string.IsNullOrWhiteSpace(s.SoruKodu) ? SoruKoduOlustur(metin, nra) : s.SoruKodu.Trim();
                if (kod.Length > 50)
                    return nra.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". soru kodu 50 karakteri aşamaz.";
                if (!kodlar.Add(kod))
                    return "Soru kodları aynı anket içinde benzersiz olmalıdır: " + kod;
                if (tip == CevapTipiRating)
                {
                    // Missing bounds use the same defaults, 1 and 5, that SorulariNormalizeEt
                    // stores. Min must be at least 0, max at most 100, and min strictly below max.
                    var min = s.MinDeger ?? 1;
                    var max = s.MaxDeger ?? 5;
                    if (min < 0 || max > 100 || min >= max)
                        return nra.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". puan sorusunda min 0-100 arasında ve max değerinden küçük olmalıdır.";
                }
            }
            return null;
        }

        /// <summary>Soru listesini sıra numarasına göre normalize eder (SoruKodu güncellenir).</summary>
        public static List<OnlineAnketSoruDto> SorulariNormalizeEt(IList<OnlineAnketSoruDto> sorular)
        {
            // Builds new DTOs and leaves the input objects untouched. Blank questions are skipped,
            // positions are renumbered from 1, and type names are normalised but not checked.
            var sonuc = new List<OnlineAnketSoruDto>();
            if (sorular == null)
                return sonuc;
            var sira = 0;
            var kodlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in sorular)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.SoruMetni))
                    continue;
                sira++;
                var metin = s.SoruMetni.Trim();
                var tip = CevapTipiNormalize(s.CevapTipi);
                var kod = string.IsNullOrWhiteSpace(s.SoruKodu) ? SoruKoduOlustur(metin, sira) : s.SoruKodu.Trim();
                // Suffixes always go on the original code, not on the previous attempt. Three
                // questions coded "x" therefore become "x", "x-2" and "x-3".
                var baz = kod;
                var n = 2;
                while (!kodlar.Add(kod))
                {
                    var son = "-" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Keeps the code within 50 characters. A 50-character base with suffix "-2" is
                    // cut to its first 48 characters plus "-2".
                    kod = baz.Length + son.Length > 50 ? baz.Substring(0, Math.Max(1, 50 - son.Length)) + son : baz + son;
                    n++;
                }
                sonuc.Add(new OnlineAnketSoruDto
                {
                    Id = s.Id,
                    SablonId = s.SablonId,
                    SoruKodu = kod,
                    SoruMetni = metin,
                    CevapTipi = tip,
                    MinDeger = tip == CevapTipiRating ? (s.MinDeger ?? 1) : (int?)null,
                    MaxDeger = tip == CevapTipiRating ? (s.MaxDeger ?? 5) : (int?)null,
                    Sira = sira
                });
            }
            return sonuc;
        }

        /// <summary>
        /// Normalises first, so the API receives unique codes as question ids and null bounds for
        /// non-rating questions.
        /// </summary>
        public static List<AramaAnketSorusu> ApiSorularinaCevir(IList<OnlineAnketSoruDto> sorular)
        {
            var liste = new List<AramaAnketSorusu>();
            foreach (var s in SorulariNormalizeEt(sorular))
            {
                liste.Add(new AramaAnketSorusu
                {
                    Id = s.SoruKodu,
                    Text = s.SoruMetni,
                    AnswerType = s.CevapTipi,
                    MinValue = s.MinDeger,
                    MaxValue = s.MaxDeger
                });
            }
            return liste;
        }

        /// <summary>
        /// Produces the display text for a stored answer. Unanswered gives "". A rating without a
        /// number falls back to the free text. A yes/no answer without a boolean falls back to
        /// non-blank text, otherwise "".
        /// </summary>
        public static string CevapYaziOlustur(bool cevaplandi, string cevapTipi, int? puan, bool? evetHayir, string metinCevap)
        {
            if (!cevaplandi)
                return "";
            var tip = CevapTipiNormalize(cevapTipi);
            if (tip == CevapTipiRating)
                return puan.HasValue ? puan.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : (metinCevap ?? "");
            if (tip == CevapTipiYesNo)
            {
                if (evetHayir.HasValue)
                    return evetHayir.Value ? "Evet" : "Hayır";
                if (!string.IsNullOrWhiteSpace(metinCevap))
                    return metinCevap;
                return "";
            }
            return metinCevap ?? "";
        }

        /// <summary>API cevaplarında kullanıcı yanıtı var mı?</summary>
        public static bool AnketCevaplariDolu(IList<AramaAnketCevabi> cevaplar)
        {
            // Returns true if any non-null entry carries a rating, a boolean, or non-blank text,
            // whatever its declared type. An empty or null list gives false.
            if (cevaplar == null)
                return false;
            foreach (var c in cevaplar)
            {
                if (c == null)
                    continue;
                var tip = CevapTipiNormalize(c.AnswerType);
                if (tip == CevapTipiRating && c.Rating.HasValue)
                    return true;
                if (tip == CevapTipiYesNo && c.BooleanValue.HasValue)
                    return true;
                if (!string.IsNullOrWhiteSpace(c.Text))
                    return true;
                if (c.Rating.HasValue || c.BooleanValue.HasValue)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts only codes 4 (complete), 5 (incomplete) and 6 (failed); any other code throws
        /// before anything is changed. The YzDurumu strings written here are the ones that DurumAdi
        /// returns and that AramaSonucuBekliyor compares against.
        /// </summary>
        public static void AramaDurumunuAyarla(OnlineAnketArama kayit, int durumKodu)
        {
            if (kayit == null)
                throw new ArgumentNullException(nameof(kayit));
            switch (durumKodu)
            {
                case 4:
                    kayit.YzDurumu = "Anket tamamlandı";
                    kayit.DetailResult = "SurveyCompleted";
                    kayit.TaskStatus = "Succeeded";
                    break;
                case 5:
                    kayit.YzDurumu = "Anket eksik";
                    kayit.DetailResult = "SurveyIncomplete";
                    kayit.TaskStatus = "Succeeded";
                    break;
                case 6:
                    kayit.YzDurumu = "Başarısız";
                    kayit.DetailResult = "Failed";
                    kayit.TaskStatus = "Failed";
                    break;
                default:
                    throw new InvalidOperationException("Geçersiz anket durumu.");
            }
            // The result time is set only once, in local time. A later call with a different code
            // changes the status strings but keeps the first timestamp.
            if (!kayit.SonucZamani.HasValue)
                kayit.SonucZamani = DateTime.Now;
        }

        public static string DurumAdi(int durumKodu)
        {
            switch (durumKodu)
            {
                case 4:
                    return "Anket tamamlandı";
                case 5:
                    return "Anket eksik";
                case 6:
                    return "Başarısız";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Blank input, a JSON null, or any deserialisation failure all give an empty list, so
        /// callers cannot tell bad JSON from no questions.
        /// </summary>
        public static List<OnlineAnketSoruDto> SorulariJsonDan(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<OnlineAnketSoruDto>();
            try
            {
                return JsonConvert.DeserializeObject<List<OnlineAnketSoruDto>>(json) ?? new List<OnlineAnketSoruDto>();
            }
            catch
            {
                return new List<OnlineAnketSoruDto>();
            }
        }

        /// <summary>Anket arama kaydından mutabakat paneli için tam transkript belgesi üretir.</summary>
        public static string TranskriptBelgesiOlustur(
            OnlineAnketArama kayit,
            IList<AramaMutabakatTranskriptParca> parcalar,
            AramaMutabakatSonuc sonuc,
            AramaMutabakatKayit apiKayit,
            string tenantId,
            string apiAdresi,
            string firmaUnvani,
            DateTimeOffset sorgulamaZamani,
            string ekUyari,
            string sourceSystem = null)
        {
            // Uses the API transcript parts when there are any, otherwise the transcript stored on
            // the record. If both are blank, a fixed placeholder line is used instead.
            if (kayit == null)
                throw new ArgumentNullException(nameof(kayit));

            var metin = parcalar != null && parcalar.Count > 0
                ? AramaMutabakatApiIstemcisi.TranskriptMetni(parcalar)
                : (kayit.AramaTranskript ?? "").Trim();
            if (string.IsNullOrWhiteSpace(metin))
                metin = "Transkript boş.";

            // The document is a fixed sequence of header, record details, transcript, result and
            // query data. Missing values are shown as "-".
            var sb = new StringBuilder();
            sb.AppendLine("══════════════════════════════════════════════════════════════════");
            sb.AppendLine("QUANTUM ERP — YAPAY ZEKA ANKET ARAMA TRANSKRİPTİ");
            sb.AppendLine("Kurumsal delil / teknik kayıt belgesi");
            sb.AppendLine("══════════════════════════════════════════════════════════════════");
            sb.AppendLine();
            sb.AppendLine("Firma No              : " + (kayit.FirmaNo ?? kayit.FirmaNo ?? "-"));
            sb.AppendLine("Arayan ünvan          : " + (string.IsNullOrWhiteSpace(firmaUnvani) ? "-" : firmaUnvani.Trim()));
            sb.AppendLine("Anket                 : " + (kayit.AnketAdi ?? "-"));
            sb.AppendLine("Cari                  : " + (kayit.CariKodu ?? "-") + " — " + (kayit.CariAdi ?? "-"));
            sb.AppendLine("Aranan numara         : " + (string.IsNullOrWhiteSpace(kayit.Telefon) ? "-" : kayit.Telefon.Trim()));
            sb.AppendLine("Gönderim zamanı       : " + (kayit.GonderimZamani.HasValue ? kayit.GonderimZamani.Value.ToString("dd.MM.yyyy HH:mm:ss") : "-"));
            sb.AppendLine("ERP kayıt Id          : " + kayit.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Harici referans       : " + (kayit.ExternalReference ?? "-"));
            sb.AppendLine("Query GUID            : " + (kayit.AramaQueryGuid ?? "-"));
            sb.AppendLine("Kaynak sistem         : " + sourceSystem);
            sb.AppendLine("Tenant Id             : " + (string.IsNullOrWhiteSpace(tenantId) ? "-" : tenantId.Trim()));
            sb.AppendLine();
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            sb.AppendLine("GÖRÜŞME TRANSKRİPTİ");
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            sb.AppendLine(metin);
            sb.AppendLine();
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            sb.AppendLine("ANKET SONUCU");
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            sb.AppendLine("YZ durumu (ERP)       : " + (string.IsNullOrWhiteSpace(kayit.YzDurumu) ? "-" : kayit.YzDurumu.Trim()));
            sb.AppendLine("Görev durumu          : " + (kayit.TaskStatus ?? "-"));
            sb.AppendLine("Detay sonuç           : " + (kayit.DetailResult ?? "-"));
            // Each API answer is printed as question text, or its id when the text is null,
            // followed by the value that matches its normalised type.
            if (sonuc != null && sonuc.SurveyAnswers != null)
            {
                foreach (var c in sonuc.SurveyAnswers)
                {
                    if (c == null)
                        continue;
                    string cevap;
                    var tip = CevapTipiNormalize(c.AnswerType);
                    if (tip == CevapTipiRating)
                        cevap = c.Rating.HasValue ? c.Rating.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-";
                    else if (tip == CevapTipiYesNo)
                        cevap = c.BooleanValue.HasValue ? (c.BooleanValue.Value ? "Evet" : "Hayır") : "-";
                    else
                        cevap = string.IsNullOrWhiteSpace(c.Text) ? "-" : c.Text.Trim();
                    sb.AppendLine("- " + (c.Question ?? c.QuestionId ?? "") + " : " + cevap);
                }
            }
            sb.AppendLine();
            // The query time is converted to the machine's local zone and printed with its offset.
            sb.AppendLine("Sorgulama zamanı      : " + sorgulamaZamani.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz"));
            // A blank address is replaced by a fixed default rather than left out.
            sb.AppendLine("API adresi            : " + (string.IsNullOrWhiteSpace(apiAdresi) ? "https://asistan.example" : apiAdresi.Trim()));
            if (apiKayit != null && !string.IsNullOrWhiteSpace(apiKayit.Status))
                sb.AppendLine("API kuyruk durumu     : " + apiKayit.Status.Trim());
            if (!string.IsNullOrWhiteSpace(ekUyari))
            {
                sb.AppendLine();
                sb.AppendLine("Not: " + ekUyari.Trim());
            }
            // Trimming the end removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// A result is awaited only when the record has a query GUID, its task status is not
        /// terminal according to AramaMutabakatApiIstemcisi.TerminalGorev, and its ERP status is
        /// not cancelled, complete or incomplete.
        /// </summary>
        public static bool AramaSonucuBekliyor(OnlineAnketArama kayit)
        {
            if (kayit == null || string.IsNullOrWhiteSpace(kayit.AramaQueryGuid))
                return false;
            if (AramaMutabakatApiIstemcisi.TerminalGorev(kayit.TaskStatus))
                return false;
            var durum = (kayit.YzDurumu ?? "").Trim();
            if (string.Equals(durum, "İptal", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(durum, "Anket tamamlandı", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(durum, "Anket eksik", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>Anket cevapları önce API sonucundan; boşsa transkriptten (sohbet → soru eşlemesi).</summary>
        public static List<AramaAnketCevabi> CevaplariKaynaktanSec(IList<AramaAnketCevabi> apiCevaplar, string transkript, IList<OnlineAnketSoruDto> sorular)
        {
            // API answers win whenever any of them carries a value. Null entries are dropped from
            // the returned copy. Otherwise the answers are rebuilt from the transcript, which may
            // give an empty list.
            if (AnketCevaplariDolu(apiCevaplar))
            {
                var liste = new List<AramaAnketCevabi>();
                foreach (var c in apiCevaplar)
                {
                    if (c != null)
                        liste.Add(c);
                }
                return liste;
            }
            return CevaplariTranskripttenCikar(transkript, sorular);
        }

        /// <summary>Transkriptten her soruya karşılık gelen cevabı çıkarır (son arama denemesi bölümü öncelikli).</summary>
        public static List<AramaAnketCevabi> CevaplariTranskripttenCikar(string transkript, IList<OnlineAnketSoruDto> sorular)
        {
            // Returns at most one answer per normalised question. Questions whose prompt or reply
            // cannot be found are left out, so the result can be shorter than the question list.
            var sonuc = new List<AramaAnketCevabi>();
            var normalize = SorulariNormalizeEt(sorular);
            if (normalize.Count == 0 || string.IsNullOrWhiteSpace(transkript))
                return sonuc;

            var islenecek = transkript;
            // Only the text from the last retry marker onward is read, so replies from earlier
            // call attempts are ignored; without a marker the whole transcript is used.
            var denemeIndex = transkript.LastIndexOf("--- Arama denemesi", StringComparison.Ordinal);
            if (denemeIndex >= 0)
                islenecek = transkript.Substring(denemeIndex);

            // Key true marks the other party's lines, false the assistant's. Lines with neither
            // prefix are dropped, so only these two speakers take part in matching.
            var replikalar = new List<KeyValuePair<bool, string>>();
            using (var okuyucu = new StringReader(islenecek))
            {
                string satir;
                while ((satir = okuyucu.ReadLine()) != null)
                {
                    satir = satir.Trim();
                    if (satir.StartsWith("Karşı taraf:", StringComparison.OrdinalIgnoreCase))
                        replikalar.Add(new KeyValuePair<bool, string>(true, satir.Substring("Karşı taraf:".Length).Trim()));
                    else if (satir.StartsWith("Asistan:", StringComparison.OrdinalIgnoreCase))
                        replikalar.Add(new KeyValuePair<bool, string>(false, satir.Substring("Asistan:".Length).Trim()));
                }
            }

            foreach (var soru in normalize)
            {
                // Each question searches from the start of the conversation, so two questions can
                // match the same assistant line and get the same reply.
                var asistanIndex = -1;
                var soruParca = (soru.SoruMetni ?? "").Trim();
                // Matching uses at most the first 40 characters of the question text.
                if (soruParca.Length > 40)
                    soruParca = soruParca.Substring(0, 40);

                for (var i = 0; i < replikalar.Count; i++)
                {
                    if (replikalar[i].Key)
                        continue;
                    var asistan = replikalar[i].Value ?? "";
                    // A direct substring match is tried only when the prefix has at least 12
                    // characters. Shorter questions rely on SoruMetniUyar's word overlap.
                    if (soruParca.Length >= 12 && asistan.IndexOf(soruParca, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        asistanIndex = i;
                        break;
                    }
                    if (SoruMetniUyar(asistan, soru.SoruMetni))
                    {
                        asistanIndex = i;
                        break;
                    }
                }

                if (asistanIndex < 0)
                    continue;

                string kullaniciCevap = null;
                // The reply is the first non-blank line from the other party after the matched
                // prompt. Reaching another assistant line first means the question got no answer.
                for (var i = asistanIndex + 1; i < replikalar.Count; i++)
                {
                    if (replikalar[i].Key)
                    {
                        if (!string.IsNullOrWhiteSpace(replikalar[i].Value))
                        {
                            kullaniciCevap = replikalar[i].Value;
                            break;
                        }
                        continue;
                    }
                    break;
                }

                if (string.IsNullOrWhiteSpace(kullaniciCevap))
                    continue;

                var cevap = new AramaAnketCevabi
                {
                    QuestionId = soru.SoruKodu,
                    Question = soru.SoruMetni,
                    AnswerType = soru.CevapTipi
                };
                var tip = CevapTipiNormalize(soru.CevapTipi);
                // A reply that cannot be read as a number or as yes/no is kept as text, so the
                // answer is still recorded.
                if (tip == CevapTipiRating)
                {
                    cevap.Rating = PuanOku(kullaniciCevap);
                    if (!cevap.Rating.HasValue)
                        cevap.Text = kullaniciCevap;
                }
                else if (tip == CevapTipiYesNo)
                {
                    cevap.BooleanValue = EvetHayirOku(kullaniciCevap);
                    if (!cevap.BooleanValue.HasValue)
                        cevap.Text = kullaniciCevap;
                }
                else
                    cevap.Text = kullaniciCevap;

                sonuc.Add(cevap);
            }

            return sonuc;
        }

        /// <summary>
        /// Counts question words of 4 or more characters that occur anywhere in the assistant line,
        /// ignoring case. With three such words all three must appear; with one or two, every one
        /// must appear.
        /// </summary>
        private static bool SoruMetniUyar(string asistan, string soru)
        {
            if (string.IsNullOrWhiteSpace(asistan) || string.IsNullOrWhiteSpace(soru))
                return false;
            // Splitting on spaces and common punctuation keeps "musunuz?" from being counted as a
            // different word from "musunuz".
            var kelimeler = soru.Split(new[] { ' ', '?', ',', '.', '!', ':', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var eslesen = 0;
            var toplam = 0;
            foreach (var k in kelimeler)
            {
                if (k.Length < 4)
                    continue;
                toplam++;
                if (asistan.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    eslesen++;
            }
            // A question made only of short words has a total of 0 and never matches.
            return toplam > 0 && eslesen >= Math.Min(3, toplam);
        }

        /// <summary>
        /// Reads a rating from free speech. Digits win: "Puanım 4 olsun" gives 4 and "10/10" gives
        /// 10. Otherwise a Turkish number word from zero to ten is accepted when it is the whole
        /// reply or is followed by a space or comma.
        /// </summary>
        internal static int? PuanOku(string ham)
        {
            if (string.IsNullOrWhiteSpace(ham))
                return null;
            // Lowercasing with the Turkish culture turns "ALTI" into "altı" and "DÖRT" into
            // "dört", so upper-case replies still match the word table.
            var cultureTr = new System.Globalization.CultureInfo("tr-TR");
            var temiz = ham.Trim().ToLower(cultureTr);
            var rakam = new StringBuilder();
            foreach (var ch in temiz)
            {
                // Only the first run of digits is taken; reading stops at the first non-digit
                // after it.
                if (ch >= '0' && ch <= '9')
                    rakam.Append(ch);
                else if (rakam.Length > 0)
                    break;
            }
            int deger;
            // A digit run too long for an int fails to parse and falls through to the word check.
            if (rakam.Length > 0 && int.TryParse(rakam.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out deger))
                return deger;
            // The two arrays are parallel, with ASCII spellings next to the Turkish ones. Words
            // are tried in this order, so a reply starting with "beş, " returns 5.
            string[] metinler = { "sıfır", "sifir", "bir", "iki", "üç", "uc", "dört", "dort", "beş", "bes", "altı", "alti", "yedi", "sekiz", "dokuz", "on" };
            int[] sayilar = { 0, 0, 1, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 8, 9, 10 };
            for (var i = 0; i < metinler.Length; i++)
            {
                if (temiz == metinler[i] || temiz.StartsWith(metinler[i] + " ", StringComparison.Ordinal) ||
                    temiz.StartsWith(metinler[i] + ",", StringComparison.Ordinal))
                    return sayilar[i];
            }
            return null;
        }

        /// <summary>
        /// Returns true or false for recognised Turkish or English replies, or null when the reply
        /// is blank or not recognised.
        /// </summary>
        internal static bool? EvetHayirOku(string ham)
        {
            if (string.IsNullOrWhiteSpace(ham))
                return null;
            var cultureTr = new System.Globalization.CultureInfo("tr-TR");
            // Punctuation is removed first, so "Evet!" and "hayır." match exactly. "Evet, tabii"
            // becomes "evet tabii" and is caught by the prefix check below.
            var temiz = ham.Trim().ToLower(cultureTr).Replace(".", "").Replace("!", "").Replace(",", "").Replace("?", "");
            if (temiz == "evet" || temiz == "e" || temiz == "yes" || temiz == "olur" || temiz == "tamam" || temiz == "var" || temiz == "1")
                return true;
            if (temiz == "hayır" || temiz == "hayir" || temiz == "h" || temiz == "no" || temiz == "yok" || temiz == "değil" || temiz == "degil" || temiz == "0")
                return false;
            // The prefix checks run after the exact lists. Replies such as "evet efendim" count as
            // yes, but a reply that only contains "evet" later on does not.
            if (temiz.StartsWith("evet", StringComparison.Ordinal))
                return true;
            if (temiz.StartsWith("hayır", StringComparison.Ordinal) || temiz.StartsWith("hayir", StringComparison.Ordinal))
                return false;
            return null;
        }
    }
}
