/*
 * Request records for purchase adjustments, each carrying a version string for concurrency checks.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record PurchaseAdjustmentCommand(string Scope, string Version, string Action, int Id=0, bool Confirmed=false);
internal sealed record PurchaseAdjustmentSource(int Id, decimal Amount, string Version);
