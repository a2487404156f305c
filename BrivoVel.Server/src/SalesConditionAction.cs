/*
 * Carries a sales condition id, version and action name.
 */
using System.Security.Claims;
using BrivoVel.Contracts;
namespace BrivoVel.Server;
internal sealed record SalesConditionAction(int Id, string Version, string Action);
