/*
 * Validates a request to save a sales opportunity and turns it into a dictionary of named field
 * values. Context checks the origin and ids on its own, and Parse calls it first. Parse then trims
 * and limits the topic and requires the id that matches the chosen link kind. It parses the target
 * revenue with the invariant culture and decides the attachment bytes from the previous
 * attachment, a removal flag or a new base64 upload.
 */
namespace BrivoVel.Application;

using System.Globalization;

public static class CrmOpportunity
{
    public const int AttachmentLimit = 20 * 1024 * 1024;
    /// <summary>
    /// Any origin other than the three listed throws, so calling Code also validates the origin.
    /// </summary>
    public static string Code(string origin) => origin switch { "meeting" => "26-1-2", "list" => "26-1-5", "new" => "26-1-6", _ => throw new ArgumentException("Fırsat açılış bağlamı geçersiz.") };
    public static void Context(string origin, int parent, int id)
    {
        // The result is discarded; the call is made only for its exception on an unknown origin.
        _ = Code(origin);
        // Because && binds tighter than ||, this reads id < 0 || (meeting && parent <= 0): origin
        // "new" with parent 0 and id 0 passes.
        if (id < 0 || origin == "meeting" && parent <= 0) throw new ArgumentException("Fırsat veya görüşme seçimi geçersiz.");
        // Only "list" may carry an existing id, so "meeting" or "new" with id 5 is rejected.
        if (origin != "list" && id != 0) throw new CardRuleException("Bu komut yeni fırsat açar. Mevcut fırsatı fırsat listesinden düzenleyin.");
    }
    public static Dictionary<string, object?> Parse(CrmOpportunitySave input, byte[]? previousAttachment)
    {
        Context(input.Origin, input.Parent, input.Id);
        var topic = (input.Topic ?? string.Empty).Trim();
        if (topic.Length == 0) throw new CardRuleException("Fırsat konusu boş olamaz.");
        if (topic.Length > 500) throw new CardRuleException("Fırsat konusu en fazla 500 karakter olabilir.");
        if (input.Link is not ("customer" or "meeting")) throw new ArgumentException("Bağlantı türü geçersiz.");
        if (input.Link == "customer" && input.CustomerId <= 0) throw new CardRuleException("Mevcut müşteri seçiniz.");
        if (input.Link == "meeting" && input.MeetingId <= 0) throw new CardRuleException("CRM görüşme potansiyel müşterisi seçiniz.");
        // Blank input counts as 0, and "1,5" fails because thousands separators are not allowed.
        if (!decimal.TryParse(string.IsNullOrWhiteSpace(input.TargetRevenue) ? "0" : input.TargetRevenue, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var target)) throw new CardRuleException("Hedef ciro geçersiz.");
        // The previous attachment is kept unless it is removed or replaced.
        byte[]? att = previousAttachment;
        if (input.RemoveAttachment)
        {
            if (input.Attachment != null) throw new ArgumentException("Ek dosyası hem değiştirilip hem kaldırılamaz.");
            att = null;
        }
        else if (input.Attachment != null)
        {
            // The limit of 20,971,520 bytes encodes to at most 27,962,028 base64 characters, so
            // oversized text is rejected before it is decoded.
            if (input.Attachment.Length > ((AttachmentLimit + 2) / 3) * 4) throw new CardRuleException("Ek dosyası 20 MB'dan büyük olamaz.");
            try { att = Convert.FromBase64String(input.Attachment); } catch (FormatException) { throw new CardRuleException("Ek dosyası okunamadı."); }
            // The text length only approximates the decoded size, so the bytes are checked again.
            if (att.Length > AttachmentLimit) throw new CardRuleException("Ek dosyası 20 MB'dan büyük olamaz.");
        }
        // Only the id matching Link is set and the other is null, while latitude and longitude
        // stay unparsed strings.
        return new() { ["CariHesapId"] = input.Link == "customer" ? input.CustomerId : null, ["PotansiyelMusteriId"] = input.Link == "meeting" ? input.MeetingId : null, ["FırsatKonusu"] = topic, ["Detay"] = input.Detail, ["HedefCiro"] = target, ["Ek"] = att, ["KonumLat"] = input.Latitude, ["KonumLan"] = input.Longitude };
    }
}
