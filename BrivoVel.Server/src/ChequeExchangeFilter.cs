/*
 * Carries the date and option flags for cheque exchange-difference requests.
 */
namespace BrivoVel.Server;

internal sealed record ChequeExchangeFilter(DateTime Date, bool Buying = false, bool Note = false, bool Dekont = false, bool UseFallback = false, string Fallback = "");
