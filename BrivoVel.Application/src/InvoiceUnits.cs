/*
 * Reads the unit choices for a material row and picks the one an invoice line asks for. Read
 * returns up to four units. Resolve either takes a built-in default or filters Read's output to
 * exactly one match, and rejects a stale factor.
 */
using System.Globalization;

namespace BrivoVel.Application;
public static class InvoiceUnits
{
    public static InvoiceUnit[] Read(IReadOnlyDictionary<string, object?> material)
    {
        var list = new List<InvoiceUnit>();
        for (var sequence = 1; sequence <= 4; sequence++)
        {
            var name = Convert.ToString(material.GetValueOrDefault("Brm" + sequence), CultureInfo.InvariantCulture);
            var raw = material.GetValueOrDefault("Brm" + sequence + "Carpan");
            // Sequence 1 is fixed at factor 1. For the others, a null or DBNull factor becomes 0
            // and is then skipped.
            var factor = sequence == 1 ? 1m : raw is null || raw is DBNull ? 0m : Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
            // For example, Brm2 "KOLI" with Brm2Carpan 12 adds (2, "KOLI", 12). Sequence 1 is
            // always added, even with a blank name.
            if (sequence == 1 || (!string.IsNullOrWhiteSpace(name) && factor > 0m)) list.Add(new(sequence, string.IsNullOrWhiteSpace(name) ? "" : name!, factor));
        }
        return list.ToArray();
    }
    public static InvoiceUnit Resolve(IReadOnlyDictionary<string, object?> material, InvoiceLineInput line)
    {
        var requested = string.IsNullOrWhiteSpace(line.Unit) ? string.Empty : line.Unit;
        // UnitSequence 0 matches any sequence. An empty unit with sequence 0 or 1 skips reading
        // the material.
        var candidates = requested.Length == 0 && line.UnitSequence is 0 or 1
            ? new[] { new InvoiceUnit(1, string.Empty, 1m) }
            : Read(material).Where(u => u.Name == requested && (line.UnitSequence == 0 || u.Sequence == line.UnitSequence)).ToArray();
        if (candidates.Length != 1) throw new ArgumentException("Malzemenin tanımlı ve geçerli bir birimini seçin.");
        var unit = candidates[0];
        // A null UnitFactor skips the check; any other value must equal the resolved factor
        // exactly.
        if (line.UnitFactor is not null && line.UnitFactor != unit.Factor) throw new ArgumentException("Malzemenin birim çarpanı değişti. Malzemeyi yeniden seçin.");
        return unit;
    }
}
