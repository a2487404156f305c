/*
 * Dalbera settings to save; the optional Password, ClearPassword and CopyLegacyId default to null,
 * false and 0.
 */
namespace BrivoVel.Server;

internal sealed record DalberaParameterSave(
    string Version,
    string Address,
    string User,
    string Project,
    string Prefix,
    string Depot,
    string Pos,
    string Salesperson,
    string Cash,
    string? Password = null,
    bool ClearPassword = false,
    int CopyLegacyId = 0);
