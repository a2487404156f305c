namespace BrivoVel.Application;

/** Reçete satırı tutarı: miktar * çarpan * birim değer. */
public sealed record RecipeMaterialAmount
(
    decimal Quantity,
    decimal Factor,
    decimal Price,
    decimal WastePercent,
    decimal GrossWeight = 0,
    decimal NetWeight = 0,
    decimal Volume = 0
);

/** Ürün masraf oranları. */
public sealed record RecipeChargeRates
(
    decimal Other1 = 0,
    decimal Other2 = 0,
    decimal Profit = 0,
    decimal Customs = 0,
    decimal Fob = 0,
    decimal Commission = 0
);

/** Analiz/masraf satırı tutarı. */
public sealed record RecipeLineAmount
(
    decimal MainQuantity,
    decimal Ratio,
    decimal WasteQuantity,
    decimal Amount
);
