/*
 * Holds the fixed definitions for the foreign-trade screens and checks posted input against them.
 * Mode picks the field table for a lookup kind. Parse uses that table's editable fields to demand
 * an exact key set and converts number fields to decimal. ForeignTradeCostRules splits a cost
 * across export lines by quantity or net amount. ForeignTradeDocumentModes picks the document mode
 * and the extra order filter, and ForeignTradeVoucherFields parses a voucher header by each
 * field's kind before applying the payment and date rules.
 */
namespace BrivoVel.Application;

public static class ForeignTrade
{
    /// <summary>
    /// Twelve language columns, the only entries here that pass a fifth argument; Mode appends them
    /// to the "languages" table after its two read-only fields.
    /// </summary>
    public static readonly ForeignTradeField[] Languages =
    [
        new("En", "İngilizce", "text", false, "EN"), new("Ru", "Rusça", "text", false, "RU"),
        new("Ch", "Çince", "text", false, "CH"), new("Ar", "Arapça", "text", false, "AR"),
        new("De", "Almanca", "text", false, "DE"), new("Fr", "Fransızca", "text", false, "FR"),
        new("Ind", "Hindistan", "text", false, "INDIA"), new("Sp", "İspanyolca", "text", false, "SP"),
        new("Az", "Azeri", "text", false, "AZ"), new("Al", "Arnavutça", "text", false, "AL"),
        new("Bd", "Bengal", "text", false, "BD"), new("Jp", "Japonca", "text", false, "JP")
    ];
    /// <summary>
    /// Any kind not listed throws ArgumentException. In "languages" only the spread language
    /// columns are editable, because Kodu and Adi are marked read-only.
    /// </summary>
    public static ForeignTradeMode Mode(string kind) => kind switch
    {
        "dispatch-types" => new(kind, "2-1-3", "Sevkiyat Türleri", "FormSevkiyatTurleri", "SevkiyatTurleri",
            [new("Kodu", "Kodu", "text", false), new("Adi", "Adı", "text", false),
             new("SevkiyatTuru", "Sevkiyat Türü", "text", false), new("Plaka", "Plaka", "text", false)], false, false),
        "languages" => new(kind, "22-1-1", "Malzeme Yabancı Dil Girişi", "FormMalzemeCokluDil", "Languages",
            [new ForeignTradeField("Kodu", "Malzeme Kodu", "text", true), new ForeignTradeField("Adi", "Malzeme Açıklaması", "text", true), .. Languages], false, true),
        "delivery" => new(kind, "22-1-2", "Teslim Şekli", "FormTeslimSekilleri", "DisTicaretTeslimSekli",
            [new("Kodu", "Kodu", "text", false), new("Aciklama", "Açıklama", "text", false)], true, false),
        "transport" => new(kind, "22-1-3", "Taşıma Şekilleri", "FormTasimaSekli", "DisTicaretTasimaTipi",
            [new("Kodu", "Kodu", "text", false), new("Aciklama", "Açıklama", "text", false)], true, false),
        "vehicles" => new(kind, "22-1-4", "Araçlar", "FormAraclar", "Araclar",
            [new("Plaka", "Plaka", "text", false), new("Adi", "Adı", "text", false),
             new("Hacim", "Hacim", "number", false), new("Agirlik", "Ağırlık", "number", false),
             new("Metrekup", "Metreküp", "number", false)], false, true),
        "gtip" => new(kind, "22-1-5", "Gtip Kod Listesi", "FormGtipKodListesi", "GtipKodlari",
            [new("Kodu", "Kodu", "text", false), new("Aciklamasi", "Açıklama", "text", false)], true, false),
        "packages" => new(kind, "22-1-6", "Eşya Kap Cinsleri", "FormEsyaKapCinsleri", "EsyaKapcinsi",
            [new("Kodu", "Kodu", "text", false), new("Adi", "Aciklama", "text", false)], true, true),
        _ => throw new ArgumentException("Dış Ticaret modu geçersiz.")
    };
    public static Dictionary<string, object> Parse(string kind, ForeignTradeRow input)
    {
        // Read-only fields are dropped, so input for "languages" must not carry Kodu or Adi.
        var fields = Mode(kind).Fields.Where(f => !f.ReadOnly).ToArray();
        // The key set must match the editable fields exactly, so one extra key or one missing key
        // both fail. For example, "vehicles" input without Metrekup throws. A negative Id is also
        // rejected.
        if (input.Id < 0 || input.Values == null || input.Values.Keys.Except(fields.Select(f => f.Key)).Any() || fields.Any(f => !input.Values.ContainsKey(f.Key)))
            throw new ArgumentException("Dış Ticaret alanları geçersiz.");
        var values = new Dictionary<string, object>();
        foreach (var f in fields)
        {
            // A null value becomes "", so a text field is stored as an empty string rather than
            // null.
            var v = input.Values[f.Key] ?? ""; object parsed = v;
            // An empty number becomes 0m. Otherwise only digits, a decimal point and a leading
            // sign are accepted in the invariant culture, so "-2.5" gives -2.5m while "1,5",
            // "1,000" or " 3" throw with the field label.
            if (f.Kind == "number") parsed = v == "" ? 0m : decimal.TryParse(v, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : throw new ArgumentException(f.Label + " geçersiz.");
            values[f.Key] = parsed;
        }
        return values;
    }
}

public static class ForeignTradeCostRules
{
    public static ExportCostShare[] Allocate(decimal cost, ExportCostLine[] lines, string key)
    {
        // "Miktar" selects Quantity as the basis and "NetTutar" selects Net. Any other key throws
        // before anything is summed.
        if (key is not ("Miktar" or "NetTutar")) throw new ArgumentException("Dağıtım anahtarı geçersiz.");
        var total = lines.Sum(r => key == "Miktar" ? r.Quantity : r.Net);
        return [.. lines.Select(r =>
        {
            // A zero cost gives zero everywhere. A positive total splits the cost in proportion,
            // so cost 100 over quantities 1 and 3 gives 25 and 75. A total of zero or less splits
            // the cost evenly. Empty lines yield an empty array without dividing.
            var amount = cost == 0m ? 0m : total > 0m ? cost * ((key == "Miktar" ? r.Quantity : r.Net) / total) : cost / lines.Length;
            // The per-unit share divides by quantity, so 75 over 3 gives 25. Lines with zero or
            // negative quantity get 0.
            return new ExportCostShare(r.Id, amount, r.Quantity > 0m ? amount / r.Quantity : 0m);
        })];
    }
}

public sealed record ForeignTradeDocumentMode(string Kind, string Code, string SourceProgram, string Title, string TabKey, bool ProformaOnly);
public static class ForeignTradeDocumentModes
{
    /// <summary>
    /// Only "commercial" sets ProformaOnly, and any other kind throws.
    /// </summary>
    public static ForeignTradeDocumentMode Get(string kind) => kind switch
    {
        "proforma" => new(kind, "22-2-4", "2-2-4", "Proforma Invoice (Teklif)", "quotes-proforma", false),
        "commercial" => new(kind, "22-2-5", "2-2-3", "Commercial Invoice (Sipariş)", "orders-commercial", true),
        "einvoice" => new(kind, "22-2-6", "2-2-1", "E-Faturalar (E-Invoice)", "invoices-einvoice", false),
        _ => throw new ArgumentException("Bu dış ticaret belge modu henüz desteklenmiyor.")
    };
    public static string OrderCondition(bool commercial, string kind, bool hasColumn)
    {
        // Non-commercial modes return no filter before kind or column are checked.
        if (!commercial) return "";
        if (kind != "sales") throw new ArgumentException("Commercial Invoice yalnız alınan siparişler içindir.");
        // A missing column raises CardRuleException with 409, not an ArgumentException. No
        // fallback to the plain order filter is made.
        if (!hasColumn) throw new CardRuleException("ERP ProformaInvoice alanı bulunamadı. Commercial Invoice modu açılamıyor; normal sipariş moduna geçilmedi.", 409);
        // The fragment starts with " AND" and refers to alias b. It can only follow an existing
        // condition in a query that aliases that table as b.
        return " AND b.ProformaInvoice=1";
    }
}

public static class ForeignTradeVoucherFields
{
    /// <summary>
    /// The fourth value drives Parse: "datetime" is parsed as a date, keys ending in "Id" plus
    /// TeslimatSekli and TasimaSekli become integers, and every other kind, "payments" included,
    /// stays text.
    /// </summary>
    public static readonly ExportVoucherField[] Fields =
    [
        new("No", "Fiş No", "Fiş Bilgileri", "text"), new("Tarih", "Tarih", "Fiş Bilgileri", "datetime"),
        new("CariHesapId", "Cari Adı", "Cari Hesap Bilgileri", "customers"), new("PlasiyerId", "Satış Tems(Plasiyer)", "Cari Hesap Bilgileri", "salespersons"),
        new("TerminTarihi", "Üretim Termin Tarihi", "Teslim ve Taşıma", "datetime"), new("OdemeSekli", "Ödeme Şekli", "Teslim ve Taşıma", "payments"),
        new("TeslimatSekli", "Teslim Şekli", "Teslim ve Taşıma", "delivery"), new("TasimaSekli", "Taşıma Şekli", "Teslim ve Taşıma", "transport"),
        new("IstenilenTeslimTarihi", "İstenilen Teslim Tarihi", "Teslim ve Taşıma", "datetime"), new("TeslimEdilecekGumrukKapisi", "Teslim Edilecek Gümrük Kapısı", "Teslim ve Taşıma", "text"),
        new("TeslimEdilecekYer", "Teslim Edilecek Yer", "Teslim ve Taşıma", "text"), new("TeslimCariAdi", "Teslim Cari Adı", "Teslim Adresi", "text"),
        new("TeslimAdres", "Teslim Adres", "Teslim Adresi", "memo"), new("TeslimUlke", "Teslim Ülke", "Teslim Adresi", "text"),
        new("TeslimVergiNo", "Teslim Vergi No", "Teslim Adresi", "text"), new("TeslimTelNo", "Teslim Tel No", "Teslim Adresi", "text"),
        new("Aciklama1", "Açıklama 1", "Açıklamalar", "memo"), new("Aciklama2", "Açıklama 2", "Açıklamalar", "memo"), new("Aciklama3", "Açıklama 3", "Açıklamalar", "memo"),
        new("SevkBilgileri", "Sevk Araç Plaka Bilgileri", "Araç ve Sevk", "memo"), new("AracId", "Araç", "Araç ve Sevk", "vehicles"),
        new("BankaAdi", "Banka Adı", "Ödeme", "text"), new("BankaSubesi", "Banka Şubesi", "Ödeme", "text"),
        new("BankaHesapNo", "Banka Hesap No", "Ödeme", "text"), new("BankaSubeNo", "Banka Şube No", "Ödeme", "text"),
        new("BankaIbanNo", "Banka IBAN No", "Ödeme", "text"), new("BankaSwiftCode", "Banka Swift Code", "Ödeme", "text")
    ];

