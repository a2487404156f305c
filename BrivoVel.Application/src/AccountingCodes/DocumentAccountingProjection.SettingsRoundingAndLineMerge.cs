/*
 * Loads per-company posting settings into option controls once, and balances a list of voucher
 * detail rows after rounding. The balancing path rounds each adjustable row to two decimals and
 * measures the Borc-minus-Alacak gap. It then either pushes that gap into the largest adjustable
 * row or appends a separate rounding-difference row on an account taken from the company record.
 * Another path books the document's stored YuvarlamaTutari as a rounding profit or loss row.
 * DetaylariBirlestir first re-aligns rounding rows with a row of the same account and side, then
 * folds rows that share account, counter-account, project, cost fields, text, currency and side
 * into one summed row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;


namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Loads the settings only once per instance, taking the first MuhasebelestirmeAyar row
        /// whose SirketKodu matches the company through StringEqual; with no row, the five
        /// description combos get a fixed default order.
        /// </summary>
        private void MuhasebelestirmeAyarlariniYukle()
        {
            if (muhasebelestirmeAyarlarYuklendi)
            {
                return;
            }

            // The flag is set before the query runs, so a query that throws is not retried on
            // later calls either.
            muhasebelestirmeAyarlarYuklendi = true;
            var ayar = erp.MuhasebelestirmeAyar
                .Where(a => StringEqual(a.SirketKodu, company.SirketKodu, nameof(a.SirketKodu)))
                .FirstOrDefault();
            if (ayar != null)
            {
                // Each setting is read in its own try, because .Value on an empty nullable throws;
                // a missing value leaves only that control unchanged and the rest still load.
                try { checkEditBirebir.Checked = ayar.BirebirMuhasebelestir.Value; } catch { }
                try { checkEditsatirAciklamalariAktar.Checked = ayar.SatirAciklamaAktar.Value; } catch { }
                try { checkEditGenelAciklamaAktar.Checked = ayar.GenelAciklamaAktar.Value; } catch { }
                try { checkEditSifirTutarliSatirlarAktarilmasin.Checked = ayar.SifirTutarliSatirlarFiseAktarma.Value; } catch { }
                try { checkEditKalemBirlesitir.Checked = ayar.FisKalemBirlestir.Value; } catch { }
                try { checkEditEksikMuhasebeKoduGuncelleme.Checked = ayar.EksikMuhasebeKoduGuncelleme.Value; } catch { }
                // The five combo indices share one try, so the first empty Sira value stops the
                // assignments after it, while the earlier ones stay set.
                try
                {
                    comboBoxEditBelgeAciklamaTuru1.SelectedIndex = ayar.BelgeAciklamaSira1.Value;
                    comboBoxEditBelgeAciklamaTuru2.SelectedIndex = ayar.BelgeAciklamaSira2.Value;
                    comboBoxEditBelgeAciklamaTuru3.SelectedIndex = ayar.BelgeAciklamaSira3.Value;
                    comboBoxEditBelgeAciklamaTuru4.SelectedIndex = ayar.BelgeAciklamaSira4.Value;
                    comboBoxEditBelgeAciklamaTuru5.SelectedIndex = ayar.BelgeAciklamaSira5.Value;
                }
                catch { }
                try { checkEditKdvHesaplarindaProjeMasMerAyrilmasin.Checked = ayar.KdvHesaplarindaProjeMasMerAyrilmasin.Value; } catch { }
            }
            else
            {
                comboBoxEditBelgeAciklamaTuru1.SelectedIndex = 1;
                comboBoxEditBelgeAciklamaTuru2.SelectedIndex = 2;
                comboBoxEditBelgeAciklamaTuru3.SelectedIndex = 8;
                comboBoxEditBelgeAciklamaTuru4.SelectedIndex = 5;
                comboBoxEditBelgeAciklamaTuru5.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A null GenelToplam counts as 0, and the export-registered VAT is subtracted; for
        /// example, 1180 with 180 gives 1000.
        /// </summary>
        private decimal FaturaKarsiHesapTutari(Belgeler belgem, decimal ihrackayitlikdv)
        {
            decimal result = 0;
            try { result = belgem.GenelToplam ?? 0; } catch { }
            return result - ihrackayitlikdv;
        }

        /// <summary>
        /// Returns true whenever nothing needs booking, and false only when no usable rounding
        /// profit/loss account exists; in that case the error is written through HataYaz.
        /// </summary>
        private bool FaturaBelgeYuvarlamasiniKarzararHesabinaUygula(List<MuhasebeFisDetayi> detaylar, int belgeId)
        {
            int usdDovizId = 1;
            if (detaylar == null || detaylar.Count == 0)
            {
                return true;
            }

            decimal belgeYuvarlamaTutari = 0;
            try { belgeYuvarlamaTutari = erp.Belgeler.Where(b => b.BelgeId == belgeId).Select(b => b.YuvarlamaTutari).FirstOrDefault() ?? 0; } catch { }
            // The stored amount is taken as an absolute value and rounded to two places, for
            // example -0.456 becomes 0.46, so the row side comes from the gap and not from this
            // sign.
            decimal yuvarlamaTutari = decimal.Round(Math.Abs(belgeYuvarlamaTutari), 2, MidpointRounding.AwayFromZero);
            if (yuvarlamaTutari <= 0.01m)
            {
                return true;
            }

            // The gap calculation also rounds the adjustable rows in place, so detaylar is changed
            // even if this method returns early below.
            decimal fark = FaturaYuvarlamaFarkiniHesapla(detaylar);
            if (Math.Abs(fark) <= 0.01m)
            {
                return true;
            }

            // Books only when the gap is close to the stored amount; for example, a gap of 0.30
            // against 1.50 gives 1.30 < 1.50 and is skipped, while a gap of 0.60 gives 1.60 and is
            // booked.
            if (Math.Abs(fark) + 1.00m < yuvarlamaTutari)
            {
                return true;
            }

            // A negative gap means Alacak exceeds Borc, so the new row goes on the Borc side; it
            // carries the full stored rounding amount, not the gap.
            bool borcSatiri = fark < 0;
            MuhasebeHesapPlani plan;
            string uyari;
            if (!FaturaYuvarlamaKarzararHesabiGetir(borcSatiri, yuvarlamaTutari, out plan, out uyari))
            {
                HataYaz(uyari);
                return false;
            }

            MuhasebeFisDetayi satir = new MuhasebeFisDetayi();
            satir.HesapId = plan.Id;
            satir.KarsiHesapId = 0;
            satir.Aciklama = borcSatiri ? "Yuvarlama Zararı" : "Yuvarlama Karı";
            // Marking the row not adjustable keeps later passes from re-rounding it or choosing it
            // as a target, and its fixed Aciklama is what YuvarlamaFarkSatiriMi recognises.
            satir.YuvarlamaUygulanabilir = false;
            satir.MasrafMerkeziId = 0;
            satir.ProjeKoduId = 0;
            satir.DovizTuru = 1;
            satir.DovizKuru = usdDovizId;
            satir.DovizTutari = yuvarlamaTutari;

            if (borcSatiri)
            {
                satir.Borc = yuvarlamaTutari;
                satir.Alacak = 0;
            }
            else
            {
                satir.Borc = 0;
                satir.Alacak = yuvarlamaTutari;
            }

            detaylar.Add(satir);
            return true;
        }

        /// <summary>
        /// Chooses the company's Borc or Alacak rounding code by side, trims it, and resolves it
        /// through PostingAccountByCode. A missing company, a blank code, an unknown code and an
        /// account with children each fail with a message that shows the amount in N2 format.
        /// </summary>
        private bool FaturaYuvarlamaKarzararHesabiGetir(bool borcSatiri, decimal tutar, out MuhasebeHesapPlani plan, out string uyari)
        {
            plan = null;
            string islemTuru = borcSatiri ? "yuvarlama zararı" : "yuvarlama karı";
            string hesapAdi = borcSatiri ? "Yuvarlama Fark Hesabı Kodu (Genel Borç)" : "Yuvarlama Fark Hesabı Kodu (Alacak)";
            string tutarMetni = tutar.ToString("N2");

            if (company == null)
            {
                uyari = $"Faturada {tutarMetni} TL yuvarlama var. Şirket kartında {islemTuru} hesabı ({hesapAdi}) tanımlı değil. Muhasebeleştirilemez.";
                return false;
            }

            string hesapKodu = borcSatiri ? company.MuhasebelestirmeYuvarlamaFarkHesabiBorc : company.MuhasebelestirmeYuvarlamaFarkHesabiAlacak;
            if (string.IsNullOrWhiteSpace(hesapKodu))
            {
                uyari = $"Faturada {tutarMetni} TL yuvarlama var. Şirket kartında {islemTuru} hesabı ({hesapAdi}) tanımlı değil. Muhasebeleştirilemez.";
                return false;
            }

            hesapKodu = hesapKodu.Trim();
            plan = PostingAccountByCode(erp, hesapKodu);
            if (plan == null)
            {
                uyari = $"Faturada {tutarMetni} TL yuvarlama var. Şirket kartındaki {islemTuru} hesabı ({hesapKodu}) hesap planında bulunamadı. Muhasebeleştirilemez.";
                return false;
            }

            if (HasChildren(erp, plan.Kod))
            {
                uyari = $"Faturada {tutarMetni} TL yuvarlama var. Şirket kartındaki {islemTuru} hesabı ({hesapKodu}) alt hesabı olan bir hesap. Alt hesap tanımlanmalıdır. Muhasebeleştirilemez.";
                // The plan is cleared, so a caller never receives a parent account together with a
                // false result.
                plan = null;
                return false;
            }

            uyari = null;
            return true;
        }

        /// <summary>
        /// With metot 0 the gap goes into a goods row, and with 1 it goes to the difference
        /// account. With any other value, or no company, it falls back to
        /// YuvarlamaMuhasebelestirilsin. Only a false value returns false, and only when the
        /// difference account is missing.
        /// </summary>
        private bool FaturaYuvarlamaFarkiniUygula(List<MuhasebeFisDetayi> detaylar)
        {
            int? metot = null;
            try
            {
                if (company != null)
                {
                    metot = company.MuhasebelestirmeYuvarlamaMetodu;
                }
            }
            catch
            {
            }

            if (metot == 0)
            {
                FaturaYuvarlamaFarkiniMalSatirinaUygula(detaylar);
                return true;
            }

            if (metot == 1)
            {
                return FaturaYuvarlamaFarkiniFarkHesabinaUygula(detaylar);
            }

            bool malSatirinaUygula = true;
            try
            {
                // Only an explicit false switches to the difference account; a missing company or
                // any other value keeps the goods-row method.
                if (company != null && company.YuvarlamaMuhasebelestirilsin == false)
                {
                    malSatirinaUygula = false;
                }
            }
            catch
            {
            }

            if (malSatirinaUygula)
            {
                FaturaYuvarlamaFarkiniMalSatirinaUygula(detaylar);
                return true;
            }

            return FaturaYuvarlamaFarkiniFarkHesabinaUygula(detaylar);
        }

        private void FaturaYuvarlamaFarkiniMalSatirinaUygula(List<MuhasebeFisDetayi> detaylar)
        {
            if (detaylar == null || detaylar.Count == 0)
            {
                return;
            }

            // Candidates are adjustable, non-zero rows with the largest absolute amount first, so
            // the gap lands on the biggest row; the order uses the amounts before they are
            // rounded.
            List<MuhasebeFisDetayi> adaySatirlar = detaylar
                .Where(d => d.YuvarlamaUygulanabilir && (d.Borc != 0 || d.Alacak != 0))
                .OrderByDescending(d => Math.Abs(d.Borc) + Math.Abs(d.Alacak))
                .ToList();
            if (adaySatirlar.Count == 0)
            {
                return;
            }

            decimal fark = FaturaYuvarlamaFarkiniHesapla(detaylar);
            if (fark == 0)
            {
                return;
            }

            decimal tolerans = FaturaYuvarlamaFarkToleransi();
            // A gap larger than the tolerance is left in place and not treated as rounding.
            if (Math.Abs(fark) > tolerans)
            {
                return;
            }

            // Each candidate is tried in turn, and the first that can absorb the gap without going
            // negative takes it; if none can, the gap stays.
            foreach (MuhasebeFisDetayi hedef in adaySatirlar)
            {
                if (FaturaMalSatirinaFarkYaz(hedef, fark))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike the document-rounding path, this books the computed gap itself, and only when it
        /// is non-zero and within tolerance; it returns false only when neither company rounding
        /// code resolves to an account.
        /// </summary>
        private bool FaturaYuvarlamaFarkiniFarkHesabinaUygula(List<MuhasebeFisDetayi> detaylar)
        {
            int usdDovizId = 1;
            if (detaylar == null || detaylar.Count == 0)
            {
                return true;
            }

            decimal fark = FaturaYuvarlamaFarkiniHesapla(detaylar);
            if (fark == 0)
            {
                return true;
            }

            decimal tolerans = FaturaYuvarlamaFarkToleransi();
            if (Math.Abs(fark) > tolerans)
            {
                return true;
            }

            // Example: Borc 100.00 and Alacak 100.03 give a gap of -0.03, so a Borc row of 0.03 is
            // added and both totals become 100.03.
            bool borcSatiri = fark < 0;
            decimal tutar = Math.Abs(fark);
            MuhasebeHesapPlani plan = FaturaYuvarlamaFarkHesabiGetir(borcSatiri);
            if (plan == null)
            {
                HataYaz("Yuvarlama farkı matraha eklenmeyecek şekilde ayarlı. Şirket kartında yuvarlama fark hesabı kodu tanımlayınız.");
                return false;
            }

            MuhasebeFisDetayi satir = new MuhasebeFisDetayi();
            satir.HesapId = plan.Id;
            satir.KarsiHesapId = 0;
            satir.Aciklama = "Yuvarlama Farkı";
            satir.YuvarlamaUygulanabilir = false;
            satir.MasrafMerkeziId = 0;
            satir.ProjeKoduId = 0;
            satir.DovizTuru = 1;
            satir.DovizKuru = usdDovizId;
            satir.DovizTutari = tutar;

            if (borcSatiri)
            {
                satir.Borc = tutar;
                satir.Alacak = 0;
            }
            else
            {
                satir.Borc = 0;
                satir.Alacak = tutar;
            }

            detaylar.Add(satir);
            return true;
        }

        /// <summary>
        /// Adjustable rows are rounded to two places away from zero in place before summing; other
        /// rows are summed as they are. For example, Borc 10.005 and Alacak 10.00 give a gap of
        /// 0.01.
        /// </summary>
        private decimal FaturaYuvarlamaFarkiniHesapla(List<MuhasebeFisDetayi> detaylar)
        {
            decimal toplamBorc = 0;
            decimal toplamAlacak = 0;
            foreach (MuhasebeFisDetayi d in detaylar)
            {
                if (d.YuvarlamaUygulanabilir)
                {
                    d.Borc = decimal.Round(d.Borc, 2, MidpointRounding.AwayFromZero);
                    d.Alacak = decimal.Round(d.Alacak, 2, MidpointRounding.AwayFromZero);
                }
                toplamBorc += d.Borc;
                toplamAlacak += d.Alacak;
            }
            return decimal.Round(toplamBorc - toplamAlacak, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The tolerance never falls below 1.00; a company value can only raise it, so 0.50 still
        /// gives 1.00 while 5 gives 5.
        /// </summary>
        private decimal FaturaYuvarlamaFarkToleransi()
        {
            decimal tolerans = 1.00m;
            try
            {
                if (company != null && company.MuhasebelestirmeYuvarlamaFarkTolerans.HasValue && company.MuhasebelestirmeYuvarlamaFarkTolerans.Value > tolerans)
                {
                    tolerans = company.MuhasebelestirmeYuvarlamaFarkTolerans.Value;
                }
            }
            catch
            {
            }
            return tolerans;
        }

        /// <summary>
        /// Tries the code for the requested side first and then the other side's code, returning
        /// null only if neither resolves.
        /// </summary>
        private MuhasebeHesapPlani FaturaYuvarlamaFarkHesabiGetir(bool borcSatiri)
        {
            if (company == null)
            {
                return null;
            }

            string borcHesapKodu = company.MuhasebelestirmeYuvarlamaFarkHesabiBorc;
            string alacakHesapKodu = company.MuhasebelestirmeYuvarlamaFarkHesabiAlacak;
            MuhasebeHesapPlani plan = null;
            if (!borcSatiri)
            {
                plan = PostingAccountByCode(erp, alacakHesapKodu);
                if (plan == null)
                {
                    plan = PostingAccountByCode(erp, borcHesapKodu);
                }
            }
            else
            {
                plan = PostingAccountByCode(erp, borcHesapKodu);
                if (plan == null)
                {
                    plan = PostingAccountByCode(erp, alacakHesapKodu);
                }
            }
            return plan;
        }

        /// <summary>
        /// Subtracting the gap from a Borc row or adding it to an Alacak row both close the
        /// imbalance; for a gap of 0.02, Borc 500.00 becomes 499.98 or Alacak 500.00 becomes
        /// 500.02.
        /// </summary>
        private bool FaturaMalSatirinaFarkYaz(MuhasebeFisDetayi hedef, decimal fark)
        {
            if (hedef.Borc > 0)
            {
                decimal yeniBorc = decimal.Round(hedef.Borc - fark, 2, MidpointRounding.AwayFromZero);
                if (yeniBorc < 0)
                {
                    return false;
                }
                hedef.Borc = yeniBorc;
                FaturaMalSatiriDovizGuncelle(hedef, yeniBorc);
                return true;
            }

            if (hedef.Alacak > 0)
            {
                decimal yeniAlacak = decimal.Round(hedef.Alacak + fark, 2, MidpointRounding.AwayFromZero);
                if (yeniAlacak < 0)
                {
                    return false;
                }
                hedef.Alacak = yeniAlacak;
                FaturaMalSatiriDovizGuncelle(hedef, yeniAlacak);
                return true;
            }

            // A row with no positive amount on either side cannot take the gap, so the caller
            // moves on to the next candidate.
            return false;
        }

        /// <summary>
        /// Recomputes DovizTutari as the local amount divided by the row's rate, for example 1000 /
        /// 25 = 40; an empty or zero rate leaves it unchanged.
        /// </summary>
        private void FaturaMalSatiriDovizGuncelle(MuhasebeFisDetayi hedef, decimal yerelTutar)
        {
            try
            {
                if (hedef.DovizKuru.HasValue && hedef.DovizKuru.Value != 0)
                {
                    hedef.DovizTutari = yerelTutar / hedef.DovizKuru.Value;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rounding rows are recognised only by the three exact Aciklama texts that the rounding
        /// methods write.
        /// </summary>
        private bool YuvarlamaFarkSatiriMi(MuhasebeFisDetayi satir)
        {
            if (satir == null || string.IsNullOrEmpty(satir.Aciklama))
            {
                return false;
            }

            return satir.Aciklama == "Yuvarlama Karı" || satir.Aciklama == "Yuvarlama Zararı" || satir.Aciklama == "Yuvarlama Farkı";
        }

        /// <summary>
        /// For each rounding row, finds the first non-rounding row with the same HesapId and side,
        /// then copies its grouping fields and rate. This lets DetaylariBirlestir fold the rounding
        /// amount into that row; a row without such a match keeps its own fields.
        /// </summary>
        private void YuvarlamaFarkSatiriniAyniKalemeHizala(List<MuhasebeFisDetayi> kalemler)
        {
            if (kalemler == null)
            {
                return;
            }

            foreach (MuhasebeFisDetayi yr in kalemler)
            {
                if (!YuvarlamaFarkSatiriMi(yr))
                {
                    continue;
                }

                // The side comes from Borc > 0, so a rounding row with zero Borc is matched
                // against Alacak-side rows.
                bool borcSatiri = yr.Borc > 0;
                MuhasebeFisDetayi kaynak = null;
                foreach (MuhasebeFisDetayi d in kalemler)
                {
                    if (ReferenceEquals(d, yr) || YuvarlamaFarkSatiriMi(d))
                    {
                        continue;
                    }
                    if (d.HesapId == yr.HesapId && (d.Borc > 0) == borcSatiri)
                    {
                        kaynak = d;
                        break;
                    }
                }

                if (kaynak == null)
                {
                    continue;
                }

                yr.KarsiHesapId = kaynak.KarsiHesapId;
                yr.ProjeKoduId = kaynak.ProjeKoduId;
                yr.MasrafMerkeziId = kaynak.MasrafMerkeziId;
                // Copying Aciklama replaces the rounding text, so afterwards the row is no longer
                // recognised as a rounding row.
                yr.Aciklama = kaynak.Aciklama;
                yr.DovizKuru = kaynak.DovizKuru;
                yr.DovizTuru = kaynak.DovizTuru;
                decimal yerelTutar = borcSatiri ? yr.Borc : yr.Alacak;
                try
                {
                    if (kaynak.DovizKuru.HasValue && kaynak.DovizKuru.Value != 0)
                    {
                        yr.DovizTutari = yerelTutar / kaynak.DovizKuru.Value;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A single voucher detail row; YuvarlamaUygulanabilir marks rows whose amounts may be
        /// rounded and may take a rounding gap.
        /// </summary>
        public class MuhasebeFisDetayi
        {
            public int HesapId { get; set; }
            public decimal Borc { get; set; }
            public decimal Alacak { get; set; }
            public string Aciklama { get; set; }
            public int KarsiHesapId { get; set; }
            public int MasrafMerkeziId { get; set; }
            public int ProjeKoduId { get; set; }
            public int? DovizTuru { get; set; }
            public decimal? DovizTutari { get; set; }
            public decimal? DovizKuru { get; set; }
            public bool YuvarlamaUygulanabilir { get; set; }
        }

        /// <summary>
        /// Groups by account, counter-account, project, MasrafMerkeziId, text, rate, currency type
        /// and side (K is true when Borc &gt; 0), summing Borc, Alacak and DovizTutari. For
        /// example, two Alacak rows of 100 and 50 on the same key become one row of 150. Groups
        /// come out in order of their first row. Nullable DovizTutari sums skip nulls and give 0
        /// for an all-null group. A merged row stays adjustable if any of its members was.
        /// </summary>
        public List<MuhasebeFisDetayi> DetaylariBirlestir(List<MuhasebeFisDetayi> kalemler)
        {
            YuvarlamaFarkSatiriniAyniKalemeHizala(kalemler);
            var birlesmis = new List<MuhasebeFisDetayi>();
            var gruplar = kalemler
                .GroupBy(p => new
                {
                    p.HesapId,
                    p.KarsiHesapId,
                    p.ProjeKoduId,
                    p.MasrafMerkeziId,
                    p.Aciklama,
                    p.DovizKuru,
                    p.DovizTuru,
                    K = p.Borc > 0 ? true : false
                })
                .Select(g => new
                {
                    g.Key.HesapId,
                    g.Key.KarsiHesapId,
                    g.Key.ProjeKoduId,
                    g.Key.Aciklama,
                    g.Key.DovizKuru,
                    g.Key.DovizTuru,
                    g.Key.K,
                    g.Key.MasrafMerkeziId,
                    Borc = g.Sum(t => t.Borc),
                    Alacak = g.Sum(t => t.Alacak),
                    DovizTutari = g.Sum(t => t.DovizTutari),
                    YuvarlamaUygulanabilir = g.Any(t => t.YuvarlamaUygulanabilir)
                });

            foreach (var item in gruplar)
            {
                MuhasebeFisDetayi row = new MuhasebeFisDetayi();
                row.Aciklama = item.Aciklama;
                row.Alacak = item.Alacak;
                row.DovizTutari = item.DovizTutari;
                row.DovizKuru = item.DovizKuru;
                row.DovizTuru = item.DovizTuru;
                row.DovizTutari = item.DovizTutari;
                row.Borc = item.Borc;
                row.HesapId = item.HesapId;
                row.KarsiHesapId = item.KarsiHesapId;
                row.MasrafMerkeziId = item.MasrafMerkeziId;
                row.ProjeKoduId = item.ProjeKoduId;
                row.YuvarlamaUygulanabilir = item.YuvarlamaUygulanabilir;
                birlesmis.Add(row);
            }
            return birlesmis;
        }

        /// <summary>
        /// Currency type, amount and rate held as non-nullable values.
        /// </summary>
        private class CekSenetDovizBilgi
        {
            public int DovizTuru { get; set; }
            public decimal DovizTutari { get; set; }
            public decimal DovizKuru { get; set; }
        }

        /// <summary>
        /// A plain holder for a checked flag, a selected index and text. The constructor sets only
        /// the text and the flag, so SelectedIndex starts at 0.
        /// </summary>
        private sealed class PostingOption
        {
            public bool Checked;
            public int SelectedIndex;
            public string? Text;

            public PostingOption(string? text = null, bool isChecked = false) { Text = text; Checked = isChecked; }
        }
    }
}
