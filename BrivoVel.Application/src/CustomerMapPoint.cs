/*
 * Carries one customer's map data; the exact coordinate strings use the invariant culture and fall
 * back to "0" when a coordinate is missing, the same value blank coordinates are normalized to.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record CustomerMapPoint(
    int CustomerId,
    int BranchId,
    string Code,
    string Name,
    string Address,
    string City,
    string District,
    decimal? Latitude,
    decimal? Longitude,
    int Type,
    bool Active = true,
    string Version = "")
{
    public string SearchAddress => CustomerMapRules.Address(Address, City, District);

    public string LatitudeExact => Latitude?.ToString(CultureInfo.InvariantCulture) ?? "0";

    public string LongitudeExact => Longitude?.ToString(CultureInfo.InvariantCulture) ?? "0";
}
