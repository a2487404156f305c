using System;

namespace BrivoVel.Application.AccountingCodes;

public sealed class BankaHesaplari
{
    public int? BankHesapId { get; set; }
    public string? HesapAdi { get; set; }
    public string? HesapKodu { get; set; }
    public short? HesapTuru { get; set; }
    public int ID { get; set; }
    /// <summary>
    /// ID and Id are two separate int members that differ only in case. The cheque projection looks
    /// banks up by ID only.
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    /// The MuhasebeKodu* members are chart codes, not ids. The cheque projection matches them
    /// against MuhasebeHesapPlani.Kod within the company.
    /// </summary>
    public string? MuhasebeKoduCek { get; set; }
    public string? MuhasebeKoduKesilenCek { get; set; }
    public string? MuhasebeKoduKredi { get; set; }
    public string? MuhasebeKoduMasraf { get; set; }
    public string? MuhasebeKoduNakit { get; set; }
    public string? MuhasebeKoduSenet { get; set; }
    public string? MuhasebeKoduVisa { get; set; }
}
