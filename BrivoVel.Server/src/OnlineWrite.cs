/*
 * Holds one write's data: an Id and two strings, plus optional raw JSON values, questions,
 * targets, categories and an empty-confirmation flag.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server.Online;

namespace BrivoVel.Server;

internal sealed record OnlineWrite(
    int Id, string Scope, string Version,
    Dictionary<string,JsonElement>? Values=null, OnlineAnketSoruDto[]? Questions=null,
    OnlineTarget[]? Targets=null, string[]? Categories=null, bool ConfirmEmpty=false);
