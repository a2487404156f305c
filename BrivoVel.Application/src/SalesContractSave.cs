/*
 * Holds one sales contract save request, with keyed values, plan entries and other entries.
 */
using BrivoVel.Contracts;
namespace BrivoVel.Application;

public sealed record SalesContractSave(int Id, string Version, string Scope, Dictionary<string, string> Values,
    SalesContractPlanValue[] Plans, SalesContractOtherValue[] Others, string Origin = "list", int Parent = 0, string? Lease = null);
