/*
 * Carries a card save: id, version, scope and field values keyed by name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using System.Text.Json;
namespace BrivoVel.Server;
sealed record BankCardSave(int Id,string Version,string Scope,Dictionary<string,string> Values);
