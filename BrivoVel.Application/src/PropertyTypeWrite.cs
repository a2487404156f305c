/*
 * Records carrying a property type write, with field values as raw JSON elements, or a bare
 * command with identity, version and scope.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record PropertyTypeWrite(
    int Id, string Version, string Scope, Dictionary<string, JsonElement> Values,
    string? CreationToken = null, bool ForAttachment = false);

public sealed record PropertyTypeCommand(
    int Id, string Version, string Scope, string? CreationToken = null);
