/*
 * Turns a Windows-1254 encoded fixed-width sales file into rows plus per-line errors. Parse
 * decodes the bytes and walks the lines with a 1-based counter. It cuts each kept line at fixed
 * offsets through two local helpers that read the current line. A bad line becomes a
 * StationAutomationError instead of stopping the whole file.
 */
using System.Text;
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>İstasyon otomasyonu dosyasındaki sabit alanlı satış satırı.</summary>
/// <param name="Line">Dosyadaki 1 tabanlı satır numarası.</param>
/// <param name="Fleet">Filo/araç kodu.</param>
/// <param name="CustomerCode">Müşteri/gider kodu.</param>
/// <param name="Plate">Plaka veya personel alanı.</param>
/// <param name="MaterialCode">Malzeme kodu.</param>
/// <param name="Quantity">Miktar.</param>
/// <param name="Price">Birim fiyat.</param>
/// <param name="Amount">Tutar.</param>
/// <param name="Nozzle">Tabanca bilgisi.</param>
/// <param name="Cpu">CPU bilgisi.</param>
/// <param name="ReceiptNumber">Fiş numarası.</param>
public sealed record StationAutomationRow(
    int Line,
    DateTime Date,
    string Fleet,
    string CustomerCode,
    string Plate,
    string MaterialCode,
    decimal Quantity,
    decimal Price,
    decimal Amount,
    string Nozzle,
    string Cpu,
    string ReceiptNumber);

public sealed record StationAutomationError(int Line, string Message);

public sealed record StationAutomationParse(
    IReadOnlyList<StationAutomationRow> Rows,
    IReadOnlyList<StationAutomationError> Errors);

/// <summary>En az 112 karakterlik sabit alanlı satış dosyasını okur. Desimal birimler kuruştur.</summary>
public static class StationAutomationFile
{
    /// <summary>
    /// Turkish culture is used both for the date text and for the numeric fields, so a comma is the
    /// decimal separator and a dot groups thousands.
    /// </summary>
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static StationAutomationParse Parse(byte[] file)
    {
        // Code page 1254 has to be reachable through this provider before GetEncoding is called.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using StringReader reader = new(Encoding.GetEncoding(1254).GetString(file));
        List<StationAutomationRow> rows = new();
        List<StationAutomationError> errors = new();
        int lineNumber = 0;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            lineNumber++;
            // The first two lines, and any line whose trimmed text is ten characters or fewer,
            // produce neither a row nor an error.
            if (lineNumber < 3 || line.Trim().Length <= 10) continue;
            try
            {
                // The last field ends at offset 112, so a shorter line makes Substring throw and
                // is reported by the first catch.
                rows.Add(new StationAutomationRow(
                    lineNumber,
                    Convert.ToDateTime(Value(0, 19), Turkish),
                    Value(19, 31),
                    Value(50, 7),
                    Value(57, 12),
                    Value(69, 9),
                    Kurus(78, 7),
                    Kurus(85, 5),
                    Kurus(90, 9),
                    Value(99, 3),
                    Value(102, 3),
                    Value(105, 7)));
            }
            catch (ArgumentOutOfRangeException)
            {
                errors.Add(new StationAutomationError(lineNumber, "Sabit alanlı satır eksik; en az 112 karakter olmalıdır."));
            }
            catch (FormatException)
            {
                errors.Add(new StationAutomationError(lineNumber, "Tarih ve saat okunamadı."));
            }
        }
        return new StationAutomationParse(rows, errors);

        string Value(int offset, int length) => line!.Substring(offset, length).Trim();
        // A value that does not parse becomes 0 with no error; otherwise it is divided by 100, so
        // "0012345" gives 123.45.
        decimal Kurus(int offset, int length) => decimal.TryParse(Value(offset, length), NumberStyles.Number, Turkish, out decimal value) ? value / 100 : 0;
    }
}
