namespace BrivoVel.Application;
public static class TodoRules
{
    public static bool CanAccess(bool admin, int actor, int? department, int? owner, int? targetDepartment) =>
        admin || owner == actor || department > 0 && department == targetDepartment;
    public static bool CanDelete(bool admin, int actor, int? owner, string name, string? creator) =>
        admin || owner == actor || string.Equals(creator, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(creator, name + " · Web App", StringComparison.OrdinalIgnoreCase);
    public static void Validate(string? title, DateTime? reminder, int? user, int? department)
    {
        if (title?.Length > 500) throw new CardRuleException("Konu en fazla 500 karakter olabilir.", 400, null);
        // A null reminder, user or department passes these checks, because every lifted comparison
        // with null is false.
        if (reminder < new DateTime(1753, 1, 1) || reminder > new DateTime(9999, 12, 31, 23, 59, 59))
            throw new CardRuleException("Geçerli bir anımsatma zamanı seçin.", 400, null);
        if (user < 0 || department < 0) throw new CardRuleException("Kullanıcı veya departman seçimi geçersiz.", 400, null);
    }
}
