/*
 * Positional record grouping an id, version, scope, department and string-keyed values.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server
{
    /// <summary>
    /// Record equality compares Values by dictionary reference, not by its entries.
    /// </summary>
    sealed internal record BankSaveRequest(
        int Id,
        string Version,
        string Scope,
        string Department,
        Dictionary<string, string> Values
    );
}
