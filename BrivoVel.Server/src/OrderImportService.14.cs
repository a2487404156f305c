using System.Text.Json;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderImportService
{
}
