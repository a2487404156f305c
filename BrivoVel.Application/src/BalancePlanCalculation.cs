/*
 * Immutable calculation request whose Validate method throws ArgumentException on invalid dates or
 * options.
 */
using System;

namespace BrivoVel.Application;

public sealed record BalancePlanCalculation(DateOnly From, DateOnly To, bool ExcludeInflation, int Hidden, string? Period,
    string? Scope, string? Version)
{
    #region Built-In Functions

    public void Validate()
    {
        // Passes only if From <= To, both years are 1753 or later, Hidden is 0 to 2, and Period is
        // exactly current or previous, so a null Period throws.
        if (From.Year < 1753 || To.Year < 1753 || To > new DateOnly(9999, 12, 30) || From > To ||
            Hidden < 0 || Hidden > 2 || Period is not "current" and not "previous")
            throw new ArgumentException("Bilanço hesaplama dönemi veya belge türü geçersiz.");
    }

    #endregion
}
