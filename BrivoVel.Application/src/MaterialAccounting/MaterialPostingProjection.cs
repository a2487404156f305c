/*
 * Turns one material voucher from an in-memory ERP snapshot into a balanced set of journal lines
 * for a given company. Project clears the previous result and calls
 * MalzemeFisiMuhasebelestirDetay. That method finds the voucher, joins its details to their
 * materials, skips vouchers already marked posted, and for each of five voucher types resolves two
 * chart-of-accounts codes per detail into a credit line and a matching debit line for the detail's
 * Net amount. The finished list reaches Lines and Description through
 * MuhasebeFisiKaydetMalzemeFisi, and every failure surfaces as an ArgumentException from HataYaz.
 * DetaylariBirlestir is a separate public helper that merges lines sharing the same accounts,
 * dimensions, description and currency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivoVel.Application.MaterialDocuments;

namespace BrivoVel.Application.MaterialAccounting
{
    /// <summary>
    /// Holds one result at a time: each Project call overwrites Lines and Description, so read them
    /// before calling Project again on the same instance.
    /// </summary>
    public sealed class MaterialPostingProjection
    {
        /// <summary>
        /// The four source tables the projection reads. Each defaults to an empty list, so a table
        /// left unset gives no rows instead of a null reference, unless a caller assigns null
        /// explicitly.
        /// </summary>
        public sealed class Snapshot
        {
            public List<MalzemeFisleri> MalzemeFisleri { get; set; } = new();
            public List<BelgeDetaylari> BelgeDetaylari { get; set; } = new();
            public List<Malzeme> Malzemeler { get; set; } = new();
            public List<MuhasebeHesapPlani> MuhasebeHesapPlani { get; set; } = new();
        }

        /// <summary>
        /// Company code used to filter voucher details and chart-of-accounts rows. Vouchers and
        /// materials are not filtered by it. Comparison uses string equality, so a null code
        /// matches only rows whose SirketKodu is null.
        /// </summary>
        private string sirketKodu;
        /// <summary>
        /// The snapshot is kept by reference and queried on every Project call, so changes to its
        /// lists between calls are seen by later projections.
        /// </summary>
        private Snapshot kaynak;

        /// <summary>
        /// Stores both arguments without checks. A null snapshot only fails inside the builder's
        /// try block, where it is reported as a wrapped ArgumentException naming the voucher id.
        /// </summary>
        public MaterialPostingProjection(string company, Snapshot erp)
        {
            sirketKodu = company;
            kaynak = erp;
        }

        /// <summary>
        /// Journal lines built by the last successful Project call, in pairs of credit line then
        /// debit line per detail row. It is null before the first call and after a failed one.
        /// </summary>
        public List<MuhasebeFisDetayi> Lines { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// Projects the voucher with the given Id. Any error in the builder reaches the caller as
        /// an ArgumentException. On success Lines and Description hold the result.
        /// </summary>
        public void Project(int id)
        {
            // Reset first, so a result left from an earlier voucher cannot be mistaken for this
            // one's when the null check below runs.
            Lines = null;
            Description = null;
            // Exceptions raised here are not caught in Project. The builder's own catch rethrows
            // them through HataYaz, so they leave this method as ArgumentException.
            MalzemeFisiMuhasebelestirDetay(id);

            // Lines is cleared above and then assigned only by MuhasebeFisiKaydetMalzemeFisi, which each type branch
            // calls once after building all its lines. It stays null for an already-posted voucher
            // or a type with no branch here. A voucher with no matching details still gets an
            // empty list and does not throw.
            if (Lines == null)
                throw new ArgumentException("Bu fiş türü için ERP muhasebeleştirme yordamı bulunmuyor veya fiş önceden muhasebeleşmiş.");
        }

        /// <summary>
        /// Throws instead of logging. Inside the builder's try block the throw is caught and
        /// rethrown with the voucher id prepended, so the caller sees both messages joined.
        /// </summary>
        private void HataYaz(string message) { throw new ArgumentException(message); }

        /// <summary>
        /// Discards the message. Success messages passed here have no effect on the result.
        /// </summary>
        private void LogYaz(string message)
        { }

        /// <summary>
        /// Publishes the built lines and description as the projection's result by storing them on
        /// the instance. The date, id and hidden flag are accepted but not read, and the method
        /// returns true.
        /// </summary>
        private bool MuhasebeFisiKaydetMalzemeFisi(DateTime date, int id, string description, List<MuhasebeFisDetayi> lines, bool? hidden)
        {
            this.Lines = lines;
            this.Description = description;
            return true;
        }

        /// <summary>
        /// Merges lines that share every grouping key into one line per group, keeping groups in
        /// the order their first line appears. An empty input gives an empty list.
        /// </summary>
        public List<MuhasebeFisDetayi> DetaylariBirlestir(List<MuhasebeFisDetayi> kalemler)
        {
            var birlesikListe = new List<MuhasebeFisDetayi>();

            // Key parts must all match for two lines to merge. K keeps lines with a positive debit
            // apart from the rest, so a debit and a credit on the same accounts never collapse
            // into one line. Example: lines on the same accounts with Borc 100 and 40 merge into
            // Borc 140, while a line with Borc 0 and Alacak 30 stays separate. Because the builder
            // sets Aciklama to the material name, lines for different materials do not merge. Sums
            // of nullable DovizTutari skip nulls, so an all-null group sums to 0.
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
                    K = p.Borc > 0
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
                    ToplamBorc = g.Sum(t => t.Borc),
                    ToplamAlacak = g.Sum(t => t.Alacak),
                    ToplamDovizTutari = g.Sum(t => t.DovizTutari),
                    YuvarlamaUygulanabilir = g.Any(t => t.YuvarlamaUygulanabilir)
                });

            // The grouping query is lazy and runs once, here. MasrafMerkeziId is carried from the
            // key, and YuvarlamaUygulanabilir is true if any merged line had it set.
            foreach (var item in gruplar)
            {
                var eklenecek = new MuhasebeFisDetayi
                {
                    Aciklama = item.Aciklama,
                    Alacak = item.ToplamAlacak,
                    DovizTutari = item.ToplamDovizTutari,
                    DovizKuru = item.DovizKuru,
                    DovizTuru = item.DovizTuru,
                    Borc = item.ToplamBorc,
                    HesapId = item.HesapId,
                    KarsiHesapId = item.KarsiHesapId,
                    MasrafMerkeziId = item.MasrafMerkeziId,
                    ProjeKoduId = item.ProjeKoduId,
                    YuvarlamaUygulanabilir = item.YuvarlamaUygulanabilir
                };

                birlesikListe.Add(eklenecek);
            }

            return birlesikListe;
        }

        /// <summary>
        /// Builds the journal lines for one voucher. Every exception inside the try, including
        /// those raised on purpose through HataYaz, is caught at the end and rethrown with the
        /// voucher id.
        /// </summary>
        private void MalzemeFisiMuhasebelestirDetay(int BelgeId)
        {
            try
            {
                // If no voucher has this Id, belgem is null. The first member access on it throws,
                // and the outer catch turns that into an ArgumentException naming the id.
                var belgem = kaynak.MalzemeFisleri
                    .Where(b => b.Id == BelgeId)
                    .FirstOrDefault();

                // The query is lazy and is only run by the foreach of whichever type branch
                // matches. Details must belong to this voucher and company and carry the voucher's
                // type. Each detail is paired with every material, then kept only where MalzemeId
                // matches. A detail with no matching material yields no line, and a MalzemeId that
                // appears twice in Malzemeler yields two rows for the same detail.
                var tumdetaylar = kaynak.BelgeDetaylari
                   .Where(belge => belge.BelgeId == BelgeId && belge.SirketKodu == sirketKodu &&
                                    (belge.Turu == belgem.Turu))
                   .SelectMany(
                       belgedetay => kaynak.Malzemeler,
                       (belgedetay, malzeme) => new { belgedetay, malzeme })
                  .Where(a => a.belgedetay.BelgeId == BelgeId && a.belgedetay.MalzemeId == a.malzeme.MalzemeId)
                   .Select(a => new
                   {
                       a.belgedetay.Net,
                       a.belgedetay.Kdv,
                       a.belgedetay.GenelTutar,
                       a.belgedetay.IskTutari,
                       a.malzeme.Adi,
                       a.belgedetay.Miktar,
                       a.belgedetay.MasrafMerkeziId,
                       a.belgedetay.ProjeId,
                       a.malzeme.MuhasebeHesapAlimIade,
                       a.malzeme.MuhasebeHesapAlis,
                       a.malzeme.MuhasebeHesapAlisKdv,
                       a.malzeme.MuhasebeHesapDiger,
                       a.malzeme.MuhasebeHesapFire,
                       a.malzeme.MuhasebeHesapSatis,
                       a.malzeme.MuhasebeHesapSatisIade,
                       a.malzeme.MuhasebeHesapSatisKdv,
                       a.malzeme.MuhasebeHesapUretimdenGiris,
                       a.malzeme.MuhasebeHesapSatisIhracKayitli,
                       a.malzeme.MuhasebeHesapSatisYurtDisi,
                       a.malzeme.MuhasebeHesapSarf,
                       a.malzeme.MuhasebeSayimEksikHesabi,
                       a.malzeme.MuhasebeSayimFazlasiHesabi,
                       a.belgedetay.DovizKuru,
                       a.belgedetay.DovizTuru,
                       a.belgedetay.DovizGenelTutar,
                       a.belgedetay.EkVergiTutari,
                       a.belgedetay.GvStopajTutari,
                       a.belgedetay.MeraFonuTutari,
                       a.belgedetay.BorsaTescilUcretTutari,
                       a.belgedetay.SgkPrimKesintisiTutari,
                       a.belgedetay.SigortaTutari,
                       a.belgedetay.NavlunTutari
                   });

                // A null posted flag counts as not posted. An already-posted voucher returns here
                // with Lines still null, which Project then reports.
                if (belgem.Muhasebelesti ?? false)
                    return;

                // Stays empty, so each Description is the type's fixed text followed by a trailing
                // comma.
                string aciklama = "";

                // Consumption voucher: credits the material's purchase account (MuhasebeHesapAlis)
                // and debits its consumption account (MuhasebeHesapSarf) for each detail's Net.
                // Example: Net 150 gives a line with Alacak 150 on the purchase account and a line
                // with Borc 150 on the consumption account, each naming the other in KarsiHesapId.
                if (belgem.Turu == (int)MalzemeEvrakTipi.Sarflar)
                {
                    var sarfKalemleri = new List<MuhasebeFisDetayi>();

                    foreach (var detay in tumdetaylar)
                    {
                        var msarfkalem = new MuhasebeFisDetayi();
                        var malisKalem = new MuhasebeFisDetayi();

                        // Accounts are matched by code within the company; if several rows share a
                        // code, the first one in the list is used.
                        var kalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapAlis && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        var karsiKalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapSarf && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        // Net.Value throws when Net is null, and that surfaces as the wrapped
                        // ArgumentException from the outer catch.
                        if (kalem != null)
                        {
                            msarfkalem.Borc = 0;
                            msarfkalem.Alacak = detay.Net.Value;
                            msarfkalem.HesapId = kalem.Id;
                            // If the counter account was not found, reading karsiKalem.Id throws
                            // here, before the karsiKalem check below. The outer catch reports it
                            // with the voucher id.
                            msarfkalem.KarsiHesapId = karsiKalem.Id;
                            // Each optional field is set inside its own empty catch. A null cost
                            // centre or project leaves the int field at 0, and a failed currency
                            // step leaves that field at its default.
                            try { msarfkalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { msarfkalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { msarfkalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { msarfkalem.DovizKuru = detay.DovizKuru; } catch { }
                            // Nullable decimal division gives null when either value is null. A
                            // zero rate throws DivideByZeroException, which is swallowed, leaving
                            // DovizTutari null. Example: Net 1000 at rate 25 gives 40.
                            try { msarfkalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            // The material name with a trailing space becomes part of
                            // DetaylariBirlestir's grouping key.
                            msarfkalem.Aciklama = detay.Adi + " ";
                            sarfKalemleri.Add(msarfkalem);
                        }
                        else
                        {
                            // This throws through HataYaz, so the outer catch rethrows the message
                            // prefixed with the voucher id, and no lines are published for the
                            // voucher.
                            HataYaz(belgem.No + " Numaralı Sarf Fişinde Muhasebe Kodu Eksik Satırları Var Malzeme Ana Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }

                        // Mirror of the line above: same Net, same dimensions and currency, but as
                        // a debit with the account roles swapped. The two lines balance per
                        // detail.
                        if (karsiKalem != null)
                        {
                            malisKalem.Borc = detay.Net.Value;
                            malisKalem.Alacak = 0;
                            malisKalem.HesapId = karsiKalem.Id;
                            malisKalem.KarsiHesapId = kalem.Id;
                            try { malisKalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { malisKalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { malisKalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { malisKalem.DovizKuru = detay.DovizKuru; } catch { }
                            try { malisKalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            malisKalem.Aciklama = detay.Adi + " ";
                            sarfKalemleri.Add(malisKalem);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Sarf Fişinde Muhasebe Kodu Eksik Satırları Var Kdv Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                    }

                    // Tarih.Value is evaluated before the call, so a voucher without a date throws
                    // here and Lines stays null. With no details, an empty list is still
                    // published.
                    if (MuhasebeFisiKaydetMalzemeFisi(belgem.Tarih.Value, belgem.Id, "Malzeme (Üretim İçin)Sarf Fişi," + aciklama, sarfKalemleri, belgem.GizliBelge))
                        LogYaz(belgem.No + " Numaralı Sarf Fişi Muhasebeleştirilidi.");
                    else
                        HataYaz(belgem.No + " Numaralı Sarf Fişi Muhasebeleştirilemedi!!!!.");
                }

                // Production-receipt voucher, built the same way as consumption: credits the
                // consumption account (MuhasebeHesapSarf) and debits the production-receipt
                // account (MuhasebeHesapUretimdenGiris).
                if (belgem.Turu == (int)MalzemeEvrakTipi.UretimdenGiris)
                {
                    var girisKalemleri = new List<MuhasebeFisDetayi>();

                    foreach (var detay in tumdetaylar)
                    {
                        var mgirisKalem = new MuhasebeFisDetayi();
                        var malisKalem = new MuhasebeFisDetayi();

                        var kalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapSarf && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        var karsiKalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapUretimdenGiris && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        if (kalem != null)
                        {
                            mgirisKalem.Borc = 0;
                            mgirisKalem.Alacak = detay.Net.Value;
                            mgirisKalem.HesapId = kalem.Id;
                            mgirisKalem.KarsiHesapId = karsiKalem.Id;
                            try { mgirisKalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { mgirisKalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { mgirisKalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { mgirisKalem.DovizKuru = detay.DovizKuru; } catch { }
                            try { mgirisKalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            mgirisKalem.Aciklama = detay.Adi + " ";
                            girisKalemleri.Add(mgirisKalem);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Üretimden Giriş Fişinde Muhasebe Kodu Eksik Satırları Var Malzeme Ana Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }

                        if (karsiKalem != null)
                        {
                            malisKalem.Borc = detay.Net.Value;
                            malisKalem.Alacak = 0;
                            malisKalem.HesapId = karsiKalem.Id;
                            malisKalem.KarsiHesapId = kalem.Id;
                            try { malisKalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { malisKalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { malisKalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { malisKalem.DovizKuru = detay.DovizKuru; } catch { }
                            try { malisKalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            malisKalem.Aciklama = detay.Adi + " ";
                            girisKalemleri.Add(malisKalem);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Üretimden Giriş Muhasebe Kodu Eksik Satırları Var Kdv Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                    }

                    if (MuhasebeFisiKaydetMalzemeFisi(belgem.Tarih.Value, belgem.Id, "Malzeme Üretimden Giriş Fişi," + aciklama, girisKalemleri, belgem.GizliBelge))
                        LogYaz(belgem.No + " Numaralı Üretimden Giriş Fişi Muhasebeleştirilidi.");
                    else
                        HataYaz(belgem.No + " Numaralı Üretimden Giriş Fişi Muhasebeleştirilemedi!!!!.");
                }

                // Waste voucher: credits the purchase account and debits the waste account
                // (MuhasebeHesapFire), otherwise identical to the consumption branch.
                if (belgem.Turu == (int)MalzemeEvrakTipi.Fireler)
                {
                    var fireKalemleri = new List<MuhasebeFisDetayi>();

                    foreach (var detay in tumdetaylar)
                    {
                        var mfireKalem = new MuhasebeFisDetayi();
                        var malisKalem = new MuhasebeFisDetayi();

                        var kalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapAlis && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        var karsiKalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapFire && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        if (kalem != null)
                        {
                            mfireKalem.Borc = 0;
                            mfireKalem.Alacak = detay.Net.Value;
                            mfireKalem.HesapId = kalem.Id;
                            mfireKalem.KarsiHesapId = karsiKalem.Id;
                            try { mfireKalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { mfireKalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { mfireKalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { mfireKalem.DovizKuru = detay.DovizKuru; } catch { }
                            try { mfireKalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            mfireKalem.Aciklama = detay.Adi + " ";
                            fireKalemleri.Add(mfireKalem);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Fire Fişinde Muhasebe Kodu Eksik Satırları Var Malzeme Ana Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }

                        if (karsiKalem != null)
                        {
                            malisKalem.Borc = detay.Net.Value;
                            malisKalem.Alacak = 0;
                            malisKalem.HesapId = karsiKalem.Id;
                            malisKalem.KarsiHesapId = kalem.Id;
                            try { malisKalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { malisKalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { malisKalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { malisKalem.DovizKuru = detay.DovizKuru; } catch { }
                            try { malisKalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            malisKalem.Aciklama = detay.Adi + " ";
                            fireKalemleri.Add(malisKalem);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Fire Fişinde Muhasebe Kodu Eksik Satırları Var Kdv Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                    }

                    if (MuhasebeFisiKaydetMalzemeFisi(belgem.Tarih.Value, belgem.Id, "Malzeme (Üretimden)Fire Fişi," + aciklama, fireKalemleri, belgem.GizliBelge))
                        LogYaz(belgem.No + " Numaralı Fire Fişi Muhasebeleştirilidi.");
                    else
                        HataYaz(belgem.No + " Numaralı Fire Fişi Muhasebeleştirilemedi!!!!.");
                }

                // Stock-out voucher for a count shortage: credits the purchase account and debits
                // the count-shortage account (MuhasebeSayimEksikHesabi).
                if (belgem.Turu == (int)MalzemeEvrakTipi.DepoCıkıs)
                {
                    var cikiskalemleri = new List<MuhasebeFisDetayi>();

                    foreach (var detay in tumdetaylar)
                    {
                        var mcikis = new MuhasebeFisDetayi();
                        var malisKalem = new MuhasebeFisDetayi();

                        var kalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapAlis && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        var karsiKalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeSayimEksikHesabi && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        if (kalem != null)
                        {
                            mcikis.Borc = 0;
                            mcikis.Alacak = detay.Net.Value;
                            mcikis.HesapId = kalem.Id;
                            mcikis.KarsiHesapId = karsiKalem.Id;
                            try { mcikis.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { mcikis.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { mcikis.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { mcikis.DovizKuru = detay.DovizKuru; } catch { }
                            try { mcikis.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            mcikis.Aciklama = detay.Adi + " ";
                            cikiskalemleri.Add(mcikis);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Sayım Eksiği Fişi(Depo Çıkışı) Muhasebe Kodu Eksik Satırları Var Malzeme Ana Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }

                        if (karsiKalem != null)
                        {
                            malisKalem.Borc = detay.Net.Value;
                            malisKalem.Alacak = 0;
                            malisKalem.HesapId = karsiKalem.Id;
                            malisKalem.KarsiHesapId = kalem.Id;
                            try { malisKalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { malisKalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { malisKalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { malisKalem.DovizKuru = detay.DovizKuru; } catch { }
                            try { malisKalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            malisKalem.Aciklama = detay.Adi + " ";
                            cikiskalemleri.Add(malisKalem);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Sayım Eksiği Fişi(Depo Çıkışı) Muhasebe Kodu Eksik Satırları Var Kdv Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                    }

                    if (MuhasebeFisiKaydetMalzemeFisi(belgem.Tarih.Value, belgem.Id, "Malzeme Sayım Eksiği Fişi(Depo Çıkışı) Fişi," + aciklama, cikiskalemleri, belgem.GizliBelge))
                        LogYaz(belgem.No + " Numaralı Sayım Eksiği Fişi(Depo Çıkışı) Muhasebeleştirilidi.");
                    else
                        HataYaz(belgem.No + " Numaralı Sayım Eksiği Fişi(Depo Çıkışı) Muhasebeleştirilemedi!!!!.");
                }

                // Stock-in voucher for a count surplus. Here the roles are reversed relative to
                // the other branches: the count-surplus account (MuhasebeSayimFazlasiHesabi) is
                // credited and the purchase account is debited.
                if (belgem.Turu == (int)MalzemeEvrakTipi.DepoGiris)
                {
                    var girisKalemleri = new List<MuhasebeFisDetayi>();

                    foreach (var detay in tumdetaylar)
                    {
                        var mgiris = new MuhasebeFisDetayi();
                        var malisKalem = new MuhasebeFisDetayi();

                        var kalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeSayimFazlasiHesabi && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        var karsiKalem = kaynak.MuhasebeHesapPlani
                            .Where(p => p.Kod == detay.MuhasebeHesapAlis && p.SirketKodu == sirketKodu)
                            .FirstOrDefault();

                        if (kalem != null)
                        {
                            mgiris.Borc = 0;
                            mgiris.Alacak = detay.Net.Value;
                            mgiris.HesapId = kalem.Id;
                            mgiris.KarsiHesapId = karsiKalem.Id;
                            try { mgiris.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { mgiris.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { mgiris.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { mgiris.DovizKuru = detay.DovizKuru; } catch { }
                            try { mgiris.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            mgiris.Aciklama = detay.Adi + " ";
                            girisKalemleri.Add(mgiris);
                        }
                        else
                        {
                            HataYaz(belgem.No + " NumaralıSayım Fazlası Fişi (Depo Girişi) Muhasebe Kodu Eksik Satırları Var Malzeme Ana Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }

                        if (karsiKalem != null)
                        {
                            malisKalem.Borc = detay.Net.Value;
                            malisKalem.Alacak = 0;
                            malisKalem.HesapId = karsiKalem.Id;
                            malisKalem.KarsiHesapId = kalem.Id;
                            try { malisKalem.MasrafMerkeziId = detay.MasrafMerkeziId.Value; } catch { }
                            try { malisKalem.ProjeKoduId = detay.ProjeId.Value; } catch { }
                            try { malisKalem.DovizTuru = detay.DovizTuru == null ? (int?)null : (int)detay.DovizTuru; } catch { }
                            try { malisKalem.DovizKuru = detay.DovizKuru; } catch { }
                            try { malisKalem.DovizTutari = detay.Net / detay.DovizKuru; } catch { }
                            malisKalem.Aciklama = detay.Adi + " ";
                            girisKalemleri.Add(malisKalem);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Sayım Fazlası Fişi (Depo Girişi) Muhasebe Kodu Eksik Satırları Var Kdv Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                    }

                    if (MuhasebeFisiKaydetMalzemeFisi(belgem.Tarih.Value, belgem.Id, "Malzeme Sayım Fazlası Fişi (Depo Girişi) Fişi," + aciklama, girisKalemleri, belgem.GizliBelge))
                        LogYaz(belgem.No + " Numaralı Sayım Fazlası Fişi (Depo Girişi) Muhasebeleştirilidi.");
                    else
                        HataYaz(belgem.No + " Numaralı Sayım Fazlası Fişi (Depo Girişi) Muhasebeleştirilemedi!!!!.");
                }
            }
            catch (Exception ex)
            {
                // Catches both unexpected exceptions and the ArgumentExceptions thrown by HataYaz
                // above. It rethrows them as a new ArgumentException that carries the voucher id
                // and the inner message only.
                HataYaz(BelgeId.ToString() + " Id li Malzeme Fişi Muhasebeleştirilemedi!!!!.Hata " + ex.Message);
            }
        }

        /// <summary>
        /// One journal line. Borc and Alacak are debit and credit amounts; the builder sets exactly
        /// one of them per line to Net and the other to 0.
        /// </summary>
        public class MuhasebeFisDetayi
        {
            public int HesapId { get; set; }
            public decimal Borc { get; set; }
            public decimal Alacak { get; set; }
            public string Aciklama { get; set; }
            public int KarsiHesapId { get; set; }
            /// <summary>
            /// Non-nullable, so a detail without a cost centre or project shows up as 0, not null,
            /// and 0 then takes part in DetaylariBirlestir's grouping like any other value.
            /// </summary>
            public int MasrafMerkeziId { get; set; }
            public int ProjeKoduId { get; set; }
            public int? DovizTuru { get; set; }
            /// <summary>
            /// Amount in foreign currency, derived as Net divided by DovizKuru. It is null when the
            /// rate or Net is missing, or when the rate is zero.
            /// </summary>
            public decimal? DovizTutari { get; set; }
            public decimal? DovizKuru { get; set; }
            /// <summary>
            /// The builder never sets this, so lines from Project carry false. DetaylariBirlestir
            /// sets a merged line to true if any of its source lines was true.
            /// </summary>
            public bool YuvarlamaUygulanabilir { get; set; }
        }
    }
}
