/*
 * Latest, production and margin decimal values suggested by purchase analysis.
 */
namespace BrivoVel.Server;
internal sealed record PurchaseAnalysisSuggestion(decimal Latest,decimal Production,decimal Margin);
