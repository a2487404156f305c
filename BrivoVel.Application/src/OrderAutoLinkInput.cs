/*
 * Record holding a date range, an optional version and a confirmation flag that defaults to false.
 */
namespace BrivoVel.Application;

using System;

public sealed record OrderAutoLinkInput(
    DateOnly From,
    DateOnly To,
    string?  Version   = null,
    bool     Confirmed = false);
