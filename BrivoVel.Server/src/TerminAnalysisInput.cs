/*
 * Termin analysis request; a null From means one month before today.
 */
namespace BrivoVel.Server;

internal sealed record TerminAnalysisInput(bool IncludeCommercial = false, DateTime? From = null);
