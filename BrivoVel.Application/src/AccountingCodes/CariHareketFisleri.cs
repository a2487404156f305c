using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Customer movement slip header. Only ID is non-nullable.
/// </summary>
public sealed class CariHareketFisleri
{
    public int ID { get; set; }
    public bool? Muhasebelesti { get; set; }
    public short? Turu { get; set; }
    public bool? GizliBelge { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
}
