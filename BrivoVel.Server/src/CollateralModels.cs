/*
 * Supplies the field layouts for the collateral forms and a value shape for posting plans.
 * CollateralFields.For picks one of two fixed field lists from a mode string. Each entry gives the
 * model property name, a display title and an input kind. Select entries also carry an option
 * list, and lookup entries carry a lookup source name. CollateralPostingPlan is only declared
 * here, and nothing in this file builds or reads it.
 */
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// In the shown lists, Options is filled only on "select" fields and Lookup only on "lookup"
/// fields. Offset keeps its default of 0 except on the three select fields TeminatSekli, Tur and
/// Durumu, which set it to 1. KomisyonPeryodu is a select field that leaves Offset at 0.
/// </summary>
internal sealed record CollateralField(string Field, string Title, string Kind,
    string[]? Options = null, int Offset = 0, string? Lookup = null);

/// <summary>
/// Has no state, so For can be called any number of times and in any order.
/// </summary>
internal static class CollateralFields
{
    /// <summary>
    /// Only the exact, case-sensitive string "guarantees" selects the second list, which has 28
    /// fields. Any other value falls into the not "guarantees" arm and gets the 14-field list,
    /// including null, "" or "Guarantees". Each call builds new arrays, so a caller that changes
    /// the result does not affect later calls.
    /// </summary>
    internal static CollateralField[] For(string mode) => mode switch
    {
        not "guarantees" => new[]
        {
            new CollateralField("No", "Akreditif No", "text"),
            new CollateralField("Tarih", "Tarih", "date"),
            new CollateralField("GecerlilikTarihi", "Geçerlilik Tarihi", "date"),
            new CollateralField("Ozelkod", "Özel Kod", "text"),
            new CollateralField("SeriNo", "Seri No", "text"),
            new CollateralField("BankaId", "Banka Hesabı", "lookup", Lookup: "banks"),
            new CollateralField("CariId", "Cari Hesap", "lookup", Lookup: "customers"),
            new CollateralField("ProjeId", "Proje", "lookup", Lookup: "projects"),
            new CollateralField("DovizTuru", "Döviz Türü", "lookup", Lookup: "currencies"),
            new CollateralField("DovizTutari", "Döviz Tutarı", "decimal"),
            new CollateralField("SwiftRef", "Swift Referansı", "text"),
            new CollateralField("Incoterm", "Incoterm", "text"),
            new CollateralField("LcText", "LC Metni", "memo"),
            new CollateralField("Aciklama", "Açıklama", "memo"),
        },
        _ => new[]
        {
            new CollateralField("No", "Teminat No", "text"),
            new CollateralField("TeminatSekli", "Teminat Şekli", "select", new[] { "Alınan Teminat", "Verilen Teminat" }, 1),
            new CollateralField("Tur", "Teminat Türü", "select", CollateralRules.Types, 1),
            new CollateralField("Durumu", "Durumu", "select", CollateralRules.States, 1),
            new CollateralField("Baslangic", "Başlangıç", "date"),
            new CollateralField("Bitis", "Bitiş", "date"),
            new CollateralField("Ozelkod", "Özel Kod", "text"),
            new CollateralField("SeriNo", "Seri No", "text"),
            new CollateralField("BankaId", "Banka Hesabı", "lookup", Lookup: "banks"),
            new CollateralField("Banka", "Banka", "text"),
            new CollateralField("BorcluAdi", "Borçlu Adı", "text"),
            new CollateralField("BorcluVergiNoTckNo", "Vergi No / TCK No", "text"),
            new CollateralField("VerenCariId", "Alınan Cari Hesap", "lookup", Lookup: "customers"),
            new CollateralField("VerilenCariId", "Verilen Cari Hesap", "lookup", Lookup: "customers"),
            new CollateralField("ProjeId", "Proje", "lookup", Lookup: "projects"),
            new CollateralField("DovizTuru", "Döviz Türü", "lookup", Lookup: "currencies"),
            new CollateralField("DovizTutari", "Döviz Tutarı", "decimal"),
            new CollateralField("DovizKuru", "Döviz Kuru", "decimal"),
            new CollateralField("Tutar", "Tutar (TL)", "decimal"),
            new CollateralField("Aciklama", "Açıklama", "memo"),
            new CollateralField("KomisyonVar", "Komisyon Var", "bool"),
            new CollateralField("KomisyonPeryodu", "Komisyon Periyodu", "select", new[] { "Aylık Sonunda", "Quarter Sonunda", "Yıl Sonunda" }),
            new CollateralField("KomisyonOrani", "Komisyon Oranı", "decimal"),
            new CollateralField("KomisyonTaksitSayisi", "Komisyon Taksit Sayısı", "int"),
            new CollateralField("KomisyonTutari", "Toplam Komisyon", "decimal"),
            new CollateralField("KomisyonTaksit", "Taksit Tutarı", "decimal"),
            new CollateralField("Resim", "Teminat Resmi", "image"),
        },
    };
}

/// <summary>
/// A positional record, so two plans with the same values in all twelve members compare equal.
/// Currency, Debit and Credit are ints, while Rate, Foreign and Amount are decimals.
/// </summary>
internal sealed record CollateralPostingPlan(int Stage, int SourceId, DateTime Date,
    int Currency, decimal Rate, decimal Foreign, decimal Amount,
    int Debit, int Credit, string Title, string Description, string SourceDescription);
