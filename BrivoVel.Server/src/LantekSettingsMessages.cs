/*
 * Declares three immutable positional records for Lantek settings, sync and depot requests, with
 * value equality; their trailing parameters have defaults, so callers may omit them.
 */
namespace BrivoVel.Server;

internal sealed record LantekSettingsCommand(
    string Scope,
    string Version,
    string Server,
    string Database,
    string User,
    string Password = "",
    string MaterialCode = "",
    bool ClearPassword = false,
    string[]? ModifiedFields = null);

internal sealed record LantekSyncCommand(
    string Scope,
    DateTime Start,
    DateTime End,
    string Version = "",
    bool Confirmed = false);

/// <summary>
/// Each confirmation flag stays false unless the caller sets it; Quantity defaults to one and LotId
/// to zero.
/// </summary>
internal sealed record LantekDepotCommand(
    string Scope,
    string Version,
    bool Confirmed = false,
    int LotId = 0,
    decimal Quantity = 1m,
    bool ExcessConfirmed = false,
    bool ThicknessConfirmed = false,
    bool StockWarningConfirmed = false);
