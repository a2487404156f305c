/*
 * Carries the body of a report output request, defaulting to one PDF copy.
 */
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed record LoadingReportRequest(string Scope, int LayoutId, string Version, string Format = "pdf", int Copies = 1);
