namespace BrivoVel.Server;

/// <summary>
/// The material gallery routes a user may reach: the gallery and its tree need material card view access, the gallery
/// definition needs the gallery page's view access and carries whether it may be edited.
/// </summary>
internal static class MaterialRouteCatalog
{
    internal static object[] VisibleMenu(MaterialRelatedSourceRules rules, bool material, bool page, bool edit)
    {
        rules.Verify();
        var menu = new List<object>();
        if (material) { menu.Add(new { route = "/api/material-gallery", title = "Malzeme Galerisi" }); menu.Add(new { route = "/api/material-gallery/tree", title = "Galeri Sınıf Ağacı" }); }
        if (page) menu.Add(new { route = "/api/material-gallery/definition", title = "Galeri Tanımı", edit });
        return menu.ToArray();
    }
}
