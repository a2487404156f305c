/*
 * Static rules for outgoing e-documents. They filter eligible invoices, map the screen kind to a
 * menu code, and reject export-registered invoices whose exemption code is missing or unknown.
 */
using System;
using BrivoVel.Contracts;

namespace BrivoVel.Application;

public static class OutgoingInvoiceRules
{
    public static bool Eligible(
        bool archive,
        int type,
        bool asset,
        int status,
        bool hidden,
        bool electronic,
        bool earchive,
        bool sent,
        bool includeSent)
    {
        // Asset invoices must be type 5, and other invoices must be types 6 through 9.
        var kind = asset ? type == 5 : type is 6 or 7 or 8 or 9;
        // Archive mode checks the e-archive flag instead of the electronic one. Already-sent
        // invoices pass only when includeSent is set.
        return kind && status == 0 && !hidden && (archive ? earchive : electronic) && (!sent || includeSent);
    }

    public static string MenuCode(string kind) => kind switch
    {
        "invoice" => "16-1-3",
        "archive" => "16-2-2",
        _ => throw new ArgumentException("E-belge ekranı geçersiz.")
    };

    public static void ValidateExportExemption(string? invoiceType, string? code, bool exists)
    {
        if (invoiceType != "IHRACKAYITLI" ||
            (!string.IsNullOrWhiteSpace(code) && exists)) return;
        throw SourceValidation("İhraç kayıtlı faturanın muafiyet kodu ERP KDV istisna kodlarında bulunmalıdır. Belgenin ihraç kayıtlı muafiyet kodunu kontrol edin.");
    }

    /// <summary>
    /// Uses status 409 and marks the exception's Data so callers can tell source-validation
    /// failures apart.
    /// </summary>
    public static CardRuleException SourceValidation(string message) =>
        new(message, 409, null) { Data = { ["ErpSourceValidation"] = true } };
}
