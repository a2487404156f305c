/*
 * Turns one customer movement voucher into accounting vouchers. It loads the voucher and skips it
 * if it is already posted. It then walks the voucher's lines of the CariOz module and, depending
 * on the voucher type (card collection, card payment, purchase or return invoice, exchange
 * difference), resolves the company's chart-of-accounts rows and builds a balanced two-line
 * debit/credit pair per line. A missing account is written with HataYaz and sets a flag; if any
 * line failed, nothing is saved, otherwise each pair is saved as its own voucher through
 * MuhasebeFisiKaydetCariFis. Transfer vouchers instead gather all their lines into one voucher,
 * and any exception ends the method with a single HataYaz message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// BelgeId is the ID of a row in CariHareketFisleri. The method returns nothing and reports
        /// its results only through LogYaz and HataYaz. Every exception raised inside the try below
        /// ends in its catch.
        /// </summary>
        void CariFisiMuhasebelestirDetay(int BelgeId)
        {
            // Because the whole body sits in one try, an exception on any line ends the voucher
            // before the saving loop is reached, so none of its pairs are posted. One example is
            // reading MuhasebeKoduVisa from a null banka.
            try
            {
                // FirstOrDefault yields null when no voucher has this ID; the Muhasebelesti read
                // below then throws, and the outer catch reports BelgeId.
                var belgem = erp.CariHareketFisleri.Where(bankaislem => bankaislem.ID == BelgeId).FirstOrDefault();
                // A voucher already marked as posted produces no new entries and no messages.
                if (belgem.Muhasebelesti == true) return;
                // Only this voucher's lines in the CariOz module are taken. The query is
                // enumerated again in the transfer section further down, so for a transfer voucher
                // it is run twice.
                var islemler = erp.CariHareketleri.Where(b => b.HareketBelgeId == belgem.ID && b.HareketModul == (short)Moduller.CariOz);
                // hatalar collects failures across all lines. A single failed line blocks saving
                // for every line of the voucher.
                var hatalar = false;
                // Each entry pairs the description passed to MuhasebeFisiKaydetCariFis with its
                // two detail lines. One entry is added per successful line, so a voucher with
                // three good lines leads to three separate saves.
                List<Tuple<string, List<MuhasebeFisDetayi>>> fisler = new List<Tuple<string, List<MuhasebeFisDetayi>>>();
                // For each line, the customer, POS bank and card bank rows are loaded first. Then
                // only the branch whose type matches belgem.Turu builds lines from them.
                foreach (var carihar in islemler)
                {
                    // carim is not checked for null here. The branches below use its MuhasebeKodu
                    // as the fallback account code and its Adi in error messages.
                    var carim = erp.Cariler.Where(cari => cari.CariId == carihar.CariId).FirstOrDefault();
                    var pos = erp.VisaPoslar.Where(p => p.PosId == carihar.PosId).FirstOrDefault();
                    // BankaPosId stays 0 when the line has no POS or the POS has no bank account,
                    // because the cast below throws and the empty catch swallows it. The bank
                    // lookup then runs with ID 0.
                    int BankaPosId = 0;
                    try
                    {
                        BankaPosId = (int)pos.BankaHesapId;
                    }
                    catch
                    {
                    }
                    var banka = erp.BankaHesaplari.Where(bank => bank.ID == BankaPosId).FirstOrDefault();
                    var kredikart = erp.KrediKartlari.Where(p => p.Id == carihar.KrediKartId).FirstOrDefault();
                    // This follows the same pattern as BankaPosId: a line with no card, or a card
                    // without a bank account, leaves BankaKartId at 0.
                    int BankaKartId = 0;
                    try
                    {
                        BankaKartId = (int)kredikart.BankaHesapId;
                    }
                    catch
                    {
                    }
                    var bankaKart = erp.BankaHesaplari.Where(bank => bank.ID == BankaKartId).FirstOrDefault();

                    var valorek = erp.Dovizturleri.Where(dov => dov.DovizTuru == (int?)carihar.DovizTuru).FirstOrDefault();
                    // Card collection: the bank's card account (bankaHesabi) is debited and the customer
                    // account (cariHesap) is credited. An account ID set on the line wins over the code
                    // lookup. Both lookups are limited to chart rows whose SirketKodu matches
                    // company.SirketKodu.
                    if (belgem.Turu == (short)FisTurleri.CariTahsilat)
                    {
                        // This branch needs a bank row, because a null banka makes this read throw
                        // into the outer catch. MuhasebeKoduVisa is used only when the line's
                        // MuhasebeHesapId finds no account for the company.
                        var bankasekodu = banka.MuhasebeKoduVisa;
                        // bankaadi ends the posting description. For example, a bank named X with
                        // code 102 gives " Cari Hareket Fişi Kredi Kart Tahsilatı ,X,102".
                        var bankaadi = banka.HesapAdi + "," + banka.HesapKodu;
                        var bankaHesabi = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        if (bankaHesabi == null)
                        {
                            bankaHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,bankasekodu,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        }

                        var cariHesap = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId2) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        if (cariHesap == null)
                        {
                            cariHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,carim.MuhasebeKodu,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        }


                        // A fresh list is made per line, so each entry in fisler holds exactly the
                        // two lines built for one movement line.
                        List<MuhasebeFisDetayi> satirlar = new List<MuhasebeFisDetayi>();

                        MuhasebeFisDetayi cifte1 = new MuhasebeFisDetayi();
                        // The customer account is checked before the bank account. A missing
                        // customer account moves on to the next line at once, so that line reports
                        // only the customer error.
                        if (cariHesap == null)
                        {
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var " + " Cari Hesabı. Cari :" + carim.Adi);
                            hatalar = true;
                            continue;
                        }
                        if (bankaHesabi != null)
                        {
                            // Example: a Tutar of 1000 gives the bank account a debit of 1000 and
                            // the customer account a credit of 1000. Each line names the other
                            // line's account as KarsiHesapId.
                            cifte1.Borc = (decimal)carihar.Tutar;
                            cifte1.Alacak = 0;
                            cifte1.HesapId = bankaHesabi.Id;
                            cifte1.KarsiHesapId = cariHesap.Id;
                            // Each optional field is copied in its own try. A failing cast leaves
                            // only that field at the value a new MuhasebeFisDetayi has, and the
                            // other fields are still copied.
                            try
                            {
                                cifte1.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte1.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }

                            // cifte1 is added before cifte2 is built, so the bank line always
                            // comes first in the pair.
                            satirlar.Add(cifte1);
                            MuhasebeFisDetayi cifte2 = new MuhasebeFisDetayi();
                            cifte2.Borc = 0;
                            cifte2.Alacak = (decimal)carihar.Tutar;
                            cifte2.HesapId = cariHesap.Id;
                            cifte2.KarsiHesapId = bankaHesabi.Id;
                            try
                            {
                                cifte2.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte2.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }
                            satirlar.Add(cifte2);

                            // The description carries the bank name and code, so pairs from
                            // different banks can be told apart in the saved vouchers.
                            fisler.Add(Tuple.Create(" Cari Hareket Fişi Kredi Kart Tahsilatı ," + bankaadi, satirlar));
                        }
                        else
                        {
                            // There is no continue here, but no entry is added for the line
                            // either. Since hatalar is set, no pair of this voucher will be saved.
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var " + " Banka " + " Hesabı. Banka :" + banka.HesapAdi);
                            hatalar = true;
                        }








                    }
                    // Card payment mirrors the collection: the card's bank account (bankaHesabi) is
                    // credited and the customer (cariHesap) is debited. The fallback code comes from the
                    // card's bank, not from the POS bank.
                    if (belgem.Turu == (short)FisTurleri.CariKrediKartiOdeme)
                    {
                        // bankaKart must exist here, just as banka must in the collection branch.
                        // Its MuhasebeKoduKredi is the code fallback when the line's own account
                        // ID finds nothing.
                        var bankasekodu = bankaKart.MuhasebeKoduKredi;
                        var bankaadi = bankaKart.HesapAdi + "," + bankaKart.HesapKodu;

                        var bankaHesabi = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        if (bankaHesabi == null)
                        {
                            bankaHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,bankasekodu,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        }

                        var cariHesap = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId2) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        if (cariHesap == null)
                        {
                            cariHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,carim.MuhasebeKodu,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        }


                        List<MuhasebeFisDetayi> satirlar = new List<MuhasebeFisDetayi>();

                        MuhasebeFisDetayi cifte1 = new MuhasebeFisDetayi();
                        if (cariHesap == null)
                        {
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var " + " Cari Hesabı. Cari :" + carim.Adi);
                            hatalar = true;
                            continue;
                        }
                        if (bankaHesabi != null)
                        {
                            // Example: a Tutar of 750 gives the card's bank account a credit of
                            // 750 and the customer account a debit of 750, the opposite of a
                            // collection.
                            cifte1.Borc = 0;
                            cifte1.Alacak = (decimal)carihar.Tutar;
                            cifte1.HesapId = bankaHesabi.Id;
                            cifte1.KarsiHesapId = cariHesap.Id;
                            try
                            {
                                cifte1.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte1.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }

                            satirlar.Add(cifte1);
                            MuhasebeFisDetayi cifte2 = new MuhasebeFisDetayi();
                            cifte2.Borc = (decimal)carihar.Tutar;
                            cifte2.Alacak = 0;
                            cifte2.HesapId = cariHesap.Id;
                            cifte2.KarsiHesapId = bankaHesabi.Id;
                            try
                            {
                                cifte2.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte2.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }
                            satirlar.Add(cifte2);

                            // The description names the card's bank, not the POS bank.
                            fisler.Add(Tuple.Create(" Cari Hareket Fişi Kredi Kart İle Ödeme ," + bankaadi, satirlar));
                        }
                        else
                        {
                            // As in the collection branch, the line gets no entry, and the flag
                            // stops every save for this voucher.
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var " + " Banka " + " Hesabı. Banka :" + bankaKart.HesapAdi);
                            hatalar = true;
                        }








                    }

                    if ((belgem.Turu == (int)FisTurleri.CariIadeFaturasi) || (belgem.Turu == (int)FisTurleri.FaturaAlim))
                    {
                        // This first lookup is by ID alone, with no SirketKodu condition. The
                        // fallback to MuhasebeHesapId runs only for a positive ID. There is no
                        // code-based fallback for karsiHesap here.
                        var karsiHesap = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.IslemFisiMuhasebeHesapId)).FirstOrDefault();
                        if (karsiHesap == null)
                        {
                            // When MuhasebeHesapId is 0 or less, karsiHesap stays null and the
                            // line ends in the missing counter-account error below.
                            if (carihar.MuhasebeHesapId > 0)
                                karsiHesap = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        }

                        // The customer account is resolved the same way as in the card branches:
                        // first the line's MuhasebeHesapId2, then the customer's MuhasebeKodu,
                        // both within the company's SirketKodu.
                        var cariHesap = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId2) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        if (cariHesap == null)
                        {
                            cariHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,carim.MuhasebeKodu,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        }


                        List<MuhasebeFisDetayi> satirlar = new List<MuhasebeFisDetayi>();

                        MuhasebeFisDetayi cifte1 = new MuhasebeFisDetayi();
                        if (cariHesap == null)
                        {
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var " + " Cari Hesabı. Cari :" + carim.Adi);
                            hatalar = true;
                            continue;
                        }
                        if (karsiHesap != null)
                        {
                            // Purchase invoice: karsiHesap is debited and the customer is credited. A
                            // return invoice swaps the sides, e.g. Tutar 200 gives karsiHesap credit 200
                            // and customer debit 200.
                            if (belgem.Turu == (int)FisTurleri.FaturaAlim)
                            {

                                cifte1.Borc = (decimal)carihar.Tutar;
                                cifte1.Alacak = 0;
                            }
                            else
                            {
                                cifte1.Borc = 0;
                                cifte1.Alacak = (decimal)carihar.Tutar;
                            }
                            cifte1.HesapId = karsiHesap.Id;
                            cifte1.KarsiHesapId = cariHesap.Id;
                            try
                            {
                                cifte1.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte1.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }
                            satirlar.Add(cifte1);
                            MuhasebeFisDetayi cifte2 = new MuhasebeFisDetayi();
                            // The second line takes the side opposite to cifte1 under the same
                            // test, so both lines always carry the same Tutar on opposite sides
                            // and the pair balances.
                            if (belgem.Turu == (int)FisTurleri.FaturaAlim)
                            {

                                cifte2.Borc = 0;
                                cifte2.Alacak = (decimal)carihar.Tutar;
                            }
                            else
                            {
                                cifte2.Borc = (decimal)carihar.Tutar;
                                cifte2.Alacak = 0;
                            }
                            cifte2.HesapId = cariHesap.Id;
                            cifte2.KarsiHesapId = karsiHesap.Id;
                            try
                            {
                                cifte2.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte2.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }
                            satirlar.Add(cifte2);

                            // Unlike the card branches, this description names no account.
                            fisler.Add(Tuple.Create(" Cari Hareket Fişi ", satirlar));
                        }
                        else
                        {
                            // This error is reported only after the customer account was found,
                            // because a missing customer account already moved on to the next
                            // line.
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var " + " Satırda Hareket Karşı Muhasebe Kodu Seçilmemiş. ");
                            hatalar = true;
                        }
                    }
                    // The exchange-rate gain (kurFarkiKarHesabi) and loss (kurFarkiZararHesabi) accounts come from the settings
                    // in company. The customer account (cariHesap) comes only from the customer's code,
                    // never from an ID on the line.
                    if (belgem.Turu == (int)FisTurleri.KurFarkiFisi)
                    {
                        // Both settings must resolve even though a single line uses only one of
                        // them. If either is missing, the error below is written once for every
                        // line whose customer account was found.
                        var kurFarkiKarHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,company.KurFarkiKariMuhasebeHesabi,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        var kurFarkiZararHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,company.KurFarkiZarariMuhasebeHesabi,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        // Unlike the other branches, the customer account comes only from the
                        // customer code, so setting MuhasebeHesapId2 on the line has no effect
                        // here.
                        var cariHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,carim.MuhasebeKodu,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        List<MuhasebeFisDetayi> satirlar = new List<MuhasebeFisDetayi>();

                        MuhasebeFisDetayi cifte1 = new MuhasebeFisDetayi();
                        if (cariHesap == null)
                        {
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var" + " Cari Hesabı. Cari :" + carim.Adi);
                            hatalar = true;
                            continue;
                        }
                        if ((kurFarkiKarHesabi != null) && (kurFarkiZararHesabi != null))
                        {
                            // The side follows the line's own Borc, while the amount is always
                            // Tutar. For example, Borc 40 with Tutar 40 credits the gain account
                            // 40 and debits the customer 40; a Borc that is not above zero debits
                            // the loss account and credits the customer instead.
                            if (carihar.Borc > 0)
                            {
                                cifte1.Borc = 0;
                                cifte1.Alacak = (decimal)carihar.Tutar;
                                cifte1.HesapId = kurFarkiKarHesabi.Id;
                            }
                            else
                            {
                                cifte1.Borc = (decimal)carihar.Tutar;
                                cifte1.Alacak = 0;
                                cifte1.HesapId = kurFarkiZararHesabi.Id;
                            }



                            // cifte1 names the customer as its counter account, and cifte2 below
                            // names whichever of the gain or loss accounts cifte1 used.
                            cifte1.KarsiHesapId = cariHesap.Id;
                            try
                            {
                                cifte1.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte1.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }
                            satirlar.Add(cifte1);
                            MuhasebeFisDetayi cifte2 = new MuhasebeFisDetayi();
                            // The same test is repeated so that cifte2 always takes the side and
                            // counter account opposite to cifte1.
                            if (carihar.Borc > 0)
                            {
                                cifte2.Borc = (decimal)carihar.Tutar;
                                cifte2.Alacak = 0;
                                cifte2.KarsiHesapId = kurFarkiKarHesabi.Id;

                            }
                            else
                            {
                                cifte2.Borc = 0;
                                cifte2.Alacak = (decimal)carihar.Tutar;
                                cifte2.KarsiHesapId = kurFarkiZararHesabi.Id;
                            }
                            // HesapId is set after the branch because the customer is the account
                            // of cifte2 in both directions.
                            cifte2.HesapId = cariHesap.Id;




                            try
                            {
                                cifte2.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte2.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte2.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }
                            satirlar.Add(cifte2);

                            // As with the invoice branch, every line of the voucher gets an entry
                            // with this same fixed description.
                            fisler.Add(Tuple.Create(" Cari Hareket(Kur Farkı) Fişi", satirlar));
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var " + "Şirket tanımlarında Kur Farkı Kambiyo Kar ve Zarar Muhasebe Hesapları Seçilmemiş. ");
                            hatalar = true;
                        }

                    }
                }

                // Saving starts only after every line has been checked. A single missing account
                // therefore leaves the whole voucher unposted, while every error has already been
                // written.
                if (hatalar) return;
                foreach (var fs in fisler)
                {

                    // Each pair is saved as its own accounting voucher with the document's date,
                    // ID and GizliBelge flag. A missing Tarih makes .Value throw into the outer
                    // catch before the first save. A false result is reported, but the later pairs
                    // are still tried.
                    if (MuhasebeFisiKaydetCariFis(belgem.Tarih.Value, belgem.ID, fs.Item1, fs.Item2, belgem.GizliBelge))
                        LogYaz(belgem.No + " Numaralı Cari Hareket Fişi Muhasebeleştirilidi.");
                    else
                        HataYaz(belgem.No + " Numaralı Cari Hareket Fişi Muhasebeleştirilemedi!!!!.");
                }
                // A transfer voucher is built here as one accounting voucher holding every line,
                // rather than one voucher per line.
                if (belgem.Turu == (int)FisTurleri.CariVirmanFisi)
                {
                    List<MuhasebeFisDetayi> satirlar = new List<MuhasebeFisDetayi>();
                    // Aciklamasi grows by one segment per line whose customer was found. For
                    // example, customers A with code 1 and B with code 2 give "A,1 Virman Fişi B,2
                    // Virman Fişi ".
                    string Aciklamasi = "";
                    // hataVar is separate from hatalar and blocks only this transfer save.
                    bool hataVar = false;
                    foreach (var carihar in islemler)
                    {
                        // This looks up a customer record. The customer
                        // may be missing, which is why the null checks follow.
                        var cariKart = erp.Cariler.Where(cari => cari.CariId == carihar.CariId).FirstOrDefault();
                        string CariMuhasebeKodu = cariKart?.MuhasebeKodu;
                        if (cariKart != null)
                        {
                            Aciklamasi = Aciklamasi + cariKart.Adi + "," + cariKart.Kodu + " Virman Fişi ";
                        }
                        // A transfer line's account is looked up in this order: the line's
                        // MuhasebeHesapId2, then its MuhasebeHesapId, then the customer's code,
                        // each limited to the company's SirketKodu. The code lookup is tried only
                        // when the customer has a non-empty code.
                        var satirHesabi = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId2) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        if (satirHesabi == null)
                            satirHesabi = erp.MuhasebeHesapPlani.Where(p => (p.Id == carihar.MuhasebeHesapId) && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        if (satirHesabi == null && !string.IsNullOrEmpty(CariMuhasebeKodu))
                            satirHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod,CariMuhasebeKodu,"Kod") && StringEqual(p.SirketKodu,company.SirketKodu,"SirketKodu")).FirstOrDefault();
                        MuhasebeFisDetayi cifte1 = new MuhasebeFisDetayi();
                        if (satirHesabi != null)
                        {
                            // Amounts are copied as they stand from the line's Alacak and Borc
                            // rather than from Tutar. The saved voucher therefore balances exactly
                            // when the movement lines do.
                            cifte1.Alacak = (decimal)carihar.Alacak;
                            cifte1.Borc = (decimal)carihar.Borc;
                            cifte1.Aciklama = carihar.Aciklama;
                            cifte1.HesapId = satirHesabi.Id;
                            // KarsiHesapId is set to 0 here, unlike the paired lines above, which
                            // name each other's account.
                            cifte1.KarsiHesapId = 0;
                            try
                            {
                                cifte1.ProjeKoduId = (int)carihar.ProjeId;
                            }
                            catch { };
                            try
                            {
                                cifte1.DovizTuru = (int?)carihar.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizKuru = carihar.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                cifte1.DovizTutari = carihar.DovizTutar;
                            }
                            catch
                            {
                            }

                            // Lines are added in the order the query returns them, one detail line
                            // per movement line.
                            satirlar.Add(cifte1);
                        }
                        else
                        {
                            // The loop keeps going after a failure, so every line without an
                            // account gets its own message.
                            hataVar = true;
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var " + " Cari " + " Hesap. Ünvanı :" + (cariKart != null ? cariKart.Adi : ""));

                        }
                    }
                    // The voucher is saved only when every line found an account, so a partial
                    // transfer is never written.
                    if (!hataVar)
                    {
                        // The description is the fixed prefix followed by the Aciklamasi built
                        // from all the customers.
                        if (MuhasebeFisiKaydetCariFis(belgem.Tarih.Value, belgem.ID, " Cari Hareket Virman Fişi ," + Aciklamasi, satirlar, belgem.GizliBelge))
                            LogYaz(belgem.No + " Numaralı Cari Hareket Fişi Muhasebeleştirilidi.");
                        else
                            HataYaz(belgem.No + " Numaralı Cari Hareket Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }
            }
            catch (Exception hata)
            {
                // The message uses BelgeId rather than the voucher number, because belgem may be
                // null when the exception is raised. Only the exception's Message is written.
                HataYaz(BelgeId.ToString() + " Id li Cari Fişi Muhasebeleştirilemedi!!!!." + "Hata " + hata.Message);

            }
        }
    }
}
