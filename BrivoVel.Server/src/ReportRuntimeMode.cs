/*
 * Holds one report mode: module and type numbers, title, program, data set, member and report
 * class.
 */
using ExcelDataReader;
using BrivoVel.Server;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record ReportRuntimeMode(int Module,int Type,string Title,string Program,string DataSet,string Member,string ReportClass);
