/*
 * Groups order mode and customer access with company and user data held as string-keyed object
 * dictionaries.
 */
using System.Collections.Generic;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record OrderEditorContext(
    OrderMode Mode,
    CustomerAccess Access,
    Dictionary<string, object> Company,
    Dictionary<string, object> User);
