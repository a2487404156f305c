/*
 * Builds a landscape A4 material product analysis report and either merges it into one printable
 * document or exports it to an Excel workbook. UrunSayfalari turns each material page into an
 * ordered list of BandParca blocks: a warehouse stock row, the product name, an image with side
 * tables, an invoice summary, and transaction tables split into chunks. Each block holds controls
 * positioned relative to its own top and a layout height. The blocks are stacked into the detail
 * band of fresh report instances, and a new instance starts when the next block would pass
 * MaxBandYukseklik. BirlesikRaporOlustur renders every instance and appends its pages to the first
 * one, while ExcelKaydet renders each instance to xlsx in memory and copies its first worksheet
 * into one workbook under a unique sheet name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using OfficeOpenXml;

namespace ObroTia.ModulRapor
{
    /// <summary>
    /// A report instance with A4 landscape settings, a page-number footer and one empty detail
    /// band; the static methods build, fill and render these instances.
    /// </summary>
    public class XtraReportMalzemeDetayliUrunAnaliz : XtraReport
    {
        /// <summary>
        /// Usable page width in report units; full-width tables and the page number label are sized
        /// to it.
        /// </summary>
        private const float SayfaGenislik = 1110f;
        /// <summary>
        /// Cap on the layout height of any single block and on how much stacked content one detail
        /// band receives before a new instance is started.
        /// </summary>
        private const float MaxBandYukseklik = 700f;

        /// <summary>
        /// Header background colours, one per table; TabloOlustur derives the border shade and
        /// total-row shade from each.
        /// </summary>
        private static readonly Color RenkAmbar = Color.FromArgb(70, 90, 110);
        private static readonly Color RenkUrunAdi = Color.FromArgb(30, 55, 90);
        private static readonly Color RenkOlcu = Color.FromArgb(36, 99, 160);
        private static readonly Color RenkCapraz = Color.FromArgb(22, 107, 107);
        private static readonly Color RenkSabitFiyat = Color.FromArgb(92, 58, 140);
        private static readonly Color RenkLokasyon = Color.FromArgb(180, 100, 30);
        private static readonly Color RenkOem = Color.FromArgb(80, 95, 115);
        private static readonly Color RenkEnUcuz = Color.FromArgb(46, 125, 70);
        private static readonly Color RenkAlisFatura = Color.FromArgb(35, 70, 130);
        private static readonly Color RenkAlisIade = Color.FromArgb(150, 70, 50);
        private static readonly Color RenkSatisFatura = Color.FromArgb(139, 50, 55);
        private static readonly Color RenkSatisSiparis = Color.FromArgb(40, 110, 90);
        private static readonly Color RenkAlisSiparis = Color.FromArgb(50, 80, 130);
        private static readonly Color RenkAlisTeklif = Color.FromArgb(90, 95, 50);
        /// <summary>
        /// Used for N2 formatting and for upper-casing warehouse names, so numbers use Turkish
        /// separators, e.g. 1234.5 becomes "1.234,50".
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        /// <summary>
        /// Instances whose pages were appended to this merged report; kept here so Dispose releases
        /// them together with it.
        /// </summary>
        private readonly List<XtraReport> _parcaRaporlar = new List<XtraReport>();

        public XtraReportMalzemeDetayliUrunAnaliz()
        {
            // UrunSayfalari depends on the detail band that RaporAyarla creates here.
            RaporAyarla();
        }

        /// <summary>
        /// Throws on a null or empty list. The first rendered instance becomes the returned report,
        /// and every later instance only contributes its pages.
        /// </summary>
        public static XtraReport BirlesikRaporOlustur(List<MalzemeDetayliUrunAnalizSayfa> sayfalar)
        {
            if (sayfalar == null || sayfalar.Count == 0)
                throw new InvalidOperationException("Raporlanacak malzeme yok.");

            XtraReportMalzemeDetayliUrunAnaliz birlesik = null;
            foreach (var sayfa in sayfalar)
            {
                foreach (var urun in UrunSayfalari(sayfa))
                {
                    // A one-element data source makes the detail band print exactly once before
                    // CreateDocument renders it.
                    urun.DataSource = new[] { 1 };
                    urun.CreateDocument();
                    if (birlesik == null) birlesik = urun;
                    else
                    {
                        // The pages move into the merged report, and the source instance is
                        // recorded so its disposal follows the merged one.
                        birlesik.Pages.AddRange(urun.Pages);
                        birlesik._parcaRaporlar.Add(urun);
                    }
                }
            }
            // Guards against ending with no instance or a merged report with no pages.
            if (birlesik == null || birlesik.Pages.Count == 0)
                throw new InvalidOperationException("Rapor sayfası oluşturulamadı.");
            return birlesik;
        }

        /// <summary>
        /// Sheet names are tracked case-insensitively across all material pages, so two materials
        /// with the same code still get distinct sheets.
        /// </summary>
        public static void ExcelKaydet(List<MalzemeDetayliUrunAnalizSayfa> sayfalar, string dosyaYolu)
        {
            if (sayfalar == null || sayfalar.Count == 0)
                throw new InvalidOperationException("Raporlanacak malzeme yok.");
            // EPPlus 4.5 (LGPL) takes no licence setting.

            var kullanilanSayfaAdlari = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var excel = new ExcelPackage())
            {
                foreach (var sayfa in sayfalar)
                {
                    List<XtraReportMalzemeDetayliUrunAnaliz> urunRaporlar = UrunSayfalari(sayfa);
                    int urunIndex = 0;
                    foreach (var report in urunRaporlar)
                    {
                        report.DataSource = new[] { 1 };
                        report.CreateDocument();
                        using (var ms = new MemoryStream())
                        {
                            // Text mode exports cell values as text, and SingleFile puts all pages
                            // of one instance on one worksheet.
                            var opt = new XlsxExportOptions(TextExportMode.Text, false, false);
                            opt.ExportMode = XlsxExportMode.SingleFile;
                            // The name comes from the material code, with a part number added when
                            // the material's content spans several instances.
                            opt.SheetName = ExcelSayfaAdi(sayfa.Kodu, urunIndex, urunRaporlar.Count, kullanilanSayfaAdlari);
                            report.ExportToXlsx(ms, opt);
                            ms.Position = 0;
                            // The exported bytes are reopened with EPPlus, and only the first
                            // worksheet is copied; an export with no worksheet adds nothing for
                            // that part.
                            using (var tmp = new ExcelPackage(ms))
                            {
                                if (tmp.Workbook.Worksheets.Count > 0)
                                {
                                    excel.Workbook.Worksheets.Add(opt.SheetName, tmp.Workbook.Worksheets.First());
                                }
                            }
                        }
                        // Each instance is disposed right after export, because nothing else keeps
                        // a reference to it.
                        report.Dispose();
                        urunIndex++;
                    }
                }
                // Fails before writing a file if no worksheet was produced at all.
                if (excel.Workbook.Worksheets.Count == 0)
                    throw new InvalidOperationException("Excel sayfası oluşturulamadı.");
                excel.SaveAs(new FileInfo(dosyaYolu));
            }
        }

        /// <summary>
        /// Produces a sheet name that Excel accepts: forbidden characters are replaced with '-',
        /// and the name is kept to at most 31 characters. For example, code "AB/12" as part 2 of 3
        /// gives "AB-12-2". A blank code falls back to "Sayfa".
        /// </summary>
        private static string ExcelSayfaAdi(string kod, int parcaIndex, int parcaToplam, HashSet<string> kullanilan)
        {
            string baz = string.IsNullOrWhiteSpace(kod) ? "Sayfa" : kod.Trim();
            foreach (char c in new[] { ':', '\\', '/', '?', '*', '[', ']' })
                baz = baz.Replace(c, '-');
            if (parcaToplam > 1)
                baz = baz + "-" + (parcaIndex + 1);
            if (baz.Length > 31)
                baz = baz.Substring(0, 31);

            string ad = baz;
            int sira = 2;
            // HashSet.Add returns false when the name is taken, so the loop tries "-2", "-3", and
            // so on, cutting the base so the total stays within 31 characters. A 31-character base
            // becomes its first 29 characters plus "-2".
            while (!kullanilan.Add(ad))
            {
                string ek = "-" + sira;
                // Keeps at least one character of the base name even for a long suffix.
                int maxTemel = Math.Max(1, 31 - ek.Length);
                ad = (baz.Length > maxTemel ? baz.Substring(0, maxTemel) : baz) + ek;
                sira++;
            }
            return ad;
        }

        /// <summary>
        /// When disposing, the appended part reports are released before the base report.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var parca in _parcaRaporlar) parca.Dispose();
                _parcaRaporlar.Clear();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a material's blocks in a fixed top-to-bottom order, then packs them into as many
        /// report instances as needed.
        /// </summary>
        private static List<XtraReportMalzemeDetayliUrunAnaliz> UrunSayfalari(MalzemeDetayliUrunAnalizSayfa sayfa)
        {
            var parcalar = new List<BandParca>();
            parcalar.Add(AmbarParca(sayfa));
            parcalar.Add(UrunAdiParca(sayfa));
            parcalar.Add(OrtaParca(sayfa));
            parcalar.Add(FaturaOzetParca(sayfa));

            // The four transaction tables are cut into 40-row chunks, and each chunk is its own
            // block so a chunk can move to the next instance.
            parcalar.AddRange(TabloParcalari("SATIŞ FATURALARI (SON 10)",
                new[] { "TARİH","NO","BELGE NO","AMBAR","CARİ ÜNVAN","DÖVİZLİ FİYAT","KUR","NET TRY FİYAT","MİKTAR","MİKTAR BRM","TOPLAM ANA MİKTAR" },
                new[] { 65f,70f,80f,70f,200f,80f,45f,80f,60f,60f,90f }, sayfa.SatisFaturalari,
                s => new[] { s.Tarih, s.No, s.BelgeNo, s.DepoKodu, s.CariUnvan, N2(s.HpbFiyat), N2(s.Kur), N2(s.YpbFiyat), N2(s.Miktar), s.Brm, N2(s.AnaMiktar) }, RenkSatisFatura));
            parcalar.AddRange(TabloParcalari("SATIŞ SİPARİŞLERİ (STOKTA DA TANIM İÇERİSİNDE)",
                new[] { "SİP. TARİH","SİP. NO","TERMİN","DEPO KODU","CARİ KODU","CARİ ÜNVAN","SATIŞ MİKTAR","DÖVİZLİ FİYAT","NET TRY FİYAT","ÜRÜN KODU","MİKTAR" },
                new[] { 70f,70f,70f,70f,80f,200f,70f,90f,90f,80f,60f }, sayfa.SatisSiparisleri,
                s => new[] { s.Tarih, s.No, s.Termin, s.DepoKodu, s.CariKodu, s.CariUnvan, N2(s.Satis), N2(s.HpbFiyat) + " " + s.Hpb, N2(s.YpbFiyat), s.MalzemeKodu, N2(s.Miktar) }, RenkSatisSiparis));
            parcalar.AddRange(TabloParcalari("ALIŞ SİPARİŞLERİ",
                new[] { "SİP. TARİH","TERMİN","DEPO KODU","CARİ KODU","CARİ ÜNVAN","MİKTAR","DÖVİZLİ FİYAT","NET TRY FİYAT","ÜRÜN KODU" },
                new[] { 80f,80f,80f,90f,250f,70f,100f,100f,80f }, sayfa.AlisSiparisleri,
                s => new[] { s.Tarih, s.Termin, s.DepoKodu, s.CariKodu, s.CariUnvan, N2(s.Miktar), N2(s.HpbFiyat), N2(s.YpbFiyat), s.MalzemeKodu }, RenkAlisSiparis));
            parcalar.AddRange(TabloParcalari("ALIŞ TEKLİFLERİ",
                new[] { "CARİ KODU","ADI","BELGE NO","TARİH","MİKTAR","DÖVİZLİ FİYAT","DVZ","KUR","NET TRY FİYAT","Açıklama" },
                new[] { 80f,200f,80f,70f,60f,70f,40f,50f,70f,150f }, sayfa.AlisTeklifleri,
                s => new[] { s.CariKodu, s.CariUnvan, s.No, s.Tarih, N2(s.Miktar), N2(s.HpbFiyat), s.Hpb, N2(s.Kur), N2(s.YpbFiyat), s.Aciklama }, RenkAlisTeklif));

            // Packing state: the instance being filled, its detail band, and the y offset where
            // the next block goes.
            var raporlar = new List<XtraReportMalzemeDetayliUrunAnaliz>();
            XtraReportMalzemeDetayliUrunAnaliz aktif = null;
            DetailBand detay = null;
            float y = 0;

            foreach (var parca in parcalar)
            {
                float yukseklik = Math.Min(parca.Yukseklik, MaxBandYukseklik);
                // A new instance starts when there is none yet, or when the block would overflow a
                // non-empty band. The y > 0 check lets a block always land in an empty band. For
                // example, y = 500 and a 250-high block gives 750 > 700, so the block starts a new
                // instance at y = 0.
                if (aktif == null || (y > 0 && y + yukseklik > MaxBandYukseklik))
                {
                    if (aktif != null)
                    {
                        // The finished band's height is set to its stacked content, with at least
                        // 1.
                        detay.HeightF = Math.Max(y, 1);
                        raporlar.Add(aktif);
                    }
                    aktif = new XtraReportMalzemeDetayliUrunAnaliz();
                    // The detail band created by RaporAyarla is reused and emptied before filling.
                    detay = aktif.Bands.OfType<DetailBand>().First();
                    detay.Controls.Clear();
                    detay.KeepTogether = false;
                    y = 0;
                }

                foreach (var k in parca.Kontroller)
                {
                    // Block controls are placed relative to the block's top, so they are shifted
                    // down by the current offset.
                    k.LocationFloat = new DevExpress.Utils.PointFloat(k.LocationF.X, k.LocationF.Y + y);
                    detay.Controls.Add(k);
                }
                // Advances by the clamped height, which is the same value used in the fit test
                // above.
                y += yukseklik;
            }

            // Adds the last instance, which the loop never adds itself.
            if (aktif != null)
            {
                detay.HeightF = Math.Max(y, 1);
                raporlar.Add(aktif);
            }
            return raporlar;
        }

        /// <summary>
        /// Sets the paper, margins, default font, the page-number footer and an initial detail band
        /// of height 1, which UrunSayfalari later resizes.
        /// </summary>
        private void RaporAyarla()
        {
            Landscape = true;
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.A4;
            Margins = new DXMargins(20, 20, 20, 20);
            Font = new DXFont("Tahoma", 6.5f);
            // Prints the detail band once even when the data source is empty.
            ReportPrintOptions.DetailCountOnEmptyDataSource = 1;
            ShowPrintMarginsWarning = false;
            var ust = new TopMarginBand { HeightF = 20 };
            var alt = new BottomMarginBand { HeightF = 20 };
            var sayfaNo = new XRPageInfo
            {
                PageInfo = PageInfo.NumberOfTotal,
                Format = "Sayfa {0} / {1}",
                Font = new Font("Tahoma", 6f),
                LocationFloat = new DevExpress.Utils.PointFloat(0, 2),
                SizeF = new System.Drawing.SizeF(SayfaGenislik, 14),
                TextAlignment = TextAlignment.MiddleRight,
                CanGrow = false
            };
            alt.Controls.Add(sayfaNo);
            var detay = new DetailBand { HeightF = 1, KeepTogether = false };
            Bands.AddRange(new Band[] { ust, detay, alt });
        }

        /// <summary>
        /// Builds a one-row table with the product code, one column per warehouse quantity and a
        /// total-stock column.
        /// </summary>
        private static BandParca AmbarParca(MalzemeDetayliUrunAnalizSayfa sayfa)
        {
            var basliklar = new List<string> { "ÜRÜN KODU" };
            var veri = new List<string> { sayfa.Kodu };
            var genislikler = new List<float> { 110f };

            foreach (var ambar in sayfa.Ambarlar ?? new List<MalzemeDetayliUrunAnalizAmbar>())
            {
                basliklar.Add((ambar.Adi ?? ambar.AmbarKodu ?? "").ToUpper(Tr));
                veri.Add(N2(ambar.Miktar));
                genislikler.Add(70f);
            }

            basliklar.Add("TOP. TMK");
            veri.Add(N2(sayfa.ToplamStok));
            genislikler.Add(70f);

            float toplam = genislikler.Sum();
            // When the columns are too wide, the code column keeps 110 and the rest share the
            // remaining width evenly. For example, 20 warehouses plus the total give 110 + 21×70 =
            // 1580 > 1110, so each of the 21 columns gets (1110 − 110) / 21 ≈ 47.6.
            if (toplam > SayfaGenislik && genislikler.Count > 1)
            {
                float sabit = SayfaGenislik - genislikler[0];
                float diger = sabit / (genislikler.Count - 1);
                for (int i = 1; i < genislikler.Count; i++) genislikler[i] = diger;
            }

            var tablo = TabloOlustur(basliklar.ToArray(), new[] { veri.ToArray() }, genislikler.ToArray(), 0, 0, true, RenkAmbar);
            // The block height is the table height plus a 4-unit gap.
            return new BandParca { Yukseklik = tablo.HeightF + 4, Kontroller = { tablo } };
        }

        private static BandParca UrunAdiParca(MalzemeDetayliUrunAnalizSayfa sayfa)
        {
            // The two labels sit side by side and together fill the page width: 800 + 310 = 1110.
            var urun = Etiket("ÜRÜN ADI :  " + (sayfa.Adi ?? ""), 0, 0, 800f, 16, 8, true);
            urun.ForeColor = RenkUrunAdi;
            var irsaliye = Etiket("İRSALİYE MİKTARI :  " + N2(sayfa.IrsaliyeMiktari), 800f, 0, 310f, 16, 7, true);
            irsaliye.TextAlignment = TextAlignment.MiddleRight;
            return new BandParca { Yukseklik = 18, Kontroller = { urun, irsaliye } };
        }

        /// <summary>
        /// Lays out three columns. The image frame (210×150) has the measurements table below it at
        /// y = 154. The supplier cross table sits at x = 220 with width 560. The right column at x
        /// = 790, width 320, stacks the fixed-price, location and OEM tables, each starting 4 below
        /// the previous table's returned bottom.
        /// </summary>
        private static BandParca OrtaParca(MalzemeDetayliUrunAnalizSayfa sayfa)
        {
            var parca = new BandParca();
            var resimCerceve = new XRPanel
            {
                LocationFloat = new DevExpress.Utils.PointFloat(0, 0),
                SizeF = new System.Drawing.SizeF(210, 150),
                Borders = BorderSide.All,
                BorderColor = System.Drawing.Color.Silver,
                BackColor = System.Drawing.Color.White,
                CanGrow = false,
                CanShrink = false
            };
            // The image is resized to the frame minus a 2-unit inset on each side; when it comes
            // back null, the frame stays empty.
            var img = ResimKucult(sayfa.Resim, 206, 146);
            if (img != null)
            {
                var resim = new XRPictureBox
                {
                    LocationFloat = new DevExpress.Utils.PointFloat(2, 2),
                    SizeF = new System.Drawing.SizeF(206, 146),
                    Sizing = ImageSizeMode.StretchImage,
                    ImageSource = new ImageSource(img, true),
                    CanGrow = false,
                    CanShrink = false
                };
                resimCerceve.Controls.Add(resim);
            }
            parca.Kontroller.Add(resimCerceve);

            // TabloEkle returns the bottom y of what it added, and these returned values drive the
            // layout of the tables below and the block height.
            float sagY = TabloEkle(parca, "ÖLÇÜLER", new[] { "BİLGİ", "DEĞER" }, new[] { 72f, 138f }, ListeAl(sayfa.Olculer, 25), k => new[] { k.Aciklama, k.Cross }, 0, 210, 154, false, RenkOlcu);
            var capraz = ListeAl(sayfa.TedarikciCapraz, 20);
            float cross = TabloEkle(parca, "TEDARİKÇİ ÇAPRAZ VE FİYAT BİLGİLERİ", new[] { "TARİH", "FİYAT LİSTESİ", "CROSS", "DÖVİZLİ FİYAT", "DVZ", "KUR", "NET TRY FİYAT" }, new[] { 55f, 165f, 70f, 80f, 40f, 50f, 80f }, capraz, s => new[] { s.Tarih, s.FiyatListesi, s.Cross, N2(s.HpbFiyat), s.Hpb, N2(s.Kur), N2(s.YpbFiyat) }, 220, 560, 0, false, RenkCapraz);
            float fiyat = TabloEkle(parca, "SABİT FİYAT LİSTESİ", new[] { "LİSTE", "NET TRY FİYAT", "DÖVİZLİ FİYAT" }, new[] { 120f, 100f, 100f }, ListeAl(sayfa.FiyatListeleri, 5), s => new[] { s.Aciklama, N2(s.YpbFiyat), N2(s.HpbFiyat) }, 790, 320, 0, false, RenkSabitFiyat);
            float lokasyon = TabloEkle(parca, "LOKASYON SATIŞ BİLGİLERİ", new[] { "LOKASYON", "SATIŞ", "İADE", "NETSATIŞ" }, new[] { 130f, 60f, 60f, 70f }, ListeAl(sayfa.LokasyonSatis, 8), s => new[] { s.Aciklama, N2(s.Satis), N2(s.Iade), N2(s.NetSatis) }, 790, 320, fiyat + 4, true, RenkLokasyon);
            float oem = TabloEkle(parca, "OEM BİLGİLERİ", new[] { "AÇIKLAMA", "OEMNO" }, new[] { 170f, 150f }, ListeAl(sayfa.Oem, 8), s => new[] { s.Aciklama, s.OemNo }, 790, 320, lokasyon + 4, false, RenkOem);

            // The block height is the lowest bottom among the left column, the cross table and the
            // right column (which ends with the OEM table), plus 4, capped at the maximum.
            parca.Yukseklik = Math.Min(MaxBandYukseklik, Math.Max(sagY, Math.Max(cross, oem)) + 4);
            return parca;
        }

        /// <summary>
        /// Three side-by-side tables spanning x 0–430, 440–895 and 905–1110; the block height
        /// follows the tallest one.
        /// </summary>
        private static BandParca FaturaOzetParca(MalzemeDetayliUrunAnalizSayfa sayfa)
        {
            var parca = new BandParca();
            float enUcuz = TabloEkle(parca, "EN UCUZ SATIŞ FATURALARI (SON 2)", new[] { "TARİH", "CARİ ADI", "NET TRY FİYAT", "MİKTAR" }, new[] { 70f, 220f, 70f, 60f }, ListeAl(sayfa.EnUcuzSatis, 2), s => new[] { s.Tarih, s.CariUnvan, N2(s.YpbFiyat), N2(s.Miktar) }, 0, 430, 0, false, RenkEnUcuz);
            float alis = TabloEkle(parca, "ALIŞ FATURALARI (SON 10)", new[] { "TARİH", "CARİ ÜNVAN", "DÖVİZLİ FİYAT", "KUR", "NET TRY FİYAT", "MİKTAR" }, new[] { 60f, 160f, 70f, 45f, 70f, 50f }, ListeAl(sayfa.AlisFaturalari, 10), s => new[] { s.Tarih, s.CariUnvan, N2(s.HpbFiyat), N2(s.Kur), N2(s.YpbFiyat), N2(s.Miktar) }, 440, 455, 0, false, RenkAlisFatura);
            float iade = TabloEkle(parca, "ALIŞ İADE FATURALARI (SON 3)", new[] { "TARİH", "CARİ ÜNVAN", "DÖVİZLİ FİYAT", "MİKTAR" }, new[] { 60f, 180f, 70f, 50f }, ListeAl(sayfa.AlisIadeFaturalari, 3), s => new[] { s.Tarih, s.CariUnvan, N2(s.HpbFiyat), N2(s.Miktar) }, 905, 205, 0, false, RenkAlisIade);
            parca.Yukseklik = Math.Min(MaxBandYukseklik, Math.Max(enUcuz, Math.Max(alis, iade)) + 4);
            return parca;
        }

        /// <summary>
        /// Splits rows into chunks of 40, and every chunk after the first gets " (devam)" in its
        /// title. For example, 95 rows give blocks of 40, 40 and 15. An empty or null list still
        /// yields one block, because SatirVerisi supplies a blank row.
        /// </summary>
        private static List<BandParca> TabloParcalari(string baslik, string[] kolonlar, float[] genislik, List<MalzemeDetayliUrunAnalizSatir> satirlar, Func<MalzemeDetayliUrunAnalizSatir, string[]> hucreler, Color renk)
        {
            var parcalar = new List<BandParca>();
            var veri = SatirVerisi(satirlar, hucreler, kolonlar.Length, false);
            int sayfaBasi = 40;
            int baslamaIndex = 0;
            string aktifBaslik = baslik;
            while (baslamaIndex < veri.Count)
            {
                int adet = Math.Min(sayfaBasi, veri.Count - baslamaIndex);
                var satirlar2 = new string[adet][];
                Array.Copy(veri.ToArray(), baslamaIndex, satirlar2, 0, adet);
                var parca = new BandParca();
                float tabloYukseklik = TabloEkle(parca, aktifBaslik, kolonlar, genislik, satirlar2, 0, SayfaGenislik, 0, renk);
                // A full chunk measures 13 (title) + 41×12 (header plus 40 rows) + 4 = 509, which
                // stays under the cap.
                parca.Yukseklik = Math.Min(MaxBandYukseklik, tabloYukseklik);
                parcalar.Add(parca);
                baslamaIndex += adet;
                aktifBaslik = baslik + " (devam)";
            }
            return parcalar;
        }

        /// <summary>
        /// Maps the source rows to cell strings, with an optional total row, and then uses the
        /// array overload.
        /// </summary>
        private static float TabloEkle(BandParca parca, string baslik, string[] kolonlar, float[] genislik, List<MalzemeDetayliUrunAnalizSatir> satirlar, Func<MalzemeDetayliUrunAnalizSatir, string[]> hucreler, float x, float genis, float y, bool toplamSatiri, Color renk)
        {
            return TabloEkle(parca, baslik, kolonlar, genislik, SatirVerisi(satirlar, hucreler, kolonlar.Length, toplamSatiri).ToArray(), x, genis, y, renk);
        }

        /// <summary>
        /// Places a 12-high title label at y and the table 13 below it. It returns the table's
        /// bottom plus 4. For example, y = 0 with 5 rows gives 13 + 6×12 + 4 = 89.
        /// </summary>
        private static float TabloEkle(BandParca parca, string baslik, string[] kolonlar, float[] genislik, string[][] veri, float x, float genis, float y, Color renk)
        {
            var baslikEtiketi = Etiket(baslik, x, y, genis, 12, 6.5f, true);
            baslikEtiketi.ForeColor = renk;
            parca.Kontroller.Add(baslikEtiketi);
            y += 13;
            // Column widths are scaled proportionally so the table exactly fills the requested
            // width.
            float[] olcekli = GenislikOlcekle(genislik, genis);
            var tablo = TabloOlustur(kolonlar, veri, olcekli, x, y, false, renk);
            parca.Kontroller.Add(tablo);
            return y + tablo.HeightF + 4;
        }

        /// <summary>
        /// Returns an empty list for null, the same list when it is within the limit, and otherwise
        /// a copy of its first max items.
        /// </summary>
        private static List<MalzemeDetayliUrunAnalizSatir> ListeAl(List<MalzemeDetayliUrunAnalizSatir> kaynak, int max)
        {
            if (kaynak == null) return new List<MalzemeDetayliUrunAnalizSatir>();
            return kaynak.Count <= max ? kaynak : kaynak.Take(max).ToList();
        }

        /// <summary>
        /// Turns rows into string arrays. When asked, it appends a TOPLAM row of summed sales,
        /// returns and their difference. For example, sales 10 and 5 with returns 1 and 0 give
        /// 15,00, 1,00 and 14,00.
        /// </summary>
        private static List<string[]> SatirVerisi(List<MalzemeDetayliUrunAnalizSatir> satirlar, Func<MalzemeDetayliUrunAnalizSatir, string[]> hucreler, int kolon, bool toplamSatiri)
        {
            var sonuc = new List<string[]>();
            if (satirlar != null) foreach (var satir in satirlar) sonuc.Add(hucreler(satir));
            if (toplamSatiri && satirlar != null && satirlar.Count > 0)
            {
                decimal toplamSatis = satirlar.Sum(s => s.Satis);
                decimal toplamIade = satirlar.Sum(s => s.Iade);
                sonuc.Add(new[] { "TOPLAM", N2(toplamSatis), N2(toplamIade), N2(toplamSatis - toplamIade) });
            }
            // A table with no rows gets one blank row, so it still shows the header and an empty
            // line with a known height.
            if (sonuc.Count == 0) sonuc.Add(Enumerable.Repeat("", kolon).ToArray());
            return sonuc;
        }

        /// <summary>
        /// Labels are fixed-size and never wrap, grow or shrink, so the layout heights computed
        /// here hold when the report is rendered.
        /// </summary>
        private static XRLabel Etiket(string yazi, float x, float y, float w, float h, float punto, bool kalin)
        {
            var etiket = new XRLabel
            {
                Text = yazi ?? "",
                Font = new Font("Tahoma", punto, kalin ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular),
                LocationFloat = new DevExpress.Utils.PointFloat(x, y),
                SizeF = new System.Drawing.SizeF(w, h),
                CanGrow = false,
                CanShrink = false,
                WordWrap = false,
                Padding = new PaddingInfo(0, 0, 0, 0)
            };
            return etiket;
        }

        /// <summary>
        /// Fits an image into a box, keeping its aspect ratio, centred on white. It returns null
        /// for a missing, tiny or undecodable image. For example, 400×200 into 206×146 gives a
        /// ratio of min(0.515, 0.73) = 0.515, so the image is drawn 206×103 at (0, 21).
        /// </summary>
        private static Image ResimKucult(byte[] veri, int genislik, int yukseklik)
        {
            // Inputs shorter than 24 bytes are treated as no image.
            if (veri == null || veri.Length < 24) return null;
            try
            {
                using (var ms = new MemoryStream(veri))
                using (var kaynak = Image.FromStream(ms, true, false))
                {
                    if (kaynak.Width < 2 || kaynak.Height < 2) return null;
                    var hedef = new Bitmap(genislik, yukseklik);
                    using (var g = Graphics.FromImage(hedef))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        float oran = Math.Min((float)genislik / kaynak.Width, (float)yukseklik / kaynak.Height);
                        int yeniGenislik = Math.Max(1, (int)(kaynak.Width * oran));
                        int yeniYukseklik = Math.Max(1, (int)(kaynak.Height * oran));
                        g.DrawImage(kaynak, (genislik - yeniGenislik) / 2, (yukseklik - yeniYukseklik) / 2, yeniGenislik, yeniYukseklik);
                    }
                    return hedef;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Scales widths so they sum to the target. For example, the purchase-order widths summing
        /// to 930 are scaled by 1110/930 ≈ 1.19. A non-positive sum returns the input array
        /// unchanged.
        /// </summary>
        private static float[] GenislikOlcekle(float[] genislik, float hedef)
        {
            float toplam = genislik.Sum();
            if (toplam <= 0) return genislik;
            float oran = hedef / toplam;
            var sonuc = new float[genislik.Length];
            for (int i = 0; i < genislik.Length; i++) sonuc[i] = genislik[i] * oran;
            return sonuc;
        }

        /// <summary>
        /// Builds a fixed-size table with a coloured header row and one row per data array. Rows
        /// are 14 high for the warehouse table and 12 otherwise.
        /// </summary>
        private static XRTable TabloOlustur(string[] basliklar, string[][] satirlar, float[] genislik, float x, float y, bool ambarBaslik, Color renk)
        {
            float satirYukseklik = ambarBaslik ? 14f : 12f;
            // The border colour adds 90 to each channel, capped at 255; (36, 99, 160) becomes
            // (126, 189, 250).
            var acikRenk = Color.FromArgb(Math.Min(255, renk.R + 90), Math.Min(255, renk.G + 90), Math.Min(255, renk.B + 90));
            // The total-row background mixes one part base colour with four parts white; (36, 99,
            // 160) becomes (211, 223, 236).
            var toplamZemin = Color.FromArgb((renk.R + 255 * 4) / 5, (renk.G + 255 * 4) / 5, (renk.B + 255 * 4) / 5);
            var tablo = new XRTable();
            tablo.BeginInit();
            tablo.KeepTogether = false;
            tablo.CanGrow = false;
            tablo.CanShrink = false;
            tablo.LocationFloat = new DevExpress.Utils.PointFloat(x, y);
            // The table height is the row height times the data rows plus the header, matching
            // what the callers add into block heights.
            tablo.SizeF = new System.Drawing.SizeF(genislik.Sum(), satirYukseklik * (1 + satirlar.Length));
            tablo.Borders = BorderSide.All;
            tablo.BorderColor = acikRenk;
            tablo.Font = new Font("Tahoma", 6f);

            var baslikSatiri = new XRTableRow { HeightF = satirYukseklik };
            for (int i = 0; i < basliklar.Length; i++)
            {
                var hucre = new XRTableCell
                {
                    Text = basliklar[i] ?? "",
                    WidthF = genislik[i],
                    BackColor = renk,
                    ForeColor = Color.White,
                    Font = new Font("Tahoma", 6f, FontStyle.Bold),
                    Padding = new PaddingInfo(2, 2, 0, 0),
                    TextAlignment = TextAlignment.MiddleCenter,
                    CanGrow = false,
                    WordWrap = false
                };
                baslikSatiri.Cells.Add(hucre);
            }
            tablo.Rows.Add(baslikSatiri);

            for (int r = 0; r < satirlar.Length; r++)
            {
                var satir = new XRTableRow { HeightF = satirYukseklik };
                // Any row whose first cell is "TOPLAM", ignoring case, is styled bold on the
                // shaded background.
                bool toplamSatiri = satirlar[r].Length > 0 && string.Equals(satirlar[r][0], "TOPLAM", StringComparison.OrdinalIgnoreCase);
                for (int i = 0; i < basliklar.Length; i++)
                {
                    // Rows shorter than the header are padded with empty cells.
                    string deger = i < satirlar[r].Length ? satirlar[r][i] : "";
                    var hucre = new XRTableCell
                    {
                        Text = deger ?? "",
                        WidthF = genislik[i],
                        Padding = new PaddingInfo(2, 1, 0, 0),
                        Font = new Font("Tahoma", 6f, toplamSatiri ? FontStyle.Bold : FontStyle.Regular),
                        BackColor = toplamSatiri ? toplamZemin : System.Drawing.Color.White,
                        TextAlignment = (i == 0 || basliklar.Length <= 2) ? TextAlignment.MiddleLeft : TextAlignment.MiddleCenter,
                        CanGrow = false,
                        WordWrap = false
                    };
                    satir.Cells.Add(hucre);
                }
                tablo.Rows.Add(satir);
            }
            tablo.EndInit();
            return tablo;
        }

        /// <summary>
        /// Formats with two decimals under the tr-TR culture.
        /// </summary>
        private static string N2(decimal deger) => deger.ToString("N2", Tr);

        /// <summary>
        /// One vertical block of report content: controls positioned relative to the block's top,
        /// and the height UrunSayfalari uses when stacking it.
        /// </summary>
        private class BandParca
        {
            public float Yukseklik;
            public List<XRControl> Kontroller = new List<XRControl>();
        }
    }
}
