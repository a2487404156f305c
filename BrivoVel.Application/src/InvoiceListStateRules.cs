/*
 * Maps an invoice list status action to the flag, timestamp and user fields it sets, the value to
 * write, a display title and an undo note. Unknown actions throw ArgumentException. Any action
 * that writes false needs the admin flag, or a CardRuleException carrying 403 is thrown.
 */
using System;

namespace BrivoVel.Application;

public sealed record InvoiceListStateRule(string Field, string DateField, string UserField, bool Value, string Title, string UndoPrefix);

public static class InvoiceListStateRules
{
    public static InvoiceListStateRule Get(string action, bool admin)
    {
        var (field, date, user, value, title, undo) = action switch
        {
            "control" => ("KontrolEdildi", "KontrolTarihi", "KontrolEden", true, "Kontrol Edildi", ""),
            "control-undo" => ("KontrolEdildi", "KontrolTarihi", "KontrolEden", false, "Kontrol Edilmedi", "Kontrol Geri Aldı."),
            "paid" => ("Odendi", "OdenmeZamani", "OdendiYapan", true, "Ödendi Kapandı", ""),
            "paid-undo" => ("Odendi", "OdenmeZamani", "OdendiYapan", false, "Ödenmedi Ödeme Geri Al", "Ödeme Geri Aldı."),
            "archive" => ("Arsivlendi", "ArsivlenmeZamani", "Arsivleyen", true, "Arşivlendi", ""),
            "archive-undo" => ("Arsivlendi", "ArsivlenmeZamani", "Arsivleyen", false, "Arşivden Geri Al", ""),
            _ => throw new ArgumentException("Fatura durum işlemi geçersiz.")
        };
        // Only the "-undo" actions yield false, so only they are gated. The check runs after the
        // switch, so an unknown action always reports ArgumentException first, even for
        // non-admins.
        if (!value && !admin) throw new CardRuleException("Durumu geri almak için yönetici yetkisi gerekir.", 403, null);
        return new(field, date, user, value, title, undo);
    }
}
