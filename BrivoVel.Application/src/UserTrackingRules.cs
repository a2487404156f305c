/*
 * Filters, labels and groups user activity rows drawn from several sources. A UserTrackingFilter
 * is checked and completed by Normalize, then answers per row through Includes and Allows.
 * UserTrackingRules builds row text and, in Users, folds rows into per-person totals while writing
 * each row's GroupKey, which Matches compares against a chosen user. When Users has not run,
 * Matches works out the key itself.
 */
using System.Globalization;

namespace BrivoVel.Application;
public sealed record UserTrackingFilter(DateTime From, DateTime To, string Source = "Tümü", bool Added = true, bool Edited = true, bool Deleted = true, bool Viewed = true)
{
    public static readonly string[] Sources = ["Tümü", "Log", "E-ticaret", "Hata/Bilgi", "Gezinme", "Kayıt", "Web Giriş"];
    public UserTrackingFilter Normalize()
    {
        if (From.Date < new DateTime(1753, 1, 1) || To.Date > new DateTime(9999, 12, 30) || To.Date < From.Date)
        {
            throw new CardRuleException("Başlangıç ve bitiş tarihlerini kontrol edin.", 400);
        }
        if (!Sources.Contains(Source))
        {
            throw new CardRuleException("Geçersiz izleme kaynağı.", 400);
        }
        // None reads the incoming flags before the with expression applies, so a filter with all
        // four action flags false becomes one with all four true; both dates lose their time part.
        return this with { From = From.Date, To = To.Date, Added = Added || None, Edited = Edited || None, Deleted = Deleted || None, Viewed = Viewed || None };
    }
    private bool None => !Added && !Edited && !Deleted && !Viewed;
    public bool Includes(string source) => Source == "Tümü" || Source == source;
    /// <summary>
    /// Actions outside the listed names are always allowed, and "Gezinme" follows the Viewed flag.
    /// </summary>
    public bool Allows(string action) => action switch
    {
        "Ekleme" => Added,
        "Düzeltme" => Edited,
        "Silme" => Deleted,
        "Görünüm" or "Gezinme" => Viewed,
        _ => true
    };
}

public sealed record UserTrackingRow(int Id, DateTime? Date, string Action, string Subject, string Detail, int? UserId, string User, string Source)
{
    public string GroupKey { get; internal set; }
    public string ClientIp { get; init; }
    public string ClientPublicIp { get; init; }
    public string ServerPublicIp { get; init; }
    public bool? Inside { get; init; }
}

public sealed class UserTrackingUser
{
    public UserTrackingUser(string key, int id, string name)
    {
        Key = key;
        Id = id;
        Name = name;
    }
    public string Key { get; set; }
    public int Id { get; set; }
    public string Name { get; set; }
    public int Count { get; set; }
}

