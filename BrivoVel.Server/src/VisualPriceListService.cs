/*
 * Carries out visual price list operations for the signed-in user and the selected company, using
 * the ERP menu context. Each public method first calls Demand, which loads the menu, checks
 * company access and permissions, and compares the scope the client echoes back. Only then does
 * Use open a company connection and hand a VisualPriceListStore to the action. Uploads are read
 * from the multipart form and checked before storing. In demo mode List returns an empty payload,
 * and every other call is refused with 409.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class VisualPriceListService
{
	private FormMenu menu; private ErpIdentityService identities; private ErpDatabaseSettings settings; private Microsoft.Extensions.Configuration.IConfiguration config;
	private const string Program = "2-1-18";
	public VisualPriceListService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
	{
		this.menu = menu; this.identities = identities; this.settings = settings; this.config = config;
	}
	private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
	/// <summary>
	/// The scope joins user id, company id and company number: user 7, company 3, number 12 gives
	/// "7:3:12". List sends it to the client, and later calls must return it unchanged, so a
	/// changed login or company is refused with 409.
	/// </summary>
	private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
	internal async Task<object> List(CancellationToken ct)
	{
		if (Demo) return new { rows = Array.Empty<object>(), scope = "demo", demo = true, yetki = new { ekle = false, duzenle = false, cikar = false } };
		await Demand(null, "Oku", ct);
		var rows = await Use(store => store.List(ct), ct);
		return new { rows, scope = Scope, demo = false, yetki = new { ekle = await Permission("Ekle", ct), duzenle = await Permission("Duzenle", ct), cikar = await Permission("Cikar", ct) } };
	}
	internal async Task<object> Details(int id, string? scope, CancellationToken ct)
	{
		await Demand(scope, "Oku", ct);
		return await Use(store => store.Details(id, ct), ct);
	}
	internal async Task<(byte[] Bytes, string ContentType)> File(int id, int? revision, string? scope, CancellationToken ct)
	{
		await Demand(scope, "Oku", ct);
		var file = await Use(store => store.File(id, revision, ct), ct);
		return VisualPriceDocumentFormat.Preview(file.Bytes, file.Extension);
	}
	internal async Task<(byte[] Bytes, string ContentType)> Preview(int id, HttpRequest request, CancellationToken ct)
	{
		// Id 0 means a new list and needs the add right; any other id needs the edit right. The
		// scope is checked after the form is read because it arrives as a form field.
		await Demand(null, id == 0 ? "Ekle" : "Duzenle", ct);
		var form = await request.ReadFormAsync(ct);
		CheckScope(form["scope"].ToString());
		var document = await ReadUpload(form, ct) ?? throw new CardRuleException("Belge seçin.", 400);
		return VisualPriceDocumentFormat.Preview(document.Bytes, document.Extension);
	}
	internal async Task<object> Save(int id, HttpRequest request, CancellationToken ct)
	{
		await Demand(null, id == 0 ? "Ekle" : "Duzenle", ct);
		var form = await request.ReadFormAsync(ct);
		CheckScope(form["scope"].ToString());
		if (id < 0) throw new CardRuleException("Fiyat listesi kimliği geçersiz.", 400);
		string name = form["name"].ToString().Trim();
		if (name.Length == 0) throw new CardRuleException("Adı giriniz.", 400);
		if (name.Length > 500) throw new CardRuleException("Adı 500 karakteri aşamaz.", 400);
		var document = await ReadUpload(form, ct);
		// A missing upload passes null to the store, and replace is true only for the exact string
		// "true".
		int saved = await Use(store => store.Save(id, name, form["version"].ToString(), form["replace"] == "true", document, ct), ct);
		return new { id = saved };
	}
	internal async Task<object> Delete(int id, VisualPriceListDelete input, CancellationToken ct)
	{
		// A missing scope becomes an empty string, which never matches Scope because Scope always
		// contains two colons, so the request is refused with 409 and the check is never skipped.
		await Demand(input.Scope ?? "", "Cikar", ct);
		await Use(async store => { await store.Delete(id, input.Version, input.HistoryCount, ct); return id; }, ct);
		return new { id };
	}
	private async Task Demand(string? scope, string operation, CancellationToken ct)
	{
		if (Demo) throw new CardRuleException("Örnek ortamda fiyat listesi kaydı bulunmuyor.", 409);
		await menu.YukleAsync(ct);
		// Read permission is always required; a second check runs only for other operations, so a
		// read queries the permission once.
		if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct) || !await Permission("Oku", ct)
			|| operation != "Oku" && !await Permission(operation, ct))
			throw new ErpAccessDeniedException();
		if (scope is not null) CheckScope(scope);
	}
	private void CheckScope(string? scope)
	{
		if (scope != Scope)
			throw new CardRuleException("Kullanıcı veya şirket oturumu değişti. Listeyi yeniden açın.", 409);
	}
	private Task<bool> Permission(string operation, CancellationToken ct) =>
		identities.CustomerPermission(menu.AktifKullanici, operation, ct, Program);
	private async Task<T> Use<T>(Func<VisualPriceListStore, Task<T>> action, CancellationToken ct)
	{
		// Each call opens its own connection and disposes it once the action's task completes.
		using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		var identity = menu.AktifKullanici;
		return await action(new(connection, menu.SirketNo, identity.Id, identity.DisplayName, settings.CommandTimeoutSeconds));
	}
	private static async Task<VisualPriceDocument?> ReadUpload(IFormCollection form, CancellationToken ct)
	{
		// With no file the method returns null, so Save can go on without a document, while
		// Preview turns null into an error.
		if (form.Files.Count == 0) return null;
		if (form.Files.Count != 1 || form.Files.GetFile("file") is not { } file)
			throw new CardRuleException("Tek bir belge seçin.", 400);
		if (file.Length > VisualPriceDocumentFormat.MaxBytes)
			throw new CardRuleException("Belge 20 MB sınırını aşıyor.", 400);
		using MemoryStream stream = new((int)file.Length);
		await file.CopyToAsync(stream, ct);
		return VisualPriceDocumentFormat.Validate(stream.ToArray(), file.FileName);
	}
}
