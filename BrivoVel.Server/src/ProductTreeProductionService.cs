/*
 * Serves the product-tree production list over HTTP through three endpoints that each run their
 * work via ProductionResults.Run. Every action goes through With, which runs it under program
 * "5-2-11" and a named operation using access.WithProgram.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server;

internal sealed class ProductTreeProductionService(ProductionDocumentService access)
{
    internal const string Program="5-2-11";
    /// <summary>
    /// Each store is built from the callback's three values in order, with true as its fourth
    /// constructor argument.
    /// </summary>
    Task<object> With(string operation,Func<ProductionDocumentStore,Task<object>> action,CancellationToken ct)=>access.WithProgram(Program,operation,(c,x,t)=>action(new(c,x,t,true)),ct);
    /// <summary>
    /// Reads the "Cikar" permission separately so the client learns whether entry/exit is allowed,
    /// alongside the scope, the listed productions and the presentation.
    /// </summary>
    internal Task<object> Definition(CancellationToken ct)=>With("Oku",async store=>new{store.TreeScope,Permissions=new{EntryExit=await access.Permission("Cikar",ct,Program)},Productions=await store.List(ct),Presentation=store.TreePresentation},ct);
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/production/tree-productions",(ProductTreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.Definition(ct)));
        // Version lookup and delete both run under "Cikar", the same operation Definition reports
        // as EntryExit.
        app.MapGet("/api/production/tree-productions/{id:int}/version",(int id,ProductTreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Cikar",async store=>await store.TreeVersion(id,ct),ct)));
        app.MapPost("/api/production/tree-productions/delete",(ProductionDocumentCommand input,ProductTreeProductionService s,CancellationToken ct)=>ProductionResults.Run(()=>s.With("Cikar",x=>x.Delete(input,ct),ct)));
    }
}
