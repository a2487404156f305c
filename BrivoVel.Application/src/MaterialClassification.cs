/*
 * Defines the lookup tables for material, customer, cost-center and component classifications, and
 * checks the code and name entered for one. Each mode is a positional record holding a kind,
 * table, code column, title, form and program key. Mode looks up a kind across every list, and
 * Validate works the same way whatever the mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public static class MaterialClassification
{
    /// <summary>
    /// These four material modes use the record defaults, ModuleNo 1 and ProgramNo 0, while the
    /// other modes set both values explicitly.
    /// </summary>
    public static readonly IReadOnlyList<MaterialClassificationMode> Modes =
    [
        new("categories", "MalzemeKategorileri", "Kategorikodu", "Malzeme Kategorileri", "FormMalzemeKategorileri", "1-1-2"),
        new("subcategories", "MalzemeAltKategoriler", "AltKategorikodu", "Malzeme Alt Kategorileri", "FormMalzemeAltKategorileri", "1-1-3"),
        new("warehouses", "MalzemeAmbarlari", "AmbarKodu", "Malzeme Ambarları", "FormMalzemeAmbarlari", "1-1-7"),
        new("groups", "MalzemeGruplari", "GrupKodu", "Malzeme Grupları", "FormMalzemeGruplari", "1-1-4")
    ];
    public static readonly IReadOnlyList<MaterialClassificationMode> CustomerModes =
    [
        new("customer-groups", "CariGruplari", "GrupKodu", "Cari Hesap Grupları", "FormCariGruplari", "4-1-2", 2, 4),
        new("customer-regions", "CariBolgeTanimlari", "BolgeKodu", "Cari Bölge Tanımları", "FormCariBolgeTanimlari", "4-1-22", 2, 22),
        new("customer-subgroups", "CariAltGruplari", "AltGrupKodu", "Cari Hesap Alt Grupları", "FormCariAltGruplari", "4-1-3", 2, 5)
    ];
    public static readonly MaterialClassificationMode CostCenters = new("cost-centers", "MasrafMerkezleri", "Kodu", "Masraf Merkezleri", "FormMasrafMerkezleri", "20-1-1", 20, 1);
    public static readonly MaterialClassificationMode Components = new("components", "MalzemeBilesenleri", "Kodu", "Malzeme Bileşenleri", "FormMalzemeBilesenleri", "1-1-9", 1, 9);
    public static IEnumerable<MaterialClassificationMode> AllModes => Modes.Concat(CustomerModes).Append(CostCenters).Append(Components);
    /// <summary>
    /// SingleOrDefault throws if two modes share a kind, so each Kind must stay unique. An unknown
    /// kind raises ArgumentException.
    /// </summary>
    public static MaterialClassificationMode Mode(string kind) => AllModes.SingleOrDefault(x => x.Kind == kind) ?? throw new ArgumentException("Tanım türü geçersiz.");
    /// <summary>
    /// Fails on a negative id, a null code or name, or a code or name longer than 4000 characters.
    /// A blank code fails unless allowEmptyCode is set, while an empty name passes.
    /// </summary>
    public static void Validate(int id, string code, string name, bool allowEmptyCode = false) { if (id < 0 || code is null || (!allowEmptyCode && string.IsNullOrWhiteSpace(code)) || code.Length > 4000 || name is null || name.Length > 4000) throw new CardRuleException("Tanım kodu veya adı geçersiz. Kod boş olamaz.", 400, null); }
}

public sealed record MaterialClassificationMode(string Kind, string Table, string Code, string Title, string Form, string Program, int ModuleNo = 1, int ProgramNo = 0);
