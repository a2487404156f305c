/*
 * Rejects a password change with a 400 CardRuleException when a field is missing or longer than
 * 256 characters, or when the confirmation differs.
 */
namespace BrivoVel.Application;

public static class PasswordChangeRules
{
    public static void Validate(string? oldPassword, string? newPassword, string? confirmation)
    {
        if (oldPassword is null || newPassword is null || confirmation is null)
        {
            throw new CardRuleException("Eski şifre, yeni şifre ve yeni şifre tekrarı alanlarını gönderin.", 400);
        }

        if (oldPassword.Length > 256 || newPassword.Length > 256 || confirmation.Length > 256)
        {
            throw new CardRuleException("Şifre en fazla 256 karakter olabilir.", 400);
        }

        // Ordinal compares exact characters, so "Abc" and "abc" do not match.
        if (!string.Equals(newPassword, confirmation, StringComparison.Ordinal))
        {
            throw new CardRuleException("Yeni şifre ile yeni şifre tekrarı uyuşmuyor.", 400);
        }
    }
}
