using BrivoVel.Server;
using Xunit;

namespace BrivoVel.Tests;

/// <summary>Plate rules that need no database.</summary>
public class PlateTests
{
    // PlateStore.List hands each row of the readings and live lists a version, which PlateStore.Write checks against the stored row;
    // the stored row also holds the image, the camera event and the company, which the list does not read.
    [Fact]
    public void A_reading_version_from_the_list_passes_the_check_on_the_stored_row()
    {
        var store = new PlateStore(new Microsoft.Data.SqlClient.SqlConnection(), "01", 30, "1:1:01:logistics-plate");
        var listed = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { ["Id"] = 5, ["Plaka"] = "34ABC123", ["OkumaTarihi"] = new DateTime(2025, 3, 10, 8, 0, 0), ["KameraId"] = 2, ["KameraIp"] = "10.0.0.5",
            ["GuvenOrani"] = 90m, ["AracTipi"] = "", ["AracRengi"] = "", ["Yon"] = "", ["Hiz"] = 0, ["Notlar"] = "", ["ResimYolu"] = "", ["IslemDurumu"] = false, ["KayitTarihi"] = new DateTime(2025, 3, 10, 8, 0, 1), ["GuncellemeTarihi"] = null, ["HasImage"] = true };
        var stored = new Dictionary<string, object?>(listed.Where(p => p.Key != "HasImage"), StringComparer.OrdinalIgnoreCase) { ["ResimBinary"] = new byte[] { 1, 2 }, ["EventData"] = "<x/>", ["SirketKodu"] = "01" };
        store.CheckVersion("readings", stored, (string)store.Public("readings", listed!)["version"]);
    }
}
