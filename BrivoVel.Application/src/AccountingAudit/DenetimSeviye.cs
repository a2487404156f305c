namespace BrivoVel.Application.AccountingAudit;

/// <summary>Severity of an audit finding; Denetlenmis marks an error that was reviewed.</summary>
public enum DenetimSeviye { Hata, Uyari, Sorun, Dikkat, Denetlenmis }
