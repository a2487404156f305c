/*
 * Request bodies for the save and delete routes: save carries changed fields and division and bank
 * account rows as raw JSON values keyed by name, plus ids to remove and an optional copy source.
 */
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record CompanyDefinitionSave(
    int Id,
    string Version,
    Dictionary<string, JsonElement>? Changes,
    List<Dictionary<string, JsonElement>>? Divisions,
    List<Dictionary<string, JsonElement>>? BankAccounts,
    int[]? DeletedBankAccountIds = null,
    int? CopyFromId = null,
    string? CopyVersion = null,
    int[]? DeletedDivisionIds = null);

internal sealed record CompanyDefinitionDelete(int Id, string Version, bool Confirmed, string? ConfirmationText = null);
