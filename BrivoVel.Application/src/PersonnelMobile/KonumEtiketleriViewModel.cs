/*
 * Mutable view model whose KonumLat and KonumLan are strings, and which carries GirisCikisTuru
 * both as an int and as text.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class KonumEtiketleriViewModel
{
    public int Id { get; set; }
    public string Kodu { get; set; }
    public string KonumLat { get; set; }
    public string KonumLan { get; set; }
    public int GirisCikisTuru { get; set; }
    public string GirisCikisTuruSozel { get; set; }
    public string YerGrubu { get; set; }
}
