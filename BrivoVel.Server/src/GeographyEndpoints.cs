/*
 * Maps the geography list, save, delete and defaults routes for a given kind onto
 * GeographyService. Every call is wrapped by Result, which turns the service's exceptions into
 * HTTP answers.
 */
using Microsoft.AspNetCore.Builder;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class GeographyEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/geography/{kind}", async (string kind, GeographyService s,
            CancellationToken ct) => await Result(() => s.List(kind, ct)));

        app.MapPost("/api/geography/{kind}/save", async (string kind,
            GeographySave i, GeographyService s, CancellationToken ct) =>
            await Result(() => s.Write(kind, i.Version, i.Rows, null, false, ct)));

        // An Id that is null, zero or negative is rejected before the service is called. Because
        // the throw happens inside the lambda passed to Result, it becomes a 400 response rather
        // than an unhandled error.
        app.MapPost("/api/geography/{kind}/delete", async (string kind,
            GeographyCommand i, GeographyService s, CancellationToken ct) =>
            await Result(() => i.Id is > 0
                ? s.Write(kind, i.Version, null, i.Id, false, ct)
                : throw new ArgumentException("Silinecek kayıt seçin.")));

        // Neither rows nor an id is sent; the true flag tells Write to load the stored defaults
        // instead.
        app.MapPost("/api/geography/{kind}/defaults", async (string kind,
            GeographyCommand i, GeographyService s, CancellationToken ct) =>
            await Result(() => s.Write(kind, i.Version, null, null, true, ct)));
    }

    /// <summary>
    /// The catch order matters. ArgumentException and its subclasses give 400 with the message.
    /// Rule errors use their own status. Denied access gives 403, a missing company choice gives
    /// 409, and an SQL error gives 409 with its error number.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ArgumentException error)
        {
            return Results.BadRequest(new { error = error.Message });
        }
        catch (CardRuleException error)
        {
            return Results.Problem(title: error.Message, statusCode: error.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(
                title: "Adres kayıtları işlemi için yetkiniz bulunmuyor.",
                statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (Microsoft.Data.SqlClient.SqlException error)
        {
            return Results.Problem(
                title: $"Web App · Adres kayıtları işlemi geri alındı (SQL {error.Number}). " +
                "Listeyi yenileyin.", statusCode: 409);
        }
    }
}
