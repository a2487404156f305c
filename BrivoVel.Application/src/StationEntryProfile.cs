namespace BrivoVel.Application;

/// <summary>How a station entry derives quantity, price and total: Service defaults a missing price to zero.</summary>
public enum StationEntryProfile { Credit, Service, Shell }
