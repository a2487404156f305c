/*
 * Audits cheque and note slips for one company and period. Slips are selected by company,
 * inclusive date range, visibility and month set, and only active ones are kept unless cancelled
 * records are requested. Each slip's cheque/note movements are summed after being passed through
 * CekSenetTryTutar with the matching cheque or note card, and module-6 account movements are
 * summed per document id. Each slip is then checked against both sums, and missing items, amount
 * mismatches or movements left on cancelled slips become error findings in the "CEKSENET" group,
 * with per-type counters updated. BordroKapsami carries the query parameters so that its methods
 * can serve as filter predicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingAudit;

public sealed partial class MuhasebeDenetimMotoru
{
    private readonly Dictionary<string, DenetimGrupOzet> _gruplar = new();
    private readonly List<DenetimBulgu> _bulgular = new();
    private readonly HashSet<string> _hataliKayit = new();
    private readonly HashSet<string> _uyariliKayit = new();
    private readonly Dictionary<string, string> _denetimNotlari = new();
    private readonly Dictionary<int, string> _cariAdlari = new();

    private sealed partial class BordroKapsami
    {
        public string sirket;

        public DateTime bas;

        public DateTime bit;

        public AccountingAuditSnapshot erp;

        public HashSet<int> aylar;

        /// <summary>
        /// A slip passes only if its company matches and it has a date within bas..bit, both ends
        /// inclusive. A null date is rejected. If bit is 31 January at 00:00, a slip dated 31
        /// January 10:00 falls outside.
        /// </summary>
        internal bool TarihAraligindaMi(CekSenetBordrolari b)
        {
            if (b.SirketKodu == this.sirket)
            {
                DateTime? tarih = b.Tarih;
                if (tarih.HasValue)
                {
                    if (tarih.GetValueOrDefault() >= this.bas)
                    {
                        return tarih.GetValueOrDefault() <= this.bit;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Asks the snapshot whether the slip with this ID is visible under the
        /// "CekSenetBordrolari" table name.
        /// </summary>
        internal bool GorunurMu(CekSenetBordrolari x)
        {
            return this.erp.Visible("CekSenetBordrolari", x.ID);
        }

        internal bool AyUygunMu(CekSenetBordrolari b)
        {
            return MuhasebeDenetimMotoru.AyUygun(b.Tarih, this.aylar);
        }
    }

    /// <summary>
    /// Running totals for one key: movement count, amounts, and an optional account id.
    /// </summary>
    private sealed class HareketOzet
    {
        public int Adet;

        public decimal Tutar;

        public decimal Borc;

        public decimal Alacak;

        public int? CariId;

        public int VirmanSatir;
    }

    private sealed class DetayOzet
    {
        public int Adet;

        public decimal Net;

        public decimal Kdv;

        public decimal Genel;

        public decimal EkVergi;

        public decimal Tevkifat;

        public decimal IhracKdv;
    }

    /// <summary>
    /// Amount, currency amount, currency type and rate copied from a cheque or note card, looked up
    /// per movement during summing.
    /// </summary>
    private sealed class CekSenetKartTutar
    {
        public decimal Tutar;

        public decimal DovizTutari;

        public int DovizTuru;

        public decimal DovizKuru;
    }

    private sealed class DekontSatirOzet
    {
        public int? KalemTuru;

        public int? CariId;

        public int? KasaId;

        public int? BankaId;

        public int? PersonelId;

        public decimal Borc;

        public decimal Alacak;

        public decimal TryTutar;

        public decimal DovizKuru;
    }

    private static readonly decimal TutarTolerans = 0.05m;

    private static readonly short[] FaturaTurleri = new short[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

    private static readonly short[] SatisFaturaTurleri = new short[] { 3, 7, 8, 9, 10 };

    private static readonly short[] SatisBorcTurleri = new short[] { 6, 7, 8, 9 };

    private void CekSenetBordrolariDenetle(AccountingAuditSnapshot erp, string sirket, DateTime bas, DateTime bit, HashSet<int> aylar, DenetimFiltre filtre)
    {
        BordroKapsami kapsam = new BordroKapsami();
        kapsam.sirket = sirket;
        kapsam.bas = bas;
        kapsam.bit = bit;
        kapsam.erp = erp;
        kapsam.aylar = aylar;
        this.Ilerle("Çek senet bordroları okunuyor...");
        List<CekSenetBordrolari> bordrolar = kapsam.erp.CekSenetBordrolari.Where(kapsam.TarihAraligindaMi).ToList().Where(kapsam.GorunurMu).ToList();
        bordrolar = bordrolar.Where(kapsam.AyUygunMu).ToList();
        if (!filtre.IptalKayitlariniDaKontrolEt)
        {
            // A null Durumu counts as 0, so slips with no status are treated as active.
            bordrolar = bordrolar.Where(b => b.Durumu.GetValueOrDefault() == 0).ToList();
        }
        // Movements are filtered only by company, not by the selected slips, so movements of
        // unselected slips are read as well.
        var cekSenetHareketleri = kapsam.erp.CekSenetHareketleri.Where(h => h.SirketKodu == kapsam.sirket).Select(h => new { h.BordroId, h.CekSenetId, h.Cek, h.Senet, h.Tutar }).ToList();
        // Holds only the selected slips. A movement belonging to a filtered-out slip finds no type
        // here, so its type becomes 0.
        Dictionary<int, short?> bordroTurleri = new Dictionary<int, short?>();
        foreach (CekSenetBordrolari bordro in bordrolar)
        {
            bordroTurleri[bordro.ID] = bordro.Turu;
        }
        HashSet<int> cekIdleri = new HashSet<int>();
        HashSet<int> senetIdleri = new HashSet<int>();
        foreach (var hareket in cekSenetHareketleri)
        {
            int cekSenetId = hareket.CekSenetId.GetValueOrDefault();
            // Movements with a null or non-positive cheque/note id are left out of the card
            // lookups.
            if (cekSenetId <= 0)
            {
                continue;
            }
            bool senetMi = hareket.Senet.GetValueOrDefault();
            bool cekMi = hareket.Cek.GetValueOrDefault();
            // When neither flag is set, the slip type decides: types 11 to 14 mean a note and 1 to
            // 4 mean a cheque. For example, type 12 marks the movement as a note.
            if (!senetMi && !cekMi)
            {
                short? bordroTuru = null;
                if (hareket.BordroId.HasValue)
                {
                    bordroTurleri.TryGetValue(hareket.BordroId.Value, out bordroTuru);
                }
                int tur = bordroTuru.GetValueOrDefault();
                if (tur >= 11 && tur <= 14)
                {
                    senetMi = true;
                }
                else if (tur >= 1 && tur <= 4)
                {
                    cekMi = true;
                }
            }
            if (senetMi)
            {
                senetIdleri.Add(cekSenetId);
            }
            else if (cekMi)
            {
                cekIdleri.Add(cekSenetId);
            }
            else
            {
                // The kind is still unknown, so the id is queued for both card tables and
                // whichever card exists can be found later.
                cekIdleri.Add(cekSenetId);
                senetIdleri.Add(cekSenetId);
            }
        }
        Dictionary<int, CekSenetKartTutar> cekKartlari = new Dictionary<int, CekSenetKartTutar>();
        if (cekIdleri.Count > 0)
        {
            foreach (var cek in kapsam.erp.Cekler.Where(c => cekIdleri.Contains(c.Id)).Select(c => new { c.Id, c.Tutar, c.DovizTutari, c.DovizTuru, c.DovizKuru }).ToList())
            {
                cekKartlari[cek.Id] = new CekSenetKartTutar
                {
                    Tutar = D(cek.Tutar),
                    DovizTutari = D(cek.DovizTutari),
                    DovizTuru = cek.DovizTuru.GetValueOrDefault(1),
                    DovizKuru = D(cek.DovizKuru)
                };
            }
        }
        Dictionary<int, CekSenetKartTutar> senetKartlari = new Dictionary<int, CekSenetKartTutar>();
        if (senetIdleri.Count > 0)
        {
            foreach (var senet in kapsam.erp.Senetler.Where(s => senetIdleri.Contains(s.Id)).Select(s => new { s.Id, s.Tutar, s.DovizTutari, s.DovizTuru, s.DovizKuru }).ToList())
            {
                senetKartlari[senet.Id] = new CekSenetKartTutar
                {
                    Tutar = D(senet.Tutar),
                    DovizTutari = D(senet.DovizTutari),
                    DovizTuru = senet.DovizTuru.GetValueOrDefault(1),
                    DovizKuru = D(senet.DovizKuru)
                };
            }
        }
        Dictionary<int, HareketOzet> kalemOzetleri = new Dictionary<int, HareketOzet>();
        foreach (var hareket in cekSenetHareketleri)
        {
            // Unlike the first pass, ids of 0 or below are not skipped here. The lookups just find
            // no card, and the movement is still summed with a null card.
            int cekSenetId = hareket.CekSenetId.GetValueOrDefault();
            bool senetMi = hareket.Senet.GetValueOrDefault();
            bool cekMi = hareket.Cek.GetValueOrDefault();
            if (!senetMi && !cekMi)
            {
                short? bordroTuru = null;
                if (hareket.BordroId.HasValue)
                {
                    bordroTurleri.TryGetValue(hareket.BordroId.Value, out bordroTuru);
                }
                int tur = bordroTuru.GetValueOrDefault();
                if (tur >= 11 && tur <= 14)
                {
                    senetMi = true;
                }
                else if (tur >= 1 && tur <= 4)
                {
                    cekMi = true;
                }
            }
            // The card table is chosen the same way as in the first pass. With no kind known, the
            // note card is tried first and the cheque card second.
            CekSenetKartTutar cekSenetKartTutar = null;
            if (senetMi)
            {
                senetKartlari.TryGetValue(cekSenetId, out cekSenetKartTutar);
            }
            else if (cekMi)
            {
                cekKartlari.TryGetValue(cekSenetId, out cekSenetKartTutar);
            }
            else if (!senetKartlari.TryGetValue(cekSenetId, out cekSenetKartTutar))
            {
                cekKartlari.TryGetValue(cekSenetId, out cekSenetKartTutar);
            }
            // Item totals are keyed by the movement's BordroId and later read with each slip's ID.
            // These rows carry no debit, credit or account.
            HareketEkle(kalemOzetleri, hareket.BordroId, CekSenetTryTutar(D(hareket.Tutar), cekSenetKartTutar), decimal.Zero, decimal.Zero, null, false);
        }
        // Only module-6 account movements in the inclusive date range are read. The month set is
        // not applied here. They are keyed by HareketBelgeId, which is later matched against the
        // slip ID.
        var cariHareketHam = kapsam.erp.CariHareketleri.Where(h => h.SirketKodu == kapsam.sirket && h.HareketModul == 6 && h.Tarih >= kapsam.bas && h.Tarih <= kapsam.bit).Select(h => new { h.HareketBelgeId, h.Tutar, h.Borc, h.Alacak, h.CariId }).ToList();
        Dictionary<int, HareketOzet> cariOzetleri = new Dictionary<int, HareketOzet>();
        foreach (var cariHareket in cariHareketHam)
        {
            HareketEkle(cariOzetleri, cariHareket.HareketBelgeId, D(cariHareket.Tutar), D(cariHareket.Borc), D(cariHareket.Alacak), cariHareket.CariId, false);
        }
        DenetimGrupOzet denetimGrupOzet = this.GrupAl("CEKSENET", "Çek Senet Bordroları");
        this.Ilerle("Çek senet bordroları denetleniyor (" + bordrolar.Count + " kayıt)...");
        foreach (CekSenetBordrolari bordro in bordrolar)
        {
            this.NotKaydet("CEKSENET", bordro.ID, bordro.DenetimNotu);
            string turAdi = AccountingAuditNames.CekSenetBordro_Turu_SozelGetir(bordro.Turu.GetValueOrDefault());
            if (string.IsNullOrEmpty(turAdi))
            {
                turAdi = "Tür " + bordro.Turu.GetValueOrDefault();
            }
            // Each slip type gets its own bucket. For example, type 12 uses key "CS12" and label
            // "12 - <name>", and a null type falls to "CS0".
            DenetimTurOzet denetimTurOzet = this.TurAl(denetimGrupOzet, "CS" + bordro.Turu.GetValueOrDefault(), bordro.Turu.GetValueOrDefault() + " - " + turAdi, (int?)bordro.Turu);
            int hataSayisi = 0;
            int uyariSayisi = 0;
            decimal tutar = D(bordro.Tutar);
            bool iptal = bordro.Durumu.GetValueOrDefault() != 0;
            string cariAdi = this.CariAdi(bordro.CariId);
            HareketOzet kalemOzet = HareketGetir(kalemOzetleri, bordro.ID);
            HareketOzet cariOzet = HareketGetir(cariOzetleri, bordro.ID);
            if (iptal)
            {
                // For a cancelled slip, only leftover account movements are checked. Items are not
                // checked at all.
                if (cariOzet != null && cariOzet.Adet > 0)
                {
                    hataSayisi++;
                    this.BulguEkle(denetimGrupOzet, denetimTurOzet, "CARI", "Cari hareket", DenetimSeviye.Hata, bordro.Tarih, bordro.No, bordro.BelgeNo, cariAdi, tutar, cariOzet.Tutar, "İptal bordronun cari hareketi duruyor.", bordro.ID, 6, "CEKSENET", (int?)bordro.Turu, true, false, false);
                }
                this.KayitSay(denetimGrupOzet, denetimTurOzet, tutar, hataSayisi, uyariSayisi);
            }
            else
            {
                int detaySorun = 0;
                if (kalemOzet == null || kalemOzet.Adet == 0)
                {
                    detaySorun++;
                    denetimTurOzet.DetaySorun++;
                    this.BulguEkle(denetimGrupOzet, denetimTurOzet, "DETAY", "Bordro kalemleri", DenetimSeviye.Hata, bordro.Tarih, bordro.No, bordro.BelgeNo, cariAdi, tutar, decimal.Zero, "Bordronun çek/senet kalemi yok.", bordro.ID, 6, "CEKSENET", (int?)bordro.Turu, false, false, false);
                }
                else
                {
                    denetimTurOzet.DetayBagli++;
                    // A zero or negative slip total skips the amount comparison, but a slip with
                    // no items is still flagged above.
                    if (tutar > decimal.Zero && !TutarUyumlu(kalemOzet.Tutar, tutar))
                    {
                        detaySorun++;
                        denetimTurOzet.DetaySorun++;
                        string aciklama = "Kalem toplamı bordro tutarı ile uyuşmuyor. Kalem: " + kalemOzet.Tutar.ToString("N2") + " (" + kalemOzet.Adet + " adet)";
                        this.BulguEkle(denetimGrupOzet, denetimTurOzet, "DETAY", "Bordro kalemleri", DenetimSeviye.Hata, bordro.Tarih, bordro.No, bordro.BelgeNo, cariAdi, tutar, kalemOzet.Tutar, aciklama, bordro.ID, 6, "CEKSENET", (int?)bordro.Turu, false, false, false);
                    }
                }
                hataSayisi += detaySorun;
                // Reported after every non-cancelled slip, passing the problem count even when it
                // is zero.
                this.KontrolSonuc(denetimTurOzet, "DETAY", "Bordro kalemleri", true, detaySorun, 0);
                // The account check applies only when the account id is positive and Teminat is
                // not set. Other slips add nothing to CariBagli or CariSorun.
                if (bordro.CariId.GetValueOrDefault() > 0 && !bordro.Teminat.GetValueOrDefault())
                {
                    denetimTurOzet.CariBagli++;
                    int cariSorun = 0;
                    if (cariOzet == null || cariOzet.Adet == 0)
                    {
                        cariSorun++;
                        denetimTurOzet.CariSorun++;
                        this.BulguEkle(denetimGrupOzet, denetimTurOzet, "CARI", "Cari hareket", DenetimSeviye.Hata, bordro.Tarih, bordro.No, bordro.BelgeNo, cariAdi, tutar, decimal.Zero, "Cari bağlı bordronun cari hareketi yok.", bordro.ID, 6, "CEKSENET", (int?)bordro.Turu, false, false, false);
                    }
                    else
                    {
                        // The summed Tutar is used unless it is zero, in which case debit plus
                        // credit is used. For example, Tutar 0, Borc 1000 and Alacak 0 give 1000
                        // to compare.
                        decimal cariTutar = cariOzet.Tutar != decimal.Zero ? cariOzet.Tutar : cariOzet.Borc + cariOzet.Alacak;
                        if (!TutarUyumlu(cariTutar, tutar))
                        {
                            cariSorun++;
                            denetimTurOzet.CariSorun++;
                            this.BulguEkle(denetimGrupOzet, denetimTurOzet, "CARI", "Cari hareket", DenetimSeviye.Hata, bordro.Tarih, bordro.No, bordro.BelgeNo, cariAdi, tutar, cariTutar, "Cari hareket tutarı bordro tutarı ile uyuşmuyor.", bordro.ID, 6, "CEKSENET", (int?)bordro.Turu, false, false, false);
                        }
                    }
                    hataSayisi += cariSorun;
                    this.KontrolSonuc(denetimTurOzet, "CARI", "Cari hareket", true, cariSorun, 0);
                }
                // Both branches finish by adding the slip's total and its error and warning counts
                // to the group and type summaries.
                this.KayitSay(denetimGrupOzet, denetimTurOzet, tutar, hataSayisi, uyariSayisi);
            }
        }
    }

    public MuhasebeDenetimMotoru()
    {
    }
}
