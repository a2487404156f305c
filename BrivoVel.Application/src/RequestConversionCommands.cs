/*
 * Records for request conversion input: scope, target and selected rows, plus rows pairing ids and
 * offers with versions.
 */
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record RequestConversionPrepare(string Scope, string Target, RequestSelection[] Rows, int[]? OfferIds = null, bool SingleOffer = false);
public sealed record RequestConversionRow(int Id, string Version, int OfferId = 0, string OfferVersion = "");
