/*
 * Turns uploaded supplier XML exports into numbered import documents. Parse picks one file by name
 * for the chosen mode, reads it with PelbetraXmlOkuyucu, numbers the rows from 1 and, for invoice
 * modes, attaches the matching customer. The helpers prefix customer codes, turn a line's discount
 * amount into a percentage clamped to 0–100 (15 of 60 gives 25), compare unit names and resolve a
 * material's invoice unit.
 */
namespace BrivoVel.Application;

public static class PelbetraImport
{
    /// <summary>
    /// The index is the mode value Parse takes (0–6), so this order must match Parse's switches.
    /// </summary>
    public static readonly string[] Modes = ["Satış Faturaları", "Toptan Satış İade Faturaları", "Cari Hesaplar", "Kredi Kartı Tahsilatları", "Nakit Tahsilatlar", "Çek / Senet Tahsilatları", "Malzemeler"];

    /// <summary>
    /// A blank code gives "" rather than a bare prefix. Prefix " C" with code "12 " gives "C12".
    /// </summary>
    public static string CustomerCode(string code, string prefix) => string.IsNullOrWhiteSpace(code) ? "" : prefix.Trim() + code.Trim();
    /// <summary>Supplier expresses the amount directly, ERP as a percentage.</summary>
    public static decimal Discount(PelbetraFaturaKalem line) => line.IskontoTutar <= 0 || line.Toplam <= 0
        ? 0 : Math.Round(Math.Clamp(line.IskontoTutar / line.Toplam * 100, 0, 100), 6);

    /// <summary>
    /// Trimmed and case-insensitive, with "KOL" and "KL" counted as the same unit. Two empty names
    /// never match.
    /// </summary>
    public static bool UnitEquals(string a, string b)
    {
        static string n(string v)
        {
            v = v.Trim().ToUpperInvariant();
            return v is "KOL" or "KL" ? "KL" : v;
        }
        (a, b) = (n(a), n(b));
        return a != "" && b != "" && a == b;
    }

    /// <summary>
    /// Returns a copy in which each Brm2–Brm4 multiplier is divided by its divisor when the divisor
    /// is positive. Carpan 12 with Bolen 4 becomes 3. A missing multiplier counts as 1, and any
    /// non-positive result becomes 1.
    /// </summary>
    public static Dictionary<string, object?> UnitMaterial(IReadOnlyDictionary<string, object?> material)
    {
        var result = material.ToDictionary(p => p.Key, p => p.Value);
        for (var i = 2; i <= 4; i++)
        {
            var c = Decimal(material, "Brm" + i + "Carpan", 1);
            var b = Decimal(material, "Brm" + i + "Bolen", 0);
            if (b > 0) c /= b;
            result["Brm" + i + "Carpan"] = c > 0 ? c : 1M;
        }
        return result;
    }

    /// <summary>
    /// A missing key, null or DBNull yields the fallback.
    /// </summary>
    private static decimal Decimal(IReadOnlyDictionary<string, object?> row, string key, decimal fallback) =>
        row.GetValueOrDefault(key) is not null and not DBNull ? Convert.ToDecimal(row[key]) : fallback;

    /// <summary>
    /// Picks the unit whose name matches the XML name, or else the sequence-1 unit; Single throws
    /// unless exactly one such unit exists. A blank XML name uses a placeholder unit with factor 1.
    /// It then resolves a one-quantity line against the adjusted material.
    /// </summary>
    public static InvoiceUnit Unit(IReadOnlyDictionary<string, object?> material, string xml)
    {
        var landed = UnitMaterial(material);
        var units = InvoiceUnits.Read(landed);
        var unit = !string.IsNullOrWhiteSpace(xml)
            ? units.FirstOrDefault(u => UnitEquals(xml, u.Name)) ?? units.Single(u => u.Sequence == 1)
            : new InvoiceUnit(1, string.Empty, 1);
        return InvoiceUnits.Resolve(landed, new InvoiceLineInput(0, 1, unit.Name, 1, 1, 0, new decimal[6], "", unit.Sequence, unit.Factor));
    }

