/*
 * Decides which requests need license validation: only POSTs to the login, ERP-login and
 * code-verification endpoints, matched case-insensitively on the exact path.
 */
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;

namespace BrivoVel.Server;

static class WebLicenseRequestPolicy
{
    internal static bool RequiresValidation(string method, string path, bool erpAuthenticated = false)
        => HttpMethods.IsPost(method) && (string.Equals(path, "/api/auth/login", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/api/auth/erp-login", StringComparison.OrdinalIgnoreCase)
            || string.Equals(path, "/api/auth/verify-code", StringComparison.OrdinalIgnoreCase));
}
