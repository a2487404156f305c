/*
 * Builds fixed-width and tab-separated text lines, and header-aligned rows, for sending products
 * to registers and scales. Each format pads or trims fields with Left and Right and transliterates
 * names with Name. It prints the VAT-inclusive price as whole cents through Cents.
 */
using System.Globalization;

namespace BrivoVel.Application
{
    public sealed record RetailTransferProduct(
        int Id,
        string Barcode,
        string? Name,
        string? Unit,
        string? Group,
        bool Weighted,
        decimal Price,
        decimal Vat);

    public static class RetailTransferFormats
    {
        private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

        public static readonly string[] ScaleNewHeaders =
        {
            "1.Kısım No","2.PLU No","4.PLU Tipi","11.ÜrünKodu","10.İsim","30.İsim2","31.İsim3",
            "9.Grup No","80.Etiket No","81.Yrd Etiket No","55.Orijin No","5.Birim Ağırlık",
            "100.SabitAğırlık","3.Önek","14.Parça","15.Adt Birim No","26.Sabit Fiyat Tipi Kullan",
            "6.Fiyat","91.ÖzelFiyat","8.Vergi No","13.Dara","12.Dara No","24.%Dara","23.Dara % limit",
            "85.Barkod No","86.Barkod No2","20.ÜretimTarihi","18.Paketleme Tarihi","19.Paketleme Saati",
            "16.Son Kullanım Tarihi","17.Son Kullanım Saati","22.Pişirme Tarihi","25.İçerik No",
            "35.İzlenebilirlik No","50.Bonus","70.NutriFakt No","90.EtiketMsj No",
            "71.Referans Kısım","69.Referans PLU","64.Birleştirilmiş Kısım","68.Birleştirilmiş PLU",
            "60.Bağlı PLU # ","61.Bağlı Kısım1","65.Bağlı PLU1","62.Bağlı Kısım2","66.Bağlı PLU2",
            "99.Direct Ingredient","101.PLU Picture","102.Use Barcode"
        };

        /// <summary>
        /// Left pads with spaces, then cuts to width, so Left("AB", 4) is "AB  " and null gives all
        /// spaces. Right keeps the last width characters, so Right("00000000000000" + 42, 6) is
        /// "000042".
        /// </summary>
        public static string Left(string? value, int width) => (value ?? string.Empty).PadRight(width)[..width];
        public static string Right(string value, int width) => value.Length <= width ? value : value[^width..];

        /// <summary>
        /// Each replacement swaps one character for one, so a name already trimmed to width keeps
        /// its length.
        /// </summary>
        public static string Name(string? value) => (value ?? string.Empty)
            .Replace("ü", "u").Replace("Ü", "U").Replace("İ", "I").Replace("ı", "i")
            .Replace("Ö", "O").Replace("Ş", "S").Replace("Ğ", "G").Replace("ğ", "g")
            .Replace("Ç", "C").Replace(",", " ").Replace("!", " ").Replace("?", " ")
            .Replace(":", " ").Replace(";", " ");

        public static string Cents(RetailTransferProduct p)
        {
            // The gross price is rounded half away from zero. Turkish N2 formatting uses '.' for
            // thousands and ',' for decimals, and stripping both leaves cents: Price 1000 with Vat
            // 20 gives 1.200,00 and then 120000.
            var total = decimal.Round(p.Price + p.Price / 100m * p.Vat, 2, MidpointRounding.AwayFromZero);
            return total.ToString("N2", Turkish).Replace(".", "").Replace(",", "");
        }

        public static string? Hugin(RetailTransferProduct p)
        {
            // Returns null for a zero gross price. Otherwise the line is "1", a six-digit Id, a
            // 20-character barcode and name, nine-digit cents, the unpadded group, a two-character
            // unit, two spaces, and E or H for weighted.
            if (p.Price + p.Price / 100m * p.Vat == 0) return null;
            return "1"
                + Right("00000000000000" + p.Id, 6)
                + Left(p.Barcode, 20)
                + Name(Left(p.Name, 20))
                + Right("00000000000000" + Cents(p), 9)
                + (p.Group ?? string.Empty)
                + Left(p.Unit, 2)
                + "  "
                + (p.Weighted ? "E" : "H");
        }

        public static string Scale(int type, RetailTransferProduct p)
        {
            // Only types 0 and 3 have a layout. Any other type throws before the barcode and price
            // are checked.
            if (type != 0 && type != 3)
                throw new ArgumentException("Bu terazi için doğrulanmış metin çıktı formatı bulunmuyor.");
            if (string.IsNullOrEmpty(p.Barcode) || p.Price + p.Price / 100m * p.Vat == 0)
                return null!;
            var name = Left(Name(p.Name), 25);
            if (type == 0)
            {
                var code = Left(p.Barcode, 7);
                return code + name + Right("00000000000000000" + code, 4) + Right("00000000000000000" + Cents(p), 10) + "SE00001";
            }
            // For type 3, the prefix is the first two barcode characters, or "27" for a
            // one-character barcode. The weight is characters 3 to 7, or zeros when the barcode is
            // shorter than eight.
            var prefix = p.Barcode.Length >= 2 ? p.Barcode[..2] : "27";
            var weight = p.Barcode.Length >= 8 ? p.Barcode[3..8] : "00000";
            return Left(p.Barcode, 4) + "\t" + name + "\t                            \t" + Left(Cents(p), 14) + "0\t0   \t" + weight + " \t" + prefix + "\t0  \t";
        }

        public static string[] ScaleNewRow(RetailTransferProduct p)
        {
            if (p.Barcode is null || p.Barcode.Length < 3)
                throw new ArgumentException("CAS YeniModel için barkod en az üç karakter olmalıdır.");
            // The code drops the first three barcode characters. The row has one cell per header,
            // and the values fill the first 33 cells. So index 17, "6.Fiyat", gets the cents, and
            // the later columns stay empty.
            var code = p.Barcode[3..];
            var row = new string[ScaleNewHeaders.Length];
            Array.Fill(row, string.Empty);
            new[] { "1", code, "1", code, Left(Name(p.Name), 25), "", "", "0", "0", "0", "0", "0", "0", "", "0", "0", "0", Cents(p),
                    "0", "", "0", "", "", "", "0", "", "", "0", "", "0", "0", "", "0" }
                .CopyTo(row, 0);
            return row;
        }
    }
}
