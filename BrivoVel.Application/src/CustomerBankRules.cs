/*
 * Defines the bank account card fields and their defaults, checks incoming edits, turns them into
 * values to store, and requires an IBAN on the saved row. Write parses BankaId without checking
 * it, so Validate must run first.
 */
using BrivoVel.Contracts;
namespace BrivoVel.Application;
public static class CustomerBankRules
{
    public static readonly CardField[] Fields = [new("BankaId","Banka Adı","Genel","lookup",null,false),new("BankaSube","Banka Şube","Genel","text",null,false),new("BankaHesapNo","Banka Hesap No","Genel","text",null,false),new("BankaIban","Banka IBAN","Genel","text",null,false),new("SwiftCode","Swift Kodu","Genel","text",null,true),new("DovizTuru","Döviz Türü","Genel","text",null,true)];
    /// <summary>
    /// Every field starts empty except BankaId, which starts at "0" for no bank chosen.
    /// </summary>
    public static Dictionary<string,string> Defaults() => Fields.ToDictionary(f => f.Key, f => f.Key == "BankaId" ? "0" : "");
    /// <summary>
    /// Null input or more than four entries is rejected. Each key must match exactly one field
    /// whose ReadOnly flag is false. A null value passes the length check, and BankaId must be a
    /// non-negative integer.
    /// </summary>
    public static void Validate(IReadOnlyDictionary<string,string> values) { if (values == null || values.Count > 4) throw new CardRuleException("Banka hesap alanları geçersiz.", 400, null); foreach (var p in values) { var f = Fields.SingleOrDefault(f => f.Key == p.Key && !f.ReadOnly) ?? throw new CardRuleException("Korumalı veya desteklenmeyen banka hesap alanı.", 400, null); if (p.Value?.Length > 4000) throw new CardRuleException($"{f.Label} çok uzun.", 400, null); if (p.Key == "BankaId" && (!int.TryParse(p.Value, out var id) || id < 0)) throw new CardRuleException("Banka seçimi geçersiz.", 400, null); } }
    /// <summary>
    /// BankaId is stored as an int, and a null in any other field is stored as an empty string.
    /// </summary>
    public static Dictionary<string,object?> Write(IReadOnlyDictionary<string,string> values) => values.ToDictionary(p=>p.Key,p=>p.Key=="BankaId" ? (object?)int.Parse(p.Value) : (object?)(p.Value??""));
    /// <summary>
    /// A missing key, a null, or whitespace all count as an empty IBAN.
    /// </summary>
    public static void Required(IReadOnlyDictionary<string,object?> row)
    { if (string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("BankaIban")))) throw new CardRuleException("ERP kayıt akışında IBAN boş olan banka hesabı kaydedilmez. IBAN girin.", 400, null); }
}
