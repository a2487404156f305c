namespace BrivoVel.Contracts;

/// <summary>
/// Cari listesi arama isteği.
/// </summary>
/// <param name="Search">
/// Genel konu filtresi (adkod, unvan, vkno, tckno, adres, tel, cep, e-posta).
/// </param>
/// <param name="Page">1 tabanlı sayfa numarası.</param>
/// <param name="PageSize">Sayfa başına kayıt.</param>
/// <param name="Status">
/// Aktif/pasif filtresi: "all" | "active" | "passive".
/// </param>
/// <param name="Type">
/// Cari tipi: "all" | "alici" | "satici" | "alici+satici".
/// </param>
/// <param name="Usage">İş Anacartı Cari.YeriTanim filtresi (örn. ürün cinsi).</param>
/// <param name="Sector">İş Anacartı Cari.SektorTanim filtresi.</param>
/// <param name="Sort">
/// Sıralama kolonu: code | name | type | usage | sector | city | district | balance | cbalance | none.
/// </param>
/// <param name="Descending">Azalan sıralama.</param>
/// <param name="Code">adkod alanında başlangıca göre filtre.</param>
/// <param name="Name">unvan alanında başlangıca göre filtre.</param>
/// <param name="City">il alanında filtre.</param>
/// <param name="Filters">
/// Satır başlığı altındaki ikincil filtre çubuğu için ";" ile ayrılmış
/// alan:operatör:değer listesi. Operatör: begin | equal | contain.
/// Boolean alanlar için değer: "+" veya "-".
/// </param>
/// <param name="BeforeCode">
/// Etkin satır bu kodun ÖNCESİNE taşınır.
/// </param>
/// <param name="AfterCode">
/// Etkin satır bu kodun SONRASINA taşınır.
/// </param>
public sealed record CustomerListRequest(
    string? Search = null,
    int Page = 1,
    int PageSize = 20,
    string Status = "all",
    string Type = "all",
    string? Usage = null,
    string? Sector = null,
    string Sort = "code",
    bool Descending = false,
    string? Code = null,
    string? Name = null,
    string? City = null,
    string? Filters = null,
    string? BeforeCode = null,
    string? AfterCode = null);

/// <summary>
/// Record equality compares Extra by reference, so rows with equal fields but separate Extra
/// dictionaries are not equal.
/// </summary>
public sealed record CustomerRow(string Code, string Name)
{
    /// <summary>
    /// Unknown JSON properties land here on read and are written back as top-level properties on
    /// write. It starts empty, so it is never null unless set to null.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public System.Collections.Generic.Dictionary<string, object> Extra { get; init; } = new();

    public int    Id             { get; init; }
    public short  Type           { get; init; }
    /// <summary>
    /// This is computed from Type and has no setter, so it is written to JSON but ignored on read.
    /// Unlisted codes such as 9 give "". An unset Type is 0, which reads as "Alıcı+Satıcı".
    /// </summary>
    public string TypeName =>
        Type switch
        {
            1 => "Alıcı",
            2 => "Satıcı",
            0 => "Alıcı+Satıcı",
            3 => "E-Ticaret",
            4 => "Toptancı",
            5 => "Kefil",
            6 => "Müstahsil",
            7 => "Avukat",
            8 => "Diğer",
            10 => "Potansiyel Müşteri",
            90 => "Arşiv",
            _ => "",
        };

    public bool?   Active { get; init; }
    public string Usage   { get; init; } = "Tanımsız";
    public string Sector  { get; init; } = "Tanımsız";

    public string City     { get; init; } = "";
    public string District { get; init; } = "";
    public string Alias    { get; init; } = "";

    public string TaxId     { get; init; } = "";
    public string TaxNumber { get; init; } = "";
    public string TaxOffice { get; init; } = "";

    public string Phone   { get; init; } = "";
    public string Email   { get; init; } = "";
    public string Address { get; init; } = "";
    public string Blocked { get; init; } = "";

    /// <summary>
    /// Null means no balance, which is distinct from a zero balance.
    /// </summary>
    public decimal? Balance         { get; init; }
    public decimal? CurrencyBalance { get; init; }
    /// <summary>
    /// This is nullable but defaults to "", so null appears only when set explicitly.
    /// </summary>
    public string?  CurrencyCode    { get; init; } = "";
}

public sealed record CurrencyTotal(string Currency, decimal Balance);
