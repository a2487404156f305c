/*
 * Checks a date against a department's date range when enabled; invalid new records get the
 * correction date and Corrected set.
 */
using System;

namespace BrivoVel.Application;

public sealed record DepartmentDateFeedback(bool Valid, DateTime Date, string Notice, bool Corrected = false);

public static class DepartmentDateRules
{
    public static DepartmentDateFeedback Check(DateTime date, DateTime? start, DateTime? end, bool enabled, bool newRecord, DateTime correction)
    {
        // An enabled check with either bound null is invalid; only the date part of date is
        // compared.
        bool valid = !enabled || start is not null && end is not null && date.Date >= start.Value && date.Date <= end.Value;
        return new(valid, !valid && newRecord ? correction : date, valid ? string.Empty : "Fiş tarihi bölümün geçerli tarihleri dışında.", !valid && newRecord);
    }
}
