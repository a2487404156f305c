/*
 * Declares a positional record for one machine: its name, an array of printer names, a last-seen
 * time and two optional flags that default to false.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;


using ExcelDataReader;

using ImageMagick;

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Net.Http.Headers;

using Microsoft.SqlServer.TransactSql.ScriptDom;


namespace BrivoVel.Server;

/// <summary>
/// Generated record equality compares Printers by array reference, so two instances whose printer
/// lists match but sit in different arrays are not equal; nothing here forces SeenUtc to be UTC.
/// </summary>
internal sealed record RetailAgentMachine(string Name, string[] Printers, DateTime SeenUtc, bool RestaurantPrinting = false, bool NcrTransfer = false)





;
