/*
 * Flattens each pair of a document line and its item into one wide tuple. The tuple holds the
 * line's account ids, amounts and tax fields, the account codes and names looked up by id, the
 * item's own account codes, and debit, credit and rate values converted by currency. Lookups go to
 * the erp account plan, item and currency-type collections, and each takes the first match or
 * null. The list is built at once, so every lookup runs during the call.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes;

public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Returns one tuple per input pair, in input order, and an empty list for empty input. The
    /// element names come only from this signature, so each value's meaning depends on its position
    /// in the return statement.
    /// </summary>
    public IReadOnlyList<(int ID, int? MuhasebeHesapId, int? MuhasebeHesapKdvId, int? MuhasebeHesapTevkifatId, int? MuhasebeHesapEkVergiId, int? MuhasebeHesapKKEGId, decimal? Net, decimal? Kdv, decimal? GenelTutar, decimal? EkVergiTutari, string EkVergiKodu, string MuhasebeHesabi, string MuhasebeHesapAdi, string EkVergiMuhasebeHesabi, string EkVergiMuhasebeHesapAdi, string MalzemeKodu, string MalzemeAdi, string KKEGMuhasebeHesabi, string KKEGMuhasebeHesapAdi, short? Turu, decimal? KdvOran, int? MalzemeId, string MuhasebeHesapAlimIade, string MuhasebeHesapAlis, string MuhasebeHesapAlisTevkifatli, string MuhasebeHesapAlisKdv, string MuhasebeHesapDiger, string MuhasebeHesapFire, string MuhasebeHesapSatis, string MuhasebeHesapSatisIade, string MuhasebeHesapSatisKdv, string MuhasebeHesapUretimdenGiris, string MuhasebeHesapSatisIhracKayitli, string MuhasebeHesapSatisYurtDisi, string MuhasebeHesapAlimIadeKdv, string MuhasebeHesapSatisIadeKdv, string MuhasebeKKEGHesabi, string MerkezBankasiKodu, decimal? BorcTutari, int? MasrafMerkeziId, int? ProjeId, string AmbarKodu, decimal? AlacakTutari, decimal? TevfikatTutar, bool? BinekAracGiderleri, bool? BinekAracKiralama, decimal? KurTutari)> BelgemdenBelgedetayGuncelle(
        IEnumerable<(BelgeDetaylari belgedetay, Malzeme malzeme)> belgedetayMalzemeler)
    {
        // The spread builds the list eagerly, so the lazy Select runs here. Each pair needs a
        // non-null belgedetay and malzeme, because both are dereferenced without checks.
        return [.. belgedetayMalzemeler.Select(a =>
        {
            var belgedetay = a.belgedetay;
            var malzeme = a.malzeme;
            int idc1 = belgedetay.ID;
            int? muhasebeHesapId2 = belgedetay.MuhasebeHesapId;
            int? muhasebeHesapKdvId3 = belgedetay.MuhasebeHesapKdvId;
            int? muhasebeHesapTevkifatId4 = belgedetay.MuhasebeHesapTevkifatId;
            int? muhasebeHesapEkVergiId5 = belgedetay.MuhasebeHesapEkVergiId;
            int? muhasebeHesapKkegId6 = belgedetay.MuhasebeHesapKKEGId;
            decimal? net7 = belgedetay.Net;
            decimal? kdv8 = belgedetay.Kdv;
            decimal? genelTutar9 = belgedetay.GenelTutar;
            decimal? ekVergiTutariV4 = belgedetay.EkVergiTutari;
            string ekVergiKoduV5 = belgedetay.EkVergiKodu;
            // The output's MuhasebeHesabi and MuhasebeHesapAdi come from the line's KDV account
            // id, not from MuhasebeHesapId. Code and name are each found by a separate scan, and
            // each is null when no plan entry matches.
            string muhasebeHesabi10 = erp.MuhasebeHesapPlani.Where(m => m.Id == belgedetay.MuhasebeHesapKdvId).FirstOrDefault()?.Kod;
            string muhasebeHesapAdi = erp.MuhasebeHesapPlani.Where(m => m.Id == belgedetay.MuhasebeHesapKdvId).FirstOrDefault()?.Adi;
            // The extra-tax account's code and name are looked up by MuhasebeHesapEkVergiId in the
            // same way.
            string muhasebeHesabi10V4 = erp.MuhasebeHesapPlani.Where(m => m.Id == belgedetay.MuhasebeHesapEkVergiId).FirstOrDefault()?.Kod;
            string muhasebeHesapAdi9 = erp.MuhasebeHesapPlani.Where(m => m.Id == belgedetay.MuhasebeHesapEkVergiId).FirstOrDefault()?.Adi;
            // Code and name come from erp.Malzemeler by the line's MalzemeId, not from the paired
            // item, so they are null when that list has no match.
            string malzemeKodu = erp.Malzemeler.Where(mal => mal.MalzemeId == belgedetay.MalzemeId).FirstOrDefault()?.Kodu;
            string malzemeAdi = erp.Malzemeler.Where(mal => mal.MalzemeId == belgedetay.MalzemeId).FirstOrDefault()?.Adi;
            // The KKEG account's code and name are resolved by MuhasebeHesapKKEGId, and both are
            // null when the plan has no entry with that id.
            string muhasebeHesabi11 = erp.MuhasebeHesapPlani.Where(m => m.Id == belgedetay.MuhasebeHesapKKEGId).FirstOrDefault()?.Kod;
            string muhasebeHesapAdi10 = erp.MuhasebeHesapPlani.Where(m => m.Id == belgedetay.MuhasebeHesapKKEGId).FirstOrDefault()?.Adi;
            short? turu = belgedetay.Turu;
            decimal? kdvOran11 = belgedetay.KdvOran;
            int? malzemeId = belgedetay.MalzemeId;
            // The item account code strings are copied as they are from the paired malzeme, with
            // no lookup. They can therefore differ from the codes resolved above through the
            // line's ids.
            string mALZEMEALIMIADE = malzeme.MuhasebeHesapAlimIade;
            string mALZEMEALIS = malzeme.MuhasebeHesapAlis;
            string mALZEMEALIST = malzeme.MuhasebeHesapAlisTevkifatli;
            string mALZEMEALISKDV = malzeme.MuhasebeHesapAlisKdv;
            string mALZEMEDIGER = malzeme.MuhasebeHesapDiger;
            string mALZEMEFIRE = malzeme.MuhasebeHesapFire;
            string mALZEMESATIS = malzeme.MuhasebeHesapSatis;
            string mALZEMESATISIADE = malzeme.MuhasebeHesapSatisIade;
            string mALZEMESATISKDV = malzeme.MuhasebeHesapSatisKdv;
            string mALZEMEURETIMDENGIRIS = malzeme.MuhasebeHesapUretimdenGiris;
            string mALZEMESATISIHRACKAYITLI = malzeme.MuhasebeHesapSatisIhracKayitli;
            string mALZEMESATISYURTDISI = malzeme.MuhasebeHesapSatisYurtDisi;
            string mALZEMEALIMIADEKDV = malzeme.MuhasebeHesapAlimIadeKdv;
            string mALZEMESATISIADEKDV = malzeme.MuhasebeHesapSatisIadeKdv;
            string mALZEMEMUHASEBEKKEGHESABI = malzeme.MuhasebeKKEGHesabi;
            // The central bank code is taken from the first currency type whose DovizTuru equals
            // the line's, and it is null when none matches.
            string merkezBankasiKodu = erp.Dovizturleri.Where(d => d.DovizTuru == belgedetay.DovizTuru).FirstOrDefault()?.MerkezBankasıKodu;
            // When DovizTuru is above 1, Net is divided by DovizKuru. Otherwise Net passes through
            // unchanged. For example, Net 3000 with DovizTuru 2 and DovizKuru 30 gives 100. A null
            // Net or DovizKuru gives null through lifted arithmetic, and a DovizKuru of 0 throws
            // DivideByZeroException.
            var borcTutari = belgedetay.DovizTuru != null && belgedetay.DovizTuru > 1 ? belgedetay.Net / belgedetay.DovizKuru : belgedetay.Net;
            int? masrafMerkeziId = belgedetay.MasrafMerkeziId;
            int? projeId = belgedetay.ProjeId;
            string ambarKoduv = belgedetay.AmbarKodu;
            // Kdv is converted under the same condition as the debit amount. For example, Kdv 600
            // at rate 30 gives 20, and with DovizTuru null or 1 the Kdv is kept as it is.
            var alacakTutari = belgedetay.DovizTuru != null && belgedetay.DovizTuru > 1 ? belgedetay.Kdv / belgedetay.DovizKuru : belgedetay.Kdv;
            decimal? tevfikatTutari53 = belgedetay.TevfikatTutar;
            // Both passenger-vehicle flags come from the paired item, not from the document line.
            bool? binekAracGiderleri = malzeme.BinekAracGiderleri;
            bool? binekAracKiralama = malzeme.BinekAracKiralama;
            // The rate is the line's DovizKuru when DovizTuru is above 1, and 1 otherwise.
            // Multiplying the debit by it gives back Net: 100 × 30 = 3000.
            decimal? kurTutari = belgedetay.DovizTuru != null && belgedetay.DovizTuru > 1 ? belgedetay.DovizKuru : 1;

            // The elements are positional and must follow the signature's order. Swapping two
            // values of the same type, such as borcTutari and alacakTutari, still compiles but
            // mislabels them.
            return (
                idc1,
                muhasebeHesapId2,
                muhasebeHesapKdvId3,
                muhasebeHesapTevkifatId4,
                muhasebeHesapEkVergiId5,
                muhasebeHesapKkegId6,
                net7,
                kdv8,
                genelTutar9,
                ekVergiTutariV4,
                ekVergiKoduV5,
                muhasebeHesabi10,
                muhasebeHesapAdi,
                muhasebeHesabi10V4,
                muhasebeHesapAdi9,
                malzemeKodu,
                malzemeAdi,
                muhasebeHesabi11,
                muhasebeHesapAdi10,
                turu,
                kdvOran11,
                malzemeId,
                mALZEMEALIMIADE,
                mALZEMEALIS,
                mALZEMEALIST,
                mALZEMEALISKDV,
                mALZEMEDIGER,
                mALZEMEFIRE,
                mALZEMESATIS,
                mALZEMESATISIADE,
                mALZEMESATISKDV,
                mALZEMEURETIMDENGIRIS,
                mALZEMESATISIHRACKAYITLI,
                mALZEMESATISYURTDISI,
                mALZEMEALIMIADEKDV,
                mALZEMESATISIADEKDV,
                mALZEMEMUHASEBEKKEGHESABI,
                merkezBankasiKodu,
                borcTutari,
                masrafMerkeziId,
                projeId,
                ambarKoduv,
                alacakTutari,
                tevfikatTutari53,
                binekAracGiderleri,
                binekAracKiralama,
                kurTutari
            );
        })];
    }
}
