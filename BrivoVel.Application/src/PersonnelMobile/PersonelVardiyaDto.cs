/*
 * Two shapes sharing Id, Aciklama, BaslangicSaat and BitisSaat as strings; only the request adds
 * Tcvkno and makes the text fields nullable.
 */
namespace BrivoVel.Application.PersonnelMobile;

public class PersonelVardiyaViewModel
{
    public int Id { get; set; }
    public string Aciklama { get; set; }
    public string BaslangicSaat { get; set; }
    public string BitisSaat { get; set; }
}

public class CreateOrUpdatePersonelVardiyaRequest
{
    public int Id { get; set; }
    public string? Aciklama { get; set; }
    public string? BaslangicSaat { get; set; }
    public string? BitisSaat { get; set; }
    public string Tcvkno { get; set; }
}
