/*
 * Builds the current actor's reminder list by merging task reminders that fall within a day window
 * with financial feed rows, each annotated with its stored preference state. Writes apply snooze,
 * hide, restore or complete operations, either to the task store or to web preferences. Before any
 * write, the caller's scope is checked against the current actor, and for financial keys the key
 * must still appear in a fresh 60-day load.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;

sealed class ReminderService(FormMenu menu, ErpDatabaseSettings settings, DashboardService dashboard, WebPreferencesStore preferences)
{
    internal async Task<object> Read(int days, CancellationToken ct)
    { var(actor,rows,revision,warning)=await Load(days,ct); return new{scope=actor.Scope,rows,revision,warningMessage=warning,now=TodoStore.Now}; }
    async Task<(TodoActor actor,List<Dictionary<string,object?>> rows,long revision,string? warning)> Load(int days,CancellationToken ct)
    {
        // Only four windows are accepted; 60 is the widest, and Write relies on it to recheck
        // keys.
        if(days is not (7 or 14 or 30 or 60)) throw new CardRuleException("Gün aralığı geçersiz.");
        var actor=await new TodoService(menu,settings).Actor(ct);
        // Dates are compared without time, and overdue items are kept; e.g. with today the 10th
        // and days 7, items due up to the 17th inclusive remain.
        var rows=(await new ReminderStore(settings).Read(actor,ct)).Where(r=>Convert.ToDateTime(r["due"]).Date<=TodoStore.Now.Date.AddDays(days)).ToList();
        string? warning=null;
        try
        {
            var financial=await dashboard.ReminderFeed(days,ct);var preferenceRead=await preferences.Read(ct);if(!preferenceRead.Available)warning="Finansal anımsatma tercihleri için Veritabanı güncelleme çalıştırınız.";
            foreach(var r in financial.rows)
            {
                // The key is derived from source, id and due date, so a changed due date yields a
                // new key without stored state.
                var key=ReminderRules.Key(Convert.ToString(r["source"])!,Convert.ToInt32(r["id"]),Convert.ToDateTime(r["due"]));
                var state=preferenceRead.Values.ReminderStates?.GetValueOrDefault(key);
                // Without a stored state, the row counts as open and "until" falls back to its due
                // date.
                r["key"]=key;r["closed"]=state?.Closed==true;r["until"]=state?.Until ?? Convert.ToDateTime(r["due"]);
                // The amount is sent as an invariant-culture string, so the decimal separator is
                // always a dot.
                r["amount"]=Convert.ToDecimal(r["amount"]).ToString(System.Globalization.CultureInfo.InvariantCulture);
                rows.Add(r);
            }
            return (actor,rows,preferenceRead.Revision,warning);
        }
        catch(ErpAccessDeniedException){warning="Finansal / sipariş / önemli gün listesi için Hatırlatıcı KPI yetkisi gerekli.";}
        // Reached after an access-denied exception: task rows are still returned, with revision 0
        // and the permission warning.
        return (actor,rows,0,warning);
    }
    internal async Task<object> Write(ReminderCommand input,CancellationToken ct)
    {
        var actor=await new TodoService(menu,settings).Actor(ct);
        if(input.Scope!=actor.Scope)throw new CardRuleException("Kullanıcı veya şirket değişti. Listeyi yeniden açın.",409);
        var until=ReminderRules.Until(input.Operation,input.Until,input.Minutes,TodoStore.Now);
        if(input.Key?.StartsWith("TodoList:",StringComparison.Ordinal)==true&&int.TryParse(input.Key[9..],out var id)&&id>0)
        {
            if(input.Operation=="restore")throw new CardRuleException("Görevin anımsatma zamanını görev formundan değiştirin.");
            await new ReminderStore(settings).Write(actor,input,id,until,ct);
        }
        else
        {
            if(input.Operation=="complete")throw new CardRuleException("Finansal kayıt anımsatıcıdan tamamlanamaz. Kaydı açın.");
            // The recheck uses the widest window, so a key visible under any allowed range still
            // passes.
            var current=await Load(60,ct);
            if(!current.rows.Any(r=>object.Equals(r["key"],input.Key)))throw new CardRuleException("Kayıt artık listede yok veya erişiminiz bulunmuyor. Yenileyin.",409);
            // The hide flag is stored together with the computed until time, and the client's
            // revision and scope are passed along.
            await preferences.SaveReminder(input.Key!,new(until,input.Operation=="hide"),input.Revision,input.Scope,ct);
        }
        return new{scope=actor.Scope};
    }
}
