using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class ErpElectronicDispatchNumberRules {
    internal static string? RequireConfirmation(string company, int userId, int recordId, string number, string[] warnings, string? approval) {
        if (warnings.Length == 0) return null;
        var message = $"E-İrsaliye numara kontrolü:\nİrsaliye No {number}\n\n{string.Join("\n\n", warnings)}";
        if (!string.Equals(message, approval, StringComparison.Ordinal)) {
            WebAppAudit.RecordDispatchNumberWarning(company, userId, recordId, number, message);
            throw new CardRuleException(message, StatusCodes.Status409Conflict);
        }
        return string.Join("\n\n", warnings);
    }
    internal static async Task<string[]> Warnings(SqlConnection c, SqlTransaction? t, string company, string number, DateTime date, int id, int timeout, CancellationToken ct, bool checkChronology = true) {
        if (number.Length != 16) return [];
        var warnings = new List<string>();
        var series = number[..3];
        if (checkChronology) {
            var last = await SqlRowReader.Read(c, t, "SELECT TOP(1) Tarih FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu IN(15,16,17,18,19,20) AND Eirsaliye=1 AND LEFT(No,3)=@series AND Id<>@id ORDER BY No DESC", timeout, ct, ("@company", company), ("@series", series), ("@id", id));
            if (last.Count > 0 && last[0].GetValueOrDefault("Tarih") is DateTime previous && previous.Date > date.Date)
                warnings.Add("İrsaliye seri/tarih sırası uyumsuz. İlgili seriden kesilmiş son tarih: " + previous.ToString("d", new CultureInfo("tr-TR")));
        }
        if (int.TryParse(number[^9..], out var value) && value > 1) {
            var year = number.Substring(3, 4);
            if (!int.TryParse(year, out var y) || y < 2000 || y > 2100) year = date.Year.ToString(CultureInfo.InvariantCulture);
            var previousNumber = series + year + (value - 1).ToString("D9", CultureInfo.InvariantCulture);
            var previous = await SqlRowReader.Read(c, t, "SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu IN(15,16,17,18,19,20) AND Eirsaliye=1 AND No=@no AND Id<>@id UNION ALL SELECT TOP(1) Id FROM dbo.EIrsaliyeler WITH(UPDLOCK,HOLDLOCK) WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND IrsaliyeNo=@no AND ISNULL(Iptal,0)=0", timeout, ct, ("@company", company), ("@no", previousNumber), ("@id", id));
            if (previous.Count == 0) warnings.Add($"E-İrsaliye {previousNumber} numarası atlanmış.\n{number} numarası kaydedilirse bir önceki numara boş kalır.\nDevam etmeyiniz veya bir önceki sıra numarasını kullanınız.");
        }
        return warnings.ToArray();
    }
}
