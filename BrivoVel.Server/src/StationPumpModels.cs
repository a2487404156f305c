/*
 * Declares four internal sealed records that only hold values and have no behavior; being records,
 * instances with equal field values compare as equal.
 */
using System;

namespace BrivoVel.Server
{
    internal sealed record StationPumpSave(
        int Id,
        string Version,
        string Scope,
        string Tbc,
        string Cpu,
        string YakitTipi,
        int? MalzemeId,
        string Aciklama);

    internal sealed record StationPumpCommand(
        int Id,
        string Version,
        string Scope);

    internal sealed record StationPumpMovement(
        int PumpId,
        string PumpVersion,
        string Scope,
        DateTime Date,
        string Number,
        decimal Quantity,
        int Direction,
        string Description);

    /// <summary>
    /// Carries its own Id and Version together with PumpId and PumpVersion, so both pairs are given
    /// for each delete.
    /// </summary>
    internal sealed record StationPumpMovementDelete(
        int PumpId,
        string PumpVersion,
        int Id,
        string Version,
        string Scope);
}
