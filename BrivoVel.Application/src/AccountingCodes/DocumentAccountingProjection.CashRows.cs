/*
 * Turns one cash document, found by its id, into a list of accounting rows, and returns an empty
 * list when the document is already marked as posted. It loads the header and resolves the related
 * records: current account, bank account, personnel, currency, cash card and credit card. It then
 * builds a deferred query that joins the document with its current account, cash card, currency
 * and department within the active company. It resolves the cash-side ledger account once. In the
 * one branch whose type codes match the header's Turu, it resolves a counter account and, for each
 * query row, adds a counter-account row followed by a cash row on the opposite side. A Turu
 * outside the handled codes yields an empty list.
 */
using Microsoft.VisualBasic.CompilerServices;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    // Belge verilerini okuyup muhasebe kayıtlarına çevirir.
    public sealed partial class DocumentAccountingProjection
    {
        // ========== (1) KASA BELGESİ ==========
        internal List<DocumentAccountingRow> Cash(int Gelenbelgeıd)
        {
            // Rows are appended in pairs by whichever type branch runs. The branches test disjoint
            // Turu values, so at most one of them adds rows, and this list is returned unchanged
            // at the end.
            List<DocumentAccountingRow> result = new List<DocumentAccountingRow>();

            // 1.1 Belge/başlık yükle
            KasaFisi belgem = erp.KasaFisleri
                .FirstOrDefault(kasaislem => kasaislem.ID == Gelenbelgeıd);

            // 1.2 Muhasebe durumu kontrol (zaten muhasebelenmişse dur)
            if (belgem.Muhasebelesti == true)
                return new List<DocumentAccountingRow>();

            // kalem, hesapKodu and hesapAdi are scratch slots reset to 0 and their initial text
            // before each row is built. Because of that, a row whose account lookup fails carries
            // zero and empty values, not those of the previous row. aciklamassy is not reassigned
            // in this method, so every row added here gets the same Aciklama.
            int kalem = 0; string hesapKodu = ""; string hesapAdi = ""; string aciklamassy = "";

            // 1.3 Tür metni
            KasaFisi_Turu_SozelGetir(belgem.Turu.Value);

            // 1.4 Ana referanslar
            Cari cariKart = erp.Cariler.FirstOrDefault(c => c.CariId == belgem.CariId);
            // The bank account is read only by the bank withdraw/deposit branch (Turu 70 and 71),
            // where its MuhasebeKoduNakit is the fallback counter-account code.
            BankaHesaplari banka = erp.BankaHesaplari.FirstOrDefault(b => b.ID == belgem.BankaHesapId);
            // Personnel is reached in two hops: the personnel movement named by
            // PersonelFisDetayId, then the Personel with that movement's PersonelId. perso stays
            // null when no movement matches, and the miscellaneous-voucher branch checks for that
            // before using it.
            PersonelHareketleri presohar = erp.PersonelHareketleri.FirstOrDefault(p => p.ID == belgem.PersonelFisDetayId);
            Personel perso = null;
            if (presohar is not null)
                perso = erp.Personel.FirstOrDefault(p => p.PersonelId == presohar.PersonelId);
            // The currency is looked up once from the header's DovizTuru, and its
            // MerkezBankasıKodu is copied into the DovizTuru of every row, so all rows of the
            // document share one currency code.
            Dovizturleri dovizTuru = erp.Dovizturleri.FirstOrDefault(d => d.DovizTuru == belgem.DovizTuru);
            // The cash card's MuhasebeKodu is the fallback code for the cash-side account when the
            // header's own account id finds nothing.
            KasaKarti kasam = erp.KasaKartlari.FirstOrDefault(k => k.ID == belgem.KasaId);
            // The credit card is read only in the Turu 72/73 branch, where its BankaHesapId leads
            // to the bank account whose cash accounting code is the fallback for the card side.
            KrediKartlari kasmgetir = erp.KrediKartlari.FirstOrDefault(k => k.Id == belgem.KrediKartId);

            // 1.5 Kaynak tablolar ile join + projeksiyon
            var fichePack =
                from kasaislem in erp.KasaFisleri
                where StringEqual(kasaislem.SirketKodu, company.SirketKodu, "SirketKodu")
                from cari in erp.Cariler.Where(cari => cari.CariId == kasaislem.CariId).DefaultIfEmpty(new Cari())
                from kasa in erp.KasaKartlari.Where(kasa => kasa.ID == kasaislem.KasaId).DefaultIfEmpty(new KasaKarti())
                from doviz in erp.Dovizturleri.Where(doviz => doviz.DovizTuru == kasaislem.DovizTuru).DefaultIfEmpty(new Dovizturleri())
                from bol in erp.Bolumler.DefaultIfEmpty(new Bolumler())
                where bol.BolumKodu == kasaislem.BolumKodu
                   && StringEqual(bol.SirketKodu, kasaislem.SirketKodu, "SirketKodu")
                   && kasaislem.ID == Gelenbelgeıd
                orderby kasaislem.Tarih ascending
                select new
                {
                    // Each DefaultIfEmpty above keeps the document when its current account, cash
                    // card or currency is missing, by substituting an empty object. The department
                    // source, however, is cross joined and then filtered on BolumKodu and company,
                    // so a document with no matching department gives no rows and the loops below
                    // add nothing. The loops read only ID, Toplam, DovizToplami and ProjeId from
                    // this projection.
                    Aciklama = kasaislem.Aciklama,
                    ID = kasaislem.ID,
                    BelgeNo = kasaislem.BelgeNo,
                    Alacak = kasaislem.Alacak,
                    BankaHesapId = kasaislem.BankaHesapId,
                    BolumKodu = kasaislem.BolumKodu,
                    Borc = kasaislem.Borc,
                    CekSenId = kasaislem.CekSenId,
                    DovizToplami = kasaislem.DovizToplami,
                    KasaFisId = kasaislem.KasaFisId,
                    KasaId = kasaislem.KasaId,
                    CariId = kasaislem.CariId,
                    EkAciklama = kasaislem.EkAciklama,
                    Toplam = kasaislem.Toplam,

                    // İlişkilerden gelen alanlar: TERNARY İÇİNDE "??" YOK
                    KasaMuhasebeKodu = kasa.MuhasebeKodu,
                    BolumAdi = bol.Adi,
                    CariKodu = cari == null ? "" : cari.Kodu,
                    CariAdi = cari == null ? "" : cari.Adi,

                    Durumu = kasaislem.Durumu,
                    DovizKodu = doviz == null ? "" : doviz.MerkezBankasıKodu,
                    No = kasaislem.No,
                    Ozelkod = kasaislem.Ozelkod,
                    Tarih = kasaislem.Tarih,
                    Turu = kasaislem.Turu,

                    SirketKodu = kasaislem.SirketKodu,
                    GizliBelge = kasaislem.GizliBelge,
                    Muhasebelesti = kasaislem.Muhasebelesti,
                    DovizTuru = kasaislem.DovizTuru,

                    ProjeId = kasaislem.ProjeId,
                    DurumuSozel = (kasaislem.Durumu == 0) ? "Geçerli" : ((kasaislem.Durumu == 1) ? "İptal Edildi" : ""),

                    TuruSozel = (kasaislem.Turu == 1) ? "Nakit Cari Tahsilat" :
                          (kasaislem.Turu == 2) ? "Nakit Cari Ödeme" :
                          (kasaislem.Turu == 5) ? "Muhtelif Giriş" :
                          (kasaislem.Turu == 20) ? "Perakende Tahsilat Girişi" :
                          (kasaislem.Turu == 30) ? "Çek Tahsilatı" :
                          (kasaislem.Turu == 31) ? "Çek Ödeme" :
                          (kasaislem.Turu == 32) ? "Senet Tahsilatı" :
                          (kasaislem.Turu == 34) ? "Parçalı Senet Tahsilatı" :
                          (kasaislem.Turu == 35) ? "Senet Ödeme" :
                          (kasaislem.Turu == 70) ? "Banka Hesabtan Çekme" :
                          (kasaislem.Turu == 71) ? "Banka Hesaba Yatırma" :
                          (kasaislem.Turu == 72) ? "Kredi Kartı Borç Ödemesi" :
                          (kasaislem.Turu == 73) ? "Kredi Kartından Nakit Avans" :
                          (kasaislem.Turu == 74) ? "Kredi Girişi" :
                          (kasaislem.Turu == 80) ? "Muhtelif Fiş" :
                          (kasaislem.Turu == 90) ? "Kasa Devir Girişi" :
                          (kasaislem.Turu == 91) ? "Virman Fişi" : "",
                    EklemeZamani = kasaislem.EklemeZamani,
                    EkleyenKullaniciAdiSoyadi = kasaislem.EkleyenKullaniciAdiSoyadi,
                    DuzeltenKullaniciAdiSoyadi = kasaislem.DuzeltenKullaniciAdiSoyadi,
                    DuzeltmeZamani = kasaislem.DuzeltmeZamani
                };

            // 1.6 Belge başlık hesabı (Kasa)
            MuhasebeHesapPlani hessioz = erp.MuhasebeHesapPlani
                    .FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId
                                         && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
            // The cash-side account is first taken from the header's MuhasebeHesapId within the
            // active company. Only when that finds nothing is it looked up by the cash card's
            // accounting code. This account, hessioz, is the cash side in every branch below.
            if (hessioz == null)
            {
                hessioz = erp.MuhasebeHesapPlani
               .FirstOrDefault(p => StringEqual(p.Kod, kasam.MuhasebeKodu, "Kod")
                            && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
            }

            // 1.7 Banka hesabından çekme / banka hesabına yatırma
            if (belgem.Turu == 70 || belgem.Turu == 71)
            {
                // For bank movements the fallback counter-account code is the bank account's cash
                // accounting code. It is used only when the header's MuhasebeHesapId2 finds no
                // account in the company.
                string kasaMuhasebeKodu = banka.MuhasebeKoduNakit;
                _ = banka.HesapAdi + "," + banka.HesapKodu;
                // Every branch resolves its counter account in the same order: the header's
                // MuhasebeHesapId2 within the company first, then a branch-specific accounting
                // code matched on Kod and company.
                MuhasebeHesapPlani hessioz2 = erp.MuhasebeHesapPlani
                                                .FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                if (hessioz2 == null)
                    hessioz2 = erp.MuhasebeHesapPlani.FirstOrDefault(p =>
                        StringEqual(p.Kod, kasaMuhasebeKodu, "Kod") &&
                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));

                // dovizToplami is declared outside the loop but reset to 0 at the start of each
                // row, so a row with no foreign amount never inherits the previous row's value.
                decimal dovizToplami = 0m;
                // fichePack is a deferred query, so each loop in this method runs it against erp
                // again. Each resulting row produces one counter-account line and one cash line.
                foreach (var satir in fichePack)
                {
                    // Amounts come from each query row's Toplam, and the side depends on the type.
                    // Example: a Turu 70 document with Toplam 1000 gives a bank row with Alacak
                    // 1000 and then a cash row with Borc 1000. Turu 71 swaps both sides, so each
                    // pair balances.
                    dovizToplami = 0m;
                    // When DovizToplami is null, reading Value throws InvalidOperationException,
                    // which is caught here, leaving the foreign-currency amount at 0.
                    try { dovizToplami = satir.DovizToplami.Value; } catch { }
                    kalem = 0; hesapKodu = ""; hesapAdi = "";
                    decimal alacak = 0m, borc = 0m;
                    if (belgem.Turu == 70)
                    {
                        borc = 0m;
                        alacak = satir.Toplam.Value;
                    }
                    else if (belgem.Turu == 71)
                    {
                        borc = satir.Toplam.Value;
                        alacak = 0m;
                    }
                    // If hessioz2 is null, reading Id throws and the catch leaves HesapId 0 with
                    // the initial code and name; the row is still added.
                    try
                    {
                        kalem = hessioz2.Id;
                        hesapKodu = hessioz2.Kod;
                        hesapAdi = hessioz2.Adi;
                    }
                    catch
                    {
                    }
                    // The counter row is tagged KalemTuru 4 with Tipi "Banka". Across this method
                    // KalemTuru 0 pairs with "Kasa", 1 with "Cari", 2 with "İşlem Fişi", 3 with
                    // "Senet" and 5 with "Çek". MasrafMerkeziId is always 0, and ProjeKoduId comes
                    // from the query row.
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizToplami,
                        HesapId = kalem,
                        Id = satir.ID,
                        KalemTuru = 4,
                        Tipi = "Banka",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = satir.ProjeId
                    });
                    // Scratch values are cleared again before the cash row so nothing from the
                    // bank row leaks into it; the cash side mirrors the bank side.
                    kalem = 0; hesapKodu = ""; hesapAdi = ""; borc = 0m; alacak = 0m;
                    if (belgem.Turu == 70)
                    {
                        borc = satir.Toplam.Value;
                        alacak = 0m;
                    }
                    else if (belgem.Turu == 71)
                    {
                        borc = 0m;
                        alacak = satir.Toplam.Value;
                    }
                    try
                    {
                        kalem = hessioz.Id;
                        hesapKodu = hessioz.Kod;
                        hesapAdi = hessioz.Adi;
                    }
                    catch
                    {
                    }
                    // The cash row reuses the Id, currency and foreign amount of the preceding
                    // bank row, so the two rows of a pair share the same Id.
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizToplami,
                        HesapId = kalem,
                        Id = satir.ID,
                        KalemTuru = 0,
                        Tipi = "Kasa",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = satir.ProjeId
                    });
                }
            }

            // 1.8 Kredi kartı borç ödemesi / kredi kartından nakit avans
            if (belgem.Turu == 72 || belgem.Turu == 73)
            {
                // The card's bank account is found through the credit card's BankaHesapId, and its
                // MuhasebeKoduNakit serves as the fallback code for the card-side account.
                BankaHesaplari kartBankasi = erp.BankaHesaplari.FirstOrDefault(b => b.ID == kasmgetir.BankaHesapId);
                string kartMuhasebeKodu = kartBankasi.MuhasebeKoduNakit;
                _ = kartBankasi.HesapAdi + "," + kartBankasi.HesapKodu;
                MuhasebeHesapPlani kartHesabi = erp.MuhasebeHesapPlani
                                                .FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                if (kartHesabi == null)
                    kartHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p =>
                        StringEqual(p.Kod, kartMuhasebeKodu, "Kod") &&
                        StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));

                foreach (var fs in fichePack)
                {
                    decimal dovizTutari = 0m;
                    try { dovizTutari = fs.DovizToplami.Value; } catch { }
                    kalem = 0; hesapKodu = ""; hesapAdi = "";
                    decimal alacak = 0m, borc = 0m;
                    // Example with Toplam 500: Turu 73 puts 500 in Alacak on the card row and 500
                    // in Borc on the cash row; Turu 72 reverses both.
                    if (belgem.Turu == 73)
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    else if (belgem.Turu == 72)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    try
                    {
                        kalem = kartHesabi.Id;
                        hesapKodu = kartHesabi.Kod;
                        hesapAdi = kartHesabi.Adi;
                    }
                    catch
                    {
                    }
                    // The card side is recorded with the same KalemTuru 4 and Tipi "Banka" as bank
                    // movements, so the two kinds are not told apart in the output rows.
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 4,
                        Tipi = "Banka",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                    kalem = 0; hesapKodu = ""; hesapAdi = ""; borc = 0m; alacak = 0m;
                    if (belgem.Turu == 73)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    else if (belgem.Turu == 72)
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    // The cash side again uses hessioz; a null hessioz leaves HesapId 0 through
                    // the catch, and the row is added anyway.
                    try
                    {
                        kalem = hessioz.Id;
                        hesapKodu = hessioz.Kod;
                        hesapAdi = hessioz.Adi;
                    }
                    catch
                    {
                    }
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 0,
                        Tipi = "Kasa",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                }
            }

            // 1.9 Nakit cari tahsilat / ödeme
            if (belgem.Turu == 1 || belgem.Turu == 2)
            {
                // Karşı hesap muhasebe kodunu (gerekirse) üret
                string karSiMuhasebekodu = "";
                // cariKart is null when the header's CariId matches no current account. The catch
                // then leaves the fallback code at its initial value, and the lookup below runs
                // with it.
                try
                {
                    karSiMuhasebekodu = cariKart.MuhasebeKodu;
                    _ = cariKart.Adi + "," + cariKart.Kodu;
                }
                catch
                { /* geç */ }

                // For cash collections and payments the fallback code is the current account's
                // MuhasebeKodu.
                MuhasebeHesapPlani detayhestopla = erp.MuhasebeHesapPlani
                    .FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                if (detayhestopla == null)
                    detayhestopla = erp.MuhasebeHesapPlani
                        .FirstOrDefault(p => StringEqual(p.Kod, karSiMuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                foreach (var fs in fichePack)
                {
                    decimal dovizTutari = 0m;
                    try { dovizTutari = fs.DovizToplami.Value; } catch { }
                    kalem = 0; hesapKodu = ""; hesapAdi = "";
                    decimal alacak = 0m, borc = 0m;
                    // Example with Toplam 200: Turu 1 gives the current-account row Alacak 200 and
                    // the cash row Borc 200; Turu 2 swaps them.
                    if (belgem.Turu == 1)
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    else if (belgem.Turu == 2)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    try
                    {
                        kalem = detayhestopla.Id;
                        hesapKodu = detayhestopla.Kod;
                        hesapAdi = detayhestopla.Adi;
                    }
                    catch
                    {
                    }
                    // The counter side here is tagged KalemTuru 1 with Tipi "Cari".
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 1,
                        Tipi = "Cari",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });

                    kalem = 0; hesapKodu = ""; hesapAdi = ""; borc = 0m; alacak = 0m;
                    if (belgem.Turu == 1)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    else if (belgem.Turu == 2)
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    try
                    {
                        kalem = hessioz.Id;
                        hesapKodu = hessioz.Kod;
                        hesapAdi = hessioz.Adi;
                    }
                    catch
                    {
                    }
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 0,
                        Tipi = "Kasa",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                }
            }

            // 1.10 Muhtelif fiş (işlem fişi)
            if (belgem.Turu == 80)
            {
                string karSiMuhasebekodu = "";
                // personelHesabiKullan records whether the personnel fallback is still allowed. It
                // is cleared only when the header names a voucher account through
                // IslemFisiMuhasebeHesapId.
                bool personelHesabiKullan = true;
                MuhasebeHesapPlani islemHesabi = erp.MuhasebeHesapPlani
                    .FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                if (islemHesabi == null)
                {
                    // This lookup matches on Id alone, without the company filter used by the
                    // other account lookups. If it finds nothing, islemHesabi stays null and the
                    // personnel fallback is skipped because the flag was already cleared.
                    if (belgem.IslemFisiMuhasebeHesapId > 0)
                    {
                        personelHesabiKullan = false;
                        islemHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => p.Id == belgem.IslemFisiMuhasebeHesapId);
                    }
                    // Only when no voucher account id was set and a personnel record was found
                    // does the personnel's MuhasebeKodu become the lookup code; otherwise
                    // islemHesabi may stay null.
                    if (personelHesabiKullan && perso != null)
                    {
                        karSiMuhasebekodu = perso.MuhasebeKodu;
                        _ = perso.Adi + "," + perso.Kodu;
                        islemHesabi = erp.MuhasebeHesapPlani
                            .FirstOrDefault(p => StringEqual(p.Kod, karSiMuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                    }
                }
                foreach (var fs in fichePack)
                {
                    decimal dovizTutari = 0m;
                    try { dovizTutari = fs.DovizToplami.Value; } catch { }
                    decimal alacak = 0m, borc = 0m;
                    kalem = 0; hesapKodu = ""; hesapAdi = "";
                    // For this type the side follows the header's Borc, not the type code. When
                    // Borc is above zero, the voucher row gets Alacak = Toplam and the cash row
                    // Borc = Toplam; otherwise both flip. Example: header Borc 300 with row Toplam
                    // 300 gives voucher Alacak 300 and cash Borc 300.
                    if (belgem.Borc > 0m)
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    else
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    try
                    {
                        kalem = islemHesabi.Id;
                        hesapKodu = islemHesabi.Kod;
                        hesapAdi = islemHesabi.Adi;
                    }
                    catch
                    {
                    }
                    // The voucher side is tagged KalemTuru 2 with Tipi "İşlem Fişi"; if
                    // islemHesabi stayed null, the catch above leaves HesapId 0.
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 2,
                        Tipi = "İşlem Fişi",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });

                    kalem = 0; hesapKodu = ""; hesapAdi = ""; borc = 0m; alacak = 0m;
                    if (belgem.Borc > 0m)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    else
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    try
                    {
                        kalem = hessioz.Id;
                        hesapKodu = hessioz.Kod;
                        hesapAdi = hessioz.Adi;
                    }
                    catch
                    {
                    }
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 0,
                        Tipi = "Kasa",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                }
            }

            // 1.11 Çek tahsilatı / çek ödeme
            if (belgem.Turu == 30 || belgem.Turu == 31)
            {
                // Collections (Turu 30) start from the company's received-checks account. Payments
                // (Turu 31) switch to the issued-checks account, which is overridden by the
                // MuhasebeKoduKesilenCek of the check's bank account when the check has a BankaId
                // above zero.
                string detkarHesap = company.AlinanCeklerMuhasebeHesabi;
                if (belgem.Turu == 31)  // Çek Ödeme
                {
                    detkarHesap = company.VerilenCeklerMuhasebeHesabi;
                    // The check is found by the header's CekSenId.
                    Cekler itemcek = erp.Cekler.FirstOrDefault(c => c.Id == belgem.CekSenId);
                    if (itemcek.BankaId > 0)
                        detkarHesap = erp.BankaHesaplari.FirstOrDefault(b => b.ID == itemcek.BankaId).MuhasebeKoduKesilenCek;
                }
                MuhasebeHesapPlani detayhescek = erp.MuhasebeHesapPlani
                                                    .FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                if (detayhescek == null)
                    detayhescek = erp.MuhasebeHesapPlani.FirstOrDefault(p => StringEqual(p.Kod, detkarHesap, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                foreach (var fs in fichePack)
                {
                    decimal dovizTutari = 0m;
                    try { dovizTutari = fs.DovizToplami.Value; } catch { }
                    decimal borc = 0m, alacak = 0m;
                    kalem = 0; hesapKodu = ""; hesapAdi = "";
                    // The check side follows the type: Turu 30 puts Toplam in Alacak, and the
                    // other type handled here, 31, puts it in Borc.
                    if (belgem.Turu == 30)
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    else
                    {
                        alacak = 0m;
                        borc = fs.Toplam.Value;
                    }
                    try
                    {
                        kalem = detayhescek.Id; hesapKodu = detayhescek.Kod; hesapAdi = detayhescek.Adi;
                    }
                    catch
                    { }

                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 5,
                        Tipi = "Çek",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                    kalem = 0; hesapKodu = ""; hesapAdi = ""; borc = 0m; alacak = 0m;
                    // The cash side of a check pair follows the header's Borc rather than the
                    // type: with Borc above zero Toplam goes to Borc, otherwise to Alacak.
                    // Example: a Turu 30 header with Borc 400 and row Toplam 400 gives check
                    // Alacak 400 and cash Borc 400.
                    if (belgem.Borc > 0m)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    else
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    try
                    {
                        kalem = hessioz.Id; hesapKodu = hessioz.Kod; hesapAdi = hessioz.Adi;
                    }
                    catch
                    { }
                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 0,
                        Tipi = "Kasa",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                }
            }

            // 1.12 Senet tahsilatı / senet ödeme
            if (belgem.Turu == 32 || belgem.Turu == 34 || belgem.Turu == 35)
            {
                // The received-notes account is used for Turu 32 and 34, and the issued-notes
                // account for 35. Either is used only when MuhasebeHesapId2 finds no account.
                string karSiMuhasebekodu = company.AlinanSenetlerMuhasebeHesabi;
                if (belgem.Turu == 35)
                    karSiMuhasebekodu = company.VerilenSenetlerMuhasebeHesabi;

                MuhasebeHesapPlani detayhessenget = erp.MuhasebeHesapPlani
                                                    .FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));
                if (detayhessenget == null)
                    detayhessenget = erp.MuhasebeHesapPlani.FirstOrDefault(p => StringEqual(p.Kod, karSiMuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"));

                foreach (var fs in fichePack)
                {
                    decimal dovizTutari = 0m;
                    try { dovizTutari = fs.DovizToplami.Value; } catch { }
                    decimal borc = 0m, alacak = 0m;
                    kalem = 0; hesapKodu = ""; hesapAdi = "";
                    // Turu 35 puts Toplam in Borc on the note row, while 32 and 34 put it in
                    // Alacak; the row is tagged KalemTuru 3 with Tipi "Senet".
                    if (belgem.Turu == 35)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    else
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    try
                    {
                        kalem = detayhessenget.Id; hesapKodu = detayhessenget.Kod; hesapAdi = detayhessenget.Adi;
                    }
                    catch
                    { }

                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 3,
                        Tipi = "Senet",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                    kalem = 0; hesapKodu = ""; hesapAdi = ""; borc = 0m; alacak = 0m;
                    // As with checks, the cash side follows the header's Borc. Example: Turu 32
                    // with header Borc 250 and row Toplam 250 gives note Alacak 250 and cash Borc
                    // 250.
                    if (belgem.Borc > 0m)
                    {
                        borc = fs.Toplam.Value;
                        alacak = 0m;
                    }
                    else
                    {
                        borc = 0m;
                        alacak = fs.Toplam.Value;
                    }
                    try
                    {
                        kalem = hessioz.Id; hesapKodu = hessioz.Kod; hesapAdi = hessioz.Adi;
                    }
                    catch
                    { }

                    result.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesapKodu,
                        HesapAdi = hesapAdi,
                        Aciklama = aciklamassy,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovizTuru.MerkezBankasıKodu,
                        DovizTutari = dovizTutari,
                        HesapId = kalem,
                        Id = fs.ID,
                        KalemTuru = 0,
                        Tipi = "Kasa",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = fs.ProjeId
                    });
                }
            }

            // Rows come out with each counter row directly followed by its cash row. The list is
            // empty when the query returns no rows or when no branch handles the header's Turu.
            return result;
        }
    }
}
