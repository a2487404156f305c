/*
 * Describes a file action on a lot, with optional name and Base64 content.
 */
using System;
using System.Text.Json.Serialization;

namespace BrivoVel.Application
{
    public sealed record LotFileSave(
        string Version,
        string Scope,
        string Action,
        string Name = "",
        string Base64 = null);
}
