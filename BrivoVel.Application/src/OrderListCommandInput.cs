/*
 * Holds order list command input and the rules for each command: its display title, whether it
 * needs admin rights, and the status checks it must pass before running. Shipped quantities roll
 * up into a 0/1/2 shipping status.
 */
namespace BrivoVel.Application;
public sealed record OrderDescriptionLine(int Id, string? Description, string? DetailDescription);
public sealed record OrderListCommandInput(string Version, bool Confirmed, string? Description = null, OrderDescriptionLine[]? Lines = null);

public static class OrderListCommandRules {
    public static bool Admin(string action) => action is "approve" or "unapprove" or "check-status" or "check-documents";
    public static string Title(string action) => action switch { "approve"=>"Onayla","unapprove"=>"Onay Geri Al","waiting"=>"Sevk Edilmedi (Bekliyor)","blocked"=>"Onaylanmadı Sevk Edilemez","close-shipping"=>"Sipariş Sevki Kapatıldı","descriptions"=>"Satır açıklama düzeltme","check-status"=>"Sipariş Sevk Durum Kontrolü","check-documents"=>"Sipariş Sevk Durum Kontrolü Belgelerden",_=>throw new ArgumentException("Sipariş komutu geçersiz.")};
    /// <summary>
    /// Returns 1 unless some row with both values shipped less than it ordered; in that case, 2 if
    /// any row shipped more than zero, else 0. Example: (10,10) and (5,0) give 2, (10,0) alone
    /// gives 0, and an empty list gives 1.
    /// </summary>
    public static int ShippingStatus(IEnumerable<(decimal? Ordered, decimal? Shipped)> quantities) {
        var rows = quantities.ToArray();
        if (rows.Any(r => r.Shipped < r.Ordered && r.Shipped.HasValue && r.Ordered.HasValue))
            return rows.Any(r => r.Shipped > 0 && r.Shipped.HasValue) ? 2 : 0;
        return 1;
    }
    public static void Validate(string action, int status, bool hasLinkedDocument, bool admin) {
        // The result is discarded, so this call only makes unknown actions throw before the
        // permission and status checks.
        Title(action);
        if (Admin(action) && !admin) throw new UnauthorizedAccessException("Bu sipariş komutu için admin yetkisi gerekli.");
        // "is 1 or 2" binds to status alone, so waiting is refused only for status 1 or 2 with a
        // linked document, while blocked is refused for those statuses regardless.
        if (action == "waiting" && status is 1 or 2 && hasLinkedDocument) throw new ArgumentException("Sipariş bekliyor durumuna alınamaz; sevk edilmiş bağlı kalem var.");
        if (action == "blocked" && status is 1 or 2) throw new ArgumentException("Sevk edilmiş sipariş onaylanmadı durumuna alınamaz.");
    }
}
