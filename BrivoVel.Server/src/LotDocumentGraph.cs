namespace BrivoVel.Server;

/// <summary>
/// The Modul value of TBL_DEPO_LOTHAREKET that LotDocumentGraphStore checks lot movements against:
/// material voucher lines write their movements with Modul 1.
/// </summary>
static class LotDocumentGraph
{
    internal const int MaterialVoucher = 1;
}
