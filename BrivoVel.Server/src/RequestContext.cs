
namespace BrivoVel.Server
{
    /// <summary>
    /// Immutable snapshot of the signed-in customer identity and software permissions required for
    /// a request.
    /// </summary>
    /// <param name="Company">The customer's short code.</param>
    /// <param name="CompanyId">The customer's id.</param>
    /// <param name="UserId">The user's id.</param>
    /// <param name="UserName">The user's name.</param>
    /// <param name="Access">The customer's customization range.</param>
    /// <param name="Admin">True when the user holds the Admin software permission.</param>
    /// <param name="Purchasing">True when the user holds the Purchasing permission.</param>
    /// <param name="Prices">True when the user holds the Prices permission.</param>
    /// <param name="NumberLimit">The number of lines returned by a single lookup.</param>
    internal sealed record RequestContext(
        string Company,
        int CompanyId,
        int UserId,
        string UserName,
        CustomerAccess Access,
        bool Admin,
        bool Purchasing,
        bool Prices,
        int NumberLimit = 50)
    {
        /// <summary>The cache namespace for this user's request.</summary>
        internal string Scope(string program) => $"{CompanyId}:{Company}:{UserId}:request:{program}";
    }
}
