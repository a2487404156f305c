/*
 * Checks retail incoming-transfer filters, prices transfer lines and parses retail POS parameter
 * edits. Calculate splits a VAT-inclusive unit price into net, tax and totals in both document and
 * local currency. TransferGroup builds the key that decides which source rows share a transfer.
 * RetailParameterRules pairs a field table with Parse, which walks that table to turn submitted
 * strings into typed values by each field's kind.
 */
namespace BrivoVel.Application;

public sealed record RetailIncomingTransfer(string Scope, RetailIncomingFilter Filter, string Version, int Type = 0, bool Hidden = true, bool Merge = true,
    string Description = "", Dictionary<string, decimal>? Actual = null);

public sealed record RetailIncomingAmounts(decimal Price, decimal Net, decimal Tax, decimal Total, decimal LocalNet, decimal LocalTax, decimal LocalTotal);

public static class RetailIncomingRules
{
    public static void Filter(RetailIncomingFilter f)
    {
        // A From before 1753, a To in year 9999, or a From later than To fails. An equal From and
        // To passes.
        if (f == null || f.Warehouse == null || f.Salesperson == null || f.From.Year < 1753 || f.To.Year >= 9999 || f.From > f.To) throw new ArgumentException("Ambar ve tarih aralığını kontrol edin.");
    }
    public static RetailIncomingAmounts Calculate(decimal quantity, decimal inclusivePrice, decimal vat, decimal rate)
    {
        if (rate <= 0) throw new ArgumentException("Döviz kuru bulunamadı.");
        // This guard keeps the divisor 1 + vat/100 from being zero. Other negative rates pass.
        if (vat == -100) throw new ArgumentException("KDV oranı geçersiz.");
        // Example: inclusivePrice 118, vat 18, quantity 2 gives price 100, net 200, tax 36. With
        // rate 30 the result is total 236, local net 6000, local tax 1080 and local total 7080.
        decimal price = inclusivePrice / (1 + (vat / 100)), net = price * quantity, tax = (net / 100) * vat;
        return new(price,net,tax,net+tax,net*rate,tax*rate,(net+tax)*rate);
    }
    /// <summary>
    /// Maps a status command to the column it sets and the value to write. Any other command
    /// throws.
    /// </summary>
    public static (string Field,bool Value) Flag(string action)=>action switch
    {
        "sales-off" => ("Aktarildi", false),
        "sales-on" => ("Aktarildi", true),
        "payments-off" => ("AktarildiTahsilat", false),
        "payments-on" => ("AktarildiTahsilat", true),
        _ => throw new ArgumentException("Durum komutu geçersiz.")
    };
    /// <summary>
    /// With merge set, rows with equal currency, warehouse, account, company, salesperson, document
    /// type and calendar day get the same key. The time of day is dropped, and a non-DateTime date
    /// gives "". Serializing as a JSON array keeps values that contain separators from colliding.
    /// Without merge, the row Id gives each row its own group.
    /// </summary>
    public static string TransferGroup(IReadOnlyDictionary<string, object?> row, bool merge)
        => merge ? System.Text.Json.JsonSerializer.Serialize(new[] { Text(row, "DovTuru"), Text(row, "AmbarKodu"), Text(row, "CariKodu"), Text(row, "SirketKodu"), Text(row, "PlasiyerId"), Text(row, "BelgeTuru"),
            row.GetValueOrDefault("Tarih") is DateTime value ? value.ToString("yyyy-MM-dd") : "" }) : Text(row, "Id");

