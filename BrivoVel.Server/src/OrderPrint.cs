/*
 * Print state as version and number, plus a request naming an action and version, DocumentPrint
 * defaulting to false.
 */
namespace BrivoVel.Server;

internal sealed record OrderPrintState(string Version, string Number);
internal sealed record OrderPrintStateInput(string Action, string Version, bool DocumentPrint = false);
