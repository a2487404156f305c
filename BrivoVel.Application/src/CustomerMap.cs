/*
 * Builds customer map rows from flat customer and branch points, and adds helpers for coordinates,
 * geocoding address text and a risk summary. Tree splits points into headquarters (BranchId 0) and
 * branches grouped per customer, filters both by the search term, and emits either one standalone
 * row or a group row followed by children whose ParentId is that group's id. Row formats each
 * child, sharing Located and TypeName with the group row. Risk only combines the amounts it is
 * given.
 */
using BrivoVel.Contracts;
using System.Globalization;
using System.Text.Json;

namespace BrivoVel.Application;

/// <summary>Tek hiyerarşide firma ve şubelerini taşıyan harita satırı.</summary>
public sealed record CustomerMapRow(string Id, string? ParentId, int CustomerId, int BranchId, bool Group, string Code, string Name, string Address, string City, string District, string Type, decimal? Latitude, decimal? Longitude, string Location, string Version, int Points = 0) { public string SearchAddress => CustomerMapRules.Address(Address, City, District); }
/// <summary>Bir firma ya da şube için kaydedilecek konum.</summary>
public sealed record CustomerMapLocationSave(int CustomerId, int BranchId, decimal Latitude, decimal Longitude, string Version, string Scope);

/// <summary>Müşteri haritası için ağaç, konum, adres ve risk kuralları.</summary>
public static class CustomerMapRules
{
    /// <summary>
    /// Labels come from the "Turu" card field's options; Single and int.Parse throw during type
    /// initialization if that field is missing, duplicated or has a non-numeric value.
    /// </summary>
    static readonly IReadOnlyDictionary<int, string> Types = CustomerCardFields.All.Single(f => f.Key == "Turu").Options.ToDictionary(o => int.Parse(o.Value), o => o.Label);

    /// <summary>
    /// Unknown type codes fall back to "Diğer".
    /// </summary>
    static string TypeName(int type) => Types.GetValueOrDefault(type, "Diğer");
    /// Eksik veri 0,0 gönderdiği için kayıtlı konum kabul edilmez.
    public static bool Located(decimal? lat, decimal? lng) => (lat ?? 0) != 0 || (lng ?? 0) != 0;
    /// <summary>
    /// Throws instead of returning a result; boundary values such as 90 or -180 pass.
    /// </summary>
    public static void Coordinates(decimal lat, decimal lng) { if (lat is < -90 or > 90 || lng is < -180 or > 180) throw new ArgumentException("Enlem −90/90, boylam −180/180 aralığında olmalıdır."); }

    /// <summary>
    /// Blank parts are dropped, the rest trimmed, the country appended, then Turkish-culture
    /// case-insensitive Distinct keeps first occurrences: ("Atatürk Cd. 5", "Ankara", "ankara ")
    /// gives "Atatürk Cd. 5, ankara, Türkiye".
    /// </summary>
    public static string Address(string address, string city, string district) => string.Join(", ", new[] { address, district, city }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Append("Türkiye").Distinct(StringComparer.Create(new CultureInfo("tr-TR"), true)));

    /// Firmalar koda, şubeler ad ve koda göre sıralanır; eşleşen şubeler firma grubuna bağlanır.
    public static CustomerMapRow[] Tree(IReadOnlyList<CustomerMapPoint> points, string search = "")
    {
        // Length is checked before trimming, so surrounding spaces count toward 200.
        if (search.Length > 200) throw new ArgumentException("Filtre en fazla 200 karakter olabilir.");
        search = search.Trim();
        // Branches whose customer has no BranchId 0 point are never emitted.
        var branches = points.Where(p => p.BranchId > 0).GroupBy(p => p.CustomerId).ToDictionary(g => g.Key, g => g.OrderBy(p => p.Name).ThenBy(p => p.Code).ToArray());
        var rows = new List<CustomerMapRow>();
        foreach (var customer in points.Where(p => p.BranchId == 0).OrderBy(p => p.Code))
        {
            // An empty search matches every point, since Contains("") is true.
            bool match(CustomerMapPoint p) => new[] { p.Code, p.Name, p.Address, p.City, p.District }.Any(s => s.Contains(search, StringComparison.OrdinalIgnoreCase));
            bool customerMatch = match(customer);
            var all = branches.GetValueOrDefault(customer.CustomerId) ?? [];
            // A matching customer keeps all its branches; otherwise only matching branches remain.
            var filtered = customerMatch ? all : all.Where(match).ToArray();
            if (!customerMatch && filtered.Length == 0) continue;
            if (all.Length == 0) { rows.Add(Row(customer, null)); continue; }
            var parent = "group-" + customer.CustomerId;
            // Headquarters counts only when it matched: 2 of 5 branches matching gives "2 nokta".
            int total = filtered.Length + (customerMatch ? 1 : 0);
            rows.Add(new(parent, null, customer.CustomerId, 0, true, customer.Code, customer.Name, customer.Address, customer.City, customer.District, TypeName(customer.Type), null, null, total + " nokta", customer.Version, total));
            // The headquarters child comes first; the branch rows are added whether or not it
            // matched.
            if (customerMatch) rows.Add(Row(customer, parent, "Merkez Ana Kayıt")); rows.AddRange(filtered.Select(p => Row(p, parent)));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// Standalone rows get the customer type; rows under a group get "Şube" or "Merkez".
    /// </summary>
    static CustomerMapRow Row(CustomerMapPoint p, string? parent, string? name = null) => new("point-" + p.CustomerId + "-" + p.BranchId, parent, p.CustomerId, p.BranchId, false, p.Code, name ?? p.Name, p.Address, p.City, p.District, p.BranchId > 0 ? "Şube" : parent != null ? "Merkez" : TypeName(p.Type), p.Latitude, p.Longitude, Located(p.Latitude, p.Longitude) ? "Konumlu" : "Konum yok", p.Version);
    
    /// <summary>Toplam risk: cari+çek+senet+irsaliye-Alınan+Verilen teminat; kalan risk limitten düşülerek bulunur.</summary>
    public static Dictionary<string, decimal> Risk(
        decimal account, decimal checks, decimal notes, decimal dispatches,
        decimal orders, decimal received, decimal given,
        decimal limit, decimal dbsLimit, decimal dbsOpen)
    {
        // Orders and DBS figures are reported but excluded; account 1000, checks 200, received
        // 300, given 50 gives 950, so limit 2000 leaves 1050.
        decimal total = account + checks + notes + dispatches - received + given;
        return new()
        {
            ["balance"] = account, ["openAccount"] = account, ["checks"] = checks,
            ["notes"] = notes, ["dispatches"] = dispatches, ["orders"] = orders,
            ["receivedCollateral"] = received, ["givenCollateral"] = given,
            ["netCollateral"] = received - given, ["riskLimit"] = limit,
            ["totalRisk"] = total, ["remainingRisk"] = limit - total,
            ["dbsLimit"] = dbsLimit, ["dbsAvailable"] = dbsLimit - dbsOpen
        };
    }
}
