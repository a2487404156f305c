/*
 * Turns one cheque or note payroll (CekSenetBordrolari) into accounting voucher lines and hands
 * them to a save routine. It is one partial piece of DocumentAccountingProjection and shares the
 * class's erp data source, company settings and HataYaz/LogYaz reporting.
 * CekSenetBordrolariMuhasebelestirDetay loads the payroll, its bank and its movement rows. For
 * each row it picks two plan accounts by Turu and IslemBordroTuru and appends a balanced
 * debit/credit pair of MuhasebeFisDetayi lines. Accounts come from ordered fallback chains: an
 * explicit account ID on the row, then a code from the counterparty or a bank, then a special-link
 * lookup or a company default, all restricted to this company's plan. Any row error reports and
 * returns before the save call, so nothing is passed on unless every row got through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Posts the payroll whose database ID is BelgeId. The method returns nothing, so callers
        /// learn the outcome only through the HataYaz and LogYaz messages it writes. The payroll
        /// must carry a Tarih: the special-link lookups and both save routines read Tarih.Value,
        /// and the check near the top makes that a reported error instead of an exception.
        /// </summary>
        private void CekSenetBordrolariMuhasebelestirDetay(int BelgeId)
        {
            // Outer guard for the whole body. Exceptions from loading, from the row loop or from
            // the final block end in the catch at the bottom. There they are reported with BelgeId
            // rather than the payroll number and the method returns, so failures inside the body
            // surface as messages rather than thrown exceptions.
            try
            {

                // FirstOrDefault yields null when no payroll has this ID; the check below reports
                // that and stops before any member of belgem is read.
                CekSenetBordrolari belgem = erp.CekSenetBordrolari.Where(bordro => bordro.ID == BelgeId).FirstOrDefault();
                if (belgem == null)
                {
                    HataYaz(BelgeId + " Id li Çek/Senet Bordrosu bulunamadı.");
                    return;
                }

                // Comparing against true means both false and null count as not yet posted. A
                // payroll whose flag is already true is left alone without any message, so this
                // check must stay ahead of all account work.
                if (belgem.Muhasebelesti == true)
                    return;

                // The date is checked before any row is touched because every special-link lookup
                // and both save calls use Tarih.Value, which throws on null. Only this message
                // falls back to the ID when No is null; later messages print No as it is.
                if (belgem.Tarih == null)
                {
                    HataYaz((belgem.No ?? BelgeId.ToString()) + " Numaralı Çek/Senet Bordrosunun tarihi boş. Muhasebeleştirilemez.");
                    return;
                }

                // Collects the lines of every row. It reaches a save routine only after the loop
                // completes, so an early return from any row discards the lines already built for
                // earlier rows as well.
                List<MuhasebeFisDetayi> MuhasebeFisDetaylari = new List<MuhasebeFisDetayi>();
                // The payroll-level bank, which may be null. It serves as the fallback bank for
                // rows without their own, and several note branches and Turu 4 read it directly
                // instead of the row's bank.
                BankaHesaplari BordroDefaultBanka = erp.BankaHesaplari.Where(bank => bank.ID == belgem.BankaId).FirstOrDefault();
                // No ordering is applied, so the voucher lines follow the order the query returns
                // the rows. An empty result is rejected next, because a payroll without rows would
                // otherwise reach the end with nothing to post.
                List<CekSenetHareketleri> BordroHareketler = erp.CekSenetHareketleri.Where(b => b.BordroId == belgem.ID).ToList();
                if (BordroHareketler.Count == 0)
                {
                    HataYaz(belgem.No + " Numaralı Çek/Senet Bordrosunda hareket satırı yok. Muhasebeleştirilemez.");
                    return;
                }

                // Each row independently adds either nothing or one pair of lines. The Turu blocks
                // below are separate if statements with non-overlapping values (1–2, 3, 4, 11–12,
                // 13, 14), so at most one runs for a row. A Turu or IslemBordroTuru value that no
                // branch handles adds nothing and raises no error here; only a payroll where no
                // row added anything is caught after the loop.
                for (int k = 0; k < BordroHareketler.Count; ++k)
                {
                    // The counterparty may be missing. Only the branches that post against it
                    // check for null, so rows that use a bank-side account proceed without one.
                    Cari Car = erp.Cariler.Where(cari => cari.CariId == BordroHareketler[k].CariId).FirstOrDefault();
                    // The row's own bank takes precedence over the payroll bank. Because this
                    // variable is recomputed at the top of every iteration, reassignments made in
                    // the collection branches affect only the current row.
                    BankaHesaplari BordroDefaultBanka2 = erp.BankaHesaplari.Where(bank => bank.ID == BordroHareketler[k].BankaId).FirstOrDefault();

                    // After this fallback BordroDefaultBanka2 is null only when the row's bank and
                    // the payroll bank are both missing.
                    if (BordroDefaultBanka2 == null)
                        BordroDefaultBanka2 = BordroDefaultBanka;

                    // Exactly one of Cek and Senet is loaded per row, chosen by the row's Cek
                    // flag; the other stays null. A null or false Cek flag counts as a note row.
                    var Cek = null as Cekler;
                    var Senet = null as Senetler;
                    if (BordroHareketler[k].Cek == true)
                    {
                        Cek = erp.Cekler.Where(c => c.Id == BordroHareketler[k].CekSenetId).FirstOrDefault();

                        // A missing card stops the whole payroll, not just this row. The message
                        // shows the row Id and its CekSenetId, printing the literal word for empty
                        // when that ID is null.
                        if (Cek == null)
                        {
                            HataYaz(belgem.No + " Numaralı Çek Bordrosunda çek kartı bulunamadı. Hareket Id: " + BordroHareketler[k].Id + ", ÇekSenetId: " + (BordroHareketler[k].CekSenetId == null ? "boş" : BordroHareketler[k].CekSenetId.Value.ToString()));
                            return;
                        }

                        Dovizturleri DocumentCurrency = erp.Dovizturleri.Where(dov => dov.DovizTuru == Cek.DovizTuru).FirstOrDefault();
                    }
                    else
                    {
                        Senet = erp.Senetler.Where(c => c.Id == BordroHareketler[k].CekSenetId).FirstOrDefault();

                        if (Senet == null)
                        {
                            HataYaz(belgem.No + " Numaralı Senet Bordrosunda senet kartı bulunamadı. Hareket Id: " + BordroHareketler[k].Id + ", ÇekSenetId: " + (BordroHareketler[k].CekSenetId == null ? "boş" : BordroHareketler[k].CekSenetId.Value.ToString()));
                            return;
                        }
                        Dovizturleri DocumentCurrency = erp.Dovizturleri.Where(dov => dov.DovizTuru == Senet.DovizTuru).FirstOrDefault();
                    }
                    // Both lines of a row carry this same amount, which keeps every pair balanced.
                    // Example: row Tutar 800 gives 800 whatever the card says; row Tutar 0 with a
                    // cheque card Tutar of 1500 falls through to 1500.
                    decimal CekSenetTutar = Convert.ToDecimal(BordroHareketler[k].Tutar);
                    if (CekSenetTutar <= 0) // Bordro sonradan eklenen satır için bordro satırının tutarı sıfır olabliyor bu sebeple bordro satırının tutarını kontrol ediyoruz.
                    {
                        // Takes the amount from the card loaded for this row. The chosen card
                        // cannot be null at this point because a missing card already returned
                        // above, so the zero alternatives are not reached on this path.
                        CekSenetTutar = BordroHareketler[k].Cek == true ? (Cek == null ? 0 : Convert.ToDecimal(Cek.Tutar)) : (Senet == null ? 0 : Convert.ToDecimal(Senet.Tutar));
                    }
                    if (BordroHareketler[k].DovizTuru != null && BordroHareketler[k].DovizTuru > 0)
                    {
                        Dovizturleri DocumentCurrency = erp.Dovizturleri.Where(dov => dov.DovizTuru == BordroHareketler[k].DovizTuru).FirstOrDefault();
                    }

                    // Turu 1 and 2 post the counterparty account (CariHesap) against the cheque
                    // account (CekHesabi). Both types need a counterparty. Which side is debited
                    // depends on Turu and is decided where the lines are built.
                    MuhasebeHesapPlani CariHesap = null;
                    if (belgem.Turu == 1 || belgem.Turu == 2)
                    {
                        // A missing counterparty stops the payroll; the message identifies the row
                        // through CekSenetBordroSatirNoGetir using whichever card was loaded.
                        if (Car == null)
                        {
                            HataYaz(belgem.No + " Numaralı Çek Bordrosunda " + CekSenetBordroSatirNoGetir(Cek, Senet) + " nolu çek satırının carisi bulunamadı.");
                            return;
                        }
                        string Cari_MuhasebeKodu = Car.MuhasebeKodu;
                        string CariciroAdi = Car.Adi + "," + Car.Kodu;

                        // The movement's explicit MuhasebeHesapId2 wins over the counterparty's
                        // code. Every plan lookup also matches company.SirketKodu, so an ID that
                        // belongs to another company's plan is ignored and the code-based fallback
                        // is used instead.
                        CariHesap = erp.MuhasebeHesapPlani.Where(p =>
                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                        ).FirstOrDefault();
                        // When MuhasebeHesapId2 is null, unknown, or belongs to another company's
                        // plan, the counterparty's own MuhasebeKodu is tried. If that also fails,
                        // CariHesap stays null and the else branch below reports the missing code
                        // and stops.
                        if (CariHesap == null)
                        {
                            CariHesap = erp.MuhasebeHesapPlani.Where(p =>
                            StringEqual(p.Kod, Cari_MuhasebeKodu, "Kod") &&
                            StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                            ).FirstOrDefault();
                        }

                        // The cheque side always starts from the row's MuhasebeHesapId. The
                        // fallback chain that follows depends on Turu and, for Turu 2, on the
                        // row's CekSenetTuru.
                        MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                            p.Id == BordroHareketler[k].MuhasebeHesapId &&
                            StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                            ).FirstOrDefault();

                        // For Turu 2 the chain splits by CekSenetTuru. Rows with value 2 go
                        // through the bank's MuhasebeKoduKesilenCek, special link kind 3 and
                        // company.VerilenCeklerMuhasebeHesabi. Every other value goes through
                        // special link kind 1 and company.AlinanCeklerMuhasebeHesabi.
                        if (belgem.Turu == 2)
                        {
                            if (BordroHareketler[k].CekSenetTuru == 2)
                            //Ödenen Çek
                            {
                                if (CekHesabi == null)
                                {
                                    // Tries the bank's MuhasebeKoduKesilenCek first, using the
                                    // row's bank or, when the row has none, the payroll bank. With
                                    // neither bank this step is skipped rather than failing.
                                    if (BordroDefaultBanka2 != null)
                                    {
                                        CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, BordroDefaultBanka2.MuhasebeKoduKesilenCek, "Kod")
                                        &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                                    }
                                    if (CekHesabi == null)
                                    {
                                        // In this method, each special-link kind is followed by
                                        // one company default: kind 3 by
                                        // VerilenCeklerMuhasebeHesabi, kind 1 by
                                        // AlinanCeklerMuhasebeHesabi, kind 2 by
                                        // AlinanSenetlerMuhasebeHesabi, and kind 4 by
                                        // VerilenSenetlerMuhasebeHesabi. A card without a currency
                                        // is passed as 1 and one without a project as 0.
                                        CekHesabi = OzelBaglantiKoduGetirCekSenet(3, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                                    }
                                    if (CekHesabi == null)
                                    {
                                        // Last step of the chain: the company-wide code. If that
                                        // code is also absent from this company's plan, CekHesabi
                                        // remains null when the lines are built.
                                        CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                       StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod")
                                       &&
                                       StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                       ).FirstOrDefault();
                                    }
                                }
                            }
                            //Alınan Çek
                            else
                            {
                                if (CekHesabi == null)
                                {
                                    // Rows other than CekSenetTuru 2 skip the bank step entirely
                                    // and go straight to special link kind 1, then the company
                                    // AlinanCekler code.
                                    CekHesabi = OzelBaglantiKoduGetirCekSenet(1, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                                }
                                if (CekHesabi == null)
                                {
                                    CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                                }
                            }
                        }
                        else
                        {
                            // Turu 1 always uses the kind-1 chain, whatever the row's
                            // CekSenetTuru.
                            if (CekHesabi == null)
                            {
                                CekHesabi = OzelBaglantiKoduGetirCekSenet(1, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                            }
                            if (CekHesabi == null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                             StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod")
                             &&
                             StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();
                            }
                        }

                        // A fresh two-line list per row; it joins the payroll-wide list only after
                        // both lines have been filled in.
                        List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                        MuhasebeFisDetayi Y1 = new MuhasebeFisDetayi();
                        // Only CariHesap is tested before the pair is built. Turu 2 debits the
                        // counterparty and credits the cheque account; Turu 1 does the reverse.
                        // Example: Turu 1 with amount 1000 gives Y1 Alacak 1000 on CariHesap and
                        // Y2 Borc 1000 on CekHesabi, and each line names the other account as
                        // KarsiHesapId.
                        if (CariHesap != null)
                        {
                            if (belgem.Turu == 2)
                            {
                                Y1.Borc = CekSenetTutar;
                                Y1.Alacak = 0;
                            }
                            else if (belgem.Turu == 1)
                            {
                                Y1.Borc = 0;
                                Y1.Alacak = CekSenetTutar;
                            }
                            Y1.HesapId = CariHesap.Id;
                            Y1.KarsiHesapId = CekHesabi.Id;
                            // The project comes from the cheque card. When ProjeId is null, Value
                            // throws and the empty catch leaves ProjeKoduId unset, so the line is
                            // still added. Every line in this method follows this pattern, reading
                            // Cek in cheque branches and Senet in note branches.
                            try
                            {
                                Y1.ProjeKoduId = Cek.ProjeId.Value;
                            }
                            catch { }
                            FisSatirlari.Add(Y1);
                            MuhasebeFisDetayi Y2 = new MuhasebeFisDetayi();

                            // Second line of the pair: the mirror of Y1, with the same amount on
                            // the opposite side, so the row's debits equal its credits.
                            if (belgem.Turu == 2)
                            {
                                Y2.Borc = 0;
                                Y2.Alacak = CekSenetTutar;
                            }
                            else if (belgem.Turu == 1)
                            {
                                Y2.Borc = CekSenetTutar;
                                Y2.Alacak = 0;
                            }
                            // HesapId and KarsiHesapId are swapped relative to Y1, which is how
                            // the two lines of a pair point at each other.
                            Y2.HesapId = CekHesabi.Id;
                            Y2.KarsiHesapId = CariHesap.Id;
                            try
                            {
                                Y2.ProjeKoduId = Cek.ProjeId.Value;
                            }
                            catch
                            {
                            }
                            FisSatirlari.Add(Y2);

                            MuhasebeFisDetaylari.AddRange(FisSatirlari);
                        }
                        else
                        {
                            // Reached when neither the row ID nor the counterparty's code found an
                            // account. Returning here also drops the lines collected from earlier
                            // rows.
                            HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                            return;
                        }
                    }

                    // Turu 3 branches on IslemBordroTuru 2, 3, 4, 6 and 7. These are independent
                    // ifs on one value, so at most one applies to a row, and every one of them
                    // reads the cheque card.
                    if (belgem.Turu == 3) // ÇEK TAHSİL
                    {
                        #region Çek Tahsilde Çek Portföye
                        // IslemBordroTuru 2: the counterparty account (MuhasebeHesapId2, then the
                        // counterparty's MuhasebeKodu) is debited, and CekHesabi is credited with
                        // the row amount.
                        if (belgem.IslemBordroTuru == 2)
                        {

                            // This branch needs a counterparty; other Turu 3 branches use a bank
                            // instead and skip this check.
                            if (Car == null)
                            {
                                HataYaz(belgem.No + " Numaralı Bordro - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " satırının carisi bulunamadı.");
                                return;
                            }
                            string CariMuhasebeKodu = Car.MuhasebeKodu;
                            string CariciroAdi = Car.Adi + "," + Car.Kodu + " Cari Hesabına " + Cek.No + " Çekin İadesi ";

                            // The row's MuhasebeHesapId2 takes precedence; the counterparty code
                            // is only a fallback for when it finds nothing in this company's plan.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();

                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            // The cheque side follows the same three steps in branches 2, 3, 6 and
                            // 7 of Turu 3: the row's MuhasebeHesapId, special link kind 1, then
                            // the company AlinanCekler code.
                            MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            if (CekHesabi == null)
                            {
                                CekHesabi = OzelBaglantiKoduGetirCekSenet(1, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                            }

                            if (CekHesabi == null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod")
                                        &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            }

                            // Per-row pair, added to the payroll list only when the counterparty
                            // account was found.
                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();

                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 2000 gives YA Borc 2000 on the counterparty account
                            // and YB Alacak 2000 on CekHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = CekHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                                YB.HesapId = CekHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                // The message names the counterparty; the early return discards
                                // every pair built so far for this payroll.
                                HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                                return;
                            }
                        }
                        #endregion

                        #region Çek Tahsile Çıkış
                        // IslemBordroTuru 3 requires a bank, taken from the row or else the
                        // payroll. Its MuhasebeKoduCek account, unless MuhasebeHesapId2 names one,
                        // is debited, and CekHesabi is credited.
                        if (belgem.IslemBordroTuru == 3)
                        {
                            // Without any bank there is no code to fall back on, so the payroll
                            // stops instead of posting against an unknown account.
                            if (BordroDefaultBanka2 == null)
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosu - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " nolu çek tahsile çıkışı için banka hesabı bulunamadı.");
                                return;
                            }
                            string BankaMuhasebe = BordroDefaultBanka2.MuhasebeKoduCek;
                            string BankaciroAdi = BordroDefaultBanka2.HesapAdi + ",Hesabına " + Cek.No + " Çekin Tahsile Çıkışı ";
                            // An explicit MuhasebeHesapId2 on the row wins over the bank's
                            // MuhasebeKoduCek.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId
                              &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            // Same cheque-side chain as branch 2: row account, special link kind
                            // 1, company AlinanCekler code.
                            if (CekHesabi == null)
                            {
                                CekHesabi = OzelBaglantiKoduGetirCekSenet(1, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                            }
                            if (CekHesabi == null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: a 450 cheque gives YA Borc 450 on the bank's cheque account
                            // and YB Alacak 450 on CekHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = CekHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                                YB.HesapId = CekHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Çek Hesabı. Banka :" + (BordroDefaultBanka2 != null ? BordroDefaultBanka2.HesapAdi : "Banka hesabı bulunamadı"));
                                return;
                            }
                        }
                        #endregion

                        #region Çek Tahsilde Çıkış
                        // For IslemBordroTuru 4 the bank is chosen again for this row. The bank's
                        // MuhasebeKoduNakit account becomes the debit side, and its
                        // MuhasebeKoduCek account the credit side, unless the row's two account
                        // IDs name accounts first.
                        if (belgem.IslemBordroTuru == 4) // TAHSİL TALEBİ (Çek tahsile çıkışta girilen Bankaya gidilmelidir.)
                        {
                            // CekSenetBordroBankaHesabiGetir receives the payroll, the row and the
                            // cheque's TahsileCikilanBankaHesapId (null when there is no card).
                            // Its result replaces the bank picked at the top of the loop, for this
                            // row only.
                            BordroDefaultBanka2 = CekSenetBordroBankaHesabiGetir(erp, belgem, BordroHareketler[k], Cek == null ? null : Cek.TahsileCikilanBankaHesapId);
                            // A null result stops the payroll; the message asks for the collection
                            // bank or the payroll bank to be checked.
                            if (BordroDefaultBanka2 == null)
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosu - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " nolu çek için tahsil banka hesabı bulunamadı. Çekin tahsile çıkıldığı banka veya bordrodaki banka hesabını kontrol edin.");
                                return;
                            }
                            string BankaMuhasebe = BordroDefaultBanka2.MuhasebeKoduNakit;
                            string BankamCeki = BordroDefaultBanka2.MuhasebeKoduCek;
                            string BankaciroAdi = "";
                            try { BankaciroAdi = BordroDefaultBanka2.HesapAdi + ",Hesabına " + Cek.No + " Çekin Bankada Tahsili "; } catch { }
                            // The row's MuhasebeHesapId2 takes precedence over the bank's cash
                            // code for the debit side.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p => p.Id == BordroHareketler[k].MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p => p.Id == BordroHareketler[k].MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            // This branch has no special-link or company default. If neither the
                            // row's MuhasebeHesapId nor the bank's MuhasebeKoduCek resolves,
                            // CekHesabi stays null, which is why both accounts are tested below.
                            if (CekHesabi == null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankamCeki, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Both accounts must exist here. Example: amount 500 gives YA Borc 500
                            // on the bank's cash account and YB Alacak 500 on the bank's cheque
                            // account.
                            if (KarsiHesap != null && CekHesabi != null)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = CekHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                                YB.HesapId = CekHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Çek Hesabı. Banka :" + (BordroDefaultBanka2 != null ? BordroDefaultBanka2.HesapAdi : "Banka hesabı bulunamadı"));
                                return;
                            }
                        }
                        #endregion

                        #region Çekte Tahsilde Çıkan Çek Karşılıklı Taksil Edilmiyor
                        // IslemBordroTuru 6 uses the same bank-side and cheque-side chains as
                        // branch 3, but with the sides swapped: the bank-side account is credited
                        // and CekHesabi debited. Example: a 700 cheque posted by branch 3 as Borc
                        // 700 bank / Alacak 700 cheque appears here as Alacak 700 bank / Borc 700
                        // cheque.
                        if (belgem.IslemBordroTuru == 6)
                        {
                            // Runs only when neither the row nor the payroll supplied a bank. It
                            // takes the newest movement of this same cheque whose SonrakiDurumu is
                            // 3 (highest Id wins) and uses its bank.
                            if (BordroDefaultBanka2 == null && Cek != null)
                            {
                                // İlgili çekin portföyden tahsile çıkıldığı banka (satır satır tahsile çıkışta değiştirilmiş olabilir)
                                var tahsilHareket = erp.CekSenetHareketleri
                                    .Where(h => h.CekSenetId == Cek.Id && h.SonrakiDurumu == 3 && h.Cek == true)
                                    .OrderByDescending(h => h.Id)
                                    .FirstOrDefault();
                                // If that movement has no bank, or none is found,
                                // BordroDefaultBanka2 stays null and the guarded reads below leave
                                // their strings empty.
                                if (tahsilHareket != null && tahsilHareket.BankaId != null)
                                    BordroDefaultBanka2 = erp.BankaHesaplari.Where(bank => bank.ID == tahsilHareket.BankaId).FirstOrDefault();
                            }
                            string BankaMuhasebe = "";
                            // With no bank at all, the try leaves BankaMuhasebe empty instead of
                            // stopping the row.
                            try { BankaMuhasebe = BordroDefaultBanka2.MuhasebeKoduCek; } catch { }
                            string BankaciroAdi = "";
                            try { BankaciroAdi = BordroDefaultBanka2.HesapAdi + ",Hesabına " + Cek.No + " Çekin Tahsilden Portföye İadesi "; } catch { }
                            // MuhasebeHesapId2 on the row is tried before the bank code, as in
                            // every bank-side lookup of Turu 3.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId
                              &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            // Cheque side: special link kind 1, then the company AlinanCekler
                            // code.
                            if (CekHesabi == null)
                            {
                                CekHesabi = OzelBaglantiKoduGetirCekSenet(1, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                            }
                            if (CekHesabi == null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Only KarsiHesap is tested. Its message prints a fixed text when no
                            // bank was found, since BordroDefaultBanka2 can still be null here.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = CekHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                                YB.HesapId = CekHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Çek Hesabı. Banka :" + (BordroDefaultBanka2 == null ? " Banka Yok" : BordroDefaultBanka2.HesapAdi));
                                return;
                            }
                        }

                        #endregion


                        #region Cekte Tahsilden Çek Ciro Edildi Çek Portföye

                        // IslemBordroTuru 7 uses the same account chains as branch 2, in the
                        // opposite direction: the counterparty is credited and CekHesabi debited.
                        if (belgem.IslemBordroTuru == 7)
                        {
                            // A counterparty is required because the credit side comes from its
                            // account.
                            if (Car == null)
                            {
                                HataYaz(belgem.No + " Numaralı Bordro - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " satırının carisi bulunamadı.");
                                return;
                            }
                            string CariMuhasebeKodu = Car.MuhasebeKodu;
                            string CariciroAdi = Car.Adi + "," + Car.Kodu + " Cari Hesabından " + Cek.No + " Nolu Ciro Çekin İadesi ";

                            // MuhasebeHesapId2 first, then the counterparty's MuhasebeKodu, both
                            // in this company's plan.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId
                              &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            // Same kind-1 and AlinanCekler fallbacks as the other Turu 3 branches.
                            if (CekHesabi == null)
                            {
                                CekHesabi = OzelBaglantiKoduGetirCekSenet(1, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                            }
                            if (CekHesabi == null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.AlinanCeklerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();

                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 350 gives YA Alacak 350 on the counterparty and YB
                            // Borc 350 on CekHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = CekHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                                YB.HesapId = CekHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                                return;
                            }
                        }
                        #endregion
                    }

                    #region Çekte Muhasebeleşme Kısmı Ödenmeyen Çek

                    // Turu 4 handles IslemBordroTuru 1 and 2. Both start the cheque side from the
                    // row, let the cheque's bank replace it, then fall back to special link kind 3
                    // and the company VerilenCekler code.
                    if (belgem.Turu == 4)
                    {
                        // IslemBordroTuru 1 credits the payroll bank's MuhasebeKoduNakit account
                        // and debits the cheque account. Unlike most branches, the bank side
                        // ignores MuhasebeHesapId2 and the row's own bank, and reads only the
                        // payroll bank's code.
                        if (belgem.IslemBordroTuru == 1)
                        {

                            string BankaMuhasebe = "";
                            try { BankaMuhasebe = BordroDefaultBanka.MuhasebeKoduNakit; } catch { }
                            string BankaciroAdi = BordroDefaultBanka.HesapAdi + ",Hesabından " + Cek.No + " Çekin Ödenmesi ";
                            // The bank side is a single code lookup with no further fallback; if
                            // it finds nothing, the else branch stops the payroll.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                             p.Id == BordroHareketler[k].MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                            // The bank is selected by the card's BankaId. When the card has no
                            // BankaId, or no bank matches, cekinbankasi is null and the row-based
                            // CekHesabi is kept.
                            var cekinbankasi = erp.BankaHesaplari.Where(bank => bank.ID == Cek.BankaId).FirstOrDefault();

                            // The cheque's own bank takes precedence over the movement: whenever
                            // that bank exists, its issued-cheque code replaces CekHesabi
                            // even if MuhasebeHesapId already matched. If that code is not in this
                            // company's plan, the result is null and the special-link and
                            // company-default fallbacks below take over.
                            if (cekinbankasi != null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, cekinbankasi.MuhasebeKoduKesilenCek, "Kod") &&
                                            StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            }

                            // Reached when the override produced null or no row account was found;
                            // special link kind 3 comes next, then the company VerilenCekler code.
                            if (CekHesabi == null)
                            {
                                CekHesabi = OzelBaglantiKoduGetirCekSenet(3, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                            }
                            if (CekHesabi == null)
                            {
                                CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }


                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 1200 gives YA Alacak 1200 on the payroll bank's cash
                            // account and YB Borc 1200 on the cheque account.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = CekHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                                YB.HesapId = CekHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Cek.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Çek Hesabı. Banka :" + (BordroDefaultBanka2 != null ? BordroDefaultBanka2.HesapAdi : "Banka hesabı bulunamadı"));
                                return;
                            }
                        }
                    #endregion

                        #region Cekte Ödenmeyen Çeki İade Etme

                            // This branch is still inside the Turu 4 block despite its
                            // indentation, so it runs only for Turu 4 payrolls with
                            // IslemBordroTuru 2. The counterparty is credited and the cheque
                            // account debited.
                            if (belgem.IslemBordroTuru == 2)
                            {
                                // Needs a counterparty, because the credit side is the
                                // counterparty's account.
                                if (Car == null)
                                {
                                    HataYaz(belgem.No + " Numaralı Bordro - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " satırının carisi bulunamadı.");
                                    return;
                                }
                                string CariMuhasebeKodu = Car.MuhasebeKodu;
                                string CariciroAdi = Car.Adi + "," + Car.Kodu + " Cari Hesabına " + Cek.No + " Çekin İadesi ";

                                // Counterparty side: MuhasebeHesapId2, then the counterparty's own
                                // MuhasebeKodu.
                                MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                            p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                            StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                            ).FirstOrDefault();

                                if (KarsiHesap == null)
                                {
                                    KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                    StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                                    StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                    ).FirstOrDefault();
                                }

                                MuhasebeHesapPlani CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                  p.Id == BordroHareketler[k].MuhasebeHesapId
                                  &&
                                  StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                 ).FirstOrDefault();

                                // Same override as branch 1: when the card's bank exists, its
                                // MuhasebeKoduKesilenCek result replaces whatever the row ID
                                // found, even when that lookup returns null.
                                var cekinbankası = erp.BankaHesaplari.Where(bank => bank.ID == Cek.BankaId).FirstOrDefault();
                                if (cekinbankası != null)
                                {
                                    CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                     StringEqual(p.Kod, cekinbankası.MuhasebeKoduKesilenCek, "Kod") &&
                                     StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                     ).FirstOrDefault();
                                }
                                // Falls back to special link kind 3 and then the company
                                // VerilenCekler code, as in branch 1.
                                if (CekHesabi == null)
                                {
                                    CekHesabi = OzelBaglantiKoduGetirCekSenet(3, belgem.Tarih.Value, Cek.DovizTuru ?? 1, Cek.ProjeId ?? 0);
                                }
                                if (CekHesabi == null)
                                {
                                    CekHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                      StringEqual(p.Kod, company.VerilenCeklerMuhasebeHesabi, "Kod")
                                      &&
                                      StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                      ).FirstOrDefault();
                                }

                                List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                                MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                                // Example: amount 640 gives YA Alacak 640 on the counterparty and
                                // YB Borc 640 on CekHesabi.
                                if (KarsiHesap != null)
                                {
                                    YA.Borc = 0;
                                    YA.Alacak = CekSenetTutar;
                                    YA.HesapId = KarsiHesap.Id;
                                    YA.KarsiHesapId = CekHesabi.Id;
                                    try
                                    {
                                        YA.ProjeKoduId = Cek.ProjeId.Value;
                                    }
                                    catch
                                    {
                                    }
                                    FisSatirlari.Add(YA);
                                    MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                    YB.Borc = CekSenetTutar;
                                    YB.Alacak = 0;
                                    YB.HesapId = CekHesabi.Id;
                                    YB.KarsiHesapId = KarsiHesap.Id;
                                    try
                                    {
                                        YB.ProjeKoduId = Cek.ProjeId.Value;
                                    }
                                    catch
                                    {
                                    }
                                    FisSatirlari.Add(YB);
                                    MuhasebeFisDetaylari.AddRange(FisSatirlari);
                                }
                                else
                                {
                                    HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                                    return;
                                }
                            }
                        #endregion

                    }

                    #region Senet bordro kodları
                    // Turu 11 and 12 follow the same shape as cheque Turu 1 and 2. The
                    // counterparty account is posted against SenetHesabi, both types need a
                    // counterparty, and the fallbacks read the note card.
                    if (belgem.Turu == 11 /*ŞİRKETE GİRİŞ*/ || belgem.Turu == 12 /*ŞİRKETTEN ÇIKIŞ*/)
                    {
                        // A missing counterparty stops the payroll; the message is built from
                        // whichever card this row loaded.
                        if (Car == null)
                        {
                            HataYaz(belgem.No + " Numaralı Senet Bordrosunda " + CekSenetBordroSatirNoGetir(Cek, Senet) + " nolu senet satırının carisi bulunamadı.");
                            return;
                        }
                        string CariMuhasebeKodu = Car.MuhasebeKodu;
                        string CariciroAdi = Car.Adi + "," + Car.Kodu;

                        // MuhasebeHesapId2 first, then the counterparty's MuhasebeKodu in this
                        // company's plan.
                        MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                    p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                    StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                    ).FirstOrDefault();
                        if (KarsiHesap == null)
                        {
                            KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                            StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                            StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                            ).FirstOrDefault();
                        }

                        MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                          p.Id == BordroHareketler[k].MuhasebeHesapId &&
                          StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                         ).FirstOrDefault();

                        // Used only when the row's MuhasebeHesapId found nothing. For Turu 12 with
                        // CekSenetTuru 2 the chain is special link kind 4 and then the company
                        // VerilenSenetler code. Every other Turu 11 or 12 row uses kind 2 and then
                        // the company AlinanSenetler code.
                        if (SenetHesabi == null)
                        {
                            if (belgem.Turu == 12)
                            {
                                if (BordroHareketler[k].CekSenetTuru == 2)
                                {

                                    if (SenetHesabi == null)
                                    {
                                        SenetHesabi = OzelBaglantiKoduGetirCekSenet(4, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                                    }
                                    if (SenetHesabi == null)
                                    {
                                        SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                       StringEqual(p.Kod, company.VerilenSenetlerMuhasebeHesabi, "Kod")
                                       &&
                                       StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                       ).FirstOrDefault();
                                    }
                                }
                                else
                                {
                                    if (SenetHesabi == null)
                                    {
                                        SenetHesabi = OzelBaglantiKoduGetirCekSenet(2, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                                    }
                                    if (SenetHesabi == null)
                                    {
                                        SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                         StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod")
                                         &&
                                         StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                         ).FirstOrDefault();
                                    }
                                }
                            }
                            else
                            {
                                if (SenetHesabi == null)
                                {
                                    SenetHesabi = OzelBaglantiKoduGetirCekSenet(2, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                                }
                                if (SenetHesabi == null)
                                {
                                    SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                     StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod")
                                     &&
                                     StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                     ).FirstOrDefault();
                                }
                            }
                        }

                        List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();

                        MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                        // Turu 12 debits the counterparty and credits SenetHesabi; Turu 11 does
                        // the reverse. Example: Turu 11 with amount 300 gives YA Alacak 300 on the
                        // counterparty and YB Borc 300 on SenetHesabi.
                        if (KarsiHesap != null)
                        {

                            if (belgem.Turu == 12)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                            }
                            else if (belgem.Turu == 11)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                            }

                            YA.HesapId = KarsiHesap.Id;
                            YA.KarsiHesapId = SenetHesabi.Id;
                            try
                            {
                                YA.ProjeKoduId = Senet.ProjeId.Value;
                            }
                            catch
                            {
                            }
                            FisSatirlari.Add(YA);
                            MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                            // YB is the mirror of YA, so each Turu gives a balanced pair.
                            if (belgem.Turu == 12)
                            {
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                            }
                            else if (belgem.Turu == 11)
                            {
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                            }
                            YB.HesapId = SenetHesabi.Id;
                            YB.KarsiHesapId = KarsiHesap.Id;
                            try
                            {
                                YB.ProjeKoduId = Senet.ProjeId.Value;
                            }
                            catch
                            {
                            }
                            FisSatirlari.Add(YB);
                            MuhasebeFisDetaylari.AddRange(FisSatirlari);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                            return;
                        }

                    }
                    #endregion

                    #region Senet bordro işlemleri
                    // Turu 13 branches on IslemBordroTuru 2, 3, 4, 5, 6, 7 and 8. Each is an
                    // independent if on one value, reads the note card, and adds at most one pair
                    // per row.
                    if (belgem.Turu == 13)
                    {
                        // IslemBordroTuru 2 debits the counterparty and credits SenetHesabi, using
                        // the kind-2 and AlinanSenetler fallbacks for the note side.
                        if (belgem.IslemBordroTuru == 2) //IADE
                        {
                            if (Car == null)
                            {
                                HataYaz(belgem.No + " Numaralı Bordro - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " satırının carisi bulunamadı.");
                                return;
                            }
                            string CariMuhasebeKodu = Car.MuhasebeKodu;
                            string CariciroAdi = Car.Adi + "," + Car.Kodu + " Cari Hesabına " + Senet.No + " Senedin İadesi ";

                            // MuhasebeHesapId2 takes precedence over the counterparty's own code.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();

                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId
                              &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            // Note side: row MuhasebeHesapId, then special link kind 2, then the
                            // company AlinanSenetler code. Branches 3, 6 and 7 repeat this chain.
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = OzelBaglantiKoduGetirCekSenet(2, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                            }
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                  StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod")
                                  &&
                                  StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                  ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();

                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 250 gives YA Borc 250 on the counterparty and YB
                            // Alacak 250 on SenetHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                                return;
                            }
                        }

                        #region Senette Tahsile Çıkış
                        // IslemBordroTuru 3 requires the payroll's own bank and does not fall back
                        // to the row's bank, unlike the cheque branch. That bank's
                        // MuhasebeKoduSenet account is debited and SenetHesabi credited.
                        if (belgem.IslemBordroTuru == 3)
                        {
                            if (BordroDefaultBanka == null)
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosu - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " nolu senet tahsile çıkışı için bordro banka hesabı bulunamadı.");
                                return;
                            }
                            string BankaMuhasebe = BordroDefaultBanka.MuhasebeKoduSenet;
                            string BankaciroAdi = BordroDefaultBanka.HesapAdi + ",Hesabına " + Senet.No + " Senedin Tahsile Çıkışı ";

                            // MuhasebeHesapId2 on the row still wins over the payroll bank's note
                            // code.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();


                            // Note side uses the kind-2 and AlinanSenetler chain.
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = OzelBaglantiKoduGetirCekSenet(2, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                            }
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();

                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 600 gives YA Borc 600 on the bank's note account and
                            // YB Alacak 600 on SenetHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Çek Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Çek Hesabı. Banka :" + (BordroDefaultBanka2 != null ? BordroDefaultBanka2.HesapAdi : "Banka hesabı bulunamadı"));
                                return;
                            }
                        }
                        #endregion

                        #region Senette Bankada Tahsil
                        // IslemBordroTuru 4 resolves the bank through
                        // CekSenetBordroBankaHesabiGetir, using the note's
                        // TahsileCikilanBankaHesapId. The bank's MuhasebeKoduNakit account is
                        // debited and its MuhasebeKoduSenet account credited, unless the row's IDs
                        // name accounts.
                        if (belgem.IslemBordroTuru == 4)
                        {
                            // Replaces the loop's bank for this row only; a null result stops the
                            // payroll with a message pointing at the collection bank.
                            BordroDefaultBanka2 = CekSenetBordroBankaHesabiGetir(erp, belgem, BordroHareketler[k], Senet == null ? null : Senet.TahsileCikilanBankaHesapId);
                            if (BordroDefaultBanka2 == null)
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosu - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " nolu senet için tahsil banka hesabı bulunamadı. Senedin tahsile çıkıldığı banka veya bordrodaki banka hesabını kontrol edin.");
                                return;
                            }
                            string BankaMuhasebe = BordroDefaultBanka2.MuhasebeKoduNakit;
                            string BankaSenetHesabi = BordroDefaultBanka2.MuhasebeKoduSenet;
                            string BankaciroAdi = BordroDefaultBanka2.HesapAdi + ",Hesabına " + Senet.No + " Senedin Bankada Tahsili ";

                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();
                            // No special-link or company default follows; the bank's note code is
                            // the only fallback for the note side.
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaSenetHesabi, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Both accounts must exist, as in cheque branch 4. Example: amount 820
                            // gives YA Borc 820 on the bank's cash account and YB Alacak 820 on
                            // its note account.
                            if (KarsiHesap != null && SenetHesabi != null)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Senet Hesabı. Banka :" + (BordroDefaultBanka2 != null ? BordroDefaultBanka2.HesapAdi : "Banka hesabı bulunamadı"));
                                return;
                            }
                        }
                        #endregion

                        #region Cek Tahsilde Senetler Tahsil Edilmiyor
                        // IslemBordroTuru 5 takes the bank-side account from MuhasebeHesapId2,
                        // then the payroll bank's MuhasebeKoduSenet, then the note's collection
                        // bank, and credits it. The note side is debited.
                        if (belgem.IslemBordroTuru == 5)
                        {
                            string BankaMuhasebe = "";
                            // Guarded because the payroll bank may be null; BankaMuhasebe then
                            // stays empty.
                            try { BankaMuhasebe = BordroDefaultBanka.MuhasebeKoduSenet; } catch { }
                            string BankaciroAdi = Senet.No + " Senedin Tahsilde Karşılıksız Tahsil Edilmiyor. ";
                            try { BankaciroAdi = BordroDefaultBanka2.HesapAdi + ",Hesabına " + BankaciroAdi; } catch { }
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            // Third step, reached only after both earlier lookups failed. A null
                            // TahsileCikilanBankaHesapId finds no bank, and KarsiHesap then stays
                            // null, leading to the error below.
                            if (KarsiHesap == null)
                            {
                                // Hesap bulunamazsa senedin tahsile çıkıldığı banka kullanılır
                                var bankaHesaplari = erp.BankaHesaplari.Where(b => b.ID == Senet.TahsileCikilanBankaHesapId).FirstOrDefault();
                                if (bankaHesaplari != null)
                                    KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, bankaHesaplari.MuhasebeKoduSenet, "Kod")
                                        && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                    ).FirstOrDefault();
                            }

                            // The row's MuhasebeHesapId is tried first.
                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            // The dishonoured-notes account is the only fallback here. Only
                            // KarsiHesap is checked before the lines are built.
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.KarsiliksizSenetlerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }



                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 900 gives YA Alacak 900 on the bank-side account and
                            // YB Borc 900 on SenetHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Senet Hesabı. Banka :" + (BordroDefaultBanka2 != null ? BordroDefaultBanka2.HesapAdi : "Banka hesabı bulunamadı"));
                                return;
                            }
                        }
                        #endregion

                        #region Senet Tahsilde Çıkan Senet Karşılıklı Taksil Edilmiyor
                        // IslemBordroTuru 6 credits the bank-side account and debits SenetHesabi,
                        // the opposite direction to branch 3, with the kind-2 and AlinanSenetler
                        // chain on the note side.
                        if (belgem.IslemBordroTuru == 6)
                        {
                            // Same newest-movement search as cheque branch 6, filtered on the note
                            // flag: highest Id among this note's movements whose SonrakiDurumu is
                            // 3.
                            if (BordroDefaultBanka2 == null && Senet != null)
                            {
                                // Satırın bankası yoksa senedin tahsile çıkıldığı bankayı kullan (satır satır tahsile çıkışta değiştirilmiş olabilir)
                                var tahsilHareket = erp.CekSenetHareketleri
                                    .Where(h => h.CekSenetId == Senet.Id && h.SonrakiDurumu == 3 && h.Senet == true)
                                    .OrderByDescending(h => h.Id)
                                    .FirstOrDefault();
                                if (tahsilHareket != null && tahsilHareket.BankaId != null)
                                    BordroDefaultBanka2 = erp.BankaHesaplari.Where(bank => bank.ID == tahsilHareket.BankaId).FirstOrDefault();
                            }
                            string BankaMuhasebe = "";
                            // The bank-side code is read from the payroll bank BordroDefaultBanka,
                            // guarded for a null bank.
                            try { BankaMuhasebe = BordroDefaultBanka.MuhasebeKoduSenet; } catch { }
                            string BankaciroAdi = Senet.No + " Senedin Tahsilden Portföye İadesi ";
                            try { BankaciroAdi = BordroDefaultBanka2.HesapAdi + ",Hesabına " + BankaciroAdi; } catch { }
                            // MuhasebeHesapId2 first, then the payroll bank's note code, then the
                            // note's collection bank.
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            // Last bank-side fallback: the bank named by the note's
                            // TahsileCikilanBankaHesapId and its MuhasebeKoduSenet.
                            if (KarsiHesap == null)
                            {
                                var bankaHesaplari = erp.BankaHesaplari.Where(b => b.ID == Senet.TahsileCikilanBankaHesapId).FirstOrDefault();
                                if (bankaHesaplari != null)
                                    KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, bankaHesaplari.MuhasebeKoduSenet, "Kod")
                                        && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                    ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            if (SenetHesabi == null)
                            {
                                SenetHesabi = OzelBaglantiKoduGetirCekSenet(2, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                            }
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();

                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 410 gives YA Alacak 410 on the bank-side account and
                            // YB Borc 410 on SenetHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Senet Hesabı. Banka :" + (BordroDefaultBanka2 != null ? BordroDefaultBanka2.HesapAdi : "Banka hesabı bulunamadı"));
                                return;
                            }
                        }
                        #endregion

                        #region Senet Ciro Edildi Senet Portföye

                        // IslemBordroTuru 7 uses the same account chains as branch 2 in the
                        // opposite direction: the counterparty is credited and SenetHesabi
                        // debited.
                        if (belgem.IslemBordroTuru == 7)
                        {
                            // A counterparty is required because the credit side is its account.
                            if (Car == null)
                            {
                                HataYaz(belgem.No + " Numaralı Bordro - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " satırının carisi bulunamadı.");
                                return;
                            }
                            string CariMuhasebeKodu = Car.MuhasebeKodu;
                            string CariciroAdi = Car.Adi + "," + Car.Kodu + " Cari Hesabından " + Senet.No + " Nolu Ciro Senedin İadesi ";

                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            // Note side: special link kind 2, then the company AlinanSenetler
                            // code.
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = OzelBaglantiKoduGetirCekSenet(2, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                            }
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.AlinanSenetlerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 150 gives YA Alacak 150 on the counterparty and YB
                            // Borc 150 on SenetHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                                return;
                            }

                        }

                        #endregion

                        #region Senette Muhasebeleşme

                        // IslemBordroTuru 8 debits the counterparty and credits SenetHesabi.
                        // SenetHesabi comes from the row, then the payroll bank's
                        // MuhasebeKoduSenet, then the note's collection bank, with no special-link
                        // or company step.
                        if (belgem.IslemBordroTuru == 8)
                        {
                            // Needs a counterparty for the debit side.
                            if (Car == null)
                            {
                                HataYaz(belgem.No + " Numaralı Bordro - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " satırının carisi bulunamadı.");
                                return;
                            }
                            string CariMuhasebeKodu = Car.MuhasebeKodu;
                            string CariciroAdi = Car.Adi + "," + Car.Kodu + " Cari Hesabına Ait  " + Senet.No + " Senedin Bankadan Protesto Edilmesi ";


                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            if (KarsiHesap == null)
                            {
                                KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }
                            string BankaMuhasebe = "";
                            // Guarded read; with no payroll bank, BankaMuhasebe stays empty.
                            try { BankaMuhasebe = BordroDefaultBanka.MuhasebeKoduSenet; } catch { }

                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                              p.Id == BordroHareketler[k].MuhasebeHesapId &&
                              StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                             ).FirstOrDefault();

                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            // If neither the movement nor the payroll bank gives the credit-side
                            // account, the note's collection bank is tried. Only
                            // KarsiHesap is checked before the lines are built.
                            if (SenetHesabi == null)
                            {
                                var bankaHesaplari = erp.BankaHesaplari.Where(b => b.ID == Senet.TahsileCikilanBankaHesapId).FirstOrDefault();
                                if (bankaHesaplari != null)
                                    SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, bankaHesaplari.MuhasebeKoduSenet, "Kod")
                                        && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                    ).FirstOrDefault();
                            }
                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 1100 gives YA Borc 1100 on the counterparty and YB
                            // Alacak 1100 on SenetHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = CekSenetTutar;
                                YA.Alacak = 0;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = 0;
                                YB.Alacak = CekSenetTutar;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                                return;
                            }

                        }
                        #endregion
                    }

                    #endregion

                    #region Senette Muhasebeleşme kısmı ödenmeyen senedin iadesi

                    // Turu 14 handles IslemBordroTuru 1 and 2 for notes, resolving the note side
                    // through special link kind 4 and the company VerilenSenetler code. Unlike
                    // cheque Turu 4, nothing here overrides the note side with a card's bank.
                    if (belgem.Turu == 14)
                    {
                        // IslemBordroTuru 1 credits the payroll bank's MuhasebeKoduNakit account
                        // and debits the note account. There is no MuhasebeHesapId2 step, and the
                        // row's own bank is not used.
                        if (belgem.IslemBordroTuru == 1) // ÖDENDİ
                        {

                            string BankaMuhasebe = "";
                            // Both reads of the payroll bank are guarded, so a missing bank leaves
                            // the strings empty instead of throwing.
                            try { BankaMuhasebe = BordroDefaultBanka.MuhasebeKoduNakit; } catch { }
                            string BankaciroAdi = "";
                            try { BankaciroAdi = BordroDefaultBanka.HesapAdi + ",Hesabından " + Senet.No + " Senedin Ödenmesi "; } catch { }
                            MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                        StringEqual(p.Kod, BankaMuhasebe, "Kod") &&
                                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                        ).FirstOrDefault();
                            MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                             p.Id == BordroHareketler[k].MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                            // Note side after the row ID: special link kind 4, then the company
                            // VerilenSenetler code.
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = OzelBaglantiKoduGetirCekSenet(4, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                            }
                            if (SenetHesabi == null)
                            {
                                SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                StringEqual(p.Kod, company.VerilenSenetlerMuhasebeHesabi, "Kod")
                                &&
                                StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                ).FirstOrDefault();
                            }

                            List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                            MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                            // Example: amount 2000 gives YA Alacak 2000 on the bank's cash account
                            // and YB Borc 2000 on SenetHesabi.
                            if (KarsiHesap != null)
                            {
                                YA.Borc = 0;
                                YA.Alacak = CekSenetTutar;
                                YA.HesapId = KarsiHesap.Id;
                                YA.KarsiHesapId = SenetHesabi.Id;
                                try
                                {
                                    YA.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YA);
                                MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                YB.Borc = CekSenetTutar;
                                YB.Alacak = 0;
                                YB.HesapId = SenetHesabi.Id;
                                YB.KarsiHesapId = KarsiHesap.Id;
                                try
                                {
                                    YB.ProjeKoduId = Senet.ProjeId.Value;
                                }
                                catch
                                {
                                }
                                FisSatirlari.Add(YB);
                                MuhasebeFisDetaylari.AddRange(FisSatirlari);
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Banka Senet Hesabı. Banka Hesabı");
                                return;
                            }
                        }

                    #endregion

                        #region Senette Ödenmeyen Çeki İade Etme

                            // Still inside the Turu 14 block despite the indentation, so it runs
                            // only for Turu 14 with IslemBordroTuru 2. The counterparty is
                            // credited and the note account debited.
                            if (belgem.IslemBordroTuru == 2)
                            {
                                if (Car == null)
                                {
                                    HataYaz(belgem.No + " Numaralı Bordro - " + CekSenetBordroSatirNoGetir(Cek, Senet) + " satırının carisi bulunamadı.");
                                    return;
                                }
                                string CariMuhasebeKodu = Car.MuhasebeKodu;
                                string CariciroAdi = Car.Adi + "," + Car.Kodu + " Cari Hesabına " + Senet.No + " Senedin İadesi ";

                                // MuhasebeHesapId2 first, then the counterparty's MuhasebeKodu.
                                MuhasebeHesapPlani KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                            p.Id == BordroHareketler[k].MuhasebeHesapId2 &&
                                            StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                            ).FirstOrDefault();

                                if (KarsiHesap == null)
                                {
                                    KarsiHesap = erp.MuhasebeHesapPlani.Where(p =>
                                    StringEqual(p.Kod, CariMuhasebeKodu, "Kod") &&
                                    StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                    ).FirstOrDefault();
                                }

                                MuhasebeHesapPlani SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                  p.Id == BordroHareketler[k].MuhasebeHesapId
                                  &&
                                  StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                 ).FirstOrDefault();

                                // Same kind-4 and VerilenSenetler fallbacks as branch 1.
                                if (SenetHesabi == null)
                                {
                                    SenetHesabi = OzelBaglantiKoduGetirCekSenet(4, belgem.Tarih.Value, Senet.DovizTuru ?? 1, Senet.ProjeId ?? 0);
                                }
                                if (SenetHesabi == null)
                                {
                                    SenetHesabi = erp.MuhasebeHesapPlani.Where(p =>
                                      StringEqual(p.Kod, company.VerilenSenetlerMuhasebeHesabi, "Kod")
                                      &&
                                      StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")
                                      ).FirstOrDefault();
                                }

                                List<MuhasebeFisDetayi> FisSatirlari = new List<MuhasebeFisDetayi>();
                                MuhasebeFisDetayi YA = new MuhasebeFisDetayi();

                                // Example: amount 520 gives YA Alacak 520 on the counterparty and
                                // YB Borc 520 on SenetHesabi.
                                if (KarsiHesap != null)
                                {
                                    YA.Borc = 0;
                                    YA.Alacak = CekSenetTutar;
                                    YA.HesapId = KarsiHesap.Id;
                                    YA.KarsiHesapId = SenetHesabi.Id;
                                    try
                                    {
                                        YA.ProjeKoduId = Senet.ProjeId.Value;
                                    }
                                    catch
                                    {
                                    }
                                    FisSatirlari.Add(YA);
                                    MuhasebeFisDetayi YB = new MuhasebeFisDetayi();
                                    YB.Borc = CekSenetTutar;
                                    YB.Alacak = 0;
                                    YB.HesapId = SenetHesabi.Id;
                                    YB.KarsiHesapId = KarsiHesap.Id;
                                    try
                                    {
                                        YB.ProjeKoduId = Senet.ProjeId.Value;
                                    }
                                    catch
                                    {
                                    }
                                    FisSatirlari.Add(YB);
                                    MuhasebeFisDetaylari.AddRange(FisSatirlari);
                                }
                                else
                                {
                                    HataYaz(belgem.No + " Numaralı Senet Bordrosunda Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Cari :" + Car?.Adi);
                                    return;
                                }
                            }
                        #endregion

                        }
                    }

                // Runs once, after every row has been handled. Its own catch reports failures in
                // naming, describing or saving in the same form as the outer catch.
                try
                {
                        string BordroTuruMuhasebe;
                        // ReceiptType gives the payroll's display name, which is used only in the
                        // messages below. A null Turu is passed as 0.
                        BordroTuruMuhasebe = ChequeWorkspaceRules.ReceiptType(belgem.Turu ?? 0);
                        if (string.IsNullOrWhiteSpace(BordroTuruMuhasebe))
                            BordroTuruMuhasebe = ((belgem.Turu ?? 0) >= 11 ? "Senet Bordrosu" : "Çek Bordrosu");

                        // Every failing row has already returned with its own message, so an empty
                        // list here means no row matched any branch.
                        if (MuhasebeFisDetaylari.Count == 0)
                        {
                            HataYaz(belgem.No + " Numaralı " + BordroTuruMuhasebe + " muhasebeleştirilemedi. Muhasebe satırı oluşturulamadı. Hesap kodlarını ve satır bilgilerini kontrol edin.");
                            return;
                        }

                        // The description starts from a fixed label with a leading space and
                        // appends the payroll's own Aciklama after " ,". Example: Turu 13 with
                        // Aciklama X gives " Senet Bordrosu ,X"; a blank Aciklama leaves the label
                        // alone.
                        string Aciklama = (belgem.Turu ?? 0) >= 11 ? " Senet Bordrosu" : " Çek Bordrosu";
                        if (!string.IsNullOrWhiteSpace(belgem.Aciklama))
                            Aciklama = Aciklama + " ," + belgem.Aciklama;

                        bool BordrolarMuhasebe;
                        // Turu 11 and above go to the note save routine; all others, including a
                        // null Turu read as 0, go to the cheque routine. Tarih.Value cannot throw
                        // here because a null date returned at the start.
                        if ((belgem.Turu ?? 0) >= 11)
                        {
                            BordrolarMuhasebe = MuhasebeFisiKaydetSenetBordrosu(belgem.Tarih.Value, belgem.ID, Aciklama, MuhasebeFisDetaylari, belgem.GizliBelge, null);
                        }
                        else
                        {
                            BordrolarMuhasebe = MuhasebeFisiKaydetCekBordrosu(belgem.Tarih.Value, belgem.ID, Aciklama, MuhasebeFisDetaylari, belgem.GizliBelge, null);
                        }

                        // The save routine's boolean picks between the success log and an error
                        // message; a false result falls through to the end of the method without a
                        // return.
                        if (BordrolarMuhasebe)
                        {
                            LogYaz(belgem.No + " Numaralı " + BordroTuruMuhasebe + " Muhasebeleştirildi.");
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı " + BordroTuruMuhasebe + " muhasebeleştirilemedi. Fiş kaydı oluşturulmadı.");
                        }
                }
                catch (Exception ex)
                {

                    // Reports with BelgeId, the same form as the outer catch, so messages from
                    // either catch read alike.
                    HataYaz(BelgeId + " Id li Çek/Senet Bordrosu muhasebeleştirilemedi. " + ex.Message);
                    return;
                }

            }
            catch (Exception ex)
            {
                // Any exception from loading or from the row loop ends here, before the save call,
                // so no lines from this payroll are passed on.
                HataYaz(BelgeId + " Id li Çek/Senet Bordrosu muhasebeleştirilemedi. " + ex.Message);
                return;
            }
        }
    }
}
