using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Cheque and note batch header. The cheque projection returns no rows when Muhasebelesti is true.
/// It reads Turu.Value, so Turu must be set, and Tarih must be set wherever a chart-link lookup
/// runs.
/// </summary>
public sealed class CekSenetBordrolari
{
    public string? Aciklama { get; set; }
    public int? BankaId { get; set; }
    public bool? GizliBelge { get; set; }
    public int ID { get; set; }
    /// <summary>
    /// Selects the operation within batch kinds 3, 4 and 13. For other kinds the projection ignores
    /// it.
    /// </summary>
    public short? IslemBordroTuru { get; set; }
    public bool? Muhasebelesti { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public short? Turu { get; set; }
    public string? BelgeNo { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
}
