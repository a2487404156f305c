/*
 * Builds the list of transfer rows for one document, with one KozaAktarimDTO for each detail line
 * of the document that has a matching material record. It reads everything through the class's erp
 * data context and takes account codes and the company code from the company settings object.
 * First it resolves header-level values: an account type letter, a currency code, the cash-payment
 * account and several withholding-tax account codes. Then it projects each detail line together
 * with its material's account codes, looks up account plan codes and names, and converts amounts
 * into the line's foreign currency.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Returns an empty list when no detail line matches the document id, company code and
        /// type. The caller's belgem supplies the ids used for every lookup. Rows are added in the
        /// order the joined query yields them.
        /// </summary>
        public List<KozaAktarimDTO> Olustur(Belgeler belgem)
        {
            List<KozaAktarimDTO> tumMuhKodlar = new List<KozaAktarimDTO>();
            // The id is copied into a local so the lambda below captures a plain int rather than
            // the document object.
            int BelgeId = belgem.BelgeId;
            // A header with id 0 skips this lookup. When a stored row is found, its context entry
            // gets Reloaded(). The reloaded row itself is not read again in this method.
            if (belgem.BelgeId != 0)
            {
                var kayit = this.erp.Belgeler.Where(b => b.BelgeId == BelgeId).FirstOrDefault();
                if(kayit != null)  erp.Entry(kayit).Reloaded();
            }
            // The account type starts as the customer type. Each later block that applies replaces
            // it, so the last match wins. For a document with both a current account and a
            // personnel id, the result is "P".
            string hesapturu = this.company.CariMusteriHesapTuru;
            if (belgem.CariId != null)
            {
                // The null-forgiving operator only silences the compiler. If no current account
                // has this id, reading Koddurumu on the null result throws. The code letter "M"
                // selects the customer type and "T" selects the supplier type. Any other letter
                // keeps the previous value.
                Cari cari = this.erp.Cariler.Where(cari => cari.CariId == belgem.CariId).FirstOrDefault()!;
                if (StringEqual(cari.Koddurumu, "M", "Koddurumu")) hesapturu = this.company.CariMusteriHesapTuru;
                else if (StringEqual(cari.Koddurumu, "T", "Koddurumu")) hesapturu = this.company.CariTedarikciHesapTuru;
            }
            if (belgem.ResmiFaturaCariId != null)
            {
                // The official-invoice account is checked after the document's own account, so its
                // code letter decides the type when both ids are set.
                Cari cari = this.erp.Cariler.Where(c => c.CariId == belgem.ResmiFaturaCariId).FirstOrDefault()!;
                if (StringEqual(cari.Koddurumu, "M", "Koddurumu")) hesapturu = this.company.CariMusteriHesapTuru;
                else if (StringEqual(cari.Koddurumu, "T", "Koddurumu")) hesapturu = this.company.CariTedarikciHesapTuru;
            }
            if (belgem.BankaId != null)
            {
                // A bank account id forces type "S" whatever the current-account checks chose. The
                // fetched bank row is only looked up here.
                BankaHesaplari bank = this.erp.BankaHesaplari.Where(bank => bank.ID == belgem.BankaId).FirstOrDefault()!;
                hesapturu = "S";
            }
            if (belgem.PersonelId != null)
            {
                Personel pers = this.erp.Personel.Where(pers => pers.PersonelId == belgem.PersonelId).FirstOrDefault()!;
                // A personnel id is checked last, so "P" overrides every earlier choice.
                hesapturu = "P";
            }
            // The currency code defaults to "TL" and is replaced only when a currency row with the
            // header's DovizTuru exists. Despite the null-forgiving operator, the null check below
            // still guards the lookup.
            string dovizkod = "TL";
            if (belgem.DovizTuru != null)
            {
                Dovizturleri dov = this.erp.Dovizturleri.Where(dov => dov.DovizTuru == belgem.DovizTuru).FirstOrDefault()!;
                if (dov != null)
                {
                    dovizkod = dov.MerkezBankasıKodu;
                }
            }
            // Detail lines must match the document id, the company code and the header's Turu. A
            // line with the same id but a different type is left out.
            var belge = this.erp.BelgeDetaylari.Where(belge => belge.BelgeId == belgem.BelgeId && StringEqual(belge.SirketKodu, this.company.SirketKodu, "SirketKodu") && belge.Turu == belgem.Turu);
            // The pairing of every detail line with every material, filtered on equal MalzemeId,
            // works as an inner join. A line whose material is missing yields no row. Enumeration
            // is deferred until the foreach below, so all the per-row lookups in this projection
            // run then.
            var t = belge.SelectMany(belgedetay => this.erp.Malzemeler, (belgedetay, malzeme) => new { belgedetay, malzeme })
                .Where(a => a.belgedetay.BelgeId == belgem.BelgeId && a.belgedetay.MalzemeId == a.malzeme.MalzemeId)
                .Select(a =>
                {
                    // The rate 1 is used for lines whose currency type is 1 or less, so the
                    // amounts on those lines stay unconverted.
                    int bas = 1;
                    // Account plan code and name are fetched by the line's KDV, extra-tax and KKEG
                    // ids. A missing id or row gives null through the null-conditional operator.
                    // Foreign amounts divide by the line's rate only when DovizTuru is above 1.
                    // For example, a Net of 3000 at rate 30 gives a DovizliTutar of 100. A line
                    // with DovizTuru 1 keeps a Net of 3000 and reports a DovizKuru of 1.
                    return new
                    {
                        Id = a.belgedetay.ID,
                        MuhasebeHesapId = a.belgedetay.MuhasebeHesapId,
                        MuhasebeHesapKdvId = a.belgedetay.MuhasebeHesapKdvId,
                        MuhasebeHesapTevkifatId = a.belgedetay.MuhasebeHesapTevkifatId,
                        MuhasebeHesapEkVergiId = a.belgedetay.MuhasebeHesapEkVergiId,
                        MuhasebeHesapKKEGId = a.belgedetay.MuhasebeHesapKKEGId,
                        HesapNeti = a.belgedetay.Net,
                        HesapKdv = a.belgedetay.Kdv,
                        HesapTutar = a.belgedetay.GenelTutar,
                        EkVergiTutar = a.belgedetay.EkVergiTutari,
                        MuhasebeHesapKdv = this.erp.MuhasebeHesapPlani.Where(m => m.Id == a.belgedetay.MuhasebeHesapKdvId).FirstOrDefault()?.Kod,
                        MuhasebeHesapKdvAdi = this.erp.MuhasebeHesapPlani.Where(m => m.Id == a.belgedetay.MuhasebeHesapKdvId).FirstOrDefault()?.Adi,
                        EkVergiKodu = this.erp.MuhasebeHesapPlani.Where(m => m.Id == a.belgedetay.MuhasebeHesapEkVergiId).FirstOrDefault()?.Kod,
                        EkVergiAdi = this.erp.MuhasebeHesapPlani.Where(m => m.Id == a.belgedetay.MuhasebeHesapEkVergiId).FirstOrDefault()?.Adi,
                        StokKodu = this.erp.Malzemeler.Where(mal => mal.MalzemeId == a.belgedetay.MalzemeId).FirstOrDefault()?.Kodu,
                        StokAdi = this.erp.Malzemeler.Where(mal => mal.MalzemeId == a.belgedetay.MalzemeId).FirstOrDefault()?.Adi,
                        MuhasebeHesapKKEG = this.erp.MuhasebeHesapPlani.Where(m => m.Id == a.belgedetay.MuhasebeHesapKKEGId).FirstOrDefault()?.Kod,
                        MuhasebeHesapKKEGAdi = this.erp.MuhasebeHesapPlani.Where(m => m.Id == a.belgedetay.MuhasebeHesapKKEGId).FirstOrDefault()?.Adi,
                        BelgeDetayTuru = a.belgedetay.Turu,
                        StokAlimIadeHesapKodu = a.malzeme.MuhasebeHesapAlimIade,
                        StokAlisHesapKodu = a.malzeme.MuhasebeHesapAlis,
                        StokAlisKdvHesapKodu = a.malzeme.MuhasebeHesapAlisKdv,
                        StokDigerHesapKodu = a.malzeme.MuhasebeHesapDiger,
                        StokFireHesapKodu = a.malzeme.MuhasebeHesapFire,
                        StokSatisHesapKodu = a.malzeme.MuhasebeHesapSatis,
                        StokSatisIadeHesapKodu = a.malzeme.MuhasebeHesapSatisIade,
                        StokSatisKdvHesapKodu = a.malzeme.MuhasebeHesapSatisKdv,
                        StokUretimdenGirisHesapKodu = a.malzeme.MuhasebeHesapUretimdenGiris,
                        StokIhracHesapKodu = a.malzeme.MuhasebeHesapSatisIhracKayitli,
                        StokSatisYurtdisiHesapKodu = a.malzeme.MuhasebeHesapSatisYurtDisi,
                        StokAlimIadeKdvHesapKodu = a.malzeme.MuhasebeHesapAlimIadeKdv,
                        StokSatisIadeKdvHesapKodu = a.malzeme.MuhasebeHesapSatisIadeKdv,
                        MuhasebeHesapKKEGAdiEskiYeni = a.malzeme.MuhasebeKKEGHesabi,
                        DovizKodu = this.erp.Dovizturleri.Where(d => d.DovizTuru == a.belgedetay.DovizTuru).FirstOrDefault()?.MerkezBankasıKodu,
                        DovizliTutar = a.belgedetay.DovizTuru > 1 ? a.belgedetay.Net / a.belgedetay.DovizKuru : a.belgedetay.Net,
                        MasrafMerkeziId = a.belgedetay.MasrafMerkeziId,
                        ProjeId = a.belgedetay.ProjeId,
                        DovizliKDVTutar = a.belgedetay.DovizTuru > 1 ? a.belgedetay.Kdv / a.belgedetay.DovizKuru : a.belgedetay.Kdv,
                        TevkifatHaricKDVTutari = a.belgedetay.TevfikatTutar,
                        BinekAracGiderleriKHU = a.malzeme.BinekAracGiderleri,
                        BinekAracKiralama = a.malzeme.BinekAracKiralama,
                        DovizKuru = a.belgedetay.DovizTuru > 1 ? a.belgedetay.DovizKuru : bas
                    };
                });
            // These four lookups use the same filter: TevkifatKdvTerkinKodu within the company
            // code. They all resolve to the same account row, or all to null.
            var kdvTevkifatHesaplari = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTerkinKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            var kdvTevkifatKarsiHesaplari = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTerkinKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            var kdvHakEdilmeyenHesaplari = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTerkinKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            var kdvHakEdilmeyenKarsiHesaplari = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTerkinKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            // These four share the TevkifatKdvTecilKodu filter, so they also resolve to one common
            // row or to null.
            var kdvStopaj = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTecilKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            var kdvTevkifatTecilHesaplari = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTecilKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            var kdvTevkifatTecilKarsiHesaplari = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTecilKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            var kdvStopajKarsi = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatKdvTecilKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();
            // This looks up the account whose code equals the company's
            // TevkifatOdenecekVergiFonHesabi. Its code seeds three of the withholding codes below.
            var hesap = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.TevkifatOdenecekVergiFonHesabi, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault();


            if (t != null)
            {
                // Each pass produces exactly one DTO for the current joined row.
                foreach (var detay in t)
                {
                    // The cash-payment account starts as the code of the header's account plan
                    // entry. A positive cash box, company card or POS id replaces it when its
                    // record exists. These are checked in that order, so with all three set the
                    // POS code wins. None of this depends on the row, so every pass computes the
                    // same value.
                    string muhkodpesin = this.erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapId && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault()?.Kod;
                    if (belgem.PesinKasaId > 0)
                    {
                        KasaKarti kasa = this.erp.KasaKartlari.Where(k => k.ID == belgem.PesinKasaId).FirstOrDefault();
                        if (kasa != null)
                        {
                            muhkodpesin = kasa.MuhasebeHesapKodu;
                        }
                    }
                    if (belgem.PesinFirmaKKartId > 0)
                    {
                        KrediKartlari kart = this.erp.KrediKartlari.Where(k => k.Id == belgem.PesinFirmaKKartId).FirstOrDefault();
                        if (kart != null)
                        {
                            muhkodpesin = kart.MuhasebeKodu;
                        }
                    }
                    if (belgem.PesinPosId > 0)
                    {
                        VisaPoslar pos = this.erp.VisaPoslar.Where(v => v.PosId == belgem.PesinPosId).FirstOrDefault();
                        if (pos != null)
                        {
                            muhkodpesin = pos.MuhasebeHesapKodu;
                        }
                    }
                    // This value and the two export-registered account codes come only from the
                    // header and the company settings, so they repeat unchanged on every pass.
                    string dovizkodpesin = this.erp.Dovizturleri.Where(d => d.DovizTuru == belgem.DovizTuru).FirstOrDefault()?.MerkezBankasıKodu;
                    string ihKaySonHesap = this.erp.MuhasebeHesapPlani.Where(p => p.Id == belgem.MuhasebeHesapIhKayId && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault()?.Kod;
                    string ihKayTecilHesap = this.erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, this.company.IhracKayitliKdvTecilHesapKodu, "Kod") && StringEqual(p.SirketKodu, this.company.SirketKodu, "SirketKodu")).FirstOrDefault()?.Kod;
                    string detaySatisKdv = null;

                    // The sales KDV code takes the Terkin account's code first. The Tecil block
                    // further down overwrites it when that row exists, so Tecil takes precedence.
                    if (kdvTevkifatHesaplari != null)
                    {
                        detaySatisKdv = kdvTevkifatHesaplari.Kod;
                    }

                    // These two codes start as raw company settings. If the account for
                    // TevkifatOdenecekVergiFonHesabi exists, its stored code replaces them and
                    // also seeds hhesapkod.
                    string ehesapkod = this.company.TevkifatOdenecekVergiFonHesabi;
                    string dhesapkod = this.company.TevkifatKdvTevkifatKarsilık;
                    string hhesapkod = null;
                    string thesapkod = null;
                    string khesapkod = null;
                    if (hesap != null)
                    {
                        ehesapkod = hesap.Kod;
                        dhesapkod = hesap.Kod;
                        hhesapkod = hesap.Kod;
                    }

                    // A Tecil account row replaces the fund-account code in hhesapkod. If neither
                    // row exists, hhesapkod stays null.
                    if (kdvStopaj != null)
                    {
                        hhesapkod = kdvStopaj.Kod;
                    }

                    if (kdvTevkifatTecilHesaplari != null)
                    {
                        detaySatisKdv = kdvTevkifatTecilHesaplari.Kod;
                    }

                    // thesapkod comes only from the Terkin row and khesapkod only from the Tecil
                    // row. Each stays null when its row is missing.
                    if (kdvHakEdilmeyenHesaplari != null)
                    {
                        thesapkod = kdvHakEdilmeyenHesaplari.Kod;
                    }

                    if (kdvStopajKarsi != null)
                    {
                        khesapkod = kdvStopajKarsi.Kod;
                    }

                    // dhesapkod can be set up to three times: by the fund account, then the Tecil
                    // row, then the Terkin row. With all three present, it ends as the Terkin
                    // code.
                    if (kdvTevkifatTecilKarsiHesaplari != null)
                    {
                        dhesapkod = kdvTevkifatTecilKarsiHesaplari.Kod;
                    }

                    if (kdvHakEdilmeyenKarsiHesaplari != null)
                    {
                        dhesapkod = kdvHakEdilmeyenKarsiHesaplari.Kod;
                    }
                    // The DTO copies the projected row field by field. Only the two
                    // vehicle-expense flags are renamed, into AracGiderKisitlamasinaTabi and
                    // BinekOtoKiralamaGiderKisitlamasinaTabi. The header-level codes resolved
                    // above in this loop are not copied into it.
                    tumMuhKodlar.Add(
                        new KozaAktarimDTO
                        {
                            ID = detay.Id,
                            MuhasebeHesapId = detay.MuhasebeHesapId,
                            MuhasebeHesapKdvId = detay.MuhasebeHesapKdvId,
                            MuhasebeHesapTevkifatId = detay.MuhasebeHesapTevkifatId,
                            MuhasebeHesapEkVergiId = detay.MuhasebeHesapEkVergiId,
                            MuhasebeHesapKKEGId = detay.MuhasebeHesapKKEGId,
                            HesapNeti = detay.HesapNeti,
                            HesapKdv = detay.HesapKdv,
                            HesapTutar = detay.HesapTutar,
                            EkVergiTutar = detay.EkVergiTutar,
                            MuhasebeHesapKdv = detay.MuhasebeHesapKdv,
                            MuhasebeHesapKdvAdi = detay.MuhasebeHesapKdvAdi,
                            EkVergiKodu = detay.EkVergiKodu,
                            EkVergiAdi = detay.EkVergiAdi,
                            StokKodu = detay.StokKodu,
                            StokAdi = detay.StokAdi,
                            MuhasebeHesapKKEG = detay.MuhasebeHesapKKEG,
                            MuhasebeHesapKKEGAdi = detay.MuhasebeHesapKKEGAdi,
                            BelgeDetayTuru = detay.BelgeDetayTuru,
                            StokAlimIadeHesapKodu = detay.StokAlimIadeHesapKodu,
                            StokAlisHesapKodu = detay.StokAlisHesapKodu,
                            StokAlisKdvHesapKodu = detay.StokAlisKdvHesapKodu,
                            StokDigerHesapKodu = detay.StokDigerHesapKodu,
                            StokFireHesapKodu = detay.StokFireHesapKodu,
                            StokSatisHesapKodu = detay.StokSatisHesapKodu,
                            StokSatisIadeHesapKodu = detay.StokSatisIadeHesapKodu,
                            StokSatisKdvHesapKodu = detay.StokSatisKdvHesapKodu,
                            StokUretimdenGirisHesapKodu = detay.StokUretimdenGirisHesapKodu,
                            StokIhracHesapKodu = detay.StokIhracHesapKodu,
                            StokSatisYurtdisiHesapKodu = detay.StokSatisYurtdisiHesapKodu,
                            StokAlimIadeKdvHesapKodu = detay.StokAlimIadeKdvHesapKodu,
                            StokSatisIadeKdvHesapKodu = detay.StokSatisIadeKdvHesapKodu,
                            MuhasebeHesapKKEGAdiEskiYeni = detay.MuhasebeHesapKKEGAdiEskiYeni,
                            DovizKodu = detay.DovizKodu,
                            DovizliTutar = detay.DovizliTutar,
                            MasrafMerkeziId = detay.MasrafMerkeziId,
                            ProjeId = detay.ProjeId,
                            DovizliKDVTutar = detay.DovizliKDVTutar,
                            TevkifatHaricKDVTutari = detay.TevkifatHaricKDVTutari,
                            AracGiderKisitlamasinaTabi = detay.BinekAracGiderleriKHU,
                            BinekOtoKiralamaGiderKisitlamasinaTabi = detay.BinekAracKiralama,
                            DovizKuru = detay.DovizKuru
                        });
                }
            }
            // The list holds one entry for each joined detail row and material, and it is empty
            // when nothing matched.
            return tumMuhKodlar;
        }
    }
}
