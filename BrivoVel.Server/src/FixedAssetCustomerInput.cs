/*
 * Immutable record pairing a program and scope with a customer id and a new-record flag.
 */
namespace BrivoVel.Server;

internal sealed record FixedAssetCustomerInput(
    string Program,
    string Scope,
    int Customer,
    bool NewRecord);
