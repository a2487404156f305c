/*
 * Lays out timeline bars from operation inputs: each item's start comes from its planned start or
 * a fallback, its end adds quantity-scaled preparation and processing minutes, and machines mode
 * keeps bars on one machine from overlapping.
 */
namespace BrivoVel.Application;

public sealed record StationTimelineItem(int Id, int OrderId, int MachineId, string Machine, string Operation, DateTime Start, DateTime End, decimal Preparation, decimal Processing)
{
    public decimal Duration => Preparation + Processing;
}

public static class StationTimelineRules
{
    public static StationTimelineItem[] Build(IEnumerable<StationTimelineInput> source, string mode, bool orderDetail, DateTime now)
    {
        if (mode is not "operations" and not "machines") throw new ArgumentException("Gantt görünümü geçersiz.");
        var r = source.ToArray();
        var rows = new List<StationTimelineItem>();
        var machine = new Dictionary<int, DateTime>();
        DateTime? order = null;
        // Order detail chains by Sequence; otherwise the key is Machine under Turkish culture in
        // machines mode, then the start fallback, then Id.
        foreach (var x in orderDetail ? r.OrderBy(x => x.Sequence).ThenBy(x => x.Id) : r.OrderBy(x => mode == "machines" ? x.Machine : "", StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), false)).ThenBy(x => x.PlannedStart ?? x.PlanningTime ?? now).ThenBy(x => x.Id))
        {
            var start = x.PlannedStart ?? (orderDetail ? order : x.PlanningTime) ?? now;
            // In machines mode, a bar planned for 9:30 is pushed to 10:00 if the previous bar on
            // that machine ended at 10:00.
            if (!orderDetail && mode == "machines" && machine.TryGetValue(x.MachineId, out var attempted) && attempted > start) start = attempted;
            var prep = x.Preparation * x.Quantity; var proc = x.Processing * x.Quantity;
            var end = start.AddMinutes((double)(prep + proc));
            rows.Add(new(x.Id, x.OrderId, x.MachineId, x.Machine, x.Operation, start, end, prep, proc));
            order = end; machine[x.MachineId] = end;
        }
        return rows.ToArray();
    }
}
