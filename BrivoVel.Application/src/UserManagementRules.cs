/*
 * Pure checks and conversions for editing a user. Each method either returns a value or throws
 * CardRuleException with a message and a status: 400 for malformed input, 409 for a clash with
 * current state. The methods share no state and can be called in any order.
 */
using System.Globalization;

namespace BrivoVel.Application;
/// <summary>
/// Kullanıcı düzenleme davranışları: yetki grubu üyeliği,
/// departman korunumu, kullanıcı adı standardı ve şifre zorunluluğu saf kararları.
/// </summary>
public static class UserManagementRules
{
    /// <summary>
    /// Any positive group id rejects per-user permission edits with 409; zero or a negative id
    /// passes silently.
    /// </summary>
    public static void IndividualPermissions(int groupId)
    {
        if (groupId > 0)
        {
            throw new CardRuleException("Yetki grubuna dahil olan kullanıcıların yetkileri kullanıcı yetki grubundan ayarlanmalıdır.", 409);
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the text is not an invariant-culture integer;
    /// NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " -7 " gives -7.
    /// </summary>
    public static int? DepartmentCode(string code) =>
        int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// True only when both arguments are boxed ints with equal values; null, a string such as "5",
    /// or any other type yields false.
    /// </summary>
    public static bool PreserveDepartment(object value, object previous) =>
        value is int current && previous is int old && current == old;

    public static string UserName(string value)
    {
        // The value is returned untrimmed, so surrounding spaces are kept.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 100 || value.Any(char.IsControl))
        {
            throw new CardRuleException("Kullanıcı adı zorunludur ve en fazla 100 karakter olabilir.", 400);
        }

        return value;
    }

    public static void Password(int id, string name, string oldName, string password)
    {
        if (password?.Length > 256)
        {
            throw new CardRuleException("Şifre en fazla 256 karakter olabilir.", 400);
        }

        // A password is needed for a new user (id 0) or when the name changes; the ordinal
        // comparison makes a case-only rename such as "ali" to "Ali" need one too. A null password
        // passes the length check above.
        if ((id == 0 || !string.Equals(name, oldName, StringComparison.Ordinal)) && string.IsNullOrEmpty(password))
        {
            throw new CardRuleException("Yeni kullanıcı veya kullanıcı adı değişikliği için şifre girin. Mevcut şifre kullanıcı adına bağlıdır.", 400);
        }
    }

    public static object Value(string kind, string value, string label, int maxLength = -1)
    {
        if (value is null) return null;
        // For both boolean kinds only text that bool.TryParse accepts, such as "true" or "False",
        // succeeds; an empty string throws here, while for "integer" it becomes null.
        if (kind == "boolean" || kind == "nullableBoolean")
        {
            if (bool.TryParse(value, out var flag)) return flag;
            throw new CardRuleException($"{label}: geçerli bir seçim yapın.", 400);
        }
        if (kind == "integer")
        {
            if (value.Length == 0) return null;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) return number;
            throw new CardRuleException($"{label}: tam sayı bekleniyor.", 400);
        }
        // Every other kind is kept as text; the default maxLength of -1 skips the length check.
        if (maxLength >= 0 && value.Length > maxLength) throw new CardRuleException($"{label}: en fazla {maxLength} karakter girilebilir.", 400);
        return value;
    }

    public static void Version(string expected, string actual)
    {
        // An empty expected token always conflicts, even when actual is also empty.
        if (string.IsNullOrEmpty(expected) || !string.Equals(expected, actual, StringComparison.Ordinal))
        {
            throw new CardRuleException("Kullanıcı veya yetkileri başka bir işlemde değişti. Formu yeniden açın.", 409);
        }
    }

    public static void KeepOwnAdmin(int actor, int target, bool admin)
    {
        if (actor == target && !admin)
        {
            throw new CardRuleException("Kendi yönetici yetkinizi bu ekrandan kaldıramazsınız.", 409);
        }
    }
}
