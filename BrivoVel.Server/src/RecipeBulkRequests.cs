/*
 * Request bodies for preparing and applying bulk recipe updates; CurrencyRate travels as text.
 */
namespace BrivoVel.Server;

internal sealed record RecipeBulkPrepare(string Scope, string Version);
internal sealed record RecipeBulkUpdate(string Scope, string Version, string CurrencyRate);
