/*
 * Groups several row-quantity lines under one shared scope and version.
 */
namespace BrivoVel.Application;

public sealed record MaterialCountMobileBatch(
    string Scope,
    string Version,
    MaterialCountMobileQuantity[] Lines);
