/*
 * Turns one credit card expense document into balanced credit and debit accounting rows, working
 * only through the shared erp data context and the company's SirketKodu. The document is skipped
 * when it is missing or already posted. If current account movements are linked to it, each
 * movement yields a pair of rows: a bank/card credit and a current account debit. With no such
 * movement, the document itself yields one bank/card credit and one sundry debit. Account plan
 * entries are looked up by id first, and a code-based fallback is used when that finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    /// <summary>
    /// Belge bazli muhasebe satiri projeksiyonunu uretir.
    /// </summary>
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Gelenbelgeıd is matched against HarcamaId, and every row produced in either branch uses
        /// the same Tutar for its Alacak and its Borc, so each pair nets to zero. For example, a
        /// movement of 250 gives a bank/card row with Alacak 250 and a current account row with
        /// Borc 250.
        /// </summary>
        internal List<DocumentAccountingRow> CompanyCard(int Gelenbelgeıd)
        {
            List<DocumentAccountingRow> hareketler = new List<DocumentAccountingRow>();
            KrediKartHarcama belgem;

            // Bu belge select edilirmi?
            belgem = erp.KrediKartHarcama.Where(f => f.HarcamaId == Gelenbelgeıd).FirstOrDefault();
            // An empty list is returned for both an unknown document and one already flagged
            // Muhasebelesti, so callers cannot tell the two cases apart.
            if (belgem == null || belgem.Muhasebelesti == true) return new List<DocumentAccountingRow>();

            var KKOdeme = "Kredi Kartı İle Ödeme";

            // The movements are matched on the document id plus fixed HareketModul and Turu
            // values, and only those decide which branch runs.
            var HareketBul = erp.CariHareketleri.Where(b =>
                                      b.HareketBelgeId == belgem.HarcamaId &&
                                      b.HareketModul == 8 &&
                                      b.Turu == 11);
            // Count() runs the query once here, and the foreach below enumerates it again.
            if (HareketBul.Count() > 0)
            {
                // Each movement adds exactly two rows, both carrying the movement's ID and
                // ProjeId, so a document with three movements gives six rows.
                foreach (var carihar in HareketBul)
                {
                    Cari carim = erp.Cariler.Where(cari => cari.CariId == carihar.CariId).FirstOrDefault();

                    var BkKrd = erp.KrediKartlari.Where(p => p.Id == carihar.KrediKartId).FirstOrDefault();
                    // A missing card or a null BankaHesapId makes the access below throw. The
                    // catch leaves this at 0, and the bank account is then looked up with ID 0.
                    int BankaKartId = 0;
                    try
                    {
                        BankaKartId = BkKrd.BankaHesapId.Value;
                    }
                    catch
                    {
                    }

                    var BankaKart = erp.BankaHesaplari.Where(bank => bank.ID == BankaKartId).FirstOrDefault();

                    var doviz = erp.Dovizturleri.Where(dov => dov.DovizTuru == carihar.DovizTuru).FirstOrDefault();

                    // When no currency record matches, the rows are labelled TRY.
                    var dovkod = (doviz == null) ? "TRY" : doviz.MerkezBankasıKodu;
                    decimal DovizTutar = 0;
                    try
                    {
                        // A null amount throws on .Value and the catch leaves the value at 0, so
                        // the rows are written with a zero amount rather than being skipped. The
                        // same holds for Tutar below.
                        DovizTutar = carihar.DovizTutar.Value;
                    }
                    catch (Exception ex)
                    {
                    }

                    decimal Tutar = 0;
                    try
                    {
                        Tutar = carihar.Tutar.Value;
                    }
                    catch (Exception ex)
                    {
                    }
                    var aciklama = KKOdeme;
                    try
                    {
                        if (carim != null)
                            aciklama = carim.Adi + " ," + KKOdeme;
                    }
                    catch
                    {
                    }
                    var bankaMuhasebekodu = "";
                    try
                    {
                        // When BankaKart is null the catch keeps the empty code, which the
                        // fallback account lookup then compares against.
                        bankaMuhasebekodu = BankaKart.MuhasebeKoduNakit;
                    }
                    catch
                    {
                    }
                    // The id-based lookup is restricted to the current company's SirketKodu. If it
                    // fails, the bank account's MuhasebeKoduNakit is matched against the plan's
                    // Kod within the same company.
                    var HesPlan = erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (HesPlan == null)
                    {
                        HesPlan = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankaMuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    var HesPlan2 = erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The code fallback for the debit account needs the current account record.
                    // Without it, HesPlan2 stays null and the debit row gets an empty code and
                    // HesapId 0.
                    if (HesPlan2 == null && carim != null)
                    {
                        HesPlan2 = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    }
                    try
                    {
                        // The description written to both rows is built here from the bank account
                        // name followed by the card payment text. When BankaKart is null, only the
                        // card payment text remains.
                        aciklama = ((BankaKart != null) ? BankaKart.HesapAdi + " ," : "") + KKOdeme;
                    }
                    catch
                    {
                    }
                    // Banka/Kart - Alacak
                    hareketler.Add(new DocumentAccountingRow
                    {
                        HesapKodu = (HesPlan == null) ? "" : HesPlan.Kod,
                        HesapAdi = (HesPlan == null) ? "" : HesPlan.Adi,
                        Aciklama = aciklama,
                        Alacak = Tutar,
                        Borc = 0,
                        DovizTuru = dovkod,
                        DovizTutari = DovizTutar,
                        HesapId = (HesPlan == null) ? 0 : HesPlan.Id,
                        Id = carihar.ID,
                        KaynakTuru = 0,
                        KalemTuru = 0,
                        Tipi = "Banka/Kart",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                    // Cari - Borc
                    hareketler.Add(new DocumentAccountingRow
                    {
                        HesapKodu = (HesPlan2 == null) ? "" : HesPlan2.Kod,
                        HesapAdi = (HesPlan2 == null) ? "" : HesPlan2.Adi,
                        Aciklama = aciklama,
                        Alacak = 0,
                        Borc = Tutar,
                        DovizTuru = dovkod,
                        DovizTutari = DovizTutar,
                        HesapId = (HesPlan2 == null) ? 0 : HesPlan2.Id,
                        Id = carihar.ID,
                        KaynakTuru = 0,
                        KalemTuru = 1,
                        Tipi = "Cari",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                }
            }
            else
            {
                // Direkt kredi karti hesabindan.
                var BkKrd = erp.KrediKartlari.Where(p => p.Id == belgem.KrediKartId).FirstOrDefault();
                // In the direct branch the card comes from the document itself rather than from a
                // movement, and a missing card or bank link again falls back to ID 0.
                int BankaKartId = 0;
                try
                {
                    BankaKartId = BkKrd.BankaHesapId.Value;
                }
                catch
                {
                }

                var BankaKart = erp.BankaHesaplari.Where(bank => bank.ID == BankaKartId).FirstOrDefault();
                // A null currency type on the document is looked up as 1.
                var doviz = erp.Dovizturleri.Where(dov => dov.DovizTuru == (belgem.DovizTuru ?? 1)).FirstOrDefault();
                var dovkod = (doviz == null) ? "TRY" : doviz.MerkezBankasıKodu;
                decimal Tutar = 0;
                try
                {
                    Tutar = belgem.Tutar.Value;
                }
                catch (Exception ex)
                {
                }
                decimal DovizTutar = 0;
                try
                {
                    DovizTutar = belgem.DovizTutari.Value;
                }
                catch (Exception ex)
                {
                    // This runs only when DovizTutari has no value. The foreign amount then takes
                    // the local Tutar, so a document without a currency amount reports the same
                    // figure in both fields.
                    if (DovizTutar == 0)
                        DovizTutar = Tutar;
                }
                var bankaMuhasebekodu = "";
                try
                {
                    bankaMuhasebekodu = BankaKart.MuhasebeKoduNakit;
                }
                catch
                {
                }
                var aciklama = KKOdeme;
                try
                {
                    // Unlike the movement branch, the description here ends with the sundry slip
                    // text.
                    aciklama = ((BankaKart != null) ? BankaKart.HesapAdi + " ," : "") + "Muhtelif Fiş";
                }
                catch
                {
                }
                // The credit account follows the same pattern as the movement branch: the
                // document's own account id first, then the bank's cash accounting code.
                var bh = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                if (bh == null)
                {
                    bh = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankaMuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                }
                MuhasebeHesapPlani bh2 = null;
                // The debit account comes from MuhasebeHesapId2 when it is positive, and otherwise
                // from IslemFisiMuhasebeHesapId. When neither yields an entry, the sundry row
                // keeps an empty code and HesapId 0.
                if (belgem.MuhasebeHesapId2 > 0)
                    bh2 = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                if (bh2 == null)
                {
                    if (belgem.IslemFisiMuhasebeHesapId > 0)
                        bh2 = erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.IslemFisiMuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                }
                // Kredi Karti
                hareketler.Add(new DocumentAccountingRow
                {
                    HesapKodu = (bh == null) ? "" : bh.Kod,
                    HesapAdi = (bh == null) ? "" : bh.Adi,
                    Aciklama = aciklama,
                    Alacak = Tutar,
                    Borc = 0,
                    DovizTuru = dovkod,
                    DovizTutari = DovizTutar,
                    HesapId = (bh == null) ? 0 : bh.Id,
                    Id = belgem.HarcamaId,
                    KaynakTuru = 1,
                    KalemTuru = 0,
                    Tipi = "Banka/Kart",
                    MasrafMerkeziId = 0,
                    ProjeKoduId = belgem.ProjeId
                });
                // Muhtelif
                hareketler.Add(new DocumentAccountingRow
                {
                    HesapKodu = (bh2 == null) ? "" : bh2.Kod,
                    HesapAdi = (bh2 == null) ? "" : bh2.Adi,
                    Aciklama = aciklama,
                    Alacak = 0,
                    Borc = Tutar,
                    DovizTuru = dovkod,
                    DovizTutari = DovizTutar,
                    HesapId = (bh2 == null) ? 0 : bh2.Id,
                    Id = belgem.HarcamaId,
                    KaynakTuru = 1,
                    KalemTuru = 2,
                    Tipi = "Muhtelif",
                    MasrafMerkeziId = 0,
                    ProjeKoduId = belgem.ProjeId
                });
            }
            // Rows from the direct branch carry KaynakTuru 1 and the document's HarcamaId as Id.
            // Movement rows carry KaynakTuru 0 and the movement's ID. KalemTuru is 0 for the card
            // side, 1 for the current account side and 2 for the sundry side.
            return hareketler;
        }
    }
}
