using System;

namespace BrivoVel.Application.AccountingCodes;

public sealed class Cari
{
    public string? Adi { get; set; }
    /// <summary>
    /// CariId and Id are separate int members. The cheque projection finds customers by CariId.
    /// </summary>
    public int CariId { get; set; }
    public string? GrupKodu { get; set; }
    public int Id { get; set; }
    public string? Koddurumu { get; set; }
    public string? Kodu { get; set; }
    /// <summary>
    /// A chart code, not an id. The cheque projection uses it as the customer-account fallback
    /// after a movement's MuhasebeHesapId2.
    /// </summary>
    public string? MuhasebeKodu { get; set; }
    public int? HesapId { get; set; }
}
