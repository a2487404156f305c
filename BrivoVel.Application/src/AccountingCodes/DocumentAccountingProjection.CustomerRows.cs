/*
 * Turns one customer movement document, read by id from erp, into accounting rows for its linked
 * movement lines. Nothing is produced when the document is missing or already flagged
 * Muhasebelesti. For each line, the code looks up the customer, POS, credit card, bank accounts
 * and currency, and belgem.Turu then decides the output. Types 2, 11, 6 and 16 give a debit/credit
 * pair per line, type 91 gives one row, and any other type gives none. Account ids on the line are
 * tried first, then code lookups matched to company.SirketKodu through StringEqual.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes;

public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Gelenbelgeıd is matched against CariHareketFisleri.ID; each returned row carries the
    /// movement line's ID, so both rows of a pair share one Id.
    /// </summary>
    internal List<DocumentAccountingRow> Customer(int Gelenbelgeıd)
    {
            // Müşteri fişi - Müşteri cari hesap fişleridir
            CariHareketFisleri belgem =  erp.CariHareketFisleri.Where(f => f.ID == Gelenbelgeıd).FirstOrDefault();
            // A null Muhasebelesti counts as false, so the document is still projected; only an
            // explicit true yields an empty list.
            if (  belgem == null || belgem.Muhasebelesti.GetValueOrDefault()==true )
            {
                return new List<DocumentAccountingRow>();
            }
            // Only lines with HareketModul 2 that point back to this document are used; with none,
            // the loop is skipped and an empty list is returned.
            var carihlar =  erp.CariHareketleri.Where(b => b.HareketBelgeId == belgem.ID && b.HareketModul == 2);

            List<DocumentAccountingRow> tr = new List<DocumentAccountingRow>();
            // belgem.Turu must have a value here, because .Value on a null Turu throws before any
            // line is read; the resulting text is the base of every row's Aciklama.
            string islemify =  CariFisi_Turu_SozelGetir(belgem.Turu.Value);
            foreach (var carihar in carihlar)
            {
                // Each lookup below runs once per movement line, and any of them may come back
                // null; later steps guard for that.
                Cari carim =  erp.Cariler.Where(cari => cari.CariId == carihar.CariId).FirstOrDefault();
                VisaPoslar Pos =  erp.VisaPoslar.Where(p => p.PosId == carihar.PosId).FirstOrDefault();
                int BankaPosId = 0;
                // A missing POS or a null BankaHesapId lands in the empty catch and leaves 0, so
                // the bank lookup on the next line then finds nothing unless a bank account has ID
                // 0.
                try { BankaPosId = Pos.BankaHesapId.Value; } catch { }
                BankaHesaplari bankaHesapPos =  erp.BankaHesaplari.Where(bank => bank.ID == BankaPosId).FirstOrDefault();
                KrediKartlari KParti =  erp.KrediKartlari.Where(p => p.Id == carihar.KrediKartId).FirstOrDefault();
                int BankaKartId = 0;
                try { BankaKartId = KParti.BankaHesapId.Value; } catch { }
                BankaHesaplari bankaHesapKart =  erp.BankaHesaplari.Where(bank => bank.ID == BankaKartId).FirstOrDefault();
                Dovizturleri dv =  erp.Dovizturleri.Where(dov => dov.DovizTuru == carihar.DovizTuru).FirstOrDefault();
                // With no matching currency row the line is labelled "TRY", while DovizTutari
                // still comes from the line itself.
                string dovTuru = dv == null ? "TRY" : dv.MerkezBankasıKodu;
                decimal dovTutari = 0;
                // Null amounts fall to 0 through the swallowed exception, so a line with no Tutar
                // still yields rows with zero on both sides.
                try { dovTutari = carihar.DovizTutar.Value; } catch { }
                decimal tutar = 0;
                try { tutar = carihar.Tutar.Value; } catch { }
                string aciklama = islemify;
                // The customer name prefix set here is kept only by types 6, 16 and 91; types 2
                // and 11 overwrite Aciklama with the bank account name.
                try { if (carim != null) aciklama = carim.Adi + " ," + islemify; } catch { }
                // Type 2 debits the bank/POS account and credits the customer account. For
                // example, Tutar 250 gives a "Banka/POS" row with Borc 250 and a "Cari" row with
                // Alacak 250.
                if (belgem.Turu == 2)
                {
                    string bankaMuhasebekodu = "";
                    try { bankaMuhasebekodu = bankaHesapPos.MuhasebeKoduVisa; } catch { }
                    MuhasebeHesapPlani hesap =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // If the line's own account id does not resolve, the POS bank's
                    // MuhasebeKoduVisa code is tried; when the bank is missing that code stays "".
                    if (hesap == null) hesap =  erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankaMuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    MuhasebeHesapPlani hesap2 =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // The customer side falls back to the customer's MuhasebeKodu, but only when a
                    // customer was found.
                    if (hesap2 == null && carim != null) hesap2 =  erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                    // When bankaHesapPos is null, the description is just the document type text,
                    // without the customer name.
                    try { aciklama = (bankaHesapPos != null ? bankaHesapPos.HesapAdi + " ," : "") + islemify; } catch { }
                    tr.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesap == null ? "" : hesap.Kod,
                        HesapAdi = hesap == null ? "" : hesap.Adi,
                        Aciklama = aciklama,
                        Alacak = 0,
                        Borc = tutar,
                        DovizTuru = dovTuru,
                        DovizTutari = dovTutari,
                        HesapId = hesap == null ? 0 : hesap.Id,
                        Id = carihar.ID,
                        KalemTuru = 0,
                        Tipi = "Banka/POS",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                    tr.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesap2 == null ? "" : hesap2.Kod,
                        HesapAdi = hesap2 == null ? "" : hesap2.Adi,
                        Aciklama = aciklama,
                        Alacak = tutar,
                        Borc = 0,
                        DovizTuru = dovTuru,
                        DovizTutari = dovTutari,
                        HesapId = hesap2 == null ? 0 : hesap2.Id,
                        Id = carihar.ID,
                        KalemTuru = 1,
                        Tipi = "Cari",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                }
                // Type 11 mirrors type 2 with the sides swapped and uses the card's bank. The
                // bank/card row is credited with Tutar and the customer row is debited.
                if (belgem.Turu == 11)
                {
                    string bankaMuhasebekodu = "";
                    // The fallback code comes from MuhasebeKoduKredi of the card's bank account
                    // instead of MuhasebeKoduVisa.
                    try { bankaMuhasebekodu = bankaHesapKart.MuhasebeKoduKredi; } catch { }
                    MuhasebeHesapPlani hesap =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (hesap == null) hesap =  erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankaMuhasebekodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    MuhasebeHesapPlani hesap2 =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (hesap2 == null && carim != null) hesap2 =  erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                    try { aciklama = (bankaHesapKart != null ? bankaHesapKart.HesapAdi + " ," : "") + islemify; } catch { }
                    tr.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesap == null ? "" : hesap.Kod,
                        HesapAdi = hesap == null ? "" : hesap.Adi,
                        Aciklama = aciklama,
                        Alacak = tutar,
                        Borc = 0,
                        DovizTuru = dovTuru,
                        DovizTutari = dovTutari,
                        HesapId = hesap == null ? 0 : hesap.Id,
                        Id = carihar.ID,
                        KalemTuru = 0,
                        Tipi = "Banka/Kart",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                    tr.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesap2 == null ? "" : hesap2.Kod,
                        HesapAdi = hesap2 == null ? "" : hesap2.Adi,
                        Aciklama = aciklama,
                        Alacak = 0,
                        Borc = tutar,
                        DovizTuru = dovTuru,
                        DovizTutari = dovTutari,
                        HesapId = hesap2 == null ? 0 : hesap2.Id,
                        Id = carihar.ID,
                        KalemTuru = 1,
                        Tipi = "Cari",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                }
                // Both types share the same account lookups and differ only in direction. For
                // Tutar 80, type 6 gives Borc 80 on the "İşlem Fişi" row and Alacak 80 on "Cari".
                // Type 16 swaps them.
                if (belgem.Turu == 6 || belgem.Turu == 16)
                {
                    // This first lookup matches IslemFisiMuhasebeHesapId by id alone, without the
                    // SirketKodu condition the other lookups use.
                    MuhasebeHesapPlani hesap =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.IslemFisiMuhasebeHesapId).FirstOrDefault();
                    // The fallback to MuhasebeHesapId runs only for positive ids, so a null or
                    // zero id leaves hesap null and the row gets an empty code and HesapId 0.
                    if (hesap == null && carihar.MuhasebeHesapId > 0) hesap =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    MuhasebeHesapPlani hesap2 =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (hesap2 == null && carim != null) hesap2 =  erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                    // price is the debit for type 6 and price2 the debit for type 16; the second
                    // row uses them on the opposite sides so each pair balances.
                    decimal price = belgem.Turu == 6 ? tutar : 0;
                    decimal price2 = belgem.Turu == 6 ? 0 : tutar;
                    tr.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesap == null ? "" : hesap.Kod,
                        HesapAdi = hesap == null ? "" : hesap.Adi,
                        Aciklama = aciklama,
                        Alacak = price2,
                        Borc = price,
                        DovizTuru = dovTuru,
                        DovizTutari = dovTutari,
                        HesapId = hesap == null ? 0 : hesap.Id,
                        Id = carihar.ID,
                        KalemTuru = 2,
                        Tipi = "İşlem Fişi",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                    tr.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesap2 == null ? "" : hesap2.Kod,
                        HesapAdi = hesap2 == null ? "" : hesap2.Adi,
                        Aciklama = aciklama,
                        Alacak = price,
                        Borc = price2,
                        DovizTuru = dovTuru,
                        DovizTutari = dovTutari,
                        HesapId = hesap2 == null ? 0 : hesap2.Id,
                        Id = carihar.ID,
                        KalemTuru = 1,
                        Tipi = "Cari",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                }
                // Type 91 emits a single "Cari" row with no counter row, taking debit and credit
                // straight from the line's own Borc and Alacak.
                if (belgem.Turu == 91)
                {
                    string cariMuhasebeKodu = carim == null ? "" : carim.MuhasebeKodu;
                    // The account search order is MuhasebeHesapId2, then MuhasebeHesapId, then the
                    // customer's code, each limited to the current SirketKodu.
                    MuhasebeHesapPlani hesap =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    if (hesap == null) hesap =  erp.MuhasebeHesapPlani.Where(p => p.Id == carihar.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    // An empty customer code skips the code lookup, so it cannot match an account
                    // whose Kod compares equal to "".
                    if (hesap == null && !string.IsNullOrEmpty(cariMuhasebeKodu)) hesap =  erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, cariMuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    decimal borc = 0;
                    decimal alacak = 0;
                    // Either side may be null on the line; each falls to 0 on its own.
                    try { borc = carihar.Borc.Value; } catch { }
                    try { alacak = carihar.Alacak.Value; } catch { }

                    tr.Add(new DocumentAccountingRow
                    {
                        HesapKodu = hesap == null ? "" : hesap.Kod,
                        HesapAdi = hesap == null ? "" : hesap.Adi,
                        Aciklama = aciklama,
                        Alacak = alacak,
                        Borc = borc,
                        DovizTuru = dovTuru,
                        DovizTutari = dovTutari,
                        HesapId = hesap == null ? 0 : hesap.Id,
                        Id = carihar.ID,
                        KalemTuru = 1,
                        Tipi = "Cari",
                        MasrafMerkeziId = 0,
                        ProjeKoduId = carihar.ProjeId
                    });
                }
            }
            // Rows come back in movement-line order, and the two rows of a pair are always
            // adjacent with KalemTuru 0 or 2 first and 1 second.
            return tr;
    }
}
