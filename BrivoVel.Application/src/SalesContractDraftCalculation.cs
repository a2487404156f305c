/*
 * Immutable records holding sales contract draft input, keeping amounts, quantities, prices and
 * rates as unparsed strings.
 */
namespace BrivoVel.Application;

public sealed record SalesContractPlanDraft(
    string Amount
    , string Type
);

/// <summary>
/// Optional trailing values default to zero, null, or "list" for Origin.
/// </summary>
public sealed record SalesContractDraftCalculation(
    string Scope
    , string[] Materials
    , SalesContractPlanDraft[] Plans
    , string[] Others
    , string[] Advances

    , int Quote = 0
    , int Customer = 0
    , string Quantity = null
    , string UnitPrice = null
    , string Rate = null
    , string Origin = "list"
    , int Parent = 0
    , int Id = 0
    , string Lease = null
);