public static class UserTrackingRules
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Deleted wins over added, and added over edited; when no flag is true, including when all are
    /// null, the action is "Görünüm".
    /// </summary>
    public static string LogAction(bool? added, bool? edited, bool? deleted) => deleted == true ? "Silme" : added == true ? "Ekleme" : edited == true ? "Düzeltme" : "Görünüm";
    public static string Join(string a, string b) => string.Join("  ", new[] { a, b }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
    /// <summary>
    /// Line breaks and tabs become spaces and the text is trimmed; past 4000 characters it is cut
    /// to 4000 and "..." is appended, and null becomes "".
    /// </summary>
    public static string Detail(string detail) => (detail ?? "").Replace("\r\n", " ").Replace("\n", " ").Replace("\t", " ").Trim() is { Length: <= 4000 } v ? v : (detail ?? "").Replace("\r\n", " ").Replace("\n", " ").Replace("\t", " ").Trim()[..4000] + "...";
    /// <summary>
    /// For label "Fatura", number " 12 " and no document or date the result is "Fatura No: 12"; a
    /// date adds two spaces and dd.MM.yyyy formatted with Turkish culture.
    /// </summary>
    public static string Subject(string label, string number, string document, DateTime? date) => $"{label}{(string.IsNullOrWhiteSpace(number) ? "" : " No: " + number.Trim())}{(string.IsNullOrWhiteSpace(document) ? "" : " Belge: " + document.Trim())}{(date is { } d ? "  (" + d.ToString("dd.MM.yyyy", Tr) + ")" : "")}".Trim();
    public static string RecordDetail(decimal? amount, string description) => Join(amount is { } value ? "Tutar: " + value.ToString("N2", Tr) : "", description);
    public static string Duration(int seconds) => LogWorkspaceRules.Duration(seconds);
    /// <summary>
    /// A non-blank name takes precedence over the id, so id 5 with and without the name "Ali" gives
    /// two keys, "ad:Ali" and "id:5"; rows with neither share "bos".
    /// </summary>
    public static string UserKey(int? id, string name) => string.IsNullOrWhiteSpace(name) ? (id > 0 ? "id:" + id : "bos") : "ad:" + name.Trim();
    public static List<UserTrackingUser> Users(IEnumerable<UserTrackingRow> rows)
    {
        var items = rows.ToList();
        var map = new Dictionary<string, UserTrackingUser>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in items)
        {
            var key = UserKey(row.UserId, row.User);
            // The first row for a key creates the entry; a row without a name gets "Kullanıcı #"
            // plus its id, or 0 when the id is null.
            if (!map.TryGetValue(key, out var user)) map[key] = user = new UserTrackingUser(key, row.UserId ?? 0, string.IsNullOrWhiteSpace(row.User) ? "Kullanıcı #" + (row.UserId ?? 0) : row.User.Trim());
            else
            {
                if (user.Id <= 0 && row.UserId > 0) user.Id = row.UserId.Value;
                if (!string.IsNullOrWhiteSpace(row.User) && (string.IsNullOrWhiteSpace(user.Name) || user.Name.StartsWith("Kullanıcı #", StringComparison.OrdinalIgnoreCase))) user.Name = row.User.Trim();
            }
            user.Count++;
        }

        // Ayni kisinin kimligi eksikse adiyla eslesterek gruptan dusurmuyoruz.
        var byName = new Dictionary<string, UserTrackingUser>(StringComparer.OrdinalIgnoreCase);
        var unnamed = new List<UserTrackingUser>();
        foreach (var user in map.Values)
        {
            // Entries still holding the placeholder name are set aside to be matched by id
            // afterwards.
            if (string.IsNullOrWhiteSpace(user.Name) || user.Name.StartsWith("Kullanıcı #", StringComparison.OrdinalIgnoreCase))
            {
                unnamed.Add(user);
            }
            else if (byName.TryGetValue(user.Name, out var known))
            {
                known.Count += user.Count;
                if (known.Id <= 0 && user.Id > 0) known.Id = user.Id;
            }
            else
            {
                user.Key = "ad:" + user.Name;
                byName[user.Name] = user;
            }
        }

        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in unnamed)
        {
            // Example: rows (5,"Ali"), (5, blank) and (null, blank) give entries "ad:Ali", "id:5"
            // and "bos". "id:5" finds Ali through Id 5 and adds its count, giving Ali 2, while
            // "bos" has id 0, finds no target and stays a group of its own.
            var target = byName.Values.FirstOrDefault(x => x.Id > 0 && x.Id == user.Id);
            if (target == null)
            {
                byName[user.Key] = user;
            }
            else
            {
                target.Count += user.Count;
                merged[user.Key] = target.Key;
            }
        }

        var reassigned = byName.Values.ToDictionary(u => u.Key, u => u.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var row in items)
        {
            var original = UserKey(row.UserId, row.User);
            // Each row is pointed at the key of its surviving group: the group it was merged into,
            // or its own.
            row.GroupKey = merged.TryGetValue(original, out var target) ? target : reassigned[original];
        }
        // Highest counts come first; ties are ordered by name under Turkish culture,
        // case-sensitive.
        return byName.Values.OrderByDescending(u => u.Count).ThenBy(u => u.Name, StringComparer.Create(Tr, false)).ToList();
    }
    public static bool Matches(UserTrackingRow row, UserTrackingUser user) => string.Equals(row.GroupKey ?? UserKey(row.UserId, row.User), user.Key, StringComparison.OrdinalIgnoreCase);
}
