using System;

namespace BrivoVel.Application;

/** Reçete bölümlerinin kabul ettiği malzeme türlerini tek kuraldan verir. */
public static class ProductionRecipeMaterials
{
    /** Kayıttaki seçimin bölüme uygunluğu. */
    public static bool Allowed(int type, string section, bool trade) => section switch
    {
        "products" => type is 2 or 3 || type == 0 && trade,
        "standard-lines" or "byproducts" => type is 0 or 1 or 2 or 4 or 9,
        "advanced-lines" => type is 0 or 1 or 2 or 9,
        "packaging" => type is 1 or 2,
        "expenses" => type == 4,
        "common-lines" => type is 0 or 1 or 2 or 3,
        "materials" or "common-packages" => type != 5,
        _ => throw new ArgumentException("Reçete malzeme seçim türü geçersiz."),
    };

    /** Hesap sorgusundaki SQL türü listesi. */
    public static string SqlTypes(string section, bool trade) => section switch
    {
        "products" => trade ? "0,2,3" : "2,3",
        "standard-lines" or "byproducts" => "0,1,2,4,9",
        "advanced-lines" => "0,1,2,9",
        "packaging" => "1,2",
        "expenses" => "4",
        "common-lines" => "0,1,2,3",
        "materials" or "common-packages" => "0,1,2,3,4,9",
        _ => throw new ArgumentException("Reçete malzeme seçim türü geçersiz."),
    };
}
