namespace BrivoVel.Server;

/// <summary>The year and month choices of the new e-ledger screen.</summary>
internal static class ETransformationOptions
{
    /// <summary>E-ledgers start in 2012; the list runs to next year.</summary>
    internal static readonly string[] Years = [.. Enumerable.Range(2012, DateTime.Today.Year - 2010).Select(y => y.ToString(System.Globalization.CultureInfo.InvariantCulture))];
    internal static readonly string[] Months = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
}
