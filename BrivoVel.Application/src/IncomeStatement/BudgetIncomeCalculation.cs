/*
 * Builds a twelve-month income statement for one year as an ordered list of report rows, each
 * holding a value for every month plus a year figure. Sales, returns, purchases, income and
 * expense rows come from filtering and summing the journal entries passed to the constructor, one
 * account code and one calendar month at a time. Stock rows come from a stock valuation built from
 * the snapshot, and the subtotal, profit and ratio rows are then derived from earlier rows by
 * their fixed positions in the list. Between rows, the cancellation token is checked so that a
 * long run can be stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BrivoVel.Application.IncomeStatement;

/// <summary>
/// The filter, the journal entries and the stock calculator are fixed by the constructor and only
/// read afterwards, so Calculate builds a fresh list on each call from the same inputs.
/// </summary>
public sealed class BudgetIncomeCalculation
{
    /// <summary>
    /// Supplies the report year and the project selection used when matching journal entries;
    /// Validate has already been run on it in the constructor.
    /// </summary>
    private readonly BudgetIncomeFilter filter;
    /// <summary>
    /// Copied into an array once, because Sum scans it 35 times per month (420 times per Calculate)
    /// and must see the same entries on every pass.
    /// </summary>
    private readonly BudgetIncomeJournal[] journals;
    /// <summary>
    /// Provides stock values at a point in time; Calculate asks it for 13 of them (1 January plus
    /// the last moment of each month).
    /// </summary>
    private readonly IncomeStatementCalculation stocks;
    /// <summary>
    /// Checked by Raporyaz after each finished row, and also handed to the stock calculator.
    /// </summary>
    private readonly CancellationToken ct;

    /// <summary>
    /// Appends 51 rows in a fixed order, and later rows read earlier ones by index (for example
    /// rapor[8] is net sales and rapor[46] is net profit), so adding, removing or moving any row,
    /// including a blank or header row, changes the meaning of every hard-coded index after it.
    /// </summary>
    public List<RaporVerisiGelirTablosu> Calculate()
    {
        var yilBasi = new DateTime(filter.Year, 1, 1).Date;
        var bugun = DateTime.Today.Date;
        yilBasi = new DateTime(filter.Year, 1, 1);
        // Every monthly window below is built from this year; the DateTime constructor throws
        // ArgumentOutOfRangeException if the filter year is outside 1 to 9999.
        var year = yilBasi.Year;

        var rapor = new List<RaporVerisiGelirTablosu>();
        // Index 0. Each month holds only the credit total of account 600, with no debits netted
        // against it.
        var yurtIciSatislar = new RaporVerisiGelirTablosu();
        yurtIciSatislar.VeriTuru = "Yurt İçi Satışlar (600)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            // The window ends one millisecond before the next month starts, so entries dated any
            // time on the last day fall inside the inclusive bound used by Sum; for February 2024,
            // DaysInMonth gives 29, so the end is 29 February 23:59:59.999.
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "600");
            yurtIciSatislar = VeriAta(yurtIciSatislar, sira, deger);
        }
        // Toplam is not kept up to date by the row itself, so each summed row calls Topla only
        // after all twelve months have been written.
        yurtIciSatislar.Toplam = yurtIciSatislar.Topla();
        rapor.Add(yurtIciSatislar);
        // Works as a cancellation checkpoint, so a cancelled run stops with
        // OperationCanceledException after the row just finished and returns no partial list.
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 1. Built in the same way as row 0, using the credit total of account 602.
        var digerGelirler = new RaporVerisiGelirTablosu();
        digerGelirler.VeriTuru = "Diğer Gelirler(602 - Hizmet,F.Fark)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "602");
            digerGelirler = VeriAta(digerGelirler, sira, deger);
        }
        digerGelirler.Toplam = digerGelirler.Topla();
        rapor.Add(digerGelirler);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 2, the month-by-month sum of rows 0 and 1; net sales and all three ratio rows use
        // it through row 8.
        var brutSatislar = new RaporVerisiGelirTablosu();
        brutSatislar.VeriTuru = "Brüt Satışlar";
        brutSatislar.ToplamSatiri = true;
        brutSatislar.BoslukSatiri = false;
        brutSatislar.Ay01 = rapor[0].Ay01 + rapor[1].Ay01;
        brutSatislar.Ay02 = rapor[0].Ay02 + rapor[1].Ay02;
        brutSatislar.Ay03 = rapor[0].Ay03 + rapor[1].Ay03;
        brutSatislar.Ay04 = rapor[0].Ay04 + rapor[1].Ay04;
        brutSatislar.Ay05 = rapor[0].Ay05 + rapor[1].Ay05;
        brutSatislar.Ay06 = rapor[0].Ay06 + rapor[1].Ay06;
        brutSatislar.Ay07 = rapor[0].Ay07 + rapor[1].Ay07;
        brutSatislar.Ay08 = rapor[0].Ay08 + rapor[1].Ay08;
        brutSatislar.Ay09 = rapor[0].Ay09 + rapor[1].Ay09;
        brutSatislar.Ay10 = rapor[0].Ay10 + rapor[1].Ay10;
        brutSatislar.Ay11 = rapor[0].Ay11 + rapor[1].Ay11;
        brutSatislar.Ay12 = rapor[0].Ay12 + rapor[1].Ay12;
        brutSatislar.Toplam = brutSatislar.Topla();
        rapor.Add(brutSatislar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Blank spacer rows hold no values but still take an index, which is part of why the later
        // index arithmetic skips numbers.
        var brutSatislarSonrasiBosluk = new RaporVerisiGelirTablosu();
        brutSatislarSonrasiBosluk.VeriTuru = "";
        brutSatislarSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(brutSatislarSonrasiBosluk);

        // Index 4, using mode 0 (debit minus credit) so that returns booked as debits come out
        // positive.
        var satistanIadeler = new RaporVerisiGelirTablosu();
        satistanIadeler.VeriTuru = "Satıştan Gelen İadeler (610)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "610", true);
            satistanIadeler = VeriAta(satistanIadeler, sira, deger);
        }
        satistanIadeler.Toplam = satistanIadeler.Topla();
        rapor.Add(satistanIadeler);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var satisIndirimleri = new RaporVerisiGelirTablosu();
        satisIndirimleri.VeriTuru = "Satış İndirimleri (611-İskontolar)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Mode 1 gives credit minus debit, and the negation on the next line turns it into
            // debit minus credit; debits of 30 and credits of 5 give -25, which is stored as 25.
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "611", false);
            satisIndirimleri = VeriAta(satisIndirimleri, sira, deger * -1);
        }
        satisIndirimleri.Toplam = satisIndirimleri.Topla();
        rapor.Add(satisIndirimleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 6, the sum of returns (row 4) and discounts (row 5), which is then subtracted in
        // net sales.
        var indirimIadeToplami = new RaporVerisiGelirTablosu();
        indirimIadeToplami.VeriTuru = "İndirim İade Toplamı (-)";
        indirimIadeToplami.ToplamSatiri = true;
        indirimIadeToplami.BoslukSatiri = false;
        indirimIadeToplami.Ay01 = rapor[4].Ay01 + rapor[5].Ay01;
        indirimIadeToplami.Ay02 = rapor[4].Ay02 + rapor[5].Ay02;
        indirimIadeToplami.Ay03 = rapor[4].Ay03 + rapor[5].Ay03;
        indirimIadeToplami.Ay04 = rapor[4].Ay04 + rapor[5].Ay04;
        indirimIadeToplami.Ay05 = rapor[4].Ay05 + rapor[5].Ay05;
        indirimIadeToplami.Ay06 = rapor[4].Ay06 + rapor[5].Ay06;
        indirimIadeToplami.Ay07 = rapor[4].Ay07 + rapor[5].Ay07;
        indirimIadeToplami.Ay08 = rapor[4].Ay08 + rapor[5].Ay08;
        indirimIadeToplami.Ay09 = rapor[4].Ay09 + rapor[5].Ay09;
        indirimIadeToplami.Ay10 = rapor[4].Ay10 + rapor[5].Ay10;
        indirimIadeToplami.Ay11 = rapor[4].Ay11 + rapor[5].Ay11;
        indirimIadeToplami.Ay12 = rapor[4].Ay12 + rapor[5].Ay12;
        indirimIadeToplami.Toplam = indirimIadeToplami.Topla();
        rapor.Add(indirimIadeToplami);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var indirimIadeSonrasiBosluk = new RaporVerisiGelirTablosu();
        indirimIadeSonrasiBosluk.VeriTuru = "";
        indirimIadeSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(indirimIadeSonrasiBosluk);

        // Index 8, gross sales minus the returns-and-discounts total; for example 1,000 - 60 =
        // 940. This is the denominator of every ratio row.
        var netSatislar = new RaporVerisiGelirTablosu();
        netSatislar.VeriTuru = "Net Satışlar";
        netSatislar.ToplamSatiri = true;
        netSatislar.BoslukSatiri = false;
        netSatislar.Ay01 = rapor[2].Ay01 - rapor[6].Ay01;
        netSatislar.Ay02 = rapor[2].Ay02 - rapor[6].Ay02;
        netSatislar.Ay03 = rapor[2].Ay03 - rapor[6].Ay03;
        netSatislar.Ay04 = rapor[2].Ay04 - rapor[6].Ay04;
        netSatislar.Ay05 = rapor[2].Ay05 - rapor[6].Ay05;
        netSatislar.Ay06 = rapor[2].Ay06 - rapor[6].Ay06;
        netSatislar.Ay07 = rapor[2].Ay07 - rapor[6].Ay07;
        netSatislar.Ay08 = rapor[2].Ay08 - rapor[6].Ay08;
        netSatislar.Ay09 = rapor[2].Ay09 - rapor[6].Ay09;
        netSatislar.Ay10 = rapor[2].Ay10 - rapor[6].Ay10;
        netSatislar.Ay11 = rapor[2].Ay11 - rapor[6].Ay11;
        netSatislar.Ay12 = rapor[2].Ay12 - rapor[6].Ay12;
        netSatislar.Toplam = netSatislar.Topla();
        rapor.Add(netSatislar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var netSatislarSonrasiBosluk = new RaporVerisiGelirTablosu();
        netSatislarSonrasiBosluk.VeriTuru = "";
        netSatislarSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(netSatislarSonrasiBosluk);

        // Index 10. Only January is filled here, from the stock value on 1 January; months 2 to 12
        // are written later by the closing-stock loop, which carries each month's closing value
        // forward as the next month's opening.
        var donemBasiMalMevcudu = new RaporVerisiGelirTablosu();
        donemBasiMalMevcudu.VeriTuru = "Dönem Başı Mal Mevcudu";
        for (var sira = 1; sira <= 12; sira++)
        {
            if (sira == 1)
            {
                var ilk = new DateTime(year, sira, 1);
                try
                {
                    // Only this stock lookup is wrapped into an InvalidOperationException keeping
                    // the original as the inner exception; failures from the month-end lookups
                    // below propagate as thrown.
                    var deger = StokDegeriGetir(ilk);
                    donemBasiMalMevcudu = VeriAta(donemBasiMalMevcudu, sira, deger);
                    // The year figure of the opening-stock row is the opening stock on 1 January,
                    // not a sum of the months.
                    donemBasiMalMevcudu.Toplam = deger;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Stok değeri hesaplanamadı.", ex);
                }
            }
        }
        // Both stock rows carry this flag, as do the three ratio rows further down.
        donemBasiMalMevcudu.VeriOransal = true;
        rapor.Add(donemBasiMalMevcudu);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 11. Each month sums the debit totals (mode 2) of accounts 150, 151, 152 and 153
        // separately.
        var donemIciAlimlar = new RaporVerisiGelirTablosu();
        donemIciAlimlar.VeriTuru = "Dönem İçi Alınan Emtia(Alım) 150-151-152-153";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger1 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "150");
            var deger2 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "151");
            var deger3 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "152");
            var deger4 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "153");
            donemIciAlimlar = VeriAta(donemIciAlimlar, sira, deger1 + deger2 + deger3 + deger4);
        }
        donemIciAlimlar.Toplam = donemIciAlimlar.Topla();
        rapor.Add(donemIciAlimlar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 12. Uses the credit totals (mode 3) of the same four accounts as the purchases
        // row, so purchase debits and credits land in separate rows rather than being netted.
        var donemIciAlimIadeleri = new RaporVerisiGelirTablosu();
        donemIciAlimIadeleri.VeriTuru = "Dönem İçi İade Edilen Emtia(Alım İade)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger1 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "150");
            var deger2 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "151");
            var deger3 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "152");
            var deger4 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "153");
            donemIciAlimIadeleri = VeriAta(donemIciAlimIadeleri, sira, deger1 + deger2 + deger3 + deger4);
        }
        donemIciAlimIadeleri.Toplam = donemIciAlimIadeleri.Topla();
        rapor.Add(donemIciAlimIadeleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 13. Each month is the stock value at the last millisecond of that month, which
        // this loop also copies into the next month of the opening-stock row.
        var donemSonuMalMevcudu = new RaporVerisiGelirTablosu();
        donemSonuMalMevcudu.VeriTuru = "Dönem Sonu Mal Mevcudu";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = StokDegeriGetir(son);
            donemSonuMalMevcudu = VeriAta(donemSonuMalMevcudu, sira, deger);
            // This switch depends on rapor[10] still being the opening-stock row. Month n's
            // closing value becomes month n+1's opening value, for example the 31 January value
            // becomes the February opening.
            switch (sira)
            {
                case 1:
                    rapor[10].Ay02 = deger;
                    break;
                case 2:
                    rapor[10].Ay03 = deger;
                    break;
                case 3:
                    rapor[10].Ay04 = deger;
                    break;
                case 4:
                    rapor[10].Ay05 = deger;
                    break;
                case 5:
                    rapor[10].Ay06 = deger;
                    break;
                case 6:
                    rapor[10].Ay07 = deger;
                    break;
                case 7:
                    rapor[10].Ay08 = deger;
                    break;
                case 8:
                    rapor[10].Ay09 = deger;
                    break;
                case 9:
                    rapor[10].Ay10 = deger;
                    break;
                case 10:
                    rapor[10].Ay11 = deger;
                    break;
                case 11:
                    rapor[10].Ay12 = deger;
                    break;
                case 12:
                    // December has no following month, so its closing value becomes this row's
                    // year figure instead of a sum of the months.
                    donemSonuMalMevcudu.Toplam = deger;
                    break;
            }
        }
        donemSonuMalMevcudu.VeriOransal = true;
        rapor.Add(donemSonuMalMevcudu);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 14, opening stock plus purchases minus closing stock minus purchase returns; for
        // example 100 + 50 - 80 - 10 = 60.
        var satilanMalinMaliyeti = new RaporVerisiGelirTablosu();
        satilanMalinMaliyeti.VeriTuru = "Satılan Malın Maliyeti";
        satilanMalinMaliyeti.ToplamSatiri = true;
        satilanMalinMaliyeti.BoslukSatiri = false;
        satilanMalinMaliyeti.Ay01 = rapor[10].Ay01 + rapor[11].Ay01 - rapor[13].Ay01 - rapor[12].Ay01;
        satilanMalinMaliyeti.Ay02 = rapor[10].Ay02 + rapor[11].Ay02 - rapor[13].Ay02 - rapor[12].Ay02;
        satilanMalinMaliyeti.Ay03 = rapor[10].Ay03 + rapor[11].Ay03 - rapor[13].Ay03 - rapor[12].Ay03;
        satilanMalinMaliyeti.Ay04 = rapor[10].Ay04 + rapor[11].Ay04 - rapor[13].Ay04 - rapor[12].Ay04;
        satilanMalinMaliyeti.Ay05 = rapor[10].Ay05 + rapor[11].Ay05 - rapor[13].Ay05 - rapor[12].Ay05;
        satilanMalinMaliyeti.Ay06 = rapor[10].Ay06 + rapor[11].Ay06 - rapor[13].Ay06 - rapor[12].Ay06;
        satilanMalinMaliyeti.Ay07 = rapor[10].Ay07 + rapor[11].Ay07 - rapor[13].Ay07 - rapor[12].Ay07;
        satilanMalinMaliyeti.Ay08 = rapor[10].Ay08 + rapor[11].Ay08 - rapor[13].Ay08 - rapor[12].Ay08;
        satilanMalinMaliyeti.Ay09 = rapor[10].Ay09 + rapor[11].Ay09 - rapor[13].Ay09 - rapor[12].Ay09;
        satilanMalinMaliyeti.Ay10 = rapor[10].Ay10 + rapor[11].Ay10 - rapor[13].Ay10 - rapor[12].Ay10;
        satilanMalinMaliyeti.Ay11 = rapor[10].Ay11 + rapor[11].Ay11 - rapor[13].Ay11 - rapor[12].Ay11;
        satilanMalinMaliyeti.Ay12 = rapor[10].Ay12 + rapor[11].Ay12 - rapor[13].Ay12 - rapor[12].Ay12;
        // Unlike the two stock rows, this year figure is the sum of the twelve monthly costs.
        satilanMalinMaliyeti.Toplam = satilanMalinMaliyeti.Topla();
        rapor.Add(satilanMalinMaliyeti);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var maliyetSonrasiBosluk = new RaporVerisiGelirTablosu();
        maliyetSonrasiBosluk.VeriTuru = "";
        maliyetSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(maliyetSonrasiBosluk);

        // Index 16, net sales (row 8) minus cost of goods sold (row 14), and the starting point of
        // net profit.
        var brutSatisKari = new RaporVerisiGelirTablosu();
        brutSatisKari.VeriTuru = "Brüt Satış Karı";
        brutSatisKari.ToplamSatiri = true;
        brutSatisKari.BoslukSatiri = false;
        brutSatisKari.Ay01 = rapor[8].Ay01 - rapor[14].Ay01;
        brutSatisKari.Ay02 = rapor[8].Ay02 - rapor[14].Ay02;
        brutSatisKari.Ay03 = rapor[8].Ay03 - rapor[14].Ay03;
        brutSatisKari.Ay04 = rapor[8].Ay04 - rapor[14].Ay04;
        brutSatisKari.Ay05 = rapor[8].Ay05 - rapor[14].Ay05;
        brutSatisKari.Ay06 = rapor[8].Ay06 - rapor[14].Ay06;
        brutSatisKari.Ay07 = rapor[8].Ay07 - rapor[14].Ay07;
        brutSatisKari.Ay08 = rapor[8].Ay08 - rapor[14].Ay08;
        brutSatisKari.Ay09 = rapor[8].Ay09 - rapor[14].Ay09;
        brutSatisKari.Ay10 = rapor[8].Ay10 - rapor[14].Ay10;
        brutSatisKari.Ay11 = rapor[8].Ay11 - rapor[14].Ay11;
        brutSatisKari.Ay12 = rapor[8].Ay12 - rapor[14].Ay12;
        brutSatisKari.Toplam = brutSatisKari.Topla();
        rapor.Add(brutSatisKari);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 17, gross profit as a percentage of net sales; for example 50 / 200 * 100 = 25.
        var brutKarlilikOrani = new RaporVerisiGelirTablosu();
        brutKarlilikOrani.VeriTuru = "Brüt Satış Karı / Net Satış % Karlılık Oranı";
        brutKarlilikOrani.ToplamSatiri = true;
        brutKarlilikOrani.BoslukSatiri = false;
        brutKarlilikOrani.VeriOransal = true;
        // Each cell is zeroed first, so when net sales for the month are zero the
        // DivideByZeroException from decimal division is swallowed and the cell stays 0; an
        // OverflowException is handled in the same way.
        try { brutKarlilikOrani.Ay01 = 0; brutKarlilikOrani.Ay01 = rapor[16].Ay01 / rapor[8].Ay01 * 100; } catch { }
        try { brutKarlilikOrani.Ay02 = 0; brutKarlilikOrani.Ay02 = rapor[16].Ay02 / rapor[8].Ay02 * 100; } catch { }
        try { brutKarlilikOrani.Ay03 = 0; brutKarlilikOrani.Ay03 = rapor[16].Ay03 / rapor[8].Ay03 * 100; } catch { }
        try { brutKarlilikOrani.Ay04 = 0; brutKarlilikOrani.Ay04 = rapor[16].Ay04 / rapor[8].Ay04 * 100; } catch { }
        try { brutKarlilikOrani.Ay05 = 0; brutKarlilikOrani.Ay05 = rapor[16].Ay05 / rapor[8].Ay05 * 100; } catch { }
        try { brutKarlilikOrani.Ay06 = 0; brutKarlilikOrani.Ay06 = rapor[16].Ay06 / rapor[8].Ay06 * 100; } catch { }
        try { brutKarlilikOrani.Ay07 = 0; brutKarlilikOrani.Ay07 = rapor[16].Ay07 / rapor[8].Ay07 * 100; } catch { }
        try { brutKarlilikOrani.Ay08 = 0; brutKarlilikOrani.Ay08 = rapor[16].Ay08 / rapor[8].Ay08 * 100; } catch { }
        try { brutKarlilikOrani.Ay09 = 0; brutKarlilikOrani.Ay09 = rapor[16].Ay09 / rapor[8].Ay09 * 100; } catch { }
        try { brutKarlilikOrani.Ay10 = 0; brutKarlilikOrani.Ay10 = rapor[16].Ay10 / rapor[8].Ay10 * 100; } catch { }
        try { brutKarlilikOrani.Ay11 = 0; brutKarlilikOrani.Ay11 = rapor[16].Ay11 / rapor[8].Ay11 * 100; } catch { }
        try { brutKarlilikOrani.Ay12 = 0; brutKarlilikOrani.Ay12 = rapor[16].Ay12 / rapor[8].Ay12 * 100; } catch { }
        // The year figure is the ratio of the two year totals, not the sum of the monthly
        // percentages; monthly values of 25 and 50 would otherwise add up to a meaningless 75.
        try { brutKarlilikOrani.Toplam = 0; brutKarlilikOrani.Toplam = rapor[16].Toplam / rapor[8].Toplam * 100; } catch { }
        rapor.Add(brutKarlilikOrani);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var brutKarlilikSonrasiBosluk = new RaporVerisiGelirTablosu();
        brutKarlilikSonrasiBosluk.VeriTuru = "";
        brutKarlilikSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(brutKarlilikSonrasiBosluk);

        // Index 19, a header row that carries a label and the blank and total flags but no values.
        var operasyonelGelirlerBasligi = new RaporVerisiGelirTablosu();
        operasyonelGelirlerBasligi.VeriTuru = "Operasyonel Gelirler";
        operasyonelGelirlerBasligi.BoslukSatiri = true;
        operasyonelGelirlerBasligi.ToplamSatiri = true;
        rapor.Add(operasyonelGelirlerBasligi);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Income rows 20 to 26 use mode 1 (credit minus debit), so income with a normal credit
        // balance shows as positive.
        var faizGelirleri = new RaporVerisiGelirTablosu();
        faizGelirleri.VeriTuru = "Faiz Gelirleri (642)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "642", false);
            faizGelirleri = VeriAta(faizGelirleri, sira, deger);
        }
        faizGelirleri.Toplam = faizGelirleri.Topla();
        rapor.Add(faizGelirleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var komisyonGelirleri = new RaporVerisiGelirTablosu();
        komisyonGelirleri.VeriTuru = "Komisyon Gelirleri (643)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "643", false);
            komisyonGelirleri = VeriAta(komisyonGelirleri, sira, deger);
        }
        komisyonGelirleri.Toplam = komisyonGelirleri.Topla();
        rapor.Add(komisyonGelirleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var konusuKalmayanKarsiliklar = new RaporVerisiGelirTablosu();
        konusuKalmayanKarsiliklar.VeriTuru = "Konusu Kalmayan Karşılıklar (644)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "644", false);
            konusuKalmayanKarsiliklar = VeriAta(konusuKalmayanKarsiliklar, sira, deger);
        }
        konusuKalmayanKarsiliklar.Toplam = konusuKalmayanKarsiliklar.Topla();
        rapor.Add(konusuKalmayanKarsiliklar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var menkulKiymetSatisKarlari = new RaporVerisiGelirTablosu();
        menkulKiymetSatisKarlari.VeriTuru = "Menkul Kıymet Satış Karları (645)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "645", false);
            menkulKiymetSatisKarlari = VeriAta(menkulKiymetSatisKarlari, sira, deger);
        }
        menkulKiymetSatisKarlari.Toplam = menkulKiymetSatisKarlari.Topla();
        rapor.Add(menkulKiymetSatisKarlari);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var kambiyoKarlari = new RaporVerisiGelirTablosu();
        kambiyoKarlari.VeriTuru = "Kambiyo Karları (646)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "646", false);
            kambiyoKarlari = VeriAta(kambiyoKarlari, sira, deger);
        }
        kambiyoKarlari.Toplam = kambiyoKarlari.Topla();
        rapor.Add(kambiyoKarlari);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var reeskontFaizGelirleri = new RaporVerisiGelirTablosu();
        reeskontFaizGelirleri.VeriTuru = "Reeskont Faiz Gelirleri (647)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "647", false);
            reeskontFaizGelirleri = VeriAta(reeskontFaizGelirleri, sira, deger);
        }
        reeskontFaizGelirleri.Toplam = reeskontFaizGelirleri.Topla();
        rapor.Add(reeskontFaizGelirleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 26 adds two account codes together into one row.
        var digerOlaganGelirVeKarlar = new RaporVerisiGelirTablosu();
        digerOlaganGelirVeKarlar.VeriTuru = "Diğer Olağan Gelir ve Karlar (649,679)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger1 = HesapKumuleGetirMuhasebe(ilk, son, "649", false);
            var deger2 = HesapKumuleGetirMuhasebe(ilk, son, "679", false);
            digerOlaganGelirVeKarlar = VeriAta(digerOlaganGelirVeKarlar, sira, deger1 + deger2);
        }
        digerOlaganGelirVeKarlar.Toplam = digerOlaganGelirVeKarlar.Topla();
        rapor.Add(digerOlaganGelirVeKarlar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 27 is not the sum of rows 20 to 26 but a separate query with code "64"; which
        // account codes it matches is decided by AccountingReportRules.Contains. This is the row
        // that net profit adds back in.
        var operasyonGelirleriToplami = new RaporVerisiGelirTablosu();
        operasyonGelirleriToplami.ToplamSatiri = true;
        operasyonGelirleriToplami.VeriTuru = "Operasyon Gelirleri Toplamı";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "64", false);
            operasyonGelirleriToplami = VeriAta(operasyonGelirleriToplami, sira, deger);
        }
        operasyonGelirleriToplami.Toplam = operasyonGelirleriToplami.Topla();
        rapor.Add(operasyonGelirleriToplami);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var operasyonGelirleriSonrasiBosluk = new RaporVerisiGelirTablosu();
        operasyonGelirleriSonrasiBosluk.VeriTuru = "";
        operasyonGelirleriSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(operasyonGelirleriSonrasiBosluk);

        // Index 29, the header for the expense block.
        var operasyonelGiderlerBasligi = new RaporVerisiGelirTablosu();
        operasyonelGiderlerBasligi.VeriTuru = "Operasyonel Giderler";
        operasyonelGiderlerBasligi.BoslukSatiri = true;
        operasyonelGiderlerBasligi.ToplamSatiri = true;
        rapor.Add(operasyonelGiderlerBasligi);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Expense rows 30 to 37 use mode 0 (debit minus credit), so expenses with a normal debit
        // balance show as positive.
        var reeskontFaizGiderleri652 = new RaporVerisiGelirTablosu();
        reeskontFaizGiderleri652.VeriTuru = "Reeskont Faiz Giderleri (652)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "652", true);
            reeskontFaizGiderleri652 = VeriAta(reeskontFaizGiderleri652, sira, deger);
        }
        reeskontFaizGiderleri652.Toplam = reeskontFaizGiderleri652.Topla();
        rapor.Add(reeskontFaizGiderleri652);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var komisyonGiderleri = new RaporVerisiGelirTablosu();
        komisyonGiderleri.VeriTuru = "Komisyon Giderleri (653)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "653", true);
            komisyonGiderleri = VeriAta(komisyonGiderleri, sira, deger);
        }
        komisyonGiderleri.Toplam = komisyonGiderleri.Topla();
        rapor.Add(komisyonGiderleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var karsilikGiderleri = new RaporVerisiGelirTablosu();
        karsilikGiderleri.VeriTuru = "Karşılık Giderleri (654)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "654", true);
            karsilikGiderleri = VeriAta(karsilikGiderleri, sira, deger);
        }
        karsilikGiderleri.Toplam = karsilikGiderleri.Topla();
        rapor.Add(karsilikGiderleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var menkulKiymetSatisZararlari = new RaporVerisiGelirTablosu();
        menkulKiymetSatisZararlari.VeriTuru = "Menkul Kıymet Satış Zararları (655)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "655", true);
            menkulKiymetSatisZararlari = VeriAta(menkulKiymetSatisZararlari, sira, deger);
        }
        menkulKiymetSatisZararlari.Toplam = menkulKiymetSatisZararlari.Topla();
        rapor.Add(menkulKiymetSatisZararlari);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var kambiyoZararlari = new RaporVerisiGelirTablosu();
        kambiyoZararlari.VeriTuru = "Kambiyo Zararları (656)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "656", true);
            kambiyoZararlari = VeriAta(kambiyoZararlari, sira, deger);
        }
        kambiyoZararlari.Toplam = kambiyoZararlari.Topla();
        rapor.Add(kambiyoZararlari);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var reeskontFaizGiderleri657 = new RaporVerisiGelirTablosu();
        reeskontFaizGiderleri657.VeriTuru = "Reeskont Faiz Giderleri (657)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "657", true);
            reeskontFaizGiderleri657 = VeriAta(reeskontFaizGiderleri657, sira, deger);
        }
        reeskontFaizGiderleri657.Toplam = reeskontFaizGiderleri657.Topla();
        rapor.Add(reeskontFaizGiderleri657);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var digerGiderVeZararlar = new RaporVerisiGelirTablosu();
        digerGiderVeZararlar.VeriTuru = "Diğer Gider Ve Zararlar (659)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "659", true);
            digerGiderVeZararlar = VeriAta(digerGiderVeZararlar, sira, deger);
        }
        digerGiderVeZararlar.Toplam = digerGiderVeZararlar.Topla();
        rapor.Add(digerGiderVeZararlar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 37 is built with the others in this block, yet it is not one of the rows that net
        // profit reads.
        var olaganDisiGiderVeZararlar = new RaporVerisiGelirTablosu();
        olaganDisiGiderVeZararlar.VeriTuru = "Diğer Olağan Dışı Gider ve Zarar (689)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "689", true);
            olaganDisiGiderVeZararlar = VeriAta(olaganDisiGiderVeZararlar, sira, deger);
        }
        olaganDisiGiderVeZararlar.Toplam = olaganDisiGiderVeZararlar.Topla();
        rapor.Add(olaganDisiGiderVeZararlar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 38 is again a separate query, using codes "65" and "68" summed together, not the
        // sum of rows 30 to 37; net profit subtracts this row.
        var operasyonGiderleriToplami = new RaporVerisiGelirTablosu();
        operasyonGiderleriToplami.ToplamSatiri = true;
        operasyonGiderleriToplami.VeriTuru = "Operasyon Giderleri Toplamı";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger1 = HesapKumuleGetirMuhasebe(ilk, son, "65", true);
            var deger2 = HesapKumuleGetirMuhasebe(ilk, son, "68", true);
            operasyonGiderleriToplami = VeriAta(operasyonGiderleriToplami, sira, deger1 + deger2);
        }
        operasyonGiderleriToplami.Toplam = operasyonGiderleriToplami.Topla();
        rapor.Add(operasyonGiderleriToplami);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var operasyonGiderleriSonrasiBosluk = new RaporVerisiGelirTablosu();
        operasyonGiderleriSonrasiBosluk.VeriTuru = "";
        operasyonGiderleriSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(operasyonGiderleriSonrasiBosluk);

        // Index 40, the header for the general expenses block.
        var genelGiderlerBasligi = new RaporVerisiGelirTablosu();
        genelGiderlerBasligi.VeriTuru = "Genel Giderler";
        genelGiderlerBasligi.BoslukSatiri = true;
        genelGiderlerBasligi.ToplamSatiri = true;
        rapor.Add(genelGiderlerBasligi);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Rows 41 to 43 use mode 0 like the other expense rows.
        var pazarlamaSatisDagitimGiderleri = new RaporVerisiGelirTablosu();
        pazarlamaSatisDagitimGiderleri.VeriTuru = "Pazarlama Satış Dağıtım Giderleri (760)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "760", true);
            pazarlamaSatisDagitimGiderleri = VeriAta(pazarlamaSatisDagitimGiderleri, sira, deger);
        }
        pazarlamaSatisDagitimGiderleri.Toplam = pazarlamaSatisDagitimGiderleri.Topla();
        rapor.Add(pazarlamaSatisDagitimGiderleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var genelYonetimGiderleri = new RaporVerisiGelirTablosu();
        genelYonetimGiderleri.VeriTuru = "Genel Yönetim Giderleri (770)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "770", true);
            genelYonetimGiderleri = VeriAta(genelYonetimGiderleri, sira, deger);
        }
        genelYonetimGiderleri.Toplam = genelYonetimGiderleri.Topla();
        rapor.Add(genelYonetimGiderleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var finansmanGiderleri = new RaporVerisiGelirTablosu();
        finansmanGiderleri.VeriTuru = "Finansman Giderleri (780)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "780", true);
            finansmanGiderleri = VeriAta(finansmanGiderleri, sira, deger);
        }
        finansmanGiderleri.Toplam = finansmanGiderleri.Topla();
        rapor.Add(finansmanGiderleri);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 44 queries code "7" on its own, not the sum of rows 41 to 43, and is subtracted in
        // net profit.
        var giderlerToplami = new RaporVerisiGelirTablosu();
        giderlerToplami.VeriTuru = "Giderler Toplamı";
        giderlerToplami.ToplamSatiri = true;
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "7", true);
            giderlerToplami = VeriAta(giderlerToplami, sira, deger);
        }
        giderlerToplami.Toplam = giderlerToplami.Topla();
        rapor.Add(giderlerToplami);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var giderlerToplamiSonrasiBosluk = new RaporVerisiGelirTablosu();
        giderlerToplamiSonrasiBosluk.VeriTuru = "";
        giderlerToplamiSonrasiBosluk.BoslukSatiri = true;
        rapor.Add(giderlerToplamiSonrasiBosluk);

        // Index 46, gross profit minus code-7 expenses minus code-65/68 expenses plus code-64
        // income; for example 500 - 200 - 50 + 30 = 280.
        var netKar = new RaporVerisiGelirTablosu();
        netKar.VeriTuru = "Net Kar";
        netKar.ToplamSatiri = true;
        netKar.BoslukSatiri = false;
        netKar.Ay01 = rapor[16].Ay01 - rapor[44].Ay01 - rapor[38].Ay01 + rapor[27].Ay01;
        netKar.Ay02 = rapor[16].Ay02 - rapor[44].Ay02 - rapor[38].Ay02 + rapor[27].Ay02;
        netKar.Ay03 = rapor[16].Ay03 - rapor[44].Ay03 - rapor[38].Ay03 + rapor[27].Ay03;
        netKar.Ay04 = rapor[16].Ay04 - rapor[44].Ay04 - rapor[38].Ay04 + rapor[27].Ay04;
        netKar.Ay05 = rapor[16].Ay05 - rapor[44].Ay05 - rapor[38].Ay05 + rapor[27].Ay05;
        netKar.Ay06 = rapor[16].Ay06 - rapor[44].Ay06 - rapor[38].Ay06 + rapor[27].Ay06;
        netKar.Ay07 = rapor[16].Ay07 - rapor[44].Ay07 - rapor[38].Ay07 + rapor[27].Ay07;
        netKar.Ay08 = rapor[16].Ay08 - rapor[44].Ay08 - rapor[38].Ay08 + rapor[27].Ay08;
        netKar.Ay09 = rapor[16].Ay09 - rapor[44].Ay09 - rapor[38].Ay09 + rapor[27].Ay09;
        netKar.Ay10 = rapor[16].Ay10 - rapor[44].Ay10 - rapor[38].Ay10 + rapor[27].Ay10;
        netKar.Ay11 = rapor[16].Ay11 - rapor[44].Ay11 - rapor[38].Ay11 + rapor[27].Ay11;
        netKar.Ay12 = rapor[16].Ay12 - rapor[44].Ay12 - rapor[38].Ay12 + rapor[27].Ay12;
        netKar.Toplam = netKar.Topla();
        rapor.Add(netKar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 47, net profit as a percentage of net sales, with the same zero-denominator
        // handling as the gross ratio.
        var netKarlilikOrani = new RaporVerisiGelirTablosu();
        netKarlilikOrani.VeriTuru = "Net Satış Karı / Net Satış % Karlılık Oranı";
        netKarlilikOrani.ToplamSatiri = true;
        netKarlilikOrani.BoslukSatiri = false;
        netKarlilikOrani.VeriOransal = true;
        try { netKarlilikOrani.Ay01 = 0; netKarlilikOrani.Ay01 = rapor[46].Ay01 / rapor[8].Ay01 * 100; } catch { }
        try { netKarlilikOrani.Ay02 = 0; netKarlilikOrani.Ay02 = rapor[46].Ay02 / rapor[8].Ay02 * 100; } catch { }
        try { netKarlilikOrani.Ay03 = 0; netKarlilikOrani.Ay03 = rapor[46].Ay03 / rapor[8].Ay03 * 100; } catch { }
        try { netKarlilikOrani.Ay04 = 0; netKarlilikOrani.Ay04 = rapor[46].Ay04 / rapor[8].Ay04 * 100; } catch { }
        try { netKarlilikOrani.Ay05 = 0; netKarlilikOrani.Ay05 = rapor[46].Ay05 / rapor[8].Ay05 * 100; } catch { }
        try { netKarlilikOrani.Ay06 = 0; netKarlilikOrani.Ay06 = rapor[46].Ay06 / rapor[8].Ay06 * 100; } catch { }
        try { netKarlilikOrani.Ay07 = 0; netKarlilikOrani.Ay07 = rapor[46].Ay07 / rapor[8].Ay07 * 100; } catch { }
        try { netKarlilikOrani.Ay08 = 0; netKarlilikOrani.Ay08 = rapor[46].Ay08 / rapor[8].Ay08 * 100; } catch { }
        try { netKarlilikOrani.Ay09 = 0; netKarlilikOrani.Ay09 = rapor[46].Ay09 / rapor[8].Ay09 * 100; } catch { }
        try { netKarlilikOrani.Ay10 = 0; netKarlilikOrani.Ay10 = rapor[46].Ay10 / rapor[8].Ay10 * 100; } catch { }
        try { netKarlilikOrani.Ay11 = 0; netKarlilikOrani.Ay11 = rapor[46].Ay11 / rapor[8].Ay11 * 100; } catch { }
        try { netKarlilikOrani.Ay12 = 0; netKarlilikOrani.Ay12 = rapor[46].Ay12 / rapor[8].Ay12 * 100; } catch { }
        // As in the gross ratio, the year figure divides the year totals rather than summing the
        // monthly percentages.
        try { netKarlilikOrani.Toplam = 0; netKarlilikOrani.Toplam = rapor[46].Toplam / rapor[8].Toplam * 100; } catch { }
        rapor.Add(netKarlilikOrani);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 48, a flat 25 percent of each month's net profit; 280 / 100 * 25 = 70. The year
        // figure is the sum of the months, which equals 25 percent of the yearly net profit.
        var gelirVergisi = new RaporVerisiGelirTablosu();
        gelirVergisi.VeriTuru = "Gelir Vergisi % 25";
        gelirVergisi.ToplamSatiri = true;
        gelirVergisi.BoslukSatiri = false;
        gelirVergisi.Ay01 = rapor[46].Ay01 / 100 * 25;
        gelirVergisi.Ay02 = rapor[46].Ay02 / 100 * 25;
        gelirVergisi.Ay03 = rapor[46].Ay03 / 100 * 25;
        gelirVergisi.Ay04 = rapor[46].Ay04 / 100 * 25;
        gelirVergisi.Ay05 = rapor[46].Ay05 / 100 * 25;
        gelirVergisi.Ay06 = rapor[46].Ay06 / 100 * 25;
        gelirVergisi.Ay07 = rapor[46].Ay07 / 100 * 25;
        gelirVergisi.Ay08 = rapor[46].Ay08 / 100 * 25;
        gelirVergisi.Ay09 = rapor[46].Ay09 / 100 * 25;
        gelirVergisi.Ay10 = rapor[46].Ay10 / 100 * 25;
        gelirVergisi.Ay11 = rapor[46].Ay11 / 100 * 25;
        gelirVergisi.Ay12 = rapor[46].Ay12 / 100 * 25;
        gelirVergisi.Toplam = gelirVergisi.Topla();
        rapor.Add(gelirVergisi);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 49, net profit minus the tax row, which works out to 75 percent of net profit (280
        // - 70 = 210).
        var vergiSonrasiKar = new RaporVerisiGelirTablosu();
        vergiSonrasiKar.VeriTuru = "Gelir Vergisinden Sonraki Kar";
        vergiSonrasiKar.ToplamSatiri = true;
        vergiSonrasiKar.BoslukSatiri = false;
        vergiSonrasiKar.Ay01 = rapor[46].Ay01 - rapor[48].Ay01;
        vergiSonrasiKar.Ay02 = rapor[46].Ay02 - rapor[48].Ay02;
        vergiSonrasiKar.Ay03 = rapor[46].Ay03 - rapor[48].Ay03;
        vergiSonrasiKar.Ay04 = rapor[46].Ay04 - rapor[48].Ay04;
        vergiSonrasiKar.Ay05 = rapor[46].Ay05 - rapor[48].Ay05;
        vergiSonrasiKar.Ay06 = rapor[46].Ay06 - rapor[48].Ay06;
        vergiSonrasiKar.Ay07 = rapor[46].Ay07 - rapor[48].Ay07;
        vergiSonrasiKar.Ay08 = rapor[46].Ay08 - rapor[48].Ay08;
        vergiSonrasiKar.Ay09 = rapor[46].Ay09 - rapor[48].Ay09;
        vergiSonrasiKar.Ay10 = rapor[46].Ay10 - rapor[48].Ay10;
        vergiSonrasiKar.Ay11 = rapor[46].Ay11 - rapor[48].Ay11;
        vergiSonrasiKar.Ay12 = rapor[46].Ay12 - rapor[48].Ay12;
        vergiSonrasiKar.Toplam = vergiSonrasiKar.Topla();
        rapor.Add(vergiSonrasiKar);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // Index 50, after-tax profit as a percentage of net sales, with the same zero handling and
        // year-figure rule as the other ratio rows.
        var vergiSonrasiKarlilikOrani = new RaporVerisiGelirTablosu();
        vergiSonrasiKarlilikOrani.VeriTuru = "Vergi Sonrası Net Satış Karı / Net Satış % Karlılık Oranı (Gelir vergisi sonrası)";
        vergiSonrasiKarlilikOrani.ToplamSatiri = true;
        vergiSonrasiKarlilikOrani.BoslukSatiri = false;
        vergiSonrasiKarlilikOrani.VeriOransal = true;
        try { vergiSonrasiKarlilikOrani.Ay01 = 0; vergiSonrasiKarlilikOrani.Ay01 = rapor[49].Ay01 / rapor[8].Ay01 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay02 = 0; vergiSonrasiKarlilikOrani.Ay02 = rapor[49].Ay02 / rapor[8].Ay02 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay03 = 0; vergiSonrasiKarlilikOrani.Ay03 = rapor[49].Ay03 / rapor[8].Ay03 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay04 = 0; vergiSonrasiKarlilikOrani.Ay04 = rapor[49].Ay04 / rapor[8].Ay04 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay05 = 0; vergiSonrasiKarlilikOrani.Ay05 = rapor[49].Ay05 / rapor[8].Ay05 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay06 = 0; vergiSonrasiKarlilikOrani.Ay06 = rapor[49].Ay06 / rapor[8].Ay06 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay07 = 0; vergiSonrasiKarlilikOrani.Ay07 = rapor[49].Ay07 / rapor[8].Ay07 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay08 = 0; vergiSonrasiKarlilikOrani.Ay08 = rapor[49].Ay08 / rapor[8].Ay08 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay09 = 0; vergiSonrasiKarlilikOrani.Ay09 = rapor[49].Ay09 / rapor[8].Ay09 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay10 = 0; vergiSonrasiKarlilikOrani.Ay10 = rapor[49].Ay10 / rapor[8].Ay10 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay11 = 0; vergiSonrasiKarlilikOrani.Ay11 = rapor[49].Ay11 / rapor[8].Ay11 * 100; } catch { }
        try { vergiSonrasiKarlilikOrani.Ay12 = 0; vergiSonrasiKarlilikOrani.Ay12 = rapor[49].Ay12 / rapor[8].Ay12 * 100; } catch { }
        vergiSonrasiKarlilikOrani.Toplam = 0;
        try { vergiSonrasiKarlilikOrani.Toplam = 0; vergiSonrasiKarlilikOrani.Toplam = rapor[49].Toplam / rapor[8].Toplam * 100; } catch { }
        rapor.Add(vergiSonrasiKarlilikOrani);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        // The caller receives all 51 rows in display order, including the blank and header rows.
        return rapor;
    }

    /// <summary>
    /// Writes a value into the month slot numbered by sira (1 = January), and does nothing for any
    /// number outside 1 to 12.
    /// </summary>
    public RaporVerisiGelirTablosu VeriAta(RaporVerisiGelirTablosu verim, int sira, decimal deger)
    {
        // The fixed Ay01 to Ay12 properties have no indexer, so the month number is mapped to a
        // property by hand.
        switch (sira)
        {
            case 1:
                verim.Ay01 = deger;
                break;
            case 2:
                verim.Ay02 = deger;
                break;
            case 3:
                verim.Ay03 = deger;
                break;
            case 4:
                verim.Ay04 = deger;
                break;
            case 5:
                verim.Ay05 = deger;
                break;
            case 6:
                verim.Ay06 = deger;
                break;
            case 7:
                verim.Ay07 = deger;
                break;
            case 8:
                verim.Ay08 = deger;
                break;
            case 9:
                verim.Ay09 = deger;
                break;
            case 10:
                verim.Ay10 = deger;
                break;
            case 11:
                verim.Ay11 = deger;
                break;
            case 12:
                verim.Ay12 = deger;
                break;
        }
        // This returns the same object that was passed in, so the reassignments in Calculate keep
        // the same row.
        return verim;
    }

    /// <summary>
    /// The first three arguments are dereferenced without null checks, so a null filter, journal
    /// sequence or snapshot fails here.
    /// </summary>
    public BudgetIncomeCalculation(
        BudgetIncomeFilter filter,
        IEnumerable<BudgetIncomeJournal> journals,
        IncomeSnapshot snapshot,
        CancellationToken ct = default)
    {
        // Validation runs before anything is stored, so an invalid filter stops construction
        // before any work is done.
        filter.Validate();
        this.filter = filter;
        // The sequence is enumerated exactly once, here, so a lazy or database-backed source is
        // read only at construction and later changes to it are not seen by Calculate.
        this.journals = journals.ToArray();
        this.ct = ct;
        // Stock values are delegated to a separate income-statement calculation over the snapshot,
        // built from this filter's year, categories, warehouses and cost setting, and sharing the
        // same cancellation token.
        stocks = new IncomeStatementCalculation(snapshot, new IncomeStatementFilter(
            filter.Year, filter.Categories, filter.Warehouses, filter.Cost, 1, 0, false,
            new decimal[12]), ct);
    }

    /// <summary>
    /// The message is not shown anywhere; each call only checks whether cancellation has been
    /// requested.
    /// </summary>
    private void Raporyaz(string mesaj)
    {
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Used once with 1 January and twelve times with month-end instants, so its result depends on
    /// the time of day passed in.
    /// </summary>
    private decimal StokDegeriGetir(DateTime date)
    {
        return stocks.StockValue(date);
    }

    /// <summary>
    /// Keeps an entry only if its date lies inside both inclusive bounds, its Amount is positive,
    /// AccountingReportRules.Contains accepts its code for the requested code, and either all
    /// projects are selected or its Project is a number listed in filter.Projects (entries with no
    /// project drop out in that case). Mode 0 yields debit minus credit, 1 credit minus debit, 2
    /// debit only, and any other value credit only. No matches gives 0.
    /// </summary>
    private decimal Sum(DateTime from, DateTime to, string code, int mode) =>
        journals
            .Where(r => r.Date >= from && r.Date <= to && r.Amount > 0
                && AccountingReportRules.Contains(code, r.Code)
                && (filter.AllProjects || (r.Project is int p && filter.Projects.Contains(p))))
            .Sum(r => mode switch
            {
                0 => r.Debit - r.Credit,
                1 => r.Credit - r.Debit,
                2 => r.Debit,
                _ => r.Credit,
            }) ?? 0m;

    /// <summary>
    /// The flag picks the sign convention: true nets debit minus credit (expense and return rows)
    /// and false nets credit minus debit (income rows).
    /// </summary>
    private decimal HesapKumuleGetirMuhasebe(DateTime from, DateTime to, string code, bool debit) =>
        Sum(from, to, code, debit ? 0 : 1);

    /// <summary>
    /// Returns the gross debits only, with credits ignored; used for the purchase row.
    /// </summary>
    private decimal HesapKumuleGetirMuhasebeBorcToplam(DateTime from, DateTime to, string code) =>
        Sum(from, to, code, 2);

    /// <summary>
    /// Returns the gross credits only, with debits ignored; used for sales and purchase returns.
    /// </summary>
    private decimal HesapKumuleGetirMuhasebeAlacakToplam(DateTime from, DateTime to, string code) =>
        Sum(from, to, code, 3);

    /// <summary>
    /// One row of the statement, holding one value per calendar month, a year figure, and three
    /// flags that tell how the row is to be shown.
    /// </summary>
    public class RaporVerisiGelirTablosu
    {
        /// <summary>
        /// Set on every row that Calculate builds. Data rows include their account codes in the
        /// label, and blank rows use an empty string.
        /// </summary>
        public string VeriTuru { get; set; } = default!;
        public decimal Ay01 { get; set; }
        public decimal Ay02 { get; set; }
        public decimal Ay03 { get; set; }
        public decimal Ay04 { get; set; }
        public decimal Ay05 { get; set; }
        public decimal Ay06 { get; set; }
        public decimal Ay07 { get; set; }
        public decimal Ay08 { get; set; }
        public decimal Ay09 { get; set; }
        public decimal Ay10 { get; set; }
        public decimal Ay11 { get; set; }
        public decimal Ay12 { get; set; }
        /// <summary>
        /// Holds whatever Calculate assigns: the month sum for most rows, a point-in-time stock
        /// value for the two stock rows, and a ratio of year totals for the ratio rows.
        /// </summary>
        public decimal Toplam { get; set; }

        /// <summary>
        /// Adds the twelve month values. If the decimal addition overflows, the OverflowException
        /// is caught and 0 is returned, because the result is only assigned after the addition
        /// succeeds.
        /// </summary>
        public decimal Topla()
        {
            decimal toplam = default;
            try
            {
                toplam = Ay01 + Ay02 + Ay03 + Ay04 + Ay05 + Ay06 + Ay07 + Ay08 + Ay09 + Ay10 + Ay11 + Ay12;
            }
            catch { }
            return toplam;
        }

        /// <summary>
        /// Calculate sets this on the opening-stock, closing-stock and three ratio rows.
        /// </summary>
        public bool VeriOransal { get; set; }
        /// <summary>
        /// Calculate sets this on the computed subtotal, profit, ratio and tax rows, on the three
        /// header rows, and on the code-64, code-65/68 and code-7 rows.
        /// </summary>
        public bool ToplamSatiri { get; set; }
        /// <summary>
        /// Calculate sets this on the empty spacer rows and on the three header rows.
        /// </summary>
        public bool BoslukSatiri { get; set; }
    }
}
