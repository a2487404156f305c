/*
 * Implements the exchange-rate operations behind the HTTP routes: list, save, delete, TCMB import
 * and the login-time update. Each operation first checks permissions for the active user and
 * company through the form menu and identity service. In demo mode only reads pass, and they
 * return an empty list. Writes go through an ExchangeRateStore on the company connection and pass
 * the version the client read. Startup reuses Import.
 */
using Microsoft.Data.SqlClient; using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed record ExchangeRateImportResult(DateTime date, DateTime? bulletinDate, int saved, string message);
internal sealed class ExchangeRateService
{
    FormMenu menu; ErpIdentityService identities; ErpDatabaseSettings settings; Microsoft.Extensions.Configuration.IConfiguration config; TcmbRateClient tcmb; ExchangeRateSourceRules sourceRules;
    public ExchangeRateService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config,TcmbRateClient tcmb,ExchangeRateSourceRules sourceRules){this.menu=menu;this.identities=identities;this.settings=settings;this.config=config;this.tcmb=tcmb;this.sourceRules=sourceRules;}
    /// <summary>
    /// Demo mode is on when the ERP database is not configured or when Platform:ForceDemo is set.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    async Task<bool> Permission(string operation,CancellationToken ct)
    {
        // In demo mode only the "Oku" operation is granted. Nothing is loaded and no exception is
        // thrown.
        if(Demo)return operation=="Oku";
        await menu.YukleAsync(ct); var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct))throw new ErpAccessDeniedException();
        // Permissions are checked against the "99-008" entry, and only after company access has
        // been confirmed.
        return await identities.CustomerPermission(user,operation,ct,"99-008");
    }
    async Task Demand(string operation,CancellationToken ct){if(!await Permission(operation,ct))throw new ErpAccessDeniedException();}
    /// <summary>
    /// The user, company and company number form a key. The client sends it back on import so a
    /// change of user or company can be detected.
    /// </summary>
    string Scope=>$"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}";
    ExchangeRateStore Store(SqlConnection connection)=>new(connection,menu.SirketNo,settings.CommandTimeoutSeconds,Scope);
    internal async Task<object> List(DateTime date,CancellationToken ct)
    {
        var day=BrivoVel.Application.ExchangeRateRules.Day(date); await Demand("Oku",ct);
        if(Demo)return new{demo=true,date=day,version="",companyScope="demo",rows=Array.Empty<object>(),currencies=Array.Empty<object>(),permissions=new{add=false,edit=false,remove=false}};
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);var store=Store(connection);var rows=await store.Read(day,null,ct);var version=store.Version(day,rows);
        // Decimal rates are turned into invariant strings, so the client receives exact text
        // rather than JSON numbers.
        foreach(var row in rows)foreach(var name in new[]{"buying","selling","cashBuying","cashSelling"})if(row[name] is decimal d)row[name]=d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new{demo=false,date=day,version,companyScope=Scope,rows,currencies=await store.Currencies(null,ct),permissions=new{
            add=await Permission("Ekle",ct),edit=await Permission("Duzenle",ct),remove=await Permission("Cikar",ct)}};
    }
    internal async Task<object> Save(ExchangeRateSave input,CancellationToken ct)
    {
        var day=BrivoVel.Application.ExchangeRateRules.Day(input.Date);await Demand("Oku",ct);
        if(input.Rows is null||input.Rows.Length==0||input.Rows.Any(r=>r is null))throw new ArgumentException("Kaydedilecek kur satırı yok veya geçersiz.");
        // Rows with id 0 need "Ekle" and rows with other ids need "Duzenle". A mixed batch needs
        // both. Demo mode is rejected only after these checks.
        if(input.Rows.Any(r=>r.Id==0))await Demand("Ekle",ct);if(input.Rows.Any(r=>r.Id!=0))await Demand("Duzenle",ct);if(Demo)throw new ErpAccessDeniedException();
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);await Store(connection).Save(day,input.Version,input.Rows,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct);return new{saved=input.Rows.Length};
    }
    internal async Task<object> Delete(ExchangeRateDelete input,CancellationToken ct)
    {
        var day=BrivoVel.Application.ExchangeRateRules.Day(input.Date);await Demand("Oku",ct);await Demand("Cikar",ct);if(Demo)throw new ErpAccessDeniedException();
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);await Store(connection).Delete(day,input.Version,input.Id,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct,sourceRules.VerifyDelete);return new{deleted=input.Id};
    }
    internal async Task<ExchangeRateImportResult> Import(ExchangeRateImport input,CancellationToken ct)
    {
        var day=BrivoVel.Application.ExchangeRateRules.Day(input.Date);await Demand("Oku",ct);await Demand("Ekle",ct);if(input.Overwrite)await Demand("Duzenle",ct);if(Demo)throw new ErpAccessDeniedException();
        // A scope from another user or company session stops the import with 409 before any
        // database work.
        if(input.CompanyScope!=Scope)throw new BrivoVel.Application.CardRuleException("Kullanıcı veya şirket değişti; kur aktarımı durduruldu.",409);
        // The version is taken before the bulletin is fetched. Saving with it means a change made
        // in between is not silently overwritten by the store.
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);var store=Store(connection);var rows=await store.Read(day,null,ct);var version=store.Version(day,rows);
        // With no bulletin, nothing is saved, and the result has a null bulletin date.
        var bulletin=await tcmb.Read(day,ct);if(bulletin is null)return new(day,null,0,"Bu gün için TCMB bülteni bulunamadı.");
        var currencies=await store.Currencies(null,ct);var mapped=ExchangeRateImportMapper.Map(currencies,rows,bulletin,input.Overwrite);if(mapped.Length>0)await store.Save(day,version,mapped,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,ct);
        // When TCMB returns an earlier bulletin, for example 05.01 asked and 03.01 returned, the
        // message names both dates.
        return new(day,bulletin.Date,mapped.Length,bulletin.Date==day?"TCMB bülteni işlendi.":$"{day:dd.MM.yyyy} için {bulletin.Date:dd.MM.yyyy} bülteni kullanıldı.");
    }
    internal async Task<ExchangeRateStartupResult> Startup(CancellationToken ct)
    {
        if(Demo)return new(false,0,"");await menu.YukleAsync(ct);if(!await identities.CanUseCompanyAsync(menu.AktifKullanici!,menu.SirketNo,ct))throw new ErpAccessDeniedException();
        // The per-user flag is read only if the column exists. A missing column, a missing row or
        // a false value all return "not enabled" without touching rates.
        using(var system=menu.SistemBaglantisiOlustur()){await system.OpenAsync(ct);using var command=new SqlCommand("IF COL_LENGTH(N'dbo.Kullanicilar',N'AcilistaKurGuncelle') IS NOT NULL EXEC sp_executesql N'SELECT AcilistaKurGuncelle FROM dbo.Kullanicilar WHERE ID=@user',N'@user int',@user=@id",system){CommandTimeout=settings.CommandTimeoutSeconds};command.Parameters.AddWithValue("@id",menu.AktifKullanici.Id);var enabled=await command.ExecuteScalarAsync(ct);if(enabled is null or DBNull||!Convert.ToBoolean(enabled))return new(false,0,"");} 
        // An existing row for today skips the import and reports that the rate is already there.
        await Demand("Oku",ct);var day=TcmbRateClient.Today();using(var existing=menu.SirketBaglantisiOlustur()){await existing.OpenAsync(ct);var rows=await Store(existing).Read(day,null,ct);if(rows.Count>0)return new(true,0,"Bugünün döviz kuru mevcut.");}
        // Imports without overwrite under the current scope. A null bulletin date passes the
        // bulletin's message through, and zero saved rows get a separate message.
        var result=await Import(new(day,false,Scope),ct);return new(true,result.saved,result.saved>0?"Döviz kuru güncellendi. "+result.message:!result.bulletinDate.HasValue?result.message:"Döviz kuru güncellenemedi; aktarılabilecek kur bulunamadı.");
    }
}
