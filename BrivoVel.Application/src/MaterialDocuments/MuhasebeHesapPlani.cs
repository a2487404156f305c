/*
 * MuhasebeHesapPlani is a sealed, mutable data holder with no logic; Id is its only non-nullable
 * member and defaults to 0, and every other member starts null.
 */
namespace BrivoVel.Application.MaterialDocuments;

public sealed class MuhasebeHesapPlani
{
public int Id { get; set; }
public string? Kod { get; set; }
public string? Adi { get; set; }
public string? Aciklama { get; set; }
/// <summary>
/// Borc and Alacak are independent bool? values, so both can be true at once.
/// </summary>
public bool?  HesapIsleyisBorc { get; set; }
public bool?  HesapIsleyisAlacak { get; set; }
public string? Birimi { get; set; }
public string? AnaHesap { get; set; }
public bool?  Aktif { get; set; }
public string? SirketKodu { get; set; }
public string? Kategori { get; set; }
public string? OzelKodu { get; set; }
public int?  DevirId { get; set; }
public string? NameEnglish { get; set; }
public int?  HesapTuru { get; set; }
public bool?  ParasalOlmayanHesap { get; set; }
public string? EnflasyonDuzeltmeFarkHesabi { get; set; }
public bool?  BilancodaGizle { get; set; }
public decimal?  KdvOrani { get; set; }
}
