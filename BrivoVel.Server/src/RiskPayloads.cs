namespace BrivoVel.Server;

using System;
using System.Text.Json.Serialization;
using BrivoVel.Application;

// Request payload for saving a risk analysis. Token and Date must be present in the JSON body.
internal sealed record RiskAnalysisSave(
    [property: JsonRequired] string Token,
    [property: JsonRequired] DateTime Date,
    string Description,
    RiskNoteEdit[] Notes = null
);

// The working draft for the save pipeline: the analysis lines bound to their identity, the
// acting user, the resolved company, the issue date, the database scope and the request id.
// Internal to the server.
internal sealed record RiskAnalysisDraft(int Actor, string Company, int Id, string Version,
    RiskAnalysisLine[] Lines, DateTime Issued, int CompanyId, string DatabaseScope, Guid RequestId);
