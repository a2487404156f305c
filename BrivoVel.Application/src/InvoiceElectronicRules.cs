/*
 * Holds the GIB scenario, invoice type and payment-code tables, and checks an
 * InvoiceElectronicInfo against the invoice medium, its lines and its totals. Validate runs a
 * fixed sequence of guards and throws ArgumentException at the first broken rule; it returns
 * normally only when all pass. Type is an index into Types, so its numeric tests depend on that
 * order: 1 and 8 are the returns, 2 is TEVKIFAT, 3 is OZELMATRAH, 4 is ISTISNA and 5 is
 * IHRACKAYITLI.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

/// <summary>GIB e-fatura senaryo ve belge tipi sözlükleri (EFatura.f95 #Uses).</summary>
public static class InvoiceElectronicRules
{
    /// <summary>
    /// Validate accepts only indices 0 and 1 here, which are TEMELFATURA and TICARIFATURA.
    /// </summary>
    public static readonly string[] Scenarios =
        { "TEMELFATURA", "TICARIFATURA", "IHRACAT", "YOLCUBERABERFATURA", "HKS", "KAMU", "ILAC_TIBBICIHAZ", "ENERJI", "YATIRIMTESVIK" };

    /// <summary>
    /// Reordering or inserting entries changes which rules in Validate apply to which type.
    /// </summary>
    public static readonly string[] Types =
        { "SATIS", "IADE", "TEVKIFAT", "OZELMATRAH", "ISTISNA", "IHRACKAYITLI", "SGK", "KOMISYONCU", "TEVKIFATIADE", "SARJ" };

    /// <summary>
    /// Keys are compared ordinally and exactly, so "01" or " 1" is not a valid payment code.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Payments = new Dictionary<string, string>
    {
        ["1"] = "ODEMEARACISI",
        ["10"] = "KAPIDAODEME",
        ["30"] = "EFT/HAVALE",
        ["48"] = "KREDIKARTI/BANKAKARTI"
    };

    /// <summary>
    /// medium is compared with the literals "paper" and "earsiv", and any other value is handled as
    /// a non-archive e-invoice. The order of the checks decides which message the caller sees when
    /// several rules are broken.
    /// </summary>
    public static void Validate(
        InvoiceElectronicInfo info,
        string medium,
        InvoiceEditInput input,
        InvoiceAmounts amounts)
    {
        if (medium == "paper") throw new ArgumentException("Kağıt faturaya e-belge bilgisi atanamaz.");
        if (info.Scenario is < 0 or > 1) throw new ArgumentException("Özel e-fatura senaryosunun mali kuralları henüz aktarılmadı.");
        if (medium == "earsiv" && info.Scenario != 0) throw new ArgumentException("E-Arşiv senaryosu değiştirilemez.");
        if (info.Type < 0 || info.Type >= Types.Length) throw new ArgumentException("Fatura tipi geçersiz.");
        // Nulls are rejected before the length tests, so the checks below only see codes of at
        // most 20 characters.
        if (info.SpecialBaseCode == null || info.ExportRegisteredCode == null ||
            info.SpecialBaseCode.Length > 20 || info.ExportRegisteredCode.Length > 20)
            throw new ArgumentException("Özel matrah/ihracat kodu geçersiz.");
        // FaturaIstisnaKontrolu (EFatura.f95): özel matrah/ihraç kodları yalnız
        // ÖZELMATRAH/İHRACKAYITLI tipine aittir, diğerlerine atanamaz.
        if ((info.Type == 3) != !string.IsNullOrWhiteSpace(info.SpecialBaseCode))
            throw new ArgumentException("ÖZELMATRAH için özel matrah istisna kodu seçin; diğer tiplerde bu kod kullanılamaz.");
        // This check and the one above are equivalences: the code must be present exactly when
        // Type has the matching index. Type 5 with a blank ExportRegisteredCode fails, and so does
        // Type 0 with a code set.
        if ((info.Type == 5) != !string.IsNullOrWhiteSpace(info.ExportRegisteredCode))
            throw new ArgumentException("İhraç kayıtlı faturada vergi türü seçin; diğer tiplerde bu kod kullanılamaz.");
        // Null is rejected here, so the later comparison with "" is only an empty-string test.
        if (info.ReturnInvoiceNumber == null || info.ReturnInvoiceNumber.Length > 50)
            throw new ArgumentException("İade fatura numarası geçersiz.");
        if (info.Type is 1 or 8)
        {
            // The date must be non-null, with Year at least 1900. Only the date parts are
            // compared, so a reference on the same day as input.Date passes at any time of day.
            if (string.IsNullOrWhiteSpace(info.ReturnInvoiceNumber) || info.ReturnInvoiceDate is not { Year: >= 1900 } referenceDate ||
                referenceDate.Date > input.Date.Date)
                throw new ArgumentException("İade için asıl fatura numarası ve fatura tarihinden ileri olmayan referans tarihi gereklidir.");
        }
        else if (info.ReturnInvoiceNumber != "" || info.ReturnInvoiceDate is not null)
            throw new ArgumentException("İade referansı yalnız IADE/TEVKIFATIADE tipinde kullanılabilir.");
        // Because is binds tighter than !=, this reads as (Withholding > 0) != (Type is 2 or 8). A
        // positive withholding total requires TEVKIFAT or TEVKIFATIADE, and those types require
        // one; Type 0 with Withholding 3.5 fails.
        if ((amounts.Withholding > 0) != info.Type is 2 or 8)
            throw new ArgumentException("TEVKIFAT tipi ile kalemlerin tevkifat bilgileri uyuşmuyor.");
        if (info.Type == 4 && (!info.VatExempt || string.IsNullOrWhiteSpace(info.ExemptionCode)))
            throw new ArgumentException("İstisna faturasında muafiyet kodu seçilmeli.");
        // FaturaIstisnaKontrolu: KDV oran 0 ise muafiyet kodu zorunludur.
        if (info.VatExempt && input.Lines.Any(l => l.Vat == 0 && string.IsNullOrWhiteSpace(l.Extra?.VatExemptionCode ?? info.ExemptionCode)))
            throw new ArgumentException("Sıfır KDV oranlı kalem için KDV muafiyet kodu seçin.");
        // VatExempt must be set exactly when ExemptionCode is non-blank, and SATIS may not be
        // exempt.
        if (info.VatExempt != !string.IsNullOrWhiteSpace(info.ExemptionCode) || (info.Type == 0 && info.VatExempt))
            throw new ArgumentException("Fatura tipi ve KDV muafiyeti uyuşmuyor.");
        // The earlier IsNullOrWhiteSpace calls accept null, so a null ExemptionCode only reaches
        // this point when VatExempt is false.
        if (info.ExemptionCode == null || info.ExemptionCode.Length > 20 ||
            info.PaymentCode == null || info.PaymentCode.Length > 20)
            throw new ArgumentException("E-belge kodu geçersiz.");
        if (medium != "earsiv" && (info.InternetSale || info.PaymentCode != ""))
            throw new ArgumentException("İnternet satışı ve ödeme kodu yalnız E-Arşiv için kullanılabilir.");
        // A non-empty code must be a Payments key, and an internet sale needs one. InternetSale
        // with "" fails, while "10" without InternetSale passes.
        if ((info.PaymentCode != "" && !Payments.ContainsKey(info.PaymentCode))
            || (info.InternetSale && info.PaymentCode == ""))
            throw new ArgumentException("E-Arşiv internet satışı için geçerli ödeme kodu seçin.");
    }
}
