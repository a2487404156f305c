/*
 * Groups four boolean flags and an OutgoingOptions value into one record that compares by value.
 */
namespace BrivoVel.Server;

internal sealed record OutgoingCapabilities(
    bool CanSend,
    bool Admin,
    bool Direct,
    bool LotVisible,
    OutgoingOptions Options);
