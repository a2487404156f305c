/*
 * Builds the grid column styling for one named report layout. Apply wraps each incoming column
 * name in a NostalgicColumnStyle and uses the report code to pick one layout method. It returns
 * the styles keyed by column name. Each layout method walks the list once and sets per-column
 * alignment, number or date format, width and, for some columns, a foreground or background color,
 * choosing the case by exact or partial matches on the column's name. Colors are passed as
 * "#RRGGBB" strings built by Rgb. Every call starts from new style objects, so no state carries
 * over between reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Server.Nostalgic;

internal static class NostalgicColumnStyles
{
    /// <summary>
    /// Formats each channel as two uppercase hex digits after a '#'. For example, Rgb(0, 90, 180)
    /// gives "#005AB4" and Rgb(198, 239, 206) gives "#C6EFCE". X2 is a minimum width, so a channel
    /// above 255 would produce more than two digits.
    /// </summary>
    private static string Rgb(int r, int g, int b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>
    /// The report code selects the layout, and names gives the grid's column headers in order. The
    /// result maps each header to its style object. A code that matches no case leaves every style
    /// exactly as its constructor built it.
    /// </summary>
    internal static Dictionary<string, NostalgicColumnStyle> Apply(string code, IEnumerable<string> names)
    {
        // ToList materializes the names once, so the layout method and the dictionary below work
        // on the same style objects rather than re-running the Select.
        var cols = names.Select(n => new NostalgicColumnStyle(n)).ToList();
        // Codes are compared as exact, case-sensitive strings. A null code matches no case and
        // falls through unchanged.
        switch (code)
        {
            case "STOK_DURUM": Stok(cols); break;
            case "MALZEME_LISTESI": MalzemeListesi(cols); break;
            case "SATIS_HAREKETSIZ_MALZEME": SatisHareketsiz(cols); break;
            case "MALZEME_TOPLAMLAR": MalzemeToplamlar(cols); break;
            case "MALZEME_DEGER": MalzemeDeger(cols); break;
            case "SATIS_HAREKET": SatisHareketleri(cols); break;
            case "MALZEME_AYRINTILI_SATIS": MalzemeAyrintiliSatis(cols); break;
            case "MALZEME_AY_DAGILIM": MalzemeAyDagilim(cols); break;
            case "CARI_AYRINTILI_SATIS": CariAyrintiliSatis(cols); break;
            case "PLASIYER_SATIS_DAGILIM": PlasiyerSatisDagilim(cols); break;
            case "PLASIYER_AY_DAGILIM": PlasiyerAyDagilim(cols); break;
            case "ALIS_HAREKET": AlisHareketleri(cols); break;
            case "CARI_AYRINTILI_ALIM": CariAyrintiliAlim(cols); break;
        }
        // ToDictionary throws ArgumentException if two columns share a name, so callers must pass
        // unique headers.
        return cols.ToDictionary(c => c.Name, c => c);
    }

    /// <summary>
    /// Sets only widths and two background colors, so alignment and format stay at their
    /// constructor values for every column in this layout.
    /// </summary>
    private static void MalzemeDeger(List<NostalgicColumnStyle> columns)
    {
        foreach (var col in columns)
        {
            // The ternary chain picks "Adı" → 260, "Brm" → 65, and any other name → 110. For
            // example, "Miktar" gets 110 plus the background set below.
            col.Width = col.Name == "Adı" ? 260 : col.Name == "Brm" ? 65 : 110;
            // "#B4E6FF" marks the quantity column, and the next line gives the net value column
            // "#C6EFCE".
            if (col.Name == "Miktar") col.DefaultCellStyle.BackColor = Rgb(180, 230, 255);
            if (col.Name == "Net Değer") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Splits the stock columns into numeric columns, the description column and everything else.
    /// After that split, two stock columns also receive a background color.
    /// </summary>
    private static void Stok(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var bold = new HashSet<string>();

        rightAligned.Clear();
        bold.Clear();

        // Names in this list are matched exactly. Each one gets right alignment, two-decimal "N2"
        // formatting and width 95.
        string[] right =
        {
            "Malzeme Koli İçi", "Satış Fiyatı", "Ortalama Değeri", "Stok Adet", "Stok Koli",
            "Stok Kg", "Stok Net Tutarı", "Stok Brüt Tutarı", "Kdv Tutarı", "Genel Tutar"
        };
        string[] boldColumns = { "Stok Adet", "Stok Koli", "Stok Kg", "Stok Net Tutarı", "Stok Brüt Tutarı", "Kdv Tutarı", "Genel Tutar" };

        foreach (var r in right) rightAligned.Add(r);
        foreach (var b in boldColumns) bold.Add(b);

        foreach (var col in columns)
        {
            // The checks run in order, so a name in the right-aligned set never reaches the
            // description or fallback branches.
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                col.Width = 95;
            }
            else if (col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 240;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                // Every column not named above lands here, left-aligned at width 90.
                col.Width = 90;
            }
            // These color checks run after the branch, independent of it. "Stok Adet" therefore
            // gets N2, width 95 and "#B4E6FF", while "Stok Koli" gets "#C8FFC8".
            if (col.Name == "Stok Adet") col.DefaultCellStyle.BackColor = Rgb(180, 230, 255);
            if (col.Name == "Stok Koli") col.DefaultCellStyle.BackColor = Rgb(200, 255, 200);
        }
    }

    /// <summary>
    /// Styles the item list. Prices and pack or tax figures are right-aligned, the description is
    /// widened, the code is colored, and barcode columns get extra width.
    /// </summary>
    private static void MalzemeListesi(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var fiyatColumns = new HashSet<string>();

        rightAligned.Clear();
        fiyatColumns.Clear();

        string[] right = { "Alış Fiyatı", "Satış Fiyatı", "Malzeme Koli İçi", "Malzeme Kdv Oranı" };
        foreach (var r in right) rightAligned.Add(r);

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                // The tax rate and pack-inner count use "N0" for whole numbers, while the two
                // prices use "N2".
                col.DefaultCellStyle.Format = col.Name == "Malzeme Kdv Oranı" ||
                                              col.Name == "Malzeme Koli İçi"
                                                  ? "N0"
                                                  : "N2";
                // Contains("Fiyat") separates the two price columns (width 90) from the tax rate
                // and pack count (width 80).
                col.Width = col.Name.Contains("Fiyat") ? 90 : 80;
            }
            else if (col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 260;
            }
            else if (col.Name == "Malzeme Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 100;
            }
            else if (col.Name.Contains("Barkod"))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 140;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 90;
            }
            // The purchase price gets "#C6EFCE" and the sales price gets "#FFF2CC", on top of the
            // right-aligned N2 styling from the first branch.
            if (col.Name == "Alış Fiyatı") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
            if (col.Name == "Satış Fiyatı") col.DefaultCellStyle.BackColor = Rgb(255, 242, 204);
        }
    }

    /// <summary>
    /// Styles the report of items without sales movement, with two numeric columns, wide
    /// description and status columns, a colored code column and date columns.
    /// </summary>
    private static void SatisHareketsiz(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var rightWidth = new HashSet<string>();

        rightAligned.Clear();
        rightWidth.Clear();

        // Both names here get right alignment, N2 and width 100.
        string[] right = { "Stok Adet", "Stok Tutarı" };
        string[] width = { "Stok Adet", "Stok Tutarı" };
        foreach (var r in right) rightAligned.Add(r);
        foreach (var w in width) rightWidth.Add(w);

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                col.Width = 100;
            }
            else if (col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 260;
            }
            else if (col.Name == "Hareket Durumu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 280;
            }
            else if (col.Name == "Malzeme Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 100;
            }
            else if (col.Name.Contains("Tarih"))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleCenter;
                col.DefaultCellStyle.Format = "dd.MM.yyyy";
                col.Width = 130;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 110;
            }
            // "Son Satış Hareket Tarihi" contains "Tarih", so it takes the date styling above and
            // also gets "#C6EFCE".
            if (col.Name == "Son Satış Hareket Tarihi") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Lays out sales movement lines: quantities, six discount-rate columns and amount totals on
    /// the right, with text columns given fixed widths by exact name.
    /// </summary>
    private static void SatisHareketleri(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        // All thirteen names are right-aligned with N2. Width is chosen below by name.
        string[] right = { "Adet", "Koli", "Brüt", "İsk 1", "İsk 2", "İsk 3", "İsk 4", "İsk 5", "İsk 6", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar" };
        string[] bold = { "Adet", "Koli", "Brüt", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar" };

        foreach (var r in right) rightAligned.Add(r);
        foreach (var b in bold) boldColumns.Add(b);

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                // "İsk Tutarı" must be tested first because it also starts with "İsk ". That gives
                // "İsk Tutarı" → 80, "İsk 3" → 52, and "Net Tutar" → 72.
                if (col.Name == "İsk Tutarı") col.Width = 80;
                else if (col.Name.StartsWith("İsk ")) col.Width = 52;
                else col.Width = 72;
            }
            else if (col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 180;
            }
            else if (col.Name == "Cari Unvanı")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 160;
            }
            else if (col.Name == "Fatura Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 140;
            }
            else if (col.Name == "Fatura Tarihi")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleCenter;
                col.DefaultCellStyle.Format = "dd.MM.yyyy";
                col.Width = 78;
            }
            else if (col.Name == "Fatura Türü")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleCenter;
                col.Width = 58;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                // In the fallback, headers containing "Kodu" or exactly "Fatura No" get 78, and
                // any other header gets 90.
                col.Width = col.Name.Contains("Kodu") || col.Name == "Fatura No" ? 78 : 90;
            }
            // Only the discount-rate columns are shaded "#C6EFCE". The amount column "İsk Tutarı"
            // is excluded even though it shares the prefix.
            if (col.Name.StartsWith("İsk ") && col.Name != "İsk Tutarı")
                col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Uses the same column lists, branches and widths as the sales movement layout, except for how
    /// the discount amount column is sized.
    /// </summary>
    private static void AlisHareketleri(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        string[] right = { "Adet", "Koli", "Brüt", "İsk 1", "İsk 2", "İsk 3", "İsk 4", "İsk 5", "İsk 6", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar" };
        string[] bold = { "Adet", "Koli", "Brüt", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar" };

        foreach (var r in right) rightAligned.Add(r);
        foreach (var b in bold) boldColumns.Add(b);

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                // No separate check exists for "İsk Tutarı" here, so it matches the "İsk " prefix
                // and gets 52 rather than the 80 used by the sales layout. "Adet" gets 72.
                col.Width = col.Name.StartsWith("İsk ") ? 52 : 72;
            }
            else if (col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 180;
            }
            else if (col.Name == "Cari Unvanı")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 160;
            }
            else if (col.Name == "Fatura Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 140;
            }
            else if (col.Name == "Fatura Tarihi")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleCenter;
                col.DefaultCellStyle.Format = "dd.MM.yyyy";
                col.Width = 78;
            }
            else if (col.Name == "Fatura Türü")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleCenter;
                col.Width = 58;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                // Same fallback as in sales: "Kodu" or "Fatura No" gives 78, otherwise 90.
                col.Width = col.Name.Contains("Kodu") || col.Name == "Fatura No" ? 78 : 90;
            }
            // The shading again covers "İsk 1" to "İsk 6" and skips "İsk Tutarı".
            if (col.Name.StartsWith("İsk ") && col.Name != "İsk Tutarı")
                col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Styles per-item detailed sales, with eight numeric columns all at one width.
    /// </summary>
    private static void MalzemeAyrintiliSatis(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        // Each listed name is right-aligned with N2 at width 95. The discount column here is
        // spelled "İskonto Tutarı", and matching is exact.
        string[] right = { "Satış Adedi", "Satış Koli", "Satış Kg", "Brüt Tutar", "İskonto Tutarı", "Net Tutar", "Kdv Tutarı", "Genel Tutar" };
        foreach (var r in right)
        {
            rightAligned.Add(r);
            boldColumns.Add(r);
        }

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                col.Width = 95;
            }
            else if (col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 260;
            }
            else if (col.Name == "Malzeme Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 100;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 90;
            }
            // Only the sales quantity column gets the "#C6EFCE" background.
            if (col.Name == "Satış Adedi") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Styles the per-item monthly breakdown, with a total column followed by one column per month.
    /// </summary>
    private static void MalzemeAyDagilim(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        // Month headers are matched exactly in uppercase Turkish spelling, such as "ŞUBAT" and
        // "AĞUSTOS", so a header in another case falls to the fallback branch.
        string[] right = { "Toplam", "OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK" };
        foreach (var r in right)
        {
            rightAligned.Add(r);
            boldColumns.Add(r);
        }

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                // The total column gets 80 and each month gets 68. A full year plus the total
                // therefore takes 80 + 12 × 68 = 896.
                col.Width = col.Name == "Toplam" ? 80 : 68;
            }
            else if (col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 220;
            }
            else if (col.Name == "Malzeme Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 90;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 80;
            }
            // The total column is shaded "#FFF2CC" on top of its numeric styling.
            if (col.Name == "Toplam") col.DefaultCellStyle.BackColor = Rgb(255, 242, 204);
        }
    }

    /// <summary>
    /// Same monthly layout as the per-item version, but the text columns are the sales
    /// representative name (200) and code (110).
    /// </summary>
    private static void PlasiyerAyDagilim(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        string[] right = { "Toplam", "OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK" };
        foreach (var r in right)
        {
            rightAligned.Add(r);
            boldColumns.Add(r);
        }

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                // Same widths as the per-item breakdown: 80 for "Toplam" and 68 per month.
                col.Width = col.Name == "Toplam" ? 80 : 68;
            }
            else if (col.Name == "Satış Temsilcisi Adı")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 200;
            }
            else if (col.Name == "Satış Temsilcisi Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 110;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 80;
            }
            if (col.Name == "Toplam") col.DefaultCellStyle.BackColor = Rgb(255, 242, 204);
        }
    }

    /// <summary>
    /// Styles customer-level detailed sales, sharing width rules between customer and item columns.
    /// </summary>
    private static void CariAyrintiliSatis(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        // The discount amount header here is "İsk Tutar", without the final "ı", and it must match
        // exactly to be right-aligned.
        string[] right = { "Satış Adet", "Satış Koli", "Satış Kg", "Brüt Tutar", "İsk Tutar", "Net Tutar", "Kdv Tutarı", "Genel Tutar" };
        foreach (var r in right)
        {
            rightAligned.Add(r);
            boldColumns.Add(r);
        }

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                col.Width = 95;
            }
            else if (col.Name == "Cari Unvanı" || col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 220;
            }
            else if (col.Name == "Malzeme Kod Filtresi" || col.Name == "Malzeme Diğer Filtreler")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 160;
            }
            else if (col.Name == "Cari Kodu" || col.Name == "Malzeme Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 100;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 90;
            }
            // Only "Satış Adet" is shaded "#C6EFCE". "Satış Adedi" and "Satış Adeti" are separate
            // names used by other layouts.
            if (col.Name == "Satış Adet") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Purchase counterpart of the customer sales layout. It uses the same width rules but has no
    /// weight column in the numeric list.
    /// </summary>
    private static void CariAyrintiliAlim(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        string[] right = { "Alım Adet", "Alım Koli", "Brüt Tutar", "İsk Tutar", "Net Tutar", "Kdv Tutarı", "Genel Tutar" };
        foreach (var r in right)
        {
            rightAligned.Add(r);
            boldColumns.Add(r);
        }

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                col.Width = 95;
            }
            else if (col.Name == "Cari Unvanı" || col.Name == "Malzeme Açıklaması")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 220;
            }
            else if (col.Name == "Malzeme Kod Filtresi" || col.Name == "Malzeme Diğer Filtreler")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 160;
            }
            else if (col.Name == "Cari Kodu" || col.Name == "Malzeme Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 100;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 90;
            }
            // The purchase quantity column gets the "#C6EFCE" background.
            if (col.Name == "Alım Adet") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Styles per-representative sales totals, mixing decimal amounts with three integer counts.
    /// </summary>
    private static void PlasiyerSatisDagilim(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        string[] right =
        {
            "Satış Adeti", "Satış Koli", "Satış Kg", "Brüt Tutar", "İskonto Tutarı",
            "Net Tutar", "Kdv Tutarı", "Genel Tutar", "Nokta Sayısı", "Ürün Çeşidi",
            "Satış Fatura Sayısı"
        };
        foreach (var r in right)
        {
            rightAligned.Add(r);
            boldColumns.Add(r);
        }

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                // The three count columns use "N0", and the eight quantity and amount columns use
                // "N2".
                col.DefaultCellStyle.Format = col.Name == "Nokta Sayısı" ||
                                              col.Name == "Ürün Çeşidi" ||
                                              col.Name == "Satış Fatura Sayısı"
                                                  ? "N0"
                                                  : "N2";
                // Only the invoice-count column is widened to 110. Every other numeric column here
                // gets 90.
                col.Width = col.Name == "Satış Fatura Sayısı" ? 110 : 90;
            }
            else if (col.Name == "Satış Temsilcisi Adı")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 220;
            }
            else if (col.Name == "Satış Temsilcisi Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 120;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 90;
            }
            // The sales quantity column "Satış Adeti" gets "#C6EFCE".
            if (col.Name == "Satış Adeti") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
        }
    }

    /// <summary>
    /// Styles per-item movement totals, listing inbound movement types, their total, outbound
    /// types, their total and the resulting stock figures.
    /// </summary>
    private static void MalzemeToplamlar(List<NostalgicColumnStyle> columns)
    {
        var rightAligned = new HashSet<string>();
        var boldColumns = new HashSet<string>();

        rightAligned.Clear();
        boldColumns.Clear();

        // All sixteen movement names are right-aligned with N2 at width 88.
        string[] right =
        {
            "Devir Girişi", "Alış", "Satış İade", "Üretimden Giriş", "Sayım Fazlası Fişi",
            "Diğer Giriş", "Toplam Giriş Miktarı", "Satış", "Alım İade", "Sarf Fişi",
            "Fire Fişi", "Sayım Eksiği", "Diğer Çıkışlar", "Toplam Çıkış", "Net Stok", "Stokta Görünen"
        };
        foreach (var r in right)
        {
            rightAligned.Add(r);
            boldColumns.Add(r);
        }

        foreach (var col in columns)
        {
            if (rightAligned.Contains(col.Name))
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleRight;
                col.DefaultCellStyle.Format = "N2";
                col.Width = 88;
            }
            else if (col.Name == "Malzeme Adı")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 200;
            }
            else if (col.Name == "Malzeme Kodu")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.DefaultCellStyle.ForeColor = Rgb(0, 90, 180);
                col.Width = 100;
            }
            else if (col.Name == "Brm")
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleCenter;
                col.Width = 45;
            }
            else
            {
                col.DefaultCellStyle.Alignment = NostalgicAlignment.MiddleLeft;
                col.Width = 80;
            }
            // This else-if chain gives each column at most one color. The inbound total gets
            // "#C6EFCE", the outbound total "#FFC7CE", and both net and displayed stock "#BDD7EE".
            if (col.Name == "Toplam Giriş Miktarı") col.DefaultCellStyle.BackColor = Rgb(198, 239, 206);
            else if (col.Name == "Toplam Çıkış") col.DefaultCellStyle.BackColor = Rgb(255, 199, 206);
            else if (col.Name == "Net Stok" || col.Name == "Stokta Görünen") col.DefaultCellStyle.BackColor = Rgb(189, 215, 238);
        }
    }
}
