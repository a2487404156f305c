using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;

namespace BrivoVel.Server;

partial class MaterialService
{
    // The material card's code, as Access uses; the gallery page's code is stated nowhere: 1-1-16 follows the highest material definition code (1-1-15).
    const string MaterialCustomerMenu = "1-1-1", GalleryCustomerMenu = "1-1-16";

    internal async Task<object> GalleryDefinition(CancellationToken ct)
    {
        await forms.YukleAsync(ct);
        var user = forms.AktifKullanici;
        // Null means no view permission; customer scope is fetched only when that permission
        // exists.
        var materials = await erpIdentity.CustomerPermission(user, "Goruntule", ct, MaterialCustomerMenu) ? await erpIdentity.CustomersAsync(user, forms.SirketNo, ct, MaterialCustomerMenu) : null;
        var pages = await erpIdentity.CustomerPermission(user, "Goruntule", ct, GalleryCustomerMenu) ? await erpIdentity.CustomersAsync(user, forms.SirketNo, ct, GalleryCustomerMenu) : null;
        // Edit requires page view permission as well as Duzenle.
        var edit = pages is not null && await erpIdentity.CustomerPermission(user, "Duzenle", ct, GalleryCustomerMenu);
        // The menu is built before the Demo check so the demo response still carries it.
        var menu = MaterialRouteCatalog.VisibleMenu(catalog.RelatedSourceRules, materials is not null, pages is not null, edit);
        if (Demo) return new { menu, ready = false, message = "Örnek ortamda galeri tanımı veritabanından okunamıyor." };
        await using var c = forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var definition = await new GalleryDefinitionStore(settings, forms.SirketNo).Read(c, t, ct);
        // The picture is read only with material view access and within that scope. Here "name"
        // carries the picture's MIME type.
        object? picture = definition.picture.Id > 0 && materials is not null
            ? await new SqlMaterialNavigationReader(settings).GalleryPicture(c, t, forms.SirketNo, definition.picture.Id, materials, ct) is { } file
                ? new { id = definition.picture.Id, definition.picture.Show, data = Convert.ToBase64String(file.Bytes), name = file.Mime }
                : new { id = definition.picture.Id, definition.picture.Show, data = (string?)null, name = (string?)null }
            : new { id = 0, Show = false, data = (string?)null, name = (string?)null };
        // The video lookup takes no material scope.
        object? video = definition.video.Id > 0
            ? await new SqlMaterialNavigationReader(settings).GalleryVideo(c, t, forms.SirketNo, definition.video.Id, ct) is { } link
                ? new { id = definition.video.Id, definition.video.Show, link }
                : new { id = definition.video.Id, definition.video.Show, link = (string?)null }
            : new { id = 0, Show = false, link = (string?)null };
        await t.CommitAsync(ct);
        return new
        {
            menu,
            materialOk = materials is not null,
            pageOk = pages is not null,
            editAuthorized = edit,
            ready = true,
            groups = definition.groups,
            muteRoutineUnitPriceChange = catalog.RelatedSourceRules.MuteRoutineUnitPriceChange,
            picture,
            video,
            scope = ScopeToken(),
            edit
        };
    }
}
