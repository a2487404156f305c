/*
 * Carries an optional From–To date range and an Errors flag defaulting to false.
 */
namespace BrivoVel.Server;

internal sealed record ETransformationQuery(
    DateOnly? From = default, 
    DateOnly? To = default,
    bool Errors = false);
