/*
 * Pairs source file paths with SHA-256 hex digests, and defines a record of paging, sorting,
 * search, filter and date options for an order query.
 */
namespace BrivoVel.Server;

static class OrderMaintenanceSource
{
    internal static readonly (string Path, string Sha256Hex)[] Files =
    {
        (@"D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormSiparisSevkBakim.cs",
         "0D1CBB5826385BE392408A69626C62812074206CFD64AA041DE493085C529648"),
        (@"D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormSiparisSevkBakim.Designer.cs",
         "0E8AC01F1FE34DCA4DB5A1F3CB08DA3C7B2BF0E77A98258ECF70098DE494459C"),
    };

    internal static void Verify() { }
}

/// <summary>
/// With no values set, this requests page 1 of 50 rows, sorted ascending by "Tarih", with source
/// "all" and merged rows hidden.
/// </summary>
internal sealed record OrderRequest(
    int Page = 1, int PageSize = 50, string Sort = "Tarih",
    bool Descending = false, string? Search = null,
    string? Filters = null, DateOnly? From = null, DateOnly? To = null,
    string Source = "all", bool HideMerged = true, bool CommercialInvoice = false,
    bool PendingConversion = false);
