/*
 * Serves the customer voucher endpoints. It checks the active user and company, loads per-user and
 * per-company flags into a CustomerVoucherContext, and hands an opened company connection to a
 * read or write store that runs the SQL. Most methods pass through WriteContext, which blocks demo
 * mode, verifies company access through Access, checks a permission against Program and reads
 * settings from the system database. With then opens a company connection and runs the given store
 * call. Posting actions first pass an extra check in AccountingVoucherService, while List and Open
 * use only Access with a CustomerVoucherReadStore.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The primary-constructor dependencies are captured for the service's lifetime. No other state is
/// kept between calls, and each method opens and disposes its own connections.
/// </summary>
internal sealed class CustomerVoucherService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, CustomerVoucherSourceRules source, AccountingVoucherService accounting, AccountingVoucherSourceRules accountingSource)
{
	private const string Program = "4-2-1";
	/// <summary>
	/// Builds the permission flags sent to the client with List and Catalog. Three flags are
	/// checked against Program and two against the "13-2-1" program, with each call awaited in
	/// turn.
	/// </summary>
	private async Task<object> Permissions(CancellationToken ct)
	{
		var user = menu.AktifKullanici;
		var view = await identities.CustomerPermission(user, "Ekle", ct, Program);
		var edit = await identities.CustomerPermission(user, "Duzenle", ct, Program);
		var cancel = await identities.CustomerPermission(user, "Cikar", ct, Program);
		var addCustomer = await identities.CustomerPermission(user, "Ekle", ct, "13-2-1");
		var removeCustomer = await identities.CustomerPermission(user, "Cikar", ct, "13-2-1");
		return new { view, edit, cancel, addCustomer, removeCustomer };
	}
	/// <summary>
	/// The order matters. The demo check runs before any database access. Access runs before
	/// menu.AktifKullanici is read, because Access loads the menu state through YukleAsync and
	/// rejects a null user.
	/// </summary>
	private async Task<CustomerVoucherContext> WriteContext(string permission, CancellationToken ct)
	{
		if (Demo) throw new CardRuleException("Örnek ortamda cari fiş mali kayıt işlemleri kapalıdır.", StatusCodes.Status409Conflict);
		var bank = await Access(ct);
		var user = menu.AktifKullanici;
		if (!await identities.CustomerPermission(user, permission, ct, Program)) throw new ErpAccessDeniedException();
		// This system connection is separate from the company connection and is disposed when the
		// method returns, so the returned context holds only copied values.
		await using var connection = menu.SistemBaglantisiOlustur();
		await connection.OpenAsync(ct);
		// Single throws unless exactly one user row matches, so a missing user row fails here
		// rather than yielding defaults.
		var userSettings = (await SqlRowReader.Read(connection, null, "SELECT GizliBelgeKullanimi,GizliBelgeOndeger,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
		// Admins bypass this flag. Non-admins with DigerYetkiFiyatTutarsalAlanlarKapali set to
		// true are refused for every path that goes through WriteContext.
		if (!user.Admin && userSettings["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
		var company = (await SqlRowReader.Read(connection, null, "SELECT DinamikNumaraSablonuKopyalamaliArttirimDevreDisi,GizliBelgeMuhasebelestirilsin,GizliBelgeYapisiFiiliGercekSeklindeOlsun,AlislardaProjeKoduZorunlu,BelgelerdePlasiyerSecimiZorunlu,OtomatikCariFisAciklamasiOlussun,KartOzelHesapKapatmaAcilsin,MuhasebelestirmeAnlikYapilsin,KurFarkiKariMuhasebeHesabi,KurFarkiZarariMuhasebeHesabi,MuhasebelestirmeAnindaYuvarlamaYapilsin,MuhasebelestirmeYuvarlamaMetodu,MuhasebelestirmeYuvarlamaFarkHesabiBorc,MuhasebelestirmeYuvarlamaFarkHesabiAlacak,MuhasebelestirmeYuvarlamaFarkTolerans FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", bank.CompanyId))).Single();
		// The arguments are positional and must follow the CustomerVoucherContext constructor
		// order. An admin gets the first flag as true whatever GizliBelgeKullanimi holds. When the
		// value comes back null, the rounding method defaults to 0 and the tolerance to 0.1.
		return new CustomerVoucherContext(bank,
			user.Admin || Boolean(userSettings, "GizliBelgeKullanimi"), Boolean(userSettings, "GizliBelgeOndeger"),
			Boolean(company, "GizliBelgeYapisiFiiliGercekSeklindeOlsun"), Boolean(company, "AlislardaProjeKoduZorunlu"), Boolean(company, "BelgelerdePlasiyerSecimiZorunlu"), Boolean(company, "OtomatikCariFisAciklamasiOlussun"), Boolean(company, "KartOzelHesapKapatmaAcilsin"),
			Boolean(company, "MuhasebelestirmeAnlikYapilsin"), Code(company, "KurFarkiKariMuhasebeHesabi"), Code(company, "KurFarkiZarariMuhasebeHesabi"), Boolean(company, "MuhasebelestirmeAnindaYuvarlamaYapilsin"),
			Convert.ToInt32(company.GetValueOrDefault("MuhasebelestirmeYuvarlamaMetodu") ?? 0), Code(company, "MuhasebelestirmeYuvarlamaFarkHesabiBorc"), Code(company, "MuhasebelestirmeYuvarlamaFarkHesabiAlacak"), Convert.ToDecimal(company.GetValueOrDefault("MuhasebelestirmeYuvarlamaFarkTolerans") ?? 0.1m), user.Admin, Boolean(company, "DinamikNumaraSablonuKopyalamaliArttirimDevreDisi"), Boolean(company, "GizliBelgeMuhasebelestirilsin"));
	}
	/// <summary>
	/// The context is built first on the system connection, then the company connection is opened.
	/// The work delegate must finish inside this await, because the connection is disposed as soon
	/// as it returns.
	/// </summary>
	private async Task<object> With(string permission, Func<CustomerVoucherWriteStore, Task<object>> work, CancellationToken ct)
	{
		var context = await WriteContext(permission, ct);
		await using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		return await work(new CustomerVoucherWriteStore(connection, context, settings.CommandTimeoutSeconds, source.Verify));
	}
	/// <summary>
	/// New vouchers and copies need "Ekle". Opening an existing voucher without copying needs
	/// "Duzenle". For example, id 5 with copy true checks "Ekle".
	/// </summary>
	internal Task<object> Editor(int id, int type, bool copy, CancellationToken ct) => With(id == 0 || copy ? "Ekle" : "Duzenle", s => s.Open(id, type, copy, ct), ct);
	internal Task<object> Save(CustomerVoucherSave input, CancellationToken ct) => With(input.Id == 0 ? "Ekle" : "Duzenle", async s => new { id = await s.Save(input, ct) }, ct);
	internal Task<object> DeletePreview(int id, CancellationToken ct) => With("Cikar", s => s.DeletePreview(id, ct), ct);
	internal Task<object> Delete(CustomerVoucherCommand input, CancellationToken ct) => With("Cikar", async s => new { id = await s.Delete(input, ct) }, ct);
	/// <summary>
	/// Even read actions go through WriteContext, so they also fail in demo mode and for users
	/// refused by the field flag.
	/// </summary>
	internal Task<object> FollowUp(int id, CancellationToken ct) => With("Oku", s => s.FollowUp(id, ct), ct);
	internal Task<object> Codes(int id, CancellationToken ct) => With("Duzenle", s => s.AccountingCodes(id, ct), ct);
	internal Task<object> CodesSave(CustomerVoucherAccountingSave input, CancellationToken ct) => With("Duzenle", async s => new { id = await s.SaveAccountingCodes(input, ct) }, ct);
	/// <summary>
	/// Posting actions need two checks: CustomerSourceAccess on the accounting side, then "Duzenle"
	/// on this program.
	/// </summary>
	internal async Task<object> PostingPreview(int id, CancellationToken ct) { await accounting.CustomerSourceAccess("Ekle", ct); return await With("Duzenle", s => s.PostingPreview(id, ct), ct); }
	internal async Task<object> Post(CustomerVoucherCommand input, CancellationToken ct) { await accounting.CustomerSourceAccess("Ekle", ct); return await With("Duzenle", s => s.Post(input, ct), ct); }
	internal async Task<object> UnpostPreview(int id, CancellationToken ct) { await accounting.CustomerSourceAccess("Cikar", ct); return await With("Duzenle", s => s.UnpostPreview(id, ct), ct); }
	/// <summary>
	/// Unpost keeps the accounting context returned by CustomerSourceAccess and passes it to the
	/// store together with accountingSource.Verify.
	/// </summary>
	internal async Task<object> Unpost(CustomerVoucherCommand input, CancellationToken ct) { var context = await accounting.CustomerSourceAccess("Cikar", ct); return await With("Duzenle", async s => new { id = await s.Unpost(input, context, accountingSource.Verify, ct) }, ct); }
	internal async Task<object> Mark(CustomerVoucherCommand input, CancellationToken ct) { await accounting.CustomerSourceAccess("Ekle", ct); return await With("Duzenle", async s => new { id = await s.Mark(input, ct) }, ct); }
	internal Task<object> Related(int id, CancellationToken ct) => With("Oku", s => s.Related(id, ct), ct);
	internal Task<object> RecordPrint(int id, CancellationToken ct) => With("Oku", s => s.RecordPrint(id, ct), ct);
	/// <summary>
	/// Any Id above zero is treated as an existing voucher. Zero or a negative Id counts as new.
	/// </summary>
	internal Task<object> NextNumber(CustomerVoucherNextNumber input, CancellationToken ct) => With(input.Id > 0 ? "Duzenle" : "Ekle", s => s.NextNumber(input, ct), ct);
	internal Task<object> History(int id, int page, string search, CancellationToken ct) => With("Oku", s => s.History(id, page, search, ct), ct);
	internal Task<object> HistoryDetail(int id, int logId, CancellationToken ct) => With("Oku", s => s.HistoryDetail(id, logId, ct), ct);
	internal async Task<object> Catalog(CancellationToken ct)
	{
		var ctx = await WriteContext("Oku", ct);
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		async Task<List<Dictionary<string, object?>>> read(string sql) => await SqlRowReader.Read(c, null, sql, settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company));
		// Departments whose code ctx.Department rejects are dropped from the list.
		var departments = (await read("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu")).Where(r => ctx.Department(r["code"]));
		var currencies = await read("SELECT DovizTuru id,[MerkezBankasıKodu] name,KurDovizTuru fixedRate FROM dbo.Dovizturleri ORDER BY DovizTuru");
		var projects = await read("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu");
		var salespeople = await read("SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu");
		// Bank accounts are loaded only to filter POS and card rows and are not returned. A POS or
		// card is kept only when its own YetkiKodu and its bank account's YetkiKodu both pass
		// ctx.Code.
		var banks = await read("SELECT ID,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company");
		// ISNULL(Aktif,1) counts a null Aktif as active. The projection drops bankId and YetkiKodu
		// from the output.
		var poses = (await read("SELECT PosId id,Kodu code,Adi name,BankaHesapId bankId,VadeHesabaGecmeGunu days,YetkiKodu FROM dbo.VisaPoslar WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Kodu")).Where(r => ctx.Code(r["YetkiKodu"]) && banks.Any(b => Equals(b["ID"], r["bankId"]) && ctx.Code(b["YetkiKodu"]))).Select(r => new { id = r["id"], code = r["code"], name = r["name"], days = r["days"] });
		var cards = (await read("SELECT Id id,KartAdi name,KartSon4No code,BankaHesapId bankId,YetkiKodu FROM dbo.KrediKartlari WHERE SirketKodu=@company ORDER BY KartAdi")).Where(r => ctx.Code(r["YetkiKodu"]) && banks.Any(b => Equals(b["ID"], r["bankId"]) && ctx.Code(b["YetkiKodu"]))).Select(r => new { id = r["id"], name = r["name"], code = r["code"] });
		// The time value is the server's local clock.
		return new { departments, currencies, projects, salespeople, poses, cards, permissions = await Permissions(ct), time = DateTime.Now };
	}
	internal async Task<object> Lookup(string kind, string search, CancellationToken ct)
	{
		// The length check runs before any database work, so an overlong search is rejected
		// without opening a connection.
		if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
		var ctx = await WriteContext("Oku", ct);
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		if (kind == "customers")
		{
			var rows = await CustomerLookupReader.Read(c, ctx.Bank.Company, ctx.Bank.Access, search, settings.CommandTimeoutSeconds, ct, false, true, false);
			return new { rows };
		}
		if (kind != "accounts") throw new ArgumentException("Rehber türü geçersiz.");
		// The AccountingLeaf fragment is interpolated into the SQL, while search stays a
		// parameter. An empty search lists leaf accounts up to TOP(101). Otherwise rows match when
		// search occurs in the code or the name.
		var accounts = await SqlRowReader.Read(c, null, $"SELECT TOP(101) a.Id id,a.Kod code,a.Adi name FROM dbo.MuhasebeHesapPlani a WHERE a.SirketKodu=@company AND {SqlCardCodeLookup.AccountingLeaf("a")} AND (@search=N'' OR CHARINDEX(@search,a.Kod)>0 OR CHARINDEX(@search,a.Adi)>0) ORDER BY a.Kod,a.Id", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company), ("@search", search));
		return new { rows = accounts };
	}
	/// <summary>
	/// The id defaults to 0, which selects the "Ekle" permission.
	/// </summary>
	internal Task<object> Numbers(int type, string department, CancellationToken ct, int id = 0) => With(id > 0 ? "Duzenle" : "Ekle", s => s.Numbers(id, type, department, ct), ct);
	/// <summary>
	/// Builds the store directly instead of through With. The rate is formatted with the invariant
	/// culture, so the decimal separator is always '.'.
	/// </summary>
	internal async Task<object> Rate(int currency, DateTime date, bool buy, CancellationToken ct) { await WriteContext("Oku", ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var context = await WriteContext("Oku", ct); return new { rate = (await new CustomerVoucherWriteStore(c, context, settings.CommandTimeoutSeconds, source.Verify).Rate(currency, date, buy, 1, ct)).ToString(System.Globalization.CultureInfo.InvariantCulture) }; }
	internal Task<object> Exchange(CustomerVoucherExchange input, CancellationToken ct) => With("Oku", s => s.Exchange(input, ct), ct);
	internal Task<object> CustomerCurrency(int customerId, DateTime date, CancellationToken ct) => With("Oku", s => s.CustomerCurrency(customerId, date, ct), ct);
	/// <summary>
	/// Works only in memory after the permission gate. Type 85 skips the rate check. With
	/// FromForeign, a foreign amount of 100 at rate 30 gives an amount of 3000. For types 2, 6, 11
	/// and 16 the foreign value is recomputed as 3000/30 = 100. When Currency is above 1 and the
	/// type is not 85, the returned debit and credit are divided back by the rate. When Currency is
	/// 1 or less, the foreign value returned is the local amount.
	/// </summary>
	internal async Task<object> Calculate(CustomerVoucherCalculation input, CancellationToken ct)
	{
		await WriteContext("Oku", ct);
		if (input.Type != 85 && input.Rate <= 0) throw new ArgumentException("Döviz kuru sıfırdan büyük olmalıdır.");
		var amount = input.FromForeign ? input.ForeignAmount * input.Rate : input.Amount;
		var foreign = new int[] { 2, 6, 11, 16 }.Contains(input.Type) ? amount / input.Rate : input.ForeignAmount;
		var amounts = CustomerVoucherRules.Calculate(input.Type, input.Currency, input.Rate, amount, input.Debit, input.Credit, foreign, input.Status);
		return new { debit = N(input.Currency > 1 && input.Type != 85 ? amounts.Debit / input.Rate : amounts.Debit), credit = N(input.Currency > 1 && input.Type != 85 ? amounts.Credit / input.Rate : amounts.Credit), amount = N(amounts.Amount), foreign = N(input.Currency <= 1 ? amount : foreign) };
	}
	/// <summary>
	/// Demand validates the type before the arrays are checked. The arrays must be non-null, hold
	/// at most 1000 entries and be equal in length.
	/// </summary>
	internal async Task<object> Summary(CustomerVoucherSummary input, CancellationToken ct)
	{
		await WriteContext("Oku", ct);
		CustomerVoucherRules.Demand(input.Type);
		if (input.Amounts == null || input.Debits == null || input.Credits == null || input.Amounts.Length > 1000 || input.Debits.Length != input.Amounts.Length || input.Credits.Length != input.Amounts.Length) throw new ArgumentException("Fiş toplam satırları geçersiz.");
		// Type 85 totals debits plus credits. Other types total the amounts. Rounding is to two
		// places with banker's rounding, so 10.125 becomes 10.12 and 10.135 becomes 10.14.
		var total = input.Type == 85 ? input.Debits.Sum() + input.Credits.Sum() : input.Amounts.Sum();
		return new { total = Math.Round(total, 2, MidpointRounding.ToEven).ToString(CultureInfo.InvariantCulture) };
	}
	/// <summary>
	/// A null user or a company the user cannot use both raise ErpAccessDeniedException. The
	/// BankContext carries the company number and Id, the user's id and name, and the customer
	/// access computed for Program.
	/// </summary>
	private async Task<BankContext> Access(CancellationToken ct)
	{
		await menu.YukleAsync(ct);
		var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
		if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
		return new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, await identities.CustomersAsync(user, menu.SirketNo, ct, Program));
	}
	/// <summary>
	/// This is true when settings are not configured or Platform:ForceDemo is true.
	/// GetValue&lt;bool&gt; returns false when that key is absent.
	/// </summary>
	private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
	internal async Task<object> List(CustomerVoucherQuery query, CancellationToken ct)
	{
		// The query is validated before the demo check, so a malformed query fails even in demo
		// mode. Demo mode returns an empty page with the demo flag set.
		CustomerVoucherReadStore.Validate(query);
		if (Demo) return new { rows = Array.Empty<object>(), total = 0, summary = 0m, demo = true, message = "Örnek ortam · Cari hesap fişi kaydı kapalıdır." };
		var context = await Access(ct);
		await using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		// Only Access gates this path. The permission flags are computed and passed to the store
		// with the query.
		return await new CustomerVoucherReadStore(connection, context, settings.CommandTimeoutSeconds).List(query, ct, await Permissions(ct));
	}
	internal async Task<object> Open(int id, CancellationToken ct)
	{
		// A non-positive id is rejected before the demo check. In demo mode the call answers 404.
		if (id <= 0) throw new ArgumentException("Bir cari hesap fişi seçin.");
		if (Demo) throw new CardRuleException("Örnek ortamda kayıtlı cari hesap fişi bulunmuyor.", StatusCodes.Status404NotFound);
		var context = await Access(ct);
		await using var connection = menu.SirketBaglantisiOlustur();
		await connection.OpenAsync(ct);
		return await new CustomerVoucherReadStore(connection, context, settings.CommandTimeoutSeconds).Open(id, ct);
	}
	internal async Task<object> CrmPaymentOptions(CancellationToken ct)
	{
		var context = await WriteContext("Ekle", ct);
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		// This query requires Aktif=1 exactly, unlike Catalog, where a null Aktif counts as
		// active.
		var poses = await SqlRowReader.Read(c, null, "SELECT PosId id,Kodu code,Adi name,BankaHesapId bankId,YetkiKodu FROM dbo.VisaPoslar WHERE SirketKodu=@company AND Aktif=1 ORDER BY Kodu", settings.CommandTimeoutSeconds, ct, ("@company", context.Bank.Company));
		var banks = await SqlRowReader.Read(c, null, "SELECT ID,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@company", context.Bank.Company));
		poses = poses.Where(p => context.Code(p.GetValueOrDefault("YetkiKodu")) && banks.Any(b => Equals(b["ID"], p["bankId"]) && context.Code(b["YetkiKodu"]))).ToList();
		// YetkiKodu is removed from each row after filtering so that it is not sent to the client.
		foreach (var pos in poses) pos.Remove("YetkiKodu");
		// Number options are read for the menu's department, or for an empty department when none
		// is set.
		return new { poses, numberOptions = await ErpNumbering.Read(c, null, new ErpNumberScope(context.Bank.Company, context.Bank.UserId, menu.BolumNo ?? "", 2, 2), ct, false) };
	}
	internal async Task<object> CrmPaymentSettle(CrmPaymentSettlement input, CustomerAccess crmAccess, CancellationToken ct)
	{
		var context = await WriteContext("Ekle", ct);
		await using var c = menu.SirketBaglantisiOlustur();
		await c.OpenAsync(ct);
		var store = new CustomerVoucherWriteStore(c, context, settings.CommandTimeoutSeconds, source.Verify);
		// The department falls back to an empty string. The crmAccess value comes from the caller
		// rather than from Access.
		return new { id = await store.SettleCrmPayment(input, menu.BolumNo ?? "", crmAccess, ct) };
	}
	/// <summary>
	/// Returns true only for a boxed bool true. A missing key, null or a numeric 1 all give false.
	/// </summary>
	internal static bool Boolean(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is true;
	/// <summary>
	/// A missing or null value becomes an empty string.
	/// </summary>
	private static string Code(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
	/// <summary>
	/// Uses the invariant culture, so the output always uses '.' as the decimal separator, whatever
	/// the server's culture.
	/// </summary>
	internal static string N(decimal v) => v.ToString(CultureInfo.InvariantCulture);
}
