/*
 * Row shapes and an in-memory query holder for a sales serial report. SerialSnapshot exposes five
 * IQueryable sets that default to empty queries, so a set that is never filled yields no rows
 * rather than null. Several row types carry SirketKodu, so queries can narrow each set to one
 * value of it. Dispose has no effect.
 */
using System;
using System.Linq;
using BrivoVel.Application.InvoiceFlow;

namespace BrivoVel.Application.SalesReports;

public sealed class SerialSnapshot : IDisposable
{
    /// <summary>
    /// Although the file imports BrivoVel.Application.InvoiceFlow, BelgeDetaylari here resolves to
    /// the class declared below in this namespace, because C# searches the enclosing namespace
    /// before using directives; the two classes have different columns.
    /// </summary>
    public IQueryable<BelgeDetaylari> BelgeDetaylari { get; set; } = Array.Empty<BelgeDetaylari>().AsQueryable();
    public IQueryable<Malzemeler> Malzemeler { get; set; } = Array.Empty<Malzemeler>().AsQueryable();
    public IQueryable<Cariler> Cariler { get; set; } = Array.Empty<Cariler>().AsQueryable();
    public IQueryable<Personel> Personel { get; set; } = Array.Empty<Personel>().AsQueryable();
    public IQueryable<Dovizturleri> Dovizturleri { get; set; } = Array.Empty<Dovizturleri>().AsQueryable();
    public void Dispose()
    {
    }
}
public sealed class BelgeDetaylari
{
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public int? MalzemeId { get; set; }
    public short? Turu { get; set; }
    public short? GirisCikisKodu { get; set; }
    public DateTime? Tarih { get; set; }
    /// <summary>
    /// CariHesapId, PlasiyerId and MalzemeId are nullable ints, so an equality test against a plain
    /// int key such as Cariler.CariId is false when the value is null.
    /// </summary>
    public int? CariHesapId { get; set; }
    public int? PlasiyerId { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
    public decimal? BrmCarpani { get; set; }
    public decimal? Net { get; set; }
    public decimal? BrmFiyati { get; set; }
    /// <summary>
    /// Nullable here, while Dovizturleri.DovizTuru is a plain short, so a null currency code equals
    /// no Dovizturleri row.
    /// </summary>
    public short? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    public int? TeknikServisMalzemeId { get; set; }
    public string? No { get; set; }
    public string? Brm { get; set; }
    public decimal? FifoMaliyeti { get; set; }
    public decimal? YansiyanGiderlerNet { get; set; }
    public decimal? YansiyanDisTicaretMasraflari { get; set; }
    public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleri { get; set; }
    public string? AmbarKodu { get; set; }
}
public sealed class Malzemeler
{
    public int MalzemeId { get; set; }
    public string? SirketKodu { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
    public string? Kategorikodu { get; set; }
    /// <summary>
    /// Nullable bool; a filter written as TeknikServisTakipli == true treats null the same as
    /// false.
    /// </summary>
    public bool? TeknikServisTakipli { get; set; }
}
public sealed class Cariler
{
    public int CariId { get; set; }
    public string? SirketKodu { get; set; }
    public string? Adi { get; set; }
}

public sealed class Personel
{
    public int PersonelId { get; set; }
    public string? SirketKodu { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
}

public sealed class Dovizturleri
{
    public short DovizTuru { get; set; }
    public string? MerkezBankasıKodu { get; set; }
    public string? Aciklama { get; set; }
}
