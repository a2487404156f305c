using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Cheque record. When DovizTuru, DovizTutari or DovizKuru is null, the projection uses 1, 0 and 0
/// in its place.
/// </summary>
public sealed class Cekler
{
    public int? BankaId { get; set; }
    public decimal? DovizKuru { get; set; }
    public int? DovizTuru { get; set; }
    public decimal? DovizTutari { get; set; }
    public int Id { get; set; }
    public string? No { get; set; }
    public int? ProjeId { get; set; }
    /// <summary>
    /// Used by kind 3 operation 4 to choose the bank whose accounts take the collection entry.
    /// </summary>
    public int? TahsileCikilanBankaHesapId { get; set; }
    public decimal? Tutar { get; set; }
}
