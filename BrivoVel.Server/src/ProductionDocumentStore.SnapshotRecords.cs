/*
 * Groups rows loaded as string-keyed dictionaries into nested records, with one record per
 * snapshot kind plus a typed planned invoice line. Three snapshot records derive Version by
 * passing the whole record to SectoralDefinitionStore.Version, and PanelMeasurementSnapshot embeds
 * a PanelSnapshot.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class ProductionDocumentStore
{
    private sealed record OperationalSnapshot(
        Dictionary<string, object> Record,
        Dictionary<string, object> Operation,
        Dictionary<string, object> Order,
        List<Dictionary<string, object>> Vouchers,
        List<Dictionary<string, object>> Lines,
        List<Dictionary<string, object>> Serials)
    {
        internal string Version => SectoralDefinitionStore.Version(this);
    };
    /// <summary>
    /// Internal rather than private, so code elsewhere in the assembly can reference it.
    /// </summary>
    internal sealed record PanelSnapshot(
        Dictionary<string, object> Order,
        Dictionary<string, object> Stage,
        Dictionary<string, object> Definition,
        Dictionary<string, object> Serial)
    {
        internal string Version => SectoralDefinitionStore.Version(this);
    };
    private sealed record PanelMeasurementSnapshot(
        PanelSnapshot Panel,
        Dictionary<string, object> Result,
        List<Dictionary<string, object>> Definitions,
        List<Dictionary<string, object>> Previous)
    {
        /// <summary>
        /// Hands over the entire record, so the embedded PanelSnapshot is part of the input.
        /// </summary>
        internal string Version => SectoralDefinitionStore.Version(this);
    };
    /// <summary>
    /// Unlike the snapshots, it exposes no Version.
    /// </summary>
    private sealed record PlannedLine(
        int Id,
        Dictionary<string, object> Values,
        Dictionary<string, object> Material,
        InvoiceUnit Unit,
        Dictionary<string, object> Warehouse,
        decimal Price);
}
