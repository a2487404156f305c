/*
 * Scheduling rules for a Gantt plan: operation durations, snapping times to quarter hours, status
 * and date filters, machine overlap detection, and rescheduling. Move applies one edited operation
 * and can push later operations of the same order behind it, while Automatic lays out selected
 * orders from the next quarter hour. Both copy the input into a dictionary keyed by Id and return
 * a new array of all tasks. Optional collision avoidance goes through Available, which only ever
 * shifts a task later.
 */
namespace BrivoVel.Application;

public static class GanttPlanningRules
{
    /// <summary>
    /// Uses main quantity, then quantity, then 1; a non-positive quantity counts as 1. For example,
    /// preparation 5, processing 10 and quantity 4 give 60, and a zero or negative product falls
    /// back to 30.
    /// </summary>
    public static decimal Duration(decimal? main, decimal? quantity, decimal preparation, decimal processing)
    {
        var q = main ?? quantity ?? 1m;
        if (q <= 0) q = 1;
        var d = (preparation + processing) * q;
        return d <= 0 ? 30m : d;
    }

    /// <summary>
    /// Seconds and smaller units are dropped, then minutes move to a multiple of 15. Plain rounding
    /// sends 10:07 to 10:00 and 10:08 to 10:15, while ceiling sends 10:07 to 10:15 and leaves 10:00
    /// as it is.
    /// </summary>
    public static DateTime Snap(DateTime date, bool ceiling = false)
    {
        int m = date.Minute % 15;
        var rounded = new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0);
        return rounded.AddMinutes(ceiling ? (m == 0 ? 0 : 15 - m) : (m >= 8 ? 15 - m : -m));
    }

    public static bool Matches(int status, int selection, bool completed)
    {
        // Statuses 2 and 4 pass only when completed items are requested; selection 5 then matches
        // every status.
        if (!completed && (status is 2 or 4)) return false;
        return selection switch
        {
            0 => status is 0 or 1 or 3,
            1 => status == 0,
            2 => status == 1,
            3 => status == 3,
            4 => status == 2,
            5 => true,
            _ => throw new ArgumentException("Durum seçimi geçersiz.")
        };
    }

    public static bool InRange(DateTime? value, DateTime? from, DateTime? to)
    {
        // A reversed range is swapped, so from 5 May to 1 May acts as 1 to 5 May.
        if (from > to && from.HasValue && to.HasValue) (from, to) = (to, from);
        if (!from.HasValue && !to.HasValue) return true;
        // Only calendar dates are compared, and both bounds are inclusive.
        return value.HasValue && (!from.HasValue || value.Value.Date >= from.Value.Date) && (!to.HasValue || value.Value.Date <= to.Value.Date);
    }

    public static HashSet<int> Conflicts(IEnumerable<GanttTask> tasks)
    {
        var result = new HashSet<int>();
        // Only open tasks with status 0, 1 or 3 and a positive machine count, and each machine is
        // checked on its own.
        foreach (var g in tasks.Where(t => t.Completed == false && (t.Status is 0 or 1 or 3) && t.MachineId > 0).GroupBy(t => t.MachineId))
        {
            var a = g.OrderBy(t => t.Start).ToArray();
            for (int i = 0; i < a.Length; i++)
                for (int j = i + 1; j < a.Length && a[j].Start < a[i].End; j++)
                {
                    result.Add(a[i].Id);
                    result.Add(a[j].Id);
                }
        }

        return result;
    }

    /// <summary>
    /// Walks the blocking tasks in start order and moves the task to the end of each one it
    /// overlaps. With station set, tasks on the same station also block.
    /// </summary>
    private static GanttTask Available(GanttTask task, IEnumerable<GanttTask> all, bool station = false)
    {
        foreach (var o in all.Where(t => t.Id != task.Id && t.Completed == false && (t.Status is 0 or 1 or 3) && ((task.MachineId > 0 && t.MachineId == task.MachineId) || (station && task.StationId > 0 && t.StationId == task.StationId))).OrderBy(t => t.Start))
            if (task.Start < o.End && o.Start < task.End)
                task = task with { Start = o.End, Planned = true };
        return task;
    }

    public static GanttTask[] Move(IEnumerable<GanttTask> source, GanttChange change, bool dependencies, bool avoid)
    {
        var map = source.ToDictionary(t => t.Id);
        if (!map.TryGetValue(change.Id, out var task)) throw new ArgumentException("Operasyon bulunamadı.");
        if (task.Completed) throw new ArgumentException("Tamamlanmış operasyon planlanamaz.");
        // Also rejects negative station or machine ids.
        if (change.Start.Year < 1753 || change.Start.Year > 9998 || change.StationId < 0 || change.MachineId < 0) throw new ArgumentException("Plan alanlarını kontrol edin.");
        task = task with { Start = change.Start, StationId = change.StationId, MachineId = change.MachineId, Planned = true };
        if (avoid)
            task = Available(task, map.Values);
        // Stored before the dependency pass, so Available sees the moved task when placing the
        // operations after it.
        map[task.Id] = task;
        if (dependencies)
        {
            DateTime end = task.End;
            // Later operations of the same order, by sequence and then Id, each start no earlier
            // than the end of the one before.
            foreach (var next in map.Values.Where(t => t.OrderId == task.OrderId && t.Completed == false && (t.Sequence > task.Sequence || (t.Sequence == task.Sequence && t.Id > task.Id))).OrderBy(t => t.Sequence).ThenBy(t => t.Id).ToArray())
            {
                var n = next.Start >= end ? next : next with { Start = end, Planned = true };
                if (avoid)
                    n = Available(n, map.Values);
                map[next.Id] = n;
                end = n.End;
            }
        }

        return map.Values.ToArray();
    }

    public static GanttTask[] Automatic(IEnumerable<GanttTask> source, ISet<int> selected, DateTime now)
    {
        var map = source.ToDictionary(t => t.Id);
        var start = Snap(now, true);
        // Unselected tasks, completed or not, block every placed operation.
        var occupied = map.Values.Where(t => !selected.Contains(t.Id)).ToList();
        // Orders go by earliest due date, with orders lacking one last, then by order number in
        // case-sensitive Turkish comparison, then by order id.
        foreach (var group in map.Values.Where(t => selected.Contains(t.Id) && t.Completed == false).GroupBy(t => t.OrderId).OrderBy(g => g.Min(t => t.Due ?? DateTime.MaxValue)).ThenBy(g => g.First().OrderNo, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), false)).ThenBy(g => g.Key))
        {
            // Each order's chain begins at the snapped time, and each operation follows the end of
            // the one before.
            DateTime p = start;
            foreach (var task in group.OrderBy(t => t.Sequence).ThenBy(t => t.Id))
            {
                var planned = Available(task with { Start = p, Planned = true }, occupied, true);
                map[planned.Id] = planned;
                // Added to the blocking list so later orders queue behind it.
                occupied.Add(planned);
                p = planned.End;
            }
        }

        return map.Values.ToArray();
    }
}
