using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Has no numeric key. BolumKodu and SirketKodu are both nullable strings.
/// </summary>
public sealed class Bolumler
{
    public string? BolumKodu { get; set; }
    public string? SirketKodu { get; set; }
    public string? Adi { get; set; }
}
