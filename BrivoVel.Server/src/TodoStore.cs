using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed class TodoStore(ErpDatabaseSettings settings)
{
    /// <summary>
    /// Every stored timestamp uses this Istanbul wall-clock time, not UTC, so it matches the rest
    /// of the data. If the host has no time zone with that id, the conversion throws.
    /// </summary>
    internal static DateTime Now => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Istanbul");
    /// <summary>
    /// Concurrency token: a SHA-256 hex digest of the JSON form of a full header row. Read sends it
    /// to the client, and Write recomputes it from the locked row, so any change to any column in
    /// between makes them differ.
    /// </summary>
    internal static string Version(Dictionary<string, object?> row) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row)));
    private static int? Id(Dictionary<string, object?> r, string key) => r[key] == null ? null : Convert.ToInt32(r[key]);
    /// <summary>
    /// A record counts as closed when either flag holds a boxed true; null or false in both means
    /// open.
    /// </summary>
    private static bool Closed(Dictionary<string, object?> r) => r["Tamamlandi"] is true || r["Kapandi"] is true;
    private SqlCommand Command(SqlConnection c, SqlTransaction? t, string sql, params (string Name, object? Value)[] args)
    {
        var command = new SqlCommand(sql, c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        // Null arguments become DBNull.Value because a parameter whose Value is null is treated as
        // not supplied, and the command would then fail.
        foreach (var arg in args) command.Parameters.AddWithValue(arg.Name, arg.Value ?? DBNull.Value);
        return command;
    }
    private Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);
    private async Task<int> Execute(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) { await using var q = Command(c, t, sql, args); return await q.ExecuteNonQueryAsync(ct); }
    private async Task<Dictionary<string, object?>> Header(SqlConnection c, SqlTransaction? t, TodoActor actor, int id, CancellationToken ct)
    {
        // The lock hints are added only inside a transaction, so Write keeps the row locked until
        // commit while Read takes no locks. A missing row gives 404; a row that exists but fails
        // CanAccess gives ErpAccessDeniedException instead.
        var row = (await Rows(c, t, "SELECT * FROM dbo.TodoList " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Görev bulunamadı veya erişiminiz yok.", 404);
        if (!TodoRules.CanAccess(actor.Admin, actor.Id, actor.Department, Id(row, "KullaniciId"), Id(row, "DepartmanId"))) throw new ErpAccessDeniedException();
        return row;
    }

    internal async Task<object> Read(TodoActor actor, int id, CancellationToken ct)
    {
        // An id of 0 asks for a blank new-task form; only negative ids are rejected.
        if (id < 0) throw new CardRuleException("Görev numarası geçersiz.", 400);
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        Dictionary<string, object?>? header = null;
        var actions = new List<Dictionary<string, object?>>();
        if (id > 0)
        {
            header = await Header(c, null, actor, id, ct);
            actions = await Rows(c, null, "SELECT Id id,Kullanici username,Tarih date,Aksiyon text FROM dbo.TodolistAksiyonlari WHERE TodolistId=@id ORDER BY Tarih,Id", ct, ("@id", id));
            // An action counts as the caller's own if its username is their plain name or the name
            // with the " · Web App" suffix that Write stores.
            foreach (var a in actions) a["own"] = string.Equals(Convert.ToString(a["username"]), actor.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(Convert.ToString(a["username"]), actor.Name + " · Web App", StringComparison.OrdinalIgnoreCase);
        }
        // A new form defaults the assignee to the caller and leaves the department empty.
        var userId = header == null ? actor.Id : Id(header, "KullaniciId"); var departmentId = header == null ? (int?)null : Id(header, "DepartmanId");
        // When the id is null, the parameter is sent as DBNull and "ID=NULL" matches no row, so
        // the user or department name comes back null.
        var users = await Rows(c, null, "SELECT ID id,KullaniciAdi code,AdiSoyadi name FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", userId));
        var dept = await Rows(c, null, "SELECT ID id,Kodu code,Adi name FROM dbo.PersonelDepertman WHERE ID=@id", ct, ("@id", departmentId));
        // For a new form, version is null, closed and canDelete are false, and reminder defaults
        // to tomorrow at the current Istanbul time. For an existing task whose reminder is null,
        // it gets the same default.
        return new { scope = actor.Scope, id, version = header == null ? null : Version(header), title = header?["Konu"], detail = header?["Detay"], reminder = header?["AnimsaticiZamani"] ?? Now.AddDays(1), userId, departmentId, user = users.FirstOrDefault()?["name"], department = dept.FirstOrDefault()?["name"], closed = header != null && Closed(header), canDelete = header != null && TodoRules.CanDelete(actor.Admin, actor.Id, userId, actor.Name, Convert.ToString(header["EkleyenKullanici"])), actions };
    }

    internal async Task<object> Lookup(TodoActor actor, string kind, string? search, CancellationToken ct)
    {
        if (search?.Length > 100) throw new CardRuleException("Arama en fazla 100 karakter olabilir.", 400);
        var sql = kind switch { "users" => "SELECT ID id,KullaniciAdi code,AdiSoyadi name FROM dbo.Kullanicilar", "departments" => "SELECT ID id,Kodu code,Adi name FROM dbo.PersonelDepertman", _ => throw new CardRuleException("Seçim listesi bulunamadı.", 404) };
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        // An empty search binds '' so every row passes. Without a search only 101 rows are
        // fetched, one more than the page size, which shows whether more exist. With a search the
        // TOP is int.MaxValue, so every match returns.
        var rows = await Rows(c, null, "SELECT TOP (@top) * FROM (" + sql + ") list WHERE @search='' OR CHARINDEX(@search,ISNULL(code,'')+' '+ISNULL(name,''))>0 ORDER BY name,id", ct, ("@search", search ?? ""), ("@top", string.IsNullOrWhiteSpace(search) ? 101 : int.MaxValue));
        // Example: 250 users and no search return 101 rows, so 100 items are sent with limited set
        // to true. Any non-blank search is never limited.
        var limited = string.IsNullOrWhiteSpace(search) && rows.Count > 100;
        var items = limited ? rows.Take(100).ToArray() : rows.ToArray();
        return new { scope = actor.Scope, count = items.Length, limited, items };
    }

    internal async Task<object> Write(TodoActor actor, string operation, TodoCommand input, CancellationToken ct)
    {
        if (input.Scope != actor.Scope) throw new CardRuleException("Kullanıcı veya şirket değişti. Formu yeniden açın.", 409);
        // Only "save" may use id 0, which creates a record. This check runs before the
        // operation-name check, so an unknown operation with id 0 gets 400, not 404.
        if (input.Id < 0 || operation != "save" && input.Id == 0) throw new CardRuleException("Geçerli bir görev seçin.", 400);
        if (operation is not ("save" or "action" or "complete" or "delete")) throw new CardRuleException("Görev işlemi bulunamadı.", 404);
        if (operation == "save") TodoRules.Validate(input.Title, input.Reminder, input.UserId, input.DepartmentId);
        await using var c = new SqlConnection(settings.SystemConnectionString); await c.OpenAsync(ct);
        // Every later statement, including the audit insert, runs in this transaction. Any throw
        // before CommitAsync disposes it uncommitted and rolls everything back.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        int id = input.Id;
        Dictionary<string, object?>? current = null;
        // A new record has no current row, so no version is compared. For an existing one, the
        // locked row must hash to the version the client read.
        if (id > 0) { current = await Header(c, t, actor, id, ct); if (input.Version != Version(current)) throw new CardRuleException("Görev başka bir kullanıcı tarafından değiştirildi. Formu yeniden açın.", 409); }
        var now = Now; var name = actor.Name + " · Web App";
        if (operation == "save")
        {
            // The user and department ids are checked only when positive and different from the
            // stored value. Null, zero or unchanged values skip the lookup. The table names come
            // only from these fixed tuple literals.
            foreach (var poco in new[] { ("Kullanicilar", "KullaniciId", input.UserId, current == null ? null : Id(current, "KullaniciId")), ("PersonelDepertman", "DepartmanId", input.DepartmentId, current == null ? null : Id(current, "DepartmanId")) })
                if (poco.Item3 > 0 && poco.Item3 != poco.Item4 && (await Rows(c, t, "SELECT ID FROM dbo." + poco.Item1 + " WHERE ID=@id", ct, ("@id", poco.Item3))).Count != 1) throw new CardRuleException(poco.Item2 == "KullaniciId" ? "Seçilen kullanıcı bulunamadı." : "Seçilen departman bulunamadı.", 400);
            // OUTPUT returns the new identity, which replaces id so the reminder, action, audit
            // and response all use it. New records start with both flags at 0 and a creation
            // action.
            if (id == 0) { var inserted = await Rows(c, t, "INSERT dbo.TodoList(Konu,Detay,KullaniciId,DepartmanId,AnimsaticiZamani,Tarih,EklemeZamani,EkleyenKullanici,Tamamlandi,Kapandi) OUTPUT INSERTED.Id id VALUES(@title,@detail,@user,@department,@reminder,@now,@now,@actor,0,0)", ct, ("@title", input.Title ?? ""), ("@detail", input.Detail ?? ""), ("@user", input.UserId), ("@department", input.DepartmentId), ("@reminder", input.Reminder), ("@now", now), ("@actor", name)); id = Convert.ToInt32(inserted[0]["id"]); await Action(c, t, id, name, input.Title + " Konulu Todo list Ekledi.", now, ct); }
            else await Execute(c, t, "UPDATE dbo.TodoList SET Konu=@title,Detay=@detail,KullaniciId=@user,DepartmanId=@department,AnimsaticiZamani=@reminder,DuzeltenKullanici=@actor,DuzeltmeZamani=@now WHERE Id=@id", ct, ("@id", id), ("@title", input.Title ?? ""), ("@detail", input.Detail ?? ""), ("@user", input.UserId), ("@department", input.DepartmentId), ("@reminder", input.Reminder), ("@now", now), ("@actor", name));
            // Runs after both insert and update, so the reminder row follows the current title,
            // detail, assignee and time.
            await Reminder(c,t,id,input,actor.Company,now,ct);
        }
        else if (operation=="action") await Action(c,t,id,name,input.Action??"",now,ct);
        else if (operation=="complete") { if (Closed(current!)) throw new CardRuleException("Bu görev zaten tamamlanmış veya kapanmış.",409); await Execute(c,t,"UPDATE dbo.TodoList SET Tamamlandi=1,Kapandi=1,TamamlanmaZamani=@now,DuzeltenKullanici=@actor,DuzeltmeZamani=@now WHERE Id=@id; UPDATE dbo.Animsaticilar SET Tamamlandi=1,Kapatildi=1,GuncellemeZamani=@now WHERE Modul=N'TodoList' AND ReferansId=@id",ct,("@id",id),("@actor",name),("@now",now)); await Action(c,t,id,name,"Todolist'i Tamamladı. Kapattı.",now,ct); }
        else { if (!TodoRules.CanDelete(actor.Admin,actor.Id,Id(current!,"KullaniciId"),actor.Name,Convert.ToString(current!["EkleyenKullanici"]))) throw new ErpAccessDeniedException(); await Execute(c,t,"DELETE dbo.TodolistAksiyonlari WHERE TodolistId=@id; DELETE dbo.Animsaticilar WHERE Modul=N'TodoList' AND ReferansId=@id; DELETE dbo.TodoList WHERE Id=@id",ct,("@id",id)); }
        // The add flag comes from the incoming id, so it is true only for a save that created the
        // record.
        await Audit(c, t, actor, id, operation, input.Id == 0, now, ct);
        await t.CommitAsync(ct);
        return new { id, scope = actor.Scope };
    }
    private Task<int> Action(SqlConnection c, SqlTransaction t, int id, string actor, string text, DateTime now, CancellationToken ct) => Execute(c, t, "INSERT dbo.TodolistAksiyonlari(TodolistId,Kullanici,Tarih,Aksiyon) VALUES(@id,@actor,@now,@text)", ct, ("@id", id), ("@actor", actor), ("@now", now), ("@text", text));
    private Task<int> Reminder(SqlConnection c,SqlTransaction t,int id,TodoCommand input,string company,DateTime now,CancellationToken ct)
    {
        // Without a reminder value, any existing reminder row is left as is and none is created.
        if (!input.Reminder.HasValue) return Task.FromResult(0);
        return Execute(c, t, "IF EXISTS(SELECT 1 FROM dbo.Animsaticilar WITH(UPDLOCK,HOLDLOCK) WHERE Modul=N'TodoList' AND ReferansId=@id)\r\n UPDATE dbo.Animsaticilar SET KullaniciId=@user,DepartmanId=@department,Konu=@title,Detay=@detail,\r\n  Kapatildi=CASE WHEN ABS(DATEDIFF_BIG(minute,AnimsatmaZamani,@reminder))>0 THEN 0 ELSE Kapatildi END,\r\n  Tamamlandi=CASE WHEN ABS(DATEDIFF_BIG(minute,AnimsatmaZamani,@reminder))>0 THEN 0 ELSE Tamamlandi END,\r\n  AnimsatmaZamani=@reminder,GuncellemeZamani=@now,SirketKodu=@company WHERE Modul=N'TodoList' AND ReferansId=@id\r\nELSE INSERT dbo.Animsaticilar(Modul,ReferansId,KullaniciId,DepartmanId,Konu,Detay,AnimsatmaZamani,Kapatildi,Tamamlandi,OlusturmaZamani,GuncellemeZamani,SirketKodu)\r\n VALUES(N'TodoList',@id,@user,@department,@title,@detail,@reminder,0,0,@now,@now,@company)", ct, ("@id", id), ("@user", input.UserId), ("@department", input.DepartmentId), ("@title", input.Title ?? ""), ("@detail", input.Detail ?? ""), ("@reminder", input.Reminder), ("@now", now), ("@company", company));
    }
    private Task<int> Audit(SqlConnection c,SqlTransaction t,TodoActor actor,int id,string operation,bool add,DateTime now,CancellationToken ct)
    {
        // Without a business database the audit cannot be written, and the 409 aborts the whole
        // transaction.
        if (string.IsNullOrWhiteSpace(actor.BusinessDatabase)) throw new CardRuleException("İşlem günlüğü veritabanı belirlenemedi.",409);
        // The name is bracket-quoted with any ] doubled, so it is read as one identifier in a
        // three-part name on the same connection.
        var log="["+actor.BusinessDatabase.Replace("]","]]")+"].dbo.Log";
        // Example: "complete" on task 5 logs add false, edit true and delete false. A delete logs
        // only delete true, and a new save only add true.
        return Execute(c, t, "INSERT " + log + "(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@now,N'Web App · Yapılacak Listem',@details,@user,@name,99,0,@id,@company,@add,@edit,@delete)", ct, ("@now", now), ("@details", "Web App · " + operation), ("@user", actor.Id), ("@name", actor.Name + " · Web App"), ("@id", id), ("@company", actor.Company), ("@add", add), ("@edit", !add && operation != "delete"), ("@delete", operation == "delete"));
    }
}
