// Path: src/Server/Features/DepreciationPostingBatches.cs
using System.IO;
using System.Text.Json;
using System.Security.Claims;
using System.Threading.Channels;

namespace BrivoVel.Server;

/// <summary>
/// Pairs a scope string with an array of FixedAssetLifeRow items; equality compares Items by array
/// reference.
/// </summary>
internal sealed record FixedAssetLifeBatch(string Scope, FixedAssetLifeRow[] Items);
