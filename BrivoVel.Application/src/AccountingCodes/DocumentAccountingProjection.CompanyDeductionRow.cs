/*
 * Adds one company-deduction row to a document's accounting row list, resolving its account from
 * the snapshot's chart of accounts and converting the amount to foreign currency when the document
 * has an exchange rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Belgeye ait şirket kesinti satırlarını (hesap kodu, borç/alacak ve döviz tutarı ile) muhasebe satır listesine ekler.
/// </summary>
public sealed partial class DocumentAccountingProjection
{
    private void SirketKesintiSatiriEkle(
     List<DocumentAccountingRow> kodlistesi,
     AccountingCodeSnapshot erp,
     Belgeler belgem,
     string tipi,
     string hesapKodu,
     decimal borc,
     decimal alacak,
     string dovizTuru)
    {
        // Sıfır tutarlı satır bir işlem değildir. Atlıyoruz.
        if (borc == 0 && alacak == 0)
            return;

        MuhasebeHesapPlani hesap = null;
        // The lookup runs only for a non-blank code, trimmed, and takes the first chart entry
        // matching both the code and the company code.
        if (!string.IsNullOrWhiteSpace(hesapKodu))
        {
            var kod = hesapKodu.Trim();
            hesap = erp.MuhasebeHesapPlani
                           .Where(p => StringEqual(p.Kod, kod, nameof(p.Kod))
                                    && StringEqual(p.SirketKodu, company.SirketKodu, nameof(p.SirketKodu)))
                           .FirstOrDefault();
        }

        // One side carries the amount: debit 0 and credit 150 gives 150.
        var tlTutar = borc != 0 ? borc : alacak;
        var dovTutar = tlTutar;
        try
        {
            // A null currency type counts as 1; only types above 1 with a nonzero rate divide, so
            // 150 at rate 30 gives 5.
            if ((belgem.DovizTuru ?? 1) > 1)
                if (belgem.DovizKuru.HasValue && belgem.DovizKuru.Value != 0)
                    dovTutar = tlTutar / belgem.DovizKuru.Value;
        }
        catch { }

        // Without a matched account, the raw untrimmed code is kept, with an empty name and
        // HesapId 0.
        kodlistesi.Add(new DocumentAccountingRow
        {
            HesapKodu = hesap != null ? hesap.Kod : (hesapKodu ?? ""),
            HesapAdi = hesap != null ? hesap.Adi : "",
            Aciklama = tipi,
            Alacak = alacak,
            Borc = borc,
            DovizTuru = dovizTuru,
            DovizTutari = dovTutar,
            HesapId = hesap != null ? hesap.Id : 0,
            Id = belgem.BelgeId,
            KalemTuru = 7,
            Tipi = tipi,
            MasrafMerkeziId = 0,
            ProjeKoduId = 0
        });

    }

}
