/*
 * Rewrites the closed-payment (cash, card or other settlement) link of an invoice inside the
 * caller's SQL transaction, so every step commits or rolls back together. ApplySettlement first
 * validates the old and new settlement and their accounts against the invoice dates. If the mode
 * changed, it deletes the old rows. It then writes or updates a settlement slip, a CariHareketleri
 * movement and, for non-cash modes, a BankaHareketleri row, plus a card instalment detail for card
 * mode. Finally it stores the payment flags on the Belgeler header and appends a Log entry.
 * StampRecord fills the creation and edit audit columns of the slip.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Validated, transactional fatura işlemleri.</summary>
internal sealed partial class InvoiceEditorService
{
  private async Task ApplySettlement(SqlConnection c, SqlTransaction t, InvoiceEditInput input, InvoiceAmounts amounts, InvoiceSettlementState old,
    int invoiceId, CancellationToken ct)
  {
    // HOLDLOCK keeps the document row locked until the transaction ends, and Single throws unless
    // exactly one row matches the id and company; the GizliBelge value is passed to every NewRow
    // below.
    var documentVisibility = (await Rows(c, t,
      "SELECT GizliBelge FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct,
      ("@id", invoiceId), ("@company", _session.SirketNo))).Single().GetValueOrDefault("GizliBelge");

    // With no settlement in the input, the stored one is reapplied, so a plain invoice edit still
    // refreshes the amounts of its linked rows.
    var settlement = input.Settlement ?? old.Input;
    settlement.Validate(input.Type);
    if (old.Issues.Count > 0)
      throw new CardRuleException(string.Join(" · ", old.Issues), 409, null);

    var dates = new List<DateTime> { input.Date };
    // The old slip's date joins the list so both settlements are checked against the dates being
    // left and the date being moved to.
    if (old.Rows.FirstOrDefault()?.Data.GetValueOrDefault("Tarih") is DateTime oldDate)
      dates.Add(oldDate);

    if (old.Input.Mode != "open")
    {
      // The outgoing account is checked too, since its existing rows get deleted or rewritten.
      var oldAccount = await SettlementAccount(c, t, old.Input, input.Kind, ct);
      await CheckSettlementDates(c, t, old.Input, oldAccount, dates, ct);
    }

    Dictionary<string, object>? account = null;
    if (settlement.Mode != "open")
    {
      account = await SettlementAccount(c, t, settlement, input.Kind, ct);
      await CheckSettlementDates(c, t, settlement, account, dates, ct);
    }

    // A cash account with currency 0 or none is treated as type 1, so a type-1 invoice still
    // passes against it.
    if (settlement.Mode == "cash" && Math.Max(1, (int)N(account, "DovizTuru")) != input.Currency.Type)
      throw new CardRuleException("Kasa ve faturanın para birimi aynı olmalıdır; çapraz dövizli kapalı ödeme desteklenmiyor.", 409, null);

    var same = settlement.Mode == old.Input.Mode;
    if (!same)
    {
      // Runs only when the mode changes; within the same mode the old rows are updated in place
      // through ExistingId instead of deleted.
      await SqlOwnedRecordGraph.DemandRemovable(c, t,
        old.Rows.Select(r => new OwnedSqlRecord(r.Table, r.Key, (int)N(r.Data, r.Key))).ToArray(),
        [new OwnedSqlRecord("Belgeler", "BelgeId", invoiceId)], _options.CommandTimeoutSeconds, ct);

      // Deletes go in rank order: card detail rows first (0), then CariHareketleri and
      // BankaHareketleri (1), then the slip (2), because the detail holds HarcamaId and the
      // movements hold HareketBelgeId pointing at the slip.
      foreach (var row in old.Rows.OrderBy(r =>
                 r.Table == "KrediKartHarcamaDetay" ? 0 : r.Table is "CariHareketleri" or "BankaHareketleri" ? 1 : 2))
      {
        using var command = Command(c, t, $"DELETE FROM dbo.[{row.Table}] WHERE [{row.Key}]=@id");
        command.Parameters.AddWithValue("@id", (int)N(row.Data, row.Key));
        // A count other than 1 means the row was already gone or the key matched more than one
        // row, so the whole transaction is aborted with a 409.
        if (await command.ExecuteNonQueryAsync(ct) != 1)
          throw new CardRuleException("Eski ödeme bağlantısı değişti; işlem geri alındı.", 409, null);
      }
    }

    // Every header field starts cleared: the three Pesin flags as false, all ids as 0. Switching
    // to open therefore writes a header with all links removed.
    var header = SettlementHeaderFields.Split(',').ToDictionary(k => k,
      k => k is "Pesin" or "PesinKart" or "PesinVisaPos" ? (object)false : 0);

    if (settlement.Mode != "open")
    {
      var mode = settlement.Mode;
      var sales = InvoiceDocumentTypes.Sales(input.Type);
      var total = amounts.Total;
      var now = DateTime.Now;
      var user = _session.AktifKullanici;
      var actor = user.DisplayName + " · Web App";
      var table = mode == "cash" ? "KasaFisleri" : mode == "card" ? "KrediKartHarcama" : "CariHareketFisleri";
      // A positive id reuses the existing slip of this table, keeping its number and creator; zero
      // creates a new one.
      var id = ExistingId(old, same, table);
      var record = NewRow(input, documentVisibility);

      // Card slips are numbered "KF" plus the invoice number, for example "KF" + "A17" gives
      // "KFA17". Cash and other modes take the next number from SettlementNumber, where cash uses
      // the sales or purchase series.
      var number = id > 0
        ? S(old.Rows.Single(r => r.Table == table).Data, "No")
        : mode == "card"
          ? "KF" + input.Number
          : await SettlementNumber(c, t, mode == "cash" ? 4 : 2, mode == "cash" ? sales ? 1 : 2 : 2,
            input.Department, table, "ID", ct);
      // Checked here because a "KF" prefix on a long invoice number can exceed the 50-character
      // limit.
      if (number.Length > 50)
        throw new ArgumentException("Kapalı ödeme fiş numarası 50 karakteri aşıyor.");

      var description = (mode == "cash"
        ? sales ? "Kapalı Fatura Tahsilatı " : "Kapalı Fatura Ödeme "
        : mode == "card" ? "Kapalı Fatura Kart Ödeme " : "Kredi Kartı Pos Tahsilat ") + input.Number;

      record["No"] = number;
      record["Aciklama"] = description;
      StampRecord(record, id == 0, user, now, actor);

      if (mode == "cash")
      {
        record["Turu"] = sales ? 1 : 2;
        record["KasaId"] = settlement.AccountId;
        record["Toplam"] = total;
        record["DovizToplami"] = InvoiceCurrencyRules.Foreign(total, input.Currency, 5);
        record["DovizTuru"] = input.Currency.Type;
        // A cash sale is a debit to the cash box and a cash purchase a credit; for example, total
        // 500 on a sale gives Borc 500 and Alacak 0.
        record["Borc"] = sales ? total : 0m;
        record["Alacak"] = sales ? 0m : total;
        record["Durumu"] = 0;
        record["PlasiyerId"] = input.SalespersonId;
        record["BelgeNo"] = input.DocumentNumber;
        record["EkAciklama"] = input.Description;
        record["Ozelkod"] = "Fatura " + input.Number;
        record["ProjeId"] = input.Lines[0].Extra?.ProjectId ?? 0;
      }
      else
      {
        record["Tutar"] = total;
        if (mode == "card")
        {
          record["KrediKartId"] = settlement.AccountId;
          record["TaksitSayisi"] = 1;
          record["Devir"] = false;
          record["ProjeId"] = input.Lines[0].Extra?.ProjectId ?? 0;
        }
        else
        {
          record["Turu"] = 2;
          record["Durumu"] = 0;
          record["PlasiyerId"] = input.SalespersonId;
        }
      }

      // When a card slip is updated, TaksitTutari and DovizTutari are overwritten with the new
      // total only if the stored row already holds a value there.
      if (mode == "card" && id > 0)
      {
        var existing = old.Rows.Single(r => r.Table == table).Data;
        foreach (var column in new[] { "TaksitTutari", "DovizTutari" })
          if (existing.GetValueOrDefault(column) != null)
            record[column] = total;
      }

      // The returned id is needed next as HareketBelgeId, because a new slip has no id until it is
      // written.
      id = await Write(c, t, table, mode == "card" ? "HarcamaId" : "ID", id, record, ct);

      var module = mode == "cash" ? 4 : mode == "card" ? 8 : 2;
      // Card payments and cash purchases are outgoing (-1, Borc); cash and POS sales are incoming
      // (+1, Alacak).
      var outgoing = mode == "card" || mode == "cash" && !sales;
      var movement = NewRow(input, documentVisibility);
      movement["HareketModul"] = module;
      movement["HareketBelgeId"] = id;
      movement["Turu"] = mode == "cash" ? sales ? 1 : 10 : mode == "card" ? 11 : 2;
      movement["GirisCikisKodu"] = outgoing ? -1 : 1;
      movement["Borc"] = outgoing ? total : 0m;
      movement["Alacak"] = outgoing ? 0m : total;
      movement["Tutar"] = total;
      movement["AcikTutar"] = total;
      // Default currency is type 1 at rate 1, or rate 0 for card; the cash branch below replaces
      // all three with the invoice currency.
      movement["DovizTuru"] = 1;
      movement["DovizKuru"] = mode == "card" ? 0m : 1m;
      movement["DovizTutar"] = total;
      movement["No"] = number;
      movement["Aciklama"] = description;
      movement["Vade"] = input.Date;
      movement["PlasiyerId"] = input.SalespersonId;
      movement["ProjeId"] = input.Lines[0].Extra?.ProjectId ?? 0;
      movement["DegistirmeTarihi"] = now;
      movement["DegistirenKullanici"] = actor;
      // Creation fields are set only when no prior movement is reused, matching StampRecord on the
      // slip.
      if (ExistingId(old, same, "CariHareketleri") == 0)
      {
        movement["KayitTarihi"] = now;
        movement["KaydedenKullanici"] = actor;
      }
      if (mode == "card")
      {
        movement["KrediKartId"] = settlement.AccountId;
        movement["KrediKartHarcamaId"] = id;
        movement["BelgeNo"] = number;
        movement["AmbarId"] = -1;
      }
      if (mode == "pos")
      {
        movement["PosId"] = settlement.AccountId;
        movement["PerakendeFisId"] = invoiceId;
      }
      if (mode == "cash")
      {
        movement["DovizTuru"] = input.Currency.Type;
        movement["DovizKuru"] = input.Currency.Rate;
        movement["DovizTutar"] = InvoiceCurrencyRules.Foreign(total, input.Currency, 5);
      }

      var movementId = await Write(c, t, "CariHareketleri", "ID", ExistingId(old, same, "CariHareketleri"), movement, ct);

      // Cash affects only the cash box and the current account; card and other modes also post a
      // bank movement to the account's BankaHesapId.
      if (mode != "cash")
      {
        var bank = NewRow(input, documentVisibility);
        bank["BankaId"] = (int)N(account, "BankaHesapId");
        bank["HareketModul"] = module;
        bank["HareketBelgeId"] = id;
        bank["Turu"] = mode == "card" ? 14 : 22;
        bank["GirisCikisKodu"] = mode == "card" ? -1 : 1;
        bank["Tutar"] = total;
        bank["Borc"] = mode == "pos" ? total : 0m;
        bank["Alacak"] = mode == "card" ? total : 0m;
        bank["DovizTuru"] = 1;
        bank["DovizKuru"] = mode == "card" ? 0m : 1m;
        bank["DovizTutar"] = 0m;
        bank["No"] = number;
        bank["Aciklama"] = description;
        // For example, total 1000 with KomisyonOrani 2.5 gives a commission of 1000 × 2.5 / 100 =
        // 25.
        bank["Komisyon"] = mode == "pos" ? total * N(account, "KomisyonOrani") / 100m : 0m;
        bank["PlasiyerId"] = input.SalespersonId;
        bank["ProjeId"] = input.Lines[0].Extra?.ProjectId ?? 0;
        if (ExistingId(old, same, "BankaHareketleri") == 0)
          bank["KayitTarihi"] = now;
        if (mode == "card")
          bank["KrediKartiHarcamaFisId"] = id;
        else
          bank["VisaPosId"] = settlement.AccountId;

        var bankId = await Write(c, t, "BankaHareketleri", "ID", ExistingId(old, same, "BankaHareketleri"), bank, ct);

        if (mode == "card")
        {
          // The card slip is written a second time to back-fill CariFisId and BankaHareketId,
          // since those ids exist only after the two movement writes.
          await Write(c, t, table, "HarcamaId", id, new Dictionary<string, object>
          {
            ["CariFisId"] = movementId,
            ["BankaHareketId"] = bankId
          }, ct);
          // A card settlement is always recorded as one instalment of the full total, due on the
          // invoice date and unpaid.
          await Write(c, t, "KrediKartHarcamaDetay", "ID", ExistingId(old, same, "KrediKartHarcamaDetay"), new Dictionary<string, object>
          {
            ["HarcamaId"] = id,
            ["KrediKartId"] = settlement.AccountId,
            ["Tarih"] = input.Date,
            ["Vade"] = input.Date,
            ["TaksitNo"] = 1,
            ["Tutar"] = total,
            ["Odendi"] = false,
            ["Aciklama"] = "1 / 1 Taksit · " + description
          }, ct);
        }
      }

      // Exactly one flag, account id and slip id trio is set for the active mode; the others keep
      // the cleared defaults.
      header[mode == "cash" ? "Pesin" : mode == "card" ? "PesinKart" : "PesinVisaPos"] = true;
      header[mode == "cash" ? "PesinKasaId" : mode == "card" ? "PesinFirmaKKartId" : "PesinPosId"] = settlement.AccountId;
      header[mode == "cash" ? "KasaHareketId" : mode == "card" ? "PesinKartHarcamaId" : "PesinPosFisId"] = id;
    }

    // Skipped only when the invoice was open and stays open, because then nothing was linked or
    // unlinked.
    if (settlement.Mode != "open" || old.Input.Mode != "open")
    {
      await Write(c, t, "Belgeler", "BelgeId", invoiceId, header, ct);

      var log = new Dictionary<string, object>
      {
        ["Tarih"] = DateTime.Now,
        ["Header"] = "Web App · Kapalı fatura bağlantısı güncellendi",
        ["Details"] = $"Web App · Fatura: {input.Number} · {old.Input.Mode}/{old.Input.AccountId} -> {settlement.Mode}/{settlement.AccountId} · Tutar: {RecordAuditHtml.Value(amounts.Total)}",
        ["KullaniciId"] = _session.AktifKullanici.Id,
        ["KullaniciAdiSoyadi"] = _session.AktifKullanici.DisplayName + " · Web App",
        ["ModuleNo"] = 3,
        ["ProgramNo"] = 0,
        ["KayitId"] = invoiceId,
        ["SirketKodu"] = _session.SirketNo,
        ["Degistirme"] = input.Id > 0,
        ["Ekleme"] = input.Id == 0,
        ["Silme"] = false
      };
      // The first old row becomes the main before-image and the rest are attached with their table
      // name, so the log keeps the deleted or rewritten settlement.
      if (old.Rows.Count > 0)
        log["OncekiHaliHtml"] = RecordAuditHtml.Create("Kapalı ödeme önceki hali", old.Rows[0].Data,
          old.Rows.Skip(1).Select(r => new Dictionary<string, object>(r.Data) { ["Kayıt Tablosu"] = r.Table }).ToArray(),
          _session.SirketNo, _session.AktifKullanici.DisplayName + " · Web App", null, null, false);

      await Write(c, t, "Log", "ID", 0, log, ct);
    }
  }
    /// <summary>
    /// Creation fields are set only on insert, so an edit keeps the stored creator; the edit
    /// fields are written on every save.
    /// </summary>
    private static void StampRecord(Dictionary<string, object?> record, bool added, ErpIdentity user, DateTime now, string actor)
    {
        // ApplySettlement passes added as true only when no existing slip id was found.
        if (added) { record["EklemeZamani"] = now; record["EkleyenKullaniciId"] = user.Id; record["EkleyenKullaniciAdiSoyadi"] = actor; }
        record["DuzeltmeZamani"] = now; record["DuzeltenKullaniciId"] = user.Id; record["DuzeltenKullaniciAdiSoyadi"] = actor;
    }
}
