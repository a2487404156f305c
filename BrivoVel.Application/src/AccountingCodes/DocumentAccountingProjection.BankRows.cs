/*
 * Builds the debit and credit rows for posting one bank slip (BankaFisleri) and its movements
 * (BankaHareketleri), and returns an empty list for a slip whose Muhasebelesti flag is set. The
 * slip's Turu picks the branch. Types 1 to 4, 51 and 52 give each movement a bank row, an
 * opposite-side counter row and an optional commission row. Types 5, 6, 10, 11 and 13 copy each
 * movement's stored Borc and Alacak onto a bank account row; type 11 adds a mirrored counter row,
 * and type 7 adds commission handling. Under the company's KrediMuhasebelestirmesiBasitUsulolsun
 * flag, type 10 instead folds all movements into one bank row, one interest row and one principal
 * row. Most accounts are found the same way: first by an account-plan Id stored on the movement,
 * filtered to company.SirketKodu through StringEqual, and then by a code taken from the bank
 * account, the current account or an interest material card.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Returns the rows for the bank slip whose ID is Gelenbelgeıd. The slip's Turu is tested
        /// by a series of independent if blocks, so the rows come only from the blocks whose type
        /// matches. A Turu that matches none of them, or a slip with no movements, gives an empty
        /// list.
        /// </summary>
        internal List<DocumentAccountingRow> Bank(int Gelenbelgeıd)
        {
            // The slip is read by ID. Its Turu drives every branch below, and its ID selects the
            // movements.
            BankaFisleri belgem = erp.BankaFisleri.Where(bankaislem => bankaislem.ID == Gelenbelgeıd).FirstOrDefault();
            // A null Muhasebelesti counts as not yet posted, so only an explicit true returns the
            // empty list.
            if ((belgem.Muhasebelesti ?? false))
            {
                return new List<DocumentAccountingRow>();
            }



            // These are the slip's movements. The first loop enumerates them, and each type block
            // below enumerates the same sequence again.
            IEnumerable<BankaHareketleri> bankahareketleri = erp.BankaHareketleri
            .Where(b => b.BankaFisId == belgem.ID);

            // Rows are appended in the order the branches run. For each movement the bank row
            // comes before its counter row and its commission row.
            List<DocumentAccountingRow> vhareketler = new List<DocumentAccountingRow>();
            // These three locals are shared by all branches and carry the account of the row being
            // built. Each branch resets them before it resolves an account, so a value from one
            // row does not reach the next.
            int HesapId = 0;
            string HesapKodu = "";
            string HesapAdi = "";
            // This is the text returned for the slip's type. It is added to the bank account name
            // in the descriptions of the first loop.
            string sozel = BankaFisi_Turu_SozelGetir((short)belgem.Turu);
            // The value persists across movements. It is set inside a try below, so when a
            // movement has no bank account the previous movement's description is kept, or the
            // empty string for the first movement.
            string Aciklama = "";


            // This loop runs for every slip type, but it adds rows only when Turu is 1, 2, 3, 4,
            // 51 or 52. For other types it only performs the lookups.
            foreach (BankaHareketleri bahkahareket in bankahareketleri)
            {

                // The current account may be null. It is used only for the counter-account
                // fallback and for the counter row's description.
                Cari carim = erp.Cariler.Where(cari => cari.CariId == bahkahareket.CariId).FirstOrDefault();
                BankaHesaplari bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                // The currency is matched on the movement's DovizTuru. When no match is found,
                // every row of this movement is labelled "TRY".
                Dovizturleri dovtur = erp.Dovizturleri.Where(dov => dov.DovizTuru == (int?)bahkahareket.DovizTuru).FirstOrDefault();

                HesapId = 0;
                HesapKodu = "";
                HesapAdi = "";

                decimal vBorc = 0.0m;
                decimal vAlacak = 0.0m;
                decimal vdovizTutari = 0.0m;
                // When the cast fails, for example on a null DovizTutar, the catch leaves the
                // foreign amount at 0.
                try { vdovizTutari = (decimal)bahkahareket.DovizTutar; } catch { }
                // A null bank account makes this throw. The catch then leaves Aciklama unchanged.
                try
                {
                    Aciklama = bankaHesabi.HesapAdi + " ," + sozel;
                }
                catch { };


                // This block is the bank side. It resolves the bank account and the counter
                // account, sets the bank row's side by type, and adds the Banka row.
                if (belgem.Turu == 1 || belgem.Turu == 2 || belgem.Turu == 3 || belgem.Turu == 4 || belgem.Turu == 51 || belgem.Turu == 52)
                {

                    string bankamuhasebekodu = "";
                    // The bank account's cash code is the fallback for the bank-side ledger
                    // account. It stays empty when the bank account is null.
                    try { bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit; } catch { }

                    // The explicit Id on the movement takes precedence. It counts only if that
                    // plan row belongs to the company's SirketKodu.
                    MuhasebeHesapPlani mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (mhsip == null)
                    {
                        // This fallback runs even when bankamuhasebekodu is empty. It then looks
                        // for a plan row whose Kod matches the empty string.
                        mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    // The counter account comes from MuhasebeHesapId2, filtered to the company. If
                    // nothing matches, the current account's MuhasebeKodu is used below.
                    MuhasebeHesapPlani karsiHesap = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // When neither an Id match nor a current account exists, karsiHesap stays null
                    // and the counter row is built with HesapId 0 and empty code and name.
                    if (karsiHesap == null && carim != null)
                    {
                        karsiHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }


                    // Types 1, 2 and 51 debit the bank row with Tutar, and types 3, 4 and 52
                    // credit it. The counter row below takes the opposite side. For example, Tutar
                    // 1000 on type 1 gives a bank debit of 1000 and a counter credit of 1000.
                    if (belgem.Turu == 1 || belgem.Turu == 2 || belgem.Turu == 51)
                    {
                        vBorc = (decimal)bahkahareket.Tutar;
                        vAlacak = 0.0m;
                    }
                    if (belgem.Turu == 3 || belgem.Turu == 4 || belgem.Turu == 52)
                    {
                        vBorc = 0.0m;
                        vAlacak = (decimal)bahkahareket.Tutar;

                    }

                    if (mhsip != null)
                    {
                        HesapId = mhsip.Id;
                    }
                    // The account is read again by HesapId alone, without the company filter. When
                    // no account was resolved, HesapId is 0 and the lookup is made for Id 0.
                    MuhasebeHesapPlani secilenHesap = erp.MuhasebeHesapPlani.Where(p => p.Id == HesapId).FirstOrDefault();
                    // A null secilenHesap throws here. The catch keeps the code and name empty,
                    // while HesapId keeps whatever was resolved above.
                    try { HesapKodu = secilenHesap.Kod; HesapAdi = secilenHesap.Adi; } catch { }

                    // The bank row has KalemTuru 0 and cost center 0, and it carries the
                    // movement's project.
                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bahkahareket.ID,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = Aciklama,
                        Borc = vBorc,
                        Alacak = vAlacak,
                        DovizTutari = vdovizTutari,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Banka",
                        HesapId = HesapId,
                        KalemTuru = 0,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = bahkahareket.ProjeId
                    });

                    // This reset makes the counter row carry only karsiHesap's values. The second
                    // block reads these locals without looking up the account again.
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    vBorc = 0.0m;
                    vAlacak = 0.0m;
                    if (karsiHesap != null)
                    {
                        HesapId = karsiHesap.Id;
                        try { HesapKodu = karsiHesap.Kod; HesapAdi = karsiHesap.Adi; } catch { }
                    }
                }

                // This block must follow the one above. It relies on HesapId, HesapKodu and
                // HesapAdi having been set to the counter account there, and it adds the
                // opposite-side Cari row and then the commission row.
                if (belgem.Turu == 1 || belgem.Turu == 2 || belgem.Turu == 3 || belgem.Turu == 4 || belgem.Turu == 51 || belgem.Turu == 52)
                {


                    // These are the sides of the first block reversed. For type 3 with Tutar 1000,
                    // the bank row was a 1000 credit, so the counter row becomes a 1000 debit.
                    if (belgem.Turu == 1 || belgem.Turu == 2 || belgem.Turu == 51)
                    {
                        vBorc = 0.0m;
                        vAlacak = (decimal)bahkahareket.Tutar;
                    }
                    else if (belgem.Turu == 3 || belgem.Turu == 4 || belgem.Turu == 52)
                    {
                        vBorc = (decimal)bahkahareket.Tutar;
                        vAlacak = 0.0m;

                    }

                    // The counter row is described by the current account's name and code when one
                    // exists. Otherwise it reuses the bank description.
                    string sorScariAdi = Aciklama;
                    if (carim != null)
                    {
                        sorScariAdi = carim.Adi + "," + carim.Kodu;
                    }
                    // The counter row has KalemTuru 1. Its amounts and foreign amount match the
                    // bank row, with the sides swapped.
                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bahkahareket.ID,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = sorScariAdi,
                        Borc = vBorc,
                        Alacak = vAlacak,
                        DovizTutari = vdovizTutari,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Cari",
                        HesapId = HesapId,
                        KalemTuru = 1,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = bahkahareket.ProjeId
                    });



                    // A null or failing Komisyon cast leaves 0, and then no commission row is
                    // added.
                    decimal vKomisyon = 0m;
                    try { vKomisyon = (decimal)bahkahareket.Komisyon; } catch { }
                    if (vKomisyon > 0m)
                    {
                        // The bank account's expense code is the fallback for the commission
                        // account.
                        string bankamasrafmuhasebekodu = "";
                        try { bankamasrafmuhasebekodu = bankaHesabi.MuhasebeKoduMasraf; } catch { }

                        // The commission account comes first from MuhasebeHesapId3, filtered to
                        // the company.
                        MuhasebeHesapPlani masrafHesap = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId3 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        // Unlike the bank-account fallback above, this lookup by code runs only
                        // when the expense code is not empty. Otherwise masrafHesap stays null and
                        // the row gets HesapId 0.
                        if (masrafHesap == null && !string.IsNullOrEmpty(bankamasrafmuhasebekodu))
                        {
                            masrafHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamasrafmuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }

                        // This reset drops the counter account left in the shared locals, so that
                        // the commission row does not inherit it.
                        HesapId = 0;
                        HesapKodu = "";
                        HesapAdi = "";
                        if (masrafHesap != null)
                        {
                            HesapId = masrafHesap.Id;
                            try { HesapKodu = masrafHesap.Kod; HesapAdi = masrafHesap.Adi; } catch { }
                        }

                        decimal vKomisyonDoviz = 0m;
                        // The commission is converted to foreign currency only when DovizKuru is
                        // non-zero. For example, Komisyon 10 at DovizKuru 20 gives 0.5. A zero or
                        // null rate leaves 0.
                        try { if ((decimal)bahkahareket.DovizKuru != 0m) vKomisyonDoviz = vKomisyon / (decimal)bahkahareket.DovizKuru; } catch { }

                        // The else branch covers types 3, 4 and 52, because this block is reached
                        // only for the six listed types. Types 1, 2 and 51 credit the commission
                        // and the other types debit it.
                        if (belgem.Turu == 1 || belgem.Turu == 2 || belgem.Turu == 51)
                        {
                            vBorc = 0.0m;
                            vAlacak = vKomisyon;
                        }
                        else
                        {
                            vBorc = vKomisyon;
                            vAlacak = 0.0m;
                        }

                        // The commission row has KalemTuru 6 and reuses the bank description. On
                        // type 1 with Tutar 1000 and Komisyon 10, this movement yields a 1000
                        // debit on the bank row, a 1000 credit on the counter row and a 10 credit
                        // on this row.
                        vhareketler.Add(new DocumentAccountingRow
                        {
                            Id = bahkahareket.ID,
                            HesapKodu = HesapKodu,
                            HesapAdi = HesapAdi,
                            Aciklama = Aciklama,
                            Borc = vBorc,
                            Alacak = vAlacak,
                            DovizTutari = vKomisyonDoviz,
                            DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                            Tipi = "Komisyon Masraf",
                            HesapId = HesapId,
                            KalemTuru = 6,
                            MasrafMerkeziId = 0,
                            ProjeKoduId = bahkahareket.ProjeId
                        });
                    }

                }

            }



            // For types 5 and 6 the first loop added nothing. Here each movement becomes one Banka
            // row, with its stored Borc and Alacak on the bank account.
            if (belgem.Turu == 5 || belgem.Turu == 6)
            {
                // The description is declared outside the loop and grows with every movement, so
                // each row carries the text of all movements before it.
                string vAciklamam = "";

                foreach (BankaHareketleri bahkahareket in bankahareketleri)
                {
                    decimal vdovizTutari = 0.0m;
                    try { vdovizTutari = (decimal)bahkahareket.DovizTutar; } catch { }

                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    decimal vBorc = 0.0m;
                    decimal vAlacak = 0.0m;

                    // The bank account is looked up again for each movement in this loop,
                    // independently of the first loop.
                    BankaHesaplari bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                    Dovizturleri dovtur = erp.Dovizturleri.Where(dov => dov.DovizTuru == (int?)bahkahareket.DovizTuru).FirstOrDefault();

                    string bankamuhasebekodu = "";

                    // The account code is chosen by HesapTuru. 0 keeps MuhasebeKoduNakit, 1 and 2
                    // use MuhasebeKoduKredi, and 3 uses MuhasebeKoduVisa. Any other value keeps
                    // MuhasebeKoduNakit. If bankaHesabi is null, the code stays empty and the fallback
                    // lookup below is given an empty code.
                    try
                    {
                        bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        if ((int)bankaHesabi.HesapTuru == 0)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 1)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 2)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 3)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduVisa;
                        }
                    }
                    catch { }
                    // The text is appended, not replaced. With two movements on accounts named X
                    // (code 01) and Y (code 02), the first row reads "X,01 Virmanı " and the
                    // second reads "X,01 Virmanı Y,02 Virmanı ".
                    vAciklamam = vAciklamam + bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " Virmanı ";
                    // The account is resolved with the same order as in the first loop: the
                    // company-filtered MuhasebeHesapId first, then the code chosen by HesapTuru.
                    MuhasebeHesapPlani mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (mhsip == null)
                    {
                        mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (mhsip != null)
                    {
                        HesapId = mhsip.Id;
                    }
                    // A null mhsip is caught here, which leaves the code and name empty and
                    // HesapId at 0.
                    try { HesapKodu = mhsip.Kod; HesapAdi = mhsip.Adi; } catch { }

                    // The movement's own Borc and Alacak are used as stored, without any swap by
                    // type.
                    vBorc = (decimal)bahkahareket.Borc;
                    vAlacak = (decimal)bahkahareket.Alacak;

                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bahkahareket.ID,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = vAciklamam,
                        Borc = vBorc,
                        Alacak = vAlacak,
                        DovizTutari = vdovizTutari,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Banka",
                        HesapId = HesapId,
                        KalemTuru = 0,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = bahkahareket.ProjeId
                    });
                }

            }

            // Type 7 handles each movement like types 5 and 6. In addition, a credit row can be
            // raised by a commission, and a debit row that carries a commission gets a separate
            // expense row.
            if (belgem.Turu == 7)
            {
                // As in the other loops, this description accumulates across movements.
                string vAciklam = "";
                foreach (BankaHareketleri bahkahareket in bankahareketleri)
                {
                    decimal vdovizTutari = 0.0m;
                    try { vdovizTutari = (decimal)bahkahareket.DovizTutar; } catch { }
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    decimal vBorc = 0.0m;
                    decimal vAlacak = 0.0m;

                    BankaHesaplari bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();



                    string bankamuhasebekodu = "";
                    // The expense code is filled inside the same try. It stays empty when the bank
                    // account is null or when any earlier line in the try throws.
                    string bankamasrafmuhasebekodu = "";
                    try
                    {
                        bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        if ((int)bankaHesabi.HesapTuru == 0)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 1)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 2)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi; ;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 3)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduVisa;
                        }
                        // The bank account's expense code is kept for the commission row's
                        // fallback lookup below.
                        bankamasrafmuhasebekodu = bankaHesabi.MuhasebeKoduMasraf;
                    }
                    catch { }
                    vAciklam = vAciklam + bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " Visa Bloke Çözümü ";
                    MuhasebeHesapPlani mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (mhsip == null)
                    {
                        mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    Dovizturleri dovtur = erp.Dovizturleri.Where(dov => dov.DovizTuru == (int?)bahkahareket.DovizTuru).FirstOrDefault();
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (mhsip != null)
                    {
                        HesapId = mhsip.Id;
                    }
                    try { HesapKodu = mhsip.Kod; HesapAdi = mhsip.Adi; } catch { }

                    vBorc = (decimal)bahkahareket.Borc;
                    vAlacak = (decimal)bahkahareket.Alacak;

                    // The row's foreign amount defaults to the movement's DovizTutar. It is
                    // recomputed only when the credit is adjusted below.
                    decimal satirDovizTutari = vdovizTutari;
                    // This applies only to a credit movement whose Komisyon is positive. A null
                    // Komisyon makes the lifted comparison false.
                    if (vAlacak > 0 && bahkahareket.Komisyon > 0)
                    {
                        // This takes the Borc of the first debiting movement of the slip.
                        // FirstOrDefault yields 0 when there is none, and a null Borc counts as 0.
                        decimal ilkBorc = (from hareket in bankahareketleri
                                        where hareket.Borc > 0
                                        select (hareket.Borc ?? 0)).FirstOrDefault();
                        if (ilkBorc > 0)
                        {
                            // The credit becomes the first debit plus this movement's commission.
                            // For example, a first debit of 500 and a Komisyon of 5 give a credit
                            // of 505. If the debiting movement also carries the 5 commission, its
                            // 500 debit and the 5 expense row below also total 505.
                            vAlacak = ilkBorc + (decimal)bahkahareket.Komisyon;
                            try
                            {
                                // The foreign amount follows the adjusted credit only when
                                // DovizKuru is positive. For example, 505 at a rate of 10 gives
                                // 50.5. Otherwise the movement's DovizTutar is kept.
                                if (bahkahareket.DovizKuru > 0)
                                {
                                    satirDovizTutari = vAlacak / (decimal)bahkahareket.DovizKuru;
                                }
                            }


                            catch { }
                        }
                    }

                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bahkahareket.ID,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = vAciklam,
                        Borc = vBorc,
                        Alacak = vAlacak,
                        DovizTutari = satirDovizTutari,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Banka",
                        HesapId = HesapId,
                        KalemTuru = 0,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = bahkahareket.ProjeId
                    });

                    // vBorc is still the movement's unchanged Borc, so the expense row is added
                    // only for debiting movements that carry a commission.
                    if (vBorc > 0)
                    {
                        if (bahkahareket.Komisyon > 0)
                        {
                            // Here the expense account comes from MuhasebeHesapId2 and falls back
                            // to the bank account's expense code. That fallback runs even when the
                            // code is empty.
                            MuhasebeHesapPlani msrhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            if (msrhsip == null)
                            {
                                msrhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamasrafmuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            }
                            HesapId = 0;
                            HesapKodu = "";
                            HesapAdi = "";
                            if (msrhsip != null)
                            {
                                HesapId = msrhsip.Id;
                            }
                            try { HesapKodu = msrhsip.Kod; HesapAdi = msrhsip.Adi; } catch { }

                            // The expense row debits the commission with KalemTuru 5. Its foreign
                            // amount is Komisyon divided by DovizKuru when the rate is positive,
                            // and 0 otherwise.
                            vhareketler.Add(new DocumentAccountingRow
                            {
                                Id = bahkahareket.ID,
                                HesapKodu = HesapKodu,
                                HesapAdi = HesapAdi,
                                Aciklama = vAciklam,
                                Borc = (decimal)bahkahareket.Komisyon,
                                Alacak = 0,
                                DovizTutari = bahkahareket.DovizKuru > 0 ? (decimal)bahkahareket.Komisyon / (decimal)bahkahareket.DovizKuru : 0m,
                                DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                                Tipi = "Komisyon Masraf",
                                HesapId = HesapId,
                                KalemTuru = 5,
                                MasrafMerkeziId = 0,
                                ProjeKoduId = bahkahareket.ProjeId
                            });
                        }
                    }
                }
            }

            // Type 10 has two paths. When the company flag is set, the whole slip is summarised
            // into three rows. Otherwise each movement becomes a row, as for types 5 and 6.
            if (belgem.Turu == 10)
            {
                // This description is shared by both paths. Only the per-movement path appends to
                // it across movements.
                string vAcikla = "";
                // A null company flag counts as false and selects the per-movement path.
                if (company.KrediMuhasebelestirmesiBasitUsulolsun ?? false)
                {
                    // These accumulators are filled while the movements are classified below. When
                    // several movements fall in the same class, the last one's values win.
                    decimal vborcfaiz = 0.0m;
                    decimal vborcfaizdoviz = 0.0m;
                    int bankahareketidfaiz = 0;
                    int bankahareketidbanka = 0;
                    int bankahareketidkredi = 0;
                    int bankaid = 0;
                    int kredibankaid = 0;
                    int krediid = 0;
                    int serbestmuhasebeIdBanka = 0;
                    int serbestmuhasebeIdKredi = 0;
                    int serbestmuhasebeIdFaiz = 0;
                    decimal bankaBorc = 0.0m;
                    decimal bankaBorcDoviz = 0.0m;
                    decimal krediAlacak = 0.0m;
                    decimal krediAlacakDoviz = 0.0m;
                    // The currency Id starts at 1 and is replaced only by a bank-side movement
                    // with a non-null DovizTuru.
                    int dovizturuid = 1;
                    int projeid = 0;

                    foreach (BankaHareketleri bahkahareket in bankahareketleri)
                    {
                        // A movement with GirisCikisKodu of -1 is taken as the bank side and
                        // supplies the credit, currency, project and loan Id. Any other movement
                        // is taken as interest when its KrediId is null, and as the loan side
                        // otherwise.
                        if (bahkahareket.GirisCikisKodu == -1)
                        {
                            // Banka Hareket

                            try { projeid = (int)bahkahareket.ProjeId; } catch { }
                            try { bankahareketidbanka = bahkahareket.ID; } catch { }
                            try { bankaid = (int)bahkahareket.BankaId; } catch { }
                            try { krediid = (int)bahkahareket.KrediId; } catch { }
                            try { serbestmuhasebeIdBanka = (int)bahkahareket.MuhasebeHesapId; } catch { }
                            try { dovizturuid = (int)bahkahareket.DovizTuru; } catch { }
                            try { krediAlacak = (decimal)bahkahareket.Alacak; } catch { }
                            try { krediAlacakDoviz = (decimal)bahkahareket.DovizTutar; } catch { }
                        }
                        else
                        {
                            // When KrediId is null, the movement supplies the interest amount, its
                            // foreign amount, its Id and its account Id.
                            if (bahkahareket.KrediId == null)
                            {
                                try { vborcfaiz = (decimal)bahkahareket.Borc; } catch { }
                                try { vborcfaizdoviz = (decimal)bahkahareket.DovizTutar; } catch { }
                                try { bankahareketidfaiz = bahkahareket.ID; } catch { }
                                try { serbestmuhasebeIdFaiz = (int)bahkahareket.MuhasebeHesapId; } catch { }
                                // The continue stops an interest movement from also being recorded
                                // as the loan side.
                                continue;
                            }
                            try
                            {

                                // The loan-side movement supplies only its bank account, its Id
                                // and its account Id. The principal amount is derived after the
                                // loop.
                                try { kredibankaid = (int)bahkahareket.BankaId; } catch { }
                                try { bankahareketidkredi = bahkahareket.ID; } catch { }
                                try { serbestmuhasebeIdKredi = (int)bahkahareket.MuhasebeHesapId; } catch { }

                            }
                            catch { }
                        }

                    }
                    // The principal is the bank credit minus the interest. For example, a credit
                    // of 1200 with 200 interest gives 1000. The foreign amounts are subtracted the
                    // same way.
                    bankaBorc = krediAlacak - vborcfaiz;
                    bankaBorcDoviz = krediAlacakDoviz - vborcfaizdoviz;
                    // All three summary rows take the currency and the project of the bank-side
                    // movement.
                    Dovizturleri dovtur = erp.Dovizturleri.Where(d => d.DovizTuru == dovizturuid).FirstOrDefault();
                    BankaHesaplari bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == bankaid).FirstOrDefault();
                    // The loan is found by the Id read from the bank-side movement. It is used
                    // only to reach the interest material card.
                    Kredi kredi = erp.Kredi.Where(bank => bank.Id == krediid).FirstOrDefault();

                    string bankamuhasebekodu = "";
                    try
                    {
                        bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        if ((int)bankaHesabi.HesapTuru == 0)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 1)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 2)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 3)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduVisa;
                        }
                    }
                    catch { }
                    // vAcikla is still empty on this path, so this is the bank row's full
                    // description.
                    vAcikla = vAcikla + bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " Hesaptan Kredi Taksidi Ödeme ";
                    // The bank row's account comes from the bank-side movement's MuhasebeHesapId,
                    // and otherwise from the code chosen by HesapTuru.
                    MuhasebeHesapPlani mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == serbestmuhasebeIdBanka && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                    if (mhsip == null)
                    {
                        mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (mhsip != null)
                    {
                        HesapId = mhsip.Id;
                    }
                    try { HesapKodu = mhsip.Kod; HesapAdi = mhsip.Adi; } catch { }
                    // The bank row credits the full krediAlacak. With the numbers above, this 1200
                    // credit equals the 200 interest debit plus the 1000 principal debit added
                    // next.
                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bankahareketidbanka,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = vAcikla,
                        Borc = 0.0m,
                        Alacak = krediAlacak,
                        DovizTutari = krediAlacakDoviz,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Banka",
                        HesapId = HesapId,
                        KalemTuru = 0,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = projeid
                    });



                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    // The interest account falls back to the purchase account of the loan's
                    // HizmetKartiIdFaiz material. With no loan or no material, the catch below
                    // leaves the code empty.
                    Malzeme fizmt = kredi == null ? null : erp.Malzemeler.Where(bank => bank.MalzemeId == kredi.HizmetKartiIdFaiz).FirstOrDefault();
                    bankamuhasebekodu = "";
                    try { bankamuhasebekodu = fizmt.MuhasebeHesapAlis; } catch { }
                    // This replaces the description rather than appending to it, so each summary
                    // row has its own text.
                    vAcikla = bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " Hesaptan Kredi Taksidi Ödeme Faiz Gider";
                    // The interest account comes first from the interest movement's
                    // MuhasebeHesapId, filtered to the company.
                    mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == serbestmuhasebeIdFaiz && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (mhsip == null)
                    {
                        mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (mhsip != null)
                    {
                        HesapId = mhsip.Id;
                    }
                    try { HesapKodu = mhsip.Kod; HesapAdi = mhsip.Adi; } catch { }
                    // The interest row debits vborcfaiz and carries the interest movement's Id. It
                    // is labelled "Komisyon Vergi" with KalemTuru 0.
                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bankahareketidfaiz,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = vAcikla,
                        Borc = vborcfaiz,
                        Alacak = 0.0m,
                        DovizTutari = vborcfaizdoviz,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Komisyon Vergi",
                        HesapId = HesapId,
                        KalemTuru = 0,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = projeid
                    });

                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    // bankaHesabi is switched to the loan-side movement's bank account. Both the
                    // fallback code and the description of the principal row come from this
                    // account.
                    bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == kredibankaid).FirstOrDefault();
                    bankamuhasebekodu = "";
                    try
                    {
                        bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        if ((int)bankaHesabi.HesapTuru == 0)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 1)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 2)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 3)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduVisa;
                        }
                    }
                    catch { }
                    vAcikla = bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " Hesaptan Kredi Taksidi Ödeme Ana Para";
                    // The principal account comes from the loan-side movement's MuhasebeHesapId,
                    // and otherwise from the HesapTuru-based code of the loan's bank account.
                    mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == serbestmuhasebeIdKredi && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (mhsip == null)
                    {
                        mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (mhsip != null)
                    {
                        HesapId = mhsip.Id;
                    }
                    try { HesapKodu = mhsip.Kod; HesapAdi = mhsip.Adi; } catch { }
                    // The principal row debits bankaBorc, which is the credit minus the interest,
                    // and carries the loan-side movement's Id with Tipi "Kredi".
                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bankahareketidkredi,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = vAcikla,
                        Borc = bankaBorc,
                        Alacak = 0.0m,
                        DovizTutari = bankaBorcDoviz,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Kredi",
                        HesapId = HesapId,
                        KalemTuru = 0,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = projeid
                    });

                }
                else
                {
                    // On the per-movement path, each movement becomes a Banka row with its stored
                    // Borc and Alacak, and the description keeps accumulating.
                    foreach (BankaHareketleri bahkahareket in bankahareketleri)
                    {
                        decimal vdovizTutari = 0.0m;
                        try { vdovizTutari = (decimal)bahkahareket.DovizTutar; } catch { }
                        HesapId = 0;
                        HesapKodu = "";
                        HesapAdi = "";
                        decimal vBorc = 0.0m;
                        decimal vAlacak = 0.0m;
                        BankaHesaplari bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                        string bankamuhasebekodu = "";
                        try
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                            if ((int)bankaHesabi.HesapTuru == 0)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                            }
                            else if ((int)bankaHesabi.HesapTuru == 1)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                            }
                            else if ((int)bankaHesabi.HesapTuru == 2)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                            }
                            else if ((int)bankaHesabi.HesapTuru == 3)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduVisa;
                            }
                        }
                        catch { }
                        // The text is appended on every pass, so the nth row's description covers
                        // the first n movements.
                        vAcikla = vAcikla + bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " Hesaptan Kredi Taksidi Ödeme ";
                        MuhasebeHesapPlani mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (mhsip == null)
                        {
                            mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }

                        Dovizturleri dovtur = erp.Dovizturleri.Where(dov => dov.DovizTuru == (int?)bahkahareket.DovizTuru).FirstOrDefault();
                        HesapId = 0;
                        HesapKodu = "";
                        HesapAdi = "";
                        if (mhsip != null)
                        {
                            HesapId = mhsip.Id;
                        }
                        try { HesapKodu = mhsip.Kod; HesapAdi = mhsip.Adi; } catch { }

                        // As in the other simple loops, the sides are copied from the movement
                        // without regard to GirisCikisKodu or KrediId.
                        vBorc = (decimal)bahkahareket.Borc;
                        vAlacak = (decimal)bahkahareket.Alacak;

                        vhareketler.Add(new DocumentAccountingRow
                        {
                            Id = bahkahareket.ID,
                            HesapKodu = HesapKodu,
                            HesapAdi = HesapAdi,
                            Aciklama = vAcikla,
                            Borc = vBorc,
                            Alacak = vAlacak,
                            DovizTutari = vdovizTutari,
                            DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                            Tipi = "Banka",
                            HesapId = HesapId,
                            KalemTuru = 0,
                            MasrafMerkeziId = 0,
                            ProjeKoduId = bahkahareket.ProjeId
                        });
                    }
                }

            }
            // Type 11 gives each movement two rows: a bank row with its stored sides and a counter
            // row with those sides swapped.
            if (belgem.Turu == 11)
            {
                // This description accumulates across movements and is shared by both rows of each
                // movement.
                string vhak = "";

                foreach (BankaHareketleri bahkahareket in bankahareketleri)
                {

                    decimal vdovizTutari = 0.0m;
                    try { vdovizTutari = (decimal)bahkahareket.DovizTutar; } catch { }
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    decimal vBorc = 0.0m;
                    decimal vAlacak = 0.0m;

                    BankaHesaplari bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                    string bankamuhasebekodu = "";
                    try
                    {
                        bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        if ((int)bankaHesabi.HesapTuru == 0)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 1)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 2)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                        }
                        else if ((int)bankaHesabi.HesapTuru == 3)
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduVisa;
                        }
                    }
                    catch { }
                    // Once built, the text is used for both the bank row and the counter row of
                    // the same movement.
                    vhak = vhak + bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " İşlem Fişi ";
                    MuhasebeHesapPlani mhsip = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (mhsip == null)
                    {
                        mhsip = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    Dovizturleri dovtur = erp.Dovizturleri.Where(dov => dov.DovizTuru == (int?)bahkahareket.DovizTuru).FirstOrDefault();
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (mhsip != null)
                    {
                        HesapId = mhsip.Id;
                    }
                    try { HesapKodu = mhsip.Kod; HesapAdi = mhsip.Adi; } catch { }

                    vBorc = (decimal)bahkahareket.Borc;
                    vAlacak = (decimal)bahkahareket.Alacak;

                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bahkahareket.ID,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = vhak,
                        Borc = vBorc,
                        Alacak = vAlacak,
                        DovizTutari = vdovizTutari,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "Banka",
                        HesapId = HesapId,
                        KalemTuru = 0,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = bahkahareket.ProjeId
                    });

                    // The counter account comes first from MuhasebeHesapId2, filtered to the
                    // company.
                    MuhasebeHesapPlani karsiHesap = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (karsiHesap == null)
                    {
                        // This fallback is matched on IslemFisiMuhasebeHesapId alone, without the
                        // company filter that the other lookups apply.
                        karsiHesap = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.IslemFisiMuhasebeHesapId).FirstOrDefault();
                    }
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (karsiHesap != null)
                    {
                        HesapId = karsiHesap.Id;
                    }
                    try { HesapKodu = karsiHesap.Kod; HesapAdi = karsiHesap.Adi; } catch { }

                    // The same stored amounts are read again. They are swapped in the row below,
                    // so a movement with Borc 300 yields a bank debit of 300 and a counter credit
                    // of 300.
                    vBorc = (decimal)bahkahareket.Borc;
                    vAlacak = (decimal)bahkahareket.Alacak;

                    // The counter row has KalemTuru 2. Its Borc and Alacak are the bank row's
                    // values exchanged.
                    vhareketler.Add(new DocumentAccountingRow
                    {
                        Id = bahkahareket.ID,
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = vhak,
                        Borc = vAlacak,
                        Alacak = vBorc,
                        DovizTutari = vdovizTutari,
                        DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                        Tipi = "İşlem Fİşi",
                        HesapId = HesapId,
                        KalemTuru = 2,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = bahkahareket.ProjeId
                    });
                }
            }


            // For type 13, only movements whose HareketModul is 7 become rows. All other movements
            // are skipped without any lookup.
            if (belgem.Turu == 13)
            {
                // This description accumulates only over the movements that pass the HareketModul
                // test.
                string vfisaciklama = "";

                foreach (BankaHareketleri bahkahareket in bankahareketleri)
                {
                    decimal vdovizTutari = 0.0m;
                    try { vdovizTutari = (decimal)bahkahareket.DovizTutar; } catch { }

                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    decimal vBorc = 0.0m;
                    decimal vAlacak = 0.0m;
                    // These are declared null for each movement and assigned only inside the
                    // HareketModul branch.
                    BankaHesaplari bankaHesabi = null; Dovizturleri dovtur = null; MuhasebeHesapPlani msrmerk = null;
                    if (bahkahareket.HareketModul == 7)
                    {
                        bankaHesabi = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                        string bankamuhasebekodu = "";
                        try
                        {
                            bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                            if ((int)bankaHesabi.HesapTuru == 0)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                            }
                            else if ((int)bankaHesabi.HesapTuru == 1)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                            }
                            else if ((int)bankaHesabi.HesapTuru == 2)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduKredi;
                            }
                            else if ((int)bankaHesabi.HesapTuru == 3)
                            {
                                bankamuhasebekodu = bankaHesabi.MuhasebeKoduVisa;
                            }
                        }
                        catch { }
                        vfisaciklama = vfisaciklama + bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu + " Hesaptan Kredi Kartı Ödeme ";

                        // Although named msrmerk, this holds the bank-side ledger account, found
                        // by the company-filtered MuhasebeHesapId and then by the HesapTuru-based
                        // code.
                        msrmerk = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (msrmerk == null)
                        {
                            msrmerk = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        dovtur = erp.Dovizturleri.Where(dov => dov.DovizTuru == (int?)bahkahareket.DovizTuru).FirstOrDefault();
                        HesapId = 0;
                        HesapKodu = "";
                        HesapAdi = "";
                        if (msrmerk != null)
                        {
                            HesapId = msrmerk.Id;
                        }
                        try { HesapKodu = msrmerk.Kod; HesapAdi = msrmerk.Adi; } catch { }

                        vBorc = (decimal)bahkahareket.Borc;
                        vAlacak = (decimal)bahkahareket.Alacak;

                        // As in the other simple loops, the Banka row copies the movement's stored
                        // sides and foreign amount.
                        vhareketler.Add(new DocumentAccountingRow
                        {
                            Id = bahkahareket.ID,
                            HesapKodu = HesapKodu,
                            HesapAdi = HesapAdi,
                            Aciklama = vfisaciklama,
                            Borc = vBorc,
                            Alacak = vAlacak,
                            DovizTutari = vdovizTutari,
                            DovizTuru = dovtur == null ? "TRY" : dovtur.MerkezBankasıKodu,
                            Tipi = "Banka",
                            HesapId = HesapId,
                            KalemTuru = 0,
                            MasrafMerkeziId = 0,
                            ProjeKoduId = bahkahareket.ProjeId
                        });
                    }
                }
            }

            // The list holds the rows of every branch that matched the slip's Turu, in the order
            // they were added.
            return vhareketler;
        }
    }
}
