using ExcelDataReader;
using BrivoVel.Reporting;
using BrivoVel.Reporting.Flows;
using BrivoVel.Server;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BrivoVel.Application;
using StatsContracts = Contracts.Stats;
using StatsInfrastructure = BrivoVel.Server.Stats;

namespace BrivoVel.Server;

/// <summary>
/// As a positional record, two modes with equal fields compare equal.
/// </summary>
internal sealed record ReportRuntimeMode(int Module,int Type,string Title,string Program,string DataSet,string Member,string ReportClass);
