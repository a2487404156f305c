/*
 * Wraps a tenant-scoped REST API that queues AI phone calls for balance reconciliation or surveys,
 * reads their results back and renders them for the ERP. The constructor sets up one HttpClient
 * with tenant and key headers. Every instance method sends a blocking request through that client
 * and turns each unaccepted status into an InvalidOperationException built by HataMetni, which
 * masks the service key. Static helpers prepare request fields (external references, source-system
 * identifiers, E.164 phone numbers) and map numeric or textual task and reconciliation codes to
 * Turkish grid text. TranskriptBelgesiOlustur assembles transcripts and metadata into a plain-text
 * evidence document carrying a SHA-256 digest. Olustur returns the queryGuid that the result,
 * record, transcript, cancel, retry and recording calls all take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Security.Cryptography;

namespace BrivoVel.Server.Online
{
    /// <summary>
    /// Yapay zeka arama mutabakatı (Reconciliation API v1) istemcisi.
    /// </summary>
    public sealed class AramaMutabakatApiIstemcisi : IDisposable
    {
        /// <summary>
        /// Used as the base address when the constructor receives a blank address, and printed in
        /// the transcript document when no address is passed to it.
        /// </summary>
        public const string VarsayilanApiAdresi = "https://asistan.example";

        /// <summary>Cari mutabakat araması için tek callPurpose değeri (zorunlu alan).</summary>
        public const string CallPurposeReconciliation = "Reconciliation";

        /// <summary>Anket çağrıları için callPurpose değeri (zorunlu alan; "Reconciliation" kabul edilmez).</summary>
        public const string CallPurposeSurvey = "Survey";

        /// <summary>
        /// One client per instance; it carries the tenant and key headers on every request and is
        /// released by Dispose, after which no API method can be called.
        /// </summary>
        private readonly HttpClient _http;
        private readonly string _tenantId;
        /// <summary>
        /// Kept in trimmed form so AnahtariMaskele can find and hide this exact key in messages
        /// that echo it back.
        /// </summary>
        private readonly string _serviceKey;

        public AramaMutabakatApiIstemcisi(string apiAdresi, string tenantId, string serviceKey)
        {
            // Changes process-wide ServicePointManager settings on every construction, not only
            // settings for this client.
            TlsAktifEt();

            // A null or blank address falls back to the default; a null tenant or key becomes an
            // empty string, and the matching header is then not sent.
            if (string.IsNullOrWhiteSpace(apiAdresi))
                apiAdresi = VarsayilanApiAdresi;

            // Trailing slashes are stripped here and exactly one is added back on the base
            // address. Relative paths such as "api/v1/..." therefore resolve beneath any base
            // path; without that final slash, Uri resolution would replace the base's last
            // segment.
            apiAdresi = apiAdresi.Trim().TrimEnd('/');
            _tenantId = (tenantId ?? "").Trim();
            _serviceKey = (serviceKey ?? "").Trim();

            // Redirects are not followed, so a 3xx reply reaches each method's status check and is
            // reported as an error. Gzip and deflate bodies are decompressed before being read.
            HttpClientHandler handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = false
            };

            _http = new HttpClient(handler);
            _http.BaseAddress = new Uri(apiAdresi + "/");
            // The 60-second limit applies to every request, recording downloads included. A
            // timeout surfaces as an exception from SendAsync, and only SaglikKontrolu catches it.
            _http.Timeout = TimeSpan.FromSeconds(60);
            // Turns off the Expect: 100-continue handshake for this client's requests, so POST
            // bodies are sent at once.
            _http.DefaultRequestHeaders.ExpectContinue = false;

            // Headers are added only for non-empty values, so a missing tenant or key means
            // requests go out without that header.
            if (!string.IsNullOrEmpty(_tenantId))
                _http.DefaultRequestHeaders.Add("X-Tenant-Id", _tenantId);
            if (!string.IsNullOrEmpty(_serviceKey))
                _http.DefaultRequestHeaders.Add("X-Service-Key", _serviceKey);
        }

        public void Dispose()
        {
            if (_http != null)
                _http.Dispose();
        }

        /// <summary>
        /// Checks the settings in a fixed order and returns the message of the first failing check;
        /// null means every check passed. A null AramaAktif counts as disabled.
        /// </summary>
        public static string ParametreHataMesaji(OnlineMutabakatParametreleri parametre)
        {
            if (parametre == null)
                return "Online mutabakat parametreleri tanımlı değil.";
            if (!parametre.AramaAktif.GetValueOrDefault())
                return "Yapay zeka arama mutabakatı parametrelerde açık değil.";
            if (string.IsNullOrWhiteSpace(parametre.AramaTenantId))
                return "Arama Tenant Id boş olamaz.";
            if (string.IsNullOrWhiteSpace(parametre.AramaWriterKey))
                return "Arama Writer anahtarı boş olamaz.";
            if (string.IsNullOrWhiteSpace(parametre.FirmaUnvani))
                return "Firma ünvanı (aranan şirket adı) boş olamaz.";
            return null;
        }

        /// <summary>
        /// externalReference en fazla 150 karakter; id (tenant içinde) aynı kayıt tekrarında API idempotency için kullanılır.
        /// </summary>
        public static string ExternalReferenceOlustur(string sirketNo, int id)
        {
            // A blank company number becomes "0". Example: (" 12 ", 345) gives "12-CHM-345".
            // Truncation keeps the first 150 characters, so on an over-long company number the id
            // suffix is cut first.
            string s = string.IsNullOrWhiteSpace(sirketNo) ? "0" : sirketNo.Trim();
            string refDeger = s + "-CHM-" + id.ToString(CultureInfo.InvariantCulture);
            if (refDeger.Length > 150)
                refDeger = refDeger.Substring(0, 150);
            return refDeger;
        }

        /// <summary>
        /// Anket çağrıları için externalReference (CHM yerine ANK öneki).
        /// </summary>
        public static string AnketExternalReferenceOlustur(string sirketNo, int id)
        {
            // Same scheme as ExternalReferenceOlustur with "-ANK-", so a survey and a
            // reconciliation with equal ids get distinct references, e.g. "12-ANK-345" versus
            // "12-CHM-345".
            string s = string.IsNullOrWhiteSpace(sirketNo) ? "0" : sirketNo.Trim();
            string refDeger = s + "-ANK-" + id.ToString(CultureInfo.InvariantCulture);
            if (refDeger.Length > 150)
                refDeger = refDeger.Substring(0, 150);
            return refDeger;
        }

        /// <summary>
        /// Kaynak sistem otomatik üretilmez; her zaman açıkça verilmelidir.
        /// </summary>
        public static string SourceSystemOlustur()
        {
            // Throws unconditionally. Olustur calls it for a blank SourceSystem, so every request
            // must already carry a source system (for instance from SourceSystemBirlestir), or
            // creation fails before any HTTP traffic.
            throw new InvalidOperationException("Kaynak sistem açıkça belirtilmelidir.");
        }

        /// <summary>
        /// API: maks 100, [A-Za-z0-9_-]. Sunucu, vergi no ve firma kodu üçlüsünden oluşur.
        /// </summary>
        public static string SourceSystemBirlestir(string sunucu, string vergiNo, string sirketKodu)
        {
            // The tax part is capped at 20 characters and the company code at 30, and two
            // separators are reserved, which leaves at least 48 for the server part. The joined
            // value therefore stays within 100 characters of the set Olustur checks.
            string vergi = SourceSystemParcasi(vergiNo, 20, "0");
            string firma = SourceSystemParcasi(sirketKodu, 30, "0");
            // Example: ("Şube Sunucu 1", "123 456", "AB.01") gives vergi "123-456" and firma
            // "AB-01". The server budget is 100-7-5-2=86, and the result is
            // "Sube-Sunucu-1-123-456-AB-01".
            int azamiSunucu = 100 - vergi.Length - firma.Length - 2;
            if (azamiSunucu < 1)
                azamiSunucu = 1;
            string sunucuParca = SourceSystemParcasi(sunucu, azamiSunucu, "erp");
            return sunucuParca + "-" + vergi + "-" + firma;
        }

        /// <summary>
        /// Turns free text into one identifier segment. Turkish letters are transliterated; ASCII
        /// letters, digits and underscore are kept. Every run of other characters, including '-'
        /// itself and non-Turkish accented letters, collapses into a single '-'. When nothing
        /// survives, the fallback is returned, cut to the limit; " .. " gives the fallback, for
        /// example.
        /// </summary>
        private static string SourceSystemParcasi(string ham, int azami, string yedek)
        {
            if (azami < 1)
                azami = 1;

            string metin = TurkceAscii(ham);
            if (string.IsNullOrWhiteSpace(metin))
                return Sinirla(yedek, azami);

            StringBuilder sb = new StringBuilder();
            bool sonTire = false;
            // Leading separators never appear because a dash is appended only once the builder
            // already holds content.
            foreach (char c in metin.Trim())
            {
                // && binds tighter than ||, so this reads as three character ranges plus
                // underscore.
                bool harfRakam = c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z'
                    || c >= '0' && c <= '9' || c == '_';
                if (harfRakam)
                {
                    sb.Append(c);
                    sonTire = false;
                }
                else if (!sonTire && sb.Length > 0)
                {
                    sb.Append('-');
                    sonTire = true;
                }

                // Length is checked after each single-character append, so the builder never
                // exceeds azami; removing trailing dashes afterwards can only shorten it.
                if (sb.Length >= azami)
                    break;
            }

            // Drops a dash left by trailing punctuation or by the length cut: "AB.01." becomes
            // "AB-01-" and then "AB-01".
            while (sb.Length > 0 && sb[sb.Length - 1] == '-')
                sb.Length--;

            string parca = sb.ToString();
            if (string.IsNullOrEmpty(parca))
                return Sinirla(yedek, azami);
            return parca;
        }

        /// <summary>
        /// Returns at most the first azami characters; null becomes an empty string.
        /// </summary>
        private static string Sinirla(string deger, int azami)
        {
            if (string.IsNullOrEmpty(deger) || deger.Length <= azami)
                return deger ?? "";
            return deger.Substring(0, azami);
        }

        /// <summary>
        /// Maps only the six Turkish upper/lower letter pairs to ASCII ("İ" to "I", "ı" to "i" and
        /// so on). Any other non-ASCII character passes through and is later treated as a separator
        /// by SourceSystemParcasi.
        /// </summary>
        private static string TurkceAscii(string metin)
        {
            if (string.IsNullOrEmpty(metin))
                return metin;

            return metin
                .Replace("İ", "I")
                .Replace("ı", "i")
                .Replace("Ş", "S")
                .Replace("ş", "s")
                .Replace("Ğ", "G")
                .Replace("ğ", "g")
                .Replace("Ü", "U")
                .Replace("ü", "u")
                .Replace("Ö", "O")
                .Replace("ö", "o")
                .Replace("Ç", "C")
                .Replace("ç", "c");
        }

        /// <summary>
        /// Türkiye numarasını API ile uyumlu +905... E.164 biçimine çevirir (örn. 05321234567).
        /// </summary>
        public static string TelefonaE164(string ham)
        {
            // Returns null for blank input, for input without digits, and for any result that
            // fails the E.164 pattern. Spaces, brackets, dashes and letters are all discarded
            // before the checks.
            if (string.IsNullOrWhiteSpace(ham))
                return null;

            string temiz = ham.Trim();
            // '+' counts only at the start of the trimmed text. When present, the digits are taken
            // as a full international number with no Turkish rewriting, e.g. "+90 (532) 123 45 67"
            // gives "+905321234567".
            bool artili = temiz.StartsWith("+", StringComparison.Ordinal);
            StringBuilder rakam = new StringBuilder();
            foreach (char c in temiz)
            {
                if (char.IsDigit(c))
                    rakam.Append(c);
            }

            string r = rakam.ToString();
            if (string.IsNullOrEmpty(r))
                return null;

            if (artili)
            {
                string tamArti = "+" + r;
                if (!GecerliE164(tamArti))
                    return null;
                return tamArti;
            }

            // Removes the international prefix: "00905321234567" becomes "905321234567", which
            // matches none of the rewrites below and ends as "+905321234567".
            if (r.StartsWith("00", StringComparison.Ordinal))
                r = r.Substring(2);

            // Rewrites national forms to country code 90. "05321234567" (11 digits with a leading
            // 0) becomes "905321234567", and "5321234567" gets 90 prepended. Any other 10-digit
            // number not starting with 90 also gets 90, e.g. "2121234567" becomes "902121234567".
            // Other lengths pass unchanged and depend on the pattern check alone.
            if (r.StartsWith("0", StringComparison.Ordinal) && r.Length == 11)
                r = "90" + r.Substring(1);
            else if (r.Length == 10 && r.StartsWith("5", StringComparison.Ordinal))
                r = "90" + r;
            else if (!r.StartsWith("90", StringComparison.Ordinal) && r.Length == 10)
                r = "90" + r;

            string sonuc = "+" + r;
            if (!GecerliE164(sonuc))
                return null;
            return sonuc;
        }

        /// <summary>
        /// Requires a plus sign, a non-zero first digit and 8 to 15 digits in total.
        /// </summary>
        private static bool GecerliE164(string deger)
        {
            return !string.IsNullOrEmpty(deger)
                && Regex.IsMatch(deger, @"^\+[1-9]\d{7,14}$");
        }

        /// <summary>
        /// ERP online grid metni — mutabakat sonucu reconciliationStatus / detailResult üzerinden belirlenir.
        /// taskStatus (Succeeded vb.) mutabakat durumu yerine kullanılmaz.
        /// </summary>
        public static string GorevDurumuYazi(AramaMutabakatSonuc sonuc)
        {
            // Result-object overload. The reconciliation status is merged with detailResult first,
            // so a detailResult of "Agreed" or "0" still yields "Mutabık" when
            // reconciliationStatus is empty. The full overload then normalizes the
            // already-normalized value again, which leaves it unchanged.
            if (sonuc == null)
                return "";

            string rd = MutabakatDurumuNormalize(sonuc.ReconciliationStatus, sonuc.DetailResult);
            string sonucMetni = GorevDurumuYazi(
                TaskStatusNormalize(sonuc.TaskStatus),
                rd,
                sonuc.AttemptCount,
                sonuc.CounterpartyBalance,
                sonuc.CounterpartyCurrency,
                sonuc.SpecialNote,
                sonuc.DetailResult);

            // When the composed text is empty (no usable status, no attempts, no balance and no
            // note), falls back to the Turkish detail text, e.g. "NoAnswer" gives "Cevap yok".
            if (string.IsNullOrEmpty(sonucMetni) && !string.IsNullOrWhiteSpace(sonuc.DetailResult))
                sonucMetni = DetailResultTurkce(sonuc.DetailResult);

            return sonucMetni;
        }

        public static string GorevDurumuYazi(
            string taskStatus,
            string reconciliationStatus,
            int? attemptCount,
            decimal? karsiBakiye,
            string karsiDoviz,
            string ozelNot)
        {
            // Passes null for detailResult, so the survey texts "Anket tamamlandı" and "Anket
            // eksik" cannot come out of this overload.
            return GorevDurumuYazi(
                taskStatus,
                reconciliationStatus,
                attemptCount,
                karsiBakiye,
                karsiDoviz,
                ozelNot,
                null);
        }

        public static string GorevDurumuYazi(
            string taskStatus,
            string reconciliationStatus,
            int? attemptCount,
            decimal? karsiBakiye,
            string karsiDoviz,
            string ozelNot,
            string detailResult)
        {
            // The task status decides the base text; the reconciliation status matters only for
            // finished tasks and unknown codes. The switch compares case-sensitively, so
            // "succeeded" in lower case reaches default and shows as raw text unless an outcome is
            // known.
            string taskN = TaskStatusNormalize(taskStatus);
            string rd = MutabakatDurumuNormalize(reconciliationStatus, null);
            string sonuc;

            switch (taskN)
            {
                case "Succeeded":
                case "Completed":
                    // For a finished task, the agreed/disputed outcome wins over survey detail,
                    // and survey detail wins over plain "Tamamlandı".
                    if (string.Equals(rd, "Agreed", StringComparison.OrdinalIgnoreCase))
                        sonuc = "Mutabık";
                    else if (string.Equals(rd, "Disputed", StringComparison.OrdinalIgnoreCase))
                        sonuc = "Mutabık değil";
                    else if (string.Equals(detailResult, "SurveyCompleted", StringComparison.OrdinalIgnoreCase))
                        sonuc = "Anket tamamlandı";
                    else if (string.Equals(detailResult, "SurveyIncomplete", StringComparison.OrdinalIgnoreCase))
                        sonuc = "Anket eksik";
                    else
                        sonuc = "Tamamlandı";
                    break;
                case "Declined":
                    sonuc = "Reddedildi";
                    break;
                case "Cancelled":
                    sonuc = "İptal";
                    break;
                case "Failed":
                    sonuc = "Başarısız";
                    break;
                case "Queued":
                    sonuc = "Kuyrukta";
                    break;
                case "Dialing":
                case "Calling":
                    sonuc = "Aranıyor";
                    break;
                case "InConversation":
                    sonuc = "Görüşmede";
                    break;
                // AwaitingResult shares the text "Kuyrukta" with Queued, so the grid shows both
                // the same way.
                case "AwaitingResult":
                    sonuc = "Kuyrukta";
                    break;
                case "RetryScheduled":
                    sonuc = "Tekrar zamanlandı";
                    break;
                default:
                    // Unknown or empty task codes still show a known agreed/disputed outcome.
                    // Otherwise the normalized code itself is shown, or an empty string when it is
                    // blank.
                    if (string.Equals(rd, "Agreed", StringComparison.OrdinalIgnoreCase))
                        sonuc = "Mutabık";
                    else if (string.Equals(rd, "Disputed", StringComparison.OrdinalIgnoreCase))
                        sonuc = "Mutabık değil";
                    else
                        sonuc = string.IsNullOrWhiteSpace(taskN) ? "" : taskN;
                    break;
            }

            // The attempt count is added only when positive. Example: base "Mutabık" with 2
            // attempts gives "Mutabık (Arama sayısı: 2)"; an empty base gives "Arama sayısı: 2".
            if (attemptCount.HasValue && attemptCount.Value > 0)
            {
                sonuc = string.IsNullOrEmpty(sonuc)
                    ? ("Arama sayısı: " + attemptCount.Value)
                    : (sonuc + " (Arama sayısı: " + attemptCount.Value + ")");
            }

            // The counter balance uses Turkish number formatting and defaults to TRY: 1234.5
            // appends " — Karşı bakiye: 1.234,50 TRY". It is appended even to an empty base, and
            // the text then begins with the separator.
            if (karsiBakiye.HasValue)
            {
                string dvz = string.IsNullOrWhiteSpace(karsiDoviz) ? "TRY" : karsiDoviz.Trim();
                sonuc += " — Karşı bakiye: " + karsiBakiye.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + dvz;
            }
            // The trimmed note becomes the whole text when nothing precedes it; otherwise it is
            // joined with " — ".
            if (!string.IsNullOrWhiteSpace(ozelNot))
                sonuc = string.IsNullOrEmpty(sonuc) ? ozelNot.Trim() : (sonuc + " — " + ozelNot.Trim());
            return sonuc;
        }

        /// <summary>
        /// reconciliationStatus takes precedence. detailResult is consulted only when the first
        /// normalizes to nothing, and null comes back when neither is recognized.
        /// </summary>
        public static string MutabakatDurumuNormalize(string reconciliationStatus, string detailResult)
        {
            string kod = MutabakatKoduNormalize(reconciliationStatus);
            if (!string.IsNullOrEmpty(kod))
                return kod;
            return MutabakatKoduNormalize(detailResult);
        }

        /// <summary>
        /// Sayısal veya farklı yazımları tekil görev durumu anahtarına çevirir.
        /// </summary>
        public static string TaskStatusNormalize(string taskStatus)
        {
            // Maps numeric codes 0 to 4 onto names, e.g. "3" gives "Succeeded". Every other value
            // comes back trimmed with its case kept, so textual statuses pass through untouched.
            if (string.IsNullOrWhiteSpace(taskStatus))
                return "";

            string t = taskStatus.Trim();
            switch (t)
            {
                case "0":
                    return "AwaitingResult";
                case "1":
                    return "Calling";
                case "2":
                    return "InConversation";
                case "3":
                    return "Succeeded";
                case "4":
                    return "Failed";
                default:
                    return t;
            }
        }

        /// <summary>
        /// The numeric meaning here differs from task codes: "0" is Agreed and "1" is Disputed,
        /// while TaskStatusNormalize reads "0" as AwaitingResult. Text comparisons ignore case, and
        /// anything else returns null.
        /// </summary>
        private static string MutabakatKoduNormalize(string deger)
        {
            if (string.IsNullOrWhiteSpace(deger))
                return null;

            string t = deger.Trim();
            if (string.Equals(t, "Agreed", StringComparison.OrdinalIgnoreCase) || t == "0")
                return "Agreed";
            if (string.Equals(t, "Disputed", StringComparison.OrdinalIgnoreCase) || t == "1")
                return "Disputed";
            return null;
        }

        /// <summary>
        /// Agreed and Disputed, in text or numeric form, are checked first, so "0" gives "Mutabık".
        /// Other detail codes are matched case-sensitively, and unknown values come back trimmed.
        /// </summary>
        public static string DetailResultTurkce(string detailResult)
        {
            if (string.IsNullOrWhiteSpace(detailResult))
                return "";

            string t = detailResult.Trim();
            string mutabakat = MutabakatKoduNormalize(t);
            if (string.Equals(mutabakat, "Agreed", StringComparison.OrdinalIgnoreCase))
                return "Mutabık";
            if (string.Equals(mutabakat, "Disputed", StringComparison.OrdinalIgnoreCase))
                return "Mutabık değil";

            switch (t)
            {
                case "UnauthorizedPerson":
                    return "Yetkisiz kişi";
                case "CallbackRequested":
                    return "Geri arama istendi";
                case "Declined":
                    return "Reddedildi";
                case "NoAnswer":
                    return "Cevap yok";
                case "Busy":
                    return "Meşgul";
                case "Failed":
                    return "Başarısız";
                case "SurveyCompleted":
                    return "Anket tamamlandı";
                case "SurveyIncomplete":
                    return "Anket eksik";
                default:
                    return t;
            }
        }

        /// <summary>
        /// Terminal states are Succeeded, Failed, Completed, Declined and Cancelled, compared
        /// ignoring case after numeric mapping. So "3" and "4" are terminal, while "0",
        /// "RetryScheduled" and blank values are not.
        /// </summary>
        public static bool TerminalGorev(string taskStatus)
        {
            if (string.IsNullOrWhiteSpace(taskStatus))
                return false;

            string t = TaskStatusNormalize(taskStatus);
            return string.Equals(t, "Succeeded", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Completed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Declined", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Cancelled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Anket cevaplarını normalize eder (ör. metin boşsa <c>Value</c> ile doldurur).
        /// </summary>
        public static void AnketCevaplariniNormalize(IList<AramaAnketCevabi> cevaplar)
        {
            // Changes each answer in place and skips a null list or null entries. Each fill
            // happens only when its target is empty, so a second run over the same list changes
            // nothing.
            if (cevaplar == null)
                return;

            foreach (AramaAnketCevabi cevap in cevaplar)
            {
                if (cevap == null)
                    continue;

                // A missing QuestionId is taken from Id.
                if (string.IsNullOrWhiteSpace(cevap.QuestionId) && !string.IsNullOrWhiteSpace(cevap.Id))
                    cevap.QuestionId = cevap.Id;

                // Blank text is filled from Value first and from Answer only when Value is blank
                // too.
                if (string.IsNullOrWhiteSpace(cevap.Text))
                {
                    if (!string.IsNullOrWhiteSpace(cevap.Value))
                        cevap.Text = cevap.Value;
                    else if (!string.IsNullOrWhiteSpace(cevap.Answer))
                        cevap.Text = cevap.Answer;
                }

                // A missing BooleanValue is copied from Boolean and may stay null.
                if (!cevap.BooleanValue.HasValue)
                    cevap.BooleanValue = cevap.Boolean;

                // Rating is parsed from Text only for AnswerType "Rating" in any case: Text " 4 "
                // gives 4, while "4.5" or a word leaves Rating null.
                if (!cevap.Rating.HasValue
                    && string.Equals(cevap.AnswerType, "Rating", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(cevap.Text))
                {
                    int puan;
                    if (int.TryParse(cevap.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out puan))
                        cevap.Rating = puan;
                }
            }
        }

        // ---------------------------------------------------------------
        // AÇIK API METOTLARI
        // ---------------------------------------------------------------

        public bool SaglikKontrolu(out string mesaj)
        {
            // Blocking GET of health/ready, where only 200 counts as ready. Any exception, such as
            // a timeout or a refused connection, becomes false with the exception message
            // key-masked.
            try
            {
                using (HttpRequestMessage istek = new HttpRequestMessage(HttpMethod.Get, "health/ready"))
                using (HttpResponseMessage yanit = _http.SendAsync(istek).GetAwaiter().GetResult())
                {
                    if (yanit.StatusCode == HttpStatusCode.OK)
                    {
                        mesaj = "Servis hazır.";
                        return true;
                    }
                    mesaj = "Servis yanıtı: " + (int)yanit.StatusCode + " " + yanit.ReasonPhrase;
                    // 503 replaces the generic status text with a hint about the service's SQL or
                    // encryption key.
                    if (yanit.StatusCode == HttpStatusCode.ServiceUnavailable)
                        mesaj = "Servis hazır değil (503). SQL veya şifreleme anahtarı kontrol edin.";
                    return false;
                }
            }
            catch (Exception ex)
            {
                mesaj = AnahtariMaskele(ex.Message);
                return false;
            }
        }

        /// <summary>POST /api/v1/reconciliation-calls — Mutabakat veya anket çağrısını kuyruğa alır.</summary>
        public AramaMutabakatOlusturYanit Olustur(AramaMutabakatOlusturIstek istek)
        {
            if (istek == null)
                throw new ArgumentNullException("istek");

            // A blank SourceSystem goes to SourceSystemOlustur, which throws. A supplied value is
            // trimmed in place on the caller's object.
            if (string.IsNullOrWhiteSpace(istek.SourceSystem))
                istek.SourceSystem = SourceSystemOlustur();
            else
                istek.SourceSystem = istek.SourceSystem.Trim();

            // Uses the same character set and 1 to 100 length that SourceSystemBirlestir produces,
            // so a malformed value fails here before any request is sent.
            if (string.IsNullOrWhiteSpace(istek.SourceSystem)
                || !Regex.IsMatch(istek.SourceSystem, @"^[A-Za-z0-9_-]{1,100}$"))
                throw new InvalidOperationException("Kaynak sistem (sourceSystem) API kuralına uymuyor.");

            // Uses default Newtonsoft settings, so JSON property names come from the request
            // type's own names or attributes.
            string json = JsonConvert.SerializeObject(istek);
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, "api/v1/reconciliation-calls"))
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using (HttpResponseMessage yanit = _http.SendAsync(req).GetAwaiter().GetResult())
                {
                    string govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // Accepts only 200 and 201 here; any other status, other 2xx codes included,
                    // becomes an exception carrying the API's message.
                    if (yanit.StatusCode != HttpStatusCode.OK && yanit.StatusCode != HttpStatusCode.Created)
                        throw new InvalidOperationException(HataMetni(yanit.StatusCode, govde));

                    AramaMutabakatOlusturYanit sonuc = JsonConvert.DeserializeObject<AramaMutabakatOlusturYanit>(govde);
                    if (sonuc == null)
                        throw new InvalidOperationException("API yanıtı okunamadı.");
                    // A response carrying only id has it copied into QueryGuid. An empty GUID
                    // after that is an error, since every later call on the call needs it.
                    if (sonuc.QueryGuid == Guid.Empty && sonuc.Id != Guid.Empty)
                        sonuc.QueryGuid = sonuc.Id;
                    if (sonuc.QueryGuid == Guid.Empty)
                        throw new InvalidOperationException("API queryGuid döndürmedi.");

                    return sonuc;
                }
            }
        }

        /// <summary>GET /api/v1/reconciliation-calls/{queryGuid}/result — Görüşme tamamlandıktan sonra sonuç raporu.</summary>
        public AramaMutabakatSonuc SonucGetir(string queryGuid)
        {
            // The queryGuid is escaped into the path without a blank check, unlike SesKaydiIndir.
            string yol = "api/v1/reconciliation-calls/" + Uri.EscapeDataString(queryGuid) + "/result";
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, yol))
            using (HttpResponseMessage yanit = _http.SendAsync(req).GetAwaiter().GetResult())
            {
                string govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!yanit.IsSuccessStatusCode)
                    throw new InvalidOperationException(HataMetni(yanit.StatusCode, govde));

                AramaMutabakatSonuc sonuc = JsonConvert.DeserializeObject<AramaMutabakatSonuc>(govde);
                if (sonuc == null)
                    throw new InvalidOperationException("API sonuç yanıtı okunamadı.");

                // Second pass over the raw JSON: statuses may arrive as numbers or strings, and
                // JsonDurumTokenMetni turns either into text that replaces the typed value when
                // non-empty.
                try
                {
                    JObject root = JObject.Parse(govde);
                    string taskRaw = JsonDurumTokenMetni(root["taskStatus"]);
                    string recRaw = JsonDurumTokenMetni(root["reconciliationStatus"]);
                    string detailRaw = JsonDurumTokenMetni(root["detailResult"]);
                    if (!string.IsNullOrEmpty(taskRaw))
                        sonuc.TaskStatus = taskRaw;
                    if (!string.IsNullOrEmpty(recRaw))
                        sonuc.ReconciliationStatus = recRaw;
                    if (!string.IsNullOrEmpty(detailRaw))
                        sonuc.DetailResult = detailRaw;

                    // Alternate keys are tried only when the typed result has no answers:
                    // top-level surveyAnswers, answers, survey_answers, then surveyAnswers or
                    // answers inside a "result" object. Only an array is accepted.
                    if (sonuc.SurveyAnswers == null || sonuc.SurveyAnswers.Count == 0)
                    {
                        JToken anketToken = root["surveyAnswers"]
                            ?? root["answers"]
                            ?? root["survey_answers"];
                        if (anketToken == null && root["result"] is JObject sonucObj)
                            anketToken = sonucObj["surveyAnswers"] ?? sonucObj["answers"];
                        if (anketToken != null && anketToken.Type == JTokenType.Array)
                            sonuc.SurveyAnswers = anketToken.ToObject<List<AramaAnketCevabi>>();
                    }

                    AnketCevaplariniNormalize(sonuc.SurveyAnswers);
                }
                catch
                {
                    // ham metin çözülemezse ilk nesne kullanılır
                }
                // Runs after the try block, so answers are normalized even when the raw parse
                // failed, e.g. on a body that is not a JSON object.
                AnketCevaplariniNormalize(sonuc.SurveyAnswers);

                // Maps numeric task codes after the raw override, e.g. a raw 3 becomes "3" and
                // then "Succeeded".
                if (!string.IsNullOrWhiteSpace(sonuc.TaskStatus))
                    sonuc.TaskStatus = TaskStatusNormalize(sonuc.TaskStatus);

                // ReconciliationStatus is overwritten with Agreed or Disputed derived from it or
                // from detailResult; unrecognized values keep their raw text.
                string rdNorm = MutabakatDurumuNormalize(sonuc.ReconciliationStatus, sonuc.DetailResult);
                if (!string.IsNullOrEmpty(rdNorm))
                    sonuc.ReconciliationStatus = rdNorm;

                return sonuc;
            }
        }

        /// <summary>grid dönüşümü taskStatus/reconciliationStatus — sayı veya metin</summary>
        private static string JsonDurumTokenMetni(JToken token)
        {
            // Null and undefined tokens give null. Integers become invariant digits, so the
            // normalizers can map them. Strings are trimmed, other token types use their JSON
            // text, and whitespace-only text gives null.
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
                return null;

            if (token.Type == JTokenType.Integer)
                return token.Value<int>().ToString(CultureInfo.InvariantCulture);

            string metin = token.Type == JTokenType.String
                ? token.Value<string>()
                : token.ToString();

            if (!string.IsNullOrWhiteSpace(metin))
                return metin.Trim();

            return null;
        }

        /// <summary>POST /api/v1/reconciliation-calls/{queryGuid}/cancel</summary>
        public void Iptal(string queryGuid)
        {
            // Sends an empty JSON object; a state that does not allow cancelling comes back as an
            // error status and is thrown as such.
            PostBos("api/v1/reconciliation-calls/" + Uri.EscapeDataString(queryGuid) + "/cancel");
        }

        /// <summary>POST /api/v1/reconciliation-calls/{queryGuid}/retry — Başarısız görevi yeniden kuyruğa alır.</summary>
        public void TekrarDene(string queryGuid)
        {
            // Same empty-body POST as Iptal, against the retry endpoint.
            PostBos("api/v1/reconciliation-calls/" + Uri.EscapeDataString(queryGuid) + "/retry");
        }

        /// <summary>GET /api/v1/reconciliation-calls/{queryGuid}</summary>
        public AramaMutabakatKayit KayitGetir(string queryGuid)
        {
            // Accepts any 2xx. QueryGuid falls back to Id, but unlike Olustur an empty GUID is not
            // treated as an error.
            string yol = "api/v1/reconciliation-calls/" + Uri.EscapeDataString(queryGuid);
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, yol))
            using (HttpResponseMessage yanit = _http.SendAsync(req).GetAwaiter().GetResult())
            {
                string govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!yanit.IsSuccessStatusCode)
                    throw new InvalidOperationException(HataMetni(yanit.StatusCode, govde));

                AramaMutabakatKayit kayit = JsonConvert.DeserializeObject<AramaMutabakatKayit>(govde);
                if (kayit == null)
                    throw new InvalidOperationException("API kayıt yanıtı okunamadı.");
                if (kayit.QueryGuid == Guid.Empty && kayit.Id != Guid.Empty)
                    kayit.QueryGuid = kayit.Id;
                return kayit;
            }
        }

        /// <summary>GET /api/v1/reconciliation-calls/{queryGuid}/transcript</summary>
        public List<AramaMutabakatTranskriptParca> Transkript(string queryGuid)
        {
            string yol = "api/v1/reconciliation-calls/" + Uri.EscapeDataString(queryGuid) + "/transcript";
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, yol))
            using (HttpResponseMessage yanit = _http.SendAsync(req).GetAwaiter().GetResult())
            {
                string govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!yanit.IsSuccessStatusCode)
                    throw new InvalidOperationException(HataMetni(yanit.StatusCode, govde));

                // A "null" or empty body yields an empty list rather than null.
                List<AramaMutabakatTranskriptParca> liste = JsonConvert.DeserializeObject<List<AramaMutabakatTranskriptParca>>(govde);
                return liste ?? new List<AramaMutabakatTranskriptParca>();
            }
        }

        /// <summary>
        /// GET /api/v1/reconciliation-calls/{queryGuid}/recording — Görüşme ses kaydı.
        /// Okuma/Yönetim anahtarı gerekir; Writer anahtarı ses dosyasını indiremez.
        /// </summary>
        public byte[] SesKaydiIndir(string queryGuid)
        {
            // Only this method rejects a blank queryGuid, and it trims the value before escaping
            // it.
            if (string.IsNullOrWhiteSpace(queryGuid))
                throw new ArgumentException("Query GUID boş olamaz.", "queryGuid");

            string yol = "api/v1/reconciliation-calls/" + Uri.EscapeDataString(queryGuid.Trim()) + "/recording";
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, yol))
            using (HttpResponseMessage yanit = _http.SendAsync(req).GetAwaiter().GetResult())
            {
                // 404 and 403 get specific messages before the generic check; the error body is
                // read only for other failures.
                if (yanit.StatusCode == HttpStatusCode.NotFound)
                    throw new InvalidOperationException("Ses kaydı bulunamadı. Kayıt henüz oluşmamış, saklama süresi dolmuş veya tenant için kayıt kapalı olabilir.");
                if (yanit.StatusCode == HttpStatusCode.Forbidden)
                    throw new InvalidOperationException("Ses kaydı için Reader veya Admin anahtarı gerekir. Writer anahtarıyla indirme yapılamaz.");
                if (!yanit.IsSuccessStatusCode)
                {
                    string hata = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new InvalidOperationException(HataMetni(yanit.StatusCode, hata));
                }

                // The whole recording is buffered in memory, and an empty body is treated as an
                // error.
                byte[] icerik = yanit.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                if (icerik == null || icerik.Length == 0)
                    throw new InvalidOperationException("Ses kaydı boş döndü.");
                return icerik;
            }
        }

        /// <summary>
        /// API transkript parçalarını okunabilir metne çevirir.
        /// Konuşmacı: user = Karşı taraf, diğerleri = Asistan. Her arama denemesi ayrı başlıklanır.
        /// </summary>
        public static string TranskriptMetni(IEnumerable<AramaMutabakatTranskriptParca> parcalar)
        {
            if (parcalar == null)
                return "";

            StringBuilder sb = new StringBuilder();
            // The int.MinValue start value makes the first part always open with a header, even
            // when its attempt number is 0.
            int sonDeneme = int.MinValue;
            // Sorting by attempt and then by sequence groups each call's lines together whatever
            // order the API returned them in.
            foreach (AramaMutabakatTranskriptParca parca in parcalar.OrderBy(p => p.AttemptNo).ThenBy(p => p.Sequence))
            {
                if (parca.AttemptNo != sonDeneme)
                {
                    // A blank line separates attempts; none is written before the first header.
                    if (sb.Length > 0)
                        sb.AppendLine();
                    sb.AppendLine("--- Arama denemesi #" + parca.AttemptNo.ToString(CultureInfo.InvariantCulture) + " ---");
                    sonDeneme = parca.AttemptNo;
                }

                string zamanEtiketi = TranskriptParcaZamanMetni(parca);
                if (!string.IsNullOrEmpty(zamanEtiketi))
                {
                    sb.Append(zamanEtiketi);
                    sb.Append(' ');
                }

                // Only "user", in any case, counts as the counter party; a null or any other
                // speaker is labelled as the assistant.
                string konusmaci = string.Equals(parca.Speaker, "user", StringComparison.OrdinalIgnoreCase)
                    ? "Karşı taraf"
                    : "Asistan";
                sb.Append(konusmaci);
                sb.Append(": ");
                sb.AppendLine((parca.Text ?? "").Trim());
            }
            // Trim drops the final newline and any leading blank space.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// API v1 parçalarından kurumsal transkript belgesi üretir.
        /// ASR transkripti hukuki olarak kesin kelime kaydı sayılmaz; meta ve SHA256 özeti içerir.
        /// </summary>
        public static string TranskriptBelgesiOlustur(
            OnlineCariHesapMutabakati mutabakat,
            IList<AramaMutabakatTranskriptParca> parcalar,
            AramaMutabakatSonuc sonuc,
            AramaMutabakatKayit kayit,
            string tenantId,
            string apiAdresi,
            string firmaUnvani,
            DateTimeOffset sorgulamaZamani,
            string ekUyari,
            string sourceSystem = null)
        {
            if (mutabakat == null)
                throw new ArgumentNullException("mutabakat");

            // API parts win over the transcript stored on the ERP record. An empty result is
            // replaced by the placeholder text, and that placeholder is also what gets hashed.
            string govde = (parcalar != null && parcalar.Count > 0)
                ? TranskriptMetni(parcalar)
                : (mutabakat.AramaTranskript ?? "").Trim();
            if (string.IsNullOrWhiteSpace(govde))
                govde = "Transkript boş.";

            string bakiyeMetin;
            // The foreign-currency balance is used only with a three-letter code, e.g. 1500 with
            // "usd" gives "1.500,00 USD". Otherwise the reconciliation balance is shown in TRY, or
            // "-" when neither exists.
            if (mutabakat.GuncelBakiyeDovizli.HasValue
                && !string.IsNullOrWhiteSpace(mutabakat.GuncelBakiyeDovizTuru)
                && mutabakat.GuncelBakiyeDovizTuru.Trim().Length == 3)
            {
                bakiyeMetin = mutabakat.GuncelBakiyeDovizli.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))
                    + " " + mutabakat.GuncelBakiyeDovizTuru.Trim().ToUpperInvariant();
            }
            else if (mutabakat.MutabakatBakiye.HasValue)
            {
                bakiyeMetin = mutabakat.MutabakatBakiye.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TRY";
            }
            else
            {
                bakiyeMetin = "-";
            }
            // The reconciliation phone number is preferred, then the general phone number, then
            // "-".
            string aranan = !string.IsNullOrWhiteSpace(mutabakat.MutabakatTelNo)
                ? mutabakat.MutabakatTelNo.Trim()
                : (!string.IsNullOrWhiteSpace(mutabakat.Tel) ? mutabakat.Tel.Trim() : "-");
            // The record's external reference is used when present; otherwise it is recomputed
            // with ExternalReferenceOlustur from FirmaNo and Id.
            string refHarici = !string.IsNullOrWhiteSpace(kayit?.ExternalReference)
                ? kayit.ExternalReference.Trim()
                : ExternalReferenceOlustur(mutabakat.FirmaNo, mutabakat.Id);
            // QueryGuid priority: the value stored on the ERP record, then the API record, then
            // the result, otherwise "-".
            string queryGuid = !string.IsNullOrWhiteSpace(mutabakat.AramaQueryGuid)
                ? mutabakat.AramaQueryGuid.Trim()
                : (kayit != null && kayit.QueryGuid != Guid.Empty
                    ? kayit.QueryGuid.ToString()
                    : (sonuc != null && sonuc.QueryGuid != Guid.Empty ? sonuc.QueryGuid.ToString() : "-"));
            // The record's calling company name wins over the name passed in.
            string firmaUnvaniKayit = !string.IsNullOrWhiteSpace(kayit?.CallingCompanyName)
                ? kayit.CallingCompanyName.Trim()
                : (!string.IsNullOrWhiteSpace(firmaUnvani) ? firmaUnvani.Trim() : "-");
            string tenant = !string.IsNullOrWhiteSpace(kayit?.TenantId) ? kayit.TenantId.Trim()
                : (!string.IsNullOrWhiteSpace(tenantId) ? tenantId.Trim() : "-");
            // The result's attempt count is used whenever a result exists, even when the record
            // also has one.
            int? aramaSayisi = sonuc != null ? (int?)sonuc.AttemptCount : (kayit != null ? (int?)kayit.AttemptCount : null);
            string apiDurumu = kayit != null && !string.IsNullOrWhiteSpace(kayit.Status) ? kayit.Status.Trim() : "-";
            // Without a result, the ERP's stored status text is shown instead of recomputing grid
            // text.
            string grid = sonuc == null ? mutabakat.YzDurumu ?? "-" : GorevDurumuYazi(sonuc);

            // A single scan finds the earliest and latest receive times, the smallest StartMs, the
            // largest EndMs and the highest attempt number; parts lacking a value are skipped for
            // that value.
            DateTimeOffset? ilkParca = null;
            DateTimeOffset? sonParca = null;
            int? enKucukMs = null;
            int? enBuyukMs = null;
            int maxDeneme = 0;
            if (parcalar != null)
            {
                foreach (AramaMutabakatTranskriptParca p in parcalar)
                {
                    if (p.ReceivedAt.HasValue)
                    {
                        if (!ilkParca.HasValue || p.ReceivedAt.Value < ilkParca.Value)
                            ilkParca = p.ReceivedAt;
                        if (!sonParca.HasValue || p.ReceivedAt.Value > sonParca.Value)
                            sonParca = p.ReceivedAt;
                    }
                    if (p.StartMs.HasValue && (!enKucukMs.HasValue || p.StartMs.Value < enKucukMs.Value))
                        enKucukMs = p.StartMs;
                    if (p.EndMs.HasValue && (!enBuyukMs.HasValue || p.EndMs.Value > enBuyukMs.Value))
                        enBuyukMs = p.EndMs;
                    if (p.AttemptNo > maxDeneme)
                        maxDeneme = p.AttemptNo;
                }
            }

            string sureMetni = "-";
            // Duration is the largest EndMs minus the smallest StartMs over all attempts, e.g.
            // 2000 and 77000 give "01:15". It stays "-" when the end precedes the start.
            if (enKucukMs.HasValue && enBuyukMs.HasValue && enBuyukMs.Value >= enKucukMs.Value)
                sureMetni = SureMsMetni(enBuyukMs.Value - enKucukMs.Value) + " (konuşma zaman çizelgesi)";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("══════════════════════════════════════════════════════════════════");
            sb.AppendLine("QUANTUM ERP — YAPAY ZEKA ARAMA MUTABAKAT TRANSKRİPTİ");
            sb.AppendLine("Kurumsal delil / teknik kayıt belgesi");
            sb.AppendLine("══════════════════════════════════════════════════════════════════");
            sb.AppendLine();
            sb.AppendLine("Firma No              : " + (mutabakat.FirmaNo ?? mutabakat.FirmaNo ?? "-"));
            sb.AppendLine("Arayan ünvan          : " + firmaUnvaniKayit);
            sb.AppendLine("Cari                  : " + (mutabakat.CariKodu ?? "-") + " — " + (mutabakat.CariAdi ?? "-"));
            sb.AppendLine("Mutabakat tarihi      : " + (mutabakat.MutabakatTarihi.HasValue
                ? mutabakat.MutabakatTarihi.Value.ToString("dd.MM.yyyy")
                : "-"));
            sb.AppendLine("Bildirilen bakiye     : " + bakiyeMetin);
            sb.AppendLine("Aranan numara         : " + aranan);
            sb.AppendLine("Gönderim / arama zamanı: " + (mutabakat.GonderimZamani.HasValue
                ? mutabakat.GonderimZamani.Value.ToString("dd.MM.yyyy HH:mm:ss")
                : "-"));
            sb.AppendLine("ERP kayıt Id          : " + mutabakat.Id.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Harici referans       : " + refHarici);
            sb.AppendLine("Query GUID            : " + queryGuid);
            // The source system is printed as given; null leaves the label empty.
            sb.AppendLine("Kaynak sistem         : " + sourceSystem);
            sb.AppendLine("Tenant Id             : " + tenant);
            sb.AppendLine();
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            sb.AppendLine("GÖRÜŞME TRANSKRİPTİ");
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            sb.AppendLine(govde);
            sb.AppendLine();
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            sb.AppendLine("TEKNİK İMZA / ZAMAN DAMGASI");
            sb.AppendLine("──────────────────────────────────────────────────────────────────");
            // The query time is printed twice, in the machine's local zone with its offset and in
            // UTC.
            sb.AppendLine("Sorgulama zamanı (yerel): " + sorgulamaZamani.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz"));
            sb.AppendLine("Sorgulama zamanı (UTC)  : " + sorgulamaZamani.ToUniversalTime().ToString("dd.MM.yyyy HH:mm:ss") + " UTC");
            sb.AppendLine("İlk konuşma parçası     : " + (ilkParca.HasValue
                ? ilkParca.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz")
                : "-"));
            sb.AppendLine("Son konuşma parçası     : " + (sonParca.HasValue
                ? sonParca.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz")
                : "-"));
            sb.AppendLine("Tahmini görüşme süresi  : " + sureMetni);
            sb.AppendLine("API kuyruk / ham durum  : " + apiDurumu);
            sb.AppendLine("Görev / sonuç durumu    : " + (string.IsNullOrWhiteSpace(grid) ? "-" : grid));
            // Shows the API's attempt count alongside the highest attempt number seen in the
            // transcript parts.
            sb.AppendLine("Arama sayısı             : " + (aramaSayisi.HasValue ? aramaSayisi.Value.ToString(CultureInfo.InvariantCulture) : "-")
                + (maxDeneme > 0 ? " (transkript arama no: " + maxDeneme.ToString(CultureInfo.InvariantCulture) + ")" : ""));
            // The next attempt time comes from the result when one exists, otherwise from the
            // record, and "-" when neither has it.
            sb.AppendLine("Sonraki arama           : " + ZamanOffsetMetni(sonuc != null ? sonuc.NextAttemptAt : kayit?.NextAttemptAt));
            // The result section is written only with a result; with just a record, only its raw
            // result line appears, and only when non-blank.
            if (sonuc != null)
            {
                sb.AppendLine("Mutabakat sonucu (API)  : " + (string.IsNullOrWhiteSpace(sonuc.ReconciliationStatus)
                    ? "-"
                    : sonuc.ReconciliationStatus));
                sb.AppendLine("Detay sonuç             : " + (string.IsNullOrWhiteSpace(sonuc.DetailResult)
                    ? "-"
                    : sonuc.DetailResult));
                if (sonuc.CounterpartyBalance.HasValue)
                {
                    string dvz = string.IsNullOrWhiteSpace(sonuc.CounterpartyCurrency)
                        ? "TRY"
                        : sonuc.CounterpartyCurrency.Trim();
                    sb.AppendLine("Karşı taraf bakiyesi    : " + sonuc.CounterpartyBalance.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + dvz);
                }
                else
                {
                    sb.AppendLine("Karşı taraf bakiyesi    : -");
                }
                sb.AppendLine("Özel not                : " + (string.IsNullOrWhiteSpace(sonuc.SpecialNote)
                    ? "-"
                    : sonuc.SpecialNote.Trim()));
            }
            else if (kayit != null)
            {
                if (!string.IsNullOrWhiteSpace(kayit.Result))
                    sb.AppendLine("Ham sonuç (API)         : " + kayit.Result.Trim());
            }
            sb.AppendLine("YZ durumu (ERP)         : " + (string.IsNullOrWhiteSpace(mutabakat.YzDurumu)
                ? "-"
                : mutabakat.YzDurumu.Trim()));
            sb.AppendLine("API adresi              : " + (string.IsNullOrWhiteSpace(apiAdresi)
                ? VarsayilanApiAdresi
                : apiAdresi.Trim()));
            sb.AppendLine("Kaynak                  : Quantum AI Mutabakat API v1");
            // The digest covers only the transcript body as UTF-8, not the header or metadata. Any
            // change to transcript text changes it, while metadata edits do not.
            sb.AppendLine("Transkript özeti (SHA256): " + Sha256Hex(govde));
            sb.AppendLine();
            sb.AppendLine("Uyarı: Transkript konuşma tanıma (ASR) çıktısıdır; hukuki anlamda");
            sb.AppendLine("kelimesi kelimesine kayıt garantisi taşımaz. Bu belge ERP sorgulama");
            sb.AppendLine("anındaki API ve cari mutabakat kayıtlarından üretilmiştir.");
            if (!string.IsNullOrWhiteSpace(ekUyari))
            {
                sb.AppendLine();
                sb.AppendLine("Not: " + ekUyari.Trim());
            }

            // TrimEnd drops the final newline, and the optional note closes the text.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Label combines the offset from call start with the local receive time, e.g. "[01:15 |
        /// local time]". Either part alone is used when the other is missing, and null comes back
        /// when both are missing.
        /// </summary>
        private static string TranskriptParcaZamanMetni(AramaMutabakatTranskriptParca parca)
        {
            if (parca == null)
                return null;

            string uzak = parca.StartMs.HasValue
                ? SureMsMetni(parca.StartMs.Value)
                : null;
            string yerel = parca.ReceivedAt.HasValue
                ? parca.ReceivedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")
                : null;

            if (!string.IsNullOrEmpty(uzak) && !string.IsNullOrEmpty(yerel))
                return "[" + uzak + " | " + yerel + "]";
            if (!string.IsNullOrEmpty(uzak))
                return "[" + uzak + "]";
            if (!string.IsNullOrEmpty(yerel))
                return "[" + yerel + "]";
            return null;
        }

        /// <summary>
        /// Negative values clamp to zero. Below one hour the format is mm:ss, otherwise hh:mm:ss
        /// with total hours: 75000 gives "01:15" and 3725000 gives "01:02:05".
        /// </summary>
        private static string SureMsMetni(int ms)
        {
            if (ms < 0)
                ms = 0;
            TimeSpan ts = TimeSpan.FromMilliseconds(ms);
            if (ts.TotalHours >= 1)
                return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", (int)ts.TotalMinutes, ts.Seconds);
        }

        /// <summary>
        /// Converts to the machine's local zone and keeps the offset in the text.
        /// </summary>
        private static string ZamanOffsetMetni(DateTimeOffset? deger)
        {
            if (!deger.HasValue)
                return "-";
            return deger.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss zzz");
        }

        /// <summary>
        /// Produces 64 lower-case hex characters of the SHA-256 over the UTF-8 bytes; null is
        /// hashed as an empty string.
        /// </summary>
        private static string Sha256Hex(string metin)
        {
            if (metin == null)
                metin = "";

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(metin));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private void PostBos(string yol)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, yol))
            {
                // Sends "{}" with a JSON content type rather than an empty body.
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                using (HttpResponseMessage yanit = _http.SendAsync(req).GetAwaiter().GetResult())
                {
                    // The body is read before the status check so the API's own error text can go
                    // into the exception.
                    string govde = yanit.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!yanit.IsSuccessStatusCode)
                        throw new InvalidOperationException(HataMetni(yanit.StatusCode, govde));
                }
            }
        }

        /// <summary>
        /// An instance method because masking needs this client's key. The text opens with the
        /// numeric code and a Turkish description, e.g. "409 — Kayıt mevcut durumunda...".
        /// </summary>
        private string HataMetni(HttpStatusCode kod, string govde)
        {
            string mesaj = ((int)kod).ToString(CultureInfo.InvariantCulture) + " " + HttpDurumAciklamasi(kod);
            string apiMesaj = ApiHataGovdesindenMesaj(govde);
            // The API's own message wins; the tenant/key hints for 401 and 403 are added only when
            // the body gives none.
            if (!string.IsNullOrWhiteSpace(apiMesaj))
                mesaj += Environment.NewLine + apiMesaj.Trim();
            else if (kod == HttpStatusCode.Unauthorized)
                mesaj += Environment.NewLine + "Parametrelerdeki Tenant Id ve Writer anahtarını kontrol edin.";
            else if (kod == HttpStatusCode.Forbidden)
                mesaj += Environment.NewLine + "Tenant pasif/sözleşme bitmiş olabilir veya anahtar rolünün işlem yetkisi yok.";

            return AnahtariMaskele(mesaj);
        }

        private static string HttpDurumAciklamasi(HttpStatusCode kod)
        {
            switch (kod)
            {
                case HttpStatusCode.BadRequest:
                    return "— Alan biçimi veya doğrulama hatası.";
                case HttpStatusCode.Unauthorized:
                    return "— Tenant Id veya servis anahtarı eksik/geçersiz.";
                case HttpStatusCode.Forbidden:
                    return "— Tenant pasif, sözleşmesi bitmiş veya anahtar yetkisi yok.";
                case HttpStatusCode.NotFound:
                    return "— Kayıt bu tenant altında bulunamadı.";
                case HttpStatusCode.Conflict:
                    return "— Kayıt mevcut durumunda bu işleme uygun değil.";
                case HttpStatusCode.ServiceUnavailable:
                    return "— Servis hazır değil (SQL / şifreleme).";
                default:
                    return "— API hatası.";
            }
        }

        /// <summary>
        /// Looks for a readable message in fixed field order, then in "errors". Per-property arrays
        /// are joined with "; "; a non-object value is used as its text. Otherwise the raw body is
        /// returned, cut to 500 characters plus "...". A body that is not JSON, such as an HTML
        /// page, gets the same raw treatment.
        /// </summary>
        private static string ApiHataGovdesindenMesaj(string govde)
        {
            if (string.IsNullOrWhiteSpace(govde))
                return null;

            try
            {
                JToken token = JToken.Parse(govde);
                string[] alanlar = { "message", "title", "error", "detail", "error_description", "Message", "Title", "Error" };
                foreach (string alan in alanlar)
                {
                    string deger = token.Value<string>(alan);
                    if (!string.IsNullOrWhiteSpace(deger))
                        return deger;
                }

                JToken errors = token["errors"];
                if (errors != null)
                {
                    StringBuilder sb = new StringBuilder();
                    if (errors.Type == JTokenType.Object)
                    {
                        foreach (JProperty prop in ((JObject)errors).Properties())
                        {
                            string v = prop.Value.Type == JTokenType.Array
                                ? string.Join("; ", prop.Value.Select(x => x.ToString()).ToArray())
                                : prop.Value.ToString();
                            if (!string.IsNullOrWhiteSpace(v))
                                sb.AppendLine(prop.Name + ": " + v);
                        }
                    }
                    else
                        sb.Append(errors.ToString());
                    string s = sb.ToString().Trim();
                    if (!string.IsNullOrWhiteSpace(s))
                        return s;
                }

                string ham = govde.Trim();
                if (ham.Length > 500)
                    ham = ham.Substring(0, 500) + "...";
                return ham;
            }
            catch
            {
                string ham = govde.Trim();
                if (ham.Length > 500)
                    ham = ham.Substring(0, 500) + "...";
                return ham;
            }
        }

        private string AnahtariMaskele(string metin)
        {
            // Keys shorter than four characters are not masked, and neither is any text when no
            // key was configured.
            if (string.IsNullOrEmpty(metin) || string.IsNullOrEmpty(_serviceKey) || _serviceKey.Length < 4)
                return metin;
            // Replaces every full occurrence of the key with its first two characters and "***",
            // e.g. "abcd1234" becomes "ab***"; partial echoes of the key stay as they are.
            return metin.Replace(_serviceKey, _serviceKey.Substring(0, 2) + "***");
        }

        private static void TlsAktifEt()
        {
            try
            {
                // Process-wide settings: they apply to every ServicePointManager connection in the
                // process, not just this client.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11
                    | SecurityProtocolType.Tls12;
            }
            catch
            {
                // If the combined protocol value is rejected, falls back to TLS 1.2 alone. A
                // failure there too is ignored, and the runtime defaults stay in place.
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                catch
                {
                }
            }
        }
    }
}
