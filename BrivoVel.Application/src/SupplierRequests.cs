
/*
 * Immutable records for supplier data: evaluation lines grouped under a customer and scope, plus
 * meeting, command, action and file saves keyed by id or parent, version and scope.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Application
{
    /// <summary>
    /// Ratings entries may be null, and record equality compares this array by reference, not by
    /// contents.
    /// </summary>
    public sealed record SupplierEvaluationLine(String Table, Int32 Id, String Version, Int32?[] Ratings, String Note) { }

    public sealed record SupplierEvaluationSave(Int32 CustomerId, String Scope, SupplierEvaluationLine[] Lines) { }

    public sealed record SupplierMeetingSave(Int32 Id, String Version, string Scope, Dictionary<String, String> Values) { }

    /// <summary>
    /// Text is null when the caller omits it.
    /// </summary>
    public sealed record SupplierCommand(Int32 Id, String Version, string Scope, String Text = null) { }

    /// <summary>
    /// Status is null when omitted.
    /// </summary>
    public sealed record SupplierActionSave(Int32 Parent, String Version, string Scope, DateTime Date, String Type, String Description, Int32 Rating, string Status = null) { }

    public sealed record SupplierFileSave(Int32 Parent, String Version, string Scope, String Name, string Type, String Description, String Content) { }
}