    public static PelbetraDocument[] Parse(PelbetraFile[] files, int mode)
    {
        // Requires mode 0–6, 1 to 100 files, and a name and content for each file.
        if (mode is < 0 or > 6 || files is null || files.Length is > 100 or 0 || files.Any(f => f is null || string.IsNullOrWhiteSpace(f.Name) || f.Content is null))
            throw new ArgumentException("Aktarım türü ve XML dosyalarını kontrol edin.");
        // With exact, the whole file name must match; otherwise the name without extension only
        // has to contain the text. Files whose name contains except are skipped. It returns the
        // file's content, not a path.
        string? text(string name, bool exact = false, string? except = null) => files.FirstOrDefault(f =>
            (exact ? Path.GetFileName(f.Name).Equals(name, StringComparison.OrdinalIgnoreCase) : Path.GetFileNameWithoutExtension(f.Name).Contains(name, StringComparison.OrdinalIgnoreCase)) &&
            (except is null || !f.Name.Contains(except, StringComparison.OrdinalIgnoreCase))
        )?.Content;
        // Spellings with and without Turkish letters are tried in turn. The except filters keep
        // deposit and "Satıcıya" files out of modes 0 and 1.
        var path = mode switch
        {
            0 => text("Barkodlu", false, "Depozito"),
            1 => text("Müşteriden Alınan İade") ?? text("Musteriden Alinan Iade") ?? text("Alınan İade", false, "Satıcıya"),
            2 => text("Müşteriler.xml", true) ?? text("Musteriler.xml", true),
            3 => text("Kredi Kartı Tahsilat") ?? text("Kredi Karti Tahsilat"),
            4 => text("Nakit Tahsilat"),
            5 => text("Çek") ?? text("Senet") ?? text("Cek"),
            _ => text("Ürünler.xml", true) ?? text("Urunler.xml", true),
        };
        var file = path ?? throw new ArgumentException("Seçili aktarım türünün XML dosyası bulunamadı.");
        // Modes 3–5 all fill the same collection slot of the document.
        var rows = mode switch
        {
            1 => PelbetraXmlOkuyucu.FaturalariOku(file).Select((d, i) => new PelbetraDocument(i + 1, mode, d, null, null, null)),
            2 => PelbetraXmlOkuyucu.CarileriOku(file).Select((d, i) => new PelbetraDocument(i + 1, mode, null, d, null, null)),
            3 => PelbetraXmlOkuyucu.KrediKartiTahsilatlariniOku(file).Select((d, i) => new PelbetraDocument(i + 1, mode, null, null, d, null)),
            4 => PelbetraXmlOkuyucu.NakitTahsilatlariOku(file).Select((d, i) => new PelbetraDocument(i + 1, mode, null, null, d, null)),
            5 => PelbetraXmlOkuyucu.CekSenetTahsilatlariniOku(file).Select((d, i) => new PelbetraDocument(i + 1, mode, null, null, d, null)),
            6 => PelbetraXmlOkuyucu.UrunleriOku(file).Select((d, i) => new PelbetraDocument(i + 1, mode, null, null, null, d)),
            _ => PelbetraXmlOkuyucu.FaturalariOku(file).Select((d, i) => new PelbetraDocument(i + 1, mode, d, null, null, null)),
        };
        var result = rows.ToArray();
        // A customer is attached only when its LogoKodu equals the document's CustomerCode.
        // Without a customers file the documents are left as read.
        if (mode is 0 or 1)
        {
            var cariPath = text("Müşteriler.xml", true) ?? text("Musteriler.xml", true);
            if (cariPath is not null)
            {
                var customers = PelbetraXmlOkuyucu.CarileriOku(cariPath);
                result = result.Select(d => d with { Customer = customers.FirstOrDefault(c => c.LogoKodu == d.CustomerCode) }).ToArray();
            }
        }
        // The limit is checked only after the whole file has been parsed.
        if (result.Length > 10000) throw new ArgumentException("XML dosyası 10.000 kayıttan fazla içeriyor. Dosyayı bölerek aktarın.");
        return result;
    }
}
