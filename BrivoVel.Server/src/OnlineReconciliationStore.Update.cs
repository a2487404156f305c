/*
 * Writes records for the online reconciliation store. Write validates values against the live
 * table schema, then inserts or updates by Id, and Log records each operation in the business log.
 * Save handles templates and settings, Command deletes, copies a template or passes other actions
 * to ApplyCommand, and SaveAnswers rewrites a survey's answer rows. Save and Command each open a
 * serializable transaction, call authorize, re-read the record under lock, check its Version and
 * commit only at the end.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server.Online;

internal sealed partial class OnlineReconciliationStore {
    /// <summary>
    /// Id 0 inserts, with Validate told the row is new, and returns the new Id; any other id
    /// updates that row. The schema is read on every call, inside tx when one is given.
    /// </summary>
    internal async Task<int> Write(SqlTransaction? tx, string table, int id, Dictionary<string, object?> values, CancellationToken ct) {
        var schema = await SqlRecordSchema.Read(connection, tx, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, "Id", id, values, timeout, ct);
    }

    /// <summary>
    /// Logs under module 25 with the program number after the '-' in the mode's Program, and the
    /// mode title plus operation as text. With a row, templates log as a card with name and
    /// description. Other modes log as a document dated MutabakatTarihi or OlusturmaTarihi. Its
    /// amount is MutabakatBakiye for customer, Ba plus Bs totals for babs, and none otherwise.
    /// </summary>
    internal Task Log(SqlTransaction? tx, string mode, int id, string operation, bool added, bool deleted, Dictionary<string, object?>? row, CancellationToken ct) =>
        ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 25, int.Parse(OnlineReconciliationCatalog.Mode(mode).Program.Split('-')[1]),
            id, OnlineReconciliationCatalog.Mode(mode).Title + " · " + operation, added, ct, deleted, null,
            row == null ? null : mode == "templates" ? ErpBusinessLog.Card(id, Text(row, "Adi"), Text(row, "Aciklama")) :
            ErpBusinessLog.Document(row.GetValueOrDefault("MutabakatTarihi") ?? row.GetValueOrDefault("OlusturmaTarihi"), id, OnlineReconciliationCatalog.Mode(mode).Title,
                mode == "customer" ? Number(row, "MutabakatBakiye") : mode == "babs" ? Number(row,"MutabakatBaTutar")+Number(row,"MutabakatBsTutar") : (decimal?)null,
                ErpBusinessLog.RecordName(row.GetValueOrDefault("CariKodu"), row.GetValueOrDefault("CariAdi")),
                null, null, row.GetValueOrDefault("EmailAciklama"), "Tutar (TL)"));

    /// <summary>
    /// Text of the input's JSON value; an absent key or null Values gives the fallback.
    /// </summary>
    private static string Value(OnlineWrite input, string key, string fallback = "") => input.Values != null && input.Values.TryGetValue(key, out var v) ? v.ToString() : fallback;
    /// <summary>
    /// True only when the value's text parses as a bool true, such as true or "True"; anything
    /// else, including an absent key, is false.
    /// </summary>
    private static bool Flag(OnlineWrite input,string key)=>bool.TryParse(Value(input,key),out var b)&&b;
    /// <summary>
    /// Saves a template or settings record; every other mode is sent to the create flow with 400. A
    /// positive id, or any settings id, is first re-read under lock and must match the client's
    /// version.
    /// </summary>
    internal async Task<int> Save(string mode, OnlineWrite input, Func<SqlTransaction, string, Task> authorize, CancellationToken ct) {
        // Negative ids are accepted only for settings, and only down to -2.
        if (input.Id < 0 && (mode != "settings" || input.Id < -2)) throw new CardRuleException("Kayıt kimliği geçersiz.", 400);
        if (input.Scope != scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti; ekranı yeniden açın.", 409);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        // Settings always need edit rights. Other modes need add rights for Id 0 and edit rights
        // otherwise.
        await authorize(tx, mode == "settings" ? "Duzenle" : input.Id == 0 ? "Ekle" : "Duzenle");
        Dictionary<string, object?>? old = null;
        if (input.Id > 0 || mode == "settings") {
            try { old = await Record(mode, input.Id, tx, ct); }
            catch (CardRuleException ex) when (ex.Status == 404 && mode == "settings" && input.Id <= 0) { old = null; }
            if (old != null) {
                var details = await Details(mode, Convert.ToInt32(old["Id"]), tx, ct);
                // The version is checked only when a row existed.
                if (Version(new { row = old, details }) != input.Version) throw new CardRuleException("Kayıt değişti; yeniden açın.", 409);
            }
        }
        var id = mode switch {
            "templates" => await SaveTemplate(input, old, tx, ct),
            "settings" => await SaveSettings(input, old, tx, ct),
            _ => throw new CardRuleException("Bu kayıt için yeni kayıt akışını kullanın.", 400) };
        // Logged as added when there was no old row, with the old row as its detail.
        await Log(tx, mode, id, "Kaydet", old == null, false, old, ct); await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Validates the normalized questions and a non-empty name. The name is cut to 200 characters
    /// and the description to 500, the template is written, and then all its questions are
    /// replaced.
    /// </summary>
    private async Task<int> SaveTemplate(OnlineWrite input, Dictionary<string, object?>? old, SqlTransaction tx, CancellationToken ct) {
        var questions = OnlineAnketSema.SorulariNormalizeEt(input.Questions ?? Array.Empty<OnlineAnketSoruDto>());
        var questionError = OnlineAnketSema.SorulariDogrula(questions);
        if (questionError != null) throw new CardRuleException(questionError, 400);
        var name = Value(input, "Adi", "").Trim();
        if (name.Length == 0) throw new CardRuleException("Şablon adı boş olamaz.", 400);
        var description = Value(input, "Aciklama", "").Trim();
        var values = new Dictionary<string, object?> { ["Adi"] = name[..Math.Min(200, name.Length)], ["Aciklama"] = description[..Math.Min(500, description.Length)], ["Aktif"] = Flag(input, "Aktif") };
        // Company, creation time and creator are set only on a new template.
        if (old == null) { values["FirmaNo"] = company; values["OlusturmaTarihi"] = DateTime.Now; values["Olusturan"] = userName + " · Web App"; }
        var id = await Write(tx, "OnlineAnketSablon", input.Id, values, ct);
        // Old questions are deleted and the current list inserted, so question Ids change on every
        // save.
        await Rows(tx, "DELETE dbo.OnlineAnketSablonSoru WHERE SablonId=@id", ct, ("@id", id));
        foreach (var question in questions) {
            await Write(tx, "OnlineAnketSablonSoru", 0,
                new() { ["SablonId"] = id, ["SoruKodu"] = question.SoruKodu, ["SoruMetni"] = question.SoruMetni, ["CevapTipi"] = question.CevapTipi,
                    ["MinDeger"] = question.MinDeger, ["MaxDeger"] = question.MaxDeger, ["Sira"] = question.Sira }, ct);
        }
        return id;
    }

    /// <summary>
    /// Writes only keys from the Settings list that the input carries. A secret sent as null is
    /// skipped, so the stored value stays, while any other null becomes empty text. The three flags
    /// are read as JSON booleans and throw on any other kind.
    /// </summary>
    private async Task<int> SaveSettings(OnlineWrite input, Dictionary<string, object?>? old, SqlTransaction tx, CancellationToken ct) {
        var values = new Dictionary<string, object?>();
        foreach (var k in OnlineReconciliationCatalog.Settings) {
            JsonElement v = default;
            if (input.Values?.TryGetValue(k, out v) != true || OnlineReconciliationCatalog.Secrets.Contains(k) && v.ValueKind == JsonValueKind.Null) continue;
            values[k] = k is "MailSsl" or "UseDefaultCreadential" or "AramaAktif" ? v.GetBoolean() : v.ValueKind == JsonValueKind.Null ? "" : v.GetString();
        }
        // A new row gets Turu from the id: -1 gives 0, -2 gives 1 and anything else gives 2, the
        // same mapping Record uses to find it.
        if (old == null) values["Turu"] = input.Id == -1 ? 0 : input.Id == -2 ? 1 : 2;
        return await Write(tx, "OnlineMutabakatParametreleri", old == null ? 0 : Convert.ToInt32(old["Id"]), values, ct);
    }

    /// <summary>
    /// Runs a delete, a template copy or a mode-specific action on one record. authorize gets
    /// Cikar, Ekle or Duzenle, then the record is re-read under lock and its version must match.
    /// </summary>
    internal async Task Command(string mode, OnlineCommand input, Func<SqlTransaction, string, Task> authorize, CancellationToken ct) {
        if (input.Id <= 0) throw new CardRuleException("Kayıt kimliği geçersiz.", 400);
        if (input.Scope != scope) throw new CardRuleException("Oturum değişti.", 409);
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        await authorize(tx, input.Action == "delete" ? "Cikar" : input.Action == "copy" ? "Ekle" : "Duzenle");
        var row = await Record(mode, input.Id, tx, ct);
        var details = await Details(mode, input.Id, tx, ct);
        if (Version(new { row, details }) != input.Version) throw new CardRuleException("Kayıt değişti; yeniden açın.", 409);
        if (input.Action == "delete") {
            // A template referenced by any call can't be deleted; it can only be made passive.
            if (mode == "templates" && (await Rows(tx, "SELECT TOP(1) Id FROM dbo.OnlineAnketArama WITH(UPDLOCK,HOLDLOCK) WHERE SablonId=@id", ct,("@id", input.Id))).Count > 0)
                throw new CardRuleException("Bu şablon aramalarda kullanıldığı için silinemez. Pasif yapabilirsiniz.", 400);
            if (mode == "settings")
                throw new CardRuleException("Parametre silme komutu bulunmuyor.", 400);
            // Child rows go first, then the log entry with the old row, then the parent row of
            // this company.
            if (mode is "templates" or "survey" or "other") {
                var table = mode == "templates" ? "OnlineAnketSablonSoru" : mode == "survey" ? "OnlineAnketAramaCevap" : "OnlineButceHesapMutabakatiDetay";
                var key = mode == "templates" ? "SablonId" : mode == "survey" ? "AramaId" : "MutabakatId";
                await Rows(tx, $"DELETE dbo.[{table}] WHERE [{key}]=@id", ct, ("@id", input.Id));
            }
            await Log(tx, mode, input.Id, "Sil", false, true, row, ct);
            await Rows(tx, "DELETE dbo.[" + OnlineReconciliationCatalog.Mode(mode).Table + "] WHERE Id=@id AND FirmaNo=@company", ct,
                ("@id", input.Id), ("@company", company));
            await tx.CommitAsync(ct); return;
        }
        if (input.Action == "copy" && mode == "templates") {
            var values = new Dictionary<string, JsonElement> {
                ["Adi"] = JsonSerializer.SerializeToElement(Text(row, "Adi") + " (kopya)"),
                ["Aciklama"] = JsonSerializer.SerializeToElement(Text(row, "Aciklama")),
                ["Aktif"] = JsonSerializer.SerializeToElement(true)
            };
            // The copy is an OnlineWrite with Id 0 and the source's details as questions, named
            // with a (kopya) suffix and active, so SaveTemplate inserts it as a new template.
            var id = await SaveTemplate(new OnlineWrite(0, scope, null, values, Dto<BrivoVel.Server.Online.OnlineAnketSoruDto[]>(details), null, null, false), null, tx, ct);
            await Log(tx, mode, id, "Kopyala", true, false, null, ct);
            await tx.CommitAsync(ct); return;
        }
        await ApplyCommand(mode, input, row, details, tx, ct); await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Handles the remaining actions. Each action pairs with certain modes, and any other pair is
    /// 400. Collected values are written to the record's table once, then the action is logged.
    /// </summary>
    private async Task ApplyCommand(string mode, OnlineCommand input, Dictionary<string, object?> row, List<Dictionary<string, object?>> details, SqlTransaction tx, CancellationToken ct) {
        var values = new Dictionary<string, object?>(); string Value(string key) => input.Values != null && input.Values.TryGetValue(key, out var v) ? v.ToString() : "";
        if (input.Action == "approve" && mode is "customer" or "babs") {
            // Only -1 or 1 is accepted as a result, and the answer time is now.
            if (!short.TryParse(Value("status"), out var status) || status is not (-1 or 1)) throw new CardRuleException("Mutabakat sonucu seçin.", 400);
            values["OnayRedDurum"] = status; values["OnayRedZamani"] = DateTime.Now; values["OnayRedAciklamasi"] = Value("description");
            if (Value("pdf") != "") {
                byte[] pdf;
                try { pdf = Convert.FromBase64String(Value("pdf")); } catch (FormatException) { throw new CardRuleException("PDF okunamadı.", 400); }
                // An uploaded approval PDF must decode from Base64, be between 5 bytes and
                // 16777216 bytes (16 MB), and start with %PDF-.
                if (pdf.Length is > 16777216 or < 5 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-") throw new CardRuleException("En fazla 16 MB PDF dosyası seçin.", 400);
                values["MutabakatDosyaOnayli"] = pdf;
                values["MutabakatDosyaAdiOnayli"] = "MutabakatOnayı.Pdf";
                values["MutabakatDosyaTuruOnayli"] = "application/pdf";
            }
        } else if (input.Action == "status" && mode == "survey") {
            // Survey status must be 4 to 6. Setting 4 when no detail row is answered needs
            // ConfirmEmpty, else 409.
            if (!int.TryParse(Value("status"), out var status) || status is < 4 or > 6)
                throw new CardRuleException("Anket durumu geçersiz.", 400);
            if (status == 4 && !details.Any(r => r.GetValueOrDefault("Cevaplandi") is bool a && a) && !input.ConfirmEmpty)
                throw new CardRuleException("Cevap yok. Yine de tamamlandı işaretlemek için ayrıca onaylayın.", 409);
            var search = Dto<OnlineAnketArama>(row); OnlineAnketSema.AramaDurumunuAyarla(search, status);
            values["YzDurumu"] = search.YzDurumu; values["DetailResult"] = search.DetailResult; values["TaskStatus"] = search.TaskStatus; values["SonucZamani"] = search.SonucZamani;
        } else if (input.Action == "answer" && mode == "survey") {
            if (!int.TryParse(Value("answerId"), out var answerId)) throw new CardRuleException("Cevap seçin.", 400);
            // The answer must be one of this survey's detail rows, else access is denied.
            var detail = details.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == answerId) ?? throw new ErpAccessDeniedException();
            var text = Value("text").Trim(); var answerType = OnlineAnketSema.CevapTipiNormalize(Text(detail, "CevapTipi"));
            // Empty text clears the answer. Rating text goes to Puan and YesNo text to EvetHayir,
            // each clearing MetinCevap. Input that can't be read is 400.
            var answer = new Dictionary<string, object?> { ["MetinCevap"] = text == "" ? null : text, ["Puan"] = null, ["EvetHayir"] = null, ["Cevaplandi"] = text != "" };
            if (text != "" && answerType == "Rating") {
                var score = OnlineAnketSema.PuanOku(text) ?? throw new CardRuleException("Puan için sayı girin.", 400);
                answer["Puan"] = score; answer["MetinCevap"] = null;
            }
            if (text != "" && answerType == "YesNo") {
                var yesNo = OnlineAnketSema.EvetHayirOku(text) ?? throw new CardRuleException("Evet veya Hayır girin.", 400);
                answer["EvetHayir"] = yesNo; answer["MetinCevap"] = null;
            }
            await Write(tx, "OnlineAnketAramaCevap", answerId, answer, ct);
        } else if (input.Action == "ensure-answers" && mode == "survey") {
            // Creates empty answer rows from the stored questions only when the survey has none.
            if (details.Count == 0) {
                var questions = OnlineAnketSema.SorulariJsonDan(Text(row, "SorularJson"));
                var questionError = OnlineAnketSema.SorulariDogrula(questions);
                if (questionError != null) throw new CardRuleException(questionError, 400);
                await SaveAnswers(input.Id, new List<AramaAnketCevabi>(), questions, tx, ct);
            }
        } else if (input.Action == "check" && mode == "babs") {
            // Re-reads the Ba/Bs report for the record's month, year and code and stores the sums
            // as Kontrol columns. Two rows with BaTutar 100 and 50 give KontrolBaTutar 150, and no
            // rows give 0.
            var month = BrivoVel.Application.OnlineReconciliationRules.Month(Text(row, "BaBsAy"));
            var measures = await Rows(tx, "SELECT * FROM dbo.OnlineMutabakatReportBaBs WHERE SirketNo=@company AND Ay=@month AND Yil=@year AND Carikod=@code", ct,
                ("@company", company), ("@month", month), ("@year", Text(row, "BaBsYil")), ("@code", Text(row, "CariKodu")));
            foreach (var m in new[] { "BaAdet", "BaTutar", "BsAdet", "BsTutar" }) values["Kontrol" + m] = measures.Sum(r => Number(r, m));
            values["BaBsGuncellemeZamani"] = DateTime.Now;
        } else throw new CardRuleException("Bu mod için komut geçersiz.", 400);
        if (values.Count > 0) await Write(tx, OnlineReconciliationCatalog.Mode(mode).Table, input.Id, values, ct);
        await Log(tx, mode, input.Id, input.Action, false, false, null, ct);
    }

    /// <summary>
    /// Replaces all answer rows of a survey call. With no answers given, one empty row per question
    /// is written from the question list. Blank question text becomes "-" and an empty normalized
    /// type becomes Text. Cevaplandi is true when any text, rating or yes/no value is present.
    /// </summary>
    private async Task SaveAnswers(int id, List<AramaAnketCevabi> answers, List<OnlineAnketSoruDto> questions, SqlTransaction tx, CancellationToken ct) {
        await Rows(tx, "DELETE dbo.OnlineAnketAramaCevap WHERE AramaId=@id", ct, ("@id", id));
        if (answers.Count == 0) {
            answers = questions.Select(q => new AramaAnketCevabi { QuestionId = q.SoruKodu, Question = q.SoruMetni, AnswerType = q.CevapTipi }).ToList();
        }
        foreach (var answer in answers) {
            var answerType = OnlineAnketSema.CevapTipiNormalize(answer.AnswerType);
            await Write(tx, "OnlineAnketAramaCevap", 0, new Dictionary<string, object?> {
                ["AramaId"] = id,
                ["SoruKodu"] = answer.QuestionId ?? "",
                ["SoruMetni"] = string.IsNullOrWhiteSpace(answer.Question) ? "-" : answer.Question.Trim(),
                ["CevapTipi"] = string.IsNullOrEmpty(answerType) ? "Text" : answerType,
                ["MetinCevap"] = answer.Text,
                ["Puan"] = answer.Rating,
                ["EvetHayir"] = answer.BooleanValue,
                ["Cevaplandi"] = !string.IsNullOrWhiteSpace(answer.Text) || answer.Rating.HasValue || answer.BooleanValue.HasValue }, ct);
        }
    }
}
