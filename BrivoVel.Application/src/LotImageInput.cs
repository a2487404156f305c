/*
 * Describes an image action for a lot card; Base64 content defaults to null.
 */
using System;
using System.Text.Json.Serialization;

namespace BrivoVel.Application
{
    public sealed record LotImageInput(
        string Action,
        string Name = "",
        string Base64 = null);
}
