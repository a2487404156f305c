/*
 * Derives the web license package for the current request and answers edition checks from it.
 * Package 1 or 2 counts as premium, and 2 alone as professional.
 */
using System.Security.Claims;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ErpWidgetLicense(Microsoft.AspNetCore.Http.IHttpContextAccessor accessor) : IErpEditionLicense
{
    internal bool Premium() => Package() is 1 or 2;

    internal void RequirePremium()
    {
        var package = Package();
        if (package is 1 or 2) return;
        // Package 0 gets the Lite message; null or any other number gets the missing-package
        // message.
        throw new InvalidOperationException(package == 0
            ? "Bu kart Lite web paketinde kullanılamıyor."
            : "Merkezi web lisansının paket bilgisi eksik veya doğrulanamıyor. Paket bilgisi eşitlemesi kontrol edilmelidir.");
    }

    public bool Professional() => Package() == 2;

    private int? Package()
    {
        var context = accessor.HttpContext;
        // Requests that are not authenticated, or lack an erpUserId claim, have no package.
        if (context?.User.Identity?.IsAuthenticated != true || !context.User.HasClaim(c => c.Type == "erpUserId"))
            return null;
        // A numeric claim wins; otherwise the request's license decision is used.
        if (int.TryParse(context.User.FindFirst("webLicensePackage")?.Value, out var package)) return package;
        var now = DateTimeOffset.UtcNow;
        // The decision counts only if it is allowed, its user limit is 1 to 100000, and the
        // current UTC time falls within its issue and expiry times.
        return context.Items["webLicenseDecision"] is ServerLicenseDecision { Allowed: true } decision
            && decision.UserLimit is > 0 and <= 100000
            && decision.IssuedAt <= now
            && now < decision.ExpiresAt
            ? decision.WebPackage : null;
    }
}
