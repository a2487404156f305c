/*
 * Builds a list of accounting rows for one stored document by reading the document, its detail
 * lines and related records through the erp context, without writing anything. Each detail line
 * joined to its material yields an item row and a Kdv row, followed by optional Tevkifat, Kanunen
 * Kabul Edilmeyen and Ek Vergi rows. Each account comes from the line's own account ids or, when
 * those are missing, from a fixed chart code chosen by the document's Turu. After all lines, one
 * counter-account row is added for the whole document, and an İhraç Kayıtlı Kdv row ends the list
 * when that flag is set. Locals such as HesapId, HesapKodu and HesapAdi are shared across these
 * sections and reset before each row is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    /// <summary>
    /// Projects a persisted document (Belgeler + BelgeDetaylari) into a
    /// UI-independent list of accounting rows.
    /// </summary>
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Converts a persisted document into a list of ready-to-use accounting rows.
        /// Read-only projection: no persistence, no linked-behaviour save, no validation.
        /// Returns an empty list when the document cannot be resolved.
        /// </summary>
        internal List<DocumentAccountingRow> BulkInvoice(int BelgeId)
        {
            // Rows are appended in a fixed order: for each detail line the item row, its Kdv row
            // and any extra rows, then the document-level rows after the loop.
            List<DocumentAccountingRow> muhasebeHareketlerEksportList = new List<DocumentAccountingRow>();

            #region Required Values

            // One query by BelgeId; FirstOrDefault yields null when no document has this id.
            var belgem = erp.Belgeler.Where(x => x.BelgeId == BelgeId).FirstOrDefault();

            // Belgem may be null when the invoice id is unknown; mirror the legacy
            // "no rows" behaviour instead of crashing.
            if (belgem == null)
            {
                return new List<DocumentAccountingRow>();
            }

            // Cari is read only by the company-account section after the loop, and only when
            // AgentId resolves no account and neither Banka nor Personel is set.
            var Cari = erp.Cariler.Where(x => x.Id == belgem.CariId).FirstOrDefault();

            // When ResmiFaturaFarkli is true and ResmiFaturaCariId is positive, that record
            // replaces the document's own Cari; if it is not found, Cari becomes null and the
            // later Cari branch is skipped.
            if (belgem.ResmiFaturaFarkli == true && belgem.ResmiFaturaCariId > 0)
            {
                Cari = erp.Cariler.Where(x => x.Id == belgem.ResmiFaturaCariId).FirstOrDefault();
            }
            #endregion

            #region Selection Settings
            // These records are loaded once before the loop; BankaHesaplari and Personel are read
            // only by the company-account section.
            var BankaHesaplari = erp.BankaHesaplari.Where(x => x.ID == belgem.BankaHesapId).FirstOrDefault();
            // Personel is matched on the document's CariId.
            var Personel = erp.Personel.Where(x => x.PersonelId == belgem.CariId).FirstOrDefault();
            var Dovizturleri = erp.Dovizturleri.Where(x => x.Id == belgem.DovizTuruId).FirstOrDefault();
            #endregion

            #region Invoice Sentences
            // Turu is read with .Value outside any catch, so the document must carry a Turu; the
            // returned text is appended to every line's description and to the counter-account
            // description.
            var FaturaTuru = Fatura_Turu_SozelGetir(belgem.Turu.Value);
            // Holds the description for the current detail line; it is overwritten in each
            // iteration and reused by every row built for that line.
            var EksportFaturaDetay = "";
            #endregion

            #region Invoice Detals
            // The two from clauses with an equality where act as an inner join, so a detail line
            // whose MalzemeID matches no Malzemeler row produces no rows at all. The query is
            // deferred and runs when the foreach starts.
            var EksportFaturaListe = from belgedetay in erp.BelgeDetaylari
                                     where belgedetay.BelgeId == belgem.BelgeId
                                     from malzeme in erp.Malzemeler

                                     where malzeme.MalzemeId == belgedetay.MalzemeID

                                     select new
                                     {
                                         // Only these columns are projected, so any new value the
                                         // loop needs from a detail line must be added here.
                                         // DovizTuru is converted to text because the rows store
                                         // the currency as a string.
                                         belgedetay.ID,
                                         belgedetay.MuhasebeHesapAlis,
                                         belgedetay.MuhasebeHesapKdv,
                                         belgedetay.MuhasebeHesapSatisIade,
                                         belgedetay.MuhasebeHesapKabulEdilmeyen,
                                         belgedetay.MuhasebeHesapEkVergi,
                                         belgedetay.Net,
                                         belgedetay.Kdv,
                                         belgedetay.DovizTutar,
                                         belgedetay.DovizTutarKdv,
                                         MalzemeAdi = malzeme.Adi,
                                         DovizTuru = Convert.ToString(belgedetay.DovizTuru),
                                         belgedetay.MuhasebeHesapAlisKdv,
                                         belgedetay.MuhasebeHesapSatisKdv,
                                         belgedetay.MuhasebeHesapSatisIadeKdv,
                                         belgedetay.MuhasebeHesapAlimIadeKdv,
                                         belgedetay.EkVergiTutari,
                                         belgedetay.MasrafMerkeziId,
                                         belgedetay.ProjeId,
                                         belgedetay.TevfikatTutar,
                                         belgedetay.DovizKuru,
                                         belgedetay.BinekAracGiderleri,
                                     };

            // Shared by every row-building step in the loop and by the company-account section;
            // each step resets them first so that a value from an earlier row does not carry into
            // the next.
            int HesapId = 0;
            string HesapKodu = "";
            string HesapAdi = "";

            #region Invoice Detail
            // All rows built for one line carry detay.ID as their Id. Each iteration runs several
            // further queries against MuhasebeHesapPlani.
            foreach (var detay in EksportFaturaListe)
            {
                HesapId = 0;
                HesapKodu = "";
                HesapAdi = "";

                // The local Borc is the amount that ends up in the item row's Alacak field, while
                // Net ends up in its Borc field.
                decimal Borc = 0;
                decimal DovizTutari = 0;
                decimal DovizTutariKdv = 0;

                // Each nullable amount is read with .Value inside a try. A null value throws
                // InvalidOperationException, the empty catch swallows it, and the amount stays 0.
                try
                {
                    DovizTutari = detay.DovizTutar.Value;
                }
                catch
                {
                }

                try
                {
                    DovizTutariKdv = detay.DovizTutarKdv.Value;
                }
                catch
                {
                }

                try
                {
                    // Example: a material named A with Turu text T gives the description "A ,T".
                    EksportFaturaDetay = detay.MalzemeAdi + " ," + FaturaTuru;
                }
                catch
                {

                }
                // ek_vergi alone decides whether an Ek Vergi row is emitted. The amounts on that
                // row come separately from the Turu-specific EkKdv and EkKdvAlacak.
                decimal ek_vergi = 0;
                try
                {
                    ek_vergi = detay.EkVergiTutari.Value;
                }
                catch
                {

                }

                #region get Account
                // Each account is first looked up by the id stored on the detail line. The Turu
                // branches below replace only a missing account with a chart entry found by a
                // fixed Kod, so the line's own account always wins.
                var Alis = erp.MuhasebeHesapPlani.Where(x => x.Id == detay.MuhasebeHesapAlis).FirstOrDefault();
                var KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Id == detay.MuhasebeHesapKdv).FirstOrDefault();
                var SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Id == detay.MuhasebeHesapSatisIade).FirstOrDefault();
                var KabulEdilmeyen = erp.MuhasebeHesapPlani.Where(x => x.Id == detay.MuhasebeHesapKabulEdilmeyen).FirstOrDefault();

                var EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Id == detay.MuhasebeHesapEkVergi).FirstOrDefault();
                // TevfikatTutar is added to Kdv_Tutar for Turu 1, 3 and 4, becomes the Tevkifat
                // row amount for Turu below 6, and for Turu 7 to 9 moves the Kdv row onto the
                // SatisIade account.
                decimal TevfikatTutar = 0;
                try
                {
                    TevfikatTutar = detay.TevfikatTutar.Value;
                }
                catch
                {
                }
                #endregion

                // These amounts are set per Turu below. A branch that leaves one untouched, or a
                // Turu outside 1 to 9, leaves it at 0, and the matching row is then emitted with
                // zero amounts.
                decimal Net = 0;
                decimal Kdv_Tutar = 0;
                decimal KdvAlacak = 0;
                decimal TevkifatKdv = 0;
                decimal KanunenKabulEdilmeyen = 0;
                decimal EkKdv = 0;
                decimal EkKdvAlacak = 0;
                var Kdv_Hesap_Kodu = "";

                #region get Transition
                // Turu 1 puts the line's Net on the Borc side of the item row, and Kdv_Tutar
                // carries Kdv plus TevfikatTutar. Example: Net 1000, Kdv 180 and TevfikatTutar 60
                // give item Borc 1000, Kdv Borc 240 and Tevkifat Alacak 60.
                if (belgem.Turu == 1)
                {
                    Net = detay.Net.Value;
                    Borc = 0;

                    if (Alis == null)
                    {
                        // This is a fallback only. If the fixed Kod does not exist in
                        // MuhasebeHesapPlani, Alis stays null and the item row gets HesapId 0 with
                        // an empty code and name.
                        Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "153.02.04.0001").FirstOrDefault();
                    }

                    if (KdvHesap == null)
                    {
                        KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Kod == "191.99.99.0001").FirstOrDefault();
                    }
                    if (EkVergi == null)
                    {
                        EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == "153.03.03.0002").FirstOrDefault();
                    }
                    if (KabulEdilmeyen == null)
                    {
                        KabulEdilmeyen = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }
                    Kdv_Tutar = detay.Kdv.Value + TevfikatTutar;

                    try
                    {
                        EkKdv = detay.EkVergiTutari.Value;
                    }
                    catch (Exception)
                    {
                    }

                    EkKdvAlacak = 0;
                    KdvAlacak = 0;
                    TevkifatKdv = 0;
                    // KanunenKabulEdilmeyen becomes the Alacak of the Tevkifat row, not of the
                    // Kanunen Kabul Edilmeyen row, which uses BinekAracVergisi instead.
                    KanunenKabulEdilmeyen = TevfikatTutar;

                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "153.03.03.0002").FirstOrDefault();
                    }
                }
                else if (belgem.Turu == 2)
                {
                    // Turu 2 only supplies a SatisIade fallback. Net, Borc, Kdv_Tutar and the tax
                    // amounts stay 0, so its item, Kdv and any Ek Vergi rows carry zero amounts
                    // and the passenger-car split produces nothing.
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "320.02.01.0001").FirstOrDefault();
                    }
                }

                else if (belgem.Turu == 3)
                {
                    // Turu 3 uses the same amounts as Turu 1, but takes the Kdv account from the
                    // line's stored account codes instead of a fixed code.
                    Net = detay.Net.Value;
                    Borc = 0;

                    if (Alis == null)
                    {
                        Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "153.02.04.0001").FirstOrDefault();
                    }

                    // MuhasebeHesapSatisIadeKdv holds a Kod and is matched against Kod, not Id.
                    // Only an empty string switches the lookup to MuhasebeHesapAlisKdv.
                    Kdv_Hesap_Kodu = "";
                    try
                    {
                        Kdv_Hesap_Kodu = detay.MuhasebeHesapSatisIadeKdv;
                    }
                    catch
                    {

                    }
                    if (Kdv_Hesap_Kodu == "")
                    {
                        Kdv_Hesap_Kodu = detay.MuhasebeHesapAlisKdv;
                    }

                    if (KdvHesap == null)
                    {
                        KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Kod == Kdv_Hesap_Kodu).FirstOrDefault();
                    }

                    if (EkVergi == null)
                    {
                        // The EkVergi fallback reuses the same SatisIade Kdv code that the Kdv
                        // account lookup above uses.
                        EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesapSatisIadeKdv).FirstOrDefault();
                    }
                    try
                    {
                        EkKdv = detay.EkVergiTutari.Value;
                    }
                    catch (Exception)
                    {
                    }
                    EkKdvAlacak = 0;
                    Kdv_Tutar = detay.Kdv.Value + TevfikatTutar;
                    KdvAlacak = 0;
                    TevkifatKdv = 0;
                    KanunenKabulEdilmeyen = TevfikatTutar;
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "120.01.04.0002").FirstOrDefault();
                    }
                }

                else if (belgem.Turu == 4)
                {
                    // Turu 4 uses the Turu 1 amounts exactly; only the fallback codes differ.
                    Net = detay.Net.Value;
                    Borc = 0;

                    if (Alis == null)
                    {
                        Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "153.99.99.0001").FirstOrDefault();
                    }
                    if (KdvHesap == null)
                    {
                        KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Kod == "191.99.99.0002").FirstOrDefault();
                    }
                    if (EkVergi == null)
                    {
                        EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }
                    try
                    {
                        EkKdv = detay.EkVergiTutari.Value;
                    }
                    catch (Exception)
                    {
                    }
                    EkKdvAlacak = 0;
                    Kdv_Tutar = detay.Kdv.Value + TevfikatTutar;
                    KdvAlacak = 0;
                    TevkifatKdv = 0;
                    KanunenKabulEdilmeyen = TevfikatTutar;
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }
                }
                else if (belgem.Turu == 5)
                {
                    // Turu 5, like Turu 2, only sets a SatisIade fallback and leaves every amount
                    // at 0.
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "651.10.10.0002").FirstOrDefault();
                    }
                }
                else if (belgem.Turu == 6)
                {
                    // From Turu 6 on, the sides flip. The line's Net goes to the local Borc, which
                    // becomes the item row's Alacak; Kdv goes to KdvAlacak and the additional tax
                    // to EkKdvAlacak. Example: Net 500 and Kdv 90 give item Alacak 500 and Kdv
                    // Alacak 90.
                    Net = 0;
                    Borc = detay.Net.Value;

                    if (Alis == null)
                    {
                        Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "120.01.04.0002").FirstOrDefault();
                    }



                    // Turu 6 mirrors Turu 3: the Kdv account code comes from
                    // MuhasebeHesapAlimIadeKdv, or from MuhasebeHesapSatisKdv when that is an
                    // empty string.
                    Kdv_Hesap_Kodu = "";
                    try
                    {
                        Kdv_Hesap_Kodu = detay.MuhasebeHesapAlimIadeKdv;
                    }
                    catch
                    {

                    }
                    if (Kdv_Hesap_Kodu == "")
                    {
                        Kdv_Hesap_Kodu = detay.MuhasebeHesapSatisKdv;
                    }
                    if (KdvHesap == null)
                    {
                        KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Kod == Kdv_Hesap_Kodu).FirstOrDefault();
                    }
                    if (EkVergi == null)
                    {
                        EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesapAlimIadeKdv).FirstOrDefault();
                    }
                    try
                    {
                        EkKdvAlacak = detay.EkVergiTutari.Value;
                    }
                    catch (Exception)
                    {
                    }
                    EkKdv = 0;
                    Kdv_Tutar = 0;
                    KdvAlacak = detay.Kdv.Value;
                    TevkifatKdv = TevfikatTutar;
                    KanunenKabulEdilmeyen = 0;
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }
                }
                else if (belgem.Turu == 7)
                {
                    // Turu 7 uses the Turu 6 amounts with fixed fallback codes.
                    Net = 0;
                    Borc = detay.Net.Value;

                    if (Alis == null)
                    {
                        Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "601.10.10.0002").FirstOrDefault();
                    }
                    if (KdvHesap == null)
                    {
                        KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Kod == "391.10.99.0027").FirstOrDefault();
                    }
                    if (EkVergi == null)
                    {
                        EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }

                    try
                    {
                        EkKdvAlacak = detay.EkVergiTutari.Value;
                    }
                    catch (Exception)
                    {
                    }

                    EkKdv = 0;
                    Kdv_Tutar = 0;
                    KdvAlacak = detay.Kdv.Value;
                    TevkifatKdv = TevfikatTutar;
                    KanunenKabulEdilmeyen = 0;
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }
                }


                else if (belgem.Turu == 8)
                {
                    // Turu 8 and Turu 9 choose the item account fallback by DisTicaret. Both sides
                    // of the if assign the same Net and Borc; only the fallback Kod differs.
                    if (belgem.DisTicaret == true)
                    {
                        Net = 0;
                        Borc = detay.Net.Value;

                        if (Alis == null)
                        {
                            Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "730.01.02").FirstOrDefault();
                        }

                    }
                    else
                    {
                        Net = 0;
                        Borc = detay.Net.Value;

                        if (Alis == null)
                        {
                            Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "101.01.7").FirstOrDefault();
                        }
                    }


                    if (KdvHesap == null)
                    {
                        KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Kod == "673.01.02").FirstOrDefault();
                    }
                    if (EkVergi == null)
                    {
                        EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == "120.01.04.0002").FirstOrDefault();
                    }

                    try
                    {
                        EkKdvAlacak = detay.EkVergiTutari.Value;
                    }
                    catch (Exception)
                    {
                    }

                    EkKdv = 0;
                    Kdv_Tutar = 0;
                    KdvAlacak = detay.Kdv.Value;
                    TevkifatKdv = TevfikatTutar;
                    KanunenKabulEdilmeyen = 0;
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }
                }

                else if (belgem.Turu == 9)
                {
                    if (belgem.DisTicaret == true)
                    {
                        Net = 0;
                        Borc = detay.Net.Value;

                        if (Alis == null)
                        {
                            Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "730.01.2").FirstOrDefault();
                        }

                    }
                    else
                    {
                        Net = 0;
                        Borc = detay.Net.Value;

                        if (Alis == null)
                        {
                            Alis = erp.MuhasebeHesapPlani.Where(x => x.Kod == "153.02.04.0001").FirstOrDefault();
                        }
                    }


                    if (KdvHesap == null)
                    {
                        KdvHesap = erp.MuhasebeHesapPlani.Where(x => x.Kod == "673.01.02").FirstOrDefault();
                    }
                    if (EkVergi == null)
                    {
                        EkVergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == "120.01.04.0002").FirstOrDefault();
                    }

                    try
                    {
                        EkKdvAlacak = detay.EkVergiTutari.Value;
                    }
                    catch (Exception)
                    {
                    }
                    EkKdv = 0;
                    Kdv_Tutar = 0;
                    KdvAlacak = detay.Kdv.Value;
                    TevkifatKdv = TevfikatTutar;
                    KanunenKabulEdilmeyen = 0;
                    if (SatisIade == null)
                    {
                        SatisIade = erp.MuhasebeHesapPlani.Where(x => x.Kod == "770.06.20").FirstOrDefault();
                    }
                }
                #endregion

                // The account is read again by Id. When no entry matches, mhp is null, the
                // NullReferenceException from reading Kod is caught, and the code and name stay
                // empty.
                if (Alis != null)
                {
                    HesapId = Alis.Id;
                }
                var mhp = erp.MuhasebeHesapPlani.Where(x => x.Id == HesapId).FirstOrDefault();
                try
                {
                    HesapKodu = mhp.Kod;
                    HesapAdi = mhp.Adi;
                }
                catch { }
                // For flagged lines of Turu 1 to 4, 30 percent of Net and of Kdv_Tutar move into
                // BinekAracVergisi and 70 percent remain. Example: Net 1000 and Kdv_Tutar 240 give
                // BinekAracVergisi 372, Net 700 and Kdv_Tutar 168. This runs before the item and
                // Kdv rows are built, so both rows carry the reduced amounts.
                decimal BinekAracVergisi = 0;
                try
                {
                    //--- BinekAraç Gideri
                    if (detay.BinekAracGiderleri == true)
                    {
                        if (belgem.Turu == 1 || belgem.Turu == 3 || belgem.Turu == 2 || belgem.Turu == 4)
                        {
                            BinekAracVergisi = (Net / 100 * 30) + (Kdv_Tutar / 100 * 30);
                            Net = Net / 100 * 70;
                            Kdv_Tutar = Kdv_Tutar / 100 * 70;
                        }
                    }
                }
                catch
                {
                }
                #region Form List
                // This is the item row, KalemTuru 0. Net goes into Borc and the local Borc into
                // Alacak, so at most one side is non-zero. DovizTutari is the line's currency
                // amount, which the passenger-car split does not reduce.
                muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                {

                    HesapKodu = HesapKodu,
                    HesapAdi = HesapAdi,
                    Aciklama = EksportFaturaDetay,
                    Alacak = Borc,
                    Borc = Net,
                    DovizTuru = detay.DovizTuru,
                    DovizTutari = DovizTutari,
                    HesapId = HesapId,
                    Id = detay.ID,
                    KalemTuru = 0,
                    Tipi = "Mal/Hizmet",
                    MasrafMerkeziId = detay.MasrafMerkeziId,
                    ProjeKoduId = detay.ProjeId,

                });
                #endregion

                #region Eksport Kdv

                // For Turu 7 to 9 with a positive TevfikatTutar, the Kdv row is posted against
                // SatisIade as KalemTuru 5 "Tevkifat Kdv". In every other case it is posted
                // against KdvHesap as KalemTuru 1.
                HesapId = 0;
                HesapKodu = "";
                HesapAdi = "";
                if (belgem.Turu == 7 || belgem.Turu == 9 || belgem.Turu == 8)
                {
                    if (TevfikatTutar > 0)
                    {
                        if (SatisIade != null)
                        {
                            HesapId = SatisIade.Id;
                        }
                        // When SatisIade is null, HesapId stays 0, olist comes back null, and the
                        // catch leaves the code and name empty while the row is still added.
                        var olist = erp.MuhasebeHesapPlani.Where(x => x.Id == HesapId).FirstOrDefault();

                        try
                        {
                            HesapKodu = olist.Kod;
                            HesapAdi = olist.Adi;
                        }
                        catch { }

                        muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                        {
                            HesapKodu = HesapKodu,
                            HesapAdi = HesapAdi,
                            Aciklama = EksportFaturaDetay,
                            Alacak = KdvAlacak,
                            Borc = Kdv_Tutar,
                            DovizTuru = detay.DovizTuru,
                            DovizTutari = DovizTutariKdv,
                            HesapId = HesapId,
                            Id = detay.ID,
                            KalemTuru = 5,
                            Tipi = "Tevkifat Kdv",
                            MasrafMerkeziId = detay.MasrafMerkeziId,
                            ProjeKoduId = detay.ProjeId,
                        });
                    }
                    else
                    {
                        // Here the code and name are read straight from KdvHesap. A null KdvHesap
                        // leaves HesapId at 0 and, through the catch, both fields empty.
                        if (KdvHesap != null)
                        {
                            HesapId = KdvHesap.Id;
                        }
                        var secilenHesap = erp.MuhasebeHesapPlani.Where(x => x.Id == HesapId).FirstOrDefault();
                        try
                        {
                            HesapKodu = KdvHesap.Kod;
                            HesapAdi = KdvHesap.Adi;
                        }
                        catch { }

                        muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                        {

                            HesapKodu = HesapKodu,
                            HesapAdi = HesapAdi,
                            Aciklama = EksportFaturaDetay,
                            Alacak = KdvAlacak,
                            Borc = Kdv_Tutar,
                            DovizTuru = detay.DovizTuru,
                            DovizTutari = DovizTutariKdv,
                            HesapId = HesapId,
                            Id = detay.ID,
                            KalemTuru = 1,
                            Tipi = "Kdv",
                            MasrafMerkeziId = detay.MasrafMerkeziId,
                            ProjeKoduId = detay.ProjeId,
                        });
                    }
                }
                else
                {
                    // Turu 1 to 6, and any other Turu value, take this path.
                    if (KdvHesap != null)
                    {
                        HesapId = KdvHesap.Id;
                    }
                    var secilenHesap = erp.MuhasebeHesapPlani.Where(x => x.Id == HesapId).FirstOrDefault();
                    try
                    {
                        HesapKodu = KdvHesap.Kod;
                        HesapAdi = KdvHesap.Adi;
                    }
                    catch { }

                    muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                    {
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = EksportFaturaDetay,
                        Alacak = KdvAlacak,
                        Borc = Kdv_Tutar,
                        DovizTuru = detay.DovizTuru,
                        DovizTutari = DovizTutariKdv,
                        HesapId = HesapId,
                        Id = detay.ID,
                        KalemTuru = 1,
                        Tipi = "Kdv",
                        MasrafMerkeziId = detay.MasrafMerkeziId,
                        ProjeKoduId = detay.ProjeId,
                    });
                }

                //--- Tevkifat
                if (TevfikatTutar > 0)
                {
                    // Only Turu below 6 get a separate Tevkifat row, always on a fixed Kod. For
                    // Turu 1, 3 and 4 it carries TevfikatTutar on Alacak, the same amount that was
                    // added to Kdv_Tutar; for Turu 2 and 5 both sides are 0.
                    if (belgem.Turu < 6)
                    {
                        HesapId = 0;
                        HesapKodu = "";
                        HesapAdi = "";

                        // If the fixed Kod is missing, o is null, the catch keeps HesapId at 0
                        // with an empty code and name, and the row is still added.
                        var o = erp.MuhasebeHesapPlani.Where(x => x.Kod == "191.16.01.00006").FirstOrDefault();
                        try
                        {
                            HesapKodu = o.Kod;
                            HesapAdi = o.Adi;
                            HesapId = o.Id;
                        }
                        catch
                        {
                        }

                        muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                        {
                            HesapKodu = HesapKodu,
                            HesapAdi = HesapAdi,
                            Aciklama = EksportFaturaDetay,
                            Alacak = KanunenKabulEdilmeyen,
                            Borc = TevkifatKdv,
                            DovizTuru = detay.DovizTuru,
                            DovizTutari = DovizTutariKdv,
                            HesapId = HesapId,
                            Id = detay.ID,
                            KalemTuru = 5,
                            Tipi = "Tevkifat",
                            MasrafMerkeziId = detay.MasrafMerkeziId,
                            ProjeKoduId = detay.ProjeId,
                        });
                    }
                }


                // This row is emitted only when the passenger-car split moved a positive amount.
                // Its account is KabulEdilmeyen, which only Turu 1 fills from a fixed Kod when the
                // line has none. DovizTutari divides the amount by the line's DovizKuru; for
                // example, 372 at rate 37.2 gives 10.
                if (BinekAracVergisi > 0)
                {
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";
                    if (KabulEdilmeyen != null)
                    {
                        HesapId = KabulEdilmeyen.Id;
                    }

                    var secilenHesap = erp.MuhasebeHesapPlani.Where(x => x.Id == HesapId).FirstOrDefault();
                    try
                    {
                        HesapKodu = secilenHesap.Kod;
                        HesapAdi = secilenHesap.Adi;
                    }
                    catch { }

                    muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                    {
                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = EksportFaturaDetay,
                        Alacak = 0,
                        Borc = BinekAracVergisi,
                        DovizTuru = detay.DovizTuru,
                        DovizTutari = BinekAracVergisi / detay.DovizKuru.Value,
                        HesapId = HesapId,
                        Id = detay.ID,
                        KalemTuru = 6,
                        Tipi = "Kanunen Kabul Edilmeyen",
                        MasrafMerkeziId = detay.MasrafMerkeziId,
                        ProjeKoduId = detay.ProjeId,

                    });
                }

                // This row is emitted whenever the line's EkVergiTutari is positive, whatever the
                // Turu. Turu 1, 3 and 4 put the amount on Borc, Turu 6 to 9 put it on Alacak, and
                // Turu 2, 5 or any other value leave both sides at 0. DovizTutari is ek_vergi
                // divided by DovizKuru.
                if (ek_vergi > 0)
                {
                    HesapId = 0;
                    HesapKodu = "";
                    HesapAdi = "";

                    if (EkVergi != null)
                    {
                        HesapId = EkVergi.Id;
                    }

                    var secilenHesap = erp.MuhasebeHesapPlani.Where(x => x.Id == HesapId).FirstOrDefault();
                    try
                    {
                        HesapKodu = secilenHesap.Kod;
                        HesapAdi = secilenHesap.Adi;
                    }
                    catch { }

                    muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                    {

                        HesapKodu = HesapKodu,
                        HesapAdi = HesapAdi,
                        Aciklama = EksportFaturaDetay,
                        Alacak = EkKdvAlacak,
                        Borc = EkKdv,
                        DovizTuru = detay.DovizTuru,
                        DovizTutari = ek_vergi / detay.DovizKuru.Value,
                        HesapId = HesapId,
                        Id = detay.ID,
                        KalemTuru = 2,
                        Tipi = "Ek Vergi",
                        MasrafMerkeziId = detay.MasrafMerkeziId,
                        ProjeKoduId = detay.ProjeId,

                    });

                }
                #endregion
            }
            #endregion
            #endregion


            #region Company  Account

            // After the loop, one counter-account row is built for the whole document. Aciklama
            // collects the name and code of the record the account came from.
            string Muhasebekodu = "";
            HesapId = 0;
            HesapKodu = "";
            HesapAdi = "";
            Muhasebekodu = "";
            string Aciklama = "";

            // When AgentId matches a chart Id, that account overrides every other source and Tipi
            // stays "Cari Hesap". Otherwise the sources are tried in order: Banka, Personel, a
            // resolved Cari, Pesin, PesinKart, PesinVisaPos. Because a resolved Cari comes before
            // Pesin, the cash, card and POS sources are used only when no Cari record was found.
            var agentInfo = erp.MuhasebeHesapPlani.Where(x => x.Id == belgem.AgentId).FirstOrDefault();
            string Tipi = "Cari Hesap";
            if (agentInfo == null)
            {
                if (belgem.Banka == true)
                {
                    Tipi = "Banka Hesabı";
                    if (BankaHesaplari != null)
                    {
                        Muhasebekodu = BankaHesaplari.MuhasebeKoduNakit;
                        Aciklama = BankaHesaplari.HesapAdi + "," + BankaHesaplari.HesapKodu;
                    }
                }
                else if (belgem.Personel == true)
                {
                    Tipi = "Personel Hesabı";
                    if (Personel != null)
                    {
                        Muhasebekodu = Personel.MuhasebeKodu;
                        Aciklama = Personel.Adi + "," + Personel.Kodu;
                    }
                }
                else if (Cari != null)
                {
                    Muhasebekodu = Cari.MuhasebeKodu;
                    Aciklama = Cari.Adi + "," + Cari.Kodu;
                }
                else if (belgem.Pesin == true)
                {
                    Tipi = "Kasa Hesabı";
                    var KasaKarti = erp.KasaKartlari.Where(x => x.ID == belgem.KasaId).FirstOrDefault();
                    if (KasaKarti != null)
                    {
                        Muhasebekodu = KasaKarti.MuhasebeKodu;
                        Aciklama = KasaKarti.Adi + "," + KasaKarti.KasaKodu;
                    }
                }
                else if (belgem.PesinKart == true)
                {
                    Tipi = "Kredi Kartı";
                    // Card and POS records each point to a bank account, and that bank account's
                    // MuhasebeKoduNakit is the code used.
                    var KrediKartlari = erp.KrediKartlari.Where(x => x.Id == belgem.KrediKartiId).FirstOrDefault();
                    if (KrediKartlari != null)
                    {
                        var BankaBilgi = erp.BankaHesaplari.Where(b => b.ID == KrediKartlari.BankaHesapId).FirstOrDefault();
                        if (BankaBilgi != null)
                        {
                            Muhasebekodu = BankaBilgi.MuhasebeKoduNakit;
                            Aciklama = BankaBilgi.HesapAdi + "," + BankaBilgi.HesapKodu;
                        }
                    }
                }

                else if (belgem.PesinVisaPos == true)
                {
                    Tipi = "Visa Pos";
                    var VisaPoslar = erp.VisaPoslar.Where(x => x.PosId == belgem.VisaPosId).FirstOrDefault();
                    if (VisaPoslar != null)
                    {
                        var BankaBilgi = erp.BankaHesaplari.Where(b => b.ID == VisaPoslar.BankaHesapId).FirstOrDefault();
                        if (BankaBilgi != null)
                        {
                            Muhasebekodu = BankaBilgi.MuhasebeKoduNakit;
                            Aciklama = BankaBilgi.HesapAdi + "," + BankaBilgi.HesapKodu;
                        }
                    }
                }
                // The chosen code is resolved to a chart entry by Kod. When this lookup returns
                // null, agentInfo stays null and the row gets HesapId 0 with an empty code and
                // name.
                agentInfo = erp.MuhasebeHesapPlani.Where(x => x.Kod == Muhasebekodu).FirstOrDefault();
            }

            //--------------- Write Hareket Start
            #region Write Account list
            if (agentInfo != null)
            {
                HesapId = agentInfo.Id;
                HesapAdi = agentInfo.Adi;
                HesapKodu = agentInfo.Kod;
            }

            decimal IhracKayitliKdv = 0;
            try
            {
                IhracKayitliKdv = belgem.IhracKayitliKdv.Value;
            }
            catch
            {
            }

            decimal CariAlacak = 0;
            decimal CariBorc = 0;

            // IhracKayitliKdv is taken out of the grand total. Example: GenelToplam 1180 with
            // IhracKayitliKdv 180 puts 1000 on the counter-account row.
            var anagrandTotal = belgem.GenelToplam.GetValueOrDefault() - IhracKayitliKdv;

            // Turu up to 5 put the total on Alacak and higher Turu put it on Borc, the opposite
            // side to each branch's item rows.
            if (belgem.Turu <= 5)
            {
                CariBorc = 0;
                CariAlacak = anagrandTotal;
            }
            else
            {
                CariAlacak = 0;
                CariBorc = anagrandTotal;
            }

            // d1 defaults to "TRY". When the currency record is missing, the
            // NullReferenceException is caught and the default stays.
            var d1 = "TRY";

            try
            {
                d1 = erp.Dovizturleri.Where(x => x.Id == belgem.DovizTuruId).FirstOrDefault().MerkezBankasıKodu;
            }
            catch
            {
            }

            decimal DovizTutarGenelToplam = 0;
            // A null DovizGenelToplam falls back to GenelToplam.
            try
            {
                DovizTutarGenelToplam = belgem.DovizGenelToplam.Value;
            }
            catch
            {
                DovizTutarGenelToplam = belgem.GenelToplam.Value;
            }

            // This is the counter-account row, KalemTuru 3. Its Id is the BelgeId rather than a
            // detail ID, and MasrafMerkeziId and ProjeKoduId are 0.
            muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
            {

                HesapKodu = HesapKodu,
                HesapAdi = HesapAdi,
                Aciklama = FaturaTuru + " " + Aciklama,
                Alacak = CariAlacak,
                Borc = CariBorc,
                DovizTuru = d1,
                DovizTutari = DovizTutarGenelToplam,
                HesapId = HesapId,
                Id = belgem.BelgeId,
                KalemTuru = 3,
                Tipi = Tipi,
                MasrafMerkeziId = 0,
                ProjeKoduId = 0,
            });
            #endregion
            #endregion
            #region 


            // This runs only when IhracKayitli is true. A first fixed Kod is tried, then a second
            // one; if neither exists, the row is still added with HesapId 0. Borc reads
            // IhracKayitliKdv.Value outside any catch, so that value must be present when the flag
            // is set.
            if (belgem.IhracKayitli == true)
            {
                var m2 = erp.MuhasebeHesapPlani.Where(x => x.Kod == "195.01.01.0001").FirstOrDefault();

                if (m2 == null)
                {
                    m2 = erp.MuhasebeHesapPlani.Where(x => x.Kod == "195.01.01.0002").FirstOrDefault();
                }

                HesapId = 0;
                HesapKodu = "";
                HesapAdi = "";
                if (m2 != null)
                {
                    HesapId = m2.Id;
                    HesapAdi = m2.Adi;
                    HesapKodu = m2.Kod;
                }

                muhasebeHareketlerEksportList.Add(new DocumentAccountingRow
                {

                    HesapKodu = HesapKodu,
                    HesapAdi = HesapAdi,
                    Aciklama = "İhrac Kayıtlı Kdv",
                    Alacak = 0,
                    Borc = belgem.IhracKayitliKdv.Value,
                    DovizTuru = d1,
                    DovizTutari = DovizTutarGenelToplam,
                    HesapId = HesapId,
                    Id = belgem.BelgeId,
                    KalemTuru = 4,
                    Tipi = "İhraç Kayıtlı Kdv",
                    MasrafMerkeziId = 0,
                    ProjeKoduId = 0,
                });
            }
            #endregion


            // For any resolved document, the list holds at least the counter-account row, even
            // when the document has no detail lines.
            return muhasebeHareketlerEksportList;

        }
    }
}
