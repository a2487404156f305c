using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BrivoVel.Application.IncomeStatement;

/// <summary>
/// Builds the fixed-layout monthly profit-and-loss rows for filter.Year from the journal entries
/// and stock values given at construction.
/// </summary>
public sealed class BudgetIncomeCalculation
{
    private readonly BudgetIncomeFilter filter;
    private readonly BudgetIncomeJournal[] journals;
    private readonly IncomeStatementCalculation stocks;
    private readonly CancellationToken ct;

    /// <summary>
    /// Returns 51 rows in a fixed order: account rows, subtotal rows, blank spacer rows and section
    /// headings. Each call rebuilds every row from scratch.
    /// </summary>
    public List<RaporVerisiGelirTablosu> Calculate()
    {
        var tarih1 = new DateTime(filter.Year, 1, 1).Date;
        var tarih2 = DateTime.Today.Date;
        tarih1 = new DateTime(filter.Year, 1, 1);
        var year = tarih1.Year;

        // Later rows read earlier ones by list position (rapor[2], rapor[8], rapor[16], rapor[46]
        // and so on), blank and heading rows included. Adding, removing or reordering any row
        // before such an index breaks every formula that uses it. Today 8 is Net Satışlar, 10
        // opening stock, 16 gross profit, 27 operating income total, 38 operating expense total,
        // 44 Giderler Toplamı, 46 Net Kar, 48 tax and 49 after-tax profit.
        var rapor = new List<RaporVerisiGelirTablosu>();
        var verim = new RaporVerisiGelirTablosu();
        verim.VeriTuru = "Yurt İçi Satışlar (600)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            // The month window runs from the 1st at 00:00 to the last day at 23:59:59.999, so the
            // inclusive upper bound in Sum covers the whole last day. For February 2024: 1 Feb
            // 00:00 to 29 Feb 23:59:59.999.
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).AddDays(1).AddMilliseconds(-1);
            // Gross credit only. Debits to 600 in the month do not reduce this figure.
            var deger = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "600");
            verim = VeriAta(verim, sira, deger);
        }
        verim.Toplam = verim.Topla();
        rapor.Add(verim);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim2 = new RaporVerisiGelirTablosu();
        verim2.VeriTuru = "Diğer Gelirler(602 - Hizmet,F.Fark)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "602");
            verim2 = VeriAta(verim2, sira, deger);
        }
        verim2.Toplam = verim2.Topla();
        rapor.Add(verim2);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim3 = new RaporVerisiGelirTablosu();
        verim3.VeriTuru = "Brüt Satışlar";
        verim3.ToplamSatiri = true;
        verim3.BoslukSatiri = false;
        // Gross sales = gross credits of 600 + 602 for each month.
        verim3.Ay01 = rapor[0].Ay01 + rapor[1].Ay01;
        verim3.Ay02 = rapor[0].Ay02 + rapor[1].Ay02;
        verim3.Ay03 = rapor[0].Ay03 + rapor[1].Ay03;
        verim3.Ay04 = rapor[0].Ay04 + rapor[1].Ay04;
        verim3.Ay05 = rapor[0].Ay05 + rapor[1].Ay05;
        verim3.Ay06 = rapor[0].Ay06 + rapor[1].Ay06;
        verim3.Ay07 = rapor[0].Ay07 + rapor[1].Ay07;
        verim3.Ay08 = rapor[0].Ay08 + rapor[1].Ay08;
        verim3.Ay09 = rapor[0].Ay09 + rapor[1].Ay09;
        verim3.Ay10 = rapor[0].Ay10 + rapor[1].Ay10;
        verim3.Ay11 = rapor[0].Ay11 + rapor[1].Ay11;
        verim3.Ay12 = rapor[0].Ay12 + rapor[1].Ay12;
        verim3.Toplam = verim3.Topla();
        rapor.Add(verim3);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim4 = new RaporVerisiGelirTablosu();
        // Spacer row: empty label, all amounts zero. It still occupies a list position counted by
        // later indexes.
        verim4.VeriTuru = "";
        verim4.BoslukSatiri = true;
        rapor.Add(verim4);

        var verim5 = new RaporVerisiGelirTablosu();
        verim5.VeriTuru = "Satıştan Gelen İadeler (610)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Net debit, since returns are recorded on the debit side of 610.
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "610", true);
            verim5 = VeriAta(verim5, sira, deger);
        }
        verim5.Toplam = verim5.Topla();
        rapor.Add(verim5);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim6 = new RaporVerisiGelirTablosu();
        verim6.VeriTuru = "Satış İndirimleri (611-İskontolar)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "611", false);
            // Net credit times −1 equals net debit. Example: debit 100, credit 20 gives net credit
            // −80, stored as 80.
            verim6 = VeriAta(verim6, sira, deger * -1);
        }
        verim6.Toplam = verim6.Topla();
        rapor.Add(verim6);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim7 = new RaporVerisiGelirTablosu();
        verim7.VeriTuru = "İndirim İade Toplamı (-)";
        verim7.ToplamSatiri = true;
        verim7.BoslukSatiri = false;
        // Returns (610) plus discounts (611). Both are positive debit-side amounts here, so the
        // row is subtracted as a whole from gross sales.
        verim7.Ay01 = rapor[4].Ay01 + rapor[5].Ay01;
        verim7.Ay02 = rapor[4].Ay02 + rapor[5].Ay02;
        verim7.Ay03 = rapor[4].Ay03 + rapor[5].Ay03;
        verim7.Ay04 = rapor[4].Ay04 + rapor[5].Ay04;
        verim7.Ay05 = rapor[4].Ay05 + rapor[5].Ay05;
        verim7.Ay06 = rapor[4].Ay06 + rapor[5].Ay06;
        verim7.Ay07 = rapor[4].Ay07 + rapor[5].Ay07;
        verim7.Ay08 = rapor[4].Ay08 + rapor[5].Ay08;
        verim7.Ay09 = rapor[4].Ay09 + rapor[5].Ay09;
        verim7.Ay10 = rapor[4].Ay10 + rapor[5].Ay10;
        verim7.Ay11 = rapor[4].Ay11 + rapor[5].Ay11;
        verim7.Ay12 = rapor[4].Ay12 + rapor[5].Ay12;
        verim7.Toplam = verim7.Topla();
        rapor.Add(verim7);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim8 = new RaporVerisiGelirTablosu();
        verim8.VeriTuru = "";
        verim8.BoslukSatiri = true;
        rapor.Add(verim8);

        var verim9 = new RaporVerisiGelirTablosu();
        verim9.VeriTuru = "Net Satışlar";
        verim9.ToplamSatiri = true;
        verim9.BoslukSatiri = false;
        // Net sales = gross sales − returns and discounts. Example: 120,000 − 8,000 = 112,000.
        // Rows 17, 47 and 50 divide by this row.
        verim9.Ay01 = rapor[2].Ay01 - rapor[6].Ay01;
        verim9.Ay02 = rapor[2].Ay02 - rapor[6].Ay02;
        verim9.Ay03 = rapor[2].Ay03 - rapor[6].Ay03;
        verim9.Ay04 = rapor[2].Ay04 - rapor[6].Ay04;
        verim9.Ay05 = rapor[2].Ay05 - rapor[6].Ay05;
        verim9.Ay06 = rapor[2].Ay06 - rapor[6].Ay06;
        verim9.Ay07 = rapor[2].Ay07 - rapor[6].Ay07;
        verim9.Ay08 = rapor[2].Ay08 - rapor[6].Ay08;
        verim9.Ay09 = rapor[2].Ay09 - rapor[6].Ay09;
        verim9.Ay10 = rapor[2].Ay10 - rapor[6].Ay10;
        verim9.Ay11 = rapor[2].Ay11 - rapor[6].Ay11;
        verim9.Ay12 = rapor[2].Ay12 - rapor[6].Ay12;
        verim9.Toplam = verim9.Topla();
        rapor.Add(verim9);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim10 = new RaporVerisiGelirTablosu();
        verim10.VeriTuru = "";
        verim10.BoslukSatiri = true;
        rapor.Add(verim10);

        var verim11 = new RaporVerisiGelirTablosu();
        verim11.VeriTuru = "Dönem Başı Mal Mevcudu";
        for (var sira = 1; sira <= 12; sira++)
        {
            // Only January's opening stock is read directly, at 1 January 00:00. February to
            // December are filled in later by the closing-stock loop.
            if (sira == 1)
            {
                var ilk = new DateTime(year, sira, 1);
                try
                {
                    var deger = StokDegeriGetir(ilk);
                    verim11 = VeriAta(verim11, sira, deger);
                    // Toplam here is the year's opening stock, not a sum of months. Topla is never
                    // called for this row.
                    verim11.Toplam = deger;
                }
                catch (Exception ex)
                {
                    // Wraps only January's opening-stock failure. Later StokDegeriGetir calls let
                    // exceptions pass through unchanged.
                    throw new InvalidOperationException("Stok değeri hesaplanamadı.", ex);
                }
            }
        }
        // Flagged like the ratio rows. Its Toplam is the January opening value set above.
        verim11.VeriOransal = true;
        rapor.Add(verim11);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim12 = new RaporVerisiGelirTablosu();
        verim12.VeriTuru = "Dönem İçi Alınan Emtia(Alım) 150-151-152-153";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Purchases are gross debits of 150–153. Credits to these accounts are counted
            // separately as returns in the next row.
            var deger1 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "150");
            var deger2 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "151");
            var deger3 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "152");
            var deger4 = HesapKumuleGetirMuhasebeBorcToplam(ilk, son, "153");
            verim12 = VeriAta(verim12, sira, deger1 + deger2 + deger3 + deger4);
        }
        verim12.Toplam = verim12.Topla();
        rapor.Add(verim12);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim13 = new RaporVerisiGelirTablosu();
        verim13.VeriTuru = "Dönem İçi İade Edilen Emtia(Alım İade)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Gross credits of 150–153, subtracted as purchase returns in cost of goods sold.
            var deger1 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "150");
            var deger2 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "151");
            var deger3 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "152");
            var deger4 = HesapKumuleGetirMuhasebeAlacakToplam(ilk, son, "153");
            verim13 = VeriAta(verim13, sira, deger1 + deger2 + deger3 + deger4);
        }
        verim13.Toplam = verim13.Topla();
        rapor.Add(verim13);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim14 = new RaporVerisiGelirTablosu();
        verim14.VeriTuru = "Dönem Sonu Mal Mevcudu";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Stock value at the very end of the month, the same instant that closes the month's
            // journal window.
            var deger = StokDegeriGetir(son);
            verim14 = VeriAta(verim14, sira, deger);
            // Each month's closing stock is also written as the next month's opening stock on row
            // 10, so month n+1 opens at exactly month n's close. Row 10 must already be in the
            // list before this loop runs. December's close has no following month and becomes this
            // row's Toplam instead.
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
                    // Toplam for closing stock is the December month-end value, a point-in-time
                    // balance rather than a sum of twelve balances.
                    verim14.Toplam = deger;
                    break;
            }
        }
        verim14.VeriOransal = true;
        rapor.Add(verim14);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim15 = new RaporVerisiGelirTablosu();
        verim15.VeriTuru = "Satılan Malın Maliyeti";
        verim15.ToplamSatiri = true;
        verim15.BoslukSatiri = false;
        // Cost of goods sold = opening stock + purchases − closing stock − purchase returns.
        // Example: 50,000 + 30,000 − 45,000 − 2,000 = 33,000.
        verim15.Ay01 = rapor[10].Ay01 + rapor[11].Ay01 - rapor[13].Ay01 - rapor[12].Ay01;
        verim15.Ay02 = rapor[10].Ay02 + rapor[11].Ay02 - rapor[13].Ay02 - rapor[12].Ay02;
        verim15.Ay03 = rapor[10].Ay03 + rapor[11].Ay03 - rapor[13].Ay03 - rapor[12].Ay03;
        verim15.Ay04 = rapor[10].Ay04 + rapor[11].Ay04 - rapor[13].Ay04 - rapor[12].Ay04;
        verim15.Ay05 = rapor[10].Ay05 + rapor[11].Ay05 - rapor[13].Ay05 - rapor[12].Ay05;
        verim15.Ay06 = rapor[10].Ay06 + rapor[11].Ay06 - rapor[13].Ay06 - rapor[12].Ay06;
        verim15.Ay07 = rapor[10].Ay07 + rapor[11].Ay07 - rapor[13].Ay07 - rapor[12].Ay07;
        verim15.Ay08 = rapor[10].Ay08 + rapor[11].Ay08 - rapor[13].Ay08 - rapor[12].Ay08;
        verim15.Ay09 = rapor[10].Ay09 + rapor[11].Ay09 - rapor[13].Ay09 - rapor[12].Ay09;
        verim15.Ay10 = rapor[10].Ay10 + rapor[11].Ay10 - rapor[13].Ay10 - rapor[12].Ay10;
        verim15.Ay11 = rapor[10].Ay11 + rapor[11].Ay11 - rapor[13].Ay11 - rapor[12].Ay11;
        verim15.Ay12 = rapor[10].Ay12 + rapor[11].Ay12 - rapor[13].Ay12 - rapor[12].Ay12;
        verim15.Toplam = verim15.Topla();
        rapor.Add(verim15);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim16 = new RaporVerisiGelirTablosu();
        verim16.VeriTuru = "";
        verim16.BoslukSatiri = true;
        rapor.Add(verim16);

        var verim17 = new RaporVerisiGelirTablosu();
        verim17.VeriTuru = "Brüt Satış Karı";
        verim17.ToplamSatiri = true;
        verim17.BoslukSatiri = false;
        // Gross profit = net sales − cost of goods sold.
        verim17.Ay01 = rapor[8].Ay01 - rapor[14].Ay01;
        verim17.Ay02 = rapor[8].Ay02 - rapor[14].Ay02;
        verim17.Ay03 = rapor[8].Ay03 - rapor[14].Ay03;
        verim17.Ay04 = rapor[8].Ay04 - rapor[14].Ay04;
        verim17.Ay05 = rapor[8].Ay05 - rapor[14].Ay05;
        verim17.Ay06 = rapor[8].Ay06 - rapor[14].Ay06;
        verim17.Ay07 = rapor[8].Ay07 - rapor[14].Ay07;
        verim17.Ay08 = rapor[8].Ay08 - rapor[14].Ay08;
        verim17.Ay09 = rapor[8].Ay09 - rapor[14].Ay09;
        verim17.Ay10 = rapor[8].Ay10 - rapor[14].Ay10;
        verim17.Ay11 = rapor[8].Ay11 - rapor[14].Ay11;
        verim17.Ay12 = rapor[8].Ay12 - rapor[14].Ay12;
        verim17.Toplam = verim17.Topla();
        rapor.Add(verim17);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim18 = new RaporVerisiGelirTablosu();
        verim18.VeriTuru = "Brüt Satış Karı / Net Satış % Karlılık Oranı";
        verim18.ToplamSatiri = true;
        verim18.BoslukSatiri = false;
        verim18.VeriOransal = true;
        // Decimal division by zero throws. Setting 0 first and swallowing the exception leaves 0
        // for any month with no net sales. Example: gross profit 25,000 / net sales 100,000 × 100
        // = 25.
        try { verim18.Ay01 = 0; verim18.Ay01 = rapor[16].Ay01 / rapor[8].Ay01 * 100; } catch { }
        try { verim18.Ay02 = 0; verim18.Ay02 = rapor[16].Ay02 / rapor[8].Ay02 * 100; } catch { }
        try { verim18.Ay03 = 0; verim18.Ay03 = rapor[16].Ay03 / rapor[8].Ay03 * 100; } catch { }
        try { verim18.Ay04 = 0; verim18.Ay04 = rapor[16].Ay04 / rapor[8].Ay04 * 100; } catch { }
        try { verim18.Ay05 = 0; verim18.Ay05 = rapor[16].Ay05 / rapor[8].Ay05 * 100; } catch { }
        try { verim18.Ay06 = 0; verim18.Ay06 = rapor[16].Ay06 / rapor[8].Ay06 * 100; } catch { }
        try { verim18.Ay07 = 0; verim18.Ay07 = rapor[16].Ay07 / rapor[8].Ay07 * 100; } catch { }
        try { verim18.Ay08 = 0; verim18.Ay08 = rapor[16].Ay08 / rapor[8].Ay08 * 100; } catch { }
        try { verim18.Ay09 = 0; verim18.Ay09 = rapor[16].Ay09 / rapor[8].Ay09 * 100; } catch { }
        try { verim18.Ay10 = 0; verim18.Ay10 = rapor[16].Ay10 / rapor[8].Ay10 * 100; } catch { }
        try { verim18.Ay11 = 0; verim18.Ay11 = rapor[16].Ay11 / rapor[8].Ay11 * 100; } catch { }
        try { verim18.Ay12 = 0; verim18.Ay12 = rapor[16].Ay12 / rapor[8].Ay12 * 100; } catch { }
        // The annual ratio divides the annual totals rather than adding the twelve monthly
        // percentages.
        try { verim18.Toplam = 0; verim18.Toplam = rapor[16].Toplam / rapor[8].Toplam * 100; } catch { }
        rapor.Add(verim18);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim19 = new RaporVerisiGelirTablosu();
        verim19.VeriTuru = "";
        verim19.BoslukSatiri = true;
        rapor.Add(verim19);

        var verim20 = new RaporVerisiGelirTablosu();
        verim20.VeriTuru = "Operasyonel Gelirler";
        // Section heading: flagged both as spacer and as total, carries only the label, with all
        // amounts zero.
        verim20.BoslukSatiri = true;
        verim20.ToplamSatiri = true;
        rapor.Add(verim20);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim21 = new RaporVerisiGelirTablosu();
        verim21.VeriTuru = "Faiz Gelirleri (642)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Income accounts are taken as net credit. A month with more debits than credits shows
            // a negative value.
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "642", false);
            verim21 = VeriAta(verim21, sira, deger);
        }
        verim21.Toplam = verim21.Topla();
        rapor.Add(verim21);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim22 = new RaporVerisiGelirTablosu();
        verim22.VeriTuru = "Komisyon Gelirleri (643)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "643", false);
            verim22 = VeriAta(verim22, sira, deger);
        }
        verim22.Toplam = verim22.Topla();
        rapor.Add(verim22);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim23 = new RaporVerisiGelirTablosu();
        verim23.VeriTuru = "Konusu Kalmayan Karşılıklar (644)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "644", false);
            verim23 = VeriAta(verim23, sira, deger);
        }
        verim23.Toplam = verim23.Topla();
        rapor.Add(verim23);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim24 = new RaporVerisiGelirTablosu();
        verim24.VeriTuru = "Menkul Kıymet Satış Karları (645)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "645", false);
            verim24 = VeriAta(verim24, sira, deger);
        }
        verim24.Toplam = verim24.Topla();
        rapor.Add(verim24);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim25 = new RaporVerisiGelirTablosu();
        verim25.VeriTuru = "Kambiyo Karları (646)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "646", false);
            verim25 = VeriAta(verim25, sira, deger);
        }
        verim25.Toplam = verim25.Topla();
        rapor.Add(verim25);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim26 = new RaporVerisiGelirTablosu();
        verim26.VeriTuru = "Reeskont Faiz Gelirleri (647)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "647", false);
            verim26 = VeriAta(verim26, sira, deger);
        }
        verim26.Toplam = verim26.Topla();
        rapor.Add(verim26);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim27 = new RaporVerisiGelirTablosu();
        verim27.VeriTuru = "Diğer Olağan Gelir ve Karlar (649,679)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger1 = HesapKumuleGetirMuhasebe(ilk, son, "649", false);
            var deger2 = HesapKumuleGetirMuhasebe(ilk, son, "679", false);
            verim27 = VeriAta(verim27, sira, deger1 + deger2);
        }
        verim27.Toplam = verim27.Topla();
        rapor.Add(verim27);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim28 = new RaporVerisiGelirTablosu();
        verim28.ToplamSatiri = true;
        verim28.VeriTuru = "Operasyon Gelirleri Toplamı";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // The total queries code "64" directly instead of adding rows 20–26. It holds whatever
            // AccountingReportRules.Contains matches for "64", so it need not equal the sum of the
            // detail rows above it.
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "64", false);
            verim28 = VeriAta(verim28, sira, deger);
        }
        verim28.Toplam = verim28.Topla();
        rapor.Add(verim28);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim29 = new RaporVerisiGelirTablosu();
        verim29.VeriTuru = "";
        verim29.BoslukSatiri = true;
        rapor.Add(verim29);

        var verim30 = new RaporVerisiGelirTablosu();
        verim30.VeriTuru = "Operasyonel Giderler";
        verim30.BoslukSatiri = true;
        verim30.ToplamSatiri = true;
        rapor.Add(verim30);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim31 = new RaporVerisiGelirTablosu();
        verim31.VeriTuru = "Reeskont Faiz Giderleri (652)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Expense accounts are taken as net debit. A month with more credits than debits shows
            // a negative value.
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "652", true);
            verim31 = VeriAta(verim31, sira, deger);
        }
        verim31.Toplam = verim31.Topla();
        rapor.Add(verim31);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim32 = new RaporVerisiGelirTablosu();
        verim32.VeriTuru = "Komisyon Giderleri (653)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "653", true);
            verim32 = VeriAta(verim32, sira, deger);
        }
        verim32.Toplam = verim32.Topla();
        rapor.Add(verim32);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim33 = new RaporVerisiGelirTablosu();
        verim33.VeriTuru = "Karşılık Giderleri (654)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "654", true);
            verim33 = VeriAta(verim33, sira, deger);
        }
        verim33.Toplam = verim33.Topla();
        rapor.Add(verim33);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim34 = new RaporVerisiGelirTablosu();
        verim34.VeriTuru = "Menkul Kıymet Satış Zararları (655)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "655", true);
            verim34 = VeriAta(verim34, sira, deger);
        }
        verim34.Toplam = verim34.Topla();
        rapor.Add(verim34);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim35 = new RaporVerisiGelirTablosu();
        verim35.VeriTuru = "Kambiyo Zararları (656)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "656", true);
            verim35 = VeriAta(verim35, sira, deger);
        }
        verim35.Toplam = verim35.Topla();
        rapor.Add(verim35);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim36 = new RaporVerisiGelirTablosu();
        verim36.VeriTuru = "Reeskont Faiz Giderleri (657)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "657", true);
            verim36 = VeriAta(verim36, sira, deger);
        }
        verim36.Toplam = verim36.Topla();
        rapor.Add(verim36);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim37 = new RaporVerisiGelirTablosu();
        verim37.VeriTuru = "Diğer Gider Ve Zararlar (659)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "659", true);
            verim37 = VeriAta(verim37, sira, deger);
        }
        verim37.Toplam = verim37.Topla();
        rapor.Add(verim37);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim38 = new RaporVerisiGelirTablosu();
        verim38.VeriTuru = "Diğer Olağan Dışı Gider ve Zarar (689)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "689", true);
            verim38 = VeriAta(verim38, sira, deger);
        }
        verim38.Toplam = verim38.Topla();
        rapor.Add(verim38);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim39 = new RaporVerisiGelirTablosu();
        verim39.ToplamSatiri = true;
        verim39.VeriTuru = "Operasyon Giderleri Toplamı";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Like the income total, this queries "65" and "68" directly, independent of the
            // detail rows 30–37.
            var deger1 = HesapKumuleGetirMuhasebe(ilk, son, "65", true);
            var deger2 = HesapKumuleGetirMuhasebe(ilk, son, "68", true);
            verim39 = VeriAta(verim39, sira, deger1 + deger2);
        }
        verim39.Toplam = verim39.Topla();
        rapor.Add(verim39);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim40 = new RaporVerisiGelirTablosu();
        verim40.VeriTuru = "";
        verim40.BoslukSatiri = true;
        rapor.Add(verim40);

        var verim41 = new RaporVerisiGelirTablosu();
        verim41.VeriTuru = "Genel Giderler";
        verim41.BoslukSatiri = true;
        verim41.ToplamSatiri = true;
        rapor.Add(verim41);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim42 = new RaporVerisiGelirTablosu();
        verim42.VeriTuru = "Pazarlama Satış Dağıtım Giderleri (760)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "760", true);
            verim42 = VeriAta(verim42, sira, deger);
        }
        verim42.Toplam = verim42.Topla();
        rapor.Add(verim42);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim43 = new RaporVerisiGelirTablosu();
        verim43.VeriTuru = "Genel Yönetim Giderleri (770)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "770", true);
            verim43 = VeriAta(verim43, sira, deger);
        }
        verim43.Toplam = verim43.Topla();
        rapor.Add(verim43);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim44 = new RaporVerisiGelirTablosu();
        verim44.VeriTuru = "Finansman Giderleri (780)";
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "780", true);
            verim44 = VeriAta(verim44, sira, deger);
        }
        verim44.Toplam = verim44.Topla();
        rapor.Add(verim44);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim45 = new RaporVerisiGelirTablosu();
        verim45.VeriTuru = "Giderler Toplamı";
        verim45.ToplamSatiri = true;
        for (var sira = 1; sira <= 12; sira++)
        {
            var ilk = new DateTime(year, sira, 1);
            var son = new DateTime(year, sira, DateTime.DaysInMonth(year, sira)).Date.AddDays(1).AddMilliseconds(-1);
            // Queries code "7" as one figure, independent of rows 41–43.
            var deger = HesapKumuleGetirMuhasebe(ilk, son, "7", true);
            verim45 = VeriAta(verim45, sira, deger);
        }
        verim45.Toplam = verim45.Topla();
        rapor.Add(verim45);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim46 = new RaporVerisiGelirTablosu();
        verim46.VeriTuru = "";
        verim46.BoslukSatiri = true;
        rapor.Add(verim46);

        var verim47 = new RaporVerisiGelirTablosu();
        verim47.VeriTuru = "Net Kar";
        verim47.ToplamSatiri = true;
        verim47.BoslukSatiri = false;
        // Net profit = gross profit (16) − all class-7 expenses (44) − accounts 65 and 68 (38) +
        // accounts 64 (27). Example: 40,000 − 15,000 − 3,000 + 2,000 = 24,000.
        verim47.Ay01 = rapor[16].Ay01 - rapor[44].Ay01 - rapor[38].Ay01 + rapor[27].Ay01;
        verim47.Ay02 = rapor[16].Ay02 - rapor[44].Ay02 - rapor[38].Ay02 + rapor[27].Ay02;
        verim47.Ay03 = rapor[16].Ay03 - rapor[44].Ay03 - rapor[38].Ay03 + rapor[27].Ay03;
        verim47.Ay04 = rapor[16].Ay04 - rapor[44].Ay04 - rapor[38].Ay04 + rapor[27].Ay04;
        verim47.Ay05 = rapor[16].Ay05 - rapor[44].Ay05 - rapor[38].Ay05 + rapor[27].Ay05;
        verim47.Ay06 = rapor[16].Ay06 - rapor[44].Ay06 - rapor[38].Ay06 + rapor[27].Ay06;
        verim47.Ay07 = rapor[16].Ay07 - rapor[44].Ay07 - rapor[38].Ay07 + rapor[27].Ay07;
        verim47.Ay08 = rapor[16].Ay08 - rapor[44].Ay08 - rapor[38].Ay08 + rapor[27].Ay08;
        verim47.Ay09 = rapor[16].Ay09 - rapor[44].Ay09 - rapor[38].Ay09 + rapor[27].Ay09;
        verim47.Ay10 = rapor[16].Ay10 - rapor[44].Ay10 - rapor[38].Ay10 + rapor[27].Ay10;
        verim47.Ay11 = rapor[16].Ay11 - rapor[44].Ay11 - rapor[38].Ay11 + rapor[27].Ay11;
        verim47.Ay12 = rapor[16].Ay12 - rapor[44].Ay12 - rapor[38].Ay12 + rapor[27].Ay12;
        verim47.Toplam = verim47.Topla();
        rapor.Add(verim47);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim48 = new RaporVerisiGelirTablosu();
        verim48.VeriTuru = "Net Satış Karı / Net Satış % Karlılık Oranı";
        verim48.ToplamSatiri = true;
        verim48.BoslukSatiri = false;
        verim48.VeriOransal = true;
        try { verim48.Ay01 = 0; verim48.Ay01 = rapor[46].Ay01 / rapor[8].Ay01 * 100; } catch { }
        try { verim48.Ay02 = 0; verim48.Ay02 = rapor[46].Ay02 / rapor[8].Ay02 * 100; } catch { }
        try { verim48.Ay03 = 0; verim48.Ay03 = rapor[46].Ay03 / rapor[8].Ay03 * 100; } catch { }
        try { verim48.Ay04 = 0; verim48.Ay04 = rapor[46].Ay04 / rapor[8].Ay04 * 100; } catch { }
        try { verim48.Ay05 = 0; verim48.Ay05 = rapor[46].Ay05 / rapor[8].Ay05 * 100; } catch { }
        try { verim48.Ay06 = 0; verim48.Ay06 = rapor[46].Ay06 / rapor[8].Ay06 * 100; } catch { }
        try { verim48.Ay07 = 0; verim48.Ay07 = rapor[46].Ay07 / rapor[8].Ay07 * 100; } catch { }
        try { verim48.Ay08 = 0; verim48.Ay08 = rapor[46].Ay08 / rapor[8].Ay08 * 100; } catch { }
        try { verim48.Ay09 = 0; verim48.Ay09 = rapor[46].Ay09 / rapor[8].Ay09 * 100; } catch { }
        try { verim48.Ay10 = 0; verim48.Ay10 = rapor[46].Ay10 / rapor[8].Ay10 * 100; } catch { }
        try { verim48.Ay11 = 0; verim48.Ay11 = rapor[46].Ay11 / rapor[8].Ay11 * 100; } catch { }
        try { verim48.Ay12 = 0; verim48.Ay12 = rapor[46].Ay12 / rapor[8].Ay12 * 100; } catch { }
        try { verim48.Toplam = 0; verim48.Toplam = rapor[46].Toplam / rapor[8].Toplam * 100; } catch { }
        rapor.Add(verim48);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim49 = new RaporVerisiGelirTablosu();
        verim49.VeriTuru = "Gelir Vergisi % 25";
        verim49.ToplamSatiri = true;
        verim49.BoslukSatiri = false;
        // Dividing before multiplying is exact enough in decimal. A loss gives a negative tax.
        // Examples: 24,000 → 6,000, and −4,000 → −1,000.
        verim49.Ay01 = rapor[46].Ay01 / 100 * 25;
        verim49.Ay02 = rapor[46].Ay02 / 100 * 25;
        verim49.Ay03 = rapor[46].Ay03 / 100 * 25;
        verim49.Ay04 = rapor[46].Ay04 / 100 * 25;
        verim49.Ay05 = rapor[46].Ay05 / 100 * 25;
        verim49.Ay06 = rapor[46].Ay06 / 100 * 25;
        verim49.Ay07 = rapor[46].Ay07 / 100 * 25;
        verim49.Ay08 = rapor[46].Ay08 / 100 * 25;
        verim49.Ay09 = rapor[46].Ay09 / 100 * 25;
        verim49.Ay10 = rapor[46].Ay10 / 100 * 25;
        verim49.Ay11 = rapor[46].Ay11 / 100 * 25;
        verim49.Ay12 = rapor[46].Ay12 / 100 * 25;
        // Summing the monthly taxes gives 25% of the annual net profit, since each month uses the
        // same rate.
        verim49.Toplam = verim49.Topla();
        rapor.Add(verim49);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim50 = new RaporVerisiGelirTablosu();
        verim50.VeriTuru = "Gelir Vergisinden Sonraki Kar";
        verim50.ToplamSatiri = true;
        verim50.BoslukSatiri = false;
        // After-tax profit = net profit − tax. Example: 24,000 − 6,000 = 18,000.
        verim50.Ay01 = rapor[46].Ay01 - rapor[48].Ay01;
        verim50.Ay02 = rapor[46].Ay02 - rapor[48].Ay02;
        verim50.Ay03 = rapor[46].Ay03 - rapor[48].Ay03;
        verim50.Ay04 = rapor[46].Ay04 - rapor[48].Ay04;
        verim50.Ay05 = rapor[46].Ay05 - rapor[48].Ay05;
        verim50.Ay06 = rapor[46].Ay06 - rapor[48].Ay06;
        verim50.Ay07 = rapor[46].Ay07 - rapor[48].Ay07;
        verim50.Ay08 = rapor[46].Ay08 - rapor[48].Ay08;
        verim50.Ay09 = rapor[46].Ay09 - rapor[48].Ay09;
        verim50.Ay10 = rapor[46].Ay10 - rapor[48].Ay10;
        verim50.Ay11 = rapor[46].Ay11 - rapor[48].Ay11;
        verim50.Ay12 = rapor[46].Ay12 - rapor[48].Ay12;
        verim50.Toplam = verim50.Topla();
        rapor.Add(verim50);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        var verim51 = new RaporVerisiGelirTablosu();
        verim51.VeriTuru = "Vergi Sonrası Net Satış Karı / Net Satış % Karlılık Oranı (Gelir vergisi sonrası)";
        verim51.ToplamSatiri = true;
        verim51.BoslukSatiri = false;
        verim51.VeriOransal = true;
        try { verim51.Ay01 = 0; verim51.Ay01 = rapor[49].Ay01 / rapor[8].Ay01 * 100; } catch { }
        try { verim51.Ay02 = 0; verim51.Ay02 = rapor[49].Ay02 / rapor[8].Ay02 * 100; } catch { }
        try { verim51.Ay03 = 0; verim51.Ay03 = rapor[49].Ay03 / rapor[8].Ay03 * 100; } catch { }
        try { verim51.Ay04 = 0; verim51.Ay04 = rapor[49].Ay04 / rapor[8].Ay04 * 100; } catch { }
        try { verim51.Ay05 = 0; verim51.Ay05 = rapor[49].Ay05 / rapor[8].Ay05 * 100; } catch { }
        try { verim51.Ay06 = 0; verim51.Ay06 = rapor[49].Ay06 / rapor[8].Ay06 * 100; } catch { }
        try { verim51.Ay07 = 0; verim51.Ay07 = rapor[49].Ay07 / rapor[8].Ay07 * 100; } catch { }
        try { verim51.Ay08 = 0; verim51.Ay08 = rapor[49].Ay08 / rapor[8].Ay08 * 100; } catch { }
        try { verim51.Ay09 = 0; verim51.Ay09 = rapor[49].Ay09 / rapor[8].Ay09 * 100; } catch { }
        try { verim51.Ay10 = 0; verim51.Ay10 = rapor[49].Ay10 / rapor[8].Ay10 * 100; } catch { }
        try { verim51.Ay11 = 0; verim51.Ay11 = rapor[49].Ay11 / rapor[8].Ay11 * 100; } catch { }
        try { verim51.Ay12 = 0; verim51.Ay12 = rapor[49].Ay12 / rapor[8].Ay12 * 100; } catch { }
        verim51.Toplam = 0;
        // The annual after-tax ratio divides the totals, leaving 0 when annual net sales are zero.
        try { verim51.Toplam = 0; verim51.Toplam = rapor[49].Toplam / rapor[8].Toplam * 100; } catch { }
        rapor.Add(verim51);
        Raporyaz(rapor[^1].VeriTuru + " Hazirlandı.");

        return rapor;
    }

    /// <summary>
    /// Mutates and returns the same instance. A sira outside 1–12 leaves the row unchanged.
    /// </summary>
    public RaporVerisiGelirTablosu VeriAta(RaporVerisiGelirTablosu verim, int sira, decimal deger)
    {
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
        return verim;
    }

    public BudgetIncomeCalculation(
        BudgetIncomeFilter filter,
        IEnumerable<BudgetIncomeJournal> journals,
        IncomeSnapshot snapshot,
        CancellationToken ct = default)
    {
        // Validate runs before any field is set, so a rejected filter never reaches the stock
        // calculation.
        filter.Validate();
        this.filter = filter;
        // Copying to an array means a lazy source is run once, not once per account, month and
        // row.
        this.journals = journals.ToArray();
        this.ct = ct;
        // Stock values come from a separate IncomeStatementCalculation built over the same year,
        // categories, warehouses and cost setting, sharing this cancellation token.
        stocks = new IncomeStatementCalculation(snapshot, new IncomeStatementFilter(
            filter.Year, filter.Categories, filter.Warehouses, filter.Cost, 1, 0, false,
            new decimal[12]), ct);
    }

    /// <summary>
    /// Only checks the token. Every finished row is a point where cancellation throws
    /// OperationCanceledException, and no partial list is returned.
    /// </summary>
    private void Raporyaz(string mesaj)
    {
        ct.ThrowIfCancellationRequested();
    }

    private decimal StokDegeriGetir(DateTime date)
    {
        return stocks.StockValue(date);
    }

    /// <summary>
    /// One pass over all journals per call. It keeps only entries dated inside [from, to]
    /// inclusive, with Amount above zero, whose Code AccountingReportRules.Contains accepts for the
    /// given code. Entries with a null Project count only when AllProjects is set. Mode 0 gives
    /// debit minus credit, 1 credit minus debit, 2 gross debit, 3 gross credit. Sum skips null
    /// results, and no matching entries gives 0.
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

    private decimal HesapKumuleGetirMuhasebe(DateTime from, DateTime to, string code, bool debit) =>
        Sum(from, to, code, debit ? 0 : 1);

    private decimal HesapKumuleGetirMuhasebeBorcToplam(DateTime from, DateTime to, string code) =>
        Sum(from, to, code, 2);

    private decimal HesapKumuleGetirMuhasebeAlacakToplam(DateTime from, DateTime to, string code) =>
        Sum(from, to, code, 3);

    /// <summary>
    /// One line of the report. Ay01 to Ay12 are January to December. Toplam is normally Topla(),
    /// except for stock rows (opening or closing balance) and ratio rows (ratio of totals).
    /// </summary>
    public class RaporVerisiGelirTablosu
    {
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
        public decimal Toplam { get; set; }

        public decimal Topla()
        {
            decimal verim = default;
            // Decimal addition throws OverflowException past its range. The catch turns that into
            // a total of 0 instead of failing the report.
            try
            {
                verim = Ay01 + Ay02 + Ay03 + Ay04 + Ay05 + Ay06 + Ay07 + Ay08 + Ay09 + Ay10 + Ay11 + Ay12;
            }
            catch { }
            return verim;
        }

        public bool VeriOransal { get; set; }
        public bool ToplamSatiri { get; set; }
        public bool BoslukSatiri { get; set; }
    }
}
