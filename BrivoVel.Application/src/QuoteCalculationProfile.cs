namespace BrivoVel.Application;

/// <summary>Which rounding a quote calculation follows: Printing keeps the unrounded local total and line amounts.</summary>
public enum QuoteCalculationProfile { Standard, Printing, SalesOrder, ModernQuote }
