/*
 * Names a table, field and target, with an always-true default predicate of 1=1.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record CooperativeTransferEdge(string Table, string Field, string Target, string Predicate = "1=1");
