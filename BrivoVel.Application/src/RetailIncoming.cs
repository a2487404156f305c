namespace BrivoVel.Application;

public sealed record RetailIncomingLine(int Id, int MaterialId, decimal Quantity, decimal Price,
    string Description = "", string Barcode = "", string Unit = "", int Currency = 1, decimal Rate = 1m);
/// <summary>
/// A null Amount is kept distinct from zero.
/// </summary>
public sealed record RetailIncomingPayment(int DefinitionId, decimal? Amount, decimal Rate);
