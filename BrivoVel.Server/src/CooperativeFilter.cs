/*
 * Immutable query criteria record whose every field has a default, so callers may set any subset.
 */
using System;

namespace BrivoVel.Server;

internal sealed record CooperativeFilter(
    DateTime? To = null, int SicilId = 0, string Group = "",
    int Status = default,
    DateTime? From = null, string Search = "", string[]? Groups = null, string SicilCode = "");
