/*
 * Registers the server's integration HTTP routes on a WebApplication and turns each
 * IntegrationService call into an HTTP result. Map is the single entry point: it calls one mapping
 * helper per provider and adds the Liper, e-commerce and B2B routes itself. Each handler passes
 * its service call as a deferred delegate to a result wrapper, which awaits it and maps known
 * exception types to problem responses with fixed status codes. Result is the base wrapper.
 * DalberaResult, MelroliaResult and TorvafenResult call it and catch what it lets through, while
 * BrasarelResult and FourResult repeat its catch list and add their own clauses. Services and the
 * cancellation token are supplied per request by minimal API parameter binding.
 */
using Microsoft.AspNetCore.Http.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Holds no state. Each route's behaviour lies in the lambda registered for it and in the wrapper
/// that lambda calls.
/// </summary>
internal static class IntegrationEndpoints
{
    /// <summary>
    /// Meant to run once at startup, before the app handles requests. Calling it again would map
    /// every pattern a second time.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // These calls only set the order in which routes are registered. No two patterns in this
        // class overlap, so the order does not change which handler answers a request.
        MapTorlanor(app); // Torlanor
        MapTorvafen(app); // TorvaFen
        MapBrasarel(app); // Brasarel
        MapMelrolia(app); // Melrolia
        MapDalbera(app); // Dalbera
        MapPelbetra(app); // PelbeTra
        MapPdm(app); // PDM
        MapMelrator(app); // MELRATOR
        MapElektra(app); // Elektra
        MapVisionPlus(app); // Visionplus

