/*
 * Static helpers that fill computed balance columns into accounting DataTables and filter their
 * rows. Most methods read amounts as text and parse them to decimal, treat a missing or
 * unparseable value as zero, and swallow exceptions row by row instead of failing. FastTrial,
 * FastTrialNoInflation, Ledger and VatLedger write their results back into the passed table. The
 * two FastTrial methods and PeriodTrial2 also return a new table holding only the kept rows.
 * RebuildLevels rewrites each row's Seviye from the prefix structure of the account codes and
 * returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrivoVel.Application;

public static class AccountingTransferTableRules
{
    /// <summary>
    /// Returns a new table with the same columns, copying each source row after HamBakiye, Bakiye
    /// and one of BorcBakiyesi or AlacakBakiyesi have been written into the source row itself, so
    /// the caller's table is changed too.
    /// </summary>
    public static DataTable FastTrial(DataTable tablotmp, bool hideInactive)
    {
        // Only column names and types are copied, so keys and constraints of the source are not
        // carried over.
        DataTable dtDonsel = new DataTable();
        for (int i = 0; i < tablotmp.Columns.Count; i++)
            dtDonsel.Columns.Add(tablotmp.Columns[i].ColumnName, tablotmp.Columns[i].DataType);
        for (int i = 0; i < tablotmp.Rows.Count; i++)
        {
            decimal HamBorc = 0;
            decimal HamAlacak = 0;

            try
            {
                // A missing column or text that does not parse leaves the value at zero;
                // Convert.ToDecimal reads the text with the current culture.
                try { HamBorc = Convert.ToDecimal(tablotmp.Rows[i]["HamBorc"].ToString()); } catch { }
                try { HamAlacak = Convert.ToDecimal(tablotmp.Rows[i]["HamAlacak"].ToString()); } catch { }
                decimal HamBakiye = HamBorc - HamAlacak;
                // If the table has no HamBakiye column this write throws and the outer catch
                // ignores it.
                tablotmp.Rows[i]["HamBakiye"] = HamBakiye;
            }
            catch { }
            decimal Borc = 0;
            decimal Alacak = 0;
            try
            {
                try { Borc = Convert.ToDecimal(tablotmp.Rows[i]["Borc"].ToString()); } catch { }
                try { Alacak = Convert.ToDecimal(tablotmp.Rows[i]["Alacak"].ToString()); } catch { }
                decimal Bakiye = Borc - Alacak;
                tablotmp.Rows[i]["Bakiye"] = Bakiye;
                // A zero balance writes neither side column, so both keep whatever the source row
                // held. E.g. Borc 150, Alacak 200 gives Bakiye -50 and AlacakBakiyesi 50.
                if (Bakiye > 0)
                    tablotmp.Rows[i]["BorcBakiyesi"] = Bakiye;
                else if (Bakiye < 0)
                    tablotmp.Rows[i]["AlacakBakiyesi"] = Bakiye * -1;
            }
            catch { }
            // With hideInactive set, rows where both Borc and Alacak read as zero are dropped,
            // including rows whose values did not parse.
            if (hideInactive)
            {
                if (Borc != 0 || Alacak != 0)
                    dtDonsel.Rows.Add(tablotmp.Rows[i].ItemArray);
            }
            else
            {
                dtDonsel.Rows.Add(tablotmp.Rows[i].ItemArray);
            }
        }
        return dtDonsel;
    }

    /// <summary>
    /// Runs the same per-row steps and the same hideInactive filter as FastTrial.
    /// </summary>
    public static DataTable FastTrialNoInflation(DataTable tablotmp, bool hideInactive)
    {
        DataTable dtDonsel = new DataTable();
        for (int i = 0; i < tablotmp.Columns.Count; i++)
            dtDonsel.Columns.Add(tablotmp.Columns[i].ColumnName, tablotmp.Columns[i].DataType);
        for (int i = 0; i < tablotmp.Rows.Count; i++)
        {
            decimal HamBorc = 0;
            decimal HamAlacak = 0;

            try
            {
                try { HamBorc = Convert.ToDecimal(tablotmp.Rows[i]["HamBorc"].ToString()); } catch { }
                try { HamAlacak = Convert.ToDecimal(tablotmp.Rows[i]["HamAlacak"].ToString()); } catch { }
                decimal HamBakiye = HamBorc - HamAlacak;
                tablotmp.Rows[i]["HamBakiye"] = HamBakiye;
            }
            catch { }
            decimal Borc = 0;
            decimal Alacak = 0;
            try
            {
                try { Borc = Convert.ToDecimal(tablotmp.Rows[i]["Borc"].ToString()); } catch { }
                try { Alacak = Convert.ToDecimal(tablotmp.Rows[i]["Alacak"].ToString()); } catch { }
                decimal Bakiye = Borc - Alacak;
                tablotmp.Rows[i]["Bakiye"] = Bakiye;

                // BorcBakiyesi = pozitif bakiyeler, AlacakBakiyesi = negatif bakiyelerin mutlak değeri
                if (Bakiye > 0)
                    tablotmp.Rows[i]["BorcBakiyesi"] = Bakiye;
                else if (Bakiye < 0)
                    tablotmp.Rows[i]["AlacakBakiyesi"] = Bakiye * -1;
            }
            catch { }
            if (hideInactive)
            {
                if (Borc != 0 || Alacak != 0)
                    dtDonsel.Rows.Add(tablotmp.Rows[i].ItemArray);
            }
            else
            {
                dtDonsel.Rows.Add(tablotmp.Rows[i].ItemArray);
            }
        }
        return dtDonsel;
    }

    /// <summary>
    /// Adds running balances in place and returns the same table. Bakiye accumulates Borc minus
    /// Alacak per account code in column 0, and BakiyeAnaHesap does the same per category code in
    /// column 2. Rows must be grouped so that each code's rows are adjacent; a code that reappears
    /// later starts again from zero.
    /// </summary>
    public static DataTable Ledger(DataTable tablotmp)
    {
        string DbHesapKodu = "";
        string AnaHesapKodu = "";
        decimal DbBakiye = 0;
        decimal AnaBakiye = 0;

        for (int i = 0; i < tablotmp.Rows.Count; i++)
        {
            string HesapKodu = tablotmp.Rows[i][0].ToString();
            string KategoriKodu = tablotmp.Rows[i][2].ToString();

            // The first row only records its code; after that, a change of code resets the running
            // total before this row's amount is added.
            if (DbHesapKodu == "")
                DbHesapKodu = HesapKodu;
            else if (DbHesapKodu != HesapKodu)
                DbBakiye = 0;

            if (AnaHesapKodu == "")
                AnaHesapKodu = KategoriKodu;
            else if (AnaHesapKodu != KategoriKodu)
                AnaBakiye = 0;

            decimal Borc = 0;
            decimal Alacak = 0;
            try
            {
                try { Borc = Convert.ToDecimal(tablotmp.Rows[i]["Borc"].ToString()); } catch { }
                try { Alacak = Convert.ToDecimal(tablotmp.Rows[i]["Alacak"].ToString()); } catch { }

                // E.g. account A with rows 100/0 then 0/30 gets Bakiye 100 then 70; a following
                // account B row with 50/0 starts over at 50.
                DbBakiye = DbBakiye + (Borc - Alacak);
                AnaBakiye = AnaBakiye + (Borc - Alacak);

                tablotmp.Rows[i]["Bakiye"] = DbBakiye;
                tablotmp.Rows[i]["BakiyeAnaHesap"] = AnaBakiye;

                // The previous codes are updated only when the writes above succeed; a failing row
                // leaves them at the earlier row's codes.
                DbHesapKodu = HesapKodu;
                AnaHesapKodu = KategoriKodu;
            }
            catch { }
        }
        return tablotmp;
    }

    /// <summary>
    /// Builds a new trial table from positional columns 0 to 12 of tablofis, splitting each row's
    /// net amount into a debit or credit balance and keeping rows according to balanceStatus. The
    /// input table is given the same TableName as the result.
    /// </summary>
    public static DataTable PeriodTrial2(DataTable tablofis, int balanceStatus)
    {
        tablofis.TableName = "MuhasebeBorcAlacakToplamiMizan";

        DataTable dtLedger = new DataTable();
        dtLedger.TableName = "MuhasebeBorcAlacakToplamiMizan";
        dtLedger.Columns.Add("Id");
        dtLedger.Columns.Add("HesapKodu");
        dtLedger.Columns.Add("HesapAdi");
        dtLedger.Columns.Add("OzelKod");
        dtLedger.Columns.Add("Seviye", System.Type.GetType("System.Int32"));
        dtLedger.Columns.Add("Kategori");
        dtLedger.Columns.Add("GrupKod");
        dtLedger.Columns.Add("GrupAdi");
        dtLedger.Columns.Add("GrupHesap", System.Type.GetType("System.Boolean"));
        dtLedger.Columns.Add("AltHesapSayisi", System.Type.GetType("System.Int32"));
        dtLedger.Columns.Add("Borc", System.Type.GetType("System.Decimal"));
        dtLedger.Columns.Add("Alacak", System.Type.GetType("System.Decimal"));
        dtLedger.Columns.Add("BorcBakiye", System.Type.GetType("System.Decimal"));
        dtLedger.Columns.Add("AlacakBakiye", System.Type.GetType("System.Decimal"));
        dtLedger.Columns.Add("NetBakiye", System.Type.GetType("System.Decimal"));
        dtLedger.Columns.Add("HesapAdiIngilizce");

        foreach (DataRow row in tablofis.Rows)
        {
            string Id = row[0].ToString();
            string HesapKodu = row[1].ToString();
            string HesapAdi = row[2].ToString();
            string _HesapAdiIngilizce = row[2].ToString();
            // Column 12 is optional; when it is absent the indexer throws and the name from column
            // 2 stays as the English name.
            try { _HesapAdiIngilizce = row[12].ToString(); } catch { }
            string OzelKod = row[3].ToString();
            int Seviye = 0;
            try { Seviye = Convert.ToInt32(row[4].ToString()); } catch { }
            string Kategori = row[5].ToString();
            string GrupKod = row[6].ToString();
            string GrupAdi = row[7].ToString();
            bool GrupHesap = false;
            try
            {
                // Only a value that parses to 1 marks a group account; anything else, including
                // text that does not parse, leaves it false.
                if (Convert.ToInt32(row[8].ToString()) == 1)
                    GrupHesap = true;
            }
            catch { }
            int AltHesapSayisi = 0;
            try { AltHesapSayisi = Convert.ToInt32(row[9].ToString()); } catch { }
            decimal Borc = 0;
            try { Borc = Convert.ToDecimal(row[10].ToString()); } catch { }
            decimal Alacak = 0;
            try { Alacak = Convert.ToDecimal(row[11].ToString()); } catch { }
            decimal BorcBakiye = 0;
            decimal AlacakBakiye = 0;
            // E.g. Borc 80, Alacak 120 gives NetBakiye -40, AlacakBakiye 40 and BorcBakiye 0.
            decimal NetBakiye = Borc - Alacak;
            if (NetBakiye > 0)
                BorcBakiye = NetBakiye;
            else if (NetBakiye < 0)
                AlacakBakiye = NetBakiye * -1;

            // 0 keeps every row, 1 only debit balances, 2 only credit balances, 3 rows with
            // either, 4 rows netting to zero, and any other value keeps every row. The -40 row
            // above passes 0, 2 and 3 but not 1 or 4.
            if (balanceStatus == 0)
                dtLedger.Rows.Add(Id, HesapKodu, HesapAdi, OzelKod, Seviye, Kategori, GrupKod, GrupAdi, GrupHesap, AltHesapSayisi, Borc, Alacak, BorcBakiye, AlacakBakiye, NetBakiye, _HesapAdiIngilizce);
            else if (balanceStatus == 1)
            {
                if (BorcBakiye > 0)
                    dtLedger.Rows.Add(Id, HesapKodu, HesapAdi, OzelKod, Seviye, Kategori, GrupKod, GrupAdi, GrupHesap, AltHesapSayisi, Borc, Alacak, BorcBakiye, AlacakBakiye, NetBakiye, _HesapAdiIngilizce);
            }
            else if (balanceStatus == 2)
            {
                if (AlacakBakiye > 0)
                    dtLedger.Rows.Add(Id, HesapKodu, HesapAdi, OzelKod, Seviye, Kategori, GrupKod, GrupAdi, GrupHesap, AltHesapSayisi, Borc, Alacak, BorcBakiye, AlacakBakiye, NetBakiye, _HesapAdiIngilizce);
            }
            else if (balanceStatus == 3) // aktif hesaplar
            {
                if (AlacakBakiye > 0 || BorcBakiye > 0)
                    dtLedger.Rows.Add(Id, HesapKodu, HesapAdi, OzelKod, Seviye, Kategori, GrupKod, GrupAdi, GrupHesap, AltHesapSayisi, Borc, Alacak, BorcBakiye, AlacakBakiye, NetBakiye, _HesapAdiIngilizce);
            }
            else if (balanceStatus == 4) // bakiyesi sıfırlanmış hesaplar
            {
                if (AlacakBakiye == 0 && BorcBakiye == 0)
                    dtLedger.Rows.Add(Id, HesapKodu, HesapAdi, OzelKod, Seviye, Kategori, GrupKod, GrupAdi, GrupHesap, AltHesapSayisi, Borc, Alacak, BorcBakiye, AlacakBakiye, NetBakiye, _HesapAdiIngilizce);
            }
            else
                dtLedger.Rows.Add(Id, HesapKodu, HesapAdi, OzelKod, Seviye, Kategori, GrupKod, GrupAdi, GrupHesap, AltHesapSayisi, Borc, Alacak, BorcBakiye, AlacakBakiye, NetBakiye, _HesapAdiIngilizce);
        }

        return dtLedger;
    }

    /// <summary>
    /// Fills amount and percentage columns in place, looking up the row's FisId in each of the
    /// three dictionaries.
    /// </summary>
    public static DataTable VatLedger(
        DataTable tablotmp,
        Dictionary<int, decimal> fisTutar391,
        Dictionary<int, decimal> fisTutar191,
        Dictionary<int, decimal> fisToplam600602)
    {
        for (int i = 0; i < tablotmp.Rows.Count; i++)
        {
            int fisId = 0;
            // A missing or non-numeric FisId becomes 0 and is looked up like any other key.
            try { fisId = Convert.ToInt32(tablotmp.Rows[i]["FisId"]); } catch { }

            decimal tutar391 = fisTutar391.ContainsKey(fisId) ? fisTutar391[fisId] : 0;
            decimal tutar191 = fisTutar191.ContainsKey(fisId) ? fisTutar191[fisId] : 0;
            // A FisId absent from fisToplam600602 uses 1 as divisor, so the percentage becomes the
            // absolute amount times 100; a total of zero or below gives 0.
            decimal toplam600602 = fisToplam600602.ContainsKey(fisId) ? fisToplam600602[fisId] : 1;

            // Tutar391 is stored as its absolute value while Tutar191 keeps its sign; both ratios
            // use absolute values. E.g. tutar391 -18 with a total of 120 gives Tutar391 18 and
            // Oran391 15.
            tablotmp.Rows[i]["Tutar391"] = Math.Abs(tutar391);
            tablotmp.Rows[i]["Tutar191"] = tutar191;
            tablotmp.Rows[i]["Oran391"] = toplam600602 > 0 ? Math.Abs(tutar391) / toplam600602 * 100 : 0;
            tablotmp.Rows[i]["Oran191"] = toplam600602 > 0 ? Math.Abs(tutar191) / toplam600602 * 100 : 0;
        }

        return tablotmp;
    }

    /// <summary>
    /// Tablodaki hesapların Seviye değerlerini hesap kodu hiyerarşisine göre yeniden hesaplar.
    /// Tek karakterli kodlar Seviye=-2, iki/üç karakterli kodlar Seviye=-1 olur. Daha uzun kodlar
    /// tablodaki en uzun önek ebeveyninin seviyesinin bir fazlasını alır; ebeveyni olmayanlar 0,
    /// ebeveyni ve çocuğu olmayanlar 1 olur.
    /// </summary>
    public static void RebuildLevels(DataTable tablo)
    {
        if (tablo == null || !tablo.Columns.Contains("HesapKodu") || !tablo.Columns.Contains("Seviye"))
            return;

        // Ebeveyn tespiti uzunluk sırasına göre yapılır; önek her zaman çocuğundan kısadır.
        var byCode = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in tablo.Rows)
        {
            var code = NormalizeHesapKodu(r["HesapKodu"]?.ToString() ?? "");
            if (!string.IsNullOrEmpty(code) && !byCode.ContainsKey(code))
                byCode.Add(code, r);
        }

        // OrderBy is stable, so codes of equal length keep table order, and every shorter code is
        // levelled before a longer one looks up its parent.
        var orderedCodes = byCode.Keys.OrderBy(k => k.Length).ToList();
        var rebuiltLevel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var kod in orderedCodes)
        {
            if (kod.Length == 1)
                rebuiltLevel[kod] = -2;
            else if (kod.Length == 2 || kod.Length == 3)
                rebuiltLevel[kod] = -1;
            else
            {
                string parent = null;
                // The scan stops at the first code not shorter than kod, and later matches
                // overwrite earlier ones, so parent ends as the longest shorter prefix. E.g. for
                // 12001 with 1, 12 and 120 present, parent is 120.
                foreach (var potential in orderedCodes)
                {
                    if (potential.Length >= kod.Length)
                        break;
                    if (kod.StartsWith(potential, StringComparison.OrdinalIgnoreCase))
                        parent = potential;
                }

                if (string.IsNullOrEmpty(parent))
                {
                    rebuiltLevel[kod] = 0;
                }
                else
                {
                    // The parent is shorter and already processed, so its level is present here;
                    // 12001 under 120 at -1 gets 0.
                    int parentLevel = rebuiltLevel.ContainsKey(parent) ? rebuiltLevel[parent] : -1;
                    rebuiltLevel[kod] = parentLevel + 1;
                }

                // Ebeveyni de çocuğu da olmayan hesapları Seviye=1'de başlat.
                bool hasChild = orderedCodes.Any(k =>
                    k.Length > kod.Length &&
                    k.StartsWith(kod, StringComparison.OrdinalIgnoreCase));

                // This also covers codes whose parent sits at -1. E.g. 12002 under 120 with no
                // longer code starting with it ends at 1, while 12001 with child 1200101 stays 0
                // and the child gets 1.
                if (kod.Length > 3 && rebuiltLevel[kod] == 0 && !hasChild)
                    rebuiltLevel[kod] = 1;
            }
        }

        // Rows whose normalized code is empty keep their existing Seviye.
        foreach (DataRow r in tablo.Rows)
        {
            var code = NormalizeHesapKodu(r["HesapKodu"]?.ToString() ?? "");
            if (!string.IsNullOrEmpty(code) && rebuiltLevel.ContainsKey(code))
                r["Seviye"] = rebuiltLevel[code];
        }
    }

    // Harf ve rakam dışındaki karakterleri atar, kalanları büyük harfe çevirir.
    private static string NormalizeHesapKodu(string code)
    {
        // char.IsLetterOrDigit keeps letters and digits of any script, and upper-casing is
        // culture-invariant.
        return new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }
}
