/*
 * Turns a fixed-asset depreciation record and invoice documents into balanced accounting voucher
 * lines. DemirbasMuhasebelestirAmortisman builds a credit/debit pair for each depreciation detail
 * and passes them to MuhasebeFisiKaydetDemirbasAmortisman. MuhasebeFisiKaydet runs invoice lines
 * through two rounding helpers and then through KapaliFaturaKrediKartiOdemeSatirlariEkle, which
 * may append a card payment pair. It then checks accounts, optionally merges, rounds, and requires
 * a balance before storing postingPlan. HataYaz throws an ArgumentException, so every error
 * reported through it ends the operation as an exception rather than a return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Posts one depreciation record as a voucher. For each detail row it adds a credit line on
        /// the asset's depreciation account and a matching debit line on its depreciation expense
        /// account, each naming the other as counter-account. Any exception, including those
        /// HataYaz raises inside the try, reaches the catch at the end and is rethrown through
        /// HataYaz with the record Id in front of the message.
        /// </summary>
        private void DemirbasMuhasebelestirAmortisman(int AmortismanId)
        {
            // Used below as both the currency type and the exchange rate of every line, while the
            // foreign amount is set equal to the local amount.
            int age = 1;
            DemirbasAmortisman belgem;

            try
            {                
                // If no record has this Id, belgem is null and the next line throws; the catch at
                // the end then reports it with the Id.
                belgem = AssetSource.DemirbasAmortisman.Where(d => d.Id == AmortismanId).FirstOrDefault();

                // A record already marked as posted produces no voucher.
                if (belgem.Muhasebelesti == true)
                {
                    return;
                }

                // The voucher date starts at the record's date and is only ever moved later.
                // Example: a record dated the 10th of a month, with a detail whose
                // FixedAssetMonthEnd is the 31st, gives a voucher dated the 31st.
                var tarih = belgem.Tarih.Value;
                var demirbas = AssetSource.Demirbaslar.Where(d => d.Id == belgem.DemirBasId).FirstOrDefault();
                // Selects the depreciation rows with this record's Id, each joined to its asset to
                // get the name and the three account codes.
                var detaylar = from belgedetay in AssetSource.DemirbasAmortisman.Where(d => d.Id == belgem.Id)
                               from malzeme in AssetSource.Demirbaslar
                               where belgedetay.DemirBasId == malzeme.Id
                               select new { belgedetay.Tutar, belgedetay.Muhasebelesti, belgedetay.Yil, belgedetay.Ay, malzeme.Adi, malzeme.MuhasebeAmortismanHesabi, malzeme.MuhasebeAmortismanHesabiGideri, malzeme.MuhasebeHesapSatisKdv };
                // Overwritten by every detail, so the voucher description carries the last
                // detail's text.
                string Aciklama = "";
                var satirlar = new List<MuhasebeFisDetayi>();
                foreach (var detay in detaylar)
                {
                    var ayBitis = FixedAssetMonthEnd(detay.Ay.Value, detay.Yil.Value);
                    if (tarih < ayBitis)
                    {
                        tarih = ayBitis;
                    }

                    var satir = new MuhasebeFisDetayi();
                    // Both accounts are looked up by code within the current company. A missing
                    // depreciation account stops the method, while a missing expense account only
                    // leaves KarsiHesapId at 0 on this line until the check further down.
                    var hesapbul = erp.MuhasebeHesapPlani.Where(s => s.Kod == detay.MuhasebeAmortismanHesabi && StringEqual(s.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                    var hesapkarsibul = erp.MuhasebeHesapPlani.Where(s => s.Kod == detay.MuhasebeAmortismanHesabiGideri && StringEqual(s.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();

                    if (hesapbul != null)
                    {

                        satir.Borc = (decimal)0;
                        // The depreciation amount goes to the credit side of the depreciation
                        // account.
                        satir.Alacak = detay.Tutar.Value;
                        satir.HesapId = hesapbul.Id;
                        satir.KarsiHesapId = hesapkarsibul != null ? hesapkarsibul.Id : 0;
                        satir.Aciklama = detay.Ay.ToString() + " Ayı ," + detay.Yil.ToString() + " Yılı" + demirbas.Adi + " Amortisman Kaydı";

                        // Cost center and project are set to 0 on depreciation lines.
                        try
                        {
                            satir.MasrafMerkeziId = 0;
                        }
                        catch
                        {
                            // ignored
                        }

                        try
                        {
                            satir.ProjeKoduId = 0;
                        }
                        catch
                        {
                            // ignored
                        }

                        Aciklama = satir.Aciklama;
                       
                        try
                        {
                            satir.DovizTuru = age;
                        }
                        catch
                        {
                            // ignored
                        }

                        try
                        {
                            satir.DovizKuru = age;
                        }
                        catch
                        {
                            // ignored
                        }
                        
                        try
                        {
                            satir.DovizTutari = detay.Tutar.Value;
                        }
                        catch
                        {
                            // ignored
                        }

                        satirlar.Add(satir);
                    }
                    else
                    {
                        // HataYaz throws, so this message escapes through the outer catch with the
                        // Id prefix and no voucher is saved.
                        HataYaz(belgem.Yil.ToString() + " Yil " + demirbas.Adi + "  Demirbaş Amortisman  Muhasebe Kodu Eksik Satırları Var Amortisman Hesabı. Demirbaş :" + detay.Adi);

                        return;
                    }


                    // Second line of the pair: the same amount on the debit side of the expense
                    // account, so each detail adds nothing to the voucher's net balance.
                    var satir1 = new MuhasebeFisDetayi();

                    if (hesapkarsibul != null)
                    {

                        satir1.Borc = detay.Tutar.Value;
                        satir1.Alacak = (decimal)0;
                        satir1.HesapId = hesapkarsibul.Id;
                        satir1.KarsiHesapId = hesapbul.Id;

                        satir1.Aciklama = satir.Aciklama;
                        
                        try
                        {
                            satir1.MasrafMerkeziId = 0;
                        }
                        catch
                        {
                            // ignored
                        }

                        try
                        {
                            satir1.ProjeKoduId = 0;
                        }
                        catch
                        {
                            // ignored
                        }
                     

                        try
                        {
                            satir1.DovizTuru = age;
                        }
                        catch
                        {
                            // ignored
                        }

                        try
                        {
                            satir1.DovizKuru = age;
                        }
                        catch
                        {
                            // ignored
                        }

                        try
                        {
                            satir1.DovizTutari = detay.Tutar.Value;
                        }
                        catch
                        {
                            // ignored
                        }

                        satirlar.Add(satir1);
                    }
                    else
                    {
                        HataYaz(belgem.Yil.ToString() + " Yil " + demirbas.Adi + "  Demirbaş Amortisman gider Muhasebe Kodu Eksik Satırları Var Amortisman Gider. Demirbaş :" + detay.Adi);

                        return;
                    }
                }

                // Only the date part of tarih is passed, together with the record's year and asset
                // id.
                if (MuhasebeFisiKaydetDemirbasAmortisman(tarih.Date, belgem.Yil.Value, belgem.DemirBasId.Value, " Demirbaş Amortisman Kaydı," + Aciklama, satirlar, false))
                {
                    LogYaz(demirbas.Adi + "  Demirbaş Amortisman Muhasebeleştirilidi.");
                }
                else
                {
                    HataYaz(demirbas.Adi + " Demirbaş  Amortisman Muhasebeleştirilemedi!!!!.");
                }

            }
            catch (Exception ex)
            {
                HataYaz("Demirbaş Amortisman Id " + AmortismanId.ToString() + " ,Hata :" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the display text for an invoice type code by delegating to
        /// Fatura_Turu_SozelGetir.
        /// </summary>
        public static string InvoicePostingTitle(short type)
        {
            return Fatura_Turu_SozelGetir(type);
        }

        /// <summary>
        /// Never returns: every call raises an ArgumentException carrying the message, which a
        /// caller's catch block may wrap again.
        /// </summary>
        private static void HataYaz(string message)
        {
            throw new ArgumentException(message);
        }

        private static void LogYaz(string message)
        {
        }

        /// <summary>
        /// Finds an account in the given snapshot by company and code. SingleOrDefault returns null
        /// when none match and throws if more than one does.
        /// </summary>
        private MuhasebeHesapPlani PostingAccountByCode(AccountingCodeSnapshot snapshot, string code)
        {
            return snapshot.MuhasebeHesapPlani.SingleOrDefault(a => StringEqual(a.SirketKodu, company.SirketKodu, "SirketKodu") && StringEqual(a.Kod, code, "Kod"));
        }

        /// <summary>
        /// Same lookup by account id within the current company, with the same null-or-throw
        /// behavior as the code lookup.
        /// </summary>
        private MuhasebeHesapPlani PostingAccountById(AccountingCodeSnapshot snapshot, int? id)
        {
            return snapshot.MuhasebeHesapPlani.SingleOrDefault(a => a.Id == id && StringEqual(a.SirketKodu, company.SirketKodu, "SirketKodu"));
        }
        
        /// <summary>
        /// Validates and finalises invoice voucher lines, storing the result in postingPlan. The
        /// three helpers run first and in this order, and each may change lines. A false from any
        /// of them returns false with no plan built. Account failures and an unbalanced result
        /// throw instead.
        /// </summary>
        private bool MuhasebeFisiKaydet(DateTime date, int id, string description, List<MuhasebeFisDetayi> lines, string warehouse, bool? hidden)
        {
            if (!FaturaBelgeYuvarlamasiniKarzararHesabinaUygula(lines, id))
            {
                return false;
            }

            if (!FaturaYuvarlamaFarkiniUygula(lines))
            {
                return false;
            }

            if (!KapaliFaturaKrediKartiOdemeSatirlariEkle(id, lines))
            {
                return false;
            }

            foreach (var muhasebedetay in lines)
            {
                // Every line, including the card payment lines added above, must use an account of
                // the current company. A line whose counter-account is 0 or less skips the
                // counter-account check.
                if (erp.MuhasebeHesapPlani.SingleOrDefault(a => a.Id == muhasebedetay.HesapId && StringEqual(a.SirketKodu, company.SirketKodu, "SirketKodu")) == null)
                {
                    throw new ArgumentException("Muhasebe hesabı bulunamadı. Belge muhasebe kodlarını kontrol edin.");
                }

                if (muhasebedetay.KarsiHesapId > 0 && !erp.MuhasebeHesapPlani.Any(a => a.Id == muhasebedetay.KarsiHesapId && StringEqual(a.SirketKodu, company.SirketKodu, "SirketKodu")))
                {
                    throw new ArgumentException("Karşı muhasebe hesabı şirkete ait değil.");
                }
            }

            // Lines are merged when the merge option is ticked or when any line carries a negative
            // amount.
            if (checkEditKalemBirlesitir.Checked || lines.Any(l => l.Borc < 0 || l.Alacak < 0))
            {
                if (checkEditKdvHesaplarindaProjeMasMerAyrilmasin.Checked)
                {
                    foreach (var muhasebedetay in lines)
                    {
                        string kod = erp.MuhasebeHesapPlani.Single(a => a.Id == muhasebedetay.HesapId).Kod;
                        // When that option is ticked, accounts whose code starts with 191 or 391
                        // lose their project and cost center before DetaylariBirlestir runs.
                        if (kod.StartsWith("191", StringComparison.Ordinal) || kod.StartsWith("391", StringComparison.Ordinal))
                        {
                            muhasebedetay.ProjeKoduId = 0;
                            muhasebedetay.MasrafMerkeziId = 0;
                        }
                    }
                }

                // The list DetaylariBirlestir returns replaces lines, so later steps work on the
                // merged lines.
                lines = DetaylariBirlestir(lines);
            }

            foreach (var muhasebedetay in lines)
            {
                // Math.Round on decimal uses banker's rounding by default: 10.125 becomes 10.12
                // and 10.135 becomes 10.14.
                muhasebedetay.Borc = Math.Round(muhasebedetay.Borc, 2);
                muhasebedetay.Alacak = Math.Round(muhasebedetay.Alacak, 2);
            }

            if (checkEditSifirTutarliSatirlarAktarilmasin.Checked)
            {
                // This filter runs after rounding. An amount of 0.004 rounds to 0 and the line is
                // dropped. A line with a negative amount is kept.
                lines = lines.Where(l => l.Borc != 0 || l.Alacak != 0).ToList();
            }

            // The voucher must have lines, and its rounded debits must equal its credits. Example:
            // debits of 100.00 and 20.13 against a credit of 120.12 leave 0.01 and throw. The
            // exception is also kept in postingBalanceFailure.
            if (lines.Count == 0 || lines.Sum(l => l.Borc - l.Alacak) != 0)
            {
                throw postingBalanceFailure = new InvoicePostingBalanceException("Muhasebe fişinin borç ve alacak toplamları eşit değil. Muhasebe kaydı yapılmadı.", null);
            }

            // Descriptions longer than 500 characters are cut to their first 500.
            postingPlan = new InvoicePostingPlan(
                description.Length > 500 ? description.Substring(0, 500) : description,
                warehouse,
                lines);
            return true;
        }

        /// <summary>
        /// Reads the company flag that turns off automatic card posting for closed invoices. A
        /// missing company, an unset flag, or any exception while reading it gives false.
        /// </summary>
        private bool KapaliFaturadaKrediKartiOtomatikMuhasebelesmesinMi()
        {
            try
            {
                return company != null && company.KapalıFaturadaKrediKartıOtomatikMuhasebelesmesin == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For a closed invoice paid by card, appends a debit on the customer's account and a
        /// credit of the same amount on the card bank's cash account, each naming the other as
        /// counter-account, so the voucher balance is unchanged. It returns true without adding
        /// lines when the company flag is set, the list is null, the document is missing or not
        /// card-paid, the customer has no accounting code, or the amount is 0. Because HataYaz
        /// throws, each reported problem leaves as an ArgumentException whose message the catch at
        /// the end prefixes once more.
        /// </summary>
        private bool KapaliFaturaKrediKartiOdemeSatirlariEkle(int BelgeId, List<MuhasebeFisDetayi> detaylar)
        {
            try
            {
                if (KapaliFaturadaKrediKartiOtomatikMuhasebelesmesinMi())
                {
                    return true;
                }

                if (detaylar == null)
                {
                    return true;
                }

                var belgem = erp.Belgeler.Where(b => b.BelgeId == BelgeId).FirstOrDefault();
                if (belgem == null)
                {
                    return true;
                }

                if (belgem.PesinKart != true)
                {
                    return true;
                }

                var carim = erp.Cariler.Where(c => c.CariId == belgem.CariId).FirstOrDefault();
                // When the official invoice names a different customer with a positive id, that
                // customer's account is debited instead.
                if (belgem.ResmiFaturaFarkli == true && belgem.ResmiFaturaCariId.GetValueOrDefault() > 0)
                {
                    carim = erp.Cariler.Where(c => c.CariId == belgem.ResmiFaturaCariId).FirstOrDefault();
                }

                if (carim == null || String.IsNullOrWhiteSpace(carim.MuhasebeKodu))
                {
                    return true;
                }

                var cariHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, carim.MuhasebeKodu, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                if (cariHesap == null)
                {
                    HataYaz(belgem.No + " Numaralı kapalı faturada cari muhasebe kodu bulunamadı. Cari: " + carim.Adi);
                    return false;
                }

                // The card comes from the document's own card id. If that is missing or not
                // positive, it is taken from the linked card spending record.
                int? krediKartId = belgem.PesinFirmaKKartId;
                if (!krediKartId.HasValue || krediKartId.GetValueOrDefault() <= 0)
                {
                    if (belgem.PesinKartHarcamaId.HasValue && belgem.PesinKartHarcamaId.GetValueOrDefault() > 0)
                    {
                        var harcama = erp.KrediKartHarcama.Where(h => h.HarcamaId == belgem.PesinKartHarcamaId).FirstOrDefault();
                        if (harcama != null)
                        {
                            krediKartId = harcama.KrediKartId;
                        }
                    }
                }

                if (!krediKartId.HasValue || krediKartId.GetValueOrDefault() <= 0)
                {
                    HataYaz(belgem.No + " Numaralı kapalı faturada kredi kartı bilgisi bulunamadı.");
                    return false;
                }

                var krediKart = erp.KrediKartlari.Where(k => k.Id == krediKartId).FirstOrDefault();
                if (krediKart == null || !krediKart.BankaHesapId.HasValue || krediKart.BankaHesapId.GetValueOrDefault() <= 0)
                {
                    HataYaz(belgem.No + " Numaralı kapalı faturada kredi kartı banka hesabı tanımlı değil.");
                    return false;
                }

                var bankaHesap = erp.BankaHesaplari.Where(b => b.ID == krediKart.BankaHesapId).FirstOrDefault();
                if (bankaHesap == null || String.IsNullOrWhiteSpace(bankaHesap.MuhasebeKoduNakit))
                {
                    HataYaz(belgem.No + " Numaralı kapalı faturada kredi kartı banka muhasebe kodu eksik. Banka: " + (bankaHesap != null ? bankaHesap.HesapAdi : ""));
                    return false;
                }

                var karsiHesap = erp.MuhasebeHesapPlani.Where(p => StringEqual(p.Kod, bankaHesap.MuhasebeKoduNakit, "Kod") && StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu")).FirstOrDefault();
                if (karsiHesap == null)
                {
                    HataYaz(belgem.No + " Numaralı kapalı faturada kredi kartı muhasebe hesabı planı bulunamadı. Kod: " + bankaHesap.MuhasebeKoduNakit);
                    return false;
                }

                // The amount comes from FaturaKarsiHesapTutari, with IhracKayitliKdv treated as 0
                // when null. If that call throws, the document's GenelToplam, or 0, is used.
                decimal tutar = (decimal)0;
                try
                {
                    decimal _kdv = belgem.IhracKayitliKdv ?? 0;
                    tutar = FaturaKarsiHesapTutari(belgem, _kdv);
                }
                catch
                {
                    tutar = belgem.GenelToplam ?? 0;
                }

                if (tutar == 0)
                {
                    return true;
                }

                int projeId = 0;
                try
                {
                    // Takes the first positive project id among the existing lines; when there is
                    // none, FirstOrDefault yields 0.
                    projeId = detaylar.Where(d => d.ProjeKoduId > 0).Select(d => d.ProjeKoduId).FirstOrDefault();
                }
                catch
                {
                }

                var borcSatiri = new MuhasebeFisDetayi();
                borcSatiri.Borc = tutar;
                borcSatiri.Alacak = (decimal)0;
                borcSatiri.HesapId = cariHesap.Id;
                borcSatiri.KarsiHesapId = karsiHesap.Id;
                borcSatiri.ProjeKoduId = projeId;
                borcSatiri.MasrafMerkeziId = 0;
                try
                {
                    // Currency type, rate and foreign total are copied from the document. A
                    // failure here is ignored and leaves those fields as they were.
                    borcSatiri.DovizTuru = belgem.DovizTuru;
                    borcSatiri.DovizKuru = belgem.DovizKuru;
                    borcSatiri.DovizTutari = belgem.DovizGenelToplam;
                }
                catch
                {
                }
                detaylar.Add(borcSatiri);

                var alacakSatiri = new MuhasebeFisDetayi();
                alacakSatiri.Borc = (decimal)0;
                alacakSatiri.Alacak = tutar;
                alacakSatiri.HesapId = karsiHesap.Id;
                alacakSatiri.KarsiHesapId = cariHesap.Id;
                alacakSatiri.ProjeKoduId = projeId;
                alacakSatiri.MasrafMerkeziId = 0;
                try
                {
                    alacakSatiri.DovizTuru = belgem.DovizTuru;
                    alacakSatiri.DovizKuru = belgem.DovizKuru;
                    alacakSatiri.DovizTutari = belgem.DovizGenelToplam;
                }
                catch
                {
                }
                detaylar.Add(alacakSatiri);

                return true;
            }
            catch (Exception ex)
            {
                HataYaz("Kapalı fatura kredi kartı ödeme satırları eklenemedi. Hata: " + ex.Message);
                return false;
            }
        }
    }
}
