/*
 * Defines one asynchronous read that returns rows as string dictionaries, with the caller
 * supplying the current time.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace BrivoVel.Server
{
    internal interface IHksRemote { Task<List<Dictionary<string, string>>> Read(HksConnection connection, HksOperation operation, System.DateTimeOffset now, CancellationToken ct); }
}
