namespace BrivoVel.Application.AccountingAudit;

/// <summary>HareketModul codes of movement rows: 4 is a cash voucher (KasaFisleri), as the SQL joins read it.</summary>
public enum CariBankaHareketModul : short { Kasa = 4 }
