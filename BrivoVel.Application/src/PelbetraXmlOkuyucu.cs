/*
 * Decodes a Base64 payload of ISO-8859-9 XML and maps its top-level records into plain data
 * objects: accounts, invoices with their lines, credit card, cash and cheque/note collections, and
 * products with units and barcodes. Each public reader passes its argument through Yukle, walks
 * the root's child elements of one tag, and fills one object per element through the Metin, Tutar,
 * Tarih and TamSayi helpers. Those helpers turn a missing or unparseable field into an empty
 * string, 0 or DateTime.MinValue rather than throwing. Records whose key field ends up blank are
 * dropped. Yukle turns bad Base64, an out-of-range size and unreadable XML into ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Application
{
    // Logo Tiger "Sevk ve Faturalasma" XML ciktilarini okur.
    // Gerekli DLL yok, yalniz .NET XDocument API'si kullanilir.
    public static class PelbetraXmlOkuyucu
    {
        /// <summary>
        /// Turkish culture is the second try when numbers and dates fail in invariant form, so
        /// comma decimals such as "1,5" and day-first dates still read.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Decodes the Base64 text to bytes, checks the size, and parses the bytes as XML through
        /// an ISO-8859-9 StreamReader; a byte order mark, if present, selects the encoding instead.
        /// </summary>
        public static XDocument Yukle(string content)
        {
            // Logo'nun XML ciktisi Latin-5 (ISO-8859-9) kodlamasindadir. Dosya
            // icerigi Base64 olarak gelir ve bellekteki byte dizisinden okunur.
            byte[] bytes;
            // Bad Base64 becomes an ArgumentException so callers see one exception type for any
            // unusable input.
            try
            {
                bytes = Convert.FromBase64String(content);
            }
            catch (FormatException)
            {
                throw new ArgumentException("XML dosyası geçersiz.");
            }

            // Rejects an empty payload and anything over 16,000,000 bytes before any decoding into
            // characters happens.
            if (bytes.Length == 0 || bytes.Length > 16_000_000)
                throw new ArgumentException("XML dosya boyutu geçersiz.");

            // On .NET Core, code page encodings such as ISO-8859-9 are not returned by
            // Encoding.GetEncoding until this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            using var stream = new MemoryStream(bytes, writable: false);
            using var sr = new StreamReader(stream, Encoding.GetEncoding("iso-8859-9"), detectEncodingFromByteOrderMarks: true);

            // DTDs are refused, so a document carrying one fails to load, and no resolver is set
            // for external resources; the character cap mirrors the byte cap above.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 16_000_000
            };

            using var xr = XmlReader.Create(sr, settings);
            try
            {
                // A DTD, too many characters or malformed markup throws XmlException here, which
                // is rethrown as ArgumentException. Whitespace is kept, but Metin trims every
                // value it reads.
                return XDocument.Load(xr, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException)
            {
                throw new ArgumentException("XML dosyası okunamadı.");
            }
        }

        /// <summary>
        /// Reads each AR_AP element under the root into an account row; the argument is the Base64
        /// payload that Yukle expects. Only rows with a non-blank CODE are returned.
        /// </summary>
        public static List<PelbetraCariSatir> CarileriOku(string dosyaYolu)
        {
            var sonuc = new List<PelbetraCariSatir>();
            var doc = Yukle(dosyaYolu);
            if (doc?.Root == null) return sonuc;

            foreach (var el in doc.Root.Elements("AR_AP"))
            {
                var satir = new PelbetraCariSatir();
                satir.LogoKodu   = Metin(el, "CODE");
                satir.Unvan      = Metin(el, "TITLE");
                satir.Adres      = Metin(el, "ADDRESS1");
                satir.VergiNo    = Metin(el, "TAX_ID");
                satir.VergiDaire = Metin(el, "TAX_OFFICE");
                satir.HesapTuru  = TamSayi(el, "ACCOUNT_TYPE");

                // District and province come from the last two comma-separated parts of ADDRESS1.
                string ilce, il;
                AdresBol(satir.Adres, out ilce, out il);
                satir.Ilce = ilce;
                satir.Il   = il;

                if (!string.IsNullOrWhiteSpace(satir.LogoKodu))
                    sonuc.Add(satir);
            }
            return sonuc;
        }

        /// <summary>
        /// Reads each INVOICE under the root with its header totals, due date and item lines;
        /// invoices with a blank NUMBER are skipped.
        /// </summary>
        public static List<PelbetraFatura> FaturalariOku(string dosyaYolu)
        {
            var sonuc = new List<PelbetraFatura>();
            var doc = Yukle(dosyaYolu);
            if (doc?.Root == null) return sonuc;

            foreach (var faturaEl in doc.Root.Elements("INVOICE"))
            {
                var fatura = new PelbetraFatura();
                fatura.Tip        = TamSayi(faturaEl, "TYPE");
                fatura.Numara     = Metin(faturaEl, "NUMBER");
                fatura.BelgeNo    = Metin(faturaEl, "DOC_NUMBER");
                // DOC_NUMBER falls back to NUMBER, so BelgeNo is blank only when both are.
                if (string.IsNullOrWhiteSpace(fatura.BelgeNo))
                    fatura.BelgeNo = fatura.Numara;
                fatura.Tarih      = Tarih(faturaEl, "DATE");
                fatura.CariKodu   = Metin(faturaEl, "ARP_CODE");
                fatura.PlasiyerKodu = Metin(faturaEl, "SALESMAN_CODE");
                // SALESMAN_CODE is preferred; AUXIL_CODE fills the salesperson code when it is
                // blank.
                if (string.IsNullOrWhiteSpace(fatura.PlasiyerKodu))
                    fatura.PlasiyerKodu = Metin(faturaEl, "AUXIL_CODE");
                fatura.DepoKodu   = Metin(faturaEl, "SOURCE_WH");
                fatura.OdemeKodu  = Metin(faturaEl, "PAYMENT_CODE");
                fatura.BrutTutar  = Tutar(faturaEl, "TOTAL_GROSS");
                fatura.KdvTutar   = Tutar(faturaEl, "TOTAL_VAT");
                fatura.NetTutar   = Tutar(faturaEl, "TOTAL_NET");
                fatura.IskontoTutar = Tutar(faturaEl, "TOTAL_DISCOUNTS");
                // Must run after Tarih and OdemeKodu are set, since the due date is derived from
                // both.
                fatura.VadeTarihi = VadeHesapla(faturaEl, fatura.Tarih, fatura.OdemeKodu);

                var islemListesi = faturaEl.Element("TRANSACTIONS");
                if (islemListesi != null)
                {
                    foreach (var islemEl in islemListesi.Elements("TRANSACTION"))
                    {
                        // Only transactions whose TYPE reads as 0 become item lines; a missing or
                        // non-numeric TYPE also reads as 0 and is kept.
                        if (TamSayi(islemEl, "TYPE") != 0) continue;

                        var kalem = new PelbetraFaturaKalem();
                        kalem.MalzemeKodu  = Metin(islemEl, "MASTER_CODE");
                        kalem.Barkod       = Metin(islemEl, "PRODUCT_BARCODE");
                        kalem.Miktar       = Tutar(islemEl, "QUANTITY");
                        kalem.Fiyat        = Tutar(islemEl, "PRICE");
                        kalem.Toplam       = Tutar(islemEl, "TOTAL");
                        kalem.IskontoTutar = Tutar(islemEl, "DISCOUNT_DISTR");
                        kalem.Birim        = Metin(islemEl, "UNIT_CODE");
                        kalem.KdvOrani     = Tutar(islemEl, "VAT_RATE");
                        kalem.KdvTutar     = Tutar(islemEl, "VAT_AMOUNT");
                        kalem.NetTutar     = Tutar(islemEl, "TOTAL_NET");
                        fatura.Kalemler.Add(kalem);
                    }
                }

                if (!string.IsNullOrWhiteSpace(fatura.Numara))
                    sonuc.Add(fatura);
            }
            return sonuc;
        }

        /// <summary>
        /// Reads each ARP_VOUCHER as a credit card collection; the due date starts as the voucher
        /// date and the amount is refined from nested data.
        /// </summary>
        public static List<PelbetraTahsilat> KrediKartiTahsilatlariniOku(string dosyaYolu)
        {
            var sonuc = new List<PelbetraTahsilat>();
            var doc = Yukle(dosyaYolu);
            if (doc?.Root == null) return sonuc;

            foreach (var el in doc.Root.Elements("ARP_VOUCHER"))
            {
                var t = new PelbetraTahsilat();
                t.Tur           = PelbetraTahsilatTur.KrediKarti;
                t.Numara        = Metin(el, "NUMBER");
                t.Tarih         = Tarih(el, "DATE");
                t.PlasiyerKodu  = Metin(el, "AUXIL_CODE");
                t.CariKodu      = Metin(el, "ARP_CODE");
                t.Tutar         = Tutar(el, "TOTAL_CREDIT");
                t.VadeTarihi    = t.Tarih;

                var islemListesi = el.Element("TRANSACTIONS");
                if (islemListesi != null)
                {
                    // Only the first TRANSACTION, and within it the first PAYMENT, are consulted.
                    var islemEl = islemListesi.Element("TRANSACTION");
                    if (islemEl != null)
                    {
                        if (string.IsNullOrWhiteSpace(t.CariKodu))
                            t.CariKodu = Metin(islemEl, "ARP_CODE");
                        t.MakbuzNo = Metin(islemEl, "DOC_NUMBER");
                        // Amount precedence, where a later positive value replaces an earlier one:
                        // TOTAL_CREDIT on the voucher, then CREDIT on the transaction, then TOTAL
                        // on the payment. For example 500, 480 and 0 give 480.
                        decimal kredi = Tutar(islemEl, "CREDIT");
                        if (kredi > 0) t.Tutar = kredi;

                        var odemeler = islemEl.Element("PAYMENT_LIST");
                        if (odemeler != null)
                        {
                            var od = odemeler.Element("PAYMENT");
                            if (od != null)
                            {
                                var vade = Tarih(od, "DATE");
                                if (vade != DateTime.MinValue)
                                    t.VadeTarihi = vade;
                                var odemeTutar = Tutar(od, "TOTAL");
                                if (odemeTutar > 0) t.Tutar = odemeTutar;
                            }
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(t.Numara))
                    sonuc.Add(t);
            }
            return sonuc;
        }

        /// <summary>
        /// Reads each SD_TRANSACTION as a cash collection; the account code comes only from the
        /// first TRANSACTION under ATTACHMENT_ARP, so without one CariKodu stays empty.
        /// </summary>
        public static List<PelbetraTahsilat> NakitTahsilatlariOku(string dosyaYolu)
        {
            var sonuc = new List<PelbetraTahsilat>();
            var doc = Yukle(dosyaYolu);
            if (doc?.Root == null) return sonuc;

            foreach (var el in doc.Root.Elements("SD_TRANSACTION"))
            {
                var t = new PelbetraTahsilat();
                t.Tur           = PelbetraTahsilatTur.Nakit;
                t.Numara        = Metin(el, "NUMBER");
                t.Tarih         = Tarih(el, "DATE");
                t.PlasiyerKodu  = Metin(el, "SD_CODE");
                if (string.IsNullOrWhiteSpace(t.PlasiyerKodu))
                    t.PlasiyerKodu = Metin(el, "AUXIL_CODE");
                t.CariAdi       = Metin(el, "MASTER_TITLE");
                t.Aciklama      = Metin(el, "DESCRIPTION");
                t.Tutar         = Tutar(el, "AMOUNT");
                t.VadeTarihi    = t.Tarih;

                var ekList = el.Element("ATTACHMENT_ARP");
                if (ekList != null)
                {
                    var islemEl = ekList.Element("TRANSACTION");
                    if (islemEl != null)
                    {
                        t.CariKodu = Metin(islemEl, "ARP_CODE");
                        t.MakbuzNo = Metin(islemEl, "DOC_NUMBER");
                        // A positive CREDIT on the attached transaction replaces AMOUNT.
                        decimal alacak = Tutar(islemEl, "CREDIT");
                        if (alacak > 0) t.Tutar = alacak;
                        if (string.IsNullOrWhiteSpace(t.Aciklama))
                            t.Aciklama = Metin(islemEl, "DESCRIPTION");
                    }
                }

                if (!string.IsNullOrWhiteSpace(t.Numara))
                    sonuc.Add(t);
            }
            return sonuc;
        }

        /// <summary>
        /// Reads CQPN_ROLL records as cheque or note collections, filling each field from the first
        /// non-empty of several candidate tags.
        /// </summary>
        public static List<PelbetraTahsilat> CekSenetTahsilatlariniOku(string dosyaYolu)
        {
            var sonuc = new List<PelbetraTahsilat>();
            var doc = Yukle(dosyaYolu);
            if (doc?.Root == null) return sonuc;

            var adaylar = doc.Root.Elements("CQPN_ROLL");
            // When no CQPN_ROLL sits directly under the root, they are searched at any depth
            // instead.
            if (!adaylar.Any()) adaylar = doc.Root.Descendants("CQPN_ROLL");

            foreach (var el in adaylar)
            {
                var t = new PelbetraTahsilat();
                int cekTur = TamSayi(el, "TYPE");
                // TYPE 2 maps to KarsiliksizSenet; every other value, including a missing TYPE
                // read as 0, maps to Cek.
                t.Tur = cekTur == 2 ? PelbetraTahsilatTur.KarsiliksizSenet : PelbetraTahsilatTur.Cek;
                t.Numara = IlkDolu(el, "NUMBER", "DOC_NUMBER", "SERIAL_NO");
                t.Tarih  = TarihIlk(el, "DATE", "PROC_DATE");
                // DATE is the last due-date candidate, and when none parse the record date is
                // used, which may itself be DateTime.MinValue.
                t.VadeTarihi = TarihIlk(el, "DUE_DATE", "DUEDATE", "DATE");
                if (t.VadeTarihi == DateTime.MinValue) t.VadeTarihi = t.Tarih;
                t.CariKodu = Metin(el, "ARP_CODE");
                t.PlasiyerKodu = IlkDolu(el, "SALESMAN_CODE", "AUXIL_CODE");
                t.Tutar = TutarIlk(el, "AMOUNT", "TOTAL", "CREDIT");
                // Same tags as Numara in the opposite order, so with both SERIAL_NO and NUMBER
                // present the two fields differ.
                t.MakbuzNo = IlkDolu(el, "SERIAL_NO", "DOC_NUMBER", "NUMBER");
                t.BankaAdi = IlkDolu(el, "BANK_NAME", "BANKACC_CODE");
                t.Aciklama = Metin(el, "DESCRIPTION");

                // Only when the roll has no ARP_CODE is the first nested TRANSACTION used,
                // supplying the account code and, if the amount is still zero or negative, an
                // amount.
                if (string.IsNullOrWhiteSpace(t.CariKodu))
                {
                    var bagli = el.Element("ATTACHMENT_ARP") ?? el.Element("TRANSACTIONS");
                    if (bagli != null)
                    {
                        var islem = bagli.Descendants("TRANSACTION").FirstOrDefault();
                        if (islem != null)
                        {
                            t.CariKodu = Metin(islem, "ARP_CODE");
                            if (t.Tutar <= 0) t.Tutar = TutarIlk(islem, "CREDIT", "AMOUNT", "TOTAL");
                        }
                    }
                }

                // Unlike the other readers, a record is kept if it has either a number or an
                // account code.
                if (!string.IsNullOrWhiteSpace(t.Numara) || !string.IsNullOrWhiteSpace(t.CariKodu))
                    sonuc.Add(t);
            }

            return sonuc;
        }

        /// <summary>
        /// Reads each ITEM as a product with its VAT rate, units and distinct barcodes; items with
        /// a blank CODE are skipped.
        /// </summary>
        public static List<PelbetraUrun> UrunleriOku(string dosyaYolu)
        {
            var sonuc = new List<PelbetraUrun>();
            var doc = Yukle(dosyaYolu);
            if (doc?.Root == null) return sonuc;

            foreach (var el in doc.Root.Elements("ITEM"))
            {
                var urun = new PelbetraUrun();
                urun.Kodu   = Metin(el, "CODE");
                urun.Adi    = Metin(el, "NAME");
                urun.Kdv    = Tutar(el, "SELVAT");
                // SELVAT is used unless it is zero or negative; then VAT is read instead.
                if (urun.Kdv <= 0) urun.Kdv = Tutar(el, "VAT");

                var birimList = el.Element("UNITS");
                if (birimList != null)
                {
                    foreach (var birimEl in birimList.Elements("UNIT"))
                    {
                        var birim = new PelbetraUrunBirim();
                        birim.BirimKodu = Metin(birimEl, "UNIT_CODE");
                        birim.Barkod    = Metin(birimEl, "BARCODE");
                        birim.Conv1     = Tutar(birimEl, "CONV_FACT1");
                        birim.Conv2     = Tutar(birimEl, "CONV_FACT2");
                        // Missing, zero or negative conversion factors default to 1.
                        if (birim.Conv1 <= 0) birim.Conv1 = 1;
                        if (birim.Conv2 <= 0) birim.Conv2 = 1;
                        urun.Birimler.Add(birim);
                        // Barcodes are collected once each, compared case-sensitively, in unit
                        // order; the first non-blank one becomes the product's main barcode.
                        if (!string.IsNullOrWhiteSpace(birim.Barkod))
                        {
                            if (!urun.Barkodlar.Contains(birim.Barkod))
                                urun.Barkodlar.Add(birim.Barkod);
                            if (string.IsNullOrWhiteSpace(urun.Barkod))
                                urun.Barkod = birim.Barkod;
                        }
                    }
                }

                if (!string.IsNullOrWhiteSpace(urun.Kodu))
                    sonuc.Add(urun);
            }
            return sonuc;
        }

        /// <summary>
        /// The due date is the invoice date unless a later one is found: the first PAYMENT's DATE,
        /// else its DISCOUNT_DUEDATE, else a day count taken from the payment code.
        /// </summary>
        private static DateTime VadeHesapla(XElement faturaEl, DateTime tarih, string odemeKodu)
        {
            DateTime vade = tarih;

            var paymentList = faturaEl.Element("PAYMENT_LIST");
            if (paymentList != null)
            {
                var pay = paymentList.Element("PAYMENT");
                if (pay != null)
                {
                    DateTime payDate = Tarih(pay, "DATE");
                    DateTime discDue = Tarih(pay, "DISCOUNT_DUEDATE");
                    if (payDate > tarih) vade = payDate;
                    else if (discDue > tarih) vade = discDue;
                }
            }

            if (vade <= tarih && !string.IsNullOrWhiteSpace(odemeKodu))
            {
                // All digits of the payment code are joined and read as days: "V30" gives 30, so
                // the due date becomes the invoice date plus 30 days.
                var sayiStr = new string(odemeKodu.Where(char.IsDigit).ToArray());
                // A digit string too long for int fails to parse and leaves the date unchanged;
                // the upper bound keeps AddDays from passing DateTime.MaxValue.
                if (int.TryParse(sayiStr, out int gun) && gun > 0 && gun <= (DateTime.MaxValue - tarih).TotalDays)
                    vade = tarih.AddDays(gun);
            }

            return vade == DateTime.MinValue ? tarih : vade;
        }

        /// <summary>
        /// Takes the second-to-last comma part as district and the last as province, removing the
        /// listed country spellings from the province. Fewer than two parts yields two empty
        /// strings.
        /// </summary>
        private static void AdresBol(string adres, out string ilce, out string il)
        {
            ilce = string.Empty;
            il = string.Empty;
            if (string.IsNullOrWhiteSpace(adres)) return;

            // For "A, B, C TURKIYE" this gives district "B" and province "C".
            var parcalar = adres.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parcalar.Length >= 2)
            {
                ilce = parcalar[parcalar.Length - 2].Trim();
                il = parcalar[parcalar.Length - 1].Trim();
                il = il.Replace("TÜRKİYE", "").Replace("TURKIYE", "").Replace("TÜRKÝYE", "").Trim(' ', ',');
            }
        }

        /// <summary>
        /// Trimmed text of the named child element; a null parent or missing child gives an empty
        /// string, never null.
        /// </summary>
        private static string Metin(XElement ust, string ad)
        {
            if (ust == null) return string.Empty;
            var el = ust.Element(ad);
            return el != null ? (el.Value ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// Returns the first candidate tag whose trimmed text is not blank, else an empty string.
        /// </summary>
        private static string IlkDolu(XElement ust, params string[] adlar)
        {
            foreach (var ad in adlar)
            {
                var deger = Metin(ust, ad);
                if (!string.IsNullOrWhiteSpace(deger)) return deger;
            }
            return string.Empty;
        }

        /// <summary>
        /// Integer from the child's text in invariant form; missing or non-numeric text gives 0.
        /// </summary>
        private static int TamSayi(XElement ust, string ad)
        {
            return int.TryParse(Metin(ust, ad), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static decimal Tutar(XElement ust, string ad)
        {
            return TutarMetin(Metin(ust, ad));
        }

        /// <summary>
        /// First candidate amount that is not zero; a negative amount counts as found.
        /// </summary>
        private static decimal TutarIlk(XElement ust, params string[] adlar)
        {
            foreach (var ad in adlar)
            {
                var deger = Tutar(ust, ad);
                if (deger != 0) return deger;
            }
            return 0m;
        }

        /// <summary>
        /// A value containing '.' is parsed in invariant form with ',' allowed as thousands
        /// separator, so "1,234.50" gives 1234.50. Without '.', thousands separators are
        /// disallowed, so "1,5" fails there and the Turkish culture reads it as 1.5. "1.234,56"
        /// fails in invariant form and gives 1234.56 in Turkish. Unparseable text gives 0.
        /// </summary>
        private static decimal TutarMetin(string deger)
        {
            if (string.IsNullOrWhiteSpace(deger)) return 0m;
            var stil = deger.IndexOf('.') >= 0 ? NumberStyles.Any : NumberStyles.Any & ~NumberStyles.AllowThousands;
            if (decimal.TryParse(deger, stil, CultureInfo.InvariantCulture, out var v))
                return v;
            if (decimal.TryParse(deger, NumberStyles.Any, Tr, out v))
                return v;
            return 0m;
        }

        private static DateTime Tarih(XElement ust, string ad)
        {
            return TarihMetin(Metin(ust, ad));
        }

        /// <summary>
        /// First candidate that parses to a date other than DateTime.MinValue.
        /// </summary>
        private static DateTime TarihIlk(XElement ust, params string[] adlar)
        {
            foreach (var ad in adlar)
            {
                var deger = Tarih(ust, ad);
                if (deger != DateTime.MinValue) return deger;
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Tries the four exact formats in invariant culture, then a general Turkish parse; either
        /// way the time of day is dropped. Empty or unparseable text gives DateTime.MinValue, which
        /// the readers treat as no date.
        /// </summary>
        private static DateTime TarihMetin(string deger)
        {
            if (string.IsNullOrWhiteSpace(deger)) return DateTime.MinValue;
            DateTime dt;
            if (DateTime.TryParseExact(deger, new[] { "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt.Date;
            if (DateTime.TryParse(deger, Tr, DateTimeStyles.None, out dt))
                return dt.Date;
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Account row filled by CarileriOku; Il and Ilce are derived from Adres rather than read as
    /// separate fields.
    /// </summary>
    public class PelbetraCariSatir
    {
        public string LogoKodu { get; set; } = string.Empty;
        public string Unvan { get; set; } = string.Empty;
        public string Adres { get; set; } = string.Empty;
        public string VergiNo { get; set; } = string.Empty;
        public string VergiDaire { get; set; } = string.Empty;
        public string Il { get; set; } = string.Empty;
        public string Ilce { get; set; } = string.Empty;
        public int HesapTuru { get; set; }
    }

    /// <summary>
    /// Invoice header filled by FaturalariOku; Kalemler starts as an empty list so lines can be
    /// appended directly.
    /// </summary>
    public class PelbetraFatura
    {
        public int Tip { get; set; }
        public string Numara { get; set; } = string.Empty;
        public string BelgeNo { get; set; } = string.Empty;
        public DateTime Tarih { get; set; }
        public string CariKodu { get; set; } = string.Empty;
        public string PlasiyerKodu { get; set; } = string.Empty;
        public string DepoKodu { get; set; } = string.Empty;
        public string OdemeKodu { get; set; } = string.Empty;
        public DateTime VadeTarihi { get; set; }
        public decimal BrutTutar { get; set; }
        public decimal KdvTutar { get; set; }
        public decimal NetTutar { get; set; }
        public decimal IskontoTutar { get; set; }
        public List<PelbetraFaturaKalem> Kalemler { get; set; }

        public PelbetraFatura()
        {
            Kalemler = new List<PelbetraFaturaKalem>();
        }
    }

    /// <summary>
    /// One item line of an invoice, taken from a TRANSACTION whose TYPE reads as 0.
    /// </summary>
    public class PelbetraFaturaKalem
    {
        public string MalzemeKodu { get; set; } = string.Empty;
        public string Barkod { get; set; } = string.Empty;
        public decimal Miktar { get; set; }
        public decimal Fiyat { get; set; }
        public decimal Toplam { get; set; }
        public decimal IskontoTutar { get; set; }
        public string Birim { get; set; } = string.Empty;
        public decimal KdvOrani { get; set; }
        public decimal KdvTutar { get; set; }
        public decimal NetTutar { get; set; }
    }

    /// <summary>
    /// Collection record shared by the credit card, cash and cheque/note readers, each filling a
    /// different subset; among the readers here, CariAdi is set only by the cash reader and
    /// BankaAdi only by the cheque/note reader.
    /// </summary>
    public class PelbetraTahsilat
    {
        public PelbetraTahsilatTur Tur { get; set; }
        public string Numara { get; set; } = string.Empty;
        public DateTime Tarih { get; set; }
        public string PlasiyerKodu { get; set; } = string.Empty;
        public string CariKodu { get; set; } = string.Empty;
        public string CariAdi { get; set; } = string.Empty;
        public DateTime VadeTarihi { get; set; }
        public decimal Tutar { get; set; }
        public string MakbuzNo { get; set; } = string.Empty;
        public string Aciklama { get; set; } = string.Empty;
        public string BankaAdi { get; set; } = string.Empty;
    }

    /// <summary>
    /// Product filled by UrunleriOku; Barkod holds the first unit barcode and Barkodlar every
    /// distinct one.
    /// </summary>
    public class PelbetraUrun
    {
        public string Kodu { get; set; } = string.Empty;
        public string Adi { get; set; } = string.Empty;
        public decimal Kdv { get; set; }
        public string Barkod { get; set; } = string.Empty;
        public List<string> Barkodlar { get; set; }
        public List<PelbetraUrunBirim> Birimler { get; set; }

        public PelbetraUrun()
        {
            Barkodlar = new List<string>();
            Birimler = new List<PelbetraUrunBirim>();
        }
    }

    /// <summary>
    /// One unit of a product; Conv1 and Conv2 come from CONV_FACT1 and CONV_FACT2 and are never
    /// zero or negative after reading.
    /// </summary>
    public class PelbetraUrunBirim
    {
        public string BirimKodu { get; set; } = string.Empty;
        public string Barkod { get; set; } = string.Empty;
        public decimal Conv1 { get; set; }
        public decimal Conv2 { get; set; }
    }
}
