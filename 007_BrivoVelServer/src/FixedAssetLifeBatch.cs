// Path: src/Server/Features/DepreciationPostingBatches.cs
using System.IO;
using System.Text.Json;
using System.Security.Claims;
using System.Threading.Channels;
using Application.Quantum;
using Application.Factories;
using Application.Core.EventBus;
using Application.DataAccess.Extensions;
using Application.Logging;

namespace BrivoVel.Server;

/// <summary>
/// Equality compares Items by reference, and the array's elements stay writable.
/// </summary>
internal sealed record FixedAssetLifeBatch(string Scope, FixedAssetLifeRow[] Items);
