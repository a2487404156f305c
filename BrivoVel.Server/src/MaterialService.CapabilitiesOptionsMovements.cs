/*
 * Serves three material requests: the current user's permissions and class-tree settings,
 * pick-list options for one material field, and a page of material movements. Each returns a fixed
 * empty or demo result when Demo is set. Otherwise it checks access, opens a connection and
 * disposes it in a finally block. Options and Movements read the material row first when an id is
 * given, so the readers get its stored values.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
	public async Task<object> Capabilities(CancellationToken ct) {
		// Demo mode answers without touching the database: every permission is false and both tree
		// flags are true.
		if (Demo) return new { demo = true, canCreate = false, canEdit = false, canDelete = false, canRead = false, classTree = true, classTreeByCategory = true };
		await Access(ct);
		ErpIdentity user = forms.AktifKullanici;
		SqlConnection dbConnection = forms.SistemBaglantisiOlustur();
		try {
			await dbConnection.OpenAsync(ct);
			// The settings come from the system connection, not the company one, and Single throws
			// unless exactly one user row matches.
			Dictionary<string, object> settings = (await SqlRowReader.Read(dbConnection, null,
				"SELECT MalzemeSinifAgaciniGoster,SinifAgaciKategoriyeGoreOlussun FROM dbo.Kullanicilar WHERE ID=@user",
				options.CommandTimeoutSeconds, ct, ("@user", (object)user.Id))).Single();
			bool canCreate = await erpIdentity.CustomerPermission(user, "Ekle", ct, "1-1-1");
			bool canEdit = await CanEdit(ct);
			bool canDelete = await erpIdentity.CanDeleteMaterialAsync(user, ct);
			bool canRead = await erpIdentity.CustomerPermission(user, "Oku", ct, "1-2-2");
			// Only a stored false turns a flag off; null, DBNull or any other value counts as
			// true.
			return new { demo = false, canCreate, canEdit, canDelete, canRead,
				classTree = settings["MalzemeSinifAgaciniGoster"] is not false, classTreeByCategory = settings["SinifAgaciKategoriyeGoreOlussun"] is not false };
		} finally {
			if (dbConnection != null) dbConnection.Dispose();
		}
	}
	public async Task<object> Options(int id, string field, string search, int? draftType, int? parentId, CancellationToken ct) {
		// draftType must lie between 0 and 11 when given, and search and field are capped at 100
		// characters.
		if (id < 0 || search.Length > 100 || field.Length > 100 || (draftType.HasValue && (draftType < 0 || draftType > 11)))
			throw new ArgumentException("Malzeme seçim sorgusu geçersiz.");
		MaterialField fieldDefinition = catalog.Data.Fields.SingleOrDefault(item => item.Key == field);
		// A field passes if the lookup reader supports it or the catalog defines it as a combo; a
		// field missing from the catalog has no editor, so it must be supported by the reader.
		if (!SqlMaterialLookupReader.Supports(field) && fieldDefinition?.Editor != "combo") throw new ArgumentException("Bu alan için seçim listesi desteklenmiyor.");
		if (Demo) return new { items = Array.Empty<object>() };
		CustomerAccess db = await Access(ct);
		SqlConnection dbConnection = menu.SirketBaglantisiOlustur();
		try {
			await dbConnection.OpenAsync(ct);
			// Id 0 means a material that is not yet created, so creation rights are required and
			// no row is read.
			if (id == 0) await CreationAccess(ct);
			Dictionary<string, object> dictionary = id == 0 ? new Dictionary<string, object>() : await Row(dbConnection, null, id, db, false, ct);
			// For a new material the type comes from draftType and the parent from parentId, or 0
			// when it is null; for an existing one they come from the row's Turu and
			// HksUrunCinsId, unless parentId overrides.
			List<Dictionary<string, object>> items = await new SqlMaterialLookupReader(settings).Read(dbConnection, menu.SirketNo, db, id,
				id == 0 ? draftType.GetValueOrDefault() : Convert.ToInt32(dictionary.GetValueOrDefault("Turu") ?? 0), field, search, fieldDefinition?.Editor == "combo",
				ct, parentId ?? Convert.ToInt32(dictionary.GetValueOrDefault("HksUrunCinsId") ?? 0));
			return new { items };
		} finally {
			if (dbConnection != null) dbConnection.Dispose();
		}
	}
	public async Task<object> Movements(MaterialMovementRequest request, MaterialMovementCatalog movementCatalog, CancellationToken ct) {
		// A customer query may not also name a material, and both dates must be in year 1753 or
		// later unless To is DateOnly.MaxValue.
		if (request.CustomerId < 0 || request.CustomerId>0 && request.MaterialId != 0 || request.MaterialId < 0 || request.Page < 1 ||
			request.Page > 100000 || request.PageSize < 1 || request.PageSize > 1000 || request.Search?.Length > 100 ||
			request.Warehouse?.Length > 100 || request.Visibility is not ("all" or "normal" or "hidden") ||
			request.From.HasValue && request.To.HasValue && request.From>request.To ||
			request.To != DateOnly.MaxValue &&
			(request.From?.Year < 1753 || request.To?.Year < 1753))
			throw new ArgumentException("Malzeme hareket sorgusu geçersiz.");
		// The customer must show up as exactly one row through the user's own customer list
		// filtered by id, or access is denied.
		if (request.CustomerId > 0 && !Demo)
			if ((await new SqlCustomerReader(menu, settings).ReadAsync(new(
				null, 1, 1, "all", "all", null, null, "code", false, null, null, null,
				JsonSerializer.Serialize(new[] { new { field = "id", @operator = "eq", value = request.CustomerId.ToString() } }), null, null), ct)).Items.Count != 1)
				throw new ErpAccessDeniedException();
		if (Demo) return new { rows = Array.Empty<object>(), count = 0, demo = true,
			columns = movementCatalog.Columns(false, false), material = new { id = request.MaterialId, code = "", name = "Örnek ortam", unit = "" }, movementWarehouses = Array.Empty<object>(), summary = new { incoming = 0m, outgoing = 0m, balance = 0m }, materialWarehouses = Array.Empty<object>(), materialTypes = Array.Empty<object>(), hidePrices = false };
		var (access, option1, option2) = await MovementAccess(request.MaterialId, ct);
		bool fiiliGercek = await menu.FiiliGercekBelgeYapisiAsync(ct);
		// Without the real-document structure, hidden and normal filtering does not apply, so
		// visibility is forced to "all".
		if (!fiiliGercek) request = request with { Visibility = "all" };
		SqlConnection dbConnection = menu.SirketBaglantisiOlustur();
		try {
			await dbConnection.OpenAsync(ct);
			// A customer-wide query has no material row, so null is passed on.
			Dictionary<string, object> dictionary = request.MaterialId > 0 ? await Row(dbConnection, null, request.MaterialId, access, false, ct) : null;
			object value = await new SqlMaterialMovementReader(settings, movementCatalog).Read(dbConnection, menu.SirketNo, access, option1, option2, request, dictionary, ct, fiiliGercek, null);
			return value;
		} finally {
			if (dbConnection != null) dbConnection.Dispose();
		}
	}
}
