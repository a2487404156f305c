/*
 * Records carrying cooperative posting requests: a taxpayer query, plus a save with a voucher and
 * an undo, both carrying scope and version.
 */
namespace BrivoVel.Server;

internal sealed record CooperativeTaxpayerQuery(
    int Id,
    string VergiNo,
    string TckNo);

internal sealed record CooperativePostingSave(
    int Id,
    string Scope,
    string Version,
    AccountingVoucherSave Voucher);

internal sealed record CooperativePostingUndo(
    int Id,
    string Scope,
    string Version);
