/*
 * Validates and builds column-to-value maps for ledger entries, construction approvals, quick
 * apartment material cards pasted from a clipboard table, and CRM records, throwing
 * ArgumentException or CardRuleException with 400 on bad input. For quick cards, Clipboard turns
 * pasted text into rows, then Material and Price build the values for each row, with Price going
 * through PastedPrice and NetPrice. CRM saves go through Parse, which checks the mode with Code
 * and uses Fields to decide which keys are allowed and how each value is converted. CrmMeetingMap
 * and MeetingLocation read stored coordinates, tolerating comma decimals, and turn them into text.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrivoVel.Application
{
    public static class ConsignmentRules
    {
        /// <summary>
        /// Returns the trimmed description, cut to 500 characters, once the date and amounts pass
        /// the checks; for example, "  Kira  " with debit 100 and credit 0 returns "Kira".
        /// </summary>
        public static string Description(DateTime? date, string? description, decimal debit, decimal credit)
        {
            // Rejects a missing date as well as any year earlier than 1753.
            if (!date.HasValue || date.Value.Year < 1753)
                throw new ArgumentException("Tarih boş veya geçersiz olamaz.");
            // A null description becomes empty here, so it fails the length check with a message
            // instead of throwing on Trim.
            var text = (description ?? "").Trim();
            if (text.Length == 0) throw new ArgumentException("Açıklama boş olamaz.");
            if (debit < 0 || credit < 0)
                throw new ArgumentException("Borç ve Alacak tutarları negatif olamaz.");
            // Both amounts zero is rejected, while both positive passes.
            if (debit == 0 && credit == 0)
                throw new ArgumentException("Borç veya Alacak tutarından en az biri sıfırdan farklı olmalıdır.");
            return text.Length <= 500 ? text : text[..500];
        }
    }

    public static class ConstructionManufacturingRules
    {
        /// <summary>
        /// Maps a command to the approval or settlement columns it changes, stamping the actor with
        /// a " · Web App" suffix; for example, "approve" by "user1" sets Onayalayan to "user1 · Web
        /// App". Undo commands store false and prefix "İptal" to the actor, and any other command
        /// throws.
        /// </summary>
        public static Dictionary<string, object?> Changes(string action, string actor, DateTime now)
        {
            return action switch
            {
                "approve" => new Dictionary<string, object?>
                {
                    ["Onaylandi"] = true,
                    ["Onayalayan"] = actor + " · Web App",
                    ["OnayTarihi"] = now
                },
                "unapprove" => new Dictionary<string, object?>
                {
                    ["Onaylandi"] = false,
                    ["Onayalayan"] = "İptal -" + actor + " · Web App",
                    ["OnayTarihi"] = now
                },
                "settle" => new Dictionary<string, object?>
                {
                    ["HesapGoruldu"] = true,
                    ["HesapGoren"] = actor + " · Web App",
                    ["HesapGormeTarihi"] = now
                },
                "unsettle" => new Dictionary<string, object?>
                {
                    ["HesapGoruldu"] = false,
                    ["HesapGoren"] = "İptal-" + actor + " · Web App",
                    ["HesapGormeTarihi"] = now
                },
                _ => throw new ArgumentException("İmalat komutu geçersiz.")
            };
        }
    }

    /// <summary>
    /// Holds the first eight clipboard cells as text, in the order of ClipboardFields.
    /// </summary>
    public sealed record ConstructionQuickRow(
        string Code, string Block, string Floor, string Number,
        string ExtraName, string ProjectCode, string PropertyTypeCode, string Price);

    public static class ConstructionQuickCreateRules
    {
        public const string Program = "14-5-6";
        public const string Form = "FormInsaatHizliMalzemeKartAcma";
        public const string Title = "Hızlı Malzeme (Daire) Kart Açma";
        /// <summary>
        /// The length of this array, eight, is the minimum column count that Clipboard requires.
        /// </summary>
        public static readonly string[] ClipboardFields =
            ["Kodu", "Blok", "Kat", "No", "EkAd", "ProjeKodu", "TasinmazTipiKodu", "Fiyat"];
        public static ConstructionQuickRow[] Clipboard(string? text)
        {
            // A null result from the table parser is turned into an ArgumentException.
            var table = ErpClipboardTable.Parse(text)
                        ?? throw new ArgumentException("Pano tablosu okunamadı.");
            if (table.Columns.Count < ClipboardFields.Length)
                throw new ArgumentException(
                    "Pano tablosu en az sekiz sütun içermelidir: Malzeme Kodu, Blok, Kat, Numara, Ek İsim, ProjeKodu, TasinmazTipiKodu, Fiyat.");

            // Columns after the eighth are ignored, and a cell whose Convert.ToString gives null
            // becomes an empty string.
            return table.Rows.Cast<DataRow>()
                .Select(row => new ConstructionQuickRow(
                    Convert.ToString(row[0]) ?? string.Empty,
                    Convert.ToString(row[1]) ?? string.Empty,
                    Convert.ToString(row[2]) ?? string.Empty,
                    Convert.ToString(row[3]) ?? string.Empty,
                    Convert.ToString(row[4]) ?? string.Empty,
                    Convert.ToString(row[5]) ?? string.Empty,
                    Convert.ToString(row[6]) ?? string.Empty,
                    Convert.ToString(row[7]) ?? string.Empty))
                .ToArray();
        }
        /// <summary>
        /// Parses with Turkish formatting, so "1.250,50" gives 1250.50; null or unparseable text
        /// gives 0.
        /// </summary>
        public static decimal PastedPrice(string? text) =>
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out var value)
                ? value : 0m;
        /// <summary>
        /// When VAT is included, strips it by dividing by 1 + vat/100, so 118 with vat 18 gives
        /// 100. A null vat makes the divisor and the result null, while an amount without VAT is
        /// returned unchanged even if vat is null.
        /// </summary>
        public static decimal? NetPrice(decimal entered, decimal? vat, bool included)
        {
            if (!included) return entered;
            var divisor = 1m + vat / 100m;
            return entered / divisor;
        }
        public static Dictionary<string, object?> Material(
            ConstructionQuickRow row, int? propertyType, decimal? vat, int? project)
        {
            // Starts from the unit defaults and overwrites card fields on top of them.
            var values = ErpMaterialUnitDefaults.Values("Adet", 0m);
            values["Kodu"] = row.Code;
            // Block "A", floor "3", number "12" and an empty extra name give "A BLOK 3.KAT 12 ",
            // keeping the trailing space.
            values["Adi"] = $"{row.Block} BLOK {row.Floor}.KAT {row.Number} {row.ExtraName}";
            values["Aktif"] = true;
            values["Turu"] = 0;
            values["StokDurmaGunSayisi"] = 0;
            // The chained assignment clears all three category and group codes.
            values["Kategorikodu"] = values["AltKategorikodu"] = values["GrupKodu"] = string.Empty;
            values["InsaatBlok"] = row.Block;
            values["InsaatKat"] = row.Floor;
            values["InsaatNo"] = row.Number;
            values["TasinmazTipi"] = propertyType;
            // The same rate is stored as both sales and purchase VAT.
            values["Kdv"] = values["AlisKdv"] = vat; values["ProjeId"] = project;
            return values;
        }
        /// <summary>
        /// Builds a price row that applies to every customer, account and group through "*", valid
        /// from January 1 of the current year with no end. Fiyat is the pasted price after
        /// NetPrice, so "1.180,00" with vat 18 and VAT included gives 1000.
        /// </summary>
        public static Dictionary<string, object?> Price(
            ConstructionQuickRow row, decimal? vat, bool included, DateTime now) =>
            new()
            {
                ["Aktif"] = true, ["Turu"] = (short)0, ["DovizTuru"] = 1,
                ["KayıtTarihi"] = now, ["KdvDahil"] = included,
                ["Fiyat"] = NetPrice(PastedPrice(row.Price), vat, included),
                ["BaslangicTarihi"] = new DateTime(now.Year, 1, 1),
                ["BitisTarihi"] = DateTime.MaxValue,
                ["CariAltGrupKodu"] = "*", ["CariKodu"] = "*", ["CariGrupKodu"] = "*"
            };
    }

    public sealed record CrmMeetingLocationSave(
        int Id, string Version, string Scope, decimal Latitude, decimal Longitude, bool Picked = false);

    public static class CrmLocalRecords
    {
        public static readonly string[] MeetingStatuses =
        [
            "İlgisiz", "Satışa Dönüştü(Başarılı)", "Tekrar Aranacak", "İletişim Kurulamıyor"
        ];
        /// <summary>
        /// Swaps commas for dots before the invariant parse, so "41,015137" reads as 41.015137;
        /// null or unparseable values give 0.
        /// </summary>
        internal static decimal Decimal(object? value) =>
            decimal.TryParse(Convert.ToString(value)?.Trim().Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var number)
                ? number : 0m;
        /// <summary>
        /// Returns empty when both coordinates are zero. Otherwise it formats each one to six
        /// decimals with the tr-TR culture, which uses a comma as the decimal mark, so 41.0151
        /// becomes "41,015100".
        /// </summary>
        public static string MeetingLocation(object? latitude, object? longitude)
        {
            var lat = Decimal(latitude);
            var lon = Decimal(longitude);
            var culture = CultureInfo.GetCultureInfo("tr-TR");
            return lat == 0 && lon == 0 ? string.Empty : $"{lat.ToString("0.000000", culture)}, {lon.ToString("0.000000", culture)}";
        }
        /// <summary>
        /// Besides mapping modes to codes, Parse calls this to reject unknown modes.
        /// </summary>
        public static string Code(string mode) => mode switch
        {
            "meetings" => "26-1-2", "support" => "26-1-3", "actions" => "26-1-4",
            "calls" => "26-2-1", _ => throw new ArgumentException("CRM modu geçersiz.")
        };
        public static string Table(string mode) => mode switch
        {
            "meetings" => "CrmMusteriGorusme", "support" => "DestekTalepleri",
            "actions" => "CrmGorusmeAksiyon", "calls" => "SantralGorusmeKayitlari",
            _ => throw new ArgumentException("CRM modu geçersiz.")
        };
        /// <summary>
        /// Lists the editable fields for each mode, giving key, label, conversion kind and an
        /// optional required flag; "calls" and unknown modes get an empty list.
        /// </summary>
        public static CrmField[] Fields(string mode) => mode switch
        {
            "meetings" =>
            [
                new("Tarih", "Tarih Saat", "datetime"),
                new("CariId", "Kayıtlı Cari (Müşteri)", "customer"),
                new("CariAdi", "Müşteri Adı", "text"), new("GorusulenKisi", "Görüşülen Kişi", "text"),
                new("Meslek", "Meslek", "text"), new("Tel", "İletişim No Tel", "text"),
                new("Email", "E-Posta", "text"), new("Konu", "Konu (İlgilenilen Ürün)", "text"),
                new("OnemSeviyesi", "Önem Seviyesi", "integer"), new("CiroHedefi", "Hedeflenen Ciro", "decimal"),
                new("IletiOnayi", "İletişim Onayı", "boolean"),
                new("ReferansTuruYazi", "Referans Kanalı", "text"), new("Aciklamalar", "Detaylar", "memo")
            ],
            "support" =>
            [
                new("Tarih", "Tarih", "datetime"), new("CariId", "Cari Hesap", "customer"),
                new("Konu", "Konu", "text"), new("Detay", "Detay", "memo")
            ],
            "actions" =>
            [
                new("CrmGorusmeId", "Görüşme Kaydı", "meeting", true),
                new("Tarih", "Tarih", "datetime"),
                new("AksiyonTipi", "Aksiyon Tipi", "text", true), new("Aciklama", "Açıklama", "memo"),
                new("GorusmeMemnuniyeti", "Görüşme Memnuniyeti", "integer")
            ],
            _ => []
        };

        public static Dictionary<string, object?> Parse(string mode, CrmSave input)
        {
            // The result is discarded, and the call only makes an unknown mode throw
            // ArgumentException before any other check.
            Code(mode);
            if (input.Id < 0 || input.Values is null || mode == "calls")
                throw new CardRuleException("CRM kayıt isteği geçersiz.", 400);
            // The actions form only creates records, so only Id 0 is accepted.
            if (mode == "actions" && input.Id != 0)
                throw new CardRuleException("Görüşme aksiyonu ekleme formunda mevcut aksiyon değiştirilmez.", 400);
            var values = new Dictionary<string, object?>();
            var fields = Fields(mode);
            // Any submitted key that is not declared fails the whole save, while declared keys
            // left out are read as empty.
            if (input.Values.Keys.Any(k => !fields.Any(f => f.Key == k)))
                throw new CardRuleException("Desteklenmeyen CRM alanı var.", 400);
            foreach (var field in fields)
            {
                var raw = input.Values.GetValueOrDefault(field.Key) ?? "";
                // For the required AksiyonTipi in actions, only an empty string fails and
                // whitespace passes; other required fields also reject whitespace.
                if (field.Required && (mode == "actions" && field.Key == "AksiyonTipi" ? raw.Length == 0 : string.IsNullOrWhiteSpace(raw)))
                    throw new CardRuleException($"{field.Label} boş olamaz.", 400);
                // Datetimes must match the ISO-like patterns without a zone, such as
                // "yyyy-MM-ddTHH:mm". Empty integers and customers become 0, and integers parse as
                // short, so values above 32767 fail. Empty booleans and decimals fail, a meeting
                // id must be a positive int, and text and memo values are kept untrimmed.
                values[field.Key] = field.Kind switch
                {
                    "datetime" => DateTime.TryParseExact(raw, ["yyyy-MM-ddTHH:mm","yyyy-MM-ddTHH:mm:ss","yyyy-MM-ddTHH:mm:ss.FFFFFFF"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : throw new CardRuleException($"{field.Label} geçersiz.", 400),
                    "boolean" => bool.TryParse(raw, out var b) ? b : throw new CardRuleException($"{field.Label} geçersiz.", 400),
                    "decimal" => decimal.TryParse(raw, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : throw new CardRuleException($"{field.Label} geçersiz.", 400),
                    "integer" => short.TryParse(raw == "" ? "0" : raw, out var s) ? s : throw new CardRuleException($"{field.Label} geçersiz.", 400),
                    "customer" => int.TryParse(raw == "" ? "0" : raw, out var id) ? id : throw new CardRuleException("Cari seçimi geçersiz.", 400),
                    "meeting" => int.TryParse(raw, out var meeting) && meeting > 0 ? meeting : throw new CardRuleException("Görüşme kaydı seçin.", 400),
                    _ => raw
                };
            }
            // Every declared field has an entry, whether or not it was submitted.
            return values;
        }
    }

    public static class CrmMeetingMap
    {
        /// <summary>
        /// Uses the same comma-tolerant parsing as CrmLocalRecords.Decimal, with 0 for values it
        /// cannot read.
        /// </summary>
        public static decimal Read(object? value) =>
            decimal.TryParse(Convert.ToString(value)?.Trim().Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
                ? result
                : 0m;
        /// <summary>
        /// Zero is written as empty text, and other values use invariant formatting, such as
        /// "41.0151".
        /// </summary>
        public static string Write(decimal value) =>
            value == 0 ? string.Empty : value.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Counts two points as equal when both differences are below 0.000001.
        /// </summary>
        public static bool Same(decimal latitude, decimal longitude, decimal nextLatitude, decimal nextLongitude) =>
            Math.Abs(latitude - nextLatitude) < 0.000001m && Math.Abs(longitude - nextLongitude) < 0.000001m;
        public static void Validate(CrmMeetingLocationSave input, decimal latitude, decimal longitude)
        {
            // An Id that is not positive throws ArgumentException, while the missing-location case
            // below throws CardRuleException.
            if (input.Id <= 0) throw new ArgumentException("Görüşme kaydı seçin.");
            CustomerMapRules.Coordinates(input.Latitude, input.Longitude);
            // When no point was picked on the map, the separately passed coordinates must not both
            // be zero.
            if (!input.Picked && latitude == 0 && longitude == 0)
                throw new CardRuleException("Önce haritada bir konum seçiniz.", 400);
        }
    }
}
