using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Bank slip header. ID is its only non-nullable member, so every other value may be null.
/// </summary>
public sealed class BankaFisleri
{
    public bool? GizliBelge { get; set; }
    public int ID { get; set; }
    public bool? Muhasebelesti { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public short? Turu { get; set; }
}
