/*
 * Stores a random token in the ASP.NET Core session under a key built from kind, scope and id, and
 * later checks or removes it. Matches and Close succeed only after Create has stored a token for
 * that key in the same session.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

// Server-owned proof of "user pressed New": a 32-byte token per new owner id,
// held in the session.
internal sealed class ErpCreationSession(IHttpContextAccessor accessor, string kind, string scope)
{
    private ISession Session => accessor.HttpContext?.Session ?? throw new ErpAccessDeniedException();
    private string Key(int id) => $"ErpCreation:{kind}:{scope}:{id}";

    internal string Create(int id)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Session.SetString(Key(id), token);
        return token;
    }
    internal bool Matches(int id, string? token)
    {
        // Hex of 32 bytes is always 64 characters, so other lengths and non-positive ids are
        // rejected without reading the session.
        string? expected = id > 0 && token is { Length: 64 } ? Session.GetString(Key(id)) : null;
        return expected != null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(token!));
    }
    internal void Close(int id, string? token)
    {
        if (Matches(id, token)) Session.Remove(Key(id));
    }
}