    /// <summary>
    /// A missing key or null value yields an empty string. Invariant culture keeps numbers
    /// formatted the same on any server culture.
    /// </summary>
    static string Text(IReadOnlyDictionary<string, object?> row, string key)
        => Convert.ToString(row.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
}

public sealed record RetailParameterField(string Field, string Title, string Kind="text", string[]? Options=null, string Default="");

public static class RetailParameterRules
{
    /// <summary>
    /// Parse handles the kinds bool, decimal, currency, int and select specially. Any other kind,
    /// such as text or password, is stored as the raw string. Options exists only for select
    /// fields.
    /// </summary>
    public static readonly RetailParameterField[] Fields = {
        new("KasaPcAdi","Kasa PC Adı"),new("SqlName","Wincor SQL Sunucu"),new("SqlDatabase1","Wincor SQL Main Database"),new("SqlDatabase2","Wincor SQL POS Database"),
        new("SqlUserName","Wincor SQL Kullanıcı"),new("SqlUserPass","Wincor SQL Parola","password"),new("TartiliUrunlerGrupKodu","Tartılı Ürünler Grup Kodu veya Kod Başı","text",null,"1"),
        new("WincorPluYolu","Wincor PLU Yolu"),new("UsdKuru","USD Kuru","decimal"),new("EuroKuru","Euro Kuru","decimal"),new("GbpKuru","GBP Kuru","decimal"),
        new("FiyatGrupKodu","Fiyat Grup Kodu"),new("CariHesapKisitSorgusu","Cari Hesap Kısıt Sorgusu"),new("HizliSatisLogoKasaKodu","Hızlı Satış Kasa Kodu"),
        new("HizliSatisLogoKrediKartiPos","Hızlı Satış Visa POS Kodu"),new("HizliSatisKrediKartiPos2","Hızlı Satış Visa POS Kodu 2"),new("AmbarKodu","Hızlı Satış Ambar Kodu"),
        new("PerakendeCariKodu","Perakende Cari Kodu"),new("BarkodOkuyucuTipi","Barkod Okuyucu Türü","select",new[] { "Datalogic","Diğer" },"-1"), new("OdemeAlmaEkraniKullanilmasin","Ödeme Alma Ekranı Kullanılmasın","bool"),
        new("AnlikLogoKaydi","Anlık Ticari Programa Kayıt","bool"),new("GrupSatis","Grup Satış Takip Edilecek","bool"),new("YeniSatistaCariSecimGetir","Satışlarda Önce Cari Seçimi","bool"),
        new("YazarkasaEntegrasyonuTuru","Yazarkasa Entegrasyonu","select",new[] { "Entegrasyon Yok","Hugin","Vera" },"-1"),new("YazarkasaKdvDepertman0","%0 KDV Departmanı","text",null,"4"),
        new("YazarkasaKdvDepertman1","%1 KDV Departmanı","text",null,"1"),new("YazarkasaKdvDepertman8","%8 KDV Departmanı","text",null,"2"),new("YazarkasaKdvDepertman18","%18 KDV Departmanı","text",null,"3"),
        new("SatisAcilistaDovizSecimi","Satışlarda Önce Döviz Seçimi","bool"),new("SatisAcilistaDovizOnceligiDovizTuru","Öncelikli Döviz Türü","currency"),
        new("HizliSatisKasaKoduUsd","Hızlı Satış Kasa Kodu USD"),new("HizliSatisKasaKoduEur","Hızlı Satış Kasa Kodu EUR"),new("HizliSatisKasaKoduGbp","Hızlı Satış Kasa Kodu GBP"),
        new("OzetGorunum","Özet Görünüm","bool"),new("BedelsizIndirimDuzenleGizli","Bedelsiz / İndirim / Düzenle Gizli","bool"),new("Ekran2Aktif","İkinci Ekran Aktif","bool"),
        new("ParcaliOdemeAktif","Parçalı Ödeme Aktif","bool"),new("SaticiKartOkutmaAktif","Satış Tems(Plasiyer) Kart Okuma Aktif","bool"),
        new("ToplamVirguldenSonrakiRakamBicimi","Genel Toplam Virgülden Sonraki","int",null,"0"), new("YuvarlamaSekli","Yuvarlama Şekli","select",new[] { "Yuvarlama Yok","Normal Yuvarla","Yukarı Yuvarla" },"0")
    };
    public static Dictionary<string, object?> Parse(RetailPosChange change, IReadOnlyDictionary<string, object?>? previous)
    {
        if (change.Id < 0 || change.Values == null) throw new ArgumentException("Perakende parametre kaydı geçersiz.");
        var values = new Dictionary<string, object?>();
        foreach (var field in Fields)
        {
            // Fields not submitted get no entry, so the result holds only submitted fields plus
            // Turu.
            if (!change.Values.TryGetValue(field.Field, out var text)) continue;
            switch (field.Kind)
            {
                case "bool":
                    // An invalid bool throws, while invalid decimal and integer text is skipped
                    // silently.
                    if (!bool.TryParse(text, out var flag))
                    {
                        throw new ArgumentException(field.Title + " geçersiz.");
                    }
                    values[field.Field] = flag;
                    continue;
                case "decimal":
                    // Parsed with Turkish culture, so "1.234,56" becomes 1234.56.
                    if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out var amount)) continue;
                    values[field.Field] = amount;
                    continue;
                case "currency":
                case "int":
                case "select":
                    if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number)) continue;
                    // A select accepts -1 through Options.Length - 1. For the two-option barcode
                    // reader that is -1, 0 or 1. An out-of-range value still passes if it equals
                    // the stored previous value, which must be a boxed int to match.
                    if (field.Kind == "select" && (number < -1 || number >= field.Options!.Length) && !Equals(previous?.GetValueOrDefault(field.Field), number)) throw new ArgumentException(field.Title + " için geçerli bir seçim yapın.");
                    // Out-of-range ints pass only when unchanged from the previous value. Currency
                    // fields get no range check.
                    if (field.Kind == "int" && (number < 0 || number > 5) && !Equals(previous?.GetValueOrDefault(field.Field), number)) throw new ArgumentException(field.Title + " 0–5 aralığında olmalıdır.");
                    values[field.Field] = number;
                    continue;
            }
            // Text and password values land here, and null becomes an empty string.
            values[field.Field] = text ?? string.Empty;
        }
        // A new record defaults Turu to 1. An existing one keeps its stored Turu, which may be
        // null.
        values["Turu"] = previous == null ? 1 : previous.GetValueOrDefault("Turu");
        if (change.Values.TryGetValue("Turu", out var type))
        {
            // Only the literal "1" is accepted as a submitted type.
            if (type != "1") throw new ArgumentException("Desteklenen perakende parametre türünü seçin.");
            values["Turu"] = 1;
        }
        return values;
    }
}
