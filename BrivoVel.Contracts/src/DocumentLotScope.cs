using System;
using System.Globalization;

namespace BrivoVel.Contracts;

/// <summary>
/// Lot scope of a stored document line: a line is unknown when it names no material, or when its
/// lot reference cannot be a lot id.
/// </summary>
public static class DocumentLotScope
{
    public static bool UnknownRow(object? materialId, object? lotId) => Id(materialId) <= 0 || Id(lotId) < 0;

    private static long Id(object? value) => value is null or DBNull ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
}
