/*
 * Defines the customers list screen: its key, title, API path and column set. Definition is built
 * once, from the Screen() columns followed by the extra customer columns.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class CustomerScreen
{
    /// <summary>
    /// The projection sets Filterable and Sortable to true for every column whose Field is not
    /// "blocked", which replaces the false flags written in Screen(). A column whose Field equals
    /// "blocked" gets false for both. CustomerExtraColumns.All is appended after the projection, so
    /// its columns keep their own flags.
    /// </summary>
    internal static readonly ScreenDefinition Definition = new(
        "customers",
        "Cari Hesaplar (Müşteriler ve Satıcı Firmalar)",
        "/api/customers",
        Screen()
            .Select(c => c with { Filterable = c.Field != "blocked", Sortable = c.Field != "blocked" })
            .Concat(CustomerExtraColumns.All).ToArray());

    /// <summary>
    /// A new array is created on each call, but the only shown caller is the static initializer of
    /// Definition, so it runs once. The array order is kept in Definition, ahead of the extra
    /// columns.
    /// </summary>
    static ScreenColumn[] Screen() =>
    [
        new("typeName", "Türü", 85, "TurAdi", "text", Filterable: false),
        new("code", "Kodu", 90, "Kodu"),
        new("name", "Adı (Resmi Ünvan)", 510, "Adi"),
        new("blocked", "Blokeli Belge", 110, "BlokeliBelge", "text", Filterable: false, Sortable: false),
        new("usage", "Kullanım Türü", 140, "KullanimAdi", "text", Filterable: false),
        new("sector", "Sektör", 160, "SektorAdi", "text", Filterable: false),
        new("balance", "Bakiye B/A", 130, "Bakiye", "balance", Filterable: false, Sortable: false),
        new("city", "İl", 90, "Il"),
        new("district", "İlçe", 95, "Ilce", "text", Filterable: false, Sortable: false),
        new("currencyBalance", "Dövizli Bakiye", 120, "DovizliBakiye", "money", Filterable: false, Sortable: false),
        new("alias", "Adı 2 (Bilinen Ad)", 160, "Adi2", "text", Filterable: false, Sortable: false),
        new("taxId", "Tck No", 120, "TckNo", "text", Filterable: false, Sortable: false),
        new("taxNumber", "Vergi No", 120, "VergiNo", "text", Filterable: false, Sortable: false),
        new("taxOffice", "Vergi Dairesi", 130, "VergiDaire", "text", Filterable: false, Sortable: false),
        new("phone", "CepTel", 120, "CepTel", "text", Filterable: false, Sortable: false),
        new("email", "E-mail", 180, "Email", "text", Filterable: false, Sortable: false),
        new("id", "CariId", 90, "CariId", "number", true, true, false),
        new("active", "Durumu", 90, "Aktif", "boolean", true, true, false),
        new("currencyCode", "Döviz Türü", 90, "DovizTuruYazi", "text", true, true, false),
        new("address", "Adres", 250, "Adres", "text", Filterable: false, Sortable: false),
    ];
}
