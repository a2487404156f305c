/*
 * Validates price contract commands and converts contract prices. Permission maps each action to a
 * permission name. Validate calls it first, so an unknown action fails before any other check.
 * Price parses optional price text, and CanDelete blocks approved contracts. LocalPrice converts a
 * price by a currency rate and a unit factor.
 */
using System;
using System.Globalization;

namespace BrivoVel.Application;

public sealed record PriceContractHeader(
    string Code,
    DateTime From,
    DateTime To,
    string Description);

public sealed record PriceContractCommand(
    int Id,
    string Scope,
    string Version,
    string Action,
    PriceContractHeader? Header = null,
    int ReferenceId = 0,
    string? Price = null,
    int? Currency = 1,
    int ChildId = 0);

public static class PriceContractRules
{
    public const string Program = "2-1-12";

    /// <summary>
    /// Adding a row while Id is 0 counts as Ekle, and on an existing contract as Duzenle; any
    /// unlisted action throws ArgumentException.
    /// </summary>
    public static string Permission(PriceContractCommand input)
        => input.Action switch
        {
            "save" => input.Id == 0 ? "Ekle" : "Duzenle",
            "add-material" or "add-customer" => input.Id == 0 ? "Ekle" : "Duzenle",
            "remove-material" or "remove-customer" or "approve" or "unapprove" => "Duzenle",
            "delete" => "Cikar",
            _ => throw new ArgumentException("Fiyat sözleşmesi işlemi geçersiz.")
        };

    public static void Validate(PriceContractCommand input)
    {
        Permission(input);
        if (input.Id < 0 || input.ChildId < 0)
            throw new ArgumentException("Sözleşme kimliği geçersiz.");
        // A header with a code is required on save and whenever Id is 0, so an add-material on a
        // new contract also needs one.
        if ((input.Action == "save" || input.Id == 0) &&
            (input.Header == null || string.IsNullOrEmpty(input.Header.Code)))
            throw new CardRuleException("Fiş Kodu Boş Olamaz");
        // 1753-01-01 is the lower bound of the SQL Server datetime type; the null check above
        // guarantees Header is set here.
        if ((input.Action == "save" || input.Id == 0) &&
            (input.Header!.From < new DateTime(1753, 1, 1) ||
             input.Header.To < new DateTime(1753, 1, 1)))
            throw new CardRuleException("Geçerlilik tarihleri SQL tarih aralığında olmalıdır.");
        if (input.Id == 0 && input.Action is not ("save" or "add-material" or "add-customer"))
            throw new ArgumentException("Önce sözleşme seçin.");
        if (input.Action is "add-material" or "add-customer" && input.ReferenceId <= 0)
            throw new CardRuleException(input.Action == "add-material" ? "Mal Hizmet Seçilmemiş" : "Cari Hesap Seçilmemiş");
        if (input.Action is "remove-material" or "remove-customer" && input.ChildId <= 0)
            throw new ArgumentException("Silinecek satırı seçin.");
    }

    public static decimal? Price(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Invariant culture with only a sign and a decimal point allowed: "-12.5" parses, while
        // "1,000" or "1e3" throws; blank text returned null above.
        if (!decimal.TryParse(
            text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out var value))
            throw new CardRuleException("Fiyat geçerli bir sayı olmalıdır.");
        return value;
    }

    public static void CanDelete(bool approved)
    {
        if (approved) throw new CardRuleException("Onaylı Fiyat Sözleşmeleri Silinemez!");
    }

    public static decimal LocalPrice(decimal price, decimal rate, decimal factor = 1m)
    {
        if (rate <= 0 || factor <= 0)
            throw new CardRuleException("Sözleşme kuru ve birim çarpanı sıfırdan büyük olmalıdır.");
        // Price 10, factor 2 and rate 30 give 600; a decimal overflow is rethrown as a rule error.
        try { return price * factor * rate; }
        catch (OverflowException)
        { throw new CardRuleException("Sözleşme fiyatının döviz/birim dönüşümü sayı aralığını aşıyor."); }
    }
}
