/*
 * Record pairing a filter with one edited line, a customer id and a Scope held apart from
 * Filter.Scope.
 */
namespace BrivoVel.Application;

public sealed record PurchaseAnalysisPrepare(
    PurchaseAnalysisFilter Filter,
    PurchaseAnalysisEdit Line,
    string Scope,
    int CustomerId);
