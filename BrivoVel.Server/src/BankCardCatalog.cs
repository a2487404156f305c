namespace BrivoVel.Server;

/// <summary>
/// Bank, currency and department lists, each row a dictionary keyed by column name.
/// </summary>
internal sealed record BankCardCatalog(List<Dictionary<string, object>> Banks, List<Dictionary<string, object>> Currencies, List<Dictionary<string, object>> Departments);
