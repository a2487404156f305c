namespace BrivoVel.Contracts;

/// <summary>
/// Per-form permissions for a customer card.
/// </summary>
public sealed record CardPermissions(
    bool Create,
    bool Edit,
    bool Copy,
    bool Delete = false);

/// <summary>
/// A loaded customer card: the record values, the requested mode, the version stamp,
/// the field metadata and required fields of the form, and the permissions.
/// </summary>
public sealed record CustomerCard(
    int Id,
    string Mode,
    string Version,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<CardField> Fields,
    IReadOnlyList<string> Required,
    CardPermissions Permissions,
    bool Demo = false,
    IReadOnlyDictionary<string, decimal>? Risk = null,
    int AccountingYear = 0);

/// <summary>
/// Save command for a customer card, carrying the mode, the record id, the version
/// stamp, the edited values and the acknowledged warnings.
/// </summary>
public sealed record SaveCustomerCard(
    string Mode,
    int Id,
    string Version,
    Dictionary<string, string> Values,
    IReadOnlyList<string>? Acknowledgements = null);

/// <summary>
/// Server response for save.
/// </summary>
public sealed record CardSaveResult(int Id, string Code);

/// <summary>
/// Delete command for a customer card.
/// </summary>
public sealed record DeleteCustomerCard(int Id, string Version);
