/*
 * Records for a retail incoming request: one carries the caller's company, user and permission
 * flags and builds a scope key from them; the other holds header, lines and payments and derives a
 * version by hashing all three through RetailIncomingStore.Hash.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using System.Security.Claims;
using System.Web;
using System.Xml.Schema;

namespace BrivoVel.Server
{
    internal sealed record RetailIncomingContext(
    string Company,
    int CompanyId,
    int UserId,
    string UserName,
    string Department,
    CustomerAccess Access,
    bool Admin,
    bool CanPayment,
    bool CanHidden)
    {
        /// <summary>
        /// User 7 in company 3 named North gives 7:3:North:retail-incoming.
        /// </summary>
        internal string Scope => $"{UserId}:{CompanyId}:{Company}:retail-incoming";
    }

    internal sealed record RetailIncomingGraph(
        System.Collections.Generic.Dictionary<string, object> Header,
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> Lines,
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> Payments)
    {
        /// <summary>
        /// Recomputed on each read, so it tracks later edits to the held dictionaries and lists.
        /// </summary>
        internal string Version => RetailIncomingStore.Hash(new
        {
            Header,
            Lines,
            Payments
        });
    }
}
