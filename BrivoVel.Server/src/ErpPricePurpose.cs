namespace BrivoVel.Server;

/// <summary>
/// Why a price is asked for. ErpPricingService.Quote prices returns from the card, and label
/// reprints from selling rates with a longer lookback; the other purposes take the normal
/// contract, catalog and fixed price chain.
/// </summary>
internal enum ErpPricePurpose
{
    General,
    Normal,
    Sales,
    Order,
    Quote,
    Dispatch,
    DispatchReturn,
    Return,
    Estimate,
    Display,
    DocumentLine,
    LastPurchase,
    LabelReprint
}
