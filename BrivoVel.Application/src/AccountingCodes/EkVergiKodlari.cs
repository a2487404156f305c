using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Both the code and the account are nullable strings, and nothing here requires either one.
/// </summary>
public sealed class EkVergiKodlari
{
    public int Id { get; set; }
    public string? Kodu { get; set; }
    public string? MuhasebeHesabi { get; set; }
}
