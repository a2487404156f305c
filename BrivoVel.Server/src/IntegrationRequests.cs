/*
 * Immutable records that group the inputs of a request, several of them pairing a mode or date
 * range with an options object, plus one that wraps a BankContext with version strings.
 */
using BrivoVel.Application;
using System;
using System.Security.Claims;

namespace BrivoVel.Server {
    /// <summary>
    /// Records por contexto funcional de controladores
    /// </summary>
    internal sealed record DalberaAuthority(BankContext Context, string UserVersion, string CompanyVersion, bool AllowHidden)
    {
        /// <summary>
        /// These four properties read through to Context on every access, so they always reflect
        /// the wrapped BankContext.
        /// </summary>
        internal string Company => Context.Company;
        internal int CompanyId => Context.CompanyId;
        internal int UserId => Context.UserId;
        internal CustomerAccess Access => Context.Access;
    }

    /// <summary>
    /// Nothing here requires Start to come before End.
    /// </summary>
    internal sealed record DalberaList(int Mode, DateTime Start, DateTime End, DalberaOptions Options);

    internal sealed record TorvafenList(bool Collection, DateTime Start, DateTime End, TorvafenOptions Options);

    internal sealed record MelroliaList(int Mode, DateTime Day, bool Renew, MelroliaOptions Options);

    /// <summary>
    /// Record equality compares Files by reference, so two lists match only when they share the
    /// same array.
    /// </summary>
    internal sealed record PelbetraList(PelbetraFile[] Files, int Mode, PelbetraOptions Options);

    internal sealed record VisionPlusQuery(string Scope, int Mode, DateTime Start, DateTime End);

    internal sealed record BrasarelCommand(DateTime Start, DateTime End, string Category, string Scope);
}
