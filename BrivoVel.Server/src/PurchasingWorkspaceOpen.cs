/*
 * Groups four optional settings, each defaulting to null or zero, into one value-equal record.
 */
namespace BrivoVel.Server;

/// <summary>
/// Any combination may be set, since nothing here requires exactly one.
/// </summary>
internal sealed record PurchasingWorkspaceOpen(
    DynamicSalesFilter? Dynamic = null,
    BrivoVel.Application.ServiceReportRequest? Report = null,
    int LegacyLayoutId = 0,
    BrivoVel.Application.InvoiceListingFilter? InvoiceListing = null);
