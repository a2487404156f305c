/*
 * Stateless rules for service and maintenance work: mapping task fields to a status code and its
 * name, checks on technicians and line amounts, generating maintenance dates over a period, and
 * parsing pasted serial-number lists. TaskStatus returns codes 0–3, which are the codes
 * TaskStatusName accepts.
 */
namespace BrivoVel.Application;
/// <summary>
/// Row is the 1-based line number in the pasted text, and Error is null when the line is usable.
/// </summary>
public sealed record ServiceSerialImportRow(int Row, string Code, string Serial, string Description, string Serial2, string Serial3, string? Error);
public static class ServiceMaintenanceRules
{
    /// <summary>
    /// No task id gives 0, and a completion time gives 3 even without an assignee. Otherwise the
    /// result is 1 when unassigned and 2 when assigned.
    /// </summary>
    public static int TaskStatus(int taskId, int assignedId, DateTime? completed) => taskId <= 0 ? 0 : completed is not null ? 3 : assignedId <= 0 ? 1 : 2;
    public static string TaskStatusName(int status) => status switch { 0 => "Görevlendirilmedi", 1 => "Atanmamış", 2 => "Açık", 3 => "Tamamlandı", _ => throw new ArgumentException("Görev durumu geçersiz.") };
    /// <summary>
    /// Type 2 counts as completed only at status 1, and every other type counts at status 6 or 7.
    /// </summary>
    public static bool ServiceCompleted(int type, int status) => type == 2 ? status == 1 : status is 6 or 7;
    public static void ValidateTechnician(int status, int technicianId, bool electric = false)
    {
        // Statuses 0 and 1 never need a technician, and for non-electric work neither do 3 and 8.
        // Electric work needs one for every status above 1.
        if (technicianId <= 0 && status > 1 && (electric || !(status == 3 || status == 8))) throw new ArgumentException("Teknisyen seçilmemiş.");
    }
    public static decimal LineTotal(int type, decimal quantity, decimal price)
    {
        if (type is not (1 or 2)) throw new ArgumentException("Servis kalem türü geçersiz.");
        if (type == 1 && quantity == 0) throw new ArgumentException("Miktar girişi yapılmalıdır.");
        if (type == 2 && price == 0) throw new ArgumentException("Hizmet fiyatı girişi yapılmalıdır.");
        // Type 2 is a flat service price that ignores quantity. Type 1 multiplies, so 3 × 12.50
        // gives 37.50.
        return type == 2 ? price : quantity * price;
    }
    public static IReadOnlyList<DateTime> PeriodDates(DateTime start, DateTime end, int kind, int value, DateTime? selected = null)
    {
        var r = new List<DateTime>();
        if (kind is < 0 or > 6) throw new ArgumentException("Periyot türü geçersiz.");
        if (kind == 1 && value is < 0 or > 6) throw new ArgumentException("Hafta günü 0 (Pazar) ile 6 (Cumartesi) arasında olmalıdır.");
        if (kind == 2 && value is < 1 or > 31) throw new ArgumentException("Ayın günü 1–31 arasında olmalıdır.");
        if (kind == 3) return new[] { selected ?? throw new ArgumentException("Bakım tarihi seçilmemiş.") };
        if (kind is >= 4 and <= 6)
        {
            // Months are counted without days, so a start of Jan 31 and an end of Feb 1 count as
            // one month. With kind 4 and 9 months the result is start+4 and start+8, and start
            // itself is never added.
            var months = (end.Month - start.Month + 12 * (end.Year - start.Year)); var every = kind == 4 ? 4 : kind == 5 ? 6 : 12;
            if (months < every) return new[] { end };
            for (int i = 1; i <= months / every; i++) r.Add(start.AddMonths(i * every));
            return r;
        }
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            // A day value past the month's length maps to the month's last day, so value 31 yields
            // Apr 30 and the last day of February.
            if (kind == 0 || (kind == 1 && (int)d.DayOfWeek == value) || (kind == 2 && (d.Day == value || (DateTime.DaysInMonth(d.Year, d.Month) < value && d.Day == DateTime.DaysInMonth(d.Year, d.Month))))) r.Add(d);
            // The cap counts collected dates, not days walked.
            if (r.Count > 10000) throw new ArgumentException("Bakım tarih aralığı çok geniş.");
        }
        return r;
    }
    public static IReadOnlyList<ServiceSerialImportRow> ParseSerials(string text, string defaultCode)
    {
        var rows = new List<ServiceSerialImportRow>();
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // CRLF, CR and LF each end one line. Blank lines keep their index, so Row still matches
        // the pasted line.
        foreach (var (line, index) in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select((s, i) => (s, i)))
        {
            var cells = line.Split('\t'); string Cell(int i) => i < cells.Length ? cells[i].Trim() : string.Empty;
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // A single-column line is a bare serial under defaultCode. Otherwise column 1 is the
            // code (blank falls back to defaultCode), column 2 the serial, and columns 3–5 the
            // extra fields.
            var one = cells.Length == 1; var serial = Cell(one ? 0 : 1); var code = one ? defaultCode : Cell(0); if (code == "") code = defaultCode;
            // Only the first error is kept. A line missing its serial or code never reaches Add,
            // so it does not mark its serial as taken, and duplicates are compared
            // case-insensitively.
            var error = serial == "" ? "Seri numarası girilmemiş." : code == "" ? "Malzeme kodu girilmemiş." : !unique.Add(serial) ? "Tekrar eden seri numarası." : null;
            rows.Add(new(index + 1, code, serial, one ? "" : Cell(2), one ? "" : Cell(3), one ? "" : Cell(4), error));
        }
        return rows;
    }
}
