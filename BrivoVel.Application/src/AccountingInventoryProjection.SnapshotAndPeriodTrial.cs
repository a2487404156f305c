/*
 * Builds an account trial-balance table from an in-memory Snapshot of ERP lists held in this.data.
 * PeriodTrial first takes the chart of accounts from the snapshot and narrows it by the Report*
 * settings. It then sums each account's debit and credit movements up to the end of the report's
 * end date. Each account becomes one DataTable row, and a balance-status setting decides which
 * rows are added. The Snapshot builds its per-id lookups on the first call and reuses them
 * afterwards, so changes made to its lists after that are not seen.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Data.Common;
using BrivoVel.Application;

namespace BrivoVel.Application
{
  public sealed partial class AccountingInventoryProjection
  {
    /// <summary>
    /// Project record; PeriodTrial reads only Id and Adi, to turn the selected project ids into a
    /// name list.
    /// </summary>
    public sealed class ProjeKodlari
    {
      public int Id { get; set; }
      public string Kodu { get; set; }
      public string Adi { get; set; }
      public int? Durumu { get; set; }
      public int? Turu { get; set; }
      public string TurAdi { get; set; }
      public string BolumKodu { get; set; }
      public string SirketKodu { get; set; }
    }

    /// <summary>
    /// Cost-centre record; PeriodTrial reads only Id and Adi, to turn the selected cost-centre ids
    /// into a name list.
    /// </summary>
    public sealed class MasrafMerkezleri
    {
      public int Id { get; set; }
      public string Kodu { get; set; }
      public string Adi { get; set; }
      public string GrupKodu { get; set; }
      public string SirketKodu { get; set; }
    }

    public sealed class Malzeme
    {
      public int MalzemeId { get; set; }
      public short Turu { get; set; }
      public string Kodu { get; set; }
      public string Adi { get; set; }
      public string Kategorikodu { get; set; }
      public string AltKategorikodu { get; set; }
      public string GrupKodu { get; set; }
      public string Ozelkod1 { get; set; }
      public string Ozelkod2 { get; set; }
      public string Ozelkod3 { get; set; }
      public string Ozelkod4 { get; set; }
      public string Ozelkod5 { get; set; }
      public decimal? Kdv { get; set; }
      public decimal? AlisKdv { get; set; }
      public string OdemeKodu { get; set; }
      public int? StokDurmaGunSayisi { get; set; }
      public string Brm1 { get; set; }
      public string Brm2 { get; set; }
      public decimal? Brm2Carpan { get; set; }
      public string Brm3 { get; set; }
      public decimal? Brm3Carpan { get; set; }
      public string Aciklama1 { get; set; }
      public string Aciklama2 { get; set; }
      public bool? Aktif { get; set; }
      public decimal? Brm1NetKg { get; set; }
      public decimal? Brm1BrutKg { get; set; }
      public string SirketKodu { get; set; }
      public string BolumKodu { get; set; }
      public int? MalzemeSinifId { get; set; }
      public decimal? En { get; set; }
      public decimal? Boy { get; set; }
      public decimal? Yukseklik { get; set; }
      public string OlcuBrm { get; set; }
      public string GtipKodu { get; set; }
      public decimal? EkVergiOrani { get; set; }
      public string EkVergiKodu { get; set; }
      public string UretimYeriUlke { get; set; }
      public decimal? EtiketCarpan { get; set; }
      public decimal? EtiketBolen { get; set; }
      public bool? RaporlardaGizle { get; set; }
    }

    public sealed partial class BelgeDetaylari
    {
      /// <summary>
      /// MalzemeId is the grouping key for Snapshot.MaterialMovements; rows with a null MalzemeId
      /// are grouped under 0.
      /// </summary>
      public short? Turu { get; set; }
      public int? MalzemeId { get; set; }
      public short? GirisCikisKodu { get; set; }
      public decimal? AnaMiktari { get; set; }
      public decimal? Net { get; set; }
      public decimal? Kdv { get; set; }
      public string AmbarKodu { get; set; }
      public string SirketKodu { get; set; }
      public string BolumKodu { get; set; }
      public int? PlasiyerId { get; set; }
      public DateTime? Tarih { get; set; }
      public short? DovizTuru { get; set; }
      public int? MasrafMerkeziId { get; set; }
      public bool? GizliBelge { get; set; }
      public decimal? EkVergiOrani { get; set; }
      public string EkVergiKodu { get; set; }
    }

    /// <summary>
    /// CheckState always reports Checked, whatever Value holds.
    /// </summary>
    sealed record Choice(object Value)
    {
      public CheckState CheckState
      {
        get { return CheckState.Checked; }
      }
    }

    sealed class Choices
    {
      /// <summary>
      /// Returns the same instance, so Properties.Items and Items are the same list.
      /// </summary>
      public Choices Properties
      {
        get { return this; }
      }

      public List<Choice> Items = new List<Choice>();
    }

    sealed class Input
    {
      public DateTime DateTime;
      public int SelectedIndex;
    }

    /// <summary>
    /// Holds the loaded lists; lookup methods below index some of them by an integer id.
    /// </summary>
    public sealed class Snapshot : IDisposable
    {
      public List<ProjeKodlari> ProjeKodlari { get; set; } = new List<ProjeKodlari>();
      public List<MasrafMerkezleri> MasrafMerkezleri { get; set; } = new List<MasrafMerkezleri>();
      public List<Malzeme> Malzemeler { get; set; } = new List<Malzeme>();
      public List<BelgeDetaylari> BelgeDetaylari { get; set; } = new List<BelgeDetaylari>();
      public List<MalzemeAltKategoriler> MalzemeAltKategoriler { get; set; } = new List<MalzemeAltKategoriler>();
      public List<MalzemeKategorileri> MalzemeKategorileri { get; set; } = new List<MalzemeKategorileri>();
      public List<MalzemeBarkodlari> MalzemeBarkodlari { get; set; } = new List<MalzemeBarkodlari>();
      public List<Fiyatlar> Fiyatlar { get; set; } = new List<Fiyatlar>();
      public List<SiparisDetaylari> SiparisDetaylari { get; set; } = new List<SiparisDetaylari>();
      public List<Cari> Cariler { get; set; } = new List<Cari>();
      public List<Plasiyer> Plasiyer { get; set; } = new List<Plasiyer>();
      public List<CariHareketleri> CariHareketleri { get; set; } = new List<CariHareketleri>();
      public List<Dovizturleri> Dovizturleri { get; set; } = new List<Dovizturleri>();
      public List<DovizKurlari> DovizKurlari { get; set; } = new List<DovizKurlari>();

      public List<MuhasebeHesapPlani> MuhasebeHesapPlani { get; set; } = new List<MuhasebeHesapPlani>();

      public List<MuhasebeFisDetaylari> MuhasebeFisDetaylari { get; set; } = new List<MuhasebeFisDetaylari>();

      /// <summary>
      /// Each of these lookup fields stays null until its method is first called. It is then built
      /// once from the current list and reused, so rows added to a list later, or a list replaced
      /// through its setter, are not reflected.
      /// </summary>
      private ILookup<int, BelgeDetaylari> materialMovements;
      private ILookup<int, Fiyatlar> prices;
      private ILookup<int, MalzemeBarkodlari> barcodes;
      private ILookup<int, SiparisDetaylari> orders;
      private ILookup<int, CariHareketleri> customerMovements;
      private ILookup<int, MuhasebeFisDetaylari> accountMovements;

      /// <summary>
      /// Looks up a material id's movements. An id with no rows yields an empty sequence, not null,
      /// because ILookup returns an empty group for missing keys.
      /// </summary>
      public IEnumerable<BelgeDetaylari> MaterialMovements(int id)
      {
        ILookup<int, BelgeDetaylari> ILookup;
        if ((ILookup = materialMovements) == null)
        {
          // The key uses GetValueOrDefault, so rows whose MalzemeId is null land under key 0, and
          // MaterialMovements(0) returns them.
          return (materialMovements = BelgeDetaylari.ToLookup((BelgeDetaylari r) => r.MalzemeId.GetValueOrDefault()))[id];
        }

        return ILookup[id];
      }

      public IEnumerable<Fiyatlar> MaterialPrices(int id)
      {
        ILookup<int, Fiyatlar> ILookup;
        if ((ILookup = prices) == null)
        {
          // Same lazy pattern keyed on Fiyatlar.MalzemeId; null ids fall under 0.
          return (prices = Fiyatlar.ToLookup((Fiyatlar r) => r.MalzemeId.GetValueOrDefault()))[id];
        }

        return ILookup[id];
      }

      public IEnumerable<MalzemeBarkodlari> MaterialBarcodes(int id)
      {
        ILookup<int, MalzemeBarkodlari> ILookup;
        if ((ILookup = barcodes) == null)
        {
          // Same lazy pattern keyed on MalzemeBarkodlari.MalzemeId; null ids fall under 0.
          return (barcodes = MalzemeBarkodlari.ToLookup((MalzemeBarkodlari r) => r.MalzemeId.GetValueOrDefault()))[id];
        }

        return ILookup[id];
      }

      public IEnumerable<SiparisDetaylari> MaterialOrders(int id)
      {
        ILookup<int, SiparisDetaylari> ILookup;
        if ((ILookup = orders) == null)
        {
          // Same lazy pattern keyed on SiparisDetaylari.MalzemeId; null ids fall under 0.
          return (orders = SiparisDetaylari.ToLookup((SiparisDetaylari r) => r.MalzemeId.GetValueOrDefault()))[id];
        }

        return ILookup[id];
      }

      public IEnumerable<CariHareketleri> CustomerMovements(int id)
      {
        ILookup<int, CariHareketleri> ILookup;
        if ((ILookup = customerMovements) == null)
        {
          // Keyed on CariId; movements with a null CariId are grouped under 0.
          return (customerMovements = CariHareketleri.ToLookup((CariHareketleri r) => r.CariId.GetValueOrDefault()))[id];
        }

        return ILookup[id];
      }

      public IEnumerable<MuhasebeFisDetaylari> AccountMovements(int id)
      {
        ILookup<int, MuhasebeFisDetaylari> ILookup;
        if ((ILookup = accountMovements) == null)
        {
          // Keyed on HesapId. PeriodTrial calls this once per account id, so the lookup is built
          // on the first account and every later account reuses it.
          return (accountMovements = MuhasebeFisDetaylari.ToLookup((MuhasebeFisDetaylari r) => r.HesapId.GetValueOrDefault()))[id];
        }

        return ILookup[id];
      }

      /// <summary>
      /// Holds no resources, so there is nothing to release.
      /// </summary>
      public void Dispose()
      {
      }
    }

    /// <summary>
    /// Returns one row per distinct account code. Each row holds cumulative debit and credit up to
    /// the end date, the split balance, the net balance and descriptive columns.
    /// </summary>
    public DataTable PeriodTrial()
    {
      Snapshot erp = this.data;
      DataTable dataTable = PeriodTable();

      DataRow row;
      // Accounts with a null Kod are dropped. DefaultIfEmpty followed by the null check leaves an
      // empty sequence when no accounts remain. The query is deferred, so the filters added below
      // compose with it and run only when the loop at the bottom enumerates it. Grup is the first
      // character of Kod.
      var hesaplar3 = erp.MuhasebeHesapPlani.Where(muhasebe => muhasebe.Kod != null).DefaultIfEmpty().Where(muhasebe => muhasebe != null).OrderBy(muhasebe => muhasebe.Kod)
                  .Select(muhasebe => new
                  {
                    Id = muhasebe.Id,
                    Kod = muhasebe.Kod,
                    Adi = muhasebe.Adi,
                    HesapTuru = muhasebe.HesapTuru,
                    HesapTuruAdi = muhasebe.HesapTuruAdi,
                    OzelKodu = muhasebe.OzelKodu,
                    CariHesapTipi = muhasebe.CariHesapTipi,
                    CariHesapTipiAdi = muhasebe.CariHesapTipiAdi,
                    AnaHesap = muhasebe.AnaHesap,
                    AnaHesapAdi = muhasebe.AnaHesapAdi,
                    NameTurkish = muhasebe.Adi,
                    NameEnglish = muhasebe.NameEnglish,
                    Grup = muhasebe.Kod.Substring(0, 1)
                  });

      // An empty filter list means no filtering by that setting.
      if (ReportGelenMuhasebeOzelKodlari.Count() > 0)
      {
        hesaplar3 = hesaplar3.Where(muhasebe => ReportGelenMuhasebeOzelKodlari.Contains(muhasebe.OzelKodu));
      }

      if (ReportGelenMuhasebeHesapGrupKodlari.Count() > 0)
      {
        hesaplar3 = hesaplar3.Where(muhasebe => ReportGelenMuhasebeHesapGrupKodlari.Contains(muhasebe.Grup));
      }
      // The bounds are inclusive and use string.CompareTo, a culture-sensitive text comparison,
      // not a numeric one; with a start of "120", code "1201" passes and "12" does not.
      if (ReportGelenMuhasebeKodBaslangic != "" && ReportGelenMuhasebeKodBaslangic != null)
      {
        hesaplar3 = hesaplar3.Where(muhasebe => muhasebe.Kod.CompareTo(ReportGelenMuhasebeKodBaslangic) >= 0);
      }
      if (ReportGelenMuhasebeKodBitis != "" && ReportGelenMuhasebeKodBitis != null)
      {
        hesaplar3 = hesaplar3.Where(muhasebe => muhasebe.Kod.CompareTo(ReportGelenMuhasebeKodBitis) <= 0);
      }
      // Keeps the first plan entry per code, so each code gives one row. Codes that occur more
      // than once are detected separately as bakiyeCift.
      hesaplar3 = hesaplar3.GroupBy(muhasebe => muhasebe.Kod).Select(grup => grup.First());

      // Builds a comma-terminated list of project names; ids 3 and 7 named A and B give "A,B,". An
      // unknown id adds just ",", because the null name concatenates as empty.
      String projeler = "";
      foreach (int projeid in ReportGelenProjeIdleri)
      {
        try
        {
          string proje = erp.ProjeKodlari
            .Where(p => p.Id == projeid)
            .FirstOrDefault()?.Adi;
          projeler = projeler + proje + ",";
        }
        catch (Exception)
        {
          // ignored
        }
      }
      // Same comma-terminated name list, built for the selected cost centres.
      String masrafmerkezleri = "";
      foreach (int projeid in ReportGelenMasrafMerkeziIdleri)
      {
        try
        {
          string mm = erp.MasrafMerkezleri
            .Where(p => p.Id == projeid)
            .FirstOrDefault()?.Adi;
          masrafmerkezleri = masrafmerkezleri + mm + ",";
        }
        catch (Exception)
        {
          // ignored
        }
      }
      foreach (var muplan in hesaplar3)
      {
        Cancel();
        row = dataTable.NewRow();
        decimal Borc = 0;
        decimal Alacak = 0;
        decimal Bakiyeborc = 0;
        decimal Bakiyealacak = 0;
        DateTime today = System.DateTime.Today;
        // Indentation depth for the code column; it stays 0 unless level shifting is enabled and
        // AccountLevel succeeds.
        int SacKumeSayisi = 0;

        bool bakiyeCift = false;
        try
        {
          // Counts every plan entry with this code, including ones the GroupBy collapsed; more
          // than one marks the code as duplicated.
          int sayim = erp.MuhasebeHesapPlani.Where(p => p.Kod == muplan.Kod).Count();
          if (sayim > 1)
          {
            bakiyeCift = true;
          }
        }
        catch (Exception)
        {
          // ignored
        }

        if (this.GelenMuhasebeGrupKaydirmayapilsin)
        {
          try
          {
            // If AccountLevel throws, the exception is swallowed and the depth stays 0.
            SacKumeSayisi = AccountLevel(muplan.Kod);
          }
          catch (Exception)
          {
          }
        }

        DateTime sontarih;
        DateTime bastarih;

        // Moves the end to late on the end date, so movements dated any time that day are
        // included; a noon end date becomes 23:59:59.059 of that day.
        sontarih = this.ReportGelenTarihbit.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(59);
        bastarih = this.ReportGelenTarihbas.Date;

        if (bakiyeCift == true)
        {
          // For a duplicated code, Borc and Alacak keep accumulating across every entry sharing
          // the code. The split balance is recomputed after each entry, so the final values
          // reflect the combined totals. Entries with 100/0 and then 0/150 end with Borc 100,
          // Alacak 150 and Bakiyealacak 50.
          foreach (MuhasebeHesapPlani hesap in erp.MuhasebeHesapPlani.Where(p => p.Kod == muplan.Kod))
          {
            var hareketler = erp.AccountMovements(hesap.Id).Where(har => har.Tarih <= sontarih).OrderBy(har => har.Id);

            // With one selected cost centre, movements must match it exactly. With several, they
            // must be in the set. With none, all are counted. When a filter applies, movements
            // with a null MasrafMerkeziId are excluded.
            if (ReportGelenMasrafMerkeziIdleri.Count() == 1)
            {
              hareketler = erp.AccountMovements(hesap.Id).Where(har => har.Tarih <= sontarih && har.MasrafMerkeziId == ReportGelenMasrafMerkeziIdleri.First()).OrderBy(har => har.Id);
            }
            else if (ReportGelenMasrafMerkeziIdleri.Count() > 1)
            {
              hareketler = erp.AccountMovements(hesap.Id).Where(har => har.Tarih <= sontarih && har.MasrafMerkeziId is int mm && ReportGelenMasrafMerkeziIdleri.Contains(mm)).OrderBy(har => har.Id);
            }

            foreach (MuhasebeFisDetaylari har in hareketler)
            {
              Borc = Borc + (decimal)har.Borc;
              Alacak = Alacak + (decimal)har.Alacak;
            }
            if (Borc - Alacak > 0)
            {
              Bakiyeborc = Borc - Alacak;
              Bakiyealacak = 0;
            }
            else if (Borc - Alacak < 0)
            {
              Bakiyealacak = (Borc - Alacak) * -1;
              Bakiyeborc = 0;
            }
            else
            {
              Bakiyeborc = 0;
              Bakiyealacak = 0;
            }
          }

        }
        else
        {
          // Single-entry path, using the same date and cost-centre rules. With no else branch, a
          // zero difference leaves both split balances at their initial 0.
          var hareketler = erp.AccountMovements(muplan.Id).Where(har => har.Tarih <= sontarih).OrderBy(har => har.Id);

          if (ReportGelenMasrafMerkeziIdleri.Count() == 1)
          {
            hareketler = erp.AccountMovements(muplan.Id).Where(har => har.Tarih <= sontarih && har.MasrafMerkeziId == ReportGelenMasrafMerkeziIdleri.First()).OrderBy(har => har.Id);
          }
          else if (ReportGelenMasrafMerkeziIdleri.Count() > 1)
          {
            hareketler = erp.AccountMovements(muplan.Id).Where(har => har.Tarih <= sontarih && har.MasrafMerkeziId is int mm && ReportGelenMasrafMerkeziIdleri.Contains(mm)).OrderBy(har => har.Id);
          }

          foreach (MuhasebeFisDetaylari har in hareketler)
          {
            Borc = Borc + (decimal)har.Borc;
            Alacak = Alacak + (decimal)har.Alacak;
          }
          if (Borc - Alacak > 0)
          {
            Bakiyeborc = Borc - Alacak;
            Bakiyealacak = 0;
          }
          else if (Borc - Alacak < 0)
          {
            Bakiyealacak = (Borc - Alacak) * -1;
            Bakiyeborc = 0;
          }
        }
        // One space per level, prefixed to the code so deeper accounts appear indented.
        string bosluklar = "";
        for (int i = 0; i < SacKumeSayisi; i++)
        {
          bosluklar = bosluklar + " ";
        }
        row[0] = bosluklar + muplan.Kod; //Hesap Kodu
        row[1] = muplan.Adi;
        // Columns 2–6 are filled for every row, including duplicated codes.
        row[2] = Borc; //ilk borc
        row[3] = Alacak; //ilk alacak
        row[4] = Bakiyeborc; //ilk borc bakiye
        row[5] = Bakiyealacak; //ilk alacak bakiye
        row[6] = Borc - Alacak; //son bakiye
        row[7] = muplan.OzelKodu;
        row[8] = muplan.AnaHesap;
        row[9] = muplan.AnaHesapAdi;
        row[10] = SacKumeSayisi;
        row[11] = bakiyeCift;

        if (bakiyeCift == false)
        {
          // Columns 12–16 are written only for non-duplicated codes; for duplicated codes this
          // method leaves them unset.
          row[12] = Borc; //son borc
          row[13] = Alacak; //son alacak
          row[14] = Bakiyeborc; //son borc bakiye
          row[15] = Bakiyealacak;    //son alacak bakiye
          row[16] = Borc - Alacak; //son bakiye
        }

        // Columns 17 and 18 repeat the same cost-centre and project name lists on every row.
        row[17] = masrafmerkezleri;
        row[18] = projeler;
        row[19] = muplan.NameEnglish;

        //Burada raporu filtreleyelim
        if (ReportGelenBorcAlacakDurumStatusu == 0)
        {
          // Status 0, and any value other than 1–4, adds every row. 1 keeps debit balances, 2
          // keeps credit balances, 3 keeps any non-zero balance and 4 keeps only zero balances.
          dataTable.Rows.Add(row);
        }
        else if (ReportGelenBorcAlacakDurumStatusu == 1)
        {
          if (Bakiyeborc > 0)
          {
            dataTable.Rows.Add(row);
          }
        }
        else if (ReportGelenBorcAlacakDurumStatusu == 2)
        {
          if (Bakiyealacak > 0)
          {
            dataTable.Rows.Add(row);
          }
        }
        else if (ReportGelenBorcAlacakDurumStatusu == 3)
        {
          if (Bakiyealacak > 0 || Bakiyeborc > 0)
          {
            dataTable.Rows.Add(row);
          }
        }
        else if (ReportGelenBorcAlacakDurumStatusu == 4)
        {
          if (Bakiyealacak == 0 && Bakiyeborc == 0)
          {
            dataTable.Rows.Add(row);
          }
        }
        else
        {
          dataTable.Rows.Add(row);
        }
      }
      // Rows are in ascending code order, as set by the OrderBy before grouping.
      return dataTable;
    }

  }
}
