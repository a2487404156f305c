/*
 * Builds a collection-performance dashboard from current-account movement rows. The SQL text
 * fetches debit and credit movements, and Calculate walks them one account at a time, turning each
 * row into a debit or a credit amount. For each account, CariFifo matches credits to debits in
 * list order (FIFO). It adds every matched debit into shared per-day, per-week, ageing, segment
 * and per-account accumulators, and into a detail table. Calculate then derives cumulative chart
 * series, DSO and the summary DataTables. Input must be grouped by account, because an account is
 * processed as soon as its id changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>
/// Tahsilat performans konsolu hesapları.
///
///  * Performans oranı, FİFO ile borca dağıtılmış tutara göre hesaplanır;
///    borcu aşan tahsilat sonraki borca taşınır.
///  * Günlük performans grafiği gerçek tahsilat hareketinden çizilir.
///  * Sorumlu filtresi tahsilat tarafına da uygulanır.
///
/// DSO = Σ(tutar × gecikme gün) / tutar; vadesi geçmiş açık kısım bugüne
/// kadar gecikmiş sayılır.
/// </summary>
public static class CollectionPerformance
{
    /// <summary>
    /// ORDER BY CariId, Tarih, ID is what Calculate relies on: an account's rows are adjacent, and
    /// credits come oldest first, so FIFO uses earlier payments first. Hidden documents, rows with
    /// a zero GirisCikisKodu and rows with both amounts zero are excluded. Nulls become 0, except
    /// KullanimTuru and SektorKodu, which become -1, and texts, which become empty strings.
    /// </summary>
    public const string HamSql = @"
SELECT
    h.ID,
    h.CariId,
    h.Tarih,
    h.Vade,
    CAST(ISNULL(h.Borc, 0) AS decimal(18, 5)) AS Borc,
    CAST(ISNULL(h.Alacak, 0) AS decimal(18, 5)) AS Alacak,
    CAST(ISNULL(h.DovizTutar, 0) AS decimal(18, 5)) AS DovizTutar,
    CAST(ISNULL(h.DovizTuru, 0) AS int) AS DovizTuru,
    CAST(ISNULL(h.PlasiyerId, 0) AS int) AS HareketPlasiyerId,
    CAST(ISNULL(c.PlasiyerId, 0) AS int) AS CariPlasiyerId,
    CAST(ISNULL(h.OdemePlanlandi, 0) AS int) AS OdemePlanlandi,
    ISNULL(c.Kodu, '') AS CariKodu,
    ISNULL(c.Adi, '') AS CariAdi,
    ISNULL(c.GrupKodu, '') AS GrupKodu,
    CAST(ISNULL(c.KullanimTuru, -1) AS int) AS KullanimTuru,
    CAST(ISNULL(c.SektorKodu, -1) AS int) AS SektorKodu
FROM CariHareketleri h
INNER JOIN Cariler c  ON c.CariId = h.CariId
WHERE h.SirketKodu = @company
  AND h.CariId IS NOT NULL
  AND ISNULL(h.GizliBelge, 0) = 0
  AND ISNULL(h.GirisCikisKodu, 0) <> 0
  AND (ISNULL(h.Borc, 0) <> 0 OR ISNULL(h.Alacak, 0) <> 0)
ORDER BY h.CariId, h.Tarih, h.ID";

    /// <summary>
    /// Used only for the "dd.MM" date labels of the weekly table.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Cariye ve tarihe göre sıralı ham hareket satırlarından tüm kartları hesaplar.
    /// </summary>
    public static TahsilatKonsolSonuc Calculate(TahsilatKonsolFiltre filtre, List<TahsilatKonsolHamSatir> ham, Dictionary<int, string> plasiyerAd, DateTime today)
    {
        // Preconditions. A blank company code is rejected here, although the calculation itself
        // does not read it again.
        if (filtre is null) throw new InvalidOperationException("Filtre boş.");
        if (string.IsNullOrWhiteSpace(filtre.SirketKodu)) throw new InvalidOperationException("Şirket seçili değil.");
        // Time parts are dropped so all later day differences count whole calendar days.
        DateTime bas = filtre.Baslangic.Date;
        DateTime bit = filtre.Bitis.Date;
        DateTime tb = filtre.TahsilatBaslangic.Date;
        DateTime tbit = filtre.TahsilatBitis.Date;
        if (bit < bas) throw new InvalidOperationException("Bitiş tarihi başlangıçtan önce olamaz.");
        if (tbit < tb) throw new InvalidOperationException("Tahsilat bitiş tarihi başlangıçtan önce olamaz.");
        // The chart spans both ranges together, from the earlier start to the later end. Example:
        // debts 1–31 Mar, collections 15 Feb–10 Mar give grafikBas 15 Feb and 45 days (non-leap
        // year).
        DateTime grafikBas = bas < tb ? bas : tb;
        int gunAdet = (int)((bit > tbit ? bit : tbit) - grafikBas).TotalDays + 1;
        // 731 days allows two years including one leap day; larger spans are refused before any
        // array is allocated.
        if (gunAdet > 731)
            throw new InvalidOperationException("Borç ve tahsilat tarih aralığı birlikte en fazla 24 ay olabilir.");
        // The comparison period has the same length and ends the day before the chart starts. With
        // 45 days from 15 Feb, it runs from 1 Jan to 14 Feb.
        DateTime oncekiBitis = grafikBas.AddDays(-1);
        DateTime oncekiBas = oncekiBitis.AddDays(-(gunAdet - 1));
        DateTime bugun = today.Date;
        // Weeks are the ceiling of report days divided by 7, never less than one. A 31-day report
        // gives (31+6)/7 = 5 weeks, the last one covering 3 days.
        int raporGunSayisi = (int)(bit - bas).TotalDays + 1;
        int haftaSayisi = Math.Max(1, (raporGunSayisi + 6) / 7);

        // Currency code defaults to "TRY" only when null; the symbol also falls back when blank.
        var sonuc = new TahsilatKonsolSonuc
        {
            OncekiBaslangic = oncekiBas,
            OncekiBitis = oncekiBitis,
            ParaBirimi = filtre.ParaBirimi ?? "TRY",
            Simge = string.IsNullOrWhiteSpace(filtre.Simge) ? "₺" : filtre.Simge,
            TahsilatIslemTarihi = filtre.TahsilatIslemTarihi,
            TahsilatBaslangic = tb,
            TahsilatBitis = tbit,
            Gunler = new List<TahsilatKonsolGun>(gunAdet)
        };
        // One slot per chart day; index i is grafikBas plus i days.
        var gunler = new TahsilatKonsolGun[gunAdet];
        for (int i = 0; i < gunAdet; i++)
            gunler[i] = new TahsilatKonsolGun { Tarih = grafikBas.AddDays(i) };

        // Each week row has six slots: [0] is the amount falling due that week, and [1]..[5] hold
        // that amount split by the GecikmeDilimi delay band plus one.
        var haftalar = new decimal[haftaSayisi][];
        for (int i = 0; i < haftaSayisi; i++) haftalar[i] = new decimal[6];
        // Four ageing buckets from YasKovasi: open amounts of debts due in the report period and
        // in the comparison period.
        var yasCari = new decimal[4];
        var yasOnceki = new decimal[4];
        // Group codes are compared ignoring case in the current culture, so codes differing only
        // in case share one segment.
        var segmentler = new Dictionary<string, SegmentBirikim>(StringComparer.CurrentCultureIgnoreCase);
        var cariler = new Dictionary<int, CariBirikim>();
        DataTable detay = DetayTablosu();

        // Buffers for the account currently being read; they are emptied on every account switch.
        var borclar = new List<BorcSatiri>(256);
        var alacaklar = new List<AlacakSatiri>(256);
        // int.MinValue marks that no account has been read yet, so the first cariBitir call does
        // nothing.
        int aktifCari = int.MinValue;
        string aktifGrup = "";
        int aktifKullanim = -1;
        int aktifSektor = -1;
        bool aktifSegmentUygun = true;

        // Flushes the buffered account: runs FIFO unless there is no account yet or the account
        // failed the card filters, then always clears both buffers.
        Action cariBitir = () =>
        {
            if (aktifCari == int.MinValue || !aktifSegmentUygun)
            { borclar.Clear(); alacaklar.Clear(); return; }
            CariFifo(filtre, borclar, alacaklar, bas, bit, grafikBas, oncekiBas, oncekiBitis, bugun,
                     haftaSayisi, plasiyerAd, gunler, haftalar, yasCari, yasOnceki, segmentler, cariler, detay, sonuc);
            borclar.Clear();
            alacaklar.Clear();
        };

        for (int r = 0; r < ham.Count; r++)
        {
            var s = ham[r];
            // A new account id means the previous account is complete. If one account's rows were
            // not adjacent, it would be matched twice with separate FIFO queues.
            if (s.CariId != aktifCari)
            {
                cariBitir();
                aktifCari = s.CariId;
                aktifGrup = (s.GrupKodu ?? "").Trim();
                aktifKullanim = s.KullanimTuru;
                aktifSektor = s.SektorKodu;
                // Card filters are judged from the first row of the account only; later rows of
                // the same account are not rechecked.
                aktifSegmentUygun = CariKartUygun(filtre, aktifGrup, aktifKullanim, aktifSektor);
            }
            if (!aktifSegmentUygun) continue;
            // Movement date falls back to due date; a row with neither is skipped.
            DateTime tarih = (s.Tarih ?? s.Vade ?? DateTime.MinValue).Date;
            if (tarih == DateTime.MinValue) continue;
            // At most one of borc and alacak comes back positive, so a row feeds only one list.
            TutarlariAyir(filtre, s, out decimal borc, out decimal alacak);
            // A missing due date is treated as the movement date.
            DateTime vade = (s.Vade ?? tarih).Date;
            // The movement's own salesperson wins when positive; otherwise the account's is used,
            // and 0 means unassigned.
            int sorumlu = s.HareketPlasiyerId > 0 ? s.HareketPlasiyerId : s.CariPlasiyerId;
            if (borc > 0)
                borclar.Add(new BorcSatiri
                {
                    Tarih = tarih, Vade = vade, Tutar = borc, SorumluId = sorumlu,
                    OdemePlanlandi = s.OdemePlanlandi != 0,
                    Kodu = (s.CariKodu ?? "").Trim(), Adi = (s.CariAdi ?? "").Trim(),
                    Grup = aktifGrup, CariId = s.CariId
                });
            else if (alacak > 0)
                alacaklar.Add(new AlacakSatiri { Tarih = tarih, Vade = vade, Tutar = alacak, SorumluId = sorumlu });
        }
        // Flushes the last account, which no id change would trigger.
        cariBitir();

        // Running totals turn the daily amounts into the cumulative chart lines.
        decimal kVade = 0, kTahsil = 0, kOnceki = 0;
        for (int i = 0; i < gunAdet; i++)
        {
            kVade += gunler[i].Vade;
            kTahsil += gunler[i].Tahsilat;
            kOnceki += gunler[i].OncekiTahsilat;
            gunler[i].VadeKumulatif = kVade;
            gunler[i].TahsilatKumulatif = kTahsil;
            gunler[i].OncekiKumulatif = kOnceki;
            sonuc.Gunler.Add(gunler[i]);
        }
        // DSO is the amount-weighted average of delay days; with no weight it is 0, not a division
        // error.
        sonuc.Dso = sonuc.DsoPayda == 0 ? 0 : sonuc.DsoPay / sonuc.DsoPayda;
        // Open total is due minus matched, floored at zero.
        sonuc.Acik = sonuc.VadesiGelen - sonuc.Eslesen;
        if (sonuc.Acik < 0) sonuc.Acik = 0;
        sonuc.Hafta = HaftaTablosu(bas, bit, haftalar);
        sonuc.Yaslandirma = YasTablosu(yasCari, yasOnceki);
        sonuc.Segment = SegmentTablosu(segmentler, haftaSayisi, sonuc);
        sonuc.Cariler = CariTablosu(cariler);
        sonuc.Detay = detay;
        sonuc.CariSayisi = cariler.Count;
        return sonuc;
    }

    /// <summary>
    /// An account passes only when its group, usage type and sector each pass; each empty list
    /// accepts everything.
    /// </summary>
    static bool CariKartUygun(TahsilatKonsolFiltre filtre, string grup, int kullanim, int sektor)
    {
        if (!KodListede(filtre.GrupKodlari, grup)) return false;
        if (!SayiListede(filtre.KullanimTurleri, kullanim)) return false;
        if (!SayiListede(filtre.SektorKodlari, sektor)) return false;
        return true;
    }

    /// <summary>
    /// Null or empty list means no filter. Otherwise a case-insensitive match in the current
    /// culture is required.
    /// </summary>
    static bool KodListede(string[] kodlar, string deger)
    {
        if (kodlar is null || kodlar.Length == 0) return true;
        for (int i = 0; i < kodlar.Length; i++)
            if (string.Equals(kodlar[i], deger, StringComparison.CurrentCultureIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Null or empty list means no filter. Because the query maps missing values to -1, a list
    /// containing -1 selects accounts without a value.
    /// </summary>
    static bool SayiListede(int[] kodlar, int deger)
    {
        if (kodlar is null || kodlar.Length == 0) return true;
        for (int i = 0; i < kodlar.Length; i++)
            if (kodlar[i] == deger) return true;
        return false;
    }

    /// <summary>
    /// Foreign-currency mode keeps only rows in the selected currency with a positive foreign
    /// amount. The whole foreign amount goes to one side, chosen by which local side is positive;
    /// when both are positive, Borc &gt;= Alacak means debit. Example: Borc 100, Alacak 40,
    /// DovizTutar 10 gives borc 10 with no netting. Local mode nets both sides instead: 100 and 40
    /// give borc 60, alacak 0.
    /// </summary>
    static void TutarlariAyir(TahsilatKonsolFiltre filtre, TahsilatKonsolHamSatir satir, out decimal borc, out decimal alacak)
    {
        borc = 0;
        alacak = 0;
        if (!filtre.YerelPara)
        {
            if (satir.DovizTuru != filtre.DovizTuru || satir.DovizTutar <= 0) return;
            if (satir.Borc > 0 && satir.Alacak <= 0) borc = satir.DovizTutar;
            else if (satir.Alacak > 0 && satir.Borc <= 0) alacak = satir.DovizTutar;
            else if (satir.Borc >= satir.Alacak && satir.Borc > 0) borc = satir.DovizTutar;
            else if (satir.Alacak > 0) alacak = satir.DovizTutar;
            return;
        }
        borc = satir.Borc;
        alacak = satir.Alacak;
        if (borc > 0 && alacak > 0)
        {
            if (borc >= alacak) { borc -= alacak; alacak = 0; }
            else { alacak -= borc; borc = 0; }
        }
    }

    /// <summary>
    /// FİFO eşleme. Tahsilatlar sırayla borçlara dağıtılır; bir borcu aşan
    /// tahsilat kalanı sonraki borca taşınır.
    /// </summary>
    static void CariFifo(
        TahsilatKonsolFiltre filtre,
        List<BorcSatiri> borclar,
        List<AlacakSatiri> alacaklar,
        DateTime bas, DateTime bit, DateTime grafikBas, DateTime oncekiBas, DateTime oncekiBitis, DateTime bugun,
        int haftaSayisi, Dictionary<int, string> plasiyerAd,
        TahsilatKonsolGun[] gunler, decimal[][] haftalar, decimal[] yasCari, decimal[] yasOnceki,
        Dictionary<string, SegmentBirikim> segmentler, Dictionary<int, CariBirikim> cariler, DataTable detay, TahsilatKonsolSonuc sonuc)
    {
        // Chart credits are written from all of this account's credits, independently of which
        // debits they later match.
        GrafikTahsilatYaz(filtre, alacaklar, grafikBas, oncekiBas, oncekiBitis, gunler);

        // This state carries across debits: ali is the next unread credit, ecikan is what is left
        // of the current credit, and tarih is its date. A credit that exceeds one debit therefore
        // continues into the next.
        int ali = 0;
        decimal ecikan = 0;
        DateTime tarih = DateTime.MinValue;

        for (int b = 0; b < borclar.Count; b++)
        {
            var borc = borclar[b];
            decimal kalan = borc.Tutar;
            decimal eslesen = 0;
            decimal gecikmeToplam = 0;
            DateTime? sonEslesme = null;
            // Pairs of matched amount and delay days are kept only for debts due in the report or
            // comparison window, the only ones that later use them.
            List<KeyValuePair<decimal, int>> dilimler =
                borc.Vade >= bas && borc.Vade <= bit || borc.Vade >= oncekiBas && borc.Vade <= oncekiBitis
                ? new List<KeyValuePair<decimal, int>>() : null;

            // Matching runs until the debt is covered or credits run out, and happens before the
            // window and salesperson checks below. Debts that are later skipped still use up
            // credits. Example: debts 100 (due 1 Mar) and 50 (due 10 Mar), credits 120 on 5 Mar
            // and 30 on 20 Mar. The first debt takes 100 at 4 days. The second takes 20 at -5 days
            // and 30 at 10 days, giving a weighted total of 200 for 50.
            while (kalan > 0 && (ecikan > 0 || ali < alacaklar.Count))
            {
                if (ecikan <= 0) { ecikan = alacaklar[ali].Tutar; tarih = alacaklar[ali].Tarih; ali++; }
                decimal pay = kalan < ecikan ? kalan : ecikan;
                eslesen += pay;
                // Delay is measured from the debt's due date to the credit's date, so early
                // payment gives negative days and lowers DSO.
                int gecen = (tarih - borc.Vade).Days;
                gecikmeToplam += pay * gecen;
                if (dilimler != null) dilimler.Add(new KeyValuePair<decimal, int>(pay, gecen));
                // Keeps the latest credit date that touched this debt.
                if (!sonEslesme.HasValue || tarih > sonEslesme.Value) sonEslesme = tarih;
                kalan -= pay;
                ecikan -= pay;
            }

            bool cariVade = borc.Vade >= bas && borc.Vade <= bit;
            bool onceki = borc.Vade >= oncekiBas && borc.Vade <= oncekiBitis;
            if (!cariVade && !onceki) continue;
            // Salesperson filter on debts: -1 keeps only unassigned (0), a positive id keeps only
            // that salesperson, and 0 or other negatives keep all. This is the same rule as
            // SorumluUygun.
            if (filtre.SorumluId == -1
                ? borc.SorumluId != 0
                : (filtre.SorumluId > 0 && borc.SorumluId != filtre.SorumluId)) continue;

            // Matched never exceeds the debt amount, because each share is at most what remains.
            decimal acik = borc.Tutar - eslesen;
            if (acik < 0) acik = 0;

            // Comparison-period debts feed only the previous-period ageing column, aged up to
            // today.
            if (onceki && acik > 0)
            {
                int bugunGecmis = (bugun - borc.Vade).Days;
                yasOnceki[YasKovasi(bugunGecmis)] += acik;
            }

            if (!cariVade) continue;

            // The report window lies inside the chart span, so a debt due in it maps to a valid
            // chart day.
            int gun = (borc.Vade - grafikBas).Days;
            if (gun >= 0 && gun < gunler.Length) gunler[gun].Vade += borc.Tutar;
            // Week index counts from the report start. Example: due 13 days after bas gives week
            // 1. The clamps keep it inside the weeks array.
            int hafta = (borc.Vade - bas).Days / 7;
            if (hafta < 0) hafta = 0;
            if (hafta >= haftaSayisi) hafta = haftaSayisi - 1;
            haftalar[hafta][0] += borc.Tutar;
            // For these debts the slices are always collected, so slots 1–5 of the week add up to
            // slot 0.
            DilimEkle(haftalar[hafta], dilimler, acik, borc.Vade, bugun);

            // The open part is classed once: payment promise first, then not yet due, otherwise
            // overdue. The three totals together equal the open sum.
            if (acik > 0)
            {
                int bugunGecmis = (bugun - borc.Vade).Days;
                yasCari[YasKovasi(bugunGecmis)] += acik;
                if (borc.OdemePlanlandi) sonuc.OdemeSozu += acik;
                else if (borc.Vade > bugun) sonuc.VadesiGelmemis += acik;
                else sonuc.Gecikmis += acik;
            }

            // These totals include report-period debts not yet due today.
            sonuc.VadesiGelen += borc.Tutar;
            sonuc.Eslesen += eslesen;
            sonuc.BorcSatir++;
            // Only debts already due feed DSO. Matched parts are weighted by payment delay, open
            // parts by days overdue today. Example: 100 due 10 days ago, with 60 paid 4 days late
            // and 40 still open, gives 240+400 over 100, a DSO of 6.4.
            if (borc.Vade <= bugun)
            {
                sonuc.VadesiGelenBugune += borc.Tutar;
                sonuc.EslesenBugune += eslesen;
                sonuc.DsoPay += gecikmeToplam;
                sonuc.DsoPayda += eslesen;
                // Açık kısmı vadesi gecikmiş say; aksi hâlde DSO düşük görünür.
                if (acik > 0)
                {
                    int bugunGecmis = (bugun - borc.Vade).Days;
                    sonuc.DsoPay += acik * bugunGecmis;
                    sonuc.DsoPayda += acik;
                }
            }

            // An empty group code is shown under one shared label; codes were trimmed when read.
            string grup = string.IsNullOrEmpty(borc.Grup) ? "Tanımsız" : borc.Grup;
            SegmentBirikim sg;
            if (!segmentler.TryGetValue(grup, out sg))
            {
                // Weekly arrays are sized to the week count so the clamped index is always valid.
                sg = new SegmentBirikim { HaftaVade = new decimal[haftaSayisi], HaftaTahsil = new decimal[haftaSayisi] };
                segmentler.Add(grup, sg);
            }
            sg.Vade += borc.Tutar;
            sg.Eslesen += eslesen;
            sg.Acik += acik;
            sg.HaftaVade[hafta] += borc.Tutar;
            sg.HaftaTahsil[hafta] += eslesen;
            if (borc.Vade <= bugun)
            {
                sg.DsoPay += gecikmeToplam;
                sg.DsoPayda += eslesen;
                if (acik > 0)
                {
                    sg.DsoPay += acik * (bugun - borc.Vade).Days;
                    sg.DsoPayda += acik;
                }
            }

            // The account row takes segment and salesperson from its first qualifying debt. A
            // later debt with a different salesperson name switches the label to the mixed value.
            string sorumlu = SorumluAdi(plasiyerAd, borc.SorumluId);
            CariBirikim c;
            if (!cariler.TryGetValue(borc.CariId, out c))
            {
                c = new CariBirikim { CariId = borc.CariId, Kodu = borc.Kodu, Adi = borc.Adi, Segment = grup, Sorumlu = sorumlu };
                cariler.Add(borc.CariId, c);
            }
            else if (!string.Equals(c.Sorumlu, sorumlu, StringComparison.CurrentCultureIgnoreCase))
            {
                c.Sorumlu = "Birden fazla";
            }
            c.Vade += borc.Tutar;
            c.Eslesen += eslesen;
            c.Acik += acik;
            if (borc.Vade <= bugun)
            {
                c.DsoPay += gecikmeToplam;
                c.DsoPayda += eslesen;
                if (acik > 0)
                {
                    int bugunGecmis = (bugun - borc.Vade).Days;
                    c.DsoPay += acik * bugunGecmis;
                    c.DsoPayda += acik;
                    // Keeps the worst days overdue among this account's open, already-due debts.
                    if (bugunGecmis > c.GecikmeGun) c.GecikmeGun = bugunGecmis;
                }
            }
            if (sonEslesme.HasValue && (!c.SonTahsilat.HasValue || sonEslesme.Value > c.SonTahsilat.Value))
                c.SonTahsilat = sonEslesme;

            string durum;
            int gecGun;
            // A closed debt shows its weighted average payment delay, rounded away from zero; it
            // is negative when paid early overall. Example: 200 over 50 gives 4. A promised debt
            // shows days past due or 0, a debt not yet due shows 0, and an overdue one shows days
            // past due.
            if (acik <= 0) { durum = "Kapandı"; gecGun = eslesen == 0 ? 0 : (int)Math.Round(gecikmeToplam / eslesen, MidpointRounding.AwayFromZero); }
            else if (borc.OdemePlanlandi) { durum = "Ödeme sözü"; gecGun = borc.Vade < bugun ? (bugun - borc.Vade).Days : 0; }
            else if (borc.Vade > bugun) { durum = "Vadesi gelmemiş"; gecGun = 0; }
            else { durum = "Gecikmiş"; gecGun = (bugun - borc.Vade).Days; }

            // Values must follow the column order of DetayTablosu; a debt with no match stores
            // DBNull as its last match date.
            detay.Rows.Add(borc.Tarih, borc.Vade, borc.Kodu, borc.Adi, grup, sorumlu,
                           borc.Tutar, eslesen, acik, gecGun, durum,
                           sonEslesme.HasValue ? (object)sonEslesme.Value : DBNull.Value, borc.CariId);
        }
    }

    /// <summary>
    /// Same salesperson rule as the inline check in CariFifo, applied here to credits.
    /// </summary>
    static bool SorumluUygun(TahsilatKonsolFiltre filtre, int sorumluId)
    {
        if (filtre.SorumluId == -1) return sorumluId == 0;
        return filtre.SorumluId <= 0 || sorumluId == filtre.SorumluId;
    }

    /// <summary>
    /// Günlük grafik gerçek tahsilat hareketinden çizilir. Tarih alanı
    /// TahsilatIslemTarihi seçimine göre işlem ya da vade tarihidir.
    /// </summary>
    static void GrafikTahsilatYaz(
        TahsilatKonsolFiltre filtre, List<AlacakSatiri> alacaklar,
        DateTime grafikBas, DateTime oncekiBas, DateTime oncekiBitis, TahsilatKonsolGun[] gunler)
    {
        // Collection dates are filtered by the collection window, not by the debt window.
        DateTime tb = filtre.TahsilatBaslangic.Date;
        DateTime tbit = filtre.TahsilatBitis.Date;
        for (int i = 0; i < alacaklar.Count; i++)
        {
            var a = alacaklar[i];
            if (!SorumluUygun(filtre, a.SorumluId)) continue;
            // The chart date is either the credit's movement date or its due date, chosen by the
            // filter flag.
            DateTime t = filtre.TahsilatIslemTarihi ? a.Tarih : a.Vade;
            if (t >= tb && t <= tbit)
            {
                int gun = (t - grafikBas).Days;
                if (gun >= 0 && gun < gunler.Length) gunler[gun].Tahsilat += a.Tutar;
            }
            // Comparison credits are indexed from the comparison start, so day i of the previous
            // period lines up with day i of the chart. Both periods have the same length.
            if (t >= oncekiBas && t <= oncekiBitis)
            {
                int gun = (t - oncekiBas).Days;
                if (gun >= 0 && gun < gunler.Length) gunler[gun].OncekiTahsilat += a.Tutar;
            }
        }
    }

    /// <summary>
    /// Matched slices go into bands by their own payment delay. The open part goes into the band of
    /// its age today, or the on-time band when not yet due. Slot 0 is skipped because it holds the
    /// due total.
    /// </summary>
    static void DilimEkle(decimal[] hafta, List<KeyValuePair<decimal, int>> dilimler, decimal acik, DateTime vade, DateTime bugun)
    {
        if (dilimler != null)
            for (int i = 0; i < dilimler.Count; i++)
                hafta[1 + GecikmeDilimi(dilimler[i].Value)] += dilimler[i].Key;
        if (acik > 0)
        {
            int bugunGecmis = vade > bugun ? 0 : (bugun - vade).Days;
            int dilim = vade > bugun ? 0 : GecikmeDilimi(bugunGecmis);
            hafta[1 + dilim] += acik;
        }
    }

    /// <summary>
    /// Bands: on or before due, 1–7, 8–15, 16–30 and over 30 days. They map to the Vadesinde, Gun1,
    /// Gun8, Gun16 and Gun30 columns.
    /// </summary>
    static int GecikmeDilimi(int gun)
    {
        if (gun <= 0) return 0;
        if (gun <= 7) return 1;
        if (gun <= 15) return 2;
        if (gun <= 30) return 3;
        return 4;
    }

    /// <summary>
    /// Ageing buckets: up to 7, 8–15, 16–30 and over 30 days. Debts not yet due have negative days
    /// and fall into the first bucket.
    /// </summary>
    static int YasKovasi(int gun)
    {
        if (gun <= 7) return 0;
        if (gun <= 15) return 1;
        if (gun <= 30) return 2;
        return 3;
    }

    /// <summary>
    /// Ids of 0 or less count as unassigned. A known id with a blank or missing name gets a generic
    /// label with the id in invariant digits.
    /// </summary>
    static string SorumluAdi(Dictionary<int, string> adlar, int id)
    {
        if (id <= 0) return "Atanmamış";
        string ad;
        if (adlar != null && adlar.TryGetValue(id, out ad) && !string.IsNullOrWhiteSpace(ad)) return ad;
        return "Satış Tems(Plasiyer) " + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Column order here is the positional order used by detay.Rows.Add in CariFifo.
    /// </summary>
    static DataTable DetayTablosu()
    {
        var t = new DataTable();
        t.Columns.Add("Tarih", typeof(DateTime));
        t.Columns.Add("Vade", typeof(DateTime));
        t.Columns.Add("CariKodu", typeof(string));
        t.Columns.Add("CariAdi", typeof(string));
        t.Columns.Add("Segment", typeof(string));
        t.Columns.Add("Sorumlu", typeof(string));
        t.Columns.Add("VadeTutari", typeof(decimal));
        t.Columns.Add("Eslesen", typeof(decimal));
        t.Columns.Add("Acik", typeof(decimal));
        t.Columns.Add("GecikmeGun", typeof(int));
        t.Columns.Add("Durum", typeof(string));
        t.Columns.Add("SonEslesme", typeof(DateTime));
        t.Columns.Add("CariId", typeof(int));
        return t;
    }

    /// <summary>
    /// One row per week. Slot 0 is the amount, and slots 1–5 become percentages of it.
    /// </summary>
    static DataTable HaftaTablosu(DateTime bas, DateTime bit, decimal[][] haftalar)
    {
        var t = new DataTable();
        t.Columns.Add("Hafta", typeof(string));
        t.Columns.Add("VadeTutari", typeof(decimal));
        t.Columns.Add("Vadesinde", typeof(decimal));
        t.Columns.Add("Gun1", typeof(decimal));
        t.Columns.Add("Gun8", typeof(decimal));
        t.Columns.Add("Gun16", typeof(decimal));
        t.Columns.Add("Gun30", typeof(decimal));
        for (int h = 0; h < haftalar.Length; h++)
        {
            // The last week is cut at the report end. Example: a 31-day March report ends its
            // fifth week "29.03 – 31.03".
            DateTime bas2 = bas.AddDays(h * 7);
            DateTime bit2 = bas2.AddDays(6);
            if (bit2 > bit) bit2 = bit;
            decimal vade = haftalar[h][0];
            string ad = (h + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ". Hafta  "
                      + bas2.ToString("dd.MM", Tr) + " – " + bit2.ToString("dd.MM", Tr);
            t.Rows.Add(ad, vade,
                Yuzde(haftalar[h][1], vade),
                Yuzde(haftalar[h][2], vade),
                Yuzde(haftalar[h][3], vade),
                Yuzde(haftalar[h][4], vade),
                Yuzde(haftalar[h][5], vade));
        }
        return t;
    }

    /// <summary>
    /// Bir ondalığa yuvarlanmış yüzde; toplam sıfır ya da eksiyse 0.
    /// </summary>
    static decimal Yuzde(decimal parca, decimal toplam)
    {
        // Example: 1 of 3 gives 33.3.
        if (toplam <= 0) return 0;
        return Math.Round(parca * 100m / toplam, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Expects exactly four buckets in each array, in YasKovasi order.
    /// </summary>
    static DataTable YasTablosu(decimal[] cari, decimal[] onceki)
    {
        var t = new DataTable();
        t.Columns.Add("Kova", typeof(string));
        t.Columns.Add("CariDonem", typeof(decimal));
        t.Columns.Add("OncekiDonem", typeof(decimal));
        string[] ad = { "0 – 7 gün", "8 – 15 gün", "16 – 30 gün", "30+ gün" };
        for (int i = 0; i < 4; i++) t.Rows.Add(ad[i], cari[i], onceki[i]);
        return t;
    }

    /// <summary>
    /// Segment DSO'su, toplam DSO'yla aynı formülle segment bazında hesaplanır.
    /// Trend sütunu haftalık gerçekleşme oranlarını "|" ile birleştirir.
    /// </summary>
    static DataTable SegmentTablosu(Dictionary<string, SegmentBirikim> segmentler, int haftaSayisi, TahsilatKonsolSonuc sonuc)
    {
        var t = new DataTable();
        t.Columns.Add("Segment", typeof(string));
        t.Columns.Add("Vade", typeof(decimal));
        t.Columns.Add("Tahsilat", typeof(decimal));
        t.Columns.Add("Oran", typeof(decimal));
        t.Columns.Add("Acik", typeof(decimal));
        t.Columns.Add("Dso", typeof(decimal));
        t.Columns.Add("Trend", typeof(string));
        // Segments are sorted by due amount, largest first, then by name. A total row is added
        // last only when there is at least one segment, and it uses the overall results rather
        // than summing the rows.
        var satirlar = segmentler.OrderByDescending(p => p.Value.Vade).ThenBy(p => p.Key).ToList();
        var toplamVade = new decimal[haftaSayisi];
        var toplamTahsil = new decimal[haftaSayisi];
        for (int i = 0; i < satirlar.Count; i++)
        {
            var b = satirlar[i].Value;
            t.Rows.Add(satirlar[i].Key, b.Vade, b.Eslesen,
                       Yuzde(b.Eslesen, b.Vade), b.Acik,
                       b.DsoPayda == 0 ? 0 : Math.Round(b.DsoPay / b.DsoPayda, 1),
                       TrendYaz(b.HaftaVade, b.HaftaTahsil));
            // Sums the weekly arrays of all segments to build the total row's trend.
            for (int h = 0; h < haftaSayisi; h++)
            { toplamVade[h] += b.HaftaVade[h]; toplamTahsil[h] += b.HaftaTahsil[h]; }
        }
        if (satirlar.Count > 0)
            t.Rows.Add("Toplam", sonuc.VadesiGelen, sonuc.Eslesen, Yuzde(sonuc.Eslesen, sonuc.VadesiGelen), sonuc.Acik, Math.Round(sonuc.Dso, 1),
                       TrendYaz(toplamVade, toplamTahsil));
        return t;
    }

    /// <summary>
    /// One percentage per week, joined with "|" and written with invariant culture, so the decimal
    /// separator is '.'. Weeks with no due amount give 0.
    /// </summary>
    static string TrendYaz(decimal[] vade, decimal[] tahsil)
    {
        if (vade is null || vade.Length == 0) return "";
        string[] oranlar = new string[vade.Length];
        for (int i = 0; i < vade.Length; i++)
            oranlar[i] = Yuzde(tahsil[i], vade[i]).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return string.Join("|", oranlar);
    }

    /// <summary>
    /// Accounts are sorted by open amount, largest first, then by due amount. The label is the code
    /// and name separated by two spaces, or only the name when the code is empty.
    /// </summary>
    static DataTable CariTablosu(Dictionary<int, CariBirikim> cariler)
    {
        var t = new DataTable();
        t.Columns.Add("CariId", typeof(int));
        t.Columns.Add("Cari", typeof(string));
        t.Columns.Add("Segment", typeof(string));
        t.Columns.Add("VadesiGelen", typeof(decimal));
        t.Columns.Add("Tahsilat", typeof(decimal));
        t.Columns.Add("Acik", typeof(decimal));
        t.Columns.Add("Gerceklesme", typeof(decimal));
        t.Columns.Add("GecikmeGun", typeof(int));
        t.Columns.Add("SonTahsilat", typeof(DateTime));
        t.Columns.Add("Sorumlu", typeof(string));
        var liste = cariler.Values.OrderByDescending(c => c.Acik).ThenByDescending(c => c.Vade).ToList();
        for (int i = 0; i < liste.Count; i++)
        {
            var d = liste[i];
            string baslik = string.IsNullOrEmpty(d.Kodu) ? d.Adi : d.Kodu + "  " + d.Adi;
            t.Rows.Add(d.CariId, baslik, d.Segment, d.Vade, d.Eslesen, d.Acik,
                       Yuzde(d.Eslesen, d.Vade), d.GecikmeGun,
                       d.SonTahsilat.HasValue ? (object)d.SonTahsilat.Value : DBNull.Value, d.Sorumlu);
        }
        return t;
    }

    public sealed class TahsilatKonsolFiltre
    {
        /// <summary>
        /// Only checked for being non-blank in Calculate.
        /// </summary>
        public string SirketKodu { get; set; }

        /// <summary>Borç (vade) tarih aralığı.</summary>
        public DateTime Baslangic { get; set; }
        public DateTime Bitis { get; set; }

        /// <summary>true ise genel para birimi (borc/alacak), false ise döviz para birimi.</summary>
        public bool YerelPara { get; set; }

        /// <summary>Hareket tablosundaki döviz türü kodu.</summary>
        public int DovizTuru { get; set; }
        public string ParaBirimi { get; set; }
        public string Simge { get; set; }

        /// <summary>Grup kodları; boşsa tümü.</summary>
        public string[] GrupKodlari { get; set; }
        /// <summary>
        /// Empty or null lists accept every usage type or sector.
        /// </summary>
        public int[] KullanimTurleri { get; set; }
        public int[] SektorKodlari { get; set; }

        /// <summary>0 = hepsi, >0 = belirli satış tems. (plasiyer), -1 = yalnız atanmamış.</summary>
        public int SorumluId { get; set; }

        /// <summary>true ise gerçek tahsilat hareket tarihi, false ise vade tarihi esas alınır.</summary>
        public bool TahsilatIslemTarihi { get; set; }
        /// <summary>
        /// Bounds the credits drawn on the daily chart; they do not limit FIFO matching.
        /// </summary>
        public DateTime TahsilatBaslangic { get; set; }
        public DateTime TahsilatBitis { get; set; }
    }

    public sealed class TahsilatKonsolGun
    {
        public DateTime Tarih { get; set; }
        /// <summary>
        /// Total of report-period debts falling due on this day.
        /// </summary>
        public decimal Vade { get; set; }
        /// <summary>
        /// Credits on this day that fall inside the collection window.
        /// </summary>
        public decimal Tahsilat { get; set; }
        /// <summary>
        /// Credits from the comparison day at the same index.
        /// </summary>
        public decimal OncekiTahsilat { get; set; }
        /// <summary>
        /// Running sums, filled by Calculate after all accounts are processed.
        /// </summary>
        public decimal VadeKumulatif { get; set; }
        public decimal TahsilatKumulatif { get; set; }
        public decimal OncekiKumulatif { get; set; }
    }

    public sealed class TahsilatKonsolSonuc
    {
        /// <summary>
        /// Sum of report-period debts that pass the filters, whether due yet or not.
        /// </summary>
        public decimal VadesiGelen { get; set; }
        public decimal Eslesen { get; set; }
        public decimal Acik { get; set; }
        public decimal Gecikmis { get; set; }
        public decimal OdemeSozu { get; set; }
        public decimal VadesiGelmemis { get; set; }
        /// <summary>
        /// Same sums, limited to debts already due today.
        /// </summary>
        public decimal VadesiGelenBugune { get; set; }
        public decimal EslesenBugune { get; set; }
        public decimal Dso { get; set; }
        /// <summary>
        /// Numerator and denominator behind Dso, kept so both can be shown or recombined.
        /// </summary>
        public decimal DsoPay { get; set; }
        public decimal DsoPayda { get; set; }
        /// <summary>
        /// Accounts with at least one debt counted in the report period.
        /// </summary>
        public int CariSayisi { get; set; }
        public int BorcSatir { get; set; }
        /// <summary>Aynı uzunluktaki önceki dönem.</summary>
        public DateTime OncekiBaslangic { get; set; }
        public DateTime OncekiBitis { get; set; }
        public string ParaBirimi { get; set; }
        public string Simge { get; set; }

        public List<TahsilatKonsolGun> Gunler { get; set; }

        public DataTable Hafta { get; set; }
        public DataTable Yaslandirma { get; set; }
        public DataTable Segment { get; set; }
        public DataTable Cariler { get; set; }
        public DataTable Detay { get; set; }

        public bool TahsilatIslemTarihi { get; set; }
        public DateTime TahsilatBaslangic { get; set; }
        public DateTime TahsilatBitis { get; set; }
    }

    /// <summary>
    /// HamSql sorgusunun bir satırı.
    /// </summary>
    public sealed class TahsilatKonsolHamSatir
    {
        public int ID { get; set; }
        public string CariKodu { get; set; }
        public string CariAdi { get; set; }
        public string GrupKodu { get; set; }
        public int SektorKodu { get; set; }
        public int KullanimTuru { get; set; }
        public int CariId { get; set; }
        public DateTime? Tarih { get; set; }
        public DateTime? Vade { get; set; }
        public decimal Borc { get; set; }
        public decimal Alacak { get; set; }
        public decimal DovizTutar { get; set; }
        public int DovizTuru { get; set; }
        public int HareketPlasiyerId { get; set; }
        public int CariPlasiyerId { get; set; }
        public int OdemePlanlandi { get; set; }
    }

    /// <summary>
    /// One debt movement of the buffered account, with the card fields needed for the tables.
    /// </summary>
    sealed class BorcSatiri
    {
        public DateTime Tarih;
        public DateTime Vade;
        public decimal Tutar;
        public int SorumluId;
        public bool OdemePlanlandi;
        public string Kodu, Adi, Grup;
        public int CariId;
    }

    /// <summary>
    /// One credit movement; consumed in list order by FIFO.
    /// </summary>
    sealed class AlacakSatiri
    {
        public DateTime Tarih;
        public DateTime Vade;
        public decimal Tutar;
        public int SorumluId;
    }

    /// <summary>
    /// Per-account totals and DSO parts, built up over that account's qualifying debts.
    /// </summary>
    sealed class CariBirikim
    {
        public int CariId;
        public string Kodu, Adi, Segment, Sorumlu;
        public decimal Vade, Eslesen, Acik, DsoPay, DsoPayda;
        public int GecikmeGun;
        public DateTime? SonTahsilat;
    }

    /// <summary>
    /// Per-segment totals; the weekly arrays are indexed by the same week index as the week table.
    /// </summary>
    sealed class SegmentBirikim
    {
        public decimal Vade, Eslesen, Acik, DsoPay, DsoPayda;
        public decimal[] HaftaVade;
        public decimal[] HaftaTahsil;
    }
}
