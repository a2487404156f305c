/*
 * Bundles one taxpayer's original and proposed values with the Pk, Gb, DispatchPk and DispatchGb
 * string arrays and two flags.
 */
namespace BrivoVel.Server;

internal sealed record TaxpayerProposal(
    Dictionary<string, object?> Original,
    Dictionary<string, object?> Values,
    string[] Pk,
    string[] Gb,
    string[] DispatchPk,
    string[] DispatchGb,
    bool CheckDispatch,
    bool Export);
