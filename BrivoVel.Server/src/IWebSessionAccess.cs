/*
 * Declares four asynchronous session hooks, each given the HTTP context, a user id and an optional
 * company id.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
namespace BrivoVel.Server
{
    internal interface IWebSessionAccess
    {
        /// <summary>
        /// Constant on the interface itself, reachable as IWebSessionAccess.HttpName without an
        /// instance.
        /// </summary>
        internal const string HttpName = "session-access";
        /// <summary>
        /// company is nullable in every member, so implementations must accept calls with no
        /// company.
        /// </summary>
        Task Admission(HttpContext context, int user, int? company, CancellationToken ct);
        Task SignedIn(HttpContext context, ClaimsIdentity identity, int user, int? company, Guid session, CancellationToken ct);
        /// <summary>
        /// Only Check returns a value.
        /// </summary>
        Task<bool> Check(HttpContext context, int user, int? company, CancellationToken ct);
        Task Observe(HttpContext context, Guid session, int user, int? company, CancellationToken ct);
    }
}
