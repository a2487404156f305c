/*
 * Carries a report print filter and an action, defaulting to preview.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;
using System.Security.Claims;

    internal sealed record ReportOutputRequest(ReportPrintFilter Filter,string Action = "preview");
