/*
 * Builds a monthly posting-control report for one company from an in-memory snapshot. Loaders scan
 * each registered document kind, add one row per document dated in the month, and record whether
 * the document says it is posted. MuhasebeBaglariniDogrula then gathers candidate accounting
 * vouchers for those rows from several link sources and assigns them. It adds rows for period
 * vouchers with no listed source and flags amount mismatches and duplicate vouchers. OzetOlustur
 * counts the rows per kind. The kind table is built once in the constructor, while the row and
 * summary lists are instance state cleared by each Run, so one instance should run one period at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingControl
{
    /// <summary>
    /// Muhasebe Hareket Kontrol motoru.
    /// Muhasebeleştirilebilir tüm belge türlerini seçilen ay/yıl için tarar,
    /// muhasebeleşip muhasebeleşmediğini belirler ve sorunlu kayıtların
    /// nedenini bulur.
    /// </summary>
    public sealed class AccountingControlEngine
    {
        /// <summary>
        /// Company code that every loader and voucher query compares with SirketKodu using ordinary
        /// string equality, so letter case must match the snapshot exactly.
        /// </summary>
        private readonly string company;
        // Yetkili olunan bölüm kodları (subenin gordugu departmanlar).
        // Boş ise bölüm filtresi uygulanmaz.
        private readonly HashSet<string> departments;
        /// <summary>
        /// When false, an unposted row whose source is flagged hidden is marked problematic with
        /// "Gizli belge" as soon as SatirEkle adds it. When true, hidden documents are treated like
        /// any other.
        /// </summary>
        private readonly bool _gizliBelgeMuhasebelestirilsin;

        /// <summary>
        /// Returns true only when a department filter exists and the code is not in it. A null or
        /// empty code, or an empty filter, always lets the row through. Example: filter {A, B}
        /// gives true (excluded) for code "c" and false for "b", because the set ignores case.
        /// </summary>
        private bool BolumYetkisiz(string code)
        {
            if (string.IsNullOrEmpty(code) || departments.Count == 0) return false;
            return !departments.Contains(code);
        }

        /// <summary>
        /// Copies the departments into a case-insensitive set, which fails for a null list, and
        /// builds the kind table that every Run, lookup and summary depends on.
        /// </summary>
        public AccountingControlEngine(string company, IEnumerable<string> departments, bool postHidden)
        {
            this.company = company;
            this.departments = new HashSet<string>(departments, StringComparer.OrdinalIgnoreCase);
            _gizliBelgeMuhasebelestirilsin = postHidden;
            TurleriHazirla();
        }

        /// <summary>
        /// Validates the period and rebuilds the row list for that month. It then fills customer
        /// names, builds the summary and returns the rows sorted by date and voucher number. Loader
        /// order matters: BankaYukle reads the bank rows already in _belgeler to set commission.
        /// MuhasebeBaglariniDogrula must come after every loader because it reads all rows and
        /// appends rows for unmatched vouchers.
        /// </summary>
        public AccountingControlResult Run(AccountingControlSnapshot erp, int year, int month)
        {
            // Rejects a missing month, or a year outside 1753–9998, before any DateTime is built.
            // The upper bound keeps AddMonths(1) inside DateTime's range even for December.
            if (year < 1753 || year > 9998 || month < 1 || month > 12)
                throw new ArgumentException("Ay ve yıl seçiniz.");

            // Clears the output of an earlier Run on this instance; otherwise rows and summary
            // lines would pile up across calls.
            _belgeler.Clear();
            _ozet.Clear();

            DateTime baslangic = new DateTime(year, month, 1);
            // The period ends at the last tick of the month. For year 2024, month 2, the range is
            // 2024-02-01 00:00:00 to 2024-02-29 23:59:59.9999999. Because of this, every loader's
            // inclusive <= test keeps all times on the last day and none from the next month.
            DateTime bitis = baslangic.AddMonths(1).AddTicks(-1L);

            BelgeleriYukle(erp, baslangic, bitis);
            KasaYukle(erp, baslangic, bitis);
            BankaYukle(erp, baslangic, bitis);
            CekSenetYukle(erp, baslangic, bitis);
            MalzemeYukle(erp, baslangic, bitis);
            CariYukle(erp, baslangic, bitis);
            FirmaKrediKartiYukle(erp, baslangic, bitis);
            DemirbasAlisSatisYukle(erp, baslangic, bitis);
            DemirbasAmortismanYukle(erp, baslangic, bitis);
            DekontYukle(erp, baslangic, bitis);
            AkreditifYukle(erp, baslangic, bitis);
            MuhasebeBaglariniDogrula(erp, baslangic, bitis);

            // ToDictionary throws on a repeated CariId, so the snapshot's customer list must hold
            // each id once.
            Dictionary<int, string> cariAdlari = erp.Cariler.ToDictionary(c => c.CariId, c => c.Adi);
            foreach (var belge in _belgeler)
            {
                string cariAdi;
                // Rows with CariId 0 keep the name given when they were added, which is how
                // amortization and orphan-voucher rows keep their description here. An id missing
                // from the dictionary also leaves the name unchanged, and a null name becomes an
                // empty string.
                if (belge.CariId > 0 && cariAdlari.TryGetValue(belge.CariId, out cariAdi))
                    belge.CariAdi = cariAdi ?? "";
            }

            // The summary is built only after all linking checks, since its counts read the final
            // Sorunlu flag of each row.
            OzetOlustur();

            // Summary lines follow the kind table's order. Detail rows are ordered by date, with
            // null dates first, then by FisNo.
            return new AccountingControlResult(
                _ozet.ToArray(),
                _belgeler.OrderBy(b => b.Tarih).ThenBy(b => b.FisNo).ToArray());
        }

        // ==================== TÜR LİSTESİ ====================

        // AltKod: firma k.k. ve amortisman gibi tip alanı olmayan türler için.
        private class TurTanim
        {
            public string Grup;
            public string Adi;
            /// <summary>
            /// The module code is the first part of TurBul's lookup and of the row key. Several
            /// checks also branch on it, for example the bank-only commission handling.
            /// </summary>
            public string ModulKodu;
            /// <summary>
            /// The document's own type code. It is null for kinds identified only by AltKod, and
            /// TurBul compares it as a nullable, so null only matches null.
            /// </summary>
            public int? Turu;
            public string AltKod;
            public int ModulNo;            // MuhasebeFisleri.KaynakTuru karşılığı
            public int AkreditifIslemTuru; // 1 Açılış,2 Kesinleşme,3 Beyanname,4 Ödeme
        }

        /// <summary>
        /// Module and sub-codes used by TurEkle, TurBul and AnahtarUret. Changing one value changes
        /// both which documents find their kind and the Anahtar that groups rows into summary
        /// lines.
        /// </summary>
        private const string TurModulSatis = "SATIS";
        private const string TurModulAlis = "ALIS";
        private const string TurModulKasa = "KASA";
        private const string TurModulBanka = "BANKA";
        private const string TurModulCekSenet = "CEKSENET";
        private const string TurModulMalzeme = "MALZEME";
        private const string TurModulCari = "CARI";
        private const string TurModulDemirbasAmort = "DEMIRBAS_AMORT";
        private const string TurModulDemirbasAlisSatis = "DEMIRBAS_ALISSATIS";
        private const string TurModulDekont = "DEKONT";
        private const string TurModulAkreditif = "AKREDITIF";
        private const string TurAltKodFirmaKk = "FIRMAKK";
        private const string TurAltKodAmortisman = "AMORTISMAN";
        private const string TurAltKodAkreditifAcilis = "ACILIS";
        private const string TurAltKodAkreditifKesinlesme = "KESINLESME";
        private const string TurAltKodAkreditifBeyanname = "BEYANNAME";
        private const string TurAltKodAkreditifOdeme = "ODEME";
        /// <summary>
        /// Marks rows created for vouchers that were not matched to a listed source. Every
        /// source-linking step filters these rows out.
        /// </summary>
        private const string TurModulMuhasebeTers = "MUHASEBE_TERS";
        private const string TurAltKodKaynaksiz = "KAYNAKSIZ";
        /// <summary>
        /// Kind table, filled once by the constructor. Its order is the summary order, and a
        /// document type absent from it produces no row.
        /// </summary>
        private readonly List<TurTanim> _turler = new List<TurTanim>();
        /// <summary>
        /// Detail rows for the current Run. Later steps edit rows after they are added, and two
        /// places read the most recently appended row right after adding it.
        /// </summary>
        private readonly List<KontrolBelgeSatir> _belgeler = new List<KontrolBelgeSatir>();
        /// <summary>
        /// Summary lines for the current Run, rebuilt by OzetOlustur.
        /// </summary>
        private readonly List<KontrolOzetSatir> _ozet = new List<KontrolOzetSatir>();

        /// <summary>
        /// Registers every reportable kind with group, display name, module code, type code or
        /// sub-code, and ModulNo. A loaded document whose type has no entry here is silently
        /// dropped, because TurBul returns null and SatirEkle ignores a null kind. Each entry still
        /// yields a summary line even when no row matches it.
        /// </summary>
        private void TurleriHazirla()
        {
            _turler.Clear();

            TurEkle("Alım Faturaları", "1 - Alım Faturası", TurModulAlis, 1, null, 3);
            TurEkle("Alım Faturaları", "6 - Alım İade", TurModulAlis, 6, null, 3);
            TurEkle("Alım Faturaları", "4 - Alınan Hizmet", TurModulAlis, 4, null, 3);
            TurEkle("Alım Faturaları", "2 - Müstahsil Faturası", TurModulAlis, 2, null, 3);
            TurEkle("Alım Faturaları", "5 - Alınan Serbest Meslek Makbuzu", TurModulAlis, 5, null, 3);

            TurEkle("Satış Faturaları", "7 - Perakende Satış", TurModulSatis, 7, null, 3);
            TurEkle("Satış Faturaları", "8 - Toptan Satış", TurModulSatis, 8, null, 3);
            TurEkle("Satış Faturaları", "9 - Verilen Hizmet", TurModulSatis, 9, null, 3);
            TurEkle("Satış Faturaları", "3 - Toptan Satış İade", TurModulSatis, 3, null, 3);
            TurEkle("Satış Faturaları", "10 - Kesilen Serbest Meslek Makbuzu", TurModulSatis, 10, null, 3);

            // The cash kinds have no type 90 entry, and KasaYukle also excludes type 90 in its
            // query.
            TurEkle("Kasa", "1 - Nakit Tahsilat", TurModulKasa, 1, null, 4);
            TurEkle("Kasa", "2 - Nakit Ödeme", TurModulKasa, 2, null, 4);
            TurEkle("Kasa", "5 - Muhtelif Giriş", TurModulKasa, 5, null, 4);
            TurEkle("Kasa", "20 - Perakende Tahsilat Girişi", TurModulKasa, 20, null, 4);
            TurEkle("Kasa", "30 - Çek Tahsilatı", TurModulKasa, 30, null, 4);
            TurEkle("Kasa", "31 - Çek Ödeme", TurModulKasa, 31, null, 4);
            TurEkle("Kasa", "32 - Senet Tahsilatı", TurModulKasa, 32, null, 4);
            TurEkle("Kasa", "34 - Parçalı Senet Tahsilatı", TurModulKasa, 34, null, 4);
            TurEkle("Kasa", "35 - Senet Ödeme", TurModulKasa, 35, null, 4);
            TurEkle("Kasa", "70 - Banka Hesaptan Çekme", TurModulKasa, 70, null, 4);
            TurEkle("Kasa", "71 - Banka Hesaba Yatırma", TurModulKasa, 71, null, 4);
            TurEkle("Kasa", "72 - Kredi Kartı Borç Ödemesi", TurModulKasa, 72, null, 4);
            TurEkle("Kasa", "73 - Kredi Kartından Nakit Avans", TurModulKasa, 73, null, 4);
            TurEkle("Kasa", "74 - Kredi Girişi", TurModulKasa, 74, null, 4);
            TurEkle("Kasa", "80 - Muhtelif Fiş", TurModulKasa, 80, null, 4);
            TurEkle("Kasa", "85 - Kur Farkı Fişi", TurModulKasa, 85, null, 4);
            TurEkle("Kasa", "91 - Virman Fişi", TurModulKasa, 91, null, 4);

            // All bank kinds use ModulNo 7. The linking code also writes 7 directly for bank
            // movements and in the duplicate check, so the two must stay equal.
            TurEkle("Banka Fişleri", "1 - Gelen Havale", TurModulBanka, 1, null, 7);
            TurEkle("Banka Fişleri", "2 - Gelen Eft", TurModulBanka, 2, null, 7);
            TurEkle("Banka Fişleri", "3 - Gönderilen Havale", TurModulBanka, 3, null, 7);
            TurEkle("Banka Fişleri", "4 - Gönderilen Eft", TurModulBanka, 4, null, 7);
            TurEkle("Banka Fişleri", "5 - Hesaplar Arası Havale", TurModulBanka, 5, null, 7);
            TurEkle("Banka Fişleri", "6 - Hesaplar Arası Eft", TurModulBanka, 6, null, 7);
            TurEkle("Banka Fişleri", "7 - Kredi Kartı Visa Blokaj Çözülmesi", TurModulBanka, 7, null, 7);
            TurEkle("Banka Fişleri", "8 - Kredi Kartından Nakit Avans", TurModulBanka, 8, null, 7);
            TurEkle("Banka Fişleri", "9 - Kredi Girişi", TurModulBanka, 9, null, 7);
            TurEkle("Banka Fişleri", "10 - Hesaptan Kredi Taksidi Ödeme", TurModulBanka, 10, null, 7);
            TurEkle("Banka Fişleri", "11 - İşlem Fişi", TurModulBanka, 11, null, 7);
            TurEkle("Banka Fişleri", "13 - Hesaptan Kredi Kartı Ödeme", TurModulBanka, 13, null, 7);
            TurEkle("Banka Fişleri", "22 - Pos Tahsilatı", TurModulBanka, 22, null, 7);
            TurEkle("Banka Fişleri", "51 - Dbs Hesaba Geçme", TurModulBanka, 51, null, 7);
            TurEkle("Banka Fişleri", "52 - Dbs Fatura Ödemesi", TurModulBanka, 52, null, 7);
            TurEkle("Banka Fişleri", "70 - Banka Hesaptan Çekme", TurModulBanka, 70, null, 7);
            TurEkle("Banka Fişleri", "71 - Banka Hesaba Yatırma", TurModulBanka, 71, null, 7);
            TurEkle("Banka Fişleri", "90 - Devir Fişi", TurModulBanka, 90, null, 7);
            TurEkle("Banka Fişleri", "91 - Virman Fişi", TurModulBanka, 91, null, 7);

            // Cheque and note kinds use ModulNo 6. Together with bank (7), they are the only
            // source types matched by voucher number and date in KaynakFisAdaylariniTopla.
            TurEkle("Çek Senet Bordroları", "1 - Çek Giriş Bordrosu (Müşteri Çeki)", TurModulCekSenet, 1, null, 6);
            TurEkle("Çek Senet Bordroları", "2 - Çek Çıkış Bordrosu (Borç Çeki)", TurModulCekSenet, 2, null, 6);
            TurEkle("Çek Senet Bordroları", "3 - Müşteri Çeki İşlem Bordrosu", TurModulCekSenet, 3, null, 6);
            TurEkle("Çek Senet Bordroları", "4 - Borç Çeki İşlem Bordrosu", TurModulCekSenet, 4, null, 6);
            TurEkle("Çek Senet Bordroları", "11 - Senet Giriş Bordrosu (Müşteri Senedi)", TurModulCekSenet, 11, null, 6);
            TurEkle("Çek Senet Bordroları", "12 - Senet Çıkış Bordrosu (Borç Senedi)", TurModulCekSenet, 12, null, 6);
            TurEkle("Çek Senet Bordroları", "13 - Müşteri Senedi İşlem Bordrosu", TurModulCekSenet, 13, null, 6);
            TurEkle("Çek Senet Bordroları", "14 - Borç Senedi İşlem Bordrosu", TurModulCekSenet, 14, null, 6);

            TurEkle("Malzeme Fişleri", "20 - Ambar Depolar Arası Transfer", TurModulMalzeme, 20, null, 1);
            TurEkle("Malzeme Fişleri", "21 - Sayım Fazlası (Depo Girişi)", TurModulMalzeme, 21, null, 1);
            TurEkle("Malzeme Fişleri", "22 - Sayım Eksiği (Depo Çıkışı)", TurModulMalzeme, 22, null, 1);
            TurEkle("Malzeme Fişleri", "25 - Sarf Fişi", TurModulMalzeme, 25, null, 1);
            TurEkle("Malzeme Fişleri", "26 - Üretimden Giriş Fişi", TurModulMalzeme, 26, null, 1);
            TurEkle("Malzeme Fişleri", "27 - Fire Fişi", TurModulMalzeme, 27, null, 1);

            TurEkle("Cari Hesap Fişleri", "2 - Kredi Kartı Tahsilatı", TurModulCari, 2, null, 2);
            TurEkle("Cari Hesap Fişleri", "6 - Cari Alacak Fişi", TurModulCari, 6, null, 2);
            TurEkle("Cari Hesap Fişleri", "11 - Kredi Kartı İle Ödeme", TurModulCari, 11, null, 2);
            TurEkle("Cari Hesap Fişleri", "16 - Cari Borç Fişi", TurModulCari, 16, null, 2);
            TurEkle("Cari Hesap Fişleri", "85 - Kur Farkı Fişi", TurModulCari, 85, null, 2);
            TurEkle("Cari Hesap Fişleri", "90 - Devir Fişi", TurModulCari, 90, null, 2);
            TurEkle("Cari Hesap Fişleri", "91 - Virman Fişi", TurModulCari, 91, null, 2);
            // Firm credit card expenses have no type code. They are found by the sub-code under
            // module CARI, but carry ModulNo 8, so linking keys and existence checks treat them as
            // their own source module.
            TurEkle("Cari Hesap Fişleri", "Firma Kredi Kartı Fişleri", TurModulCari, null, TurAltKodFirmaKk, 8);

            // Amortization records and fixed-asset invoices below share ModulNo 10. Their ids
            // therefore share one "10|id" key space in linking and in
            // KaynakBelgeMevcutlariniYukle.
            TurEkle("Demirbaş Amortisman", "Demirbaş Amortisman Kayıtları", TurModulDemirbasAmort, null, TurAltKodAmortisman, 10);

            TurEkle("Demirbaş Alış Satış", "1 - Demirbaş Alım Faturaları", TurModulDemirbasAlisSatis, 1, null, 10);
            TurEkle("Demirbaş Alış Satış", "5 - Demirbaş Satış Faturaları", TurModulDemirbasAlisSatis, 5, null, 10);

            TurEkle("Dekont", "1 - Standart Dekont", TurModulDekont, 1, null, 38);

            // The four steps share ModulNo 13 and differ by sub-code. The last argument is copied
            // into each row's AkreditifIslemTuru.
            TurEkle("Akreditifler", "Açılış", TurModulAkreditif, null, TurAltKodAkreditifAcilis, 13, 1);
            TurEkle("Akreditifler", "Kesinleşme", TurModulAkreditif, null, TurAltKodAkreditifKesinlesme, 13, 2);
            TurEkle("Akreditifler", "Beyanname Bağlama", TurModulAkreditif, null, TurAltKodAkreditifBeyanname, 13, 3);
            TurEkle("Akreditifler", "Ödeme", TurModulAkreditif, null, TurAltKodAkreditifOdeme, 13, 4);

            // Exists so rows for unmatched vouchers get a kind and a summary line.
            // MuhasebeBaglariniDogrula leaves this ModulNo out of the source modules it scans.
            TurEkle("Muhasebe Fişleri", "Kaynağı bulunamayan muhasebe fişleri", TurModulMuhasebeTers, null, TurAltKodKaynaksiz, 11);
        }

        /// <summary>
        /// akreditifIslem defaults to 0, which is what every kind outside the letter-of-credit
        /// group stores.
        /// </summary>
        private void TurEkle(string grup, string adi, string modulKodu, int? turu, string altKod, int modulNo, int akreditifIslem = 0)
        {
            _turler.Add(new TurTanim
            {
                Grup = grup,
                Adi = adi,
                ModulKodu = modulKodu,
                Turu = turu,
                AltKod = altKod,
                ModulNo = modulNo,
                AkreditifIslemTuru = akreditifIslem
            });
        }

        /// <summary>
        /// Builds "module|type|subcode", writing a null type as 0 and a null sub-code as empty.
        /// Examples: ("KASA", 30, null) gives "KASA|30|", and ("CARI", null, "FIRMAKK") gives
        /// "CARI|0|FIRMAKK". Rows and summary lines use this same formula, which is how OzetOlustur
        /// matches them.
        /// </summary>
        private static string AnahtarUret(string modulKodu, int? turu, string altKod)
        {
            return modulKodu + "|" + (turu.HasValue ? turu.Value.ToString() : "0") + "|" + altKod;
        }

        /// <summary>
        /// Linear search on module code, nullable type and sub-code, with null and empty sub-codes
        /// treated as equal. Returns null when nothing matches, which makes SatirEkle skip the
        /// document.
        /// </summary>
        private TurTanim TurBul(string modulKodu, int? turu, string altKod)
        {
            return _turler.FirstOrDefault(t => t.ModulKodu == modulKodu && t.Turu == turu &&
                                               (t.AltKod ?? "") == (altKod ?? ""));
        }

        // ==================== SATIR EKLEME ====================

        private void SatirEkle(TurTanim tur, int id, DateTime? tarih, string fisNo, string belgeNo,
            int? cariId, string cariAdi, decimal tutar, bool muhasebelesti, int? muhasebeFisId,
            bool gizliBelge, string bolumKodu)
        {
            // Both filters run before any state changes: an unregistered kind or a department
            // outside the filter leaves _belgeler untouched.
            if (tur == null) return;
            if (BolumYetkisiz(bolumKodu)) return;

            bool sorunlu = false;
            string sorun = "";

            // Only hidden documents that are still unposted are flagged here. Posted ones are
            // judged later by the voucher checks.
            if (!muhasebelesti && gizliBelge && !_gizliBelgeMuhasebelestirilsin)
            {
                sorunlu = true;
                sorun = "Gizli belge";
            }

            // Initial status is "Sorunlu" when flagged, "Muhasebeleşti" when posted, otherwise
            // "Sorun Yok". SorunEkle can later turn any row into "Sorunlu".
            string durum = sorunlu ? "Sorunlu" : (muhasebelesti ? "Muhasebeleşti" : "Sorun Yok");

            // KaynakId is the source id used in "ModulNo|KaynakId" link keys. KaynakId2 and CariId
            // both start as the customer id or 0, and AkreditifYukle later overwrites KaynakId2 on
            // payment rows. BagliMuhasebeFisIdleri starts empty and is filled during linking.
            _belgeler.Add(new KontrolBelgeSatir
            {
                Anahtar = AnahtarUret(tur.ModulKodu, tur.Turu, tur.AltKod),
                Grup = tur.Grup,
                BelgeTuru = tur.Adi,
                ModulKodu = tur.ModulKodu,
                AltKod = tur.AltKod,
                ModulNo = tur.ModulNo,
                FisTuru = tur.Turu,
                AkreditifIslemTuru = tur.AkreditifIslemTuru,
                KaynakId = id,
                KaynakId2 = cariId ?? 0,
                CariId = cariId ?? 0,
                Tarih = tarih,
                FisNo = fisNo,
                BelgeNo = belgeNo,
                CariAdi = cariAdi ?? "",
                Tutar = tutar,
                Muhasebelesti = muhasebelesti,
                MuhasebeFisId = muhasebeFisId,
                BagliMuhasebeFisIdleri = new List<int>(),
                Sorunlu = sorunlu,
                Durum = durum,
                Sorun = sorun
            });
        }

        // ==================== MODÜL YÜKLEME METODLARI ====================

        private void BelgeleriYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            // Invoices are kept only when Durumu is 0, the date falls in the period and the type
            // is one of 1–10.
            short[] satisTurleri = new short[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            var satirlar = erp.Belgeler
                .Where(b => b.SirketKodu == company
                         && b.Durumu == 0
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis
                         && b.Turu.HasValue && satisTurleri.Contains(b.Turu.Value))
                .ToList();

            foreach (var f in satirlar)
            {
                // Types 1, 2, 4, 5 and 6 are looked up under ALIS, and the rest under SATIS. Both
                // groups carry ModulNo 3, so purchase and sales invoices share one id space when
                // linked to vouchers.
                string modul = (f.Turu == 1 || f.Turu == 2 || f.Turu == 4 || f.Turu == 5 || f.Turu == 6)
                    ? TurModulAlis
                    : TurModulSatis;

                var tur = TurBul(modul, f.Turu, null);
                SatirEkle(tur, f.BelgeId, f.Tarih, f.No, f.BelgeNo, f.CariId,
                          "", f.GenelToplam ?? 0m, f.Muhasebelesti ?? false, f.MuhasebeFisId, f.GizliBelge ?? false, f.BolumKodu);
            }
        }

        private void KasaYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            // Active cash slips of the period. Type 90 is excluded, and slips with a null type
            // never reach the lookup.
            var satirlar = erp.KasaFisleri
                .Where(k => k.SirketKodu == company
                         && k.Durumu == 0
                         && k.Turu.HasValue && k.Turu != 90
                         && k.Tarih.HasValue && k.Tarih.Value >= baslangic && k.Tarih.Value <= bitis)
                .ToList();

            foreach (var k in satirlar)
            {
                decimal tutar;
                // When DovizTuru is above 1 (null counts as 1), Toplam is used. If Toplam is 0,
                // the nonzero one of Borc or Alacak is multiplied by DovizKuru and rounded.
                // Example: Toplam 0, Borc 100, DovizKuru 32.456 gives 3245.60. With a null rate,
                // the factor is 1.
                if ((k.DovizTuru ?? 1) > 1)
                {
                    tutar = k.Toplam ?? 0m;
                    if (tutar == 0m)
                    {
                        var damga = (k.Borc ?? 0m) != 0m ? (k.Borc ?? 0m) : (k.Alacak ?? 0m);
                        tutar = Math.Round(damga * (k.DovizKuru ?? 1m), 2);
                    }
                }
                else
                {
                    // Otherwise Borc wins when nonzero, then Alacak, then Toplam. Example: Borc 0,
                    // Alacak 250, Toplam 300 gives 250.
                    tutar = (k.Borc ?? 0m) != 0m ? (k.Borc ?? 0m) : (k.Alacak ?? 0m);
                    if (tutar == 0m) tutar = k.Toplam ?? 0m;
                }

                var tur = TurBul(TurModulKasa, k.Turu, null);
                SatirEkle(tur, k.ID, k.Tarih, k.No, k.BelgeNo, k.CariId,
                          "", tutar, k.Muhasebelesti ?? false, k.MuhasebeFisId, k.GizliBelge ?? false, k.BolumKodu);
            }
        }

        private void BankaYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            // Bank slips pass a null customer, so their CariId stays 0 and Run leaves their name
            // empty.
            var satirlar = erp.BankaFisleri
                .Where(b => b.SirketKodu == company
                         && b.Durumu == 0
                         && b.Turu.HasValue
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                var tur = TurBul(TurModulBanka, b.Turu, null);
                SatirEkle(tur, b.ID, b.Tarih, b.No, b.BelgeNo, null,
                          "", b.Tutar ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, b.GizliBelge ?? false, b.BolumKodu);
            }

            // Commission has to be set now, after the bank rows exist and before
            // MuhasebeBaglariniDogrula uses Komisyon in amount matching.
            BankaKomisyonlariniYukle(erp);
        }

        /// <summary>
        /// Sums movement Komisyon per bank slip into two totals, one for movements flagged as
        /// virman lines and one for the rest. It then stores on each bank row the regular total, or
        /// the virman total when the regular one is missing or zero. Rows with no commission end at
        /// 0.
        /// </summary>
        private void BankaKomisyonlariniYukle(AccountingControlSnapshot erp)
        {
            var bankaBelgeleri = _belgeler
                .Where(b => b.ModulKodu == TurModulBanka)
                .ToList();
            if (bankaBelgeleri.Count == 0) return;

            var fisIdler = bankaBelgeleri.Select(b => b.KaynakId).Distinct().ToList();
            var komisyonlar = new Dictionary<int, decimal>();
            var virmanKomisyonlari = new Dictionary<int, decimal>();
            // Slip ids are handled in chunks of 400 (0–399, 400–799, and so on). The totals keep
            // growing across chunks because the dictionaries live outside the loop.
            for (int i = 0; i < fisIdler.Count; i += 400)
            {
                var parca = fisIdler.Skip(i).Take(400).ToList();
                var hareketler = erp.BankaHareketleri
                    .Where(h => h.BankaFisId.HasValue && parca.Contains(h.BankaFisId.Value))
                    .Select(h => new
                    {
                        h.BankaFisId,
                        h.Komisyon,
                        h.VirmanSatirHareketi
                    })
                    .ToList();

                foreach (var h in hareketler)
                {
                    decimal komisyon = h.Komisyon ?? 0m;
                    if (komisyon == 0m || !h.BankaFisId.HasValue) continue;
                    // A null VirmanSatirHareketi counts as false, so such movements add to the
                    // regular total.
                    Dictionary<int, decimal> hedefKomisyonlar = h.VirmanSatirHareketi ?? false
                        ? virmanKomisyonlari
                        : komisyonlar;
                    decimal eski;
                    // TryGetValue leaves the sum at 0 when the slip has no entry yet, so the first
                    // movement starts the total.
                    hedefKomisyonlar.TryGetValue(h.BankaFisId.Value, out eski);
                    hedefKomisyonlar[h.BankaFisId.Value] = eski + komisyon;
                }
            }

            foreach (var belge in bankaBelgeleri)
            {
                decimal komisyon;
                // Example: regular total 0 and virman total 5.004 give Komisyon 5.00. A regular
                // total of 3.5 gives 3.50 and the virman total is ignored.
                if (!komisyonlar.TryGetValue(belge.KaynakId, out komisyon) || komisyon == 0m)
                    virmanKomisyonlari.TryGetValue(belge.KaynakId, out komisyon);

                belge.Komisyon = Math.Round(komisyon, 2);
            }
        }

        private void CekSenetYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            // Active cheque and note registers of the period. Each becomes a row under its
            // registered type with its customer id.
            var satirlar = erp.CekSenetBordrolari
                .Where(b => b.SirketKodu == company
                         && b.Durumu == 0
                         && b.Turu.HasValue
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                var tur = TurBul(TurModulCekSenet, b.Turu, null);
                SatirEkle(tur, b.ID, b.Tarih, b.No, b.BelgeNo, b.CariId,
                          "", b.Tutar ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, b.GizliBelge ?? false, b.BolumKodu);
            }
        }

        private void MalzemeYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            short[] turler = new short[] { 20, 21, 22, 25, 26, 27 };
            // Only material slip types 20, 21, 22, 25, 26 and 27 are read. The amount is
            // GenelToplam, else Tutar, else 0, and the customer is left empty.
            var satirlar = erp.MalzemeFisleri
                .Where(b => b.SirketKodu == company
                         && b.Durumu == 0
                         && b.Turu.HasValue && turler.Contains(b.Turu.Value)
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                var tur = TurBul(TurModulMalzeme, b.Turu, null);
                SatirEkle(tur, b.Id, b.Tarih, b.No, b.BelgeNo, null,
                          "", b.GenelToplam ?? b.Tutar ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, b.GizliBelge ?? false, b.BolumKodu);
            }
        }

        private void CariYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            short[] turler = new short[] { 2, 6, 11, 16, 85, 90, 91 };
            // Current-account slips of types 2, 6, 11, 16, 85, 90 and 91 in the period, with their
            // customer ids.
            var satirlar = erp.CariHareketFisleri
                .Where(b => b.SirketKodu == company
                         && b.Durumu == 0
                         && b.Turu.HasValue && turler.Contains(b.Turu.Value)
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                var tur = TurBul(TurModulCari, b.Turu, null);
                SatirEkle(tur, b.ID, b.Tarih, b.No, b.BelgeNo, b.CariId,
                          "", b.Tutar ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, b.GizliBelge ?? false, b.BolumKodu);
            }
        }

        private void FirmaKrediKartiYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            // Looked up once, since every expense row uses the same FIRMAKK kind.
            var tur = TurBul(TurModulCari, null, TurAltKodFirmaKk);
            // Unlike the other loaders, there is no Durumu or type filter here. Every expense of
            // the company dated in the period is listed, with an empty BelgeNo.
            var satirlar = erp.KrediKartHarcama
                .Where(b => b.SirketKodu == company
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                SatirEkle(tur, b.HarcamaId, b.Tarih, b.No, "", b.CariId,
                          "", b.Tutar ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, b.GizliBelge ?? false, b.BolumKodu);
            }
        }

        private void DemirbasAlisSatisYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            short[] turler = new short[] { 1, 5 };
            // Active fixed-asset documents of types 1 and 5 in the period, valued at GenelToplam.
            var satirlar = erp.DemirbasBelgeleri
                .Where(b => b.SirketKodu == company
                         && b.Durumu == 0
                         && b.Turu.HasValue && turler.Contains(b.Turu.Value)
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                var tur = TurBul(TurModulDemirbasAlisSatis, b.Turu, null);
                SatirEkle(tur, b.BelgeId, b.Tarih, b.No, b.BelgeNo, b.CariId,
                          "", b.GenelToplam ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, b.GizliBelge ?? false, b.BolumKodu);
            }
        }

        private void DemirbasAmortismanYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            var tur = TurBul(TurModulDemirbasAmort, null, TurAltKodAmortisman);
            var satirlar = erp.DemirbasAmortisman
                .Where(b => b.SirketKodu == company
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                // The record id doubles as FisNo and Aciklama fills the name, which Run keeps
                // because CariId is 0. A null department always passes BolumYetkisiz, and the
                // hidden flag is fixed to false.
                SatirEkle(tur, b.Id, b.Tarih, b.Id.ToString(), "", null,
                          b.Aciklama, b.Tutar ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, false, null);
            }
        }

        private void DekontYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            // Every typed voucher slip of the period is read, but only type 1 is registered, so
            // other types are dropped by SatirEkle.
            var satirlar = erp.DekontFisleri
                .Where(b => b.SirketKodu == company
                         && b.Durumu == 0
                         && b.Turu.HasValue
                         && b.Tarih.HasValue && b.Tarih.Value >= baslangic && b.Tarih.Value <= bitis)
                .ToList();

            foreach (var b in satirlar)
            {
                var tur = TurBul(TurModulDekont, b.Turu, null);
                SatirEkle(tur, b.Id, b.Tarih, b.No, b.BelgeNo, null,
                          "", b.Tutar ?? 0m, b.Muhasebelesti ?? false, b.MuhasebeFisId, b.GizliBelge ?? false, b.BolumKodu);
            }
        }

        /// <summary>
        /// Adds up to three rows per record (opening, finalization, declaration) from the record's
        /// own dates and flags. It adds one row per paid plan line, dated by its linked bank
        /// movement. Department filtering never removes these rows because they carry no department
        /// code.
        /// </summary>
        private void AkreditifYukle(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            var turAcilis = TurBul(TurModulAkreditif, null, TurAltKodAkreditifAcilis);
            var turKesinlesme = TurBul(TurModulAkreditif, null, TurAltKodAkreditifKesinlesme);
            var turBeyan = TurBul(TurModulAkreditif, null, TurAltKodAkreditifBeyanname);
            var turOdeme = TurBul(TurModulAkreditif, null, TurAltKodAkreditifOdeme);

            // Records with Durumu 3 are left out of the three record-based steps. The payment step
            // below reads the plan through its own join.
            var akreditifler = erp.Akreditifler.Where(a => a.SirketKodu == company && a.Durumu != 3).ToList();

            foreach (var a in akreditifler)
            {
                // An opening row needs Durumu at least 1 and the record date in the period. It
                // uses the opening-specific posting flag and voucher id.
                if (a.Durumu >= 1 && a.Tarih.HasValue && a.Tarih.Value >= baslangic && a.Tarih.Value <= bitis)
                {
                    SatirEkle(turAcilis, a.Id, a.Tarih, a.No, "", a.CariId,
                              "", a.Tutar ?? 0m, a.MuhasebelestiIlkAcilis ?? false, a.MuhasebeFisIdIlkAcilis, false, null);
                }

                // Finalization is dated by BeyannameTarihi, or by the record date when that is
                // null. The row needs Durumu at least 2.
                DateTime? kesinlesmeTarihi = a.BeyannameTarihi ?? a.Tarih;
                if (a.Durumu >= 2 && kesinlesmeTarihi.HasValue && kesinlesmeTarihi.Value >= baslangic && kesinlesmeTarihi.Value <= bitis)
                {
                    SatirEkle(turKesinlesme, a.Id, kesinlesmeTarihi, a.No, "", a.CariId,
                              "", a.Tutar ?? 0m, a.MuhasebelestiKesinlesme ?? false, a.MuhasebeFisIdKesinlesme, false, null);

                    // The declaration row shares the finalization date and is added only when
                    // CariyeAktarildi is true. It uses the record's general posting flag and
                    // voucher id.
                    if (a.CariyeAktarildi == true)
                    {
                        SatirEkle(turBeyan, a.Id, kesinlesmeTarihi, a.No, "", a.CariId,
                                  "", a.Tutar ?? 0m, a.Muhasebelesti ?? false, a.MuhasebeFisId, false, null);
                    }
                }
            }

            // Paid plan lines (OdenenTutar above 0) are joined to their record by AkreditifId, so
            // a line with a null AkreditifId never appears. The company filter comes from the
            // joined record.
            var odemeSatirlari = erp.AkreditifOdemePlani
                .Join(erp.Akreditifler, plan => plan.AkreditifId, akr => (int?)akr.Id, (plan, akr) => new { plan, akr })
                .Where(x => x.akr.SirketKodu == company && (x.plan.OdenenTutar ?? 0m) > 0m)
                .Select(x => new
                {
                    x.plan.Id,
                    x.plan.AkreditifId,
                    x.akr.No,
                    x.akr.CariId,
                    x.plan.OdenenTutar,
                    x.plan.OdemeMuhasebelesti,
                    x.plan.OdemeMuhasebeFisId,
                    x.plan.OdemeBankaHareketId
                })
                .ToList();

            // Collects each distinct bank movement id referenced by a payment so their dates can
            // be read in one pass.
            List<int> hareketIdler = odemeSatirlari
                .Where(o => o.OdemeBankaHareketId.HasValue)
                .Select(o => o.OdemeBankaHareketId.Value)
                .Distinct()
                .ToList();

            // Skips the lookup when nothing is referenced. ToDictionary requires each movement ID
            // to appear once in the snapshot.
            Dictionary<int, DateTime?> hareketTarihleri = hareketIdler.Count == 0
                ? new Dictionary<int, DateTime?>()
                : erp.BankaHareketleri
                    .Where(h => hareketIdler.Contains(h.ID))
                    .Select(h => new { h.ID, h.Tarih })
                    .ToList()
                    .ToDictionary(h => h.ID, h => h.Tarih);

            foreach (var o in odemeSatirlari)
            {
                DateTime? odemeTarihi = null;
                if (o.OdemeBankaHareketId.HasValue && hareketTarihleri.ContainsKey(o.OdemeBankaHareketId.Value))
                    odemeTarihi = hareketTarihleri[o.OdemeBankaHareketId.Value];

                // A payment with no linked movement, an unknown movement or a movement date
                // outside the period is skipped. The plan line has no date of its own here.
                if (odemeTarihi == null || odemeTarihi.Value < baslangic || odemeTarihi.Value > bitis) continue;

                SatirEkle(turOdeme, o.Id, odemeTarihi, o.No, "", o.CariId,
                          "", o.OdenenTutar ?? 0m, o.OdemeMuhasebelesti ?? false, o.OdemeMuhasebeFisId, false, null);

                // The payment row was just appended, because its kind is registered and its null
                // department passes. The last row therefore gets the record id in KaynakId2, while
                // KaynakId keeps the plan line id used for linking.
                if (_belgeler.Count > 0)
                {
                    _belgeler[_belgeler.Count - 1].KaynakId2 = o.AkreditifId ?? 0;
                }
            }
        }

        // ==================== MUHASEBE BAĞLANTI DOĞRULAMA ====================

        private static bool TutarKurusFazlaFarkli(decimal tutar1, decimal tutar2)
        {
            // Rounds both to cents and reports a gap above 0.01. Example: 100.00 vs 100.01 is
            // false, and 100.00 vs 100.02 is true.
            return Math.Abs(Math.Round(tutar1, 2) - Math.Round(tutar2, 2)) > 0.01m;
        }

        /// <summary>
        /// Accepts amounts within a cent of each other. Otherwise, with a commission above 0.01 in
        /// absolute value, it accepts when adding the commission to either side closes the gap, or
        /// when the gap itself equals the commission. Example: document 1000, voucher 1005,
        /// commission 5 gives true, and the same amounts with commission 0 give false.
        /// </summary>
        private static bool TutarKomisyonlaUyumlu(decimal belgeTutar, decimal fisTutar, decimal komisyon)
        {
            if (!TutarKurusFazlaFarkli(belgeTutar, fisTutar)) return true;

            decimal komisyonMutlak = Math.Abs(Math.Round(komisyon, 2));
            if (komisyonMutlak <= 0.01m) return false;

            return !TutarKurusFazlaFarkli(belgeTutar + komisyonMutlak, fisTutar)
                || !TutarKurusFazlaFarkli(belgeTutar, fisTutar + komisyonMutlak)
                || !TutarKurusFazlaFarkli(Math.Abs(belgeTutar - fisTutar), komisyonMutlak);
        }

        /// <summary>
        /// Marks the row problematic and appends the message after "; ". A message already
        /// contained in the text (case-insensitive substring) is skipped, so repeated checks do not
        /// repeat text. Example: adding "A", "B", then "a" leaves "A; B". A null row or empty
        /// message changes nothing.
        /// </summary>
        private static void SorunEkle(KontrolBelgeSatir satir, string sorun)
        {
            if (satir == null || string.IsNullOrEmpty(sorun)) return;

            satir.Sorunlu = true;
            satir.Durum = "Sorunlu";

            if (string.IsNullOrEmpty(satir.Sorun))
                satir.Sorun = sorun;
            else if (satir.Sorun.IndexOf(sorun, StringComparison.OrdinalIgnoreCase) < 0)
                satir.Sorun += "; " + sorun;
        }

        /// <summary>
        /// Returns voucher id to amount for the requested positive ids that exist in the header or
        /// detail data. The header Tutar is the starting value. It is replaced by the larger of
        /// |sum Borc| and |sum Alacak| over the voucher's detail lines when that is nonzero.
        /// Example: header 500 with details Borc 480 and Alacak 480 gives 480. A voucher known only
        /// from all-zero detail lines gets 0 but is still present.
        /// </summary>
        private static Dictionary<int, decimal> MuhasebeFisTutarlariniYukle(AccountingControlSnapshot erp,
            IEnumerable<int> fisIdler)
        {
            var sonuc = new Dictionary<int, decimal>();
            var idler = fisIdler.Where(id => id > 0).Distinct().ToList();

            // Ids go in chunks of 400. Each chunk loads headers first so the detail totals below
            // can replace them.
            for (int i = 0; i < idler.Count; i += 400)
            {
                var parca = idler.Skip(i).Take(400).ToList();

                var basliklar = erp.MuhasebeFisleri
                    .Where(f => parca.Contains(f.Id))
                    .Select(f => new { f.Id, f.Tutar })
                    .ToList();
                foreach (var f in basliklar)
                {
                    sonuc[f.Id] = f.Tutar ?? 0m;
                }

                var borcAlacakGruplari = erp.MuhasebeFisDetaylari
                    .Where(d => d.FisId.HasValue && parca.Contains(d.FisId.Value))
                    .GroupBy(d => d.FisId.Value)
                    .Select(g => new
                    {
                        FisId = g.Key,
                        Borc = g.Sum(x => x.Borc ?? 0m),
                        Alacak = g.Sum(x => x.Alacak ?? 0m)
                    })
                    .ToList();

                foreach (var g in borcAlacakGruplari)
                {
                    // A zero detail total keeps an existing header value and only adds 0 when no
                    // header was found.
                    decimal toplam = Math.Max(Math.Abs(g.Borc), Math.Abs(g.Alacak));
                    if (toplam != 0m || !sonuc.ContainsKey(g.FisId))
                        sonuc[g.FisId] = toplam;
                }
            }

            return sonuc;
        }

        /// <summary>
        /// Same loading as above, keeping only the ids, which tells which of the requested vouchers
        /// exist.
        /// </summary>
        private static HashSet<int> MevcutMuhasebeFisIdleriniYukle(AccountingControlSnapshot erp,
            IEnumerable<int> fisIdler)
        {
            return new HashSet<int>(MuhasebeFisTutarlariniYukle(erp, fisIdler).Keys);
        }

        /// <summary>
        /// Key "ModulNo|sourceId", for example (7, 1234) gives "7|1234". Kinds sharing a module
        /// number also share keys for equal ids.
        /// </summary>
        private static string KaynakAnahtar(int modulNo, int kaynakId)
        {
            return modulNo + "|" + kaynakId;
        }

        /// <summary>
        /// Appends a candidate voucher to the list for a module and source. It ignores missing or
        /// non-positive voucher ids and non-positive source ids, and keeps each voucher once per
        /// list.
        /// </summary>
        private static void AdayFisEkle(
            Dictionary<string, List<int>> fisByKaynak,
            int modulNo, int kaynakId, int? fisId)
        {
            if (!fisId.HasValue || fisId.Value <= 0 || kaynakId <= 0) return;

            string anahtar = KaynakAnahtar(modulNo, kaynakId);
            List<int> adaylar;
            if (!fisByKaynak.TryGetValue(anahtar, out adaylar))
            {
                adaylar = new List<int>();
                fisByKaynak[anahtar] = adaylar;
            }

            if (!adaylar.Contains(fisId.Value))
                adaylar.Add(fisId.Value);
        }

        /// <summary>
        /// Joins at most the first 8 ids. With 10 ids it returns "1, 2, 3, 4, 5, 6, 7, 8, ...", and
        /// with none it returns an empty string.
        /// </summary>
        private static string FisIdListesiYaz(IList<int> idler)
        {
            if (idler == null || idler.Count == 0) return "";
            string sonuc = string.Join(", ", idler.Take(8));
            if (idler.Count > 8) sonuc += ", ...";
            return sonuc;
        }

        /// <summary>
        /// Fills fisByKaynak with candidate voucher ids per "ModulNo|sourceId" from four sources:
        /// the row's stored voucher id, source references on detail lines, bank movements, and
        /// number-plus-date matches for cheque and bank rows. It then loads amounts into
        /// fisTutarlari for every candidate and every period voucher not loaded yet. Candidates
        /// that do not exist get no amount and are dropped later by KaynaklaraFisAta.
        /// </summary>
        private void KaynakFisAdaylariniTopla(AccountingControlSnapshot erp, Dictionary<int, decimal> fisTutarlari, Dictionary<string, List<int>> fisByKaynak, List<int> kaynakModuller, DateTime baslangic, DateTime bitis)
        {
            // 1) Uygulamanın belge satırlarında tuttuğu MuhasebeFisId.
            foreach (var belge in _belgeler)
            {
                // Rows for unmatched vouchers are never treated as sources.
                if (belge.ModulKodu == TurModulMuhasebeTers) continue;
                AdayFisEkle(fisByKaynak, belge.ModulNo, belge.KaynakId, belge.MuhasebeFisId);
            }

            // 2) Muhasebe detayındaki KaynakBelgeTuru/Id bağlantıları.
            foreach (var grup in _belgeler.Where(b => b.ModulKodu != TurModulMuhasebeTers)
                                          .GroupBy(b => b.ModulNo))
            {
                // Per module, distinct source ids are matched in chunks of 400 against detail
                // lines whose KaynakBelgeTuru equals that module number.
                var kaynakIdler = grup.Select(s => s.KaynakId).Distinct().ToList();
                for (int i = 0; i < kaynakIdler.Count; i += 400)
                {
                    var parca = kaynakIdler.Skip(i).Take(400).ToList();
                    var baglar = erp.MuhasebeFisDetaylari
                        .Where(d => d.KaynakBelgeTuru == grup.Key
                                  && d.KaynakBelgeReferans.HasValue
                                  && parca.Contains(d.KaynakBelgeReferans.Value)
                                  && d.FisId.HasValue && d.FisId.Value > 0)
                        .Select(d => new { Kaynak = d.KaynakBelgeReferans, d.FisId })
                        .Distinct()
                        .ToList();

                    foreach (var bag in baglar)
                        AdayFisEkle(fisByKaynak, grup.Key, bag.Kaynak.Value, bag.FisId);
                }
            }

            // 3) Banka özel kaynak bağlantısı.
            var bankaKaynakIdler = _belgeler.Where(b => b.ModulKodu == TurModulBanka)
                                           .Select(b => b.KaynakId).Distinct().ToList();
            // Each bank movement's voucher id becomes a candidate for the "7|slip id" key,
            // matching the ModulNo registered for bank kinds.
            for (int i = 0; i < bankaKaynakIdler.Count; i += 400)
            {
                var parca = bankaKaynakIdler.Skip(i).Take(400).ToList();
                var baglar = erp.BankaHareketleri
                    .Where(h => h.BankaFisId.HasValue && parca.Contains(h.BankaFisId.Value)
                              && h.MuhasebeFisId.HasValue && h.MuhasebeFisId.Value > 0)
                    .Select(h => new { h.BankaFisId, h.MuhasebeFisId })
                    .ToList();

                foreach (var bag in baglar)
                    AdayFisEkle(fisByKaynak, 7, bag.BankaFisId.Value, bag.MuhasebeFisId);
            }

            // 4) Dönemdeki muhasebe fişlerinden Banka/Çek-Senet bağlantısı:
            //    KaynakTuru + Aciklama4 (fiş no) + tarih ile eşleştirilir.
            var fisBasliklari = erp.MuhasebeFisleri
                .Where(f => f.SirketKodu == company
                         && f.Tarih.HasValue && f.Tarih.Value >= baslangic && f.Tarih.Value <= bitis
                         && (f.Durumu ?? 0) == 0
                         && f.KaynakTuru.HasValue && kaynakModuller.Contains(f.KaynakTuru.Value))
                .Select(f => new
                {
                    f.Id,
                    f.KaynakTuru,
                    f.Aciklama4,
                    f.Tarih
                }).ToList();

            // Number comparison in this dictionary ignores case. Several rows can share one key,
            // and each of them becomes a candidate target.
            var cekSenetBelgeleri = new Dictionary<string, List<KontrolBelgeSatir>>(StringComparer.OrdinalIgnoreCase);
            foreach (var belge in _belgeler)
            {
                if (belge.ModulKodu != TurModulCekSenet && belge.ModulKodu != TurModulBanka) continue;
                if (string.IsNullOrEmpty(belge.FisNo) || !belge.Tarih.HasValue) continue;

                // Key "ModulNo|FisNo|yyyyMMdd", for example "6|A-15|20240305". Rows without a
                // number or date cannot be matched this way.
                string noTarihAnahtari = belge.ModulNo + "|" + belge.FisNo + "|" + belge.Tarih.Value.ToString("yyyyMMdd");
                List<KontrolBelgeSatir> adaylar;
                if (!cekSenetBelgeleri.TryGetValue(noTarihAnahtari, out adaylar))
                {
                    adaylar = new List<KontrolBelgeSatir>();
                    cekSenetBelgeleri[noTarihAnahtari] = adaylar;
                }
                adaylar.Add(belge);
            }

            foreach (var fis in fisBasliklari)
            {
                if (string.IsNullOrEmpty(fis.Aciklama4) || !fis.Tarih.HasValue) continue;
                // Only vouchers with KaynakTuru 6 or 7, the cheque/note and bank ModulNo values,
                // are matched by Aciklama4 and date.
                if (!fis.KaynakTuru.HasValue || (fis.KaynakTuru.Value != 6 && fis.KaynakTuru.Value != 7)) continue;

                string noTarihAnahtari = fis.KaynakTuru.Value + "|" + fis.Aciklama4 + "|" + fis.Tarih.Value.ToString("yyyyMMdd");
                List<KontrolBelgeSatir> adaylar;
                if (!cekSenetBelgeleri.TryGetValue(noTarihAnahtari, out adaylar)) continue;

                foreach (var belge in adaylar)
                    AdayFisEkle(fisByKaynak, belge.ModulNo, belge.KaynakId, fis.Id);
            }

            // Amounts are fetched only for ids not loaded by MuhasebeBaglariniDogrula. Period
            // vouchers are included so MuhasebeTersKontrol can read their amounts even when no row
            // claims them.
            var tumAdayIdler = fisByKaynak.Values.SelectMany(v => v).Concat(fisBasliklari.Select(f => f.Id)).Where(id => !fisTutarlari.ContainsKey(id)).Distinct().ToList();
            var adayTutarlari = MuhasebeFisTutarlariniYukle(erp, tumAdayIdler);
            foreach (var kv in adayTutarlari)
                fisTutarlari[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Assigns existing, unused candidates to rows per source key and records each in
        /// kullanilan, so a voucher goes to at most one row. Keys are visited in row order, so
        /// earlier keys win vouchers they share with later ones. Every non-orphan row's linked list
        /// is replaced here.
        /// </summary>
        private void KaynaklaraFisAta(Dictionary<string, List<int>> fisByKaynak, Dictionary<int, decimal> fisTutarlari, HashSet<int> kullanilan)
        {
            foreach (var grup in _belgeler.Where(b => b.ModulKodu != TurModulMuhasebeTers).GroupBy(b => KaynakAnahtar(b.ModulNo, b.KaynakId)))
            {
                var belgeler = grup.ToList();
                List<int> adaylar;
                if (!fisByKaynak.TryGetValue(grup.Key, out adaylar)) adaylar = new List<int>();

                // Keeps only candidates that have a loaded amount and were not taken by an earlier
                // key.
                adaylar = adaylar.Where(id => fisTutarlari.ContainsKey(id) && !kullanilan.Contains(id)).Distinct().ToList();

                // Kaynağa ait tek belge varsa tüm adaylar o belgeye bağlanır.
                if (belgeler.Count == 1)
                {
                    // A key with one row takes every candidate. A document with two vouchers
                    // therefore gets both, and their amounts are summed in the final check.
                    belgeler[0].BagliMuhasebeFisIdleri = new List<int>(adaylar);
                    foreach (var id in adaylar) kullanilan.Add(id);
                    continue;
                }

                foreach (var belge in belgeler)
                {
                    belge.BagliMuhasebeFisIdleri = new List<int>();
                    // With several rows per key, each row first claims its own stored voucher id
                    // if it is a candidate. Example: two rows with key "3|10", stored ids 50 and
                    // 0, candidates [50, 60]. Row 1 gets 50, then 60 goes to row 2.
                    int pointerId = belge.MuhasebeFisId.HasValue && belge.MuhasebeFisId.Value > 0 ? belge.MuhasebeFisId.Value : 0;
                    if (pointerId > 0 && adaylar.Contains(pointerId) && !kullanilan.Contains(pointerId))
                    {
                        belge.BagliMuhasebeFisIdleri.Add(pointerId);
                        kullanilan.Add(pointerId);
                    }
                }

                foreach (int id in adaylar)
                {
                    if (kullanilan.Contains(id)) continue;
                    // A remaining candidate goes to the first row still without a voucher whose
                    // amount matches, using the commission-aware test for bank rows. Otherwise it
                    // goes to the first empty row.
                    var hedef = belgeler.FirstOrDefault(s => s.BagliMuhasebeFisIdleri.Count == 0
                        && (s.ModulKodu == TurModulBanka ? TutarKomisyonlaUyumlu(s.Tutar, fisTutarlari[id], s.Komisyon) : !TutarKurusFazlaFarkli(fisTutarlari[id], s.Tutar)));
                    if (hedef == null) hedef = belgeler.FirstOrDefault(s => s.BagliMuhasebeFisIdleri.Count == 0);
                    // When every row already holds a voucher, the candidate stays unassigned and
                    // may later appear as an unmatched voucher.
                    if (hedef != null)
                    {
                        hedef.BagliMuhasebeFisIdleri.Add(id);
                        kullanilan.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns "module|id" keys for referenced source ids that exist in the snapshot. A
        /// precomputed set in ExistingSources for a module is used when present. Otherwise the
        /// matching collection is searched in chunks of 400. A module with no branch below adds
        /// nothing, so its references read as not existing.
        /// </summary>
        private HashSet<string> KaynakBelgeMevcutlariniYukle(AccountingControlSnapshot erp, Dictionary<int, List<int>> idsByModul)
        {
            var sonuc = new HashSet<string>();

            foreach (var kv in idsByModul)
            {
                int modulNo = kv.Key;
                var adaylar = kv.Value.Where(id => id > 0).Distinct().ToList();
                HashSet<int> mevcut;
                if (erp.ExistingSources.TryGetValue(modulNo, out mevcut))
                {
                    foreach (int id in adaylar.Where(x => mevcut.Contains(x)))
                        sonuc.Add(KaynakAnahtar(modulNo, id));
                    continue;
                }

                for (int i = 0; i < adaylar.Count; i += 400)
                {
                    var parca = adaylar.Skip(i).Take(400).ToList();

                    var mevcutIdler = new List<int>();

                    if (modulNo == 3)
                        mevcutIdler = erp.Belgeler.Where(b => parca.Contains(b.BelgeId)).Select(b => b.BelgeId).ToList();
                    else if (modulNo == 4)
                        mevcutIdler = erp.KasaFisleri.Where(b => parca.Contains(b.ID)).Select(b => b.ID).ToList();
                    else if (modulNo == 7)
                        mevcutIdler = erp.BankaFisleri.Where(b => parca.Contains(b.ID)).Select(b => b.ID).ToList();
                    else if (modulNo == 6)
                        mevcutIdler = erp.CekSenetBordrolari.Where(b => parca.Contains(b.ID)).Select(b => b.ID).ToList();
                    else if (modulNo == 1)
                        mevcutIdler = erp.MalzemeFisleri.Where(b => parca.Contains(b.Id)).Select(b => b.Id).ToList();
                    else if (modulNo == 2)
                        mevcutIdler = erp.CariHareketFisleri.Where(b => parca.Contains(b.ID)).Select(b => b.ID).ToList();
                    else if (modulNo == 8)
                        mevcutIdler = erp.KrediKartHarcama.Where(b => parca.Contains(b.HarcamaId)).Select(b => b.HarcamaId).ToList();
                    else if (modulNo == 10)
                    {
                        // Module 10 checks both fixed-asset documents and amortization records,
                        // and module 13 checks both records and payment plan lines, because those
                        // kinds share one number.
                        mevcutIdler = erp.DemirbasBelgeleri.Where(b => parca.Contains(b.BelgeId)).Select(b => b.BelgeId).ToList();
                        mevcutIdler.AddRange(erp.DemirbasAmortisman.Where(b => parca.Contains(b.Id)).Select(b => b.Id).ToList());
                    }
                    else if (modulNo == 38)
                        mevcutIdler = erp.DekontFisleri.Where(b => parca.Contains(b.Id)).Select(b => b.Id).ToList();
                    else if (modulNo == 13)
                    {
                        mevcutIdler = erp.Akreditifler.Where(b => parca.Contains(b.Id)).Select(b => b.Id).ToList();
                        mevcutIdler.AddRange(erp.AkreditifOdemePlani.Where(b => parca.Contains(b.Id)).Select(b => b.Id).ToList());
                    }

                    foreach (var id in mevcutIdler)
                        sonuc.Add(KaynakAnahtar(modulNo, id));
                }
            }

            return sonuc;
        }

        /// <summary>
        /// Handles period vouchers still unassigned. A voucher whose detail lines reference a
        /// listed source row is attached to that row. Otherwise it becomes its own orphan row, with
        /// a message saying whether the referenced source exists elsewhere in the snapshot or not
        /// at all.
        /// </summary>
        private void MuhasebeTersKontrol(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis, Dictionary<int, decimal> fisTutarlari, HashSet<int> kullanilan, List<int> kaynakModuller)
        {
            // The orphan kind is always registered by TurleriHazirla, so this early return only
            // guards the lookup.
            TurTanim tur = TurBul(TurModulMuhasebeTers, null, TurAltKodKaynaksiz);
            if (tur == null) return;

            var kaynaksiz = erp.MuhasebeFisleri.Where(f => f.SirketKodu == company
                                                     && f.Tarih.HasValue
                                                     && f.Tarih.Value >= baslangic && f.Tarih.Value <= bitis
                                                     && (f.Durumu ?? 0) == 0
                                                     && f.KaynakTuru.HasValue && kaynakModuller.Contains(f.KaynakTuru.Value))
                                                  .Select(f => new { f.Id, f.No, f.Tarih, f.BelgeNo, f.Aciklama, f.KaynakTuru, f.BolumKodu })
                                                  .ToList();

            // Ends early when every period voucher was already assigned.
            var fisIdler = kaynaksiz.Where(x => !kullanilan.Contains(x.Id)).Select(x => x.Id).ToList();
            if (fisIdler.Count == 0) return;

            // Per voucher: its distinct referenced source ids, and a module taken from detail
            // KaynakBelgeTuru values.
            Dictionary<int, List<int>> kaynakReferanslari = new Dictionary<int, List<int>>();
            Dictionary<int, int> fisKaynakTurleri = new Dictionary<int, int>();

            for (int i = 0; i < fisIdler.Count; i += 400)
            {
                var parca = fisIdler.Skip(i).Take(400).ToList();
                var detaylar = erp.MuhasebeFisDetaylari
                    .Where(d => d.FisId.HasValue && parca.Contains(d.FisId.Value)
                             && d.KaynakBelgeReferans.HasValue && d.KaynakBelgeReferans.Value > 0)
                    .Select(d => new { FisId = d.FisId.Value, d.KaynakBelgeTuru, KaynakId = d.KaynakBelgeReferans.Value })
                    .Distinct()
                    .ToList();

                foreach (var d in detaylar)
                {
                    List<int> refs;
                    if (!kaynakReferanslari.TryGetValue(d.FisId, out refs))
                    {
                        refs = new List<int>();
                        kaynakReferanslari[d.FisId] = refs;
                    }
                    if (!refs.Contains(d.KaynakId))
                        refs.Add(d.KaynakId);

                    // When detail lines of one voucher give different source types, the last one
                    // read wins.
                    if (d.KaynakBelgeTuru.HasValue)
                        fisKaynakTurleri[d.FisId] = d.KaynakBelgeTuru.Value;
                }
            }

            // When several rows share module and source id, the first row in list order receives
            // attached vouchers.
            var belgeByKey = new Dictionary<string, KontrolBelgeSatir>();
            foreach (var belge in _belgeler.Where(b => b.ModulKodu != TurModulMuhasebeTers))
            {
                string key = KaynakAnahtar(belge.ModulNo, belge.KaynakId);
                if (!belgeByKey.ContainsKey(key)) belgeByKey[key] = belge;
            }

            // Groups referenced ids by module so existence is checked in one pass per module
            // rather than per voucher.
            Dictionary<int, List<int>> idsByModul = new Dictionary<int, List<int>>();
            foreach (var k in kaynaksiz.Where(x => !kullanilan.Contains(x.Id)))
            {
                int modul;
                // The header KaynakTuru is the fallback module when no detail line states a source
                // type.
                if (!fisKaynakTurleri.TryGetValue(k.Id, out modul)) modul = k.KaynakTuru ?? 0;
                List<int> refs;
                if (!kaynakReferanslari.TryGetValue(k.Id, out refs) || refs.Count == 0) continue;
                List<int> idler;
                if (!idsByModul.TryGetValue(modul, out idler))
                {
                    idler = new List<int>();
                    idsByModul[modul] = idler;
                }
                foreach (int id in refs)
                    if (!idler.Contains(id)) idler.Add(id);
            }

            // Source keys that exist in the snapshot, read only to choose the wording of orphan
            // messages.
            HashSet<string> mevcutKaynaklar = KaynakBelgeMevcutlariniYukle(erp, idsByModul);

            foreach (var k in kaynaksiz)
            {
                if (kullanilan.Contains(k.Id)) continue;

                int modul;
                if (!fisKaynakTurleri.TryGetValue(k.Id, out modul)) modul = k.KaynakTuru ?? 0;
                List<int> refs;
                kaynakReferanslari.TryGetValue(k.Id, out refs);

                bool bulundu = false;
                if (refs != null)
                {
                    foreach (int kaynakId in refs)
                    {
                        KontrolBelgeSatir belge;
                        string key = KaynakAnahtar(modul, kaynakId);
                        // Attaches the voucher to the first referenced source that is listed and
                        // does not already hold it, provided its amount was loaded. These late
                        // attachments skip the amount-based assignment, but the final check still
                        // compares totals.
                        if (belgeByKey.TryGetValue(key, out belge) && !belge.BagliMuhasebeFisIdleri.Contains(k.Id) && fisTutarlari.ContainsKey(k.Id))
                        {
                            belge.BagliMuhasebeFisIdleri.Add(k.Id);
                            kullanilan.Add(k.Id);
                            bulundu = true;
                            break;
                        }
                    }
                }

                if (bulundu) continue;

                // The amount is the loaded voucher amount rounded to cents, or 0 when none was
                // loaded.
                decimal tutar = fisTutarlari.ContainsKey(k.Id) ? Math.Round(fisTutarlari[k.Id], 2) : 0m;
                string sorun;
                // No references gives "Kaynak belge bağlanamadı".
                if (refs == null || refs.Count == 0) sorun = "Kaynak belge bağlanamadı";
                else
                {
                    int ref0 = refs[0];
                    // Only the first reference is examined. If it exists in the snapshot, the
                    // message says the source is not in this period's list. Otherwise it says the
                    // source was deleted. Both include the id.
                    sorun = mevcutKaynaklar.Contains(KaynakAnahtar(modul, ref0)) ? "Kaynak belge bu dönemde listede yok (Id: " + ref0 + ")" : "Kaynak belge silinmiş (Id: " + ref0 + ")";
                }

                // Orphan rows are added as posted, with the voucher id as both source id and
                // stored voucher id. A department outside the filter drops the row, which is why
                // the next lines confirm the last row is this voucher's before editing it.
                SatirEkle(tur, k.Id, k.Tarih, k.No, k.BelgeNo, null, k.Aciklama, tutar, true, k.Id, false, k.BolumKodu);
                if (_belgeler.Count > 0)
                {
                    var son = _belgeler[_belgeler.Count - 1];
                    if (son.KaynakId == k.Id && son.ModulKodu == TurModulMuhasebeTers)
                    {
                        son.MuhasebeTutari = tutar;
                        son.BulunanMuhasebeFisId = k.Id;
                        son.BagliMuhasebeFisIdleri = new List<int> { k.Id };
                        SorunEkle(son, sorun);
                        kullanilan.Add(k.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the linking steps in a fixed order. It loads amounts for stored voucher ids,
        /// gathers candidates, assigns them, and handles unmatched vouchers. It then checks each
        /// source row's linked vouchers against its posting flag and amount, and runs the duplicate
        /// check last. The shared kullanilan set carries assignments from KaynaklaraFisAta into
        /// MuhasebeTersKontrol.
        /// </summary>
        private void MuhasebeBaglariniDogrula(AccountingControlSnapshot erp, DateTime baslangic, DateTime bitis)
        {
            // Distinct ModulNo values of the source kinds. They are the KaynakTuru values a period
            // voucher must carry to be considered, and the orphan kind's number is excluded.
            var kaynakModuller = _turler.Where(t => t.ModulKodu != TurModulMuhasebeTers)
                                           .Select(t => t.ModulNo).Distinct().ToList();

            // Stored voucher ids from the rows are loaded first, so later steps only fetch amounts
            // for new ids.
            var bulunanIdler = _belgeler.Where(b => b.MuhasebeFisId.HasValue && b.MuhasebeFisId.Value > 0)
                                        .Select(b => b.MuhasebeFisId.Value).Distinct().ToList();
            var fisTutarlari = MuhasebeFisTutarlariniYukle(erp, bulunanIdler);

            var fisByKaynak = new Dictionary<string, List<int>>();
            KaynakFisAdaylariniTopla(erp, fisTutarlari, fisByKaynak, kaynakModuller, baslangic, bitis);
            var kullanilan = new HashSet<int>();
            KaynaklaraFisAta(fisByKaynak, fisTutarlari, kullanilan);
            MuhasebeTersKontrol(erp, baslangic, bitis, fisTutarlari, kullanilan, kaynakModuller);

            // A copy of the row list is iterated, so SorunEkle edits rows without touching the
            // collection being enumerated.
            foreach (var belge in _belgeler.Where(b => b.ModulKodu != TurModulMuhasebeTers).ToList())
            {
                if (belge.BagliMuhasebeFisIdleri == null) belge.BagliMuhasebeFisIdleri = new List<int>();
                var uygunAdaylar = belge.BagliMuhasebeFisIdleri
                    .Where(id => fisTutarlari.ContainsKey(id))
                    .Distinct()
                    .ToList();
                // Drops linked ids without a loaded amount, so ids of vouchers that do not exist
                // disappear here.
                belge.BagliMuhasebeFisIdleri = uygunAdaylar;

                if (uygunAdaylar.Count == 0)
                {
                    // Muhasebeleşmiş görünen belgenin bağlı fişi yoksa: fiş silinmiş veya hiç bağlanmamış.
                    if (belge.Muhasebelesti)
                    {
                        // A posted row with no existing voucher names its stored id in the message
                        // when it has one, and otherwise says no voucher is linked. An unposted
                        // row with no voucher keeps its status.
                        int pointerId = belge.MuhasebeFisId.HasValue && belge.MuhasebeFisId.Value > 0 ? belge.MuhasebeFisId.Value : 0;
                        if (pointerId > 0)
                            SorunEkle(belge, "Muhasebe fişi bulunamadı (Id: " + pointerId + ")");
                        else
                            SorunEkle(belge, "Muhasebe fişi bağlı değil");
                    }
                    continue;
                }

                // Sums every linked voucher. Example: 400.004 and 600 give 1000.004, stored as
                // 1000.00 in MuhasebeTutari. The first linked id goes to BulunanMuhasebeFisId.
                decimal fisToplam = uygunAdaylar.Sum(id => fisTutarlari[id]);
                decimal fisToplamYuvarlanmis = Math.Round(fisToplam, 2);
                decimal belgeTutar = Math.Round(belge.Tutar, 2);
                belge.MuhasebeTutari = fisToplamYuvarlanmis;
                belge.BulunanMuhasebeFisId = uygunAdaylar[0];

                // An existing voucher linked to a document that says it is unposted is reported
                // with the count and up to 8 ids.
                if (!belge.Muhasebelesti)
                    SorunEkle(belge, "Muhasebe fişi var, belge muhasebeleşmemiş (" + uygunAdaylar.Count.ToString("N0") + " adet, Id: " + FisIdListesiYaz(uygunAdaylar) + ")");

                // Bank rows allow the commission gap, and other rows must match within a cent.
                // Example: document 1000.00 against vouchers totalling 999.98 differ by 0.02,
                // giving "Tutar uyuşmuyor (Belge: 1,000.00, Fiş: 999.98)" under the current
                // culture's number format.
                bool tutarUyumsuz = belge.ModulKodu == TurModulBanka
                    ? !TutarKomisyonlaUyumlu(belgeTutar, fisToplamYuvarlanmis, belge.Komisyon)
                    : TutarKurusFazlaFarkli(belgeTutar, fisToplamYuvarlanmis);

                if (tutarUyumsuz)
                {
                    string fisTutarMetni = uygunAdaylar.Count > 1
                        ? "Fişler: " + fisToplamYuvarlanmis.ToString("N2") + ", " + uygunAdaylar.Count.ToString("N0") + " adet, Id: " + FisIdListesiYaz(uygunAdaylar)
                        : "Fiş: " + fisToplamYuvarlanmis.ToString("N2");
                    SorunEkle(belge, "Tutar uyuşmuyor (Belge: " + belgeTutar.ToString("N2") + ", " + fisTutarMetni + ")");
                }
            }

            // Passes every voucher id already known to exist, so the duplicate check only loads
            // ids it has not seen.
            VisaBlokajMukerrerKontrol(erp, new HashSet<int>(fisTutarlari.Keys));
        }

        /// <summary>
        /// For bank rows of type 7, gathers vouchers from detail-line source references, bank
        /// movements and a fixed Aciklama3 text with Aciklama4 equal to the row's FisNo, plus the
        /// row's stored id. It keeps only existing vouchers. Two or more are reported as
        /// duplicates. A single existing one is reported when the row is posted and its stored id
        /// points to a voucher that does not exist.
        /// </summary>
        private void VisaBlokajMukerrerKontrol(AccountingControlSnapshot erp, HashSet<int> bilinenMevcutFisler)
        {
            const int bankaModul = 7;
            var bankaBelgeleri = _belgeler
                .Where(b => b.ModulKodu == TurModulBanka && (b.FisTuru ?? 0) == 7)
                .ToList();
            if (bankaBelgeleri.Count == 0) return;

            // Source ids are processed in chunks of 400 for both detail-line and bank-movement
            // links.
            var belgeIdler = bankaBelgeleri.Select(b => b.KaynakId).Distinct().ToList();
            var fislerByKaynak = new Dictionary<int, HashSet<int>>();
            Action<int, int?> fisEkle = (kaynakId, fisId) =>
            {
                if (!fisId.HasValue || fisId.Value <= 0) return;
                HashSet<int> set;
                if (!fislerByKaynak.TryGetValue(kaynakId, out set))
                {
                    set = new HashSet<int>();
                    fislerByKaynak[kaynakId] = set;
                }
                set.Add(fisId.Value);
            };

            for (int i = 0; i < belgeIdler.Count; i += 400)
            {
                var parca = belgeIdler.Skip(i).Take(400).ToList();
                var muhBaglari = erp.MuhasebeFisDetaylari
                    .Where(d => d.KaynakBelgeTuru == bankaModul
                              && d.KaynakBelgeReferans.HasValue
                              && parca.Contains(d.KaynakBelgeReferans.Value)
                              && d.FisId.HasValue && d.FisId.Value > 0)
                    .Select(d => new { Kaynak = d.KaynakBelgeReferans, d.FisId })
                    .Distinct()
                    .ToList();
                foreach (var bag in muhBaglari)
                    fisEkle(bag.Kaynak.Value, bag.FisId);

                var bagliFisler = erp.BankaHareketleri
                    .Where(h => h.BankaFisId.HasValue && parca.Contains(h.BankaFisId.Value)
                              && h.MuhasebeFisId.HasValue && h.MuhasebeFisId.Value > 0)
                    .Select(h => new { h.BankaFisId, h.MuhasebeFisId })
                    .ToList();

                foreach (var bag in bagliFisler)
                    fisEkle(bag.BankaFisId.Value, bag.MuhasebeFisId);
            }

            // Keys of this dictionary ignore case. The number match here uses no date and no
            // period, so any company voucher with that Aciklama3 text and number counts.
            var fisByNo = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            var fisNoAnahtarlari = bankaBelgeleri
                .Select(b => b.FisNo)
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();

            for (int i = 0; i < fisNoAnahtarlari.Count; i += 400)
            {
                var parcaNo = fisNoAnahtarlari.Skip(i).Take(400).ToList();
                // The query compares Aciklama4 with the chunk's numbers exactly.
                // Case-insensitivity only applies when the results are grouped into fisByNo.
                var fisler = erp.MuhasebeFisleri
                    .Where(f => f.SirketKodu == company
                             && f.KaynakTuru.HasValue && f.KaynakTuru.Value == bankaModul
                             && f.Aciklama3 == "Kredi Kartı Visa Blokaj Çözülmesi"
                             && parcaNo.Contains(f.Aciklama4))
                    .Select(f => new { f.Id, f.Aciklama4 })
                    .ToList();

                foreach (var fis in fisler)
                {
                    if (string.IsNullOrEmpty(fis.Aciklama4)) continue;
                    List<int> liste;
                    if (!fisByNo.TryGetValue(fis.Aciklama4, out liste))
                    {
                        liste = new List<int>();
                        fisByNo[fis.Aciklama4] = liste;
                    }
                    if (!liste.Contains(fis.Id)) liste.Add(fis.Id);
                }
            }

            // Gathers every voucher id seen from any source so existence can be checked once.
            var aday = new HashSet<int>();
            foreach (var ids in fislerByKaynak.Values)
                foreach (int id in ids) aday.Add(id);
            foreach (var ids in fisByNo.Values)
                foreach (int id in ids) aday.Add(id);
            foreach (var belge in bankaBelgeleri)
                if (belge.MuhasebeFisId.HasValue && belge.MuhasebeFisId.Value > 0)
                    aday.Add(belge.MuhasebeFisId.Value);

            // Only ids not already known are loaded, then merged with the known set.
            var kontrolIdleri = aday.Where(id => !bilinenMevcutFisler.Contains(id)).ToList();
            var mevcutFisler = new HashSet<int>(bilinenMevcutFisler);
            foreach (int id in MevcutMuhasebeFisIdleriniYukle(erp, kontrolIdleri))
                mevcutFisler.Add(id);

            foreach (var belge in bankaBelgeleri)
            {
                var muhIdler = new HashSet<int>();
                HashSet<int> fisler;
                if (fislerByKaynak.TryGetValue(belge.KaynakId, out fisler))
                    foreach (int id in fisler) muhIdler.Add(id);
                if (belge.MuhasebeFisId.HasValue && belge.MuhasebeFisId.Value > 0)
                    muhIdler.Add(belge.MuhasebeFisId.Value);
                if (!string.IsNullOrEmpty(belge.FisNo))
                {
                    List<int> noFisleri;
                    if (fisByNo.TryGetValue(belge.FisNo, out noFisleri))
                        foreach (int id in noFisleri) muhIdler.Add(id);
                }

                // Vouchers from all three sources and the stored id are merged in a set, so one
                // voucher found several ways counts once.
                var gercekFisler = muhIdler.Where(id => mevcutFisler.Contains(id)).Distinct().ToList();
                // True when the row is posted and its stored voucher id refers to a voucher that
                // does not exist.
                bool eskiPointerSorunluFisGosteriyor = belge.Muhasebelesti && belge.MuhasebeFisId.HasValue
                    && belge.MuhasebeFisId.Value > 0 && !mevcutFisler.Contains(belge.MuhasebeFisId.Value);

                // Example: a source link to 101 and a text match to 102, both existing, gives
                // "Mükerrer muhasebe fişi (2 adet, Id: 101, 102)", with ids in set order. A
                // missing stored id 90 with one existing voucher 101 gives "Başka muhasebe fişi
                // duruyor (Id: 101)".
                if (gercekFisler.Count > 1)
                    SorunEkle(belge, "Mükerrer muhasebe fişi (" + gercekFisler.Count.ToString("N0") + " adet, Id: " + string.Join(", ", gercekFisler) + ")");
                else if (eskiPointerSorunluFisGosteriyor && gercekFisler.Count == 1)
                    SorunEkle(belge, "Başka muhasebe fişi duruyor (Id: " + gercekFisler[0] + ")");
            }
        }

        // ==================== ÖZET OLUŞTURMA ====================

        public class KontrolOzetSatir
        {
            /// <summary>
            /// The same key AnahtarUret gives the matching kind and its rows.
            /// </summary>
            public string Anahtar { get; set; }
            public string Grup { get; set; }
            public string BelgeTuru { get; set; }
            public int Toplam { get; set; }
            /// <summary>
            /// Posted rows without problems. Each row falls in exactly one of Muhasebelesen,
            /// Sorunlu or SorunYok, so those three add up to Toplam.
            /// </summary>
            public int Muhasebelesen { get; set; }
            /// <summary>
            /// Unposted rows, problematic or not, so this count overlaps Sorunlu.
            /// </summary>
            public int Bekleyen { get; set; }
            public int Sorunlu { get; set; }
            public int SorunYok { get; set; }
            public decimal TutarToplam { get; set; }
            public decimal TutarMuhasebelesen { get; set; }
            /// <summary>
            /// Sum over unposted rows, including problematic ones, in line with Bekleyen.
            /// </summary>
            public decimal TutarBekleyen { get; set; }
        }

        public class KontrolBelgeSatir
        {
            /// <summary>
            /// Must equal AnahtarUret of the row's kind, or OzetOlustur will not count the row.
            /// </summary>
            public string Anahtar { get; set; }
            public string Grup { get; set; }
            public string BelgeTuru { get; set; }
            public string ModulKodu { get; set; }
            public string AltKod { get; set; }
            public int ModulNo { get; set; }
            public int? FisTuru { get; set; }
            public int AkreditifIslemTuru { get; set; }
            /// <summary>
            /// Source id used in "ModulNo|KaynakId" link keys. For orphan rows it is the voucher
            /// id, and for letter-of-credit payments it is the plan line id.
            /// </summary>
            public int KaynakId { get; set; }
            /// <summary>
            /// Starts as the customer id or 0, and holds the letter-of-credit record id on payment
            /// rows.
            /// </summary>
            public int KaynakId2 { get; set; }
            public int CariId { get; set; }
            public DateTime? Tarih { get; set; }
            public string FisNo { get; set; }
            public string BelgeNo { get; set; }
            public string CariAdi { get; set; }
            public decimal Tutar { get; set; }
            /// <summary>
            /// Set only for bank rows, as the rounded regular or virman commission total. It stays
            /// 0 elsewhere.
            /// </summary>
            public decimal Komisyon { get; set; }
            /// <summary>
            /// Rounded sum of the linked vouchers, or the voucher's own amount on orphan rows. It
            /// stays null when nothing is linked.
            /// </summary>
            public decimal? MuhasebeTutari { get; set; }
            public bool Muhasebelesti { get; set; }
            /// <summary>
            /// Voucher id stored on the source document. It may point to a voucher that does not
            /// exist, which the checks report.
            /// </summary>
            public int? MuhasebeFisId { get; set; }
            /// <summary>
            /// First linked voucher after filtering, set only when at least one exists.
            /// </summary>
            public int? BulunanMuhasebeFisId { get; set; }
            /// <summary>
            /// Vouchers assigned during linking. After MuhasebeBaglariniDogrula it holds only ids
            /// with a loaded amount.
            /// </summary>
            public List<int> BagliMuhasebeFisIdleri { get; set; }
            public bool Sorunlu { get; set; }
            public string Durum { get; set; }
            /// <summary>
            /// Messages joined by "; ", empty while the row has no issue.
            /// </summary>
            public string Sorun { get; set; }
        }

        /// <summary>
        /// Rebuilds one summary line per registered kind, even when no row matches. Example with
        /// three rows (posted without problems 100, posted but problematic 50, unposted 20): Toplam
        /// 3, Muhasebelesen 1, Bekleyen 1, Sorunlu 1, SorunYok 1, TutarToplam 170,
        /// TutarMuhasebelesen 100, TutarBekleyen 20.
        /// </summary>
        private void OzetOlustur()
        {
            _ozet.Clear();
            foreach (var tur in _turler)
            {
                string anahtar = AnahtarUret(tur.ModulKodu, tur.Turu, tur.AltKod);
                var satirlar = _belgeler.Where(b => b.Anahtar == anahtar).ToList();

                _ozet.Add(new KontrolOzetSatir
                {
                    Anahtar = anahtar,
                    Grup = tur.Grup,
                    BelgeTuru = tur.Adi,
                    Toplam = satirlar.Count,
                    Muhasebelesen = satirlar.Count(b => b.Muhasebelesti && !b.Sorunlu),
                    Bekleyen = satirlar.Count(b => !b.Muhasebelesti),
                    Sorunlu = satirlar.Count(b => b.Sorunlu),
                    SorunYok = satirlar.Count(b => !b.Muhasebelesti && !b.Sorunlu),
                    TutarToplam = satirlar.Sum(b => b.Tutar),
                    TutarMuhasebelesen = satirlar.Where(b => b.Muhasebelesti && !b.Sorunlu).Sum(b => b.Tutar),
                    TutarBekleyen = satirlar.Where(b => !b.Muhasebelesti).Sum(b => b.Tutar)
                });
            }
        }
    }
}