        // These five routes call Result without exactDecimals. Their payloads therefore go through
        // Results.Ok and the app's default JSON settings, not ErpDecimalJson.Api.
        app.MapGet("/api/integrations/liper/context", async (IntegrationService service, CancellationToken ct) => await Result(() => service.LiperContext(ct)));
        // mode is bound from the route segment and is not checked here. Any rejection must come
        // from the service; if it throws an ArgumentException, the client gets a 400 carrying that
        // exception's message.
        app.MapGet("/api/integrations/e-commerce/{mode}/context", async (string mode, IntegrationService service, CancellationToken ct) => await Result(() => service.ECommerceContext(mode, ct)));
        app.MapGet("/api/integrations/b2b/{mode}", async (string mode, IntegrationService service, CancellationToken ct) => await Result(() => service.B2bDirectory(mode, ct)));
        // Preview and execute take the same LiperImportCommand body and call the same service
        // method. The boolean is false here and true on the execute route, so the two routes
        // differ only in that flag.
        app.MapPost("/api/integrations/liper/preview", async (LiperImportCommand input, IntegrationService service, CancellationToken ct) => await Result(() => service.Liper(input, false, ct)));
        app.MapPost("/api/integrations/liper/execute", async (LiperImportCommand input, IntegrationService service, CancellationToken ct) => await Result(() => service.Liper(input, true, ct)));
    }

    /// <summary>
    /// The delegate is invoked inside the try block, so exceptions thrown synchronously by the
    /// delegate and exceptions from the awaited task both reach the catch clauses. Any type not
    /// listed, such as HttpRequestException, TaskCanceledException or OverflowException, leaves
    /// this method unchanged. It is handled only if a calling wrapper catches it.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action, bool exactDecimals = false)
    {
        // ArgumentException also matches derived types such as ArgumentNullException, so those
        // become 400 responses carrying their own message. CardRuleException supplies its own
        // status code instead of a fixed one.
        try
        {
            // The delegate runs here, per request, not when the route is registered.
            var value = await action();
            // exactDecimals chooses the serializer. True writes the value with the
            // ErpDecimalJson.Api options; false uses Results.Ok with the default JSON options.
            // Both answer with status 200.
            return exactDecimals ? Results.Json(value, ErpDecimalJson.Api) : Results.Ok(value);
        }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Entegrasyon işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException) { return Results.Problem(statusCode: 503, detail: "Entegrasyon tamamlanamadı. Kayıt değişiklikleri geri alındı."); }
    }

    // Dalbera endpointleri

    private static void MapDalbera(WebApplication app)
    {
        // Every Dalbera route goes through DalberaResult, which calls Result with exactDecimals
        // set to true, so successful payloads always use ErpDecimalJson.Api.
        app.MapGet("/api/integrations/dalbera/context", async (IntegrationService s, CancellationToken ct) => await DalberaResult(() => s.DalberaContext(ct)));
        app.MapPost("/api/integrations/dalbera/parameters", async (DalberaParameterSave input, IntegrationService s, CancellationToken ct) => await DalberaResult(() => s.DalberaSaveParameters(input, ct)));
        app.MapPost("/api/integrations/dalbera/list", async (DalberaList input, IntegrationService s, CancellationToken ct) => await DalberaResult(() => s.DalberaListDocuments(input, ct)));
        // Only execute binds InvoiceEditorService and OrderEditorService, and it passes both to
        // DalberaTransfer. The parameter and list routes take neither.
        app.MapPost("/api/integrations/dalbera/execute", async (DalberaExecute input, IntegrationService s, InvoiceEditorService invoices, OrderEditorService orders, CancellationToken ct) => await DalberaResult(() => s.DalberaTransfer(input, invoices, orders, ct)));
    }

    /// <summary>Dalbera hatalarının (bağlantı, zaman aşımı, sayısal taşma) yanıt ayrıntısına sızmasını önler.</summary>
    private static async Task<IResult> DalberaResult(Func<Task<object>> action)
    {
        // Result handles argument, rule, access, company and SQL errors first. Only the three
        // types it leaves uncaught reach the clauses below. An OverflowException raised while
        // computing an amount becomes a 400 here instead of escaping the handler.
        try { return await Result(action, exactDecimals: true); }
        catch (HttpRequestException) { return Results.Problem(statusCode: 502, detail: "Dalbera servisine erişilemedi."); }
        catch (TaskCanceledException) { return Results.Problem(statusCode: 504, detail: "Dalbera işlemi zaman aşımına uğradı. Listeyi yenileyerek kayıt durumunu kontrol edin."); }
        catch (OverflowException) { return Results.Problem(statusCode: 400, detail: "Dalbera mali hesabı sayısal sınırı aşıyor."); }
    }

    // Elektra

    // Elektra endpointleri (/api/integrations/elektra/*).
    private static void MapElektra(WebApplication app)
    {
        // Elektra shares FourResult with MELRATOR and Visionplus. Its values are always written
        // with ErpDecimalJson.Api, and HTTP, timeout and XML errors get generic integration
        // messages that name no provider.
        app.MapGet("/api/integrations/elektra/context", async (IntegrationService s, CancellationToken ct) => await FourResult(() => s.ElektraContext(ct)));
        // search is read from the query string and may be absent. A missing value reaches
        // ElektraLookup as null.
        app.MapGet("/api/integrations/elektra/materials", async (string? search, IntegrationService s, CancellationToken ct) => await FourResult(() => s.ElektraLookup(search, ct)));
        // The excel route takes an OrderImportFile body and has no preview or execute flag.
        app.MapPost("/api/integrations/elektra/excel", async (OrderImportFile input, IntegrationService s, CancellationToken ct) => await FourResult(() => s.ElektraExcel(input, ct)));
        // Preview and execute bind the same invoice and order editor services and call ElektraRun.
        // The flag, false here and true on execute, is their only difference.
        app.MapPost("/api/integrations/elektra/preview", async (ElektraCommand input, IntegrationService s, InvoiceEditorService invoices, OrderEditorService orders, CancellationToken ct) => await FourResult(() => s.ElektraRun(input, false, invoices, orders, ct)));
        app.MapPost("/api/integrations/elektra/execute", async (ElektraCommand input, IntegrationService s, InvoiceEditorService invoices, OrderEditorService orders, CancellationToken ct) => await FourResult(() => s.ElektraRun(input, true, invoices, orders, ct)));
    }

    // Torlanor Syrato endpointleri (/api/integrations/torlanor-syrato/*).
    private static void MapTorlanor(WebApplication app)
    {
        // Torlanor goes through plain Result with exactDecimals. HTTP and timeout exceptions therefore
        // get no Torlanor-specific mapping.
        app.MapGet("/api/integrations/torlanor-syrato/context", async (IntegrationService s, CancellationToken ct) => await Result(() => s.TorlanorContext(ct), exactDecimals: true));
        // The TorlanorSyratoCommand body goes to TorlanorRun with false for preview, and the
        // execute route passes true. Only InvoiceEditorService is bound here, with no order
        // editor.
        app.MapPost("/api/integrations/torlanor-syrato/preview", async (TorlanorSyratoCommand input, IntegrationService s, InvoiceEditorService invoices, CancellationToken ct) => await Result(() => s.TorlanorRun(input, false, invoices, ct), exactDecimals: true));
        app.MapPost("/api/integrations/torlanor-syrato/execute", async (TorlanorSyratoCommand input, IntegrationService s, InvoiceEditorService invoices, CancellationToken ct) => await Result(() => s.TorlanorRun(input, true, invoices, ct), exactDecimals: true));
    }

    // Brasarel endpointleri (/api/integrations/brasarel/*).
    internal static void MapBrasarel(WebApplication app)
    {
        // WebPreferencesStore is bound on every Brasarel route and passed to both BrasarelContext
        // and BrasarelRun.
        app.MapGet("/api/integrations/brasarel/context", async (IntegrationService s, WebPreferencesStore p, CancellationToken ct) => await BrasarelResult(() => s.BrasarelContext(p, ct)));
        // Send and list run the same BrasarelRun call. Only the flag differs: true sends and false
        // lists.
        app.MapPost("/api/integrations/brasarel/send", async (BrasarelCommand input, IntegrationService s, WebPreferencesStore p, CancellationToken ct) => await BrasarelResult(() => s.BrasarelRun(input, true, p, ct)));
        app.MapPost("/api/integrations/brasarel/list", async (BrasarelCommand input, IntegrationService s, WebPreferencesStore p, CancellationToken ct) => await BrasarelResult(() => s.BrasarelRun(input, false, p, ct)));
    }

    /// <summary>Brasarel hatalarını durum koduna ve sabit bir mesaja çevirir; servis ayrıntısı yanıta sızmaz.</summary>
    private static async Task<IResult> BrasarelResult(Func<Task<object>> action)
    {
        // Brasarel repeats Result's catch list instead of wrapping it, because Result would answer
        // SQL and access errors with generic text before any Brasarel-specific catch could run.
        // Amounts always go through ErpDecimalJson.Api here.
        try
        {
            // On a SQL failure, the 503 text below tells the user to check the result if a send
            // had already started. An XmlException, meaning the service reply could not be read,
            // becomes a 502.
            var value = await action();
            return Results.Json(value, ErpDecimalJson.Api);
        }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Brasarel entegrasyonu için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException) { return Results.Problem(statusCode: 503, detail: "Brasarel verisine erişilemedi. Gönderim başlatıldıysa Kayıtları Getir ile sonucu kontrol edin."); }
        catch (HttpRequestException) { return Results.Problem(statusCode: 502, detail: "Brasarel servisine erişilemedi."); }
        catch (TaskCanceledException) { return Results.Problem(statusCode: 504, detail: "Brasarel servisi zaman aşımına uğradı."); }
        catch (System.Xml.XmlException) { return Results.Problem(statusCode: 502, detail: "Brasarel servis yanıtı okunamadı."); }
    }

    // Melrolia endpointleri (/api/integrations/melrolia/*).
    private static void MapMelrolia(WebApplication app)
    {
        // Melrolia routes run through MelroliaResult. Result's catches apply first, then
        // HttpRequestException becomes 502 and TaskCanceledException becomes 504.
        app.MapGet("/api/integrations/melrolia/context", async (IntegrationService s, CancellationToken ct) => await MelroliaResult(() => s.MelroliaContext(ct)));
        app.MapPost("/api/integrations/melrolia/parameters", async (MelroliaParameterSave input, IntegrationService s, CancellationToken ct) => await MelroliaResult(() => s.MelroliaSaveParameters(input, ct)));
        app.MapPost("/api/integrations/melrolia/list", async (MelroliaList input, IntegrationService s, CancellationToken ct) => await MelroliaResult(() => s.MelroliaListDocuments(input, ct)));
        // Melrolia execute binds only InvoiceEditorService for MelroliaTransfer. Dalbera's execute
        // also takes OrderEditorService.
        app.MapPost("/api/integrations/melrolia/execute", async (MelroliaExecute input, IntegrationService s, InvoiceEditorService invoices, CancellationToken ct) => await MelroliaResult(() => s.MelroliaTransfer(input, invoices, ct)));
    }

    /// <summary>Melrolia hatalarının (bağlantı, zaman aşımı, SQL/talep hatası) yanıt ayrıntısına sızmasını önler.</summary>
    private static async Task<IResult> MelroliaResult(Func<Task<object>> action)
    {
        // Only HTTP and cancellation errors are added here. Unlike Dalbera, an OverflowException
        // is not caught at this level.
        try { return await Result(action, exactDecimals: true); }
        catch (HttpRequestException) { return Results.Problem(statusCode: 502, detail: "Melrolia servisine erişilemedi."); }
        catch (TaskCanceledException) { return Results.Problem(statusCode: 504, detail: "Melrolia işlemi zaman aşımına uğradı. Tekrar denemeden önce listeyi yenileyin."); }
    }

    // TorvaFen endpointleri (/api/integrations/torvafen/*).
    private static void MapTorvafen(WebApplication app)
    {
        // Every TorvaFen route goes through TorvafenResult, so SQL, HTTP and timeout failures all
        // end as fixed messages.
        app.MapGet("/api/integrations/torvafen/context", async (IntegrationService s, CancellationToken ct) => await TorvafenResult(() => s.TorvafenContext(ct)));
        // The parameters route saves a TorvafenParameterSave body. Like list and execute, its
        // result is serialized with ErpDecimalJson.Api through Result.
        app.MapPost("/api/integrations/torvafen/parameters", async (TorvafenParameterSave input, IntegrationService s, CancellationToken ct) => await TorvafenResult(() => s.TorvafenSaveParameters(input, ct)));
        app.MapPost("/api/integrations/torvafen/list", async (TorvafenList input, IntegrationService s, CancellationToken ct) => await TorvafenResult(() => s.TorvafenListDocuments(input, ct)));
        // Only execute binds InvoiceEditorService, which TorvafenTransfer receives along with the
        // command.
        app.MapPost("/api/integrations/torvafen/execute", async (TorvafenExecute input, IntegrationService s, InvoiceEditorService invoices, CancellationToken ct) => await TorvafenResult(() => s.TorvafenTransfer(input, invoices, ct)));
    }

    /// <summary>TorvaFen hatalarının (bağlantı, zaman aşımı, SQL) yanıt ayrıntısına sızmasını önler.</summary>
    private static async Task<IResult> TorvafenResult(Func<Task<object>> action)
    {
        // Uses the same layering as MelroliaResult. There is no XmlException or OverflowException
        // clause, so those propagate out of the handler.
        try { return await Result(action, exactDecimals: true); }
        catch (HttpRequestException) { return Results.Problem(statusCode: 502, detail: "Torvafen servisine erişilemedi."); }
        catch (TaskCanceledException) { return Results.Problem(statusCode: 504, detail: "Torvafen işlemi zaman aşımına uğradı. Tekrar denemeden önce listeyi yenileyin."); }
    }

    // PDM endpointleri (/api/integrations/pdm/*).
    private static void MapPdm(WebApplication app)
    {
        // PDM routes call Result directly with exactDecimals. HTTP, timeout and XML errors are
        // therefore not turned into problem responses here.
        app.MapGet("/api/integrations/pdm/context", async (IntegrationService s, CancellationToken ct) => await Result(() => s.PdmContext(ct), exactDecimals: true));
        // search is optional. Without it, PdmLookup receives null.
        app.MapGet("/api/integrations/pdm/materials", async (string? search, IntegrationService s, CancellationToken ct) => await Result(() => s.PdmLookup(search, ct), exactDecimals: true));
        // Preview passes false and save passes true to PdmRun with the same PdmCommand body.
        // Neither route binds an editor service.
        app.MapPost("/api/integrations/pdm/preview", async (PdmCommand input, IntegrationService s, CancellationToken ct) => await Result(() => s.PdmRun(input, false, ct), exactDecimals: true));
        app.MapPost("/api/integrations/pdm/save", async (PdmCommand input, IntegrationService s, CancellationToken ct) => await Result(() => s.PdmRun(input, true, ct), exactDecimals: true));
    }

    // Pelbetra endpointleri (/api/integrations/pelbetra/*)
    private static void MapPelbetra(WebApplication app)
    {
        // PelbeTra uses plain Result with exactDecimals, with no wrapper of its own for HTTP or
        // timeout errors.
        app.MapGet("/api/integrations/pelbetra/context", async (IntegrationService s, CancellationToken ct) => await Result(() => s.PelbetraContext(ct), exactDecimals: true));
        app.MapPost("/api/integrations/pelbetra/parameters", async (PelbetraParameterSave input, IntegrationService s, CancellationToken ct) => await Result(() => s.PelbetraSaveParameters(input, ct), exactDecimals: true));
        app.MapPost("/api/integrations/pelbetra/list", async (PelbetraList input, IntegrationService s, CancellationToken ct) => await Result(() => s.PelbetraListDocuments(input, ct), exactDecimals: true));
        // PelbeTra execute binds InvoiceEditorService for PelbetraTransfer. The parameters and
        // list routes take only their own body type.
        app.MapPost("/api/integrations/pelbetra/execute", async (PelbetraExecute input, IntegrationService s, InvoiceEditorService invoices, CancellationToken ct) => await Result(() => s.PelbetraTransfer(input, invoices, ct), exactDecimals: true));
    }

    // MELRATOR endpointleri (/api/integrations/melrator/*).
    private static void MapMelrator(WebApplication app)
    {
        // MELRATOR send is MelratorRun with true. Preview runs the same command with false.
        app.MapGet("/api/integrations/melrator/context", async (IntegrationService s, CancellationToken ct) => await FourResult(() => s.MelratorContext(ct)));
        // MELRATOR binds no editor service. MelratorRun receives only the command, the flag and
        // the token.
        app.MapPost("/api/integrations/melrator/preview", async (MelratorCommand input, IntegrationService s, CancellationToken ct) => await FourResult(() => s.MelratorRun(input, false, ct)));
        app.MapPost("/api/integrations/melrator/send", async (MelratorCommand input, IntegrationService s, CancellationToken ct) => await FourResult(() => s.MelratorRun(input, true, ct)));
    }

    // MELRATOR, Elektra ve Visionplus hatalarını kullanıcıya güvenli bir mesajla döndürür.
    private static async Task<IResult> FourResult(Func<Task<object>> action)
    {
        // Shared by MELRATOR, Elektra and Visionplus. It repeats Result's catches rather than wrapping
        // it, so that SQL errors get this message, which also covers a send that may have started.
        try
        {
            // A successful value is always written with ErpDecimalJson.Api; this wrapper has no
            // flag like Result's. The 403 and 409 texts match Result, while SQL failures get a
            // message of their own.
            var value = await action();
            // Sağlayıcıdan gelen tutarlar yuvarlanmadan, tam doğrulukla aktarılır.
            return Results.Json(value, ErpDecimalJson.Api);
        }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Entegrasyon işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException) { return Results.Problem(statusCode: 503, detail: "Entegrasyon verisine erişilemedi. Gönderim başlatıldıysa sağlayıcıdaki sonucu kontrol edebilirsiniz."); }

        // Sağlayıcıya bağlanılamadığında
        catch (HttpRequestException) { return Results.Problem(statusCode: 502, detail: "Entegrasyon servisine erişilemedi."); }

        // Servis zamanında yanıt vermezse
        catch (TaskCanceledException) { return Results.Problem(statusCode: 504, detail: "Entegrasyon servisinden zamanında yanıt alınamadı."); }

        catch (System.Xml.XmlException) { return Results.Problem(statusCode: 502, detail: "Entegrasyon servis yanıtı okunamadı."); }
    }
    // Visionplus 
    private static void MapVisionPlus(WebApplication app)
    {
        // Visionplus routes share FourResult with Elektra and MELRATOR, so their error texts are
        // generic integration messages.
        app.MapGet("/api/integrations/visionplus/context", async (IntegrationService s, CancellationToken ct) => await FourResult(() => s.VisionPlusContext(ct)));
        // list takes a VisionPlusQuery body and binds no editor service.
        app.MapPost("/api/integrations/visionplus/list", async (VisionPlusQuery input, IntegrationService s, CancellationToken ct) => await FourResult(() => s.VisionPlusList(input, ct)));
        // execute passes InvoiceEditorService into VisionPlusTransfer, the only Visionplus route
        // that binds one.
        app.MapPost("/api/integrations/visionplus/execute", async (VisionPlusExecute input, IntegrationService s, InvoiceEditorService invoices, CancellationToken ct) => await FourResult(() => s.VisionPlusTransfer(input, invoices, ct)));
    }
}
