namespace BrivoVel.Server;

/// <summary>
/// Program numbers written to dbo.Log.ProgramNo by menu: the last part of the menu code, as the
/// material components (1-1-9, program 9) log. Quality control criteria are menu 5-1-6 and quality
/// control forms 5-2-7.
/// </summary>
internal static class ErpBusinessLogMenu
{
    internal const int UretimKaliteKontrolKriter = 6;
    internal const int UretimKaliteKontrol = 7;
}
