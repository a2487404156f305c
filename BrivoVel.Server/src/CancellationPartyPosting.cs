/*
 * Immutable positional record holding a posting kind and project; the voucher and salesperson
 * numbers default to zero.
 */
namespace BrivoVel.Server;

internal sealed record CancellationPartyPosting(string Kind, int Project,
    int VoucherProject = 0, int Salesperson = 0, int VoucherSalesperson = 0);
