namespace BrivoVel.Application;

/// <summary>
/// Opções de tolerância da disputa de compra.
/// </summary>
public sealed record PurchaseDisputeOptions(
    bool Active = false,
    int ToleranceType = 0,
    decimal Amount = 0,
    decimal Percent = 0,
    int Days = 0
);

/// <summary>
/// Linha de disputa de compra.
/// </summary>
public sealed record PurchaseDisputeLine(
    int DetailId,
    int? OrderDetailId,
    int? DispatchId,
    int? MaterialId,
    decimal? OrderQuantity,
    decimal? Accepted,
    decimal Quantity,
    decimal ReferencePrice,
    decimal Price,
    decimal? Undelivered,
    decimal QuantityDifference,
    decimal PriceDifference,
    short DifferenceType,
    bool Exceeded
);

/// <summary>
/// Resultado da validação de disputa.
/// </summary>
public sealed record PurchaseDisputeDecision(
    short Status,
    bool Blocked,
    decimal QuantityDifference,
    decimal PriceDifference,
    string Operation
);
