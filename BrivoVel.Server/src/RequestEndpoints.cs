/*
 * Maps the `/api/requests` HTTP routes onto `RequestService` calls. Every route takes a `program`
 * query value and passes it first. The conversion routes also receive the order editor service,
 * the invoice editor service, or both. Every handler runs through `Result`, which turns a returned
 * object or a known exception into an HTTP response.
 */
using Microsoft.AspNetCore.Builder;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class RequestEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/requests/material-price",(string program,RequestMaterialPrice input,RequestService s,CancellationToken ct)=>Result(()=>s.MaterialPrice(program,input,ct)));
        app.MapPost("/api/requests/purchase-prices",(string program,RequestPriceQuery input,RequestService s,CancellationToken ct)=>Result(()=>s.PurchasePrices(program,input,ct)));
        app.MapGet("/api/requests/rate",(string program,int currency,RequestService s,CancellationToken ct)=>Result(()=>s.Rate(program,currency,ct)));
        app.MapPost("/api/requests/conversion/prepare",(string program,RequestConversionPrepare input,RequestService s,OrderEditorService orders,InvoiceEditorService invoices,CancellationToken ct)=>
            Result(()=>s.PrepareConversion(program,input,orders,invoices,ct)));
        app.MapPost("/api/requests/conversion/order",(string program,RequestOrderConversion input,RequestService s,OrderEditorService orders,CancellationToken ct)=>
            Result(()=>s.ConvertOrder(program,input,orders,ct)));
        app.MapPost("/api/requests/conversion/invoice",(string program,RequestInvoiceConversion input,RequestService s,InvoiceEditorService invoices,CancellationToken ct)=>
            Result(()=>s.ConvertInvoice(program,input,invoices,ct)));
        // With no `status`, the list defaults to "open"; `from` and `to` stay null when omitted.
        app.MapGet("/api/requests",(string program,string? status,DateTime? from,DateTime? to,RequestService s,CancellationToken ct)=>Result(()=>s.List(program,status??"open",from,to,ct)));
        // Only an explicit `copy=true` asks for a copy; both a missing and a false value pass
        // false.
        app.MapGet("/api/requests/{id:int}",(string program,int id,bool? copy,RequestService s,CancellationToken ct)=>Result(()=>s.Open(program,id,copy==true,ct)));
        // A missing `search` becomes an empty string and a missing `id` becomes 0 before the
        // lookup.
        app.MapGet("/api/requests/lookup/{kind}",(string program,string kind,string? search,int? id,RequestService s,CancellationToken ct)=>Result(()=>s.Lookup(program,kind,search??"",id??0,ct)));
        app.MapPost("/api/requests/save",(string program,RequestSave input,RequestService s,CancellationToken ct)=>Result(()=>s.Save(program,input,ct)));
        app.MapPost("/api/requests/definition",(string program,RequestDefinitionSave input,RequestService s,CancellationToken ct)=>Result(()=>s.Definition(program,input,ct)));
        app.MapPost("/api/requests/command",(string program,RequestCommand input,RequestService s,CancellationToken ct)=>Result(()=>s.Command(program,input,ct)));
        app.MapGet("/api/requests/{id:int}/offers",(string program,int id,RequestService s,CancellationToken ct)=>Result(()=>s.Offers(program,id,ct)));
        app.MapPost("/api/requests/offers",(string program,RequestOffersSave input,RequestService s,CancellationToken ct)=>Result(()=>s.SaveOffers(program,input,ct)));
        // File id 0 asks for the document list; the route below passes a concrete file id to the
        // same method.
        app.MapGet("/api/requests/{id:int}/documents",(string program,int id,RequestService s,CancellationToken ct)=>Result(()=>s.Documents(program,id,0,ct)));
        app.MapGet("/api/requests/{id:int}/documents/{file:int}",(string program,int id,int file,RequestService s,CancellationToken ct)=>Result(()=>s.Documents(program,id,file,ct)));
        app.MapPost("/api/requests/{id:int}/documents",(string program,int id,RequestDocumentSave input,RequestService s,CancellationToken ct)=>Result(()=>s.SaveDocument(program,id,input,ct)));
    }

    /// <summary>
    /// A returned `IResult` is passed through unchanged, which lets services return files or custom
    /// responses; any other value becomes 200 Ok. A `CardRuleException` keeps its own status.
    /// `ArgumentException`, including its subclasses, shows its message as 400, while format and
    /// overflow errors get a generic 400 text. SQL errors become 409 with the error number. All
    /// other exceptions propagate.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)
    {
        try{var value=await action();return value as Microsoft.AspNetCore.Http.IResult??Microsoft.AspNetCore.Http.Results.Ok(value);}
        catch(CardRuleException ex){return Microsoft.AspNetCore.Http.Results.Problem(detail:ex.Message,statusCode:ex.Status);}
        catch(ErpAccessDeniedException){return Microsoft.AspNetCore.Http.Results.Problem(detail:"Talep işlemi veya bağlı kayıt için yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Microsoft.AspNetCore.Http.Results.Problem(detail:"Önce şirket seçin.",statusCode:409);}
        catch(Exception ex) when(ex is ArgumentException or FormatException or OverflowException)
        {return Microsoft.AspNetCore.Http.Results.BadRequest(new{error=ex is ArgumentException?ex.Message:"Talep alanlarının sayısal değerlerini kontrol edin."});}
        catch(SqlException ex){return Microsoft.AspNetCore.Http.Results.Problem(detail:$"Web App · Talep işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı.",statusCode:409);}
    }
}
