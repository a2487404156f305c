/*
 * Two mutable shapes sharing Aciklama, BelgeTuru and the file fields, with BelgeTuru held as an
 * int. The view model adds the text BelgeTuruYazi, and the request adds Tcvkno, placed next to its
 * own PersonelId.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class PersonelDokumanViewModel
{
    public int Id { get; set; }
    public int PersonelId { get; set; }
    public string? Aciklama { get; set; }
    public int BelgeTuru { get; set; }
    public string? BelgeTuruYazi { get; set; }
    public string? BelgeBase64 { get; set; }
    public string? DosyaAdi { get; set; }
    public string? DosyaTuru { get; set; }
    public string? Uzanti { get; set; }
    public string? YuklemeKonumu { get; set; }
}

public class CreateOrUpdatePersonelDokumaniRequest
{
    public int Id { get; set; }
    /// <summary>
    /// Tcvkno defaults to an empty string rather than null, unlike the other strings in this file.
    /// </summary>
    public string Tcvkno { get; set; } = "";
    public string? Aciklama { get; set; }
    public int BelgeTuru { get; set; }
    public string? BelgeBase64 { get; set; }
    public string? DosyaAdi { get; set; }
    public string? DosyaTuru { get; set; }
    public string? Uzanti { get; set; }
    public string? YuklemeKonumu { get; set; }
    public int PersonelId { get; set; }
}
