/*
 * Posts one cash voucher (KasaFisi) to the ledger by building MuhasebeFisDetayi lines and passing
 * them to MuhasebeFisiKaydetKasa. The voucher is loaded first, and the method stops early for
 * posted, opening and Turu 85 vouchers. It then resolves the cash-side ledger account. Next it
 * picks an offset account by Turu: a bank account, a credit card's bank, a current account, a
 * personnel record, cheque or note settings, or the paired voucher of a transfer. It writes one
 * offset line and one cash line per row of a per-voucher query. Lookups use the shared erp context
 * and company settings, and outcomes are reported through HataYaz and LogYaz.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    /// <summary>
    /// Muhasebeleştirme (Document-to-accounting projection).
    /// </summary>
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Takes the ID of a KasaFisi row and returns nothing. Its result shows only in the ledger
        /// voucher MuhasebeFisiKaydetKasa stores and in the LogYaz or HataYaz messages. The Turu
        /// branches below are separate if statements, not an else chain, but Turu holds one value,
        /// so at most one of them runs. A Turu that gets past CashOpening and matches none of them,
        /// such as 5, 20 or 74, ends without a voucher or a message.
        /// </summary>
        private void KasaFisiMuhasebelestirDetay(int BelgeId)
        {
            // Any exception raised in the body ends up in the handler at the bottom, which turns
            // it into a HataYaz message keyed by BelgeId instead of passing it to the caller.
            try
            {
                // Loaded by primary ID with FirstOrDefault. This is the same entity whose
                // Muhasebelesti and MuhasebeFisId the transfer branch (Turu 91) sets in place.
                KasaFisi belgem = erp.KasaFisleri.Where(kasaislem => kasaislem.ID == BelgeId).FirstOrDefault();
                // Muhasebelesti is compared with true, so a false or a null flag both let the
                // voucher through. A voucher already flagged returns silently, with no log line,
                // and is not posted again by this method.
                if (belgem.Muhasebelesti == true)
                {
                    return;
                }
                // Vouchers that CashOpening accepts for this Turu are never posted. They produce
                // an error naming the voucher No and stop here, before any related record is
                // looked up.
                if (CashOpening(belgem.Turu))
                {
                    HataYaz(belgem.No + " Numaralı Kasa Devir / Açılış Kaydı Muhasebeleştirilemez!");
                    return;
                }
                // Turu 85, labelled Kur Farkı Fişi in the query below, is handed whole to
                // KasaKurFarkiMuhasebelestir together with the loaded entity. None of the offset
                // logic below applies to it.
                if (belgem.Turu == 85)
                {
                    KasaKurFarkiMuhasebelestir(belgem);
                    return;
                }
                // The related records are fetched up front with FirstOrDefault, and each may be
                // null. carim is read by Turu 1 and 2, and bankaHesabim by 70 and 71 and by the
                // 72/73 error text. personel is read by 80, kkart by 72 and 73, and kasam by the
                // code check and the cash account fallback.
                var carim = erp.Cariler.Where(cari => cari.CariId == belgem.CariId).FirstOrDefault();
                var bankaHesabim = erp.BankaHesaplari.Where(bank => bank.ID == belgem.BankaHesapId).FirstOrDefault();
                // Personnel is reached in two steps: from the movement row referenced by
                // PersonelFisDetayId to its PersonelId. personel stays null when no movement row
                // is found.
                var personelhareketi = erp.PersonelHareketleri.Where(pers => pers.ID == belgem.PersonelFisDetayId).FirstOrDefault();
                Personel personel = null;
                if (personelhareketi != null)
                {
                    personel = erp.Personel.Where(pers => pers.PersonelId == personelhareketi.PersonelId).FirstOrDefault();
                }
                var dovizt = erp.Dovizturleri.Where(dov => dov.DovizTuru == belgem.DovizTuru).FirstOrDefault();
                var kasam = erp.KasaKartlari.Where(kasa => kasa.ID == belgem.KasaId).FirstOrDefault();

                // Only the card's BankaHesapId is read later, to find the bank account whose cash
                // ledger code serves as the offset for Turu 72 and 73.
                var kkart = erp.KrediKartlari.Where(bank => bank.Id == belgem.KrediKartId).FirstOrDefault();

                // The cash card must carry a ledger code unless the voucher itself names a cash
                // ledger account through a positive MuhasebeHesapId. For example, an empty
                // MuhasebeKodu with MuhasebeHesapId 12 passes. An empty code with MuhasebeHesapId
                // null or 0 is reported and the method stops.
                if (kasam.MuhasebeKodu == null || kasam.MuhasebeKodu == "")
                {
                    if (!(belgem.MuhasebeHesapId != null && belgem.MuhasebeHesapId > 0))
                    {
                        // The message combines the cash card code, the voucher No and the text
                        // KasaFisi_Turu_SozelGetir returns for Turu.Value.
                        HataYaz(kasam.KasaKodu + " Kodlu Kasada  " + belgem.No + " Numaralı " +
                            KasaFisi_Turu_SozelGetir(belgem.Turu.Value) + " Kasa Fişinde Kasa Kartı Muhasebe Kodu Eksik.");
                        return;
                    }
                }

                // Builds a deferred query yielding flat rows for this voucher. It takes the
                // current company's KasaFisleri and left-joins Cariler (an empty Cari when none
                // matches), KasaKartlari and Dovizturleri (an empty Dovizturleri when none
                // matches). It pairs each row with Bolumler, keeps only departments with the
                // voucher's BolumKodu and SirketKodu, restricts to ID == BelgeId and orders by
                // Tarih. The Bolumler pairing acts as a filter, so if no department matches, there
                // are no rows and every branch below writes nothing and logs nothing.
                var kasaislemmuh = erp.KasaFisleri.Where(kasaislem => StringEqual(kasaislem.SirketKodu, company.SirketKodu, "SirketKodu"))
                            .SelectMany(kasaislem => erp.Cariler.Where(cari => cari.CariId == kasaislem.CariId).DefaultIfEmpty(new Cari()),
                            (kasaislem, cari) => new { kasaislem, cari })
                            .SelectMany(a => erp.KasaKartlari.Where(cari => cari.ID == a.kasaislem.KasaId).DefaultIfEmpty(),
                            (a, kasa) => new { a, kasa })
                            .SelectMany(a => erp.Dovizturleri.Where(doviz => doviz.DovizTuru == a.a.kasaislem.DovizTuru).DefaultIfEmpty<Dovizturleri>(new Dovizturleri()),
                            (a, doviz) => new { a, doviz })
                            .SelectMany(a => erp.Bolumler.DefaultIfEmpty(),
                            (a, bol) => new { a, bol })
                            .Where(a => a.bol.BolumKodu == a.a.a.a.kasaislem.BolumKodu
                            && StringEqual(a.bol.SirketKodu, a.a.a.a.kasaislem.SirketKodu, "SirketKodu")
                            && a.a.a.a.kasaislem.ID == BelgeId)
                            .OrderBy(a => a.a.a.a.kasaislem.Tarih)
                            .Select(
                            a => new
                            {
                                a.a.a.a.kasaislem.Aciklama,
                                a.a.a.a.kasaislem.ID,
                                a.a.a.a.kasaislem.BelgeNo,

                                a.a.a.a.kasaislem.Alacak,
                                a.a.a.a.kasaislem.BankaHesapId,
                                a.a.a.a.kasaislem.BolumKodu,
                                a.a.a.a.kasaislem.Borc,
                                a.a.a.a.kasaislem.CekSenId,
                                a.a.a.a.kasaislem.DovizToplami,
                                a.a.a.a.kasaislem.KasaFisId,
                                a.a.a.a.kasaislem.KasaId,
                                a.a.a.a.kasaislem.CariId,
                                a.a.a.a.kasaislem.EkAciklama,
                                a.a.a.a.kasaislem.Toplam,


                                a.a.a.kasa.MuhasebeKodu,
                                a.bol.Adi,
                                cariKodu = a.a.a.a.cari == null ? "" : a.a.a.a.cari.Kodu,
                                cariAdi = a.a.a.a.cari == null ? "" : a.a.a.a.cari.Adi,
                                a.a.a.a.kasaislem.Durumu,
                                MerkezBankasıKodu = a.a.doviz == null ? "" : a.a.doviz.MerkezBankasıKodu,
                                a.a.a.a.kasaislem.No,
                                a.a.a.a.kasaislem.Ozelkod,
                                a.a.a.a.kasaislem.Tarih,
                                a.a.a.a.kasaislem.Turu,
                                a.a.a.a.kasaislem.SirketKodu,
                                a.a.a.a.kasaislem.GizliBelge,
                                a.a.a.a.kasaislem.Muhasebelesti,
                                a.a.a.a.kasaislem.DovizTuru,
                                a.a.a.a.kasaislem.ProjeId,
                                durumu = a.a.a.a.kasaislem.Durumu == 0 ? "Geçerli" : a.a.a.a.kasaislem.Durumu == 1 ? "İptal Edildi" : "",
                                evrkTurASozel = a.a.a.a.kasaislem.Turu == 1 ? "Nakit Cari Tahsilat" :
                                a.a.a.a.kasaislem.Turu == 2 ? "Nakit Cari Ödeme" :
                                a.a.a.a.kasaislem.Turu == 5 ? "Muhtelif Giriş" :
                                a.a.a.a.kasaislem.Turu == 20 ? "Perakende Tahsilat Girişi" :
                                a.a.a.a.kasaislem.Turu == 30 ? "Çek Tahsilatı" :
                                a.a.a.a.kasaislem.Turu == 31 ? "Çek Ödeme" :
                                a.a.a.a.kasaislem.Turu == 32 ? "Senet Tahsilatı" :
                                a.a.a.a.kasaislem.Turu == 34 ? "Parçalı Senet Tahsilatı" :
                                a.a.a.a.kasaislem.Turu == 35 ? "Senet Ödeme" :
                                a.a.a.a.kasaislem.Turu == 70 ? "Banka Hesabtan Çekme" :
                                a.a.a.a.kasaislem.Turu == 71 ? "Banka Hesaba Yatırma" :
                                a.a.a.a.kasaislem.Turu == 72 ? "Kredi Kartı Borç Ödemesi" :
                                a.a.a.a.kasaislem.Turu == 73 ? "Kredi Kartından Nakit Avans" :
                                a.a.a.a.kasaislem.Turu == 74 ? "Kredi Girişi" :
                                a.a.a.a.kasaislem.Turu == 80 ? "Muhtelif Fiş" :
                                a.a.a.a.kasaislem.Turu == 85 ? "Kur Farkı Fişi" :
                                a.a.a.a.kasaislem.Turu == 90 ? "Kasa Devir Girişi" :
                                a.a.a.a.kasaislem.Turu == 91 ? "Virman Fişi" : "",

                                a.a.a.a.kasaislem.EklemeZamani,
                                a.a.a.a.kasaislem.EkleyenKullaniciAdiSoyadi,
                                a.a.a.a.kasaislem.DuzeltenKullaniciAdiSoyadi,
                                a.a.a.a.kasaislem.DuzeltmeZamani
                            });


                // kasa muhasebelesme
                var muhasebeHesapKasa = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                // The cash-side account is looked up first by the voucher's MuhasebeHesapId within
                // the company. Only when that fails is the cash card's MuhasebeKodu tried, which
                // is why the earlier check accepts either one.
                if (muhasebeHesapKasa == null)
                {
                    // id ile bulunamadı şimdi kasa kodu ile arayalım                 
                    muhasebeHesapKasa = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, kasam.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                }
                // Without a cash account no line can be written, so the voucher is reported by No
                // and the method stops before any Turu branch runs.
                if (muhasebeHesapKasa == null)
                {
                    HataYaz(belgem.No + " Numaralı Kasa Fişinde Kasa Muhasebe Hesabı Bulunamadı.");
                    return;
                }
                //nakit giriş çıkış 
                if (belgem.Turu == 70 || belgem.Turu == 71)
                {
                    // Turu 70 and 71 are labelled bank withdrawal and bank deposit in the query.
                    // They use the voucher's bank account: its MuhasebeKoduNakit becomes the
                    // offset code, and its name and code the voucher description.
                    var muhKodu = bankaHesabim.MuhasebeKoduNakit;
                    var aciklama = bankaHesabim.HesapAdi + "," + bankaHesabim.HesapKodu;
                    // The offset code is resolved to a ledger account of the same company. If none
                    // exists, each row gets the missing-code error instead of a voucher.
                    var karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, muhKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The list is created once for the branch, outside the loop. If the query
                    // returns more than one row, each later save call also receives the lines
                    // added for earlier rows.
                    List<MuhasebeFisDetayi> kyfisdetaylar = new List<MuhasebeFisDetayi>();
                    // Enumerating kasaislemmuh runs the deferred query built above. Each returned
                    // row produces one offset line, one cash line and one MuhasebeFisiKaydetKasa
                    // call.
                    foreach (var kasaislemmuhselected in kasaislemmuh)
                    {
                        MuhasebeFisDetayi kyfisdetaybir = new MuhasebeFisDetayi();
                        if (karsiMuhasebeHesabi != null)
                        {
                            // For a withdrawal (70) with Toplam 1,000, the bank line is credited
                            // 1,000 here and the cash line below is debited 1,000. A deposit (71)
                            // swaps the two sides. Both lines carry the same amount.
                            if (belgem.Turu == 70)
                            {
                                kyfisdetaybir.Borc = 0;
                                kyfisdetaybir.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            else if (belgem.Turu == 71)
                            {
                                kyfisdetaybir.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybir.Alacak = 0;
                            }
                            // HesapId and KarsiHesapId are set crosswise. This line posts to the
                            // offset account with the cash account as its counter account, and the
                            // second line mirrors that.
                            kyfisdetaybir.HesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybir.KarsiHesapId = muhasebeHesapKasa.Id;
                            // Each optional field is copied inside its own empty catch. A failure,
                            // such as reading ProjeId.Value when ProjeId is null, leaves only that
                            // field at its default, and the line is still added. DovizKuru is
                            // derived as Toplam / DovizToplami: for example, Toplam 3,500 with
                            // DovizToplami 100 gives a rate of 35.
                            try { kyfisdetaybir.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybir.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybir.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybir.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybir);

                            // The cash line repeats the amount on the opposite side, with the
                            // accounts swapped, and takes the same project and currency fields.
                            MuhasebeFisDetayi kyfisdetaybird = new MuhasebeFisDetayi();
                            if (belgem.Turu == 70)
                            {
                                kyfisdetaybird.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybird.Alacak = 0;
                            }
                            else if (belgem.Turu == 71)
                            {
                                kyfisdetaybird.Borc = 0;
                                kyfisdetaybird.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            kyfisdetaybird.HesapId = muhasebeHesapKasa.Id;
                            kyfisdetaybird.KarsiHesapId = karsiMuhasebeHesabi.Id;
                            try { kyfisdetaybird.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybird.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybird.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybird.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybird);

                            // The save receives the voucher date and ID, the description " Kasa
                            // Fişi ," plus the bank text, and the GizliBelge flag. Its boolean
                            // result only chooses between LogYaz and HataYaz, and the loop
                            // continues either way.
                            if (MuhasebeFisiKaydetKasa(belgem.Tarih.Value, belgem.ID, " Kasa Fişi ," + aciklama, kyfisdetaylar, belgem.GizliBelge))
                            {
                                LogYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilidi.");
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilemedi!!!!.");
                            }
                        }
                        else
                        {
                            // Logged once per row when the bank's MuhasebeKoduNakit has no ledger
                            // account in the company. The message names the bank account by
                            // HesapAdi.
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var " +
                                " Banka  Hesabı. Banka :" + bankaHesabim.HesapAdi);
                        }
                    }
                }
                //pakar yatırma çekme
                if (belgem.Turu == 72 || belgem.Turu == 73)
                {
                    // Turu 72 and 73 are labelled credit card debt payment and cash advance. They
                    // take the offset account from the bank account linked to the credit card
                    // through kkart.BankaHesapId, again via its MuhasebeKoduNakit, and describe
                    // the voucher with that bank's name and code.
                    var bank = erp.BankaHesaplari.Where(b => b.ID == kkart.BankaHesapId).FirstOrDefault();
                    var muhKodu = bank.MuhasebeKoduNakit;
                    var aciklama = bank.HesapAdi + "," + bank.HesapKodu;
                    var karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, muhKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    List<MuhasebeFisDetayi> kyfisdetaylar = new List<MuhasebeFisDetayi>();
                    foreach (var kasaislemmuhselected in kasaislemmuh)
                    {
                        MuhasebeFisDetayi kyfisdetaybir = new MuhasebeFisDetayi();
                        if (karsiMuhasebeHesabi != null)
                        {
                            // A cash advance (73) credits the bank side and debits cash. A card
                            // payment (72) debits the bank side and credits cash. With Toplam 250
                            // on a 72 voucher, the bank line gets Borc 250 and the cash line
                            // Alacak 250.
                            if (belgem.Turu == 73)
                            {
                                kyfisdetaybir.Borc = 0;
                                kyfisdetaybir.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            else if (belgem.Turu == 72)
                            {
                                kyfisdetaybir.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybir.Alacak = 0;
                            }
                            kyfisdetaybir.HesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybir.KarsiHesapId = muhasebeHesapKasa.Id;
                            try { kyfisdetaybir.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybir.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybir.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybir.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybir);

                            MuhasebeFisDetayi kyfisdetaybird = new MuhasebeFisDetayi();
                            if (belgem.Turu == 73)
                            {
                                kyfisdetaybird.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybird.Alacak = 0;
                            }
                            else if (belgem.Turu == 72)
                            {
                                kyfisdetaybird.Borc = 0;
                                kyfisdetaybird.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            kyfisdetaybird.HesapId = muhasebeHesapKasa.Id;
                            kyfisdetaybird.KarsiHesapId = karsiMuhasebeHesabi.Id;
                            try { kyfisdetaybird.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybird.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybird.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybird.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybird);

                            // As in the bank branch, there is one save per row, with the linked
                            // bank's name and code in the description.
                            if (MuhasebeFisiKaydetKasa(belgem.Tarih.Value, belgem.ID, " Kasa Fişi ," + aciklama, kyfisdetaylar, belgem.GizliBelge))
                            {
                                LogYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilidi.");
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilemedi!!!!.");
                            }
                        }
                        else
                        {
                            // Logged once per row when the linked bank's MuhasebeKoduNakit has no
                            // ledger account in the company.
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var " +
                                " Banka  Hesabı. Banka :" + bankaHesabim.HesapAdi);
                        }
                    }

                }
                // Turu 1 and 2 are labelled cash collection from and cash payment to a current
                // account. They post against carim, and the description defaults to EkAciklama, or
                // an empty string when it is null.
                if (belgem.Turu == 1 || belgem.Turu == 2)
                {
                    string muhKodu = "";
                    var aciklama = belgem.EkAciklama == null ? "" : belgem.EkAciklama;
                    // When a current account was found, its MuhasebeKodu becomes the fallback code
                    // and the description becomes its name, its code and EkAciklama. Otherwise
                    // muhKodu stays empty.
                    if (carim != null)
                    {
                        muhKodu = carim.MuhasebeKodu;
                        aciklama = carim.Adi + "," + carim.Kodu + ", " + belgem.EkAciklama;
                    }
                    // An explicit MuhasebeHesapId2 on the voucher, looked up by ID within the
                    // company, takes precedence over the current account's code.
                    var karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                    if (karsiMuhasebeHesabi == null && !string.IsNullOrEmpty(muhKodu)) // karsiMuhasebeHesabi boş ise bir alttan devam etmek için , karsi muhesabhesabi kodu boş ise hata verir
                    {
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, muhKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }

                    List<MuhasebeFisDetayi> kyfisdetaylar = new List<MuhasebeFisDetayi>();
                    foreach (var kasaislemmuhselected in kasaislemmuh)
                    {
                        MuhasebeFisDetayi kyfisdetaybir = new MuhasebeFisDetayi();
                        if (karsiMuhasebeHesabi != null)
                        {
                            // A collection (1) credits the current account and debits cash; a
                            // payment (2) does the reverse. For Toplam 400 on a Turu 1 voucher,
                            // the current account line gets Alacak 400 and the cash line Borc 400.
                            if (belgem.Turu == 1)
                            {
                                kyfisdetaybir.Borc = 0;
                                kyfisdetaybir.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            if (belgem.Turu == 2)
                            {
                                kyfisdetaybir.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybir.Alacak = 0;
                            }

                            kyfisdetaybir.HesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybir.KarsiHesapId = muhasebeHesapKasa.Id;
                            try { kyfisdetaybir.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybir.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybir.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybir.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            // This branch is the only one that sets Aciklama on the individual
                            // lines, copying EkAciklama, or an empty string, onto both.
                            kyfisdetaybir.Aciklama = belgem.EkAciklama == null ? "" : belgem.EkAciklama;
                            kyfisdetaylar.Add(kyfisdetaybir);
                            MuhasebeFisDetayi kyfisdetaybird = new MuhasebeFisDetayi();
                            if (belgem.Turu == 1)
                            {
                                kyfisdetaybird.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybird.Alacak = 0;
                            }
                            if (belgem.Turu == 2)
                            {
                                kyfisdetaybird.Borc = 0;
                                kyfisdetaybird.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            kyfisdetaybird.HesapId = muhasebeHesapKasa.Id;
                            kyfisdetaybird.KarsiHesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybird.Aciklama = belgem.EkAciklama == null ? "" : belgem.EkAciklama;
                            try { kyfisdetaybird.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybird.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybird.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybird.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybird);
                            if (MuhasebeFisiKaydetKasa(belgem.Tarih.Value, belgem.ID, " Kasa Fişi ," + aciklama, kyfisdetaylar, belgem.GizliBelge))
                            {
                                LogYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilidi.");
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilemedi!!!!.");
                            }
                        }
                        else
                        {
                            // The error names the current account when carim was found and leaves
                            // the name empty otherwise.
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var " +
                                " Cari  Hesabı. Cari :" + (carim != null ? carim.Adi : ""));
                        }
                    }
                }
                // Turu 80, the miscellaneous voucher, gets its offset account from a direct ledger
                // account in IslemFisiMuhasebeHesapId or from the personnel record behind
                // PersonelFisDetayId. islemfisidi starts true and is cleared when a direct account
                // is given. islemcarisi is set when a personnel movement is given.
                if (belgem.Turu == 80)
                {
                    string muhKodu = "";
                    string aciklama = "";
                    bool islemcarisi = false;
                    bool islemfisidi = true;
                    MuhasebeHesapPlani karsiMuhasebeHesabi = null;
                    if (belgem.IslemFisiMuhasebeHesapId != null && belgem.IslemFisiMuhasebeHesapId > 0)
                    {
                        islemfisidi = false;
                        // The direct account is found by ID. aciklama stays empty on this path, so
                        // the saved description ends right after " Kasa Fişi ,".
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.IslemFisiMuhasebeHesapId).FirstOrDefault();
                        aciklama = "";
                    }
                    // A personnel movement replaces any direct account chosen above. It uses
                    // personel's MuhasebeKodu within the company, and personel's code and name as
                    // the description. personel is the record loaded at the top of the method.
                    if (belgem.PersonelFisDetayId != null && belgem.PersonelFisDetayId > 0)
                    {
                        islemcarisi = true;
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, personel.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        aciklama = personel.Kodu + " " + personel.Adi;
                    }
                    // islemfisidi is cleared whenever a direct account is given, so this block
                    // runs only when the account came from the personnel lookup. It re-resolves
                    // that account's code and sets the description to İşlem Fişi.
                    if (islemfisidi && karsiMuhasebeHesabi != null)
                    {
                        muhKodu = karsiMuhasebeHesabi.Kod;
                        aciklama = "İşlem Fişi";
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, muhKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                    }
                    // Net effect of the two blocks: with a personnel movement, the account is the
                    // one for personel.MuhasebeKodu and the description ends as Personel Fişi.
                    // With only a direct account, both blocks are skipped and the account found by
                    // ID is used as is.
                    if (islemcarisi && karsiMuhasebeHesabi != null)
                    {
                        muhKodu = personel.MuhasebeKodu;
                        aciklama = "Personel Fişi";
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, muhKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    List<MuhasebeFisDetayi> kyfisdetaylar = new List<MuhasebeFisDetayi>();
                    foreach (var kasaislemmuhselected in kasaislemmuh)
                    {
                        MuhasebeFisDetayi kyfisdetaybir = new MuhasebeFisDetayi();
                        if (karsiMuhasebeHesabi != null)
                        {
                            // Sides follow the voucher's own Borc amount, not Turu. When
                            // belgem.Borc is positive, the offset is credited and cash debited;
                            // otherwise the offset is debited and cash credited. With Borc 150 and
                            // Toplam 150, the offset line gets Alacak 150 and the cash line Borc
                            // 150.
                            if (belgem.Borc > 0)
                            {
                                kyfisdetaybir.Borc = 0;
                                kyfisdetaybir.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            else
                            {
                                kyfisdetaybir.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybir.Alacak = 0;
                            }
                            kyfisdetaybir.HesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybir.KarsiHesapId = muhasebeHesapKasa.Id;
                            try { kyfisdetaybir.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybir.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybir.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybir.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybir);
                        }
                        else
                        {
                            // In this branch and in Turu 91, only the offset line sits inside the
                            // null check. The cash line and the save below run for every row.
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var");
                        }
                        MuhasebeFisDetayi kyfisdetaybird = new MuhasebeFisDetayi();
                        if (belgem.Borc > 0)
                        {
                            kyfisdetaybird.Borc = kasaislemmuhselected.Toplam.Value;
                            kyfisdetaybird.Alacak = 0;
                        }
                        else
                        {
                            kyfisdetaybird.Borc = 0;
                            kyfisdetaybird.Alacak = kasaislemmuhselected.Toplam.Value;
                        }
                        kyfisdetaybird.HesapId = muhasebeHesapKasa.Id;
                        kyfisdetaybird.KarsiHesapId = karsiMuhasebeHesabi.Id;
                        try { kyfisdetaybird.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                        try { kyfisdetaybird.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                        try { kyfisdetaybird.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                        try { kyfisdetaybird.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                        kyfisdetaylar.Add(kyfisdetaybird);

                        if (MuhasebeFisiKaydetKasa(belgem.Tarih.Value, belgem.ID, " Kasa Fişi ," + aciklama, kyfisdetaylar, belgem.GizliBelge))
                        {
                            LogYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilidi.");
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilemedi!!!!.");
                        }
                    }
                }
                // Turu 30 and 31 are labelled cheque collection and cheque payment. They start
                // from the company's cheque account codes and load the cheque named by CekSenId
                // when there is one.
                if (belgem.Turu == 30 || belgem.Turu == 31)
                {
                    // The default offset code comes from the company settings in company: the
                    // received-cheques account for type 30 and the issued-cheques account for type
                    // 31.
                    string muhKodu = company.AlinanCeklerMuhasebeHesabi;
                    string aciklama = " Çek Tahsilatı";
                    Cekler cek = null;
                    // The cheque is loaded only for a positive CekSenId. Otherwise cek stays null
                    // and every cheque-specific step below is skipped.
                    if (belgem.CekSenId != null && belgem.CekSenId > 0)
                    {
                        cek = erp.Cekler.Where(c => c.Id == belgem.CekSenId).FirstOrDefault();
                    }
                    if (belgem.Turu == 31)
                    {
                        aciklama = " Çek Ödemesi";
                        muhKodu = company.VerilenCeklerMuhasebeHesabi;
                        if (cek != null)
                        {
                            // For a payment with a cheque, the code is replaced twice. The first
                            // replacement is the account OzelBaglantiKoduGetirCekSenet returns for
                            // the voucher date, the cheque's currency (1 when null) and project (0
                            // when null). The second is the cheque bank's MuhasebeKoduKesilenCek
                            // when that is not empty. The last one set wins, so the bank code
                            // takes precedence.
                            var baglantiHesabi = OzelBaglantiKoduGetirCekSenet(3, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                            if (baglantiHesabi != null)
                            {
                                muhKodu = baglantiHesabi.Kod;
                            }
                            if (cek.BankaId > 0)
                            {
                                var cekBankasi = erp.BankaHesaplari.Where(b => b.ID == cek.BankaId).FirstOrDefault();
                                if (cekBankasi != null && !string.IsNullOrEmpty(cekBankasi.MuhasebeKoduKesilenCek))
                                {
                                    muhKodu = cekBankasi.MuhasebeKoduKesilenCek;
                                }
                            }
                        }
                    }
                    // Whatever muhKodu ends up as, an explicit MuhasebeHesapId2 on the voucher is
                    // tried first and is used if it exists in the company.
                    var karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (karsiMuhasebeHesabi == null && belgem.Turu == 30 && cek != null)
                    {
                        // For a collection with a cheque, the account
                        // OzelBaglantiKoduGetirCekSenet returns is used directly as the offset
                        // account, before the code fallback below.
                        karsiMuhasebeHesabi = OzelBaglantiKoduGetirCekSenet(1, belgem.Tarih.Value, cek.DovizTuru ?? 1, cek.ProjeId ?? 0);
                    }
                    if (karsiMuhasebeHesabi == null)
                    {
                        // Last fallback for both types: the code chosen above, looked up by code
                        // within the company.
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, muhKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    List<MuhasebeFisDetayi> kyfisdetaylar = new List<MuhasebeFisDetayi>();
                    foreach (var kasaislemmuhselected in kasaislemmuh)
                    {
                        MuhasebeFisDetayi kyfisdetaybir = new MuhasebeFisDetayi();
                        if (karsiMuhasebeHesabi != null)
                        {
                            // The offset line's side follows Turu: a collection credits the cheque
                            // account and a payment debits it. The cash line below follows
                            // belgem.Borc instead. A Turu 30 voucher with Borc 600 and Toplam 600
                            // gives offset Alacak 600 and cash Borc 600.
                            if (belgem.Turu == 30)
                            {
                                kyfisdetaybir.Borc = 0;
                                kyfisdetaybir.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            else
                            {
                                kyfisdetaybir.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybir.Alacak = 0;
                            }
                            kyfisdetaybir.HesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybir.KarsiHesapId = muhasebeHesapKasa.Id;
                            try { kyfisdetaybir.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybir.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybir.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybir.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybir);

                            MuhasebeFisDetayi kyfisdetaybird = new MuhasebeFisDetayi();
                            if (belgem.Borc > 0)
                            {
                                kyfisdetaybird.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybird.Alacak = 0;
                            }
                            else
                            {
                                kyfisdetaybird.Borc = 0;
                                kyfisdetaybird.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            kyfisdetaybird.HesapId = muhasebeHesapKasa.Id;
                            kyfisdetaybird.KarsiHesapId = karsiMuhasebeHesabi.Id;
                            try { kyfisdetaybird.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybird.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybird.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybird.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybird);

                            if (MuhasebeFisiKaydetKasa(belgem.Tarih.Value, belgem.ID, " Kasa Fişi ," + aciklama, kyfisdetaylar, belgem.GizliBelge))
                            {
                                LogYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilidi.");
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilemedi!!!!.");
                            }
                        }
                        else
                        {
                            // Logged per row when neither MuhasebeHesapId2, the cheque link nor
                            // the code above resolves to an account.
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var " +
                                " Çek  Hesabı. Çek Hesabı Boş");
                        }
                    }
                }
                // Turu 32, 34 and 35 are labelled note collection, partial note collection and
                // note payment. Their offset is MuhasebeHesapId2 first, then the company's
                // received-notes code, or the issued-notes code for 35. There is no per-note
                // lookup.
                if (belgem.Turu == 32 || belgem.Turu == 34 || belgem.Turu == 35)
                {
                    string muhKodu = company.AlinanSenetlerMuhasebeHesabi;
                    string aciklama = " Senet Tahsilatı";
                    if (belgem.Turu == 35)
                    {
                        aciklama = " Senet Ödemesi";
                        muhKodu = company.VerilenSenetlerMuhasebeHesabi;
                    }
                    var karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (karsiMuhasebeHesabi == null)
                    {
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, muhKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    List<MuhasebeFisDetayi> kyfisdetaylar = new List<MuhasebeFisDetayi>();
                    foreach (var kasaislemmuhselected in kasaislemmuh)
                    {
                        MuhasebeFisDetayi kyfisdetaybir = new MuhasebeFisDetayi();
                        if (karsiMuhasebeHesabi != null)
                        {
                            // Only a payment (35) debits the note account; 32 and 34 both credit
                            // it. The cash side again follows belgem.Borc, so Turu 32 with Borc
                            // 900 and Toplam 900 yields note Alacak 900 and cash Borc 900.
                            if (belgem.Turu == 35)
                            {
                                kyfisdetaybir.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybir.Alacak = 0;
                            }
                            else
                            {
                                kyfisdetaybir.Borc = 0;
                                kyfisdetaybir.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            kyfisdetaybir.HesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybir.KarsiHesapId = muhasebeHesapKasa.Id;
                            try { kyfisdetaybir.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybir.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybir.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybir.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybir);

                            MuhasebeFisDetayi kyfisdetaybird = new MuhasebeFisDetayi();
                            if (belgem.Borc > 0)
                            {
                                kyfisdetaybird.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybird.Alacak = 0;
                            }
                            else
                            {
                                kyfisdetaybird.Borc = 0;
                                kyfisdetaybird.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            kyfisdetaybird.HesapId = muhasebeHesapKasa.Id;
                            kyfisdetaybird.KarsiHesapId = karsiMuhasebeHesabi.Id;
                            try { kyfisdetaybird.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            try { kyfisdetaybird.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                            try { kyfisdetaybird.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                            try { kyfisdetaybird.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybird);

                            if (MuhasebeFisiKaydetKasa(belgem.Tarih.Value, belgem.ID, " Kasa Fişi ," + aciklama, kyfisdetaylar, belgem.GizliBelge))
                            {
                                LogYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilidi.");
                            }
                            else
                            {
                                HataYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilemedi!!!!.");
                            }
                        }
                        else
                        {
                            // Logged per row when neither MuhasebeHesapId2 nor the company's note
                            // code resolves to an account.
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var " +
                                " Senet  Hesabı. Senet Hesabı Boş");
                        }
                    }
                }
                // Turu 91, labelled transfer voucher, pairs this voucher with the cash voucher
                // referenced by KasaFisId. It uses that voucher's cash card ledger account as the
                // offset.
                if (belgem.Turu == 91)
                {
                    string aciklama = "";
                    var KarsiFis = erp.KasaFisleri.Where(k => k.ID == belgem.KasaFisId).FirstOrDefault();
                    // If the paired voucher is already posted, this one is flagged as posted with
                    // the same MuhasebeFisId and no new voucher is written. Both sides of the
                    // transfer then share one ledger voucher.
                    if (KarsiFis.Muhasebelesti == true)
                    {
                        belgem.Muhasebelesti = true;
                        belgem.MuhasebeFisId = KarsiFis.MuhasebeFisId;
                        return;
                    }
                    MuhasebeHesapPlani karsiMuhasebeHesabi = null;
                    if (KarsiFis != null)
                    {
                        aciklama = "Kasa Virman Fişi";
                        var kasamkarsi = erp.KasaKartlari.Where(kasa => kasa.ID == KarsiFis.KasaId).FirstOrDefault();
                        // The counter account is resolved from the other cash card's MuhasebeKodu
                        // within the company. If no account is found, the method stops with a
                        // message naming that card's KasaKodu.
                        karsiMuhasebeHesabi = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, kasamkarsi.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                        if (karsiMuhasebeHesabi == null)
                        {
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var . Karşı Kasa : " + kasamkarsi.KasaKodu);
                            return;
                        }
                    }
                    List<MuhasebeFisDetayi> kyfisdetaylar = new List<MuhasebeFisDetayi>();
                    foreach (var kasaislemmuhselected in kasaislemmuh)
                    {
                        MuhasebeFisDetayi kyfisdetaybir = new MuhasebeFisDetayi();
                        if (karsiMuhasebeHesabi != null)
                        {
                            // Sides follow belgem.Borc. With Borc 2,000 and Toplam 2,000, the
                            // other cash account gets Alacak 2,000 and this cash account Borc
                            // 2,000.
                            if (belgem.Borc > 0)
                            {
                                kyfisdetaybir.Borc = 0;
                                kyfisdetaybir.Alacak = kasaislemmuhselected.Toplam.Value;
                            }
                            else
                            {
                                kyfisdetaybir.Borc = kasaislemmuhselected.Toplam.Value;
                                kyfisdetaybir.Alacak = 0;
                            }
                            kyfisdetaybir.HesapId = karsiMuhasebeHesabi.Id;
                            kyfisdetaybir.KarsiHesapId = muhasebeHesapKasa.Id;
                            try { kyfisdetaybir.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                            // Here the offset line takes its currency type, rate and foreign
                            // amount from the paired voucher, reading KarsiFis.DovizKuru as
                            // stored. The cash line below still derives its rate from this row's
                            // Toplam / DovizToplami.
                            try { kyfisdetaybir.DovizTuru = KarsiFis.DovizTuru; } catch { }
                            try { kyfisdetaybir.DovizKuru = KarsiFis.DovizKuru; } catch { }
                            try { kyfisdetaybir.DovizTutari = KarsiFis.DovizToplami; } catch { }
                            kyfisdetaylar.Add(kyfisdetaybir);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Kasa Fişinde Muhasebe Kodu Eksik Satırları Var");
                        }
                        MuhasebeFisDetayi kyfisdetaybird = new MuhasebeFisDetayi();
                        if (belgem.Borc > 0)
                        {
                            kyfisdetaybird.Borc = kasaislemmuhselected.Toplam.Value;
                            kyfisdetaybird.Alacak = 0;
                        }
                        else
                        {
                            kyfisdetaybird.Borc = 0;
                            kyfisdetaybird.Alacak = kasaislemmuhselected.Toplam.Value;
                        }
                        kyfisdetaybird.HesapId = muhasebeHesapKasa.Id;
                        kyfisdetaybird.KarsiHesapId = karsiMuhasebeHesabi.Id;
                        try { kyfisdetaybird.ProjeKoduId = kasaislemmuhselected.ProjeId.Value; } catch { }
                        try { kyfisdetaybird.DovizTuru = kasaislemmuhselected.DovizTuru; } catch { }
                        try { kyfisdetaybird.DovizKuru = kasaislemmuhselected.Toplam / kasaislemmuhselected.DovizToplami; } catch { }
                        try { kyfisdetaybird.DovizTutari = kasaislemmuhselected.DovizToplami; } catch { }
                        kyfisdetaylar.Add(kyfisdetaybird);

                        // When the paired voucher was found, the saved description is " Kasa Fişi
                        // ,Kasa Virman Fişi".
                        if (MuhasebeFisiKaydetKasa(belgem.Tarih.Value, belgem.ID, " Kasa Fişi ," + aciklama, kyfisdetaylar, belgem.GizliBelge))
                        {
                            LogYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilidi.");
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı Kasa Fişi Muhasebeleştirilemedi!!!!.");
                        }
                    }
                }
            }
            catch (Exception x)
            {
               // The message uses BelgeId, which is known even when the exception came before
               // belgem was loaded. It appends the exception's Message, and the exception goes no
               // further.
               HataYaz(BelgeId.ToString() + " Id li Kasa Fişi Muhasebeleştirilemedi!!!!.Hata " + x.Message);
            }

        }
    }
}
