/*
 * Turns one fixed-asset document into an accounting slip. It reads the document header, its
 * counterparty and its detail lines joined to the asset records. It then builds debit and credit
 * rows for purchase documents (type 1) or sale documents (type 5) and hands the rows to
 * MuhasebeFisiKaydetDemirbasBelgesi. Progress and problems go out through LogYaz and HataYaz
 * rather than exceptions. Any missing account code stops the run before anything is saved, because
 * the slip is only saved after all rows are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        /// <summary>
        /// Posts the document with the given BelgeId. It returns quietly in every case; callers
        /// learn the outcome only from the LogYaz or HataYaz messages it writes.
        /// </summary>
        private void DemirbasMuhasebelestirDetay(int BelgeId)
        {
            // Everything runs inside one try, so a missing document, counterparty or account
            // record throws a null-reference exception. That exception ends up as a single HataYaz
            // line with its message, and no slip is saved.
            try
            {
                // If no document matches, belgem is null and the next line throws into the outer
                // catch.
                var belgem = AssetSource.DemirbasBelgeleri.Where(i => i.BelgeId == BelgeId).FirstOrDefault();
                // Documents already flagged Muhasebelesti are left untouched, before any further
                // lookup, so calling this again for the same id produces no second slip.
                if (belgem.Muhasebelesti == true) return;
                // The counterparty supplies both the account code checked below and the HesapId
                // used as the cash-side account of the slip.
                var carim = erp.Cariler.Where(i => i.Id == belgem.CariId).FirstOrDefault();
                var cariadi_str = "";
                string Muhasebekodu = "";
                var dovizturum = erp.Dovizturleri.Where(i => i.Id == belgem.DovizTuru).FirstOrDefault();

                // Cross join plus filter, acting as an inner join on MalzemeId. A detail with no
                // matching asset produces no row, and a detail matching two assets produces two
                // rows. The query is deferred and only runs when the foreach below enumerates it.
                var detaygecici = AssetSource.DemirbasBelgeDetaylari
                .Where(i => i.BelgeId == BelgeId)
                .SelectMany(
                belgedetay => AssetSource.Demirbaslar,
                  (belgedetay, malzeme) => new { belgedetay, malzeme })
                .Where(a => a.belgedetay.MalzemeId == a.malzeme.MalzemeId)
                .Select(a => new
                {
                    a.belgedetay.Net,
                    a.belgedetay.Kdv,
                    a.belgedetay.GenelTutar,
                    a.belgedetay.IskTutari,
                    a.malzeme.Adi,
                    a.belgedetay.Miktar,
                    a.belgedetay.MasrafMerkeziId,
                    a.belgedetay.ProjeId,
                    a.belgedetay.EkVergiTutari,
                    a.malzeme.MuhasebeHesabi,
                    a.malzeme.MuhasebeHesapAlisKdv,
                    a.malzeme.MuhasebeHesapDiger,
                    a.malzeme.MuhasebeHesapSatisKdv,
                    a.belgedetay.DovizKuru,
                    a.belgedetay.DovizTuru,
                    a.belgedetay.DovizGenelTutar });
                // Throws into the outer catch when the counterparty was not found.
                Muhasebekodu = carim.MuhasebeKodu;
                // Name and code, comma-separated, are appended to the slip description passed to
                // the save call.
                cariadi_str = carim.Adi + "," + carim.Kodu;

                // This check runs before the type branches, so even a document of an unhandled
                // type logs a missing-code error here.
                if (Muhasebekodu == null || Muhasebekodu == "")
                {
                    HataYaz(belgem.No + " Numaları " + Fatura_Turu_SozelGetir((short)belgem.Turu) + " Faturasında Muhasebe Kodu Eksik.");
                    return;
                }
                #region Demirbaş Alım Fişi
                // Purchase branch: asset, extra-tax and purchase VAT lines are debits, and a
                // single credit row carries the document total.
                if (belgem.Turu == 1)
                {
                    // Looked up by Id, so an unmatched HesapId leaves kasahesabim null. The first
                    // .Id access then throws into the outer catch.
                    var kasahesabim = erp.MuhasebeHesapPlani.Where(x => x.Id == carim.HesapId).FirstOrDefault();
                    var MuhasebeFisDetaylari = new List<MuhasebeFisDetayi>();
                    // Each detail line adds up to three debit rows, in this order: net on the
                    // asset account, extra tax if positive, then VAT. For example, Net 1000,
                    // EkVergiTutari 50 and Kdv 180 give debits of 1000, 50 and 180.
                    foreach (var detay in detaygecici)
                    {
                        var muhasebefisdetay = new MuhasebeFisDetayi();
                        // Accounts are matched by their Kod string against the code stored on the
                        // asset record, not by id.
                        var ana = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesabi).FirstOrDefault();
                        if (ana != null)
                        {
                            // .Value on a null Net throws and ends the whole run through the outer
                            // catch, unlike the optional fields below.
                            muhasebefisdetay.Borc = detay.Net.Value;
                            muhasebefisdetay.Alacak = 0;
                            muhasebefisdetay.HesapId = ana.Id;
                            muhasebefisdetay.KarsiHesapId = kasahesabim.Id;
                            // Each optional field is set in its own try, so a null cost centre or
                            // project only skips that one property and the row is still added.
                            try
                            {
                                muhasebefisdetay.MasrafMerkeziId = detay.MasrafMerkeziId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay.ProjeKoduId = detay.ProjeId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay.DovizTuru = detay.DovizTuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay.DovizKuru = detay.DovizKuru;
                            }
                            catch { }
                            // The foreign amount is the local amount divided by the line's rate.
                            // For example, Net 1000 at DovizKuru 20 gives 50. If the division
                            // throws, DovizTutari keeps whatever the new row started with.
                            try
                            {
                                muhasebefisdetay.DovizTutari = detay.Net.Value / detay.DovizKuru;
                            }
                            catch { }
                            // Only the net rows set YuvarlamaUygulanabilir; the tax, VAT and
                            // balancing rows leave it as created.
                            muhasebefisdetay.YuvarlamaUygulanabilir = true;
                            MuhasebeFisDetaylari.Add(muhasebefisdetay);
                        }
                        else
                        {
                            // Returning here abandons every row built so far. The slip is saved
                            // only after the loop, so nothing is posted for this document.
                            HataYaz(belgem.No + " Numaralı Demirbaş Alım Faturası" + " Muhasebe Kodu Eksik Satırları Var Malzeme Ana Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                        // A null EkVergiTutari makes .Value throw, the catch keeps 0, and no
                        // extra-tax row is written.
                        var ekvergitutari = (decimal)0;
                        try
                        {
                            ekvergitutari = detay.EkVergiTutari.Value;
                        }
                        catch { }
                        if (ekvergitutari > 0)
                        {
                            var muhasebefisdetay2 = new MuhasebeFisDetayi();
                            // The extra tax goes to the asset's MuhasebeHesapDiger account when
                            // that code exists, otherwise to the same main account as the net
                            // amount.
                            var hesapvergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesapDiger).FirstOrDefault();
                            if (hesapvergi == null)
                            {
                                hesapvergi = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesabi).FirstOrDefault();
                            }
                            muhasebefisdetay2.Borc = ekvergitutari;
                            muhasebefisdetay2.Alacak = 0;
                            // If neither code matched, hesapvergi is null, this assignment throws
                            // and is swallowed, and the row is still added without a HesapId being
                            // set.
                            try
                            {
                                muhasebefisdetay2.HesapId = hesapvergi.Id;
                            }
                            catch { }
                            muhasebefisdetay2.KarsiHesapId = kasahesabim.Id;
                            try
                            {
                                muhasebefisdetay2.MasrafMerkeziId = detay.MasrafMerkeziId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay2.ProjeKoduId = detay.ProjeId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay2.DovizTuru = detay.DovizTuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay2.DovizKuru = detay.DovizKuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay2.DovizTutari = ekvergitutari / detay.DovizKuru;
                            }
                            catch { }
                            MuhasebeFisDetaylari.Add(muhasebefisdetay2);
                        }
                        // The VAT row is required. Without a purchase VAT account, the run logs
                        // the asset name and stops, as for the main account.
                        var muhasebefisdetay1 = new MuhasebeFisDetayi();
                        var hesapkdv = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesapAlisKdv).FirstOrDefault();
                        if (hesapkdv != null)
                        {
                            // Kdv is read with .Value, so a null VAT amount throws into the outer
                            // catch rather than being skipped.
                            muhasebefisdetay1.Borc = detay.Kdv.Value;
                            muhasebefisdetay1.Alacak = 0;
                            muhasebefisdetay1.HesapId = hesapkdv.Id;
                            muhasebefisdetay1.KarsiHesapId = kasahesabim.Id;
                            try
                            {
                                muhasebefisdetay1.MasrafMerkeziId = detay.MasrafMerkeziId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.ProjeKoduId = detay.ProjeId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.DovizTuru = detay.DovizTuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.DovizKuru = detay.DovizKuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.DovizTutari = detay.Kdv.Value / detay.DovizKuru;
                            }
                            catch { }
                            MuhasebeFisDetaylari.Add(muhasebefisdetay1);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı  Demirbaş Alım Faturası" + " Muhasebe Kodu Eksik Satırları Var Kdv Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                    }
                    // One balancing credit row on the counterparty account closes the slip. It
                    // uses the header's GenelToplam instead of summing the rows, so the slip
                    // balances only when that total equals the debits. In the example above, 1230
                    // against 1000 + 50 + 180.
                    var muhasebefisdetay3 = new MuhasebeFisDetayi();
                    muhasebefisdetay3.Borc = 0;
                    muhasebefisdetay3.Alacak = belgem.GenelToplam.Value;
                    muhasebefisdetay3.HesapId = kasahesabim.Id;
                    muhasebefisdetay3.KarsiHesapId = kasahesabim.Id;
                    // Cost centre and project start at 0 because this row is not tied to a single
                    // detail line.
                    muhasebefisdetay3.MasrafMerkeziId = 0;
                    muhasebefisdetay3.ProjeKoduId = 0;
                    try
                    {
                        // Takes the project of the first row that has a positive ProjeKoduId. When
                        // none has one, FirstOrDefault returns the type's default.
                        muhasebefisdetay3.ProjeKoduId = MuhasebeFisDetaylari.Where(d => d.ProjeKoduId > 0).Select(d => d.ProjeKoduId)
                            .FirstOrDefault();
                    }
                    catch { }
                    try
                    {
                        muhasebefisdetay3.DovizTuru = belgem.DovizTuru;
                    }
                    catch { }
                    try
                    {
                        muhasebefisdetay3.DovizKuru = belgem.DovizKuru;
                    }
                    catch { }
                    // The foreign total comes straight from the header's DovizGenelToplam rather
                    // than being derived from the rate, unlike the detail rows.
                    try
                    {
                        muhasebefisdetay3.DovizTutari = belgem.DovizGenelToplam;
                    }
                    catch { }
                    MuhasebeFisDetaylari.Add(muhasebefisdetay3);

                    // Date, document id, description, rows and the GizliBelge flag are passed on.
                    // The return value only chooses between the success log and the error message.
                    // belgem.Tarih.Value throws when the date is null.
                    if (MuhasebeFisiKaydetDemirbasBelgesi(belgem.Tarih.Value, belgem.BelgeId, "Demirbaş Alım Faturası," + cariadi_str, MuhasebeFisDetaylari, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Demirbaş Alım Faturası " + "Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Demirbaş Alım Faturası " + "Muhasebeleştirilemedi!!!!.");
                    }
                }
                #endregion

                #region Demirbaş Satış Fişi
                // Sale branch: mirrors the purchase branch with sides swapped. Net and sale VAT
                // are credits, and the counterparty row is the debit. Extra tax is not read here,
                // so no row is made for it.
                if (belgem.Turu == 5)
                {
                    var kasahesabim = erp.MuhasebeHesapPlani.Where(x => x.Id == carim.HesapId).FirstOrDefault();
                    var MuhasebeFisDetaylari = new List<MuhasebeFisDetayi>();
                    foreach (var detay in detaygecici)
                    {
                        var muhasebefisdetay = new MuhasebeFisDetayi();
                        // The same main asset account as in the purchase branch is credited. VAT
                        // uses MuhasebeHesapSatisKdv instead of the purchase VAT code.
                        var ana = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesabi).FirstOrDefault();
                        if (ana != null)
                        {
                            // For example, Net 500 and Kdv 90 give credits of 500 and 90, balanced
                            // by a 590 debit when GenelToplam is 590.
                            muhasebefisdetay.Borc = 0;
                            muhasebefisdetay.Alacak = detay.Net.Value;
                            muhasebefisdetay.HesapId = ana.Id;
                            muhasebefisdetay.KarsiHesapId = kasahesabim.Id;
                            try
                            {
                                muhasebefisdetay.MasrafMerkeziId = detay.MasrafMerkeziId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay.ProjeKoduId = detay.ProjeId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay.DovizTuru = detay.DovizTuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay.DovizKuru = detay.DovizKuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay.DovizTutari = detay.Net.Value / detay.DovizKuru;
                            }
                            catch { }
                            muhasebefisdetay.YuvarlamaUygulanabilir = true;
                            MuhasebeFisDetaylari.Add(muhasebefisdetay);
                        }
                        else
                        {
                            // As with purchases, returning mid-loop discards the partly built rows
                            // and saves nothing.
                            HataYaz(belgem.No + " Numaralı Demirbaş Satış Faturası" + " Muhasebe Kodu Eksik Satırları Var Malzeme Ana Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }

                        var muhasebefisdetay1 = new MuhasebeFisDetayi();
                        // A missing sale VAT account stops the run even when the line's Kdv is
                        // zero, because the lookup happens before the amount is looked at.
                        var hesapkdv = erp.MuhasebeHesapPlani.Where(x => x.Kod == detay.MuhasebeHesapSatisKdv).FirstOrDefault();
                        if (hesapkdv != null)
                        {
                            muhasebefisdetay1.Borc = 0;
                            muhasebefisdetay1.Alacak = detay.Kdv.Value;
                            muhasebefisdetay1.HesapId = hesapkdv.Id;
                            muhasebefisdetay1.KarsiHesapId = kasahesabim.Id;
                            try
                            {
                                muhasebefisdetay1.MasrafMerkeziId = detay.MasrafMerkeziId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.ProjeKoduId = detay.ProjeId.Value;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.DovizTuru = detay.DovizTuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.DovizKuru = detay.DovizKuru;
                            }
                            catch { }
                            try
                            {
                                muhasebefisdetay1.DovizTutari = detay.Kdv.Value / detay.DovizKuru;
                            }
                            catch { }
                            MuhasebeFisDetaylari.Add(muhasebefisdetay1);
                        }
                        else
                        {
                            HataYaz(belgem.No + " Numaralı   Demirbaş Satış Faturası" + " Muhasebe Kodu Eksik Satırları Var Kdv Hesabı. Malzeme :" + detay.Adi);
                            return;
                        }
                    }
                    // Balancing debit on the counterparty account, using the header total. Its
                    // project comes from the first built row that has a positive project id.
                    var muhasebefisdetay3 = new MuhasebeFisDetayi();
                    muhasebefisdetay3.Borc = belgem.GenelToplam.Value;
                    muhasebefisdetay3.Alacak = 0;
                    muhasebefisdetay3.HesapId = kasahesabim.Id;
                    muhasebefisdetay3.KarsiHesapId = kasahesabim.Id;
                    muhasebefisdetay3.MasrafMerkeziId = 0;
                    muhasebefisdetay3.ProjeKoduId = 0;
                    try
                    {
                        muhasebefisdetay3.ProjeKoduId = MuhasebeFisDetaylari.Where(d => d.ProjeKoduId > 0).Select(d => d.ProjeKoduId)
                            .FirstOrDefault();
                    }
                    catch { }
                    try
                    {
                        muhasebefisdetay3.DovizTuru = belgem.DovizTuru;
                    }
                    catch { }
                    try
                    {
                        muhasebefisdetay3.DovizKuru = belgem.DovizKuru;
                    }
                    catch { }
                    try
                    {
                        muhasebefisdetay3.DovizTutari = belgem.DovizGenelToplam;
                    }
                    catch { }
                    MuhasebeFisDetaylari.Add(muhasebefisdetay3);
                    // The description starts with a space, unlike the purchase description. The
                    // log and error texts also differ slightly in spacing from the purchase
                    // branch.
                    if (MuhasebeFisiKaydetDemirbasBelgesi(belgem.Tarih.Value, belgem.BelgeId, " Demirbaş Satış Faturası," + cariadi_str, MuhasebeFisDetaylari, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı  Demirbaş Satış Faturası " + "Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı  Demirbaş Satış Faturası " + "Muhasebeleştirilemedi!!!!.");
                    }
                }
                #endregion
            }
            catch (Exception tip)
            {
                // Only the exception message is recorded. No document number is attached, and the
                // method then returns normally to its caller.
                HataYaz(tip.Message);
            }
        }
    }
}
