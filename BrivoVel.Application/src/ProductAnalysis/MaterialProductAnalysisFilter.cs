using System;
using System.Linq;

namespace BrivoVel.Application.ProductAnalysis;

/// <summary>
/// Malzeme / Ürün özelinde – Detaylı Ürün Analizi rapor filtreleri.
/// Kriter: Malzeme kodu aralığı ve/veya Kategori / Alt Kategori / Grup kırılımları.
/// </summary>
public sealed record MaterialProductAnalysisFilter(
    string CodeFrom = "",
    string CodeTo = "",
    string Category = "",
    string Subcategory = "",
    string Group = "",
    bool ActiveOnly = true)
{
    public void Validate()
    {
        string[] all = { CodeFrom, CodeTo, Category, Subcategory, Group };
        // Runs before the blank check, so a null field gets the length message.
        if (all.Any(v => v is null || v.Length > 100))
            throw new ArgumentException("Rapor filtreleri en fazla 100 karakter olabilir.");

        // Whitespace counts as unset and ActiveOnly is not a criterion. CodeFrom "A" alone passes.
        if (all.All(string.IsNullOrWhiteSpace))
            throw new ArgumentException("Malzeme kodu aralığı veya kategori / alt kategori / grup seçiniz.");
    }
}
