/*
 * Links this ERP to a remote personnel mobile service, checking rights and the active company's
 * API credentials at every entry point. List fetches remote rows for a mode, plus local rows for
 * outbound modes. It keeps them in a session snapshot and returns that session's id with a flat
 * grid. Step, ChangeDate and Document find the snapshot by that id and the current scope, then act
 * on one row chosen by its grid index. The snapshot holds a gate and per-row result and
 * date-change records shared by concurrent calls.
 */
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.PersonnelMobile;

namespace BrivoVel.Server;

internal sealed class PersonnelMobileService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration,
    PersonnelMobileClient client, PersonnelMobileSessions sessions)
{
    /// <summary>
    /// Passed to every customer-permission check, so rights are looked up under this program code.
    /// </summary>
    const string Program = "7-2-12";
    /// <summary>
    /// Snapshots are stored and fetched under this key, so a session made for one user or company
    /// cannot be used after either changes.
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:personnel-mobile";
    /// <summary>
    /// Runs the mode through PersonnelMobileRules.Table first, then denies when the database is
    /// unconfigured or demo mode is forced. Otherwise it loads the menu and requires company
    /// access, the read right and the requested action right.
    /// </summary>
    async Task Demand(string action, int mode, CancellationToken ct)
    {
        PersonnelMobileRules.Table(mode);
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, Program) || !await identities.CustomerPermission(user, action, ct, Program))
            throw new ErpAccessDeniedException();
        // Modes 0 and 1 carry personnel rows, so users barred from salary data are refused here.
        if (mode is 0 or 1)
        {
            await using SqlConnection control = menu.SistemBaglantisiOlustur();
            await control.OpenAsync(ct);
            var r = await SqlRowReader.Read(control, null, "SELECT PersonelMaasBilgisiVeHareketGoremez FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
            // Denies when the user row is missing or duplicated, or when the flag is true; a NULL
            // flag does not match true and is allowed.
            if (r.Count != 1 || r[0]["PersonelMaasBilgisiVeHareketGoremez"] is true) throw new ErpAccessDeniedException();
        }
    }
    PersonnelMobileStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds,
        menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName);
    /// <summary>
    /// The row must match both the company Id and its code, or access is denied. VNo is used when
    /// present, otherwise TckNo. The version lets later calls detect credential changes made after
    /// listing.
    /// </summary>
    async Task<(string User, string Pass, string VKN, string Version)> Connection(CancellationToken ct)
    {
        await using SqlConnection c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var r = (await SqlRowReader.Read(c, null, "SELECT PersonelMerkezApiKullanici,PersonelMerkezApiParola,VNo,TckNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifSirket.Id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Missing or null columns become empty strings, so the VNo/TckNo fallback treats them as
        // undefined.
        string Text(string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
        string vkn = Text("VNo").Length == 0 ? Text("TckNo") : Text("VNo");
        if (vkn.Length == 0) throw new CardRuleException("Şirketin vergi/TC numarası tanımlı değil.");
        return (Text("PersonelMerkezApiKullanici"), Text("PersonelMerkezApiParola"), vkn,
            CardRecordValues.Version(r));
    }
    /// <summary>
    /// Paired modes share one remote model type, and only mode 4 passes the date range. Rows are
    /// boxed to object so every mode fits one snapshot array.
    /// </summary>
    static async Task<object[]> RemoteRows(PersonnelMobileConnection remote, int mode, CancellationToken ct,
        DateOnly? from = null, DateOnly? to = null) => mode switch
    {
        0 or 1 => (await remote.Get<PersonelViewModel>(mode, ct)).Cast<object>().ToArray(),
        2 or 3 => (await remote.Get<KonumEtiketleriViewModel>(mode, ct)).Cast<object>().ToArray(),
        4 => (await remote.Get<PersonelGirisCikisKayitlariViewModel>(mode, ct, from, to)).Cast<object>().ToArray(),
        5 or 6 => (await remote.Get<PersonelIzinTalepleriViewModel>(mode, ct)).Cast<object>().ToArray(),
        7 => (await remote.Get<PersonelTalepViewModel>(mode, ct)).Cast<object>().ToArray(),
        8 or 9 => (await remote.Get<PersonelDokumanViewModel>(mode, ct)).Cast<object>().ToArray(),
        10 or 11 => (await remote.Get<PersonelVardiyaViewModel>(mode, ct)).Cast<object>().ToArray(),
        _ => throw new ArgumentException("Mobil işlem türü geçersiz."),
    };
    /// <summary>
    /// Serializes the display model and keeps only scalar properties, dropping document content and
    /// device data. It clones each value so it outlives the JsonElement, then sets id to the row
    /// index that later calls send back as Index.
    /// </summary>
    static Dictionary<string, object?> Display(int mode, object row, int index)
    {
        object model = PersonnelMobileStore.Display(mode, row);
        JsonElement element = JsonSerializer.SerializeToElement(model, ErpDecimalJson.Report);
        var result = element.EnumerateObject().Where(p => p.Name != "BelgeBase64" && p.Name != "DeviceData" &&
            p.Value.ValueKind is not JsonValueKind.Object and not JsonValueKind.Array)
            .ToDictionary(p => p.Name, p => (object?)p.Value.Clone());
        result["id"] = index;
        return result;
    }
    internal async Task<object> Options(CancellationToken ct)
    {
        // Mode 2 skips the salary-flag check, so the mode list needs only general read rights.
        await Demand("Oku", 2, ct);
        return new
        {
            Modes = PersonnelMobileRules.Modes.Select((title, mode) => new
            { Value = mode, Title = title, Outbound = PersonnelMobileRules.Outbound(mode) }),
            Scope,
        };
    }
    internal async Task<object> List(int mode, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        await Demand("Oku", mode, ct);
        // Mode 4 needs both dates in order, with years in the range SQL Server datetime accepts.
        if (mode == 4 && (!from.HasValue || !to.HasValue || from > to || from.Value.Year < 1753 || to.Value.Year >= 9999))
            throw new ArgumentException("Giriş/çıkış tarih aralığı geçersiz.");
        var conn = await Connection(ct);
        var remote = await client.Connect(conn.User, conn.Pass, conn.VKN, ct);
        object[] remoteRows = await RemoteRows(remote, mode, ct, from, to);
        // Personnel rows are reused for modes 0 and 1 and fetched via mode 0 for modes 5 to 9.
        // Shifts are fetched via mode 10 for modes 0 and 1, and other modes get empty arrays.
        PersonelViewModel[] people = mode is 0 or 1 ? [.. remoteRows.OfType<PersonelViewModel>()]
            : mode is >= 5 and <= 9 ? await remote.Get<PersonelViewModel>(0, ct) : [];
        PersonelVardiyaViewModel[] shifts = mode is 10 or 11 ? [.. remoteRows.OfType<PersonelVardiyaViewModel>()]
            : mode is 0 or 1 ? await remote.Get<PersonelVardiyaViewModel>(10, ct) : [];
        // The filter is inclusive from midnight of from to 23:59:59 of to, newest first; with from
        // equal to to, exactly one whole day is kept.
        if (mode == 4) remoteRows = [.. remoteRows.OfType<PersonelGirisCikisKayitlariViewModel>().Where(r =>
            r.Tarih >= from.Value.ToDateTime(TimeOnly.MinValue) && r.Tarih <= to.Value.ToDateTime(new(23, 59, 59))).OrderByDescending(r => r.Tarih).Cast<object>()];
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation makes local rows and the local version come from one consistent
        // read, committed once the snapshot is built.
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var store = Store(c);
        // Outbound modes show local rows to send; inbound modes show the remote rows themselves.
        object[] localRows = PersonnelMobileRules.Outbound(mode)
            ? (await store.Local(mode, tx, ct, true)).Cast<object>().ToArray() : remoteRows;
        var snapshot = new PersonnelMobileSnapshot
        {
            Scope = Scope, Mode = mode, Rows = localRows,
            LocalVersion = await store.Version(mode, tx, ct),
            ConnectionVersion = conn.Version, Remote = remote, People = people,
            Shifts = shifts, RemoteRows = remoteRows,
        };
        await tx.CommitAsync(ct);
        // The returned id is what Step, ChangeDate and Document require.
        string session = sessions.Add(snapshot);
        return new
        {
            session, scope = Scope, mode,
            columns = localRows.Select((row, index) => Display(mode, row, index)),
            canTransfer = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, Program)
                && await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, Program),
            canDateChange = mode == 4 && await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, Program),
        };
    }
    /// <summary>
    /// Checks scope before the lookup, then re-checks rights for the snapshot's own mode. It
    /// rejects the snapshot if the company's connection version has changed since listing.
    /// </summary>
    async Task<PersonnelMobileSnapshot> Snapshot(string session, string scope, CancellationToken ct)
    {
        await Demand("Oku", 2, ct);
        if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden listeleyin.");
        PersonnelMobileSnapshot snapshot = sessions.Get(session, Scope);
        await Demand("Oku", snapshot.Mode, ct);
        if ((await Connection(ct)).Version != snapshot.ConnectionVersion)
            throw new CardRuleException("Şirketin mobil bağlantısı değişti. Yeniden listeleyin.");
        return snapshot;
    }
    internal async Task<object> Step(PersonnelMobileStep input, CancellationToken ct)
    {
        var snapshot = await Snapshot(input.Session, input.Scope, ct);
        await Demand("Ekle", snapshot.Mode, ct); await Demand("Duzenle", snapshot.Mode, ct);
        // Index is the id assigned by Display, so it must fall inside the listed rows.
        if (input.Index < 0 || input.Index >= snapshot.Rows.Length) throw new ArgumentException("Mobil aktarım satırı geçersiz.");
        // The gate serializes work on one snapshot, and the result cache checked inside it makes a
        // repeated index return its first result instead of transferring the row again.
        await snapshot.Gate.WaitAsync(ct);
        try
        {
            if (snapshot.Results.TryGetValue(input.Index, out object? old)) return old;
            await using SqlConnection c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var store = Store(c);
            // Outbound modes export a local row using the current tax number; inbound modes import
            // the remote row.
            object result = PersonnelMobileRules.Outbound(snapshot.Mode)
                ? await store.Export(snapshot, input.Index, (await Connection(ct)).VKN, ct)
                : await store.Import(snapshot, input.Index, ct);
            snapshot.Results[input.Index] = result;
            return result;
        }
        finally { snapshot.Gate.Release(); }
    }
    internal async Task<object> ChangeDate(PersonnelMobileDate input, CancellationToken ct)
    {
        var snapshot = await Snapshot(input.Session, input.Scope, ct);
        await Demand("Duzenle", 4, ct);
        if (snapshot.Mode != 4 || input.Index < 0 || input.Index >= snapshot.Rows.Length || input.Date.Year < 1753)
            throw new ArgumentException("Giriş/çıkış tarih düzeltmesi geçersiz.");
        var row = (PersonelGirisCikisKayitlariViewModel)snapshot.Rows[input.Index];
        await snapshot.Gate.WaitAsync(ct);
        try
        {
            // Each row's date may be corrected only once per snapshot.
            if (snapshot.DateChanged.Contains(input.Index)) throw new CardRuleException("Bu kaydın tarihi düzeltildi. Yeniden listeleyin.");
            await using SqlConnection c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            // The log is written inside the transaction before sending. If Send throws, the
            // transaction is disposed uncommitted and the log entry rolls back.
            await using var tx = c.BeginTransaction();
            await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, menu.SirketNo,
                menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, 18, 0, row.Id,
                "Personel mobil giriş/çıkış tarih düzelt", false, ct);
            await snapshot.Remote.Send("Auth/PutGirisCikisBildir", new GirisCikisGuncelleRequest
            {
                Id = row.Id, Tarih = input.Date, PersonelId = row.PersonelId,
                GirisCikisTuru = row.GirisCikisTuru,
            }, ct);
            await tx.CommitAsync(ct);
            snapshot.DateChanged.Add(input.Index);
            return new { ok = true };
        }
        finally { snapshot.Gate.Release(); }
    }
    internal async Task<IResult> Document(string session, string scope, int index, CancellationToken ct)
    {
        var snapshot = await Snapshot(session, scope, ct);
        // Only document modes 8 and 9 can download.
        if (snapshot.Mode is not (8 or 9) || index < 0 || index >= snapshot.Rows.Length)
            throw new ArgumentException("Mobil belge seçimi geçersiz.");
        byte[] file; string name;
        // Remote rows carry base64 content; otherwise the row is a dictionary with raw bytes under
        // Belge. Invalid base64 becomes a 400 rule error, and a null string yields an empty file.
        if (snapshot.Rows[index] is PersonelDokumanViewModel row)
        {
            try { file = Convert.FromBase64String(row.BelgeBase64 ?? ""); }
            catch (FormatException) { throw new CardRuleException("Mobil belge içeriği geçersiz.", 400); }
            name = row.DosyaAdi;
        }
        else
        {
            var raw = (Dictionary<string, object?>)snapshot.Rows[index];
            file = raw.GetValueOrDefault("Belge") as byte[] ?? [];
            name = Convert.ToString(raw.GetValueOrDefault("DosyaAdi")) ?? "belge";
        }
        // Path.GetFileName drops any directory part of the stored name.
        return Results.File(file, "application/octet-stream", Path.GetFileName(name));
    }
    internal async Task<object> Map(CancellationToken ct, Func<string> frame)
    {
        await Demand("Oku", 2, ct);
        // An empty key disables the map and returns a message instead; the frame callback runs
        // only when a key exists.
        string key = await ErpMapCompanySettings.Read(menu, settings, ct);
        return new { enabled = key.Length > 0, apiKey = key, frame = key.Length > 0 ? frame() : "",
            message = key.Length > 0 ? "" : "Şirketin Google Harita Web Anahtarı tanımlı değil." };
    }
}
