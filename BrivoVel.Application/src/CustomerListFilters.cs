/*
 * Defines the customer list's type filter options, decides which customer type codes each option
 * matches, and picks which options to show when some types are hidden.
 */
namespace BrivoVel.Application;

public sealed record CustomerListTypeOption(string Value, string Label);

public static class CustomerListFilters
{
    public const string Standard = "standard";

    public const string WithLawyer = "with-lawyer";

    public static IReadOnlyList<short> StandardExcluded { get; } = Array.AsReadOnly(new short[] { 3, 10, 4, 6, 7, 90 });

    public static IReadOnlyList<short> WithLawyerTypes { get; } = Array.AsReadOnly(new short[] { 0, 1, 2, 7 });

    public static IReadOnlyList<CustomerListTypeOption> Types { get; } = Array.AsReadOnly(new CustomerListTypeOption[]
    {
        new(Standard, "Alıcı+Satıcılar (Müşteri ve Tedarikçiler)"),
        new("1", "Alıcılar (Müşteriler)"),
        new("2", "Satıcılar(Tedarikçi Firmalar)"),
        new("3", "E-Ticaret Müşterileri"),
        new("4", "Toptancı"),
        new("5", "Kefil"),
        new("6", "Müstahsil"),
        new("7", "Avukat"),
        new("8", "Diğer"),
        new("10", "Potansiyel Müşterileri"),
        new("90", "Arşiv"),
        new(WithLawyer, "Alıcı + Satıcı + Avukat"),
        new("all", "Tümü"),
    });

    /// <summary>
    /// "0" is accepted even though no option lists it, and Matches then treats it as an exact match
    /// for type 0.
    /// </summary>
    public static bool IsValid(string value) => value == "0" || Types.Any(o => o.Value == value);

    /// <summary>
    /// Group options test set membership; any other value must parse as a short equal to the type,
    /// so an unknown value matches nothing.
    /// </summary>
    public static bool Matches(string value, short type) => value switch
    {
        "all" => true,
        Standard => !StandardExcluded.Contains(type),
        WithLawyer => WithLawyerTypes.Contains(type),
        _ => short.TryParse(value, out var exact) && exact == type,
    };

    /// <summary>
    /// A group option stays visible while any of its types is not hidden, and Standard checks types
    /// 0, 1, 2, 5 and 8. Every remaining value except "all" is numeric, so short.Parse succeeds.
    /// </summary>
    public static IReadOnlyList<CustomerListTypeOption> VisibleTypes(IReadOnlyCollection<short> hidden) => Types.Where(o => o.Value switch
    {
        "all" => true,
        Standard => new short[] { 0, 1, 2, 5, 8 }.Any(t => !hidden.Contains(t)),
        WithLawyer => WithLawyerTypes.Any(t => !hidden.Contains(t)),
        _ => !hidden.Contains(short.Parse(o.Value)),
    }).ToArray();
}
