/*
 * Holds the rules for bulk email and SMS sends: a fixed table of recipient sources, checks on a
 * send request, placeholder filling in the message text, and working out each contact's address.
 * The two records carry one recipient's target and its send outcome. Every rule violation throws
 * CardRuleException with a Turkish message for the user.
 */
using System.Globalization;
using BrivoVel.Application;
#pragma warning disable 1591

namespace BrivoVel.Server;

internal sealed record BulkMessageTarget(BulkRecipient Reference, string Name, string Address, string Text);
internal sealed record BulkMessageResult(int Index, string Name, string Address, string Status, string Detail);

internal static class BulkMessagingRules
{
    internal static readonly BulkMessageSource[] Sources =
    [
        new("contacts", "Kişiler", "26-1-1", ["phone", "tel1", "tel2", "tel3"], true),
        new("customers", "Cari Hesaplar", "4-1-1", ["phone", "tel1", "tel2", "tel3"], true),
        new("personnel", "Personeller", "7-1-1", ["phone"], true),
        new("cooperative", "Kooperatif Sicilleri", "39-001", ["phone", "phone2", "tel1"], false),
        new("registry", "Diğer Siciller (Ziraat)", "9-1-1", ["phone", "phone2", "tel1"], false)
    ];

    /// <summary>
    /// SingleOrDefault also throws if two entries share an Id, so source Ids must stay unique. An
    /// unknown Id raises the rule error.
    /// </summary>
    internal static BulkMessageSource Source(string source) =>
        Sources.SingleOrDefault(s => s.Id == source) ??
        throw new CardRuleException("Alıcı kaynağı geçersiz.");

    internal static void Validate(BulkMessageInput input)
    {
        if (input.Channel is not ("email" or "sms"))
            throw new CardRuleException("Email veya SMS (Netgsm) seçin.");
        // The RequestId must be non-empty, and there must be 1 to 1000 recipients. A null
        // recipient gives a null Id, which fails the positive-Id test and is rejected.
        if (input.RequestId == Guid.Empty || input.Recipients is not { Length: > 0 and <= 1000 } ||
            input.Recipients.Any(r => r?.Id is not > 0))
            throw new CardRuleException("1–1000 alıcı seçin.");
        if (string.IsNullOrWhiteSpace(input.Text) || input.Text.Length > 100_000)
            throw new CardRuleException("Mesaj boş veya çok uzun.");
        // The subject must be non-null and free of CR or LF even for SMS. Only email also needs
        // non-blank text.
        if (input.Subject is null || input.Subject.Length > 500 || input.Subject.Any(c => c is '\r' or '\n'))
            throw new CardRuleException("Konu geçersiz veya çok uzun.");
        if (input.Channel == "email" && string.IsNullOrWhiteSpace(input.Subject))
            throw new CardRuleException("E-posta konusu girin.");
    }

    /// <summary>
    /// Replace is case-sensitive. The balance uses Turkish grouping, so 1234.5 becomes "1.234,50".
    /// </summary>
    internal static string Render(string text, string name, decimal balance) =>
        text
            .Replace("#Adi#", name)
            .Replace("#Bakiye#", balance.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")));

    internal static string Address(BulkMessageContact row, string channel, string phone)
    {
        if (channel == "email")
        {
            var email = ReportMailTransport.Parse(row.Email);
            // Zero parsed addresses or several both fail.
            return email.Length == 1 ? email[0] : throw new CardRuleException($"{row.Name}: tek bir geçerli e-posta adresi gereklidir.");
        }
        var raw = phone switch { "phone" => row.Phone, "phone2" => row.Phone2, "tel1" => row.Tel1, "tel2" => row.Tel2,
            "tel3" => row.Tel3, _ => throw new CardRuleException("Telefon alanı geçersiz.") };
        // Only digits, whitespace and ( ) + - . pass. Only the digits are kept, so "+90 (532)
        // 123-45-67" gives "905321234567". That is 12 digits starting with 90, so it becomes
        // "5321234567".
        if (raw.Any(c => !char.IsAsciiDigit(c) && !char.IsWhiteSpace(c) && c is not ('(' or ')' or '+' or '-' or '.')))
            throw new CardRuleException($"{row.Name}: telefon numarası geçersiz.");
        var number = new string(raw.Where(char.IsAsciiDigit).ToArray());
        // A "0090" prefix is stripped whatever the length. The result must then be exactly 10
        // digits and not start with 0.
        if (number.StartsWith("0090"))
            number = number[4..];
        else if (number.Length == 12 && number.StartsWith("90"))
            number = number[2..];
        else if (number.Length == 11 && number[0] == '0')
            number = number[1..];
        return number.Length == 10 && number[0] != '0'
            ? number
            : throw new CardRuleException($"{row.Name}: geçerli bir Türkiye telefon numarası seçin.");
    }
}
#pragma warning restore 1591
