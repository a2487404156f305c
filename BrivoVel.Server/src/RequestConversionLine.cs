/*
 * Holds a request with its optional offer and material, quantity, price and currency, and derives
 * a conversion row from the request's and offer's ids and versions.
 */
using System.Data; using System.Text.Json; using Microsoft.AspNetCore.Http.Features; using BrivoVel.Application; using static BrivoVel.Server.RequestStore; using Request = System.Collections.Generic.Dictionary<string, object>;

namespace BrivoVel.Server;

/// <summary>
/// Source is rebuilt on each read, and a missing offer yields offer id 0 and an empty version
/// string.
/// </summary>
internal sealed record RequestConversionLine(Request Request, Request? Offer, Request? Material, decimal Quantity, decimal Price, InvoiceCurrency Currency) { internal RequestConversionRow Source => new((int) N(Request, "Id"), RowVersion(Request), Offer is null ? 0 : (int) N(Offer, "Id"), Offer is null ? "" : Version(Offer)); }
