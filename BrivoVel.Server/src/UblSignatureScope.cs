/*
 * Immutable record holding a user's id, names, an optional tax id and a label; two scopes are
 * equal only when every field matches.
 */
using System.Threading.RateLimiting;
using System.Reflection.Metadata;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Security.Cryptography.Xml;
using System.Reflection.PortableExecutable;
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.Extensions.Caching.Memory;

namespace BrivoVel.Server;

internal sealed record UblSignatureScope(int UserId, string UserName, string DisplayName, string? TaxId, string Label);