    public static Dictionary<string, object?> Parse(ExportVoucherWrite input, DateTime today, string title)
    {
        // The same exact-key rule as the lookup parser applies, with the caller's title in the
        // message.
        if (input.Id < 0 || input.Values == null || input.Values.Keys.Except(Fields.Select(f => f.Key)).Any() || Fields.Any(f => !input.Values.ContainsKey(f.Key))) throw new ArgumentException(title + " alanları geçersiz.");
        // Dates are required because "" fails TryParse. Integer fields map "" to null, "12" to 12,
        // and reject "-1" or text. int.TryParse here uses the current culture, unlike the
        // invariant date parse.
        var values = new Dictionary<string, object?>(); foreach (var f in Fields) { var r = input.Values[f.Key] ?? ""; if (f.Kind == "datetime") { if (!DateTime.TryParse(r, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) throw new ArgumentException(f.Label + " geçersiz."); values[f.Key] = d; continue; } if (f.Key.EndsWith("Id") || f.Key is "TeslimatSekli" or "TasimaSekli") { if (r == "") values[f.Key] = null; else if (!int.TryParse(r, out var i) || i < 0) throw new ArgumentException(f.Label + " geçersiz."); else values[f.Key] = i; continue; } values[f.Key] = r; }
        // OdemeSekli is kept as a string, so an empty or null payment method is rejected here
        // rather than during conversion.
        if (string.IsNullOrEmpty((string?)values["OdemeSekli"])) throw new ArgumentException("Ödeme Şekli Boş Olamaz!");
        // Both dates must fall no earlier than midnight of today minus one year, and a value
        // exactly on that instant passes. The non-null cast holds because datetime fields are
        // always set above.
        foreach (var key in new[] { "TerminTarihi", "IstenilenTeslimTarihi" }) if ((DateTime)values[key]! < today.Date.AddYears(-1)) throw new ArgumentException(Fields.Single(x => x.Key == key).Label + " 1 yıl öncesi olamaz!");
        return values;
    }
}
