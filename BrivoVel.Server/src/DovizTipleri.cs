namespace BrivoVel.Server;

/// <summary>
/// Currency type codes of dbo.Dovizturleri (DovizTuru), as the legacy ERP numbers them.
/// </summary>
internal enum DovizTipleri { DOLAR = 2, EURO = 3, STERLIN = 5 }
