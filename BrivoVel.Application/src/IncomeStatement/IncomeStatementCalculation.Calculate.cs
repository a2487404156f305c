/*
 * Builds a one-year income statement as a flat list of rows. Each row holds twelve month values
 * and a total, covering sales, returns and discounts, cost of goods from stock snapshots and
 * purchases, operating and investment expenses, profit, a fixed-rate income tax and profit ratios.
 * Source amounts come from fetch methods of the same partial class, called once per month over a
 * first-instant-to-last-millisecond range of filter.Year. Subtotal, profit and ratio rows are
 * computed from rows already in the list, read by fixed position. List order is therefore the
 * contract: inserting, removing or reordering any row, blank spacers included, shifts every later
 * index that derived rows rely on.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Application.IncomeStatement;

public sealed partial class IncomeStatementCalculation
{
    /// <summary>
    /// Works top to bottom in one pass. Each source row is filled month by month from a fetch call,
    /// and each derived row is then computed from earlier rows by index. Besides reading filter,
    /// the method writes only locals and the rows it creates, so every call builds a new list. An
    /// exception thrown by a fetch leaves this method before the list is returned, so callers get
    /// either the whole table or nothing.
    /// </summary>
    public List<RaporVerisiGelirTablosu> Calculate()
    {
        DateTime tarihIlk = new DateTime(filter.Year, 1, 1);
        DateTime tarihSon = DateTime.Today;
        // yil ends up equal to filter.Year. A year outside the 1 to 9999 range makes the DateTime
        // constructor throw ArgumentOutOfRangeException before any fetch runs.
        int yil = (new DateTime(filter.Year, 1, 1)).Year;
        // Final layout by index: 0 domestic sales, 1 other income, 2 gross sales, 4 sales returns,
        // 5 discounts, 6 returns plus discounts, 8 net sales, 10 opening stock, 11 purchases, 12
        // purchase returns, 13 closing stock, 14 cost of goods sold, 16 gross profit, 17 its
        // ratio, 19 opex header, 20 to 28 opex categories, 29 opex total, 31 capex header, 32
        // capex total, 34 all expenses, 36 net profit, 37 net profit without capex, 38 and 39
        // their ratios, 40 tax, 41 after-tax profit, 42 its ratio. Indices 3, 7, 9, 15, 18, 30, 33
        // and 35 are blank spacers.
        List<RaporVerisiGelirTablosu> raporVerisiGelirTablo = new List<RaporVerisiGelirTablosu>();

        #region YURTİÇİ SATIŞ

        //Yurt İçi Satışlar
        RaporVerisiGelirTablosu raporVerisiRow = new RaporVerisiGelirTablosu();
        // The label is what Raporyaz reports once the row is added. Later steps find rows by list
        // index, not by label, so renaming a label changes no arithmetic.
        raporVerisiRow.VeriTuru = "Yurt İçi Satışlar";
        //Aylık satış tutarını bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            // Each month range starts at midnight of day 1 of that month in yil.
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            // DaysInMonth supplies 28 or 29 for month 2 and 30 or 31 otherwise. Adding one day
            // then lands on midnight of the next month's first day, which for month 12 is the
            // first day of the following year. For year 9999 that December step passes
            // DateTime.MaxValue and throws.
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).AddDays(1);
            // Stepping back one millisecond puts the end at 23:59:59.999 of the last day. An
            // inclusive end bound then takes in the whole last day but not the next month's
            // midnight. Example: month 4 has 30 days, so the end is the 30th at 23:59:59.999.
            sonTarih = sonTarih.AddMilliseconds(-1);
            // Twelve calls, one per month, each with that month's bounds. The amount returned is
            // stored through VeriAta, whose result replaces the local row reference.
            decimal tutar = SatisGetirBrut(ilkTarih, sonTarih);
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow = VeriAta(raporVerisiRow, ay, tutar);
        }
        // Topla runs after the loop, so it sees all twelve final month values.
        raporVerisiRow.Toplam = raporVerisiRow.Topla();

        // This row becomes index 0, which Brüt Satışlar reads as the first of its two addends.
        raporVerisiGelirTablo.Add(raporVerisiRow);
        // The message is the label of the row just added, followed by " Hazirlandı.". Count - 1
        // points at the same object as the local variable.
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion YURTİÇİ SATIŞ



        #region DİĞER HİZMET TESLİMLERİ

        //Diğer Gelirler
        RaporVerisiGelirTablosu raporVerisiRow_DigerGelirler = new RaporVerisiGelirTablosu();
        // Becomes index 1, the second addend of Brüt Satışlar.
        raporVerisiRow_DigerGelirler.VeriTuru = "Diğer Gelirler(Hizmet,F.Fark)";
        //Aylık satış tutarını bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            // The .Date call changes nothing here because the constructed value is already
            // midnight, so these bounds match the domestic sales row exactly.
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // HizmetFarkGetirBrut gets the same month bounds as the other monthly fetches.
            decimal tutar = HizmetFarkGetirBrut(ilkTarih, sonTarih);
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_DigerGelirler = VeriAta(raporVerisiRow_DigerGelirler, ay, tutar);
        }
        // Total is taken only after every month is assigned.
        raporVerisiRow_DigerGelirler.Toplam = raporVerisiRow_DigerGelirler.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_DigerGelirler);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion DİĞER HİZMET TESLİMLERİ



        #region BRÜT ŞATIŞLAR

        //Brüt Satışlar
        RaporVerisiGelirTablosu raporVerisiRow_BrutSatislar = new RaporVerisiGelirTablosu();
        // Becomes index 2. It is a pure subtotal: no fetch, only month-by-month addition of
        // indices 0 and 1.
        raporVerisiRow_BrutSatislar.VeriTuru = "Brüt Satışlar";
        raporVerisiRow_BrutSatislar.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_BrutSatislar.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        // Example: domestic sales of 80000 and other income of 5000 in month 1 give 85000. This
        // depends on exactly those two rows sitting at 0 and 1 when this line runs.
        raporVerisiRow_BrutSatislar.Ay01 = (raporVerisiGelirTablo[0].Ay01 + raporVerisiGelirTablo[1].Ay01);
        raporVerisiRow_BrutSatislar.Ay02 = (raporVerisiGelirTablo[0].Ay02 + raporVerisiGelirTablo[1].Ay02);
        raporVerisiRow_BrutSatislar.Ay03 = (raporVerisiGelirTablo[0].Ay03 + raporVerisiGelirTablo[1].Ay03);
        raporVerisiRow_BrutSatislar.Ay04 = (raporVerisiGelirTablo[0].Ay04 + raporVerisiGelirTablo[1].Ay04);
        raporVerisiRow_BrutSatislar.Ay05 = (raporVerisiGelirTablo[0].Ay05 + raporVerisiGelirTablo[1].Ay05);
        raporVerisiRow_BrutSatislar.Ay06 = (raporVerisiGelirTablo[0].Ay06 + raporVerisiGelirTablo[1].Ay06);
        raporVerisiRow_BrutSatislar.Ay07 = (raporVerisiGelirTablo[0].Ay07 + raporVerisiGelirTablo[1].Ay07);
        raporVerisiRow_BrutSatislar.Ay08 = (raporVerisiGelirTablo[0].Ay08 + raporVerisiGelirTablo[1].Ay08);
        raporVerisiRow_BrutSatislar.Ay09 = (raporVerisiGelirTablo[0].Ay09 + raporVerisiGelirTablo[1].Ay09);
        raporVerisiRow_BrutSatislar.Ay10 = (raporVerisiGelirTablo[0].Ay10 + raporVerisiGelirTablo[1].Ay10);
        raporVerisiRow_BrutSatislar.Ay11 = (raporVerisiGelirTablo[0].Ay11 + raporVerisiGelirTablo[1].Ay11);
        raporVerisiRow_BrutSatislar.Ay12 = (raporVerisiGelirTablo[0].Ay12 + raporVerisiGelirTablo[1].Ay12);

        // The total comes from the twelve sums just computed, not from adding the two source rows'
        // Toplam fields.
        raporVerisiRow_BrutSatislar.Toplam = raporVerisiRow_BrutSatislar.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_BrutSatislar);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion BRÜT ŞATIŞLAR



        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir1 = new RaporVerisiGelirTablosu();
        // Spacer at index 3. It has an empty label, BoslukSatiri set, month values left at their
        // defaults and no Raporyaz message. It still occupies a slot that every later index
        // counts.
        raporVerisiRow_BosSatir1.VeriTuru = "";
        raporVerisiRow_BosSatir1.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir1);

        #region SATIŞ İADELERİ

        //Satıştan Gelen İadeler
        RaporVerisiGelirTablosu raporVerisiRow_SatisIade = new RaporVerisiGelirTablosu();
        // Becomes index 4, the first addend of İndirim İade Toplamı.
        raporVerisiRow_SatisIade.VeriTuru = "Satıştan Gelen İadeler";
        //Aylık satış tutarını bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // SatisGetirIade returns each month's return amount for the same bounds used by the
            // sales rows.
            decimal tutar = SatisGetirIade(ilkTarih, sonTarih);
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_SatisIade = VeriAta(raporVerisiRow_SatisIade, ay, tutar);
        }
        raporVerisiRow_SatisIade.Toplam = raporVerisiRow_SatisIade.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_SatisIade);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion SATIŞ İADELERİ



        //Satış İskonto
        RaporVerisiGelirTablosu raporVerisiRow_SatisIsk = new RaporVerisiGelirTablosu();
        // Becomes index 5, the second addend of İndirim İade Toplamı.
        raporVerisiRow_SatisIsk.VeriTuru = "Satış İndirimleri (İskontolar)";
        //Aylık satış tutarını bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // SatisGetirIsk supplies each month's discount amount.
            decimal tutar = SatisGetirIsk(ilkTarih, sonTarih);
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_SatisIsk = VeriAta(raporVerisiRow_SatisIsk, ay, tutar);
        }
        raporVerisiRow_SatisIsk.Toplam = raporVerisiRow_SatisIsk.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_SatisIsk);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //İndirim İade Toplamı
        RaporVerisiGelirTablosu raporVerisiRow_indirimiadetoplamı = new RaporVerisiGelirTablosu();
        // Becomes index 6. The "(-)" in the label only tells the reader it is deducted; the
        // deduction itself happens in Net Satışlar.
        raporVerisiRow_indirimiadetoplamı.VeriTuru = "İndirim İade Toplamı (-)";
        raporVerisiRow_indirimiadetoplamı.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_indirimiadetoplamı.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        // Amounts are added as fetched. Example: returns of 3000 and discounts of 2000 give 5000.
        // Net Satışlar subtracts this row, so returns and discounts reduce sales only when the
        // fetchers return them as positive amounts.
        raporVerisiRow_indirimiadetoplamı.Ay01 = (raporVerisiGelirTablo[4].Ay01 + raporVerisiGelirTablo[5].Ay01);
        raporVerisiRow_indirimiadetoplamı.Ay02 = (raporVerisiGelirTablo[4].Ay02 + raporVerisiGelirTablo[5].Ay02);
        raporVerisiRow_indirimiadetoplamı.Ay03 = (raporVerisiGelirTablo[4].Ay03 + raporVerisiGelirTablo[5].Ay03);
        raporVerisiRow_indirimiadetoplamı.Ay04 = (raporVerisiGelirTablo[4].Ay04 + raporVerisiGelirTablo[5].Ay04);
        raporVerisiRow_indirimiadetoplamı.Ay05 = (raporVerisiGelirTablo[4].Ay05 + raporVerisiGelirTablo[5].Ay05);
        raporVerisiRow_indirimiadetoplamı.Ay06 = (raporVerisiGelirTablo[4].Ay06 + raporVerisiGelirTablo[5].Ay06);
        raporVerisiRow_indirimiadetoplamı.Ay07 = (raporVerisiGelirTablo[4].Ay07 + raporVerisiGelirTablo[5].Ay07);
        raporVerisiRow_indirimiadetoplamı.Ay08 = (raporVerisiGelirTablo[4].Ay08 + raporVerisiGelirTablo[5].Ay08);
        raporVerisiRow_indirimiadetoplamı.Ay09 = (raporVerisiGelirTablo[4].Ay09 + raporVerisiGelirTablo[5].Ay09);
        raporVerisiRow_indirimiadetoplamı.Ay10 = (raporVerisiGelirTablo[4].Ay10 + raporVerisiGelirTablo[5].Ay10);
        raporVerisiRow_indirimiadetoplamı.Ay11 = (raporVerisiGelirTablo[4].Ay11 + raporVerisiGelirTablo[5].Ay11);
        raporVerisiRow_indirimiadetoplamı.Ay12 = (raporVerisiGelirTablo[4].Ay12 + raporVerisiGelirTablo[5].Ay12);

        // Total of the twelve combined monthly values.
        raporVerisiRow_indirimiadetoplamı.Toplam = raporVerisiRow_indirimiadetoplamı.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_indirimiadetoplamı);

        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir2 = new RaporVerisiGelirTablosu();
        // Spacer at index 7.
        raporVerisiRow_BosSatir2.VeriTuru = "";
        raporVerisiRow_BosSatir2.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir2);

        //Net Satışlar
        RaporVerisiGelirTablosu raporVerisiRow_NetSatislar = new RaporVerisiGelirTablosu();
        // Becomes index 8. Besides being a subtotal, it is the denominator of all four percentage
        // rows further down.
        raporVerisiRow_NetSatislar.VeriTuru = "Net Satışlar";
        raporVerisiRow_NetSatislar.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetSatislar.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        // Gross sales at index 2 minus returns and discounts at index 6. Example: 85000 - 5000 =
        // 80000 in month 1.
        raporVerisiRow_NetSatislar.Ay01 = (raporVerisiGelirTablo[2].Ay01 - raporVerisiGelirTablo[6].Ay01);
        raporVerisiRow_NetSatislar.Ay02 = (raporVerisiGelirTablo[2].Ay02 - raporVerisiGelirTablo[6].Ay02);
        raporVerisiRow_NetSatislar.Ay03 = (raporVerisiGelirTablo[2].Ay03 - raporVerisiGelirTablo[6].Ay03);
        raporVerisiRow_NetSatislar.Ay04 = (raporVerisiGelirTablo[2].Ay04 - raporVerisiGelirTablo[6].Ay04);
        raporVerisiRow_NetSatislar.Ay05 = (raporVerisiGelirTablo[2].Ay05 - raporVerisiGelirTablo[6].Ay05);
        raporVerisiRow_NetSatislar.Ay06 = (raporVerisiGelirTablo[2].Ay06 - raporVerisiGelirTablo[6].Ay06);
        raporVerisiRow_NetSatislar.Ay07 = (raporVerisiGelirTablo[2].Ay07 - raporVerisiGelirTablo[6].Ay07);
        raporVerisiRow_NetSatislar.Ay08 = (raporVerisiGelirTablo[2].Ay08 - raporVerisiGelirTablo[6].Ay08);
        raporVerisiRow_NetSatislar.Ay09 = (raporVerisiGelirTablo[2].Ay09 - raporVerisiGelirTablo[6].Ay09);
        raporVerisiRow_NetSatislar.Ay10 = (raporVerisiGelirTablo[2].Ay10 - raporVerisiGelirTablo[6].Ay10);
        raporVerisiRow_NetSatislar.Ay11 = (raporVerisiGelirTablo[2].Ay11 - raporVerisiGelirTablo[6].Ay11);
        raporVerisiRow_NetSatislar.Ay12 = (raporVerisiGelirTablo[2].Ay12 - raporVerisiGelirTablo[6].Ay12);

        // Total from the twelve monthly net figures.
        raporVerisiRow_NetSatislar.Toplam = raporVerisiRow_NetSatislar.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_NetSatislar);

        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir3 = new RaporVerisiGelirTablosu();
        // Spacer at index 9.
        raporVerisiRow_BosSatir3.VeriTuru = "";
        raporVerisiRow_BosSatir3.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir3);



        #region TEK DÜZEN MUHASEBE STOK AÇILIŞ-KAPANIŞ

        //Dönem Başı Mal Mevcudu
        RaporVerisiGelirTablosu raporVerisiRow_DonemBasiMalMevcudu = new RaporVerisiGelirTablosu();
        // Becomes index 10, the opening stock row. Only month 1 is fetched here; months 2 to 12
        // are filled later by the closing-stock loop.
        raporVerisiRow_DonemBasiMalMevcudu.VeriTuru = "Dönem Başı Mal Mevcudu";
        //Aylık .... tutarını bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            // The loop runs twelve times but does work only when ay is 1. The other months stay at
            // their default until each month's closing value is copied forward.
            if (ay == 1)
            {
                DateTime ilkTarih = new DateTime(yil, ay, 1);
                // StokDegeriGetir receives midnight of the first day of yil, giving the stock
                // value at the start of the year.
                decimal tutar = StokDegeriGetir(ilkTarih);
                //Gelen değeri satır üzerindeki gelgili değere ata
                raporVerisiRow_DonemBasiMalMevcudu = VeriAta(raporVerisiRow_DonemBasiMalMevcudu, ay, tutar);
                // The total is set to the opening balance itself instead of calling Topla. A stock
                // level is a balance at a point in time, so adding the twelve monthly openings
                // would count the same stock several times.
                raporVerisiRow_DonemBasiMalMevcudu.Toplam = tutar;
            }
        }
        // The same flag is set on the closing stock row and on the four ratio rows, all of which
        // have a Toplam that is not a sum of months.
        raporVerisiRow_DonemBasiMalMevcudu.VeriOransal = true; // Bu satır için deger ay deger doluluk oranını belirtiyor
        // This row must land at index 10. The closing-stock loop writes into it through
        // raporVerisiGelirTablo[10], so it has to be added before that loop and stay at that
        // position.
        raporVerisiGelirTablo.Add(raporVerisiRow_DonemBasiMalMevcudu);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        // Dönem İçerisinde Alınan Emtia - Alım
        RaporVerisiGelirTablosu raporVerisiRow_DonemSonuAlinanEmtia = new RaporVerisiGelirTablosu();
        // Becomes index 11, the purchases term of cost of goods sold.
        raporVerisiRow_DonemSonuAlinanEmtia.VeriTuru = "Dönem İçi Alınan Emtia(Alım)";
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // AlimGetir returns each month's purchase amount.
            decimal tutar = AlimGetir(ilkTarih, sonTarih);
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_DonemSonuAlinanEmtia = VeriAta(raporVerisiRow_DonemSonuAlinanEmtia, ay, tutar);
        }
        raporVerisiRow_DonemSonuAlinanEmtia.Toplam = raporVerisiRow_DonemSonuAlinanEmtia.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_DonemSonuAlinanEmtia);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        // Dönem İçerisinde Alınan Emtia - İade
        RaporVerisiGelirTablosu raporVerisiRow_DonemSonuAlinanEmtiaIade = new RaporVerisiGelirTablosu();
        // Becomes index 12, the purchase-returns term that cost of goods sold subtracts.
        raporVerisiRow_DonemSonuAlinanEmtiaIade.VeriTuru = "Dönem İçi İade Edilen Emtia(Alım İade)";
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // AlimIadeGetir returns each month's purchase-return amount.
            decimal tutar = AlimIadeGetir(ilkTarih, sonTarih);
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_DonemSonuAlinanEmtiaIade = VeriAta(raporVerisiRow_DonemSonuAlinanEmtiaIade, ay, tutar);
        }
        raporVerisiRow_DonemSonuAlinanEmtiaIade.Toplam = raporVerisiRow_DonemSonuAlinanEmtiaIade.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_DonemSonuAlinanEmtiaIade);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //Dönem Sonu Mal Mevcudu
        RaporVerisiGelirTablosu raporVerisiRow_DonemSonuMalMevcudu = new RaporVerisiGelirTablosu();
        // Becomes index 13, the closing stock row. Its loop also completes the opening stock row.
        raporVerisiRow_DonemSonuMalMevcudu.VeriTuru = "Dönem Sonu Mal Mevcudu";
        //Aylık .... tutarını bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // The stock value is asked for at the month's last millisecond, so it is that month's
            // closing balance.
            decimal tutar = StokDegeriGetir(sonTarih);
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_DonemSonuMalMevcudu = VeriAta(raporVerisiRow_DonemSonuMalMevcudu, ay, tutar);
            // Each month's closing balance becomes the next month's opening balance on index 10.
            // Example: if the month-3 closing value is 40000, index 10's Ay04 becomes 40000. Month
            // 12 has no following month in this year, so its closing value becomes this row's
            // Toplam, the year-end balance.
            if (ay == 1) { raporVerisiGelirTablo[10].Ay02 = tutar; }
            else if (ay == 2) { raporVerisiGelirTablo[10].Ay03 = tutar; }
            else if (ay == 3) { raporVerisiGelirTablo[10].Ay04 = tutar; }
            else if (ay == 4) { raporVerisiGelirTablo[10].Ay05 = tutar; }
            else if (ay == 5) { raporVerisiGelirTablo[10].Ay06 = tutar; }
            else if (ay == 6) { raporVerisiGelirTablo[10].Ay07 = tutar; }
            else if (ay == 7) { raporVerisiGelirTablo[10].Ay08 = tutar; }
            else if (ay == 8) { raporVerisiGelirTablo[10].Ay09 = tutar; }
            else if (ay == 9) { raporVerisiGelirTablo[10].Ay10 = tutar; }
            else if (ay == 10) { raporVerisiGelirTablo[10].Ay11 = tutar; }
            else if (ay == 11) { raporVerisiGelirTablo[10].Ay12 = tutar; }
            else if (ay == 12) { raporVerisiRow_DonemSonuMalMevcudu.Toplam = tutar; }
        }
        raporVerisiRow_DonemSonuMalMevcudu.VeriOransal = true; // Bu satır için deger ay deger doluluk oranını belirtiyor
        // Added at index 13. Cost of goods sold subtracts it as the closing term.
        raporVerisiGelirTablo.Add(raporVerisiRow_DonemSonuMalMevcudu);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion TEK DÜZEN MUHASEBE STOK AÇILIŞ-KAPANIŞ

        //Satılan Malın Maliyeti
        RaporVerisiGelirTablosu raporVerisiRow_SatilanMalinMaliyeti = new RaporVerisiGelirTablosu();
        // Becomes index 14, cost of goods sold, derived only from indices 10 to 13.
        raporVerisiRow_SatilanMalinMaliyeti.VeriTuru = "Satılan Malın Maliyeti";
        raporVerisiRow_SatilanMalinMaliyeti.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_SatilanMalinMaliyeti.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        //Dönem Başı		+ Alınan Emtia		- Dönem Sonu	- Alım İade
        raporVerisiRow_SatilanMalinMaliyeti.Ay01 = (raporVerisiGelirTablo[10].Ay01 + raporVerisiGelirTablo[11].Ay01) - raporVerisiGelirTablo[13].Ay01 - raporVerisiGelirTablo[12].Ay01; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay02 = (raporVerisiGelirTablo[10].Ay02 + raporVerisiGelirTablo[11].Ay02) - raporVerisiGelirTablo[13].Ay02 - raporVerisiGelirTablo[12].Ay02; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay03 = (raporVerisiGelirTablo[10].Ay03 + raporVerisiGelirTablo[11].Ay03) - raporVerisiGelirTablo[13].Ay03 - raporVerisiGelirTablo[12].Ay03; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay04 = (raporVerisiGelirTablo[10].Ay04 + raporVerisiGelirTablo[11].Ay04) - raporVerisiGelirTablo[13].Ay04 - raporVerisiGelirTablo[12].Ay04; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay05 = (raporVerisiGelirTablo[10].Ay05 + raporVerisiGelirTablo[11].Ay05) - raporVerisiGelirTablo[13].Ay05 - raporVerisiGelirTablo[12].Ay05; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay06 = (raporVerisiGelirTablo[10].Ay06 + raporVerisiGelirTablo[11].Ay06) - raporVerisiGelirTablo[13].Ay06 - raporVerisiGelirTablo[12].Ay06; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay07 = (raporVerisiGelirTablo[10].Ay07 + raporVerisiGelirTablo[11].Ay07) - raporVerisiGelirTablo[13].Ay07 - raporVerisiGelirTablo[12].Ay07; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay08 = (raporVerisiGelirTablo[10].Ay08 + raporVerisiGelirTablo[11].Ay08) - raporVerisiGelirTablo[13].Ay08 - raporVerisiGelirTablo[12].Ay08; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay09 = (raporVerisiGelirTablo[10].Ay09 + raporVerisiGelirTablo[11].Ay09) - raporVerisiGelirTablo[13].Ay09 - raporVerisiGelirTablo[12].Ay09; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay10 = (raporVerisiGelirTablo[10].Ay10 + raporVerisiGelirTablo[11].Ay10) - raporVerisiGelirTablo[13].Ay10 - raporVerisiGelirTablo[12].Ay10; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay11 = (raporVerisiGelirTablo[10].Ay11 + raporVerisiGelirTablo[11].Ay11) - raporVerisiGelirTablo[13].Ay11 - raporVerisiGelirTablo[12].Ay11; ;
        raporVerisiRow_SatilanMalinMaliyeti.Ay12 = (raporVerisiGelirTablo[10].Ay12 + raporVerisiGelirTablo[11].Ay12) - raporVerisiGelirTablo[13].Ay12 - raporVerisiGelirTablo[12].Ay12; ;

        // Summed over twelve months, the opening and closing terms cancel pairwise, because each
        // month's opening is the previous month's closing. The sum of Ay01 to Ay12 therefore
        // equals January opening + all purchases - December closing - all purchase returns.
        raporVerisiRow_SatilanMalinMaliyeti.Toplam = raporVerisiRow_SatilanMalinMaliyeti.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_SatilanMalinMaliyeti);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir4 = new RaporVerisiGelirTablosu();
        // Spacer at index 15.
        raporVerisiRow_BosSatir4.VeriTuru = "";
        raporVerisiRow_BosSatir4.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir4);



        #region BRÜT ŞATIŞLAR KARI VE KARLILIK ORANI

        //Brüt Satışlar Karı - İşlemleri
        RaporVerisiGelirTablosu raporVerisiRow_BrutSatislarKari = new RaporVerisiGelirTablosu();
        // Becomes index 16, gross profit: net sales at index 8 minus cost of goods sold at index
        // 14. Example: 80000 - 33000 = 47000. Net profit, net profit without capex and the
        // gross-profit ratio all read this row.
        raporVerisiRow_BrutSatislarKari.VeriTuru = "Brüt Satış Karı";
        raporVerisiRow_BrutSatislarKari.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_BrutSatislarKari.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        //Brüt Satışlar Karı
        raporVerisiRow_BrutSatislarKari.Ay01 = raporVerisiGelirTablo[8].Ay01 - raporVerisiGelirTablo[14].Ay01;
        raporVerisiRow_BrutSatislarKari.Ay02 = raporVerisiGelirTablo[8].Ay02 - raporVerisiGelirTablo[14].Ay02;
        raporVerisiRow_BrutSatislarKari.Ay03 = raporVerisiGelirTablo[8].Ay03 - raporVerisiGelirTablo[14].Ay03;
        raporVerisiRow_BrutSatislarKari.Ay04 = raporVerisiGelirTablo[8].Ay04 - raporVerisiGelirTablo[14].Ay04;
        raporVerisiRow_BrutSatislarKari.Ay05 = raporVerisiGelirTablo[8].Ay05 - raporVerisiGelirTablo[14].Ay05;
        raporVerisiRow_BrutSatislarKari.Ay06 = raporVerisiGelirTablo[8].Ay06 - raporVerisiGelirTablo[14].Ay06;
        raporVerisiRow_BrutSatislarKari.Ay07 = raporVerisiGelirTablo[8].Ay07 - raporVerisiGelirTablo[14].Ay07;
        raporVerisiRow_BrutSatislarKari.Ay08 = raporVerisiGelirTablo[8].Ay08 - raporVerisiGelirTablo[14].Ay08;
        raporVerisiRow_BrutSatislarKari.Ay09 = raporVerisiGelirTablo[8].Ay09 - raporVerisiGelirTablo[14].Ay09;
        raporVerisiRow_BrutSatislarKari.Ay10 = raporVerisiGelirTablo[8].Ay10 - raporVerisiGelirTablo[14].Ay10;
        raporVerisiRow_BrutSatislarKari.Ay11 = raporVerisiGelirTablo[8].Ay11 - raporVerisiGelirTablo[14].Ay11;
        raporVerisiRow_BrutSatislarKari.Ay12 = raporVerisiGelirTablo[8].Ay12 - raporVerisiGelirTablo[14].Ay12;
        // Total from the twelve monthly differences. Since both sources are monthly figures, this
        // equals the sum of net sales months minus the sum of cost months.
        raporVerisiRow_BrutSatislarKari.Toplam = raporVerisiRow_BrutSatislarKari.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_BrutSatislarKari);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //Brüt Satışlar Karı / Net Satış % Karlılık Oranı
        RaporVerisiGelirTablosu raporVerisiRow_BrutSatislarKariOran = new RaporVerisiGelirTablosu();
        // Becomes index 17, gross profit as a percentage of net sales.
        raporVerisiRow_BrutSatislarKariOran.VeriTuru = "Brüt Satış Karı / Net Satış % Karlılık Oranı";
        raporVerisiRow_BrutSatislarKariOran.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_BrutSatislarKariOran.BoslukSatiri = false; //Bir satır boşlaksa belirtir
        raporVerisiRow_BrutSatislarKariOran.VeriOransal = true; //Bir satırda sadece dönemsel bir veri varsa = (true)

        // Each month is first set to 0 and then to the ratio. A month with zero net sales makes
        // decimal division throw DivideByZeroException, which the empty catch swallows, leaving 0
        // instead of stopping the report. Example: 47000 / 80000 * 100 = 58.75.
        try { raporVerisiRow_BrutSatislarKariOran.Ay01 = 0; raporVerisiRow_BrutSatislarKariOran.Ay01 = (raporVerisiGelirTablo[16].Ay01 / raporVerisiGelirTablo[8].Ay01) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay02 = 0; raporVerisiRow_BrutSatislarKariOran.Ay02 = (raporVerisiGelirTablo[16].Ay02 / raporVerisiGelirTablo[8].Ay02) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay03 = 0; raporVerisiRow_BrutSatislarKariOran.Ay03 = (raporVerisiGelirTablo[16].Ay03 / raporVerisiGelirTablo[8].Ay03) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay04 = 0; raporVerisiRow_BrutSatislarKariOran.Ay04 = (raporVerisiGelirTablo[16].Ay04 / raporVerisiGelirTablo[8].Ay04) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay05 = 0; raporVerisiRow_BrutSatislarKariOran.Ay05 = (raporVerisiGelirTablo[16].Ay05 / raporVerisiGelirTablo[8].Ay05) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay06 = 0; raporVerisiRow_BrutSatislarKariOran.Ay06 = (raporVerisiGelirTablo[16].Ay06 / raporVerisiGelirTablo[8].Ay06) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay07 = 0; raporVerisiRow_BrutSatislarKariOran.Ay07 = (raporVerisiGelirTablo[16].Ay07 / raporVerisiGelirTablo[8].Ay07) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay08 = 0; raporVerisiRow_BrutSatislarKariOran.Ay08 = (raporVerisiGelirTablo[16].Ay08 / raporVerisiGelirTablo[8].Ay08) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay09 = 0; raporVerisiRow_BrutSatislarKariOran.Ay09 = (raporVerisiGelirTablo[16].Ay09 / raporVerisiGelirTablo[8].Ay09) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay10 = 0; raporVerisiRow_BrutSatislarKariOran.Ay10 = (raporVerisiGelirTablo[16].Ay10 / raporVerisiGelirTablo[8].Ay10) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay11 = 0; raporVerisiRow_BrutSatislarKariOran.Ay11 = (raporVerisiGelirTablo[16].Ay11 / raporVerisiGelirTablo[8].Ay11) * 100; } catch { }
        try { raporVerisiRow_BrutSatislarKariOran.Ay12 = 0; raporVerisiRow_BrutSatislarKariOran.Ay12 = (raporVerisiGelirTablo[16].Ay12 / raporVerisiGelirTablo[8].Ay12) * 100; } catch { }
        // The yearly ratio divides the two totals. It is not the sum or average of the monthly
        // ratios. Example: months of 10 / 100 and 30 / 100 give 10 and 30 percent, but a total of
        // 40 / 200 = 20 percent.
        try { raporVerisiRow_BrutSatislarKariOran.Toplam = 0; raporVerisiRow_BrutSatislarKariOran.Toplam = (raporVerisiGelirTablo[16].Toplam / raporVerisiGelirTablo[8].Toplam) * 100; } catch { }

        raporVerisiGelirTablo.Add(raporVerisiRow_BrutSatislarKariOran);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion BRÜT ŞATIŞLAR KARI VE KARLILIK ORANI



        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir5 = new RaporVerisiGelirTablosu();
        // Spacer at index 18.
        raporVerisiRow_BosSatir5.VeriTuru = "";
        raporVerisiRow_BosSatir5.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir5);

        #region OPEX GIDERLERİ

        //Operasyonel Giderler başlık satırı
        RaporVerisiGelirTablosu raporVerisiRow_NetSatisGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 19, a label-only header. It is flagged both as a blank and as a total row,
        // and its month values stay at their defaults.
        raporVerisiRow_NetSatisGiderleri.VeriTuru = "Operasyonel Giderler(Opex)";
        raporVerisiRow_NetSatisGiderleri.BoslukSatiri = true; //Bir satır boşlaksa belirtir
        raporVerisiRow_NetSatisGiderleri.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiGelirTablo.Add(raporVerisiRow_NetSatisGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //Genel Giderler
        RaporVerisiGelirTablosu raporVerisiRow_GenelGiderler = new RaporVerisiGelirTablosu();
        // Becomes index 20. Like the eight rows after it, it calls GiderGetirTurKategori with the
        // opex type string and a category string. Those two strings, not the row label, decide
        // what the fetch receives.
        raporVerisiRow_GenelGiderler.VeriTuru = "Genel Giderler (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // The type and category arguments are passed exactly as written, so their spelling and
            // spacing must match what the fetch looks up.
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "Genel Giderler");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_GenelGiderler = VeriAta(raporVerisiRow_GenelGiderler, ay, tutar);
        }
        raporVerisiRow_GenelGiderler.Toplam = raporVerisiRow_GenelGiderler.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_GenelGiderler);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");


        //Finansal Giderler
        RaporVerisiGelirTablosu raporVerisiRow_FinansalGiderler = new RaporVerisiGelirTablosu();
        // Becomes index 21, with category argument "Finansman Giderleri".
        raporVerisiRow_FinansalGiderler.VeriTuru = "Finansman Giderleri (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "Finansman Giderleri");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_FinansalGiderler = VeriAta(raporVerisiRow_FinansalGiderler, ay, tutar);
        }
        raporVerisiRow_FinansalGiderler.Toplam = raporVerisiRow_FinansalGiderler.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_FinansalGiderler);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");


        //Araç Ulaşım Giderler
        RaporVerisiGelirTablosu raporVerisiRow_AracUlasimGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 22, with category argument "Araç Ulaşım Giderleri".
        raporVerisiRow_AracUlasimGiderleri.VeriTuru = "Araç Ulaşım Giderleri (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "Araç Ulaşım Giderleri");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_AracUlasimGiderleri = VeriAta(raporVerisiRow_AracUlasimGiderleri, ay, tutar);
        }
        raporVerisiRow_AracUlasimGiderleri.Toplam = raporVerisiRow_AracUlasimGiderleri.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_AracUlasimGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");


        //Personel Giderleri
        RaporVerisiGelirTablosu raporVerisiRow_PersonelGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 23, with category argument "Personel Giderleri".
        raporVerisiRow_PersonelGiderleri.VeriTuru = "Personel Giderleri (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "Personel Giderleri");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_PersonelGiderleri = VeriAta(raporVerisiRow_PersonelGiderleri, ay, tutar);
        }
        raporVerisiRow_PersonelGiderleri.Toplam = raporVerisiRow_PersonelGiderleri.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_PersonelGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");


        //It Giderleri
        RaporVerisiGelirTablosu raporVerisiRow_ItGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 24, with category argument "It Giderleri".
        raporVerisiRow_ItGiderleri.VeriTuru = "It Giderleri (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "It Giderleri");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_ItGiderleri = VeriAta(raporVerisiRow_ItGiderleri, ay, tutar);
        }
        raporVerisiRow_ItGiderleri.Toplam = raporVerisiRow_ItGiderleri.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_ItGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");


        //İletişim Giderleri
        RaporVerisiGelirTablosu raporVerisiRow_IletisimGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 25, with category argument "İletişim Giderleri".
        raporVerisiRow_IletisimGiderleri.VeriTuru = "İletişim Giderleri (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "İletişim Giderleri");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_IletisimGiderleri = VeriAta(raporVerisiRow_IletisimGiderleri, ay, tutar);
        }
        raporVerisiRow_IletisimGiderleri.Toplam = raporVerisiRow_IletisimGiderleri.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_IletisimGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        //İşletme Giderleri
        RaporVerisiGelirTablosu raporVerisiRow_IsletmeGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 26, with category argument "İşletme Giderleri".
        raporVerisiRow_IsletmeGiderleri.VeriTuru = "İşletme Giderleri (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "İşletme Giderleri");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_IsletmeGiderleri = VeriAta(raporVerisiRow_IsletmeGiderleri, ay, tutar);
        }
        raporVerisiRow_IsletmeGiderleri.Toplam = raporVerisiRow_IsletmeGiderleri.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_IsletmeGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        //Dış Ticaret Giderleri
        RaporVerisiGelirTablosu raporVerisiRow_DistTicaretGiderler = new RaporVerisiGelirTablosu();
        // Becomes index 27, with category argument "Dış Ticaret Giderleri".
        raporVerisiRow_DistTicaretGiderler.VeriTuru = "Dış Ticaret Giderleri (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "Dış Ticaret Giderleri");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_DistTicaretGiderler = VeriAta(raporVerisiRow_DistTicaretGiderler, ay, tutar);
        }
        raporVerisiRow_DistTicaretGiderler.Toplam = raporVerisiRow_DistTicaretGiderler.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_DistTicaretGiderler);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        //Diğer Giderler
        RaporVerisiGelirTablosu raporVerisiRow_DigerGiderler = new RaporVerisiGelirTablosu();
        // Becomes index 28, the last of the nine opex category rows.
        raporVerisiRow_DigerGiderler.VeriTuru = "Diğer Giderler (Opex)";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            decimal tutar = GiderGetirTurKategori(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)", "Diğer Giderler");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_DigerGiderler = VeriAta(raporVerisiRow_DigerGiderler, ay, tutar);
        }
        raporVerisiRow_DigerGiderler.Toplam = raporVerisiRow_DigerGiderler.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_DigerGiderler);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        // Becomes index 29, the opex total that the net-profit-without-capex row subtracts.
        RaporVerisiGelirTablosu raporVerisiRow_OpexGiderleri = new RaporVerisiGelirTablosu();
        raporVerisiRow_OpexGiderleri.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_OpexGiderleri.VeriTuru = "Opex Giderleri Toplamı";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // Fetched with the type string alone rather than added up from indices 20 to 28. The
            // two can therefore differ, and this fetched figure is the one later arithmetic uses.
            decimal tutar = GiderGetirTur(ilkTarih, sonTarih, "Operasyonel Giderler(Opex)");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_OpexGiderleri = VeriAta(raporVerisiRow_OpexGiderleri, ay, tutar);
        }
        // Yearly total from the twelve fetched monthly opex totals.
        raporVerisiRow_OpexGiderleri.Toplam = raporVerisiRow_OpexGiderleri.Topla(); ;
        raporVerisiGelirTablo.Add(raporVerisiRow_OpexGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion OPEX GIDERLERİ



        #region CAPEX GIDERLERİ

        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir6 = new RaporVerisiGelirTablosu();
        // Spacer at index 30.
        raporVerisiRow_BosSatir6.VeriTuru = "";
        raporVerisiRow_BosSatir6.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir6);


        //Yatırım Giderleri başlık satırı
        RaporVerisiGelirTablosu raporVerisiRow_NetSatisYatirimGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 31, a header row built the same way as the opex header at index 19.
        raporVerisiRow_NetSatisYatirimGiderleri.VeriTuru = "Yatırım Giderleri (Capex)";
        raporVerisiRow_NetSatisYatirimGiderleri.BoslukSatiri = true; //Bir satır boşlaksa belirtir
        raporVerisiRow_NetSatisYatirimGiderleri.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiGelirTablo.Add(raporVerisiRow_NetSatisYatirimGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");


        //Yatırım Giderleri
        RaporVerisiGelirTablosu raporVerisiRow_CapexGiderleri = new RaporVerisiGelirTablosu();
        // Becomes index 32. It is the only capex data row, and it comes from a single type-level
        // fetch with no category breakdown.
        raporVerisiRow_CapexGiderleri.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_CapexGiderleri.VeriTuru = "Capex Giderleri Toplamı";
        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // GiderGetirTur gets the capex type string exactly as written.
            decimal tutar = GiderGetirTur(ilkTarih, sonTarih, "Yatırım Giderleri (Capex)");
            //Gelen değeri satır üzerindeki gelgili değere ata
            raporVerisiRow_CapexGiderleri = VeriAta(raporVerisiRow_CapexGiderleri, ay, tutar);
        }
        raporVerisiRow_CapexGiderleri.Toplam = raporVerisiRow_CapexGiderleri.Topla(); ;
        raporVerisiGelirTablo.Add(raporVerisiRow_CapexGiderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion CAPEX GIDERLERİ



        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir7 = new RaporVerisiGelirTablosu();
        // Spacer at index 33. Unlike the other spacers, it is followed by a Raporyaz call, whose
        // message therefore begins with the empty label.
        raporVerisiRow_BosSatir7.VeriTuru = "";
        raporVerisiRow_BosSatir7.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir7);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        #region TÜM GİDERLERİN TOPLAMI

        // Becomes index 34, the all-expenses row that net profit subtracts. Its source depends on
        // filter.Connection rather than on adding indices 29 and 32.
        RaporVerisiGelirTablosu raporVerisiRow_Giderleri = new RaporVerisiGelirTablosu();
        raporVerisiRow_Giderleri.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_Giderleri.VeriTuru = "Giderleri Toplamı";


        //Aylık tutarı bulmak için tüm ayları hesaplama için döngü
        for (int ay = 1; ay <= 12; ay++)
        {
            DateTime ilkTarih = new DateTime(yil, ay, 1);
            DateTime sonTarih = new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).Date.AddDays(1);
            sonTarih = sonTarih.AddMilliseconds(-1);
            // Reset to 0 every month. A Connection value other than 0 or 1 matches neither branch
            // and leaves every month at 0.
            decimal tutar = 0;

            //Veri Kaynaklarına Göre Tutar Hesaplama - Gelir Gider Yönetim
            if (filter.Connection == 0)
            {

                // Each source call sits in its own catch. If one fails, the exception is passed
                // on to the caller.
                try
                {
                    // With Connection 0, GiderGetir supplies the base amount for the month.
                    tutar = GiderGetir(ilkTarih, sonTarih);
                }
                catch { throw; }
                // IncludeReceipts adds two more sources on top of the base. Example: 10000 + 1500
                // + 500 = 12000 for the month. With the flag off, only the base amount is used.
                if (filter.IncludeReceipts)
                {
                    try
                    {
                        decimal tutarKasaTahsilatMakbuz = GiderGetirDekont(ilkTarih, sonTarih);
                        tutar = tutar + tutarKasaTahsilatMakbuz;
                    }
                    catch { throw; }

                    try
                    {
                        decimal tutarKasaTahsilatMakbuzMuhasebeHesabi = GiderGetirDekontMuhasebeHesabi(ilkTarih, sonTarih);
                        tutar = tutar + tutarKasaTahsilatMakbuzMuhasebeHesabi;
                    }
                    catch { throw; }
                }
            }
            else if (filter.Connection == 1) // Genel Muhasebe
            {
                try
                {
                    // With Connection 1, GiderGetirGenelMuhasebe is the only source, and
                    // IncludeReceipts plays no part in this branch.
                    tutar = GiderGetirGenelMuhasebe(ilkTarih, sonTarih);
                }
                catch { throw; }
            }

            //Gelen değeri satır üzerindeki gelgili değere ata
            try
            {
                // A failing fetch above escapes and ends Calculate. An exception from VeriAta here
                // is instead dropped by the empty catch, and the loop moves on to the next month.
                raporVerisiRow_Giderleri = VeriAta(raporVerisiRow_Giderleri, ay, tutar);
            }
            catch { }
        }

        // Topla() runs only after all twelve months are set.
        raporVerisiRow_Giderleri.Toplam = raporVerisiRow_Giderleri.Topla(); ;
        // Added at index 34, where the Net Kar block reads it.
        raporVerisiGelirTablo.Add(raporVerisiRow_Giderleri);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion TÜM GİDERLERİN TOPLAMI



        //Boşluk Satırı
        RaporVerisiGelirTablosu raporVerisiRow_BosSatir9 = new RaporVerisiGelirTablosu();
        // Spacer at index 35.
        raporVerisiRow_BosSatir9.VeriTuru = "";
        raporVerisiRow_BosSatir9.BoslukSatiri = true;
        raporVerisiGelirTablo.Add(raporVerisiRow_BosSatir9);

        #region NET KAR

        //NET KAR
        RaporVerisiGelirTablosu raporVerisiRow_NetKar = new RaporVerisiGelirTablosu();
        // Becomes index 36: gross profit at index 16 minus all expenses at index 34. Example:
        // 47000 - 20000 = 27000. The tax row, the after-tax row and the net-profit ratio read this
        // row.
        raporVerisiRow_NetKar.VeriTuru = "Net Kar";
        raporVerisiRow_NetKar.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetKar.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        //Brüt Satış Karı - Giderler
        raporVerisiRow_NetKar.Ay01 = raporVerisiGelirTablo[16].Ay01 - raporVerisiGelirTablo[34].Ay01;
        raporVerisiRow_NetKar.Ay02 = raporVerisiGelirTablo[16].Ay02 - raporVerisiGelirTablo[34].Ay02;
        raporVerisiRow_NetKar.Ay03 = raporVerisiGelirTablo[16].Ay03 - raporVerisiGelirTablo[34].Ay03;
        raporVerisiRow_NetKar.Ay04 = raporVerisiGelirTablo[16].Ay04 - raporVerisiGelirTablo[34].Ay04;
        raporVerisiRow_NetKar.Ay05 = raporVerisiGelirTablo[16].Ay05 - raporVerisiGelirTablo[34].Ay05;
        raporVerisiRow_NetKar.Ay06 = raporVerisiGelirTablo[16].Ay06 - raporVerisiGelirTablo[34].Ay06;
        raporVerisiRow_NetKar.Ay07 = raporVerisiGelirTablo[16].Ay07 - raporVerisiGelirTablo[34].Ay07;
        raporVerisiRow_NetKar.Ay08 = raporVerisiGelirTablo[16].Ay08 - raporVerisiGelirTablo[34].Ay08;
        raporVerisiRow_NetKar.Ay09 = raporVerisiGelirTablo[16].Ay09 - raporVerisiGelirTablo[34].Ay09;
        raporVerisiRow_NetKar.Ay10 = raporVerisiGelirTablo[16].Ay10 - raporVerisiGelirTablo[34].Ay10;
        raporVerisiRow_NetKar.Ay11 = raporVerisiGelirTablo[16].Ay11 - raporVerisiGelirTablo[34].Ay11;
        raporVerisiRow_NetKar.Ay12 = raporVerisiGelirTablo[16].Ay12 - raporVerisiGelirTablo[34].Ay12;
        // Yearly total from the twelve monthly net profit values.
        raporVerisiRow_NetKar.Toplam = raporVerisiRow_NetKar.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_NetKar);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //NET KAR (Yatırım Gideri olmadan)
        RaporVerisiGelirTablosu raporVerisiRow_NetKaryatirimgideri = new RaporVerisiGelirTablosu();
        // Becomes index 37. It subtracts the opex total at index 29 instead of index 34, so its
        // gap from Net Kar equals row 34 minus row 29, which need not equal the capex row at index
        // 32.
        raporVerisiRow_NetKaryatirimgideri.VeriTuru = "Net Kar (Yatırım Gideri Hariç)";
        raporVerisiRow_NetKaryatirimgideri.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetKaryatirimgideri.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        //Brüt Satış Karı - Opex Giderleri
        raporVerisiRow_NetKaryatirimgideri.Ay01 = raporVerisiGelirTablo[16].Ay01 - raporVerisiGelirTablo[29].Ay01;
        raporVerisiRow_NetKaryatirimgideri.Ay02 = raporVerisiGelirTablo[16].Ay02 - raporVerisiGelirTablo[29].Ay02;
        raporVerisiRow_NetKaryatirimgideri.Ay03 = raporVerisiGelirTablo[16].Ay03 - raporVerisiGelirTablo[29].Ay03;
        raporVerisiRow_NetKaryatirimgideri.Ay04 = raporVerisiGelirTablo[16].Ay04 - raporVerisiGelirTablo[29].Ay04;
        raporVerisiRow_NetKaryatirimgideri.Ay05 = raporVerisiGelirTablo[16].Ay05 - raporVerisiGelirTablo[29].Ay05;
        raporVerisiRow_NetKaryatirimgideri.Ay06 = raporVerisiGelirTablo[16].Ay06 - raporVerisiGelirTablo[29].Ay06;
        raporVerisiRow_NetKaryatirimgideri.Ay07 = raporVerisiGelirTablo[16].Ay07 - raporVerisiGelirTablo[29].Ay07;
        raporVerisiRow_NetKaryatirimgideri.Ay08 = raporVerisiGelirTablo[16].Ay08 - raporVerisiGelirTablo[29].Ay08;
        raporVerisiRow_NetKaryatirimgideri.Ay09 = raporVerisiGelirTablo[16].Ay09 - raporVerisiGelirTablo[29].Ay09;
        raporVerisiRow_NetKaryatirimgideri.Ay10 = raporVerisiGelirTablo[16].Ay10 - raporVerisiGelirTablo[29].Ay10;
        raporVerisiRow_NetKaryatirimgideri.Ay11 = raporVerisiGelirTablo[16].Ay11 - raporVerisiGelirTablo[29].Ay11;
        raporVerisiRow_NetKaryatirimgideri.Ay12 = raporVerisiGelirTablo[16].Ay12 - raporVerisiGelirTablo[29].Ay12;
        // Yearly total from the twelve monthly differences.
        raporVerisiRow_NetKaryatirimgideri.Toplam = raporVerisiRow_NetKaryatirimgideri.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_NetKaryatirimgideri);

        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //NET KAR Yüzde Oranı
        RaporVerisiGelirTablosu raporVerisiRow_NetKarOran = new RaporVerisiGelirTablosu();
        // Becomes index 38, net profit at index 36 as a percentage of net sales at index 8.
        raporVerisiRow_NetKarOran.VeriTuru = "Net Satış Karı / Net Satış % Karlılık Oranı";
        raporVerisiRow_NetKarOran.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetKarOran.BoslukSatiri = false; //Bir satır boşlaksa belirtir
        raporVerisiRow_NetKarOran.VeriOransal = true; //Bir satırda sadece dönemsel bir veri varsa = (true)

        // Same zero-then-divide pattern: zero net sales in a month leaves 0. Example: 27000 /
        // 80000 * 100 = 33.75.
        try { raporVerisiRow_NetKarOran.Ay01 = 0; raporVerisiRow_NetKarOran.Ay01 = (raporVerisiGelirTablo[36].Ay01 / raporVerisiGelirTablo[8].Ay01) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay02 = 0; raporVerisiRow_NetKarOran.Ay02 = (raporVerisiGelirTablo[36].Ay02 / raporVerisiGelirTablo[8].Ay02) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay03 = 0; raporVerisiRow_NetKarOran.Ay03 = (raporVerisiGelirTablo[36].Ay03 / raporVerisiGelirTablo[8].Ay03) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay04 = 0; raporVerisiRow_NetKarOran.Ay04 = (raporVerisiGelirTablo[36].Ay04 / raporVerisiGelirTablo[8].Ay04) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay05 = 0; raporVerisiRow_NetKarOran.Ay05 = (raporVerisiGelirTablo[36].Ay05 / raporVerisiGelirTablo[8].Ay05) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay06 = 0; raporVerisiRow_NetKarOran.Ay06 = (raporVerisiGelirTablo[36].Ay06 / raporVerisiGelirTablo[8].Ay06) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay07 = 0; raporVerisiRow_NetKarOran.Ay07 = (raporVerisiGelirTablo[36].Ay07 / raporVerisiGelirTablo[8].Ay07) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay08 = 0; raporVerisiRow_NetKarOran.Ay08 = (raporVerisiGelirTablo[36].Ay08 / raporVerisiGelirTablo[8].Ay08) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay09 = 0; raporVerisiRow_NetKarOran.Ay09 = (raporVerisiGelirTablo[36].Ay09 / raporVerisiGelirTablo[8].Ay09) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay10 = 0; raporVerisiRow_NetKarOran.Ay10 = (raporVerisiGelirTablo[36].Ay10 / raporVerisiGelirTablo[8].Ay10) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay11 = 0; raporVerisiRow_NetKarOran.Ay11 = (raporVerisiGelirTablo[36].Ay11 / raporVerisiGelirTablo[8].Ay11) * 100; } catch { }
        try { raporVerisiRow_NetKarOran.Ay12 = 0; raporVerisiRow_NetKarOran.Ay12 = (raporVerisiGelirTablo[36].Ay12 / raporVerisiGelirTablo[8].Ay12) * 100; } catch { }
        // Ratio of the two yearly totals, not a combination of the monthly percentages.
        try { raporVerisiRow_NetKarOran.Toplam = 0; raporVerisiRow_NetKarOran.Toplam = (raporVerisiGelirTablo[36].Toplam / raporVerisiGelirTablo[8].Toplam) * 100; } catch { }

        raporVerisiGelirTablo.Add(raporVerisiRow_NetKarOran);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");


        //NET KAR (Yatırım Hariç) Yüzde Oranı
        RaporVerisiGelirTablosu raporVerisiRow_NetKarYatirimHaricOran = new RaporVerisiGelirTablosu();
        // Becomes index 39, net profit without capex at index 37 as a percentage of net sales.
        raporVerisiRow_NetKarYatirimHaricOran.VeriTuru = "Net Satış Karı / Net Satış % Karlılık Oranı (Yatırım Hariç)";
        raporVerisiRow_NetKarYatirimHaricOran.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetKarYatirimHaricOran.BoslukSatiri = false; //Bir satır boşlaksa belirtir
        raporVerisiRow_NetKarYatirimHaricOran.VeriOransal = true; //Bir satırda sadece dönemsel bir veri varsa = (true)

        // Same guarded division per month. Example: if index 37 holds 32000 and net sales 80000,
        // the month shows 40.
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay01 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay01 = (raporVerisiGelirTablo[37].Ay01 / raporVerisiGelirTablo[8].Ay01) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay02 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay02 = (raporVerisiGelirTablo[37].Ay02 / raporVerisiGelirTablo[8].Ay02) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay03 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay03 = (raporVerisiGelirTablo[37].Ay03 / raporVerisiGelirTablo[8].Ay03) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay04 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay04 = (raporVerisiGelirTablo[37].Ay04 / raporVerisiGelirTablo[8].Ay04) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay05 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay05 = (raporVerisiGelirTablo[37].Ay05 / raporVerisiGelirTablo[8].Ay05) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay06 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay06 = (raporVerisiGelirTablo[37].Ay06 / raporVerisiGelirTablo[8].Ay06) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay07 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay07 = (raporVerisiGelirTablo[37].Ay07 / raporVerisiGelirTablo[8].Ay07) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay08 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay08 = (raporVerisiGelirTablo[37].Ay08 / raporVerisiGelirTablo[8].Ay08) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay09 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay09 = (raporVerisiGelirTablo[37].Ay09 / raporVerisiGelirTablo[8].Ay09) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay10 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay10 = (raporVerisiGelirTablo[37].Ay10 / raporVerisiGelirTablo[8].Ay10) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay11 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay11 = (raporVerisiGelirTablo[37].Ay11 / raporVerisiGelirTablo[8].Ay11) * 100; } catch { }
        try { raporVerisiRow_NetKarYatirimHaricOran.Ay12 = 0; raporVerisiRow_NetKarYatirimHaricOran.Ay12 = (raporVerisiGelirTablo[37].Ay12 / raporVerisiGelirTablo[8].Ay12) * 100; } catch { }
        raporVerisiRow_NetKarYatirimHaricOran.Toplam = 0;
        // Yearly ratio from the totals of indices 37 and 8, left at 0 when net sales total is 0.
        try { raporVerisiRow_NetKarYatirimHaricOran.Toplam = 0; raporVerisiRow_NetKarYatirimHaricOran.Toplam = (raporVerisiGelirTablo[37].Toplam / raporVerisiGelirTablo[8].Toplam) * 100; } catch { }

        raporVerisiGelirTablo.Add(raporVerisiRow_NetKarYatirimHaricOran);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion NET KAR



        #region Vergi Hesaplama Oranlamarı
        //Gelir Vergisi
        RaporVerisiGelirTablosu raporVerisiRow_NetKarVergiOran = new RaporVerisiGelirTablosu();
        // Becomes index 40. The 25 percent rate is written both in this label and in the formula
        // below, so changing the rate means editing both.
        raporVerisiRow_NetKarVergiOran.VeriTuru = "Gelir Vergisi % 25";
        raporVerisiRow_NetKarVergiOran.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetKarVergiOran.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        //Kar / 100 * 25 = Vergi
        raporVerisiRow_NetKarVergiOran.Ay01 = (raporVerisiGelirTablo[36].Ay01 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay02 = (raporVerisiGelirTablo[36].Ay02 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay03 = (raporVerisiGelirTablo[36].Ay03 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay04 = (raporVerisiGelirTablo[36].Ay04 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay05 = (raporVerisiGelirTablo[36].Ay05 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay06 = (raporVerisiGelirTablo[36].Ay06 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay07 = (raporVerisiGelirTablo[36].Ay07 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay08 = (raporVerisiGelirTablo[36].Ay08 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay09 = (raporVerisiGelirTablo[36].Ay09 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay10 = (raporVerisiGelirTablo[36].Ay10 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay11 = (raporVerisiGelirTablo[36].Ay11 / 100) * 25;
        raporVerisiRow_NetKarVergiOran.Ay12 = (raporVerisiGelirTablo[36].Ay12 / 100) * 25;
        // Yearly tax is the sum-based total of the monthly tax figures.
        raporVerisiRow_NetKarVergiOran.Toplam = raporVerisiRow_NetKarVergiOran.Topla();

        raporVerisiGelirTablo.Add(raporVerisiRow_NetKarVergiOran);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");



        //NET KAR (Vergi Sonrası)
        RaporVerisiGelirTablosu raporVerisiRow_NetKarVergiSonrasi = new RaporVerisiGelirTablosu();
        // Becomes index 41: net profit at index 36 minus tax at index 40. Example: 120000 - 30000
        // = 90000; a loss of -40000 gives -30000.
        raporVerisiRow_NetKarVergiSonrasi.VeriTuru = "Gelir Vergisinden Sonraki Kar";
        raporVerisiRow_NetKarVergiSonrasi.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetKarVergiSonrasi.BoslukSatiri = false; //Bir satır boşlaksa belirtir

        //Net Kar - Gelir Vergisi
        raporVerisiRow_NetKarVergiSonrasi.Ay01 = raporVerisiGelirTablo[36].Ay01 - raporVerisiGelirTablo[40].Ay01;
        raporVerisiRow_NetKarVergiSonrasi.Ay02 = raporVerisiGelirTablo[36].Ay02 - raporVerisiGelirTablo[40].Ay02;
        raporVerisiRow_NetKarVergiSonrasi.Ay03 = raporVerisiGelirTablo[36].Ay03 - raporVerisiGelirTablo[40].Ay03;
        raporVerisiRow_NetKarVergiSonrasi.Ay04 = raporVerisiGelirTablo[36].Ay04 - raporVerisiGelirTablo[40].Ay04;
        raporVerisiRow_NetKarVergiSonrasi.Ay05 = raporVerisiGelirTablo[36].Ay05 - raporVerisiGelirTablo[40].Ay05;
        raporVerisiRow_NetKarVergiSonrasi.Ay06 = raporVerisiGelirTablo[36].Ay06 - raporVerisiGelirTablo[40].Ay06;
        raporVerisiRow_NetKarVergiSonrasi.Ay07 = raporVerisiGelirTablo[36].Ay07 - raporVerisiGelirTablo[40].Ay07;
        raporVerisiRow_NetKarVergiSonrasi.Ay08 = raporVerisiGelirTablo[36].Ay08 - raporVerisiGelirTablo[40].Ay08;
        raporVerisiRow_NetKarVergiSonrasi.Ay09 = raporVerisiGelirTablo[36].Ay09 - raporVerisiGelirTablo[40].Ay09;
        raporVerisiRow_NetKarVergiSonrasi.Ay10 = raporVerisiGelirTablo[36].Ay10 - raporVerisiGelirTablo[40].Ay10;
        raporVerisiRow_NetKarVergiSonrasi.Ay11 = raporVerisiGelirTablo[36].Ay11 - raporVerisiGelirTablo[40].Ay11;
        raporVerisiRow_NetKarVergiSonrasi.Ay12 = raporVerisiGelirTablo[36].Ay12 - raporVerisiGelirTablo[40].Ay12;
        // Yearly total from the twelve after-tax monthly values.
        raporVerisiRow_NetKarVergiSonrasi.Toplam = raporVerisiRow_NetKarVergiSonrasi.Topla();
        raporVerisiGelirTablo.Add(raporVerisiRow_NetKarVergiSonrasi);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        //NET KAR Gelir Vergisi Sonrası Yüzde Oranı
        RaporVerisiGelirTablosu raporVerisiRow_NetKarGelirVergiOran = new RaporVerisiGelirTablosu();
        // Becomes index 42, after-tax profit as a percentage of net sales, and the last row built
        // here.
        raporVerisiRow_NetKarGelirVergiOran.VeriTuru = "Vergi Sonrası Net Satış Karı / Net Satış % Karlılık Oranı (Gelir vergisi sonrası)";
        raporVerisiRow_NetKarGelirVergiOran.ToplamSatiri = true; //Bir satırın toplam olup olmadığını söyler
        raporVerisiRow_NetKarGelirVergiOran.BoslukSatiri = false; //Bir satır boşlaksa belirtir
        raporVerisiRow_NetKarGelirVergiOran.VeriOransal = true; //Bir satırda sadece dönemsel bir veri varsa = (true)

        // Same guarded division per month. Example: 20250 / 80000 * 100 = 25.3125.
        try { raporVerisiRow_NetKarGelirVergiOran.Ay01 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay01 = (raporVerisiGelirTablo[41].Ay01 / raporVerisiGelirTablo[8].Ay01) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay02 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay02 = (raporVerisiGelirTablo[41].Ay02 / raporVerisiGelirTablo[8].Ay02) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay03 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay03 = (raporVerisiGelirTablo[41].Ay03 / raporVerisiGelirTablo[8].Ay03) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay04 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay04 = (raporVerisiGelirTablo[41].Ay04 / raporVerisiGelirTablo[8].Ay04) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay05 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay05 = (raporVerisiGelirTablo[41].Ay05 / raporVerisiGelirTablo[8].Ay05) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay06 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay06 = (raporVerisiGelirTablo[41].Ay06 / raporVerisiGelirTablo[8].Ay06) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay07 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay07 = (raporVerisiGelirTablo[41].Ay07 / raporVerisiGelirTablo[8].Ay07) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay08 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay08 = (raporVerisiGelirTablo[41].Ay08 / raporVerisiGelirTablo[8].Ay08) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay09 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay09 = (raporVerisiGelirTablo[41].Ay09 / raporVerisiGelirTablo[8].Ay09) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay10 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay10 = (raporVerisiGelirTablo[41].Ay10 / raporVerisiGelirTablo[8].Ay10) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay11 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay11 = (raporVerisiGelirTablo[41].Ay11 / raporVerisiGelirTablo[8].Ay11) * 100; } catch { }
        try { raporVerisiRow_NetKarGelirVergiOran.Ay12 = 0; raporVerisiRow_NetKarGelirVergiOran.Ay12 = (raporVerisiGelirTablo[41].Ay12 / raporVerisiGelirTablo[8].Ay12) * 100; } catch { }
        raporVerisiRow_NetKarGelirVergiOran.Toplam = 0;
        // Yearly ratio from the totals of indices 41 and 8, left at 0 when net sales total is 0.
        try { raporVerisiRow_NetKarGelirVergiOran.Toplam = 0; raporVerisiRow_NetKarGelirVergiOran.Toplam = (raporVerisiGelirTablo[41].Toplam / raporVerisiGelirTablo[8].Toplam) * 100; } catch { }

        // The list now holds 43 rows, indices 0 to 42, in the layout every hard-coded index above
        // assumes.
        raporVerisiGelirTablo.Add(raporVerisiRow_NetKarGelirVergiOran);
        Raporyaz(raporVerisiGelirTablo[raporVerisiGelirTablo.Count - 1].VeriTuru + " Hazirlandı.");

        #endregion Vergi Hesaplama Oranlamarı



        // The complete list goes through IncludeExpenseCategories, and its return value is what
        // Calculate returns.
        return IncludeExpenseCategories(raporVerisiGelirTablo);
    }
}
