/*
 * Immutable data records for taxpayer checks and saves, response status lookups and ledger
 * requests, carrying fields only and no behaviour.
 */
namespace BrivoVel.Server;

/// <summary>
/// Omitted arguments leave Smart true, the other flags false and CustomerId null.
/// </summary>
internal sealed record TaxpayerCheck(
    bool Smart = true,  
    bool OnlyMatched = false,
    bool Dispatch = false, 
    bool ShowErrors = false,
    int? CustomerId = default);

internal sealed record TaxpayerChoice(
    int Id, 
    bool Update,
    string? Pk, 
    string? Gb, 
    string? DispatchPk, 
    string? DispatchGb);
internal sealed record TaxpayerSave(string? Token, TaxpayerChoice[] Items);
internal sealed record ResponseStatusInput(int[] Ids);
internal sealed record LedgerGenerate(int Id, string Version, bool CheckComment = true);
internal sealed record LedgerCreate(int Year, int Month);
