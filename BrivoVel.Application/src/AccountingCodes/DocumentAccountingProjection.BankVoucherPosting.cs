/*
 * Turns one bank voucher and its movement rows into accounting voucher lines and hands them to
 * MuhasebeFisiKaydetBanka for saving. BankaFisiMuhasebelestirDetay loads the voucher by id and
 * stops if it is already posted. It sends type 85 to BankaKurFarkiMuhasebelestir; for any other
 * type it runs each Turu block whose test matches. Every block reads the shared erp data source
 * and company settings and resolves accounts in MuhasebeHesapPlani: first by an account id stored
 * on the movement, then by a code from the bank, customer or service card. All of these lookups
 * but the IslemFisiMuhasebeHesapId fallback also match SirketKodu. A missing account is reported
 * through HataYaz and blocks the save, a failed save is reported the same way, and any exception
 * is caught once at the end.
 */
namespace BrivoVel.Application.AccountingCodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using static System.Net.Mime.MediaTypeNames;
using System.Data;
using Microsoft.VisualBasic;
using System.Text.Json;

using System.Xml.Serialization;
using System.Runtime.ConstrainedExecution;
using System.Data.Common;

public sealed partial class DocumentAccountingProjection
{

    // Banka Fisi şablonu
    private void BankaFisiMuhasebelestirDetay(int BelgeId)
    {
        // Everything below runs inside one try. A null record, a Nullable .Value read on a missing
        // value or a failing lookup therefore stops the whole voucher and ends in the catch at the
        // bottom, which reports the requested id and the exception message.
        try
        {
            
            // FirstOrDefault gives null for an unknown BelgeId; the Muhasebelesti read on the next
            // line then throws and the outer catch reports it.
            var belgem = erp.BankaFisleri.Where(bankaislem => bankaislem.ID == BelgeId).FirstOrDefault();
            // A voucher already flagged as posted is left untouched, so a repeated call for it
            // produces no second accounting voucher. This method reads the flag but does not set
            // it.
            if (belgem.Muhasebelesti == true)
                return;
            // Type code 85 goes to BankaKurFarkiMuhasebelestir with the loaded voucher, and the
            // return keeps every block below from also running for it.
            if (belgem.Turu==85)
            {
                BankaKurFarkiMuhasebelestir(belgem);
                return;
            }
            
            


            // Where is deferred, so this filter over the voucher's movements is evaluated again at
            // each foreach below and at the Where/Select inside the Visa block. The rows are not
            // captured once here.
            var harlar = erp.BankaHareketleri.Where(b => b.BankaFisId == belgem.ID);

            // These six types share one posting pattern: a bank line for amount plus commission, a
            // counter line for the net amount, and a separate commission line. Each Turu block in
            // this method is its own if, so the tests are made one after another, not as an else
            // chain.
            if (belgem.Turu == (short)FisIslemTuru.Tahsilat || belgem.Turu == (short)FisIslemTuru.Tediye || belgem.Turu == (short)FisIslemTuru.Ceksenedi || belgem.Turu == (short)FisIslemTuru.StaticVisa || belgem.Turu == (short)FisIslemTuru.BankaBloke || 
                belgem.Turu == (short)FisIslemTuru.BankaBlokeCozum )
            {
                // The company setting picks the mode. True gathers every movement's lines into a
                // single voucher dated from the bank voucher; any other value posts one voucher
                // per movement, dated from the movement.
                var tekmuh = company.BankaFisleriTekFisdeMuhasebelessin;
                if (tekmuh == true)
                {
                    // har collects the lines of all movements. hatali records any missing account,
                    // so the loop still visits every movement and reports each problem before the
                    // save is skipped.
                    List<MuhasebeFisDetayi> har = new List<MuhasebeFisDetayi>();
                    bool hatali = false; ;
                    foreach (var bahkahareket in harlar)
                    {
                        // The customer card supplies its MuhasebeKodu, used below as the fallback
                        // for the counter account, and its name for the error text.
                        var carim = erp.Cariler.Where(cari => cari.CariId == bahkahareket.CariId).FirstOrDefault();
                        var banka = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                        var bankages = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.GirisBankaId).FirstOrDefault();
                        var pers = erp.PersonelHareketleri.Where(pers => pers.PersonelId == bahkahareket.PersonelFisHareketId).FirstOrDefault();
                        if (pers != null)
                        {
                            var peropm = erp.Personel.Where(personel => personel.PersonelId == pers.PersonelId).FirstOrDefault();
                        }
                        var doviztur = erp.Dovizturleri.Where(dov => dov.DovizTuru == bahkahareket.DovizTuru).FirstOrDefault();
                        var kasa = erp.KasaKartlari.Where(kasa => kasa.ID == bahkahareket.KasaId).FirstOrDefault();
                        // In this block the bank's cash code is the fallback for the bank account
                        // whatever the bank's HesapTuru; the later blocks pick the code by
                        // HesapTuru instead. A movement whose BankaId matches no bank card throws
                        // here.
                        string bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        string bankahesap = banka.HesapAdi + "," + banka.HesapKodu;
                        string bankamasrafmuhasebekodu = "";
                        try
                        {
                            bankamasrafmuhasebekodu = banka.MuhasebeKoduMasraf;
                        }
                        catch
                        {
                        }
                        // The account id stored on the movement wins if it exists within this
                        // company; only when it does not is the account looked up by the bank's
                        // cash code. Both lookups compare SirketKodu through StringEqual.
                        var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (serbestmuh == null)
                        {
                            serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        // The expense account comes from the movement's third account id, else
                        // from the bank's expense code. It is used only when a commission line is
                        // built.
                        var serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId3 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (serbestmuhmasraf == null)
                        {
                            serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamasrafmuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        // The counter account comes from the movement's second account id, else
                        // from the customer card's MuhasebeKodu, both within this company.
                        var cari = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (cari == null)
                        {
                            cari = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        MuhasebeFisDetayi kod = new MuhasebeFisDetayi();
                        // The customer account is checked first, so a movement missing both
                        // accounts reports only the customer side. In either case nothing is added
                        // for that movement and the loop goes on to the next one.
                        if (cari == null)
                        {
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Cari Hesabı. Cari :" + carim.Adi);
                            hatali = true;
                        }
                        else if (serbestmuh != null)
                        {
                            decimal komisyon = 0;
                            // A null Komisyon makes .Value throw InvalidOperationException. This
                            // catch turns that into a commission of 0, so no commission line is
                            // built.
                            try
                            {
                                komisyon = bahkahareket.Komisyon.Value;
                            }
                            catch
                            {

                            }
                            // Collection-side types debit the bank for the gross amount. Example:
                            // Tutar 1000 with commission 20 debits the bank 1020, the counter line
                            // below credits 1000 and the commission line credits 20, so both sides
                            // total 1020. Payment-side types in the else branch mirror this with
                            // the sides swapped.
                            if (belgem.Turu == (short)FisIslemTuru.Tahsilat || belgem.Turu == (short)FisIslemTuru.StaticVisa || belgem.Turu == (short)FisIslemTuru.BankaBloke)
                            {
                                kod.Borc = bahkahareket.Tutar.Value + komisyon;
                                kod.Alacak = 0;

                            }
                            else if (belgem.Turu == (short)FisIslemTuru.Tediye || belgem.Turu == (short)FisIslemTuru.Ceksenedi || belgem.Turu == (short)FisIslemTuru.BankaBlokeCozum)
                            {
                                kod.Borc = 0;

                                kod.Alacak = bahkahareket.Tutar.Value + komisyon;

                            }
                            // Each line names the other as its counter account: the bank line
                            // points at the customer account and the customer line points back at
                            // the bank account.
                            kod.HesapId = serbestmuh.Id;
                            kod.KarsiHesapId = cari.Id;
                            // A movement without a project leaves ProjeKoduId at its default,
                            // because the .Value exception is swallowed.
                            try
                            {
                                kod.ProjeKoduId = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            // Currency type, rate and foreign amount are copied from the movement
                            // unchanged, nulls included.
                            try
                            {
                                kod.DovizTuru = bahkahareket.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                kod.DovizKuru = bahkahareket.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                kod.DovizTutari = bahkahareket.DovizTutar;
                            }
                            catch
                            {

                            }
                            har.Add(kod);
                            // The counter line carries the net Tutar, without commission, on the
                            // opposite side from the bank line.
                            var kod1 = new MuhasebeFisDetayi();
                            if (belgem.Turu == (short)FisIslemTuru.Tahsilat || belgem.Turu == (short)FisIslemTuru.StaticVisa || belgem.Turu == (short)FisIslemTuru.BankaBloke)
                            {
                                kod1.Borc = 0;
                                kod1.Alacak = bahkahareket.Tutar.Value;

                            }
                            else if (belgem.Turu == (short)FisIslemTuru.Tediye || belgem.Turu == (short)FisIslemTuru.Ceksenedi || belgem.Turu == (short)FisIslemTuru.BankaBlokeCozum )
                            {
                                kod1.Borc = bahkahareket.Tutar.Value;
                                kod1.Alacak = 0;
                            }
                            kod1.HesapId = cari.Id;
                            kod1.KarsiHesapId = serbestmuh.Id;
                            try
                            {
                                kod1.ProjeKoduId = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod1.DovizTuru = bahkahareket.DovizTuru;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod1.DovizKuru = bahkahareket.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {

                                kod1.DovizTutari = bahkahareket.DovizTutar;
                            }
                            catch
                            {
                            }
                            har.Add(kod1);


                            // A commission line is added only for a positive commission. A zero or
                            // missing commission leaves just the bank and counter lines for this
                            // movement.
                            if (komisyon > 0)
                            {
                                var komkod = new MuhasebeFisDetayi();
                                if (belgem.Turu == (short)FisIslemTuru.Tahsilat || belgem.Turu == (short)FisIslemTuru.StaticVisa || belgem.Turu == (short)FisIslemTuru.BankaBloke)
                                {
                                    komkod.Borc = 0;
                                    komkod.Alacak = komisyon;

                                }
                                else if (belgem.Turu == (short)FisIslemTuru.Tediye || belgem.Turu == (short)FisIslemTuru.Ceksenedi || belgem.Turu == (short)FisIslemTuru.BankaBlokeCozum )
                                {
                                    komkod.Borc = komisyon;
                                    komkod.Alacak = 0;
                                }
                                // The commission sits on the bank's expense account, with the bank
                                // account as its counter.
                                komkod.HesapId = serbestmuhmasraf.Id;
                                komkod.KarsiHesapId = serbestmuh.Id;
                                try
                                {
                                    komkod.ProjeKoduId = bahkahareket.ProjeId.Value;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    komkod.DovizTuru = bahkahareket.DovizTuru;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    komkod.DovizKuru = bahkahareket.DovizKuru;
                                }
                                catch
                                {
                                }
                                try
                                {
                                    // The commission's foreign amount is derived from the
                                    // movement's rate, e.g. 20 / 40 = 0.5. A null rate gives null
                                    // through the lifted division. A zero rate throws
                                    // DivideByZeroException, which is swallowed and leaves
                                    // DovizTutari at its default.
                                    komkod.DovizTutari = komisyon / bahkahareket.DovizKuru;
                                }
                                catch
                                {

                                }
                                har.Add(komkod);
                            }

                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + banka.HesapAdi);
                            hatali = true;
                        }

                    }
                    // Any missing account in any movement cancels the whole combined voucher, so
                    // no partial voucher is saved.
                    if (hatali == true)
                        return;
                    var tar = belgem.Tarih;
                    // The combined voucher uses the bank voucher's date, and passes 0 where the
                    // per-movement mode passes the movement id. Tarih.Value throws for a voucher
                    // without a date, which ends in the outer catch.
                    if (MuhasebeFisiKaydetBanka(tar.Value, belgem.ID, " Banka Fişi ,", har, 0, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilemedi!!!!.");
                    }
                    

                }
                else
                {
                    // Per-movement mode works in two passes. This first pass only checks that
                    // every movement can be posted and counts problems in hatakont, so no voucher
                    // is saved for any movement when one of them is incomplete.
                    int hatakont = 0;
                    foreach (var bahkahareket in harlar)
                    {
                        // These lookups match those of the posting pass below, so an account found
                        // here is found again there from the same data.
                        var carim = erp.Cariler.Where(cari => cari.CariId == bahkahareket.CariId).FirstOrDefault();
                        var banka = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                        var bankages = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.GirisBankaId).FirstOrDefault();
                        var pers = erp.PersonelHareketleri.Where(pers => pers.PersonelId == bahkahareket.PersonelFisHareketId).FirstOrDefault();
                        if (pers != null)
                        {
                            var peropm = erp.Personel.Where(personel => personel.PersonelId == pers.PersonelId).FirstOrDefault();
                        }
                        var doviztur = erp.Dovizturleri.Where(dov => dov.DovizTuru == bahkahareket.DovizTuru).FirstOrDefault();
                        var kasa = erp.KasaKartlari.Where(kasa => kasa.ID == bahkahareket.KasaId).FirstOrDefault();
                        string bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        string bankahesap = banka.HesapAdi + "," + banka.HesapKodu;
                        string bankamasrafmuhasebekodu = "";
                        try
                        {
                            bankamasrafmuhasebekodu = banka.MuhasebeKoduMasraf;
                        }
                        catch
                        {
                        }
                        var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (serbestmuh == null)
                        {
                            serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        var serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId3 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (serbestmuhmasraf == null)
                        {
                            serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamasrafmuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        var cari = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (cari == null)
                        {
                            cari = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        var har = new List<MuhasebeFisDetayi>();
                        var kod = new MuhasebeFisDetayi();
                        // Checks run in the order customer, bank, then expense, and only the first
                        // failing check is reported for a movement.
                        if (cari == null)
                        {
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Cari Hesabı. Cari :" + carim.Adi);
                            hatakont++;
                        }
                        else if (serbestmuh == null)
                        {
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + banka.HesapAdi);
                            hatakont++;
                        }
                        else if (bahkahareket.Komisyon > 0 && serbestmuhmasraf == null)
                        {
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Masraf  Hesabı. Banka :" + banka.HesapAdi);
                            hatakont++;
                        }
                    }
                    // The posting pass runs only when every movement passed the checks above.
                    if (hatakont==0)
                    {
                        // harlar is enumerated again here, which re-runs the query, and all
                        // lookups are repeated for each movement.
                        foreach (var bahkahareket in harlar)
                        {
                            var carim = erp.Cariler.Where(cari => cari.CariId == bahkahareket.CariId).FirstOrDefault();
                            var banka = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                            var bankages = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.GirisBankaId).FirstOrDefault();
                            var pers = erp.PersonelHareketleri.Where(pers => pers.PersonelId == bahkahareket.PersonelFisHareketId).FirstOrDefault();
                            if (pers != null)
                            {
                                var peropm = erp.Personel.Where(personel => personel.PersonelId == pers.PersonelId).FirstOrDefault();
                            }
                            var doviztur = erp.Dovizturleri.Where(dov => dov.DovizTuru == bahkahareket.DovizTuru).FirstOrDefault();
                            var kasa = erp.KasaKartlari.Where(kasa => kasa.ID == bahkahareket.KasaId).FirstOrDefault();
                            string bankamuhasebekodu = banka.MuhasebeKoduNakit;
                            string bankahesap = banka.HesapAdi + "," + banka.HesapKodu;
                            string bankamasrafmuhasebekodu = "";
                            try
                            {
                                bankamasrafmuhasebekodu = banka.MuhasebeKoduMasraf;
                            }
                            catch
                            {
                            }
                            var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            if (serbestmuh == null)
                            {
                                serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            }
                            var serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId3 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            if (serbestmuhmasraf == null)
                            {
                                serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamasrafmuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            }
                            var cari = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            if (cari == null)
                            {
                                cari = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                            }
                            // A fresh line list per movement: each movement becomes its own
                            // accounting voucher with its own bank, counter and optional
                            // commission lines.
                            var har = new List<MuhasebeFisDetayi>();
                            var kod = new MuhasebeFisDetayi();
                           
                            decimal komisyon = 0;
                            try
                            {
                                komisyon = bahkahareket.Komisyon.Value;
                            }
                            catch
                            {

                            }
                            // Amounts follow the combined mode. Example: Tutar 500 with commission
                            // 10 on a payment-side type credits the bank 510, debits the counter
                            // account 500 and debits the expense account 10.
                            if (belgem.Turu == (short)FisIslemTuru.Tahsilat || belgem.Turu == (short)FisIslemTuru.StaticVisa || belgem.Turu == (short)FisIslemTuru.BankaBloke)
                            {
                                kod.Borc = bahkahareket.Tutar.Value + komisyon;
                                kod.Alacak = 0;

                            }
                            else if (belgem.Turu == (short)FisIslemTuru.Tediye || belgem.Turu == (short)FisIslemTuru.Ceksenedi || belgem.Turu == (short)FisIslemTuru.BankaBlokeCozum )
                            {
                                kod.Borc = 0;

                                kod.Alacak = bahkahareket.Tutar.Value + komisyon;

                            }
                            kod.HesapId = serbestmuh.Id;
                            kod.KarsiHesapId = cari.Id;
                            try
                            {
                                kod.ProjeKoduId = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod.DovizTuru = bahkahareket.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                kod.DovizKuru = bahkahareket.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                kod.DovizTutari = bahkahareket.DovizTutar;
                            }
                            catch
                            {

                            }
                            har.Add(kod);
                            var kod1 = new MuhasebeFisDetayi();
                            if (belgem.Turu == (short)FisIslemTuru.Tahsilat || belgem.Turu == (short)FisIslemTuru.StaticVisa || belgem.Turu == (short)FisIslemTuru.BankaBloke)
                            {
                                kod1.Borc = 0;
                                kod1.Alacak = bahkahareket.Tutar.Value;

                            }
                            else if (belgem.Turu == (short)FisIslemTuru.Tediye || belgem.Turu == (short)FisIslemTuru.Ceksenedi || belgem.Turu == (short)FisIslemTuru.BankaBlokeCozum)
                            {
                                kod1.Borc = bahkahareket.Tutar.Value;
                                kod1.Alacak = 0;
                            }
                            kod1.HesapId = cari.Id;
                            kod1.KarsiHesapId = serbestmuh.Id;
                            try
                            {
                                kod1.ProjeKoduId = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod1.DovizTuru = bahkahareket.DovizTuru;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod1.DovizKuru = bahkahareket.DovizKuru;
                            }
                            catch
                            {

                            }
                            try
                            {

                                kod1.DovizTutari = bahkahareket.DovizTutar;
                            }
                            catch
                            {  }
                            har.Add(kod1);

                            if (komisyon > 0)
                            {
                                var komkod = new MuhasebeFisDetayi();
                                if (belgem.Turu == (short)FisIslemTuru.Tahsilat || belgem.Turu == (short)FisIslemTuru.StaticVisa || belgem.Turu == (short)FisIslemTuru.BankaBloke)
                                {
                                    komkod.Borc = 0;
                                    komkod.Alacak = komisyon;

                                }
                                else if (belgem.Turu == (short)FisIslemTuru.Tediye || belgem.Turu == (short)FisIslemTuru.Ceksenedi || belgem.Turu == (short)FisIslemTuru.BankaBlokeCozum )
                                {
                                    komkod.Borc = komisyon;
                                    komkod.Alacak = 0;
                                }
                                komkod.HesapId = serbestmuhmasraf.Id;
                                komkod.KarsiHesapId = serbestmuh.Id;
                                try
                                {
                                    komkod.ProjeKoduId = bahkahareket.ProjeId.Value;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    komkod.DovizTuru = bahkahareket.DovizTuru;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    komkod.DovizKuru = bahkahareket.DovizKuru;
                                }
                                catch
                                {
                                }
                                try
                                {
                                    komkod.DovizTutari = komisyon / bahkahareket.DovizKuru;
                                }
                                catch
                                {

                                }
                                har.Add(komkod);
                            }
                            // Each voucher is dated from the movement's own Tarih, not from the
                            // bank voucher's date.
                            var tar = bahkahareket.Tarih;
                            // The description adds the bank's name and code. The movement id is
                            // passed as the fifth argument, where the combined mode passes 0.
                            if (MuhasebeFisiKaydetBanka(tar.Value, belgem.ID, " Banka Fişi ," + bankahesap, har, bahkahareket.ID, belgem.GizliBelge))
                            {
                                LogYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilidi.");
                            }
                            else
                            {

                                // A failed save is reported and the loop goes on with the next
                                // movement; vouchers saved for earlier movements are not undone
                                // here.
                                HataYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilemedi!!!!.");
                            }
                        }
                    }
                    
                }
            }

            // Visa type: all movements go into one voucher, each keeping its own debit and credit,
            // with commission handled differently on the credit and the debit side.
            if (belgem.Turu == (short)FisIslemTuru.VisaYatirmalarinda)
            {
                var har = new List<MuhasebeFisDetayi>();
                string fisaciklama = "";
                bool hata = false;
                // hata and fisaciklama are shared across the loop, so one missing bank account
                // anywhere cancels the save and the description lists every movement's bank.
                foreach (var bahkahareket in harlar)
                {
                    var banka = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                    string bankamuhasebekodu = banka.MuhasebeKoduNakit;
                    string bankamuhasebekoduMasraf = "";
                    // HesapTuru picks the bank card code: 0 the cash code, 1 and 2 the credit
                    // code, 3 the Visa code. Any other value keeps the cash code set just above.
                    if (banka.HesapTuru == 0)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduNakit;
                    }
                    else if (banka.HesapTuru == 1)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduKredi;
                    }
                    else if (banka.HesapTuru == 2)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduKredi;
                    }
                    else if (banka.HesapTuru == 3)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduVisa;
                    }
                    try
                    {
                        bankamuhasebekoduMasraf = banka.MuhasebeKoduMasraf;
                    }
                    catch
                    {

                    }
                    // The voucher description grows by one bank name, one bank code and a fixed
                    // suffix for each movement.
                    fisaciklama = fisaciklama + banka.HesapAdi + "," + banka.HesapKodu + " Visa Bloke Çözümü ";
                    var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (serbestmuh == null)
                    {
                        serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    var kod = new MuhasebeFisDetayi();
                    if (serbestmuh != null)
                    {
                        // Borc and Alacak are read with .Value, so a movement with either one null
                        // throws and ends the whole voucher in the outer catch.
                        kod.Alacak = bahkahareket.Alacak.Value;

                        kod.Borc = bahkahareket.Borc.Value;

                        kod.Aciklama = bahkahareket.Aciklama;
                        kod.HesapId = serbestmuh.Id;
                        kod.KarsiHesapId = 0;
                        // For a credit movement with a positive commission, the credit is replaced
                        // by the first positive debit among all movements of this voucher plus the
                        // commission. Example: a debit movement of 980 and a credit movement
                        // carrying commission 20 give a credit line of 1000; with a rate of 40 its
                        // foreign amount becomes 25.
                        if (kod.Alacak > 0)
                        {
                            if (bahkahareket.Komisyon > 0)
                            {
                                decimal masraf = bahkahareket.Komisyon.Value;
                                // The movement query runs again here. When no movement has a
                                // positive debit, FirstOrDefault gives 0, the test below fails and
                                // the credit keeps the movement's own Alacak.
                                decimal karsibedeli = harlar.Where(h => h.Borc > 0).Select(h => h.Borc.Value).FirstOrDefault();
                                if (karsibedeli > 0)
                                {
                                    kod.Alacak = karsibedeli + masraf;

                                    try
                                    {
                                        if (bahkahareket.DovizKuru > 0)
                                        {
                                            kod.DovizTutari = kod.Alacak / bahkahareket.DovizKuru.Value;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                         
                        try
                        {
                            kod.ProjeKoduId = bahkahareket.ProjeId.Value;
                        }
                        catch
                        {

                        }
                        try
                        {
                            kod.DovizTuru = bahkahareket.DovizTuru;
                        }
                        catch
                        {

                        }
                        try
                        {
                            kod.DovizKuru = bahkahareket.DovizKuru;
                        }
                        catch
                        {

                        }
                        // The movement's foreign amount is copied only when the recalculation
                        // above did not already set one, for example when the rate was missing or
                        // not positive.
                        if (kod.DovizTutari == null)
                        {
                            try
                            {

                                kod.DovizTutari = bahkahareket.DovizTutar;
                            }
                            catch
                            {

                            }
                        }
                        har.Add(kod);
                        // A debit movement with a positive commission gets an extra debit line for
                        // the commission. The null check comes before the comparison, and the
                        // comparison alone would also be false for null.
                        if (bahkahareket.Borc.Value > 0)
                        {
                            if (bahkahareket.Komisyon != null)
                            {
                                if (bahkahareket.Komisyon > 0)
                                {
                                    // In this block the expense account comes from the movement's
                                    // second account id, else from the bank's expense code; the
                                    // other blocks read the third id for it.
                                    var serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                                    if (serbestmuhmasraf == null)
                                    {
                                        serbestmuhmasraf = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekoduMasraf, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                                    }
                                    var komkod = new MuhasebeFisDetayi();
                                    // The commission line has a fixed description and no counter
                                    // account (KarsiHesapId 0), like the movement line above it.
                                    komkod.Alacak = 0;
                                    komkod.Borc = bahkahareket.Komisyon.Value;
                                    komkod.Aciklama = "Komisyon-Masraf";
                                    komkod.HesapId = serbestmuhmasraf.Id;
                                    komkod.KarsiHesapId = 0;
                                    try
                                    {
                                        komkod.ProjeKoduId = bahkahareket.ProjeId.Value;
                                    }
                                    catch
                                    {

                                    }
                                    try
                                    {
                                        komkod.DovizTuru = bahkahareket.DovizTuru;
                                    }
                                    catch
                                    {

                                    }
                                    try
                                    {
                                        komkod.DovizKuru = bahkahareket.DovizKuru;
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        // Rate.Value throws for a null rate and a zero rate throws
                                        // DivideByZeroException. Both are swallowed and leave the
                                        // foreign amount unset. Example: 20 / 40 = 0.5.
                                        komkod.DovizTutari = bahkahareket.Komisyon.Value / bahkahareket.DovizKuru.Value;
                                    }
                                    catch
                                    {

                                    }
                                    har.Add(komkod);
                                }
                            }
                        }
                    }
                    else
                    {
                        hata = true;
                        HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + banka.HesapAdi);
                    }

                }
                // The voucher is saved only if every movement found its bank account. It uses the
                // bank voucher's date and the gathered description.
                if (hata == false)
                {
                    var tar = belgem.Tarih;
                    if (MuhasebeFisiKaydetBanka(tar.Value, belgem.ID, " Banka Fişi ," + fisaciklama, har, 0, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }
            }

            // Transfer types: one voucher with a line per movement on that movement's bank
            // account, plus a commission line where the movement carries a commission.
            if (belgem.Turu == (short)FisIslemTuru.VirmanGit || belgem.Turu == (short)FisIslemTuru.VirmanGelBankayaGit)
            {
                bool hata = false;
                var har = new List<MuhasebeFisDetayi>();
                string bankahesap = "";
                foreach (var bahkahareket in harlar)
                {
                    var bankadigerler = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                    string bankamuhasebekodu = bankadigerler.MuhasebeKoduNakit;
                    // Same HesapTuru mapping as the Visa block: 0 cash, 1 and 2 credit, 3 Visa,
                    // and any other value keeps the cash code.
                    if (bankadigerler.HesapTuru == 0)
                    {
                        bankamuhasebekodu = bankadigerler.MuhasebeKoduNakit;
                    }
                    else if (bankadigerler.HesapTuru == 1)
                    {
                        bankamuhasebekodu = bankadigerler.MuhasebeKoduKredi;
                    }
                    else if (bankadigerler.HesapTuru == 2)
                    {
                        bankamuhasebekodu = bankadigerler.MuhasebeKoduKredi;
                    }
                    else if (bankadigerler.HesapTuru == 3)
                    {
                        bankamuhasebekodu = bankadigerler.MuhasebeKoduVisa;
                    }
                    // Each movement adds its bank name and code to the transfer description used
                    // for the saved voucher.
                    bankahesap = bankahesap + bankadigerler.HesapAdi + "," + bankadigerler.HesapKodu + " Virmanı ";
                    var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (serbestmuh == null)
                    {
                        serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    string bankamasrafmuhasebekodu = "";
                    try
                    {
                        bankamasrafmuhasebekodu = bankadigerler.MuhasebeKoduMasraf;
                    }
                    catch
                    {
                    }
                    // The expense account comes from the movement's third account id, else from
                    // the bank's expense code. It is read only when a commission line is built.
                    var serbestmuhasebeIdmasraf = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId3 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (serbestmuhasebeIdmasraf == null)
                    {
                        serbestmuhasebeIdmasraf = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamasrafmuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }

                    var kod = new MuhasebeFisDetayi();
                    if (serbestmuh != null)
                    {
                        // A null Komisyon is treated as 0 through the swallowed .Value exception,
                        // so no commission line follows.
                        decimal komisyon = 0;
                        try
                        {
                            komisyon = bahkahareket.Komisyon.Value;
                        }
                        catch
                        {
                        }
                        kod.Alacak = bahkahareket.Alacak.Value;
                        kod.Borc = bahkahareket.Borc.Value;
                        // Commission goes on whichever side the movement carries. It is added to
                        // Alacak when that is positive, otherwise it is taken off Borc. Example: Alacak 500
                        // with commission 5 becomes a credit of 505.
                        if (kod.Alacak > 0)
                        {
                            kod.Alacak = kod.Alacak + komisyon;
                        }
                        else
                        {
                            // With Alacak 0 the debit side is reduced instead. Example: Borc 500
                            // with commission 5 gives a bank debit of 495.
                            kod.Borc = kod.Borc - komisyon;
                        }
                        kod.Aciklama = bahkahareket.Aciklama;
                        kod.HesapId = serbestmuh.Id;
                        kod.KarsiHesapId = 0;
                        try
                        {
                            kod.ProjeKoduId = bahkahareket.ProjeId.Value;
                        }
                        catch
                        {

                        }
                        try
                        {
                            kod.DovizTuru = bahkahareket.DovizTuru;
                        }
                        catch
                        {
                        }
                        try
                        {
                            kod.DovizKuru = bahkahareket.DovizKuru;
                        }
                        catch
                        {
                        }
                        try
                        {
                            kod.DovizTutari = bahkahareket.DovizTutar;
                        }
                        catch
                        {

                        }
                        har.Add(kod);
                        // For a positive commission an expense debit follows, on the expense
                        // account with the bank account as its counter. It is a debit whichever
                        // side the bank line is on, so the 505 credit from the example above is
                        // matched here by a debit of 5.
                        if (komisyon > 0)
                        {
                            var kod1 = new MuhasebeFisDetayi();
                            kod1.Borc = komisyon;
                            kod1.Alacak = 0;


                            kod1.HesapId = serbestmuhasebeIdmasraf.Id;
                            kod1.KarsiHesapId = serbestmuh.Id;
                            try
                            {
                                kod1.ProjeKoduId = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod1.DovizTuru = bahkahareket.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                kod1.DovizKuru = bahkahareket.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                // Same derivation as the other commission lines: commission
                                // divided by the movement's rate, null for a null rate, and left
                                // unset when the rate is zero.
                                kod1.DovizTutari = komisyon / bahkahareket.DovizKuru;
                            }
                            catch
                            {

                            }
                            har.Add(kod1);
                        }
                    }
                    else
                    {
                        hata = true;
                        HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + bankadigerler.HesapAdi);
                    }
                }
                // The transfer voucher is saved only when every movement found its bank account,
                // with the bank voucher's date and the collected description.
                if (hata == false)
                {
                    var tar = belgem.Tarih;
                    if (MuhasebeFisiKaydetBanka(tar.Value, belgem.ID, " Banka Fişi ," + bankahesap, har, 0, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }
            }
            // Loan instalment payment, posted in one of two ways chosen by a company setting.
            if (belgem.Turu == (short)FisIslemTuru.KrediTaksitOdeme)
            {
                bool hata = false;
                var har = new List<MuhasebeFisDetayi>();
                string aciklama = "";
                // When the simple method is on, the movements are folded into three lines: the
                // bank outflow, the interest expense and the principal on the loan's bank account.
                // Otherwise each movement becomes its own line.
                var kredibanka = company.KrediMuhasebelestirmesiBasitUsulolsun;
                if (kredibanka == true)
                {
                    // These accumulators start at 0 and are filled from the movements. When a kind
                    // of movement is absent, its amounts and its account id stay 0.
                    int BankaId = 0;
                    int KrediBankaId = 0;
                    int KrediId = 0;
                    int serbestmuhasebeIdBanka = 0;
                    int serbestmuhasebeIdKredi = 0;
                    int serbestmuhasebeIdFaiz = 0;
                    decimal esassizanaparaborc = 0;
                    decimal esassizanaparaalacak = 0;
                    decimal anaparaalacak = 0;
                    decimal dovizanaparaalacak = 0;
                    // The currency id defaults to 1 when no movement with GirisCikisKodu -1
                    // supplies one, or when its DovizTuru is null.
                    int dovizturuid = 1;
                    int fis = 0;
                    // Movements are sorted into three roles: GirisCikisKodu -1 gives the bank
                    // side, a movement without KrediId gives the interest, and any other movement
                    // gives the principal. When several movements share a role, the last one read
                    // overwrites the earlier values.
                    foreach (var bahkahareket in harlar)
                    {
                        // From the -1 movement come the project, bank card, loan, bank account id,
                        // currency, the credit amount and its foreign amount. A null field keeps
                        // the previous value, because each .Value exception is swallowed.
                        if (bahkahareket.GirisCikisKodu == -1)
                        {
                            try
                            {
                                fis = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                int belgeid = bahkahareket.ID;
                            }
                            catch
                            {

                            }
                            try
                            {
                                BankaId = bahkahareket.BankaId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                KrediId = bahkahareket.KrediId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                serbestmuhasebeIdBanka = bahkahareket.MuhasebeHesapId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                dovizturuid = bahkahareket.DovizTuru.Value;
                            }
                            catch
                            {
                            }

                            try
                            {
                                anaparaalacak = bahkahareket.Alacak.Value;
                            }
                            catch
                            {
                            }
                            try
                            {
                                dovizanaparaalacak = bahkahareket.DovizTutar.Value;
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            // A movement with no KrediId is taken as the interest part: its debit,
                            // its foreign amount and its account id are kept.
                            if (bahkahareket.KrediId == null)
                            {
                                try
                                {
                                    esassizanaparaborc = bahkahareket.Borc.Value;
                                }
                                catch
                                {
                                }
                                try
                                {
                                    esassizanaparaalacak = bahkahareket.DovizTutar.Value;
                                }
                                catch
                                {
                                }
                                try
                                {
                                    int belgeid = bahkahareket.ID;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    serbestmuhasebeIdFaiz = bahkahareket.MuhasebeHesapId.Value;
                                }
                                catch
                                {

                                }
                            }
                            else
                            {
                                // A movement with a KrediId gives the bank card and the account id
                                // used for the principal line.
                                try
                                {
                                    KrediBankaId = bahkahareket.BankaId.Value;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    int belgeid = bahkahareket.ID;
                                }
                                catch
                                {

                                }
                                try
                                {
                                    serbestmuhasebeIdKredi = bahkahareket.MuhasebeHesapId.Value;
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                    // Principal is the bank outflow minus the interest, in both currencies.
                    // Example: the -1 movement has Alacak 1200 and foreign amount 30, the interest
                    // movement Borc 200 and foreign amount 5; principal is 1000 and foreign
                    // principal 25.
                    decimal anaparabakiye = anaparaalacak - esassizanaparaborc;
                    decimal esassizanaparabakiye = dovizanaparaalacak - esassizanaparaalacak;
                    decimal kurdeger = 1;
                    try
                    {
                        // The rate is derived from the principal amounts, 1000 / 25 = 40 in the
                        // example. A zero foreign principal throws DivideByZeroException and the
                        // rate stays 1. The same rate is written on all three lines.
                        kurdeger = (anaparabakiye / esassizanaparabakiye);
                    }
                    catch
                    {

                    }
                    // dovtur, banka and kredibanka2 are read further down outside any local try,
                    // so a record missing for one of these ids ends in the outer catch.
                    var dovtur = erp.Dovizturleri.Where(d => d.DovizTuru == dovizturuid).FirstOrDefault();
                    var banka = erp.BankaHesaplari.Where(bank => bank.ID == BankaId).FirstOrDefault();
                    var kredibanka2 = erp.Kredi.Where(bank => bank.Id == KrediId).FirstOrDefault();
                    string bankamuhasebekodu = "";
                    // The code mapping sits inside a try, so a missing bank card only leaves the
                    // code empty at this point.
                    try
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        if (banka.HesapTuru == 0)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        }
                        else if (banka.HesapTuru == 1)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 2)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 3)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduVisa;
                        }
                    }
                    catch
                    {

                    }
                    int karsihesapFaiz = 0;
                    aciklama = aciklama + banka.HesapAdi + "," + banka.HesapKodu + " Hesaptan Kredi Taksidi Ödeme ";
                    // The bank account is the outflow movement's MuhasebeHesapId within this
                    // company, or else the bank card code picked by HesapTuru. If neither
                    // resolves, muhid stays 0, an error is logged after the three lines are built
                    // and nothing is saved.
                    var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == serbestmuhasebeIdBanka && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    int muhid = 0;
                    if (serbestmuh == null)
                    {
                        serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    if (serbestmuh != null)
                    {
                        muhid = serbestmuh.Id;
                    }
                    try
                    {
                        string kod = serbestmuh.Kod;
                        string adi = serbestmuh.Adi;
                    }
                    catch
                    {

                    }
                    // The bank line's account id is kept as the counter account for the interest
                    // and principal lines.
                    karsihesapFaiz = muhid;
                    // The first line credits the bank with the full outflow, 1200 with foreign
                    // amount 30 in the example, and has no counter account.
                    har.Add(new MuhasebeFisDetayi()
                    {
                        Aciklama = aciklama,
                        Alacak = anaparaalacak,
                        Borc = 0,
                        DovizTuru = dovtur.DovizTuru,
                        DovizTutari = dovizanaparaalacak,

                        HesapId = muhid,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fis,
                        DovizKuru = kurdeger,
                        KarsiHesapId = 0

                    });
                    muhid = 0;
                    // The interest account falls back to the purchase account of the service card
                    // named by the loan's HizmetKartiIdFaiz.
                    var hizmet = erp.Malzemeler.Where(bank => bank.MalzemeId == kredibanka2.HizmetKartiIdFaiz).FirstOrDefault();
                    bankamuhasebekodu = "";
                    try
                    {
                        bankamuhasebekodu = hizmet.MuhasebeHesapAlis;
                    }
                    catch
                    {

                    }
                    aciklama = banka.HesapAdi + "," + banka.HesapKodu + " Hesaptan Kredi Taksidi Ödeme Faiz Gider";
                    // The account id from the interest movement wins when it exists within this
                    // company; otherwise the service card code above is used. muhid is reset so a
                    // failed lookup leaves it at 0.
                    serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == serbestmuhasebeIdFaiz && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    muhid = 0;
                    if (serbestmuh == null)
                    {
                        serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    if (serbestmuh != null)
                    {
                        muhid = serbestmuh.Id;
                    }
                    try
                    {
                        string kod = serbestmuh.Kod;
                        string adi = serbestmuh.Adi;
                    }
                    catch
                    {

                    }
                    // The second line debits the interest, 200 with foreign amount 5 in the
                    // example, with the bank account as counter.
                    har.Add(new MuhasebeFisDetayi()
                    {
                        Aciklama = aciklama,
                        Alacak = 0,
                        Borc = esassizanaparaborc,
                        DovizTuru = dovtur.DovizTuru,
                        DovizTutari = esassizanaparaalacak,

                        HesapId = muhid,
                        DovizKuru = kurdeger,
                        KarsiHesapId = karsihesapFaiz,
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fis
                    });
                    muhid = 0;

                    // The principal line uses the bank card of the movement that has a KrediId,
                    // with its code picked by HesapTuru as elsewhere.
                    banka = erp.BankaHesaplari.Where(bank => bank.ID == KrediBankaId).FirstOrDefault();
                    bankamuhasebekodu = "";
                    try
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        if (banka.HesapTuru == 0)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        }
                        else if (banka.HesapTuru == 1)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 2)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 3)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduVisa;
                        }
                    }
                    catch
                    {
                    }
                    // aciklama is overwritten for each line, so the description passed to the save
                    // below is the principal line's text, not the text of all three lines.
                    aciklama = banka.HesapAdi + "," + banka.HesapKodu + " Hesaptan Kredi Taksidi Ödeme Ana Para";
                    serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == serbestmuhasebeIdKredi && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    muhid = 0;
                    if (serbestmuh == null)
                    {
                        serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    if (serbestmuh != null)
                    {
                        muhid = serbestmuh.Id;
                    }
                    try
                    {
                        string kod = serbestmuh.Kod;
                        string adi = serbestmuh.Adi;
                    }
                    catch
                    {

                    }
                    // The third line debits the principal, 1000 with foreign amount 25 in the
                    // example, so the debits 200 + 1000 equal the bank credit of 1200.
                    har.Add(new MuhasebeFisDetayi()
                    {
                        Aciklama = aciklama,
                        Alacak = 0,
                        Borc = anaparabakiye,
                        DovizTuru = dovtur.DovizTuru,
                        DovizTutari = esassizanaparabakiye,

                        HesapId = muhid,
                        DovizKuru = kurdeger,
                        KarsiHesapId = karsihesapFaiz,
                        ProjeKoduId = fis
                    });
                    // An account that resolved nowhere leaves HesapId 0, and any such line blocks
                    // the save. The message names the bank card loaded last, the principal one,
                    // whichever line is missing its account.
                    if (har.Any(h => h.HesapId == 0))
                    {
                        hata = true;
                        HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Kredi Taksit Hesabı. Banka :" + banka.HesapAdi);
                    }
                }
                else
                {
                    // Without the simple method each movement posts its own debit and credit on
                    // its bank account, with no counter account, and the descriptions accumulate
                    // across movements.
                    foreach (var bahkahareket in harlar)
                    {
                        var banka = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                        string bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        if (banka.HesapTuru == 0)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        }
                        else if (banka.HesapTuru == 1)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 2)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 3)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduVisa;
                        }
                        aciklama = aciklama + banka.HesapAdi + "," + banka.HesapKodu + " Hesaptan Kredi Taksidi Ödeme ";
                        var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (serbestmuh == null)
                        {
                            serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        var kod = new MuhasebeFisDetayi();
                        if (serbestmuh != null)
                        {
                            kod.Alacak = bahkahareket.Alacak.Value;
                            kod.Borc = bahkahareket.Borc.Value;
                            kod.Aciklama = bahkahareket.Aciklama;
                            kod.HesapId = serbestmuh.Id;
                            kod.KarsiHesapId = 0;
                            try
                            {
                                kod.ProjeKoduId = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod.DovizTuru = bahkahareket.DovizTuru;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod.DovizKuru = bahkahareket.DovizKuru;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod.DovizTutari = bahkahareket.DovizTutar;
                            }
                            catch
                            {

                            }
                            har.Add(kod);
                        }
                        else
                        {
                            hata = true;
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + banka.HesapAdi);
                        }

                    }
                }
                // Either posting method ends here: the voucher is saved with the bank voucher's
                // date only when no account was missing.
                if (hata == false)
                {
                    var tar = belgem.Tarih;
                    if (MuhasebeFisiKaydetBanka(tar.Value, belgem.ID, " Banka Fişi ," + aciklama, har, 0, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }
            }
            // Bank account operations: each movement gives a bank line and a mirror line with the
            // sides swapped on the chosen counter account.
            if (belgem.Turu == (short)FisIslemTuru.BankaHesapIslemleri)
            {
                bool hata = false;
                var har = new List<MuhasebeFisDetayi>();
                string aciklama = "";
                foreach (var bahkahareket in harlar)
                {
                    var banka = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                    string bankamuhasebekodu = banka.MuhasebeKoduNakit;
                    if (banka.HesapTuru == 0)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduNakit;
                    }
                    else if (banka.HesapTuru == 1)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduKredi;
                    }
                    else if (banka.HesapTuru == 2)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduKredi;
                    }
                    else if (banka.HesapTuru == 3)
                    {
                        bankamuhasebekodu = banka.MuhasebeKoduVisa;
                    }
                    // The description grows by one bank name and code per movement and is used for
                    // the saved voucher.
                    aciklama = aciklama + banka.HesapAdi + "," + banka.HesapKodu + " İşlem Fişi ";
                    var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (serbestmuh == null)
                    {
                        serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    var kod = new MuhasebeFisDetayi();
                    if (serbestmuh != null)
                    {
                        kod.Alacak = bahkahareket.Alacak.Value;
                        kod.Borc = bahkahareket.Borc.Value;
                        kod.Aciklama = bahkahareket.Aciklama;
                        kod.HesapId = serbestmuh.Id;
                        kod.KarsiHesapId = 0;
                        try
                        {
                            kod.ProjeKoduId = bahkahareket.ProjeId.Value;
                        }
                        catch
                        {

                        }
                        try
                        {
                            kod.DovizTuru = bahkahareket.DovizTuru;
                        }
                        catch
                        {
                        }
                        try
                        {
                            kod.DovizKuru = bahkahareket.DovizKuru;
                        }
                        catch
                        {
                        }
                        try
                        {
                            kod.DovizTutari = bahkahareket.DovizTutar;
                        }
                        catch
                        {

                        }
                        har.Add(kod);
                    }
                    else
                    {
                        hata = true;
                        HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + banka.HesapAdi);
                    }
                    // The counter account is the movement's second account id within this company,
                    // else IslemFisiMuhasebeHesapId matched by id alone, without the company
                    // filter.
                    var cari = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (cari == null)
                    {
                        cari = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.IslemFisiMuhasebeHesapId).FirstOrDefault();
                    }
                    var kod1 = new MuhasebeFisDetayi();
                    // The bank line and the counter line are checked independently, so one
                    // movement can report both problems; either one sets hata and cancels the
                    // save.
                    if (cari != null)
                    {
                        // The sides are swapped so the pair balances. Example: a movement with
                        // Borc 300 debits the bank 300 and credits the counter account 300.
                        kod1.Borc = bahkahareket.Alacak.Value;
                        kod1.Alacak = bahkahareket.Borc.Value;
                        kod1.Aciklama = bahkahareket.Aciklama;
                        kod1.HesapId = cari.Id;
                        kod1.KarsiHesapId = 0;
                        try
                        {
                            kod1.ProjeKoduId = bahkahareket.ProjeId.Value;
                        }
                        catch
                        {

                        }
                        try
                        {
                            kod1.DovizTuru = bahkahareket.DovizTuru;
                        }
                        catch
                        {
                        }
                        try
                        {
                            kod1.DovizKuru = bahkahareket.DovizKuru;
                        }
                        catch
                        {
                        }
                        try
                        {
                            kod1.DovizTutari = bahkahareket.DovizTutar;
                        }
                        catch
                        {

                        }
                        har.Add(kod1);
                    }
                    else
                    {
                        hata = true;
                        HataYaz(belgem.No + " Numaralı Banka İşlem Fişinde Muhasebe Kodu Eksik Satırları Var  Özel Muhasebe Hesabı Seçili Değil  Hesabı. :" + banka.HesapAdi);
                    }
                }
                // Saved only when every movement found both its bank and its counter account.
                if (hata == false)
                {
                    var tar = belgem.Tarih;
                    if (MuhasebeFisiKaydetBanka(tar.Value, belgem.ID, " Banka Fişi ," + aciklama, har, 0, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }

            }
            // For this type only movements whose HareketModul equals the Visa type code are
            // posted. Other movements are skipped without any message.
            if (belgem.Turu == (short)FisIslemTuru.KKsbSenetKarsiligiTahsilat)
            {
                bool hata = false;
                var har = new List<MuhasebeFisDetayi>();
                string aciklama = "";
                foreach (var bahkahareket in harlar)
                {
                    if (bahkahareket.HareketModul == (short)FisIslemTuru.VisaYatirmalarinda)
                    {
                        var banka = erp.BankaHesaplari.Where(bank => bank.ID == bahkahareket.BankaId).FirstOrDefault();
                        string bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        if (banka.HesapTuru == 0)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduNakit;
                        }
                        else if (banka.HesapTuru == 1)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 2)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduKredi;
                        }
                        else if (banka.HesapTuru == 3)
                        {
                            bankamuhasebekodu = banka.MuhasebeKoduVisa;
                        }
                        // Only qualifying movements add their bank name and code to the
                        // description.
                        aciklama = aciklama + banka.HesapAdi + "," + banka.HesapKodu + " Hesaptan Kredi Kartı Ödeme ";
                        var serbestmuh = erp.MuhasebeHesapPlani.Where(p => p.Id == bahkahareket.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (serbestmuh == null)
                        {
                            serbestmuh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankamuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        }
                        // Each qualifying movement gives a single line with its own debit and
                        // credit and no counter account; no mirror line is built in this block.
                        var kod = new MuhasebeFisDetayi();
                        if (serbestmuh != null)
                        {
                            kod.Alacak = bahkahareket.Alacak.Value;
                            kod.Borc = bahkahareket.Borc.Value;
                            kod.Aciklama = bahkahareket.Aciklama;
                            kod.HesapId = serbestmuh.Id;
                            kod.KarsiHesapId = 0;
                            try
                            {
                                kod.ProjeKoduId = bahkahareket.ProjeId.Value;
                            }
                            catch
                            {

                            }
                            try
                            {
                                kod.DovizTuru = bahkahareket.DovizTuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                kod.DovizKuru = bahkahareket.DovizKuru;
                            }
                            catch
                            {
                            }
                            try
                            {
                                kod.DovizTutari = bahkahareket.DovizTutar;
                            }
                            catch
                            {

                            }
                            har.Add(kod);
                        }
                        else
                        {
                            hata = true;
                            HataYaz(belgem.No + " Numaralı Banka Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + banka.HesapAdi);
                        }
                    }

                }
                // A missing bank account stops the method here, before any save.
                if (hata)
                {
                    return;
                }
                // When no movement qualifies, no lines are built, and then nothing is saved and
                // nothing is logged.
                if (har.Count > 0)
                {
                    var tar = belgem.Tarih;
                    if (MuhasebeFisiKaydetBanka(tar.Value, belgem.ID, " Banka Fişi ," + aciklama, har, 0, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Banka Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }

            }
        }
        catch (Exception ex)
        {
         

            // belgem is declared inside the try and cannot be used here, so the message names the
            // requested BelgeId together with the exception text.
            HataYaz(BelgeId.ToString() + " Id li Banka Fişi Muhasebeleştirilemedi!!!!.Hata " + ex.Message);
        }

    }


}
