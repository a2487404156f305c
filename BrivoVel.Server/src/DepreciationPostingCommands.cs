// Path: src/Server/Features/DepreciationPostingCommands.cs
using System;
using System.IO;
using System.Text.Json;
using System.Security.Claims;
using System.Threading.Channels;

namespace BrivoVel.Server;

/// <summary>
/// Immutable positional records that carry ids, scope and version strings; being records, they
/// compare by value, field by field.
/// </summary>
internal sealed record FixedAssetPostingCommand(int Id, string Program, string Scope, string Version);

internal sealed record FixedAssetSharedPostingInput(string Scope, string Version);

/// <summary>
/// Record equality compares Targets by array reference, so two commands holding separate arrays
/// with identical elements are unequal.
/// </summary>
internal sealed record FixedAssetFeatureCommand(int Id, string Scope, string Version, int FeatureId, int[] Targets, bool Replace);
