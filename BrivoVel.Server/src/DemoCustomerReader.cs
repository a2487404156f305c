/*
 * Serves paged customer lists from the in-memory demo card rows. ReadAsync chains the request's
 * search, column, status, type, usage, sector and code-bound filters, then adds grid filters
 * parsed from request.Filters, sorts by the requested field, and cuts one page. ValueOf resolves a
 * field name to a row property by reflection for both grid filters and sorting. Contains is the
 * tr-TR case-insensitive substring test used by the search, column and grid filters.
 */
using System.Globalization;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Veritabanı olmadan müşteri kartlarını sunan liste okuyucusu.
/// </summary>
internal sealed class DemoCustomerReader : ICustomerReader
{
    public Task<CustomerPage> ReadAsync(CustomerListRequest request, CancellationToken cancellation)
    {
        // Only checked once, because every filter below runs synchronously when the results are
        // materialized.
        cancellation.ThrowIfCancellationRequested();

        // The code bounds are exclusive: with AfterCode "C010" a row coded "C010" is dropped.
        // "allactive" keeps rows whose Active is true or null.
        IEnumerable<CustomerRow> query = DemoCustomerCards.Rows()
            .Where(row =>
                Contains(row.Code, request.Search) || Contains(row.Name, request.Search))
            .Where(row => Contains(row.Code, request.Code))
            .Where(row => Contains(row.Name, request.Name))
            .Where(row => Contains(row.City, request.City))
            .Where(row => request.Status switch
            {
                "active" => row.Active == true,
                "passive" => row.Active == false,
                "allactive" => row.Active != false,
                _ => true,
            })
            .Where(row => CustomerListFilters.Matches(request.Type, row.Type))
            .Where(row => string.IsNullOrEmpty(request.Usage) || row.Usage == request.Usage)
            .Where(row => string.IsNullOrEmpty(request.Sector) || row.Sector == request.Sector)
            .Where(row =>
                (string.IsNullOrEmpty(request.BeforeCode)
                    || string.Compare(row.Code, request.BeforeCode, StringComparison.OrdinalIgnoreCase) < 0)
                && (string.IsNullOrEmpty(request.AfterCode)
                    || string.Compare(row.Code, request.AfterCode, StringComparison.OrdinalIgnoreCase) > 0));

        // Izgara filtreleri.
        foreach (GridFilter filter in GridFilters.Parse(request.Filters))
        {
            // Each iteration captures its own filter, and the chained Where clauses only run at
            // ToArray below.
            query = query.Where(row =>
            {
                object? value = ValueOf(row, filter.Field);
                // A non-null result from MatchSpecial decides the row without the text checks.
                if (GridFilters.MatchSpecial(value, filter) is { } special)
                    return special;

                // The field value is compared as text, and an unresolved field yields "".
                string value_ = Convert.ToString(value) ?? "";
                if (filter.Operator == "empty")
                    return string.IsNullOrEmpty(value_);
                if (filter.Operator == "notEmpty")
                    return !string.IsNullOrEmpty(value_);
                // Sayı alanları metin işleçleriyle süzülmez.
                if (GridFilters.Fields[filter.Field] == "number")
                    return false;
                // contains / eq / neq / startsWith / endsWith
                int compare = StringComparer
                    .Create(CultureInfo.GetCultureInfo("tr-TR"), true)
                    .Compare(value_, filter.Value);
                // Only eq and neq use the tr-TR comparison; startsWith and endsWith compare
                // ordinally; any other operator rejects the row.
                return filter.Operator switch
                {
                    "eq" => compare == 0,
                    "neq" => compare != 0,
                    "contains" => Contains(value_, filter.Value),
                    "startsWith" => value_.StartsWith(filter.Value, StringComparison.OrdinalIgnoreCase),
                    "endsWith" => value_.EndsWith(filter.Value, StringComparison.OrdinalIgnoreCase),
                    _ => false,
                };
            });
        }

        // Sıralama tr-TR kurallarıyla büyük/küçük harf duyarsızdır; eşit
        // değerlerde kimlik sırası belirler.
        StringComparer nameOrder = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);
        // Keys are compared as text, so ascending "10" sorts before "9", and a null value sorts as
        // "".
        IOrderedEnumerable<CustomerRow> sorted = request.Descending
            ? query.OrderByDescending(row => Convert.ToString(ValueOf(row, request.Sort)) ?? "", nameOrder)
            : query.OrderBy(row => Convert.ToString(ValueOf(row, request.Sort)) ?? "", nameOrder);
        // The Id tiebreak keeps equal keys in a fixed order so consecutive pages neither overlap
        // nor skip rows.
        CustomerRow[] ordered = sorted
            .ThenBy(r => r.Id)
            .ToArray();
        // Pages are 1-based: Page 3 with PageSize 20 skips 40 rows and returns rows 41–60.
        IReadOnlyList<CustomerRow> rows = ordered
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToArray();

        // The total is the filtered count before paging.
        return Task.FromResult(new CustomerPage(
            rows, request.Page, request.PageSize, ordered.Length, true, null, null));
    }

    /// <summary>Listenin alanı; sıralama ve süzme aynı eşlemeyi kullanır.</summary>
    internal static object? ValueOf(CustomerRow row, string field)
    {
        // Only the first letter is uppercased, so "city" finds City; an empty field throws.
        var property = typeof(CustomerRow).GetProperty(
            char.ToUpperInvariant(field[0]) + field[1..]);
        // An unknown field gives null rather than an error.
        return property?.GetValue(row);
    }

    /// <summary>Büyük/küçük harf duyarsız; boş aranan her zaman uyar.</summary>
    internal static bool Contains(string value, string? term)
        => string.IsNullOrWhiteSpace(term)
            || CultureInfo.GetCultureInfo("tr-TR").CompareInfo.IndexOf(
                value, term.Trim(), CompareOptions.IgnoreCase) >= 0;
}
