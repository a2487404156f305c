namespace BrivoVel.Application.PreAccounting;

/// <summary>DovizTuru code of the local currency; codes above it are foreign.</summary>
public enum BalanceCurrency { Try = 1 }
