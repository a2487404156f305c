/*
 * Saves a material voucher (new or edited) inside one serializable SQL transaction, which is
 * either opened here or supplied by the caller. The input is validated and access-checked first.
 * The stored snapshot is then used to enforce the version, type, edit rules and production
 * confirmation, and every referenced row is checked against the session's company and scope. Each
 * line is resolved and priced into a list of stock lines, and the header is written before them
 * because each line row needs the header id. Transfer sub-lines come next, then deletion of
 * dropped lines, package stamps and logs, and finally the optional linked save before any commit.
 */
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Net.Mail;
using System.Security.Claims;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using ExcelDataReader;
using System.Text.Json;
using BrivoVel.Application;
using BrivoVel.Contracts;
using ImageMagick;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Net.Http.Headers;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
    /// <summary>
    /// externalTransaction lets a caller enlist this save in its own transaction, in which case the
    /// caller commits; linkedSave receives the saved header id and runs inside the same transaction
    /// before any commit.
    /// </summary>
    private async Task<object> SaveCore(MaterialVoucherEdit input, CancellationToken ct, SqlTransaction? externalTransaction = null, Func<int, Task>? linkedSave = null)
    {
        // All validation and scope or department checks run before a transaction is opened, so
        // rejected input never takes a lock.
        MaterialVoucherEditing.Validate(input);
        if (input.Scope != session.Scope) throw new ErpAccessDeniedException();
        if (!session.Access.Unrestricted && !session.Access.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        var ownTransaction = externalTransaction is null
            ? (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct) : null;
        try
        {
            var tx = externalTransaction ?? ownTransaction;
            // An Id of zero or less means a new voucher, so there is no snapshot and every later
            // before-based check is skipped.
            var before = input.Id <= 0 ? null : await Snapshot(input.Id, tx, ct);
            if (before is not null)
            {
                // Optimistic concurrency: the snapshot's Version must equal the one the client
                // loaded, otherwise a 409 asks the user to reopen the voucher.
                if (before.Version != input.Version) throw new CardRuleException("Malzeme fişi veya bağlı kayıtları başka bir oturumda değişmiş. Yeniden açın.", 409, null);
                // The type is fixed once saved, except that 21 and 22 may swap. For example, 21 to
                // 22 passes, but 20 to 21 throws.
                if (I(before.Header, "Turu") != input.Type && !((I(before.Header, "Turu") is 21 or 22) && input.Type is 21 or 22))
                    throw new ArgumentException("Fiş türü değiştirilemez.");
                MaterialVoucherRules.DemandEditable(session.Admin, B(before.Header, "MaliyetHesaplandıKapandi"), I(before.Header, "YemDusumId"));
                // A voucher with UretimId above zero belongs to a production, so it is saved only
                // when the client has confirmed the production warning.
                if (I(before.Header, "UretimId") > 0 && !input.ProductionConfirmed)
                    throw new CardRuleException("Bu fiş üretimin bir parçasıdır. Değişiklik üretimi etkiler; devam etmek için üretim uyarısını onaylayın.", 409, null);
            }
            // UPDLOCK with HOLDLOCK keeps the type and number range locked until commit, so a
            // concurrent save cannot claim the same number. Id<>@id keeps the voucher from
            // matching itself.
            var duplicates = await Rows(tx, "SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND Id<>@id",
                ct, ("@company", session.Company), ("@type", input.Type), ("@no", input.Number), ("@id", input.Id));
            if (duplicates.Count > 0) throw new CardRuleException("Bu tür ve numarada kayıtlı malzeme fişi var. Numarayı yenileyin.", 409, null);
            string[]? electronicDispatchWarnings = input.Electronic
                ? await ErpElectronicDispatchNumberRules.Warnings(connection, tx, session.Company, input.Number, input.Date, input.Id, timeout, ct, true)
                : null;
            // A non-null token records that the user approved the electronic dispatch number
            // warnings; it is written to the business log near the end.
            var electronicDispatchWarningToken = input.Electronic
                ? ErpElectronicDispatchNumberRules.RequireConfirmation(
                    session.Company, session.UserId, input.Id, input.Number, electronicDispatchWarnings, input.ElectronicDispatchNumberApproval)
                : null;
            var department = await Rows(tx, "SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department",
                ct, ("@company", session.Company), ("@department", input.Department));
            // The department must resolve to exactly one row for this company, otherwise the save
            // is refused as an access failure.
            if (department.Count != 1) throw new ErpAccessDeniedException();
            var warehouseRow = await Lookup(tx!, "MalzemeAmbarlari", "ID", input.WarehouseId, ct, true);
            // Only type 20, a warehouse transfer, has a target warehouse; its row later supplies
            // the sub-line's AmbarKodu.
            var targetWarehouseRow = input.Type == 20
                ? await Lookup(tx!, "MalzemeAmbarlari", "ID", input.TargetWarehouseId, ct, true)
                : null;
            foreach (var target in new[] {
                ("Cariler", "CariId", input.CustomerId), ("Personel", "PersonelId", input.PersonnelId),
                ("Makineler", "Id", input.MachineId),
                ("AntrepoTransferTakipKodlari", "Id", input.BondedTransfer ? input.BondedTrackingId : 0)
            })
            {
                // An id of zero or less means no link, so that reference is skipped. The bonded
                // tracking id is forced to zero unless BondedTransfer is set.
                if (target.Item3 <= 0) continue;
                var row = await Lookup(tx!, target.Item1, target.Item2, target.Item3, ct, false);
                // && binds tighter than ||, so access is denied if a row with a SirketKodu column
                // belongs to another company, if the row is out of scope, or if it is a customer
                // whose Turu is a hidden type.
                if (row.ContainsKey("SirketKodu") && S(row, "SirketKodu") != session.Company
                    || !InScope(row) || target.Item1 == "Cariler" && session.Access.HiddenTypes.Contains((short)I(row, "Turu")))
                    throw new ErpAccessDeniedException();
            }

            // materialMap caches each material row by id, so a material repeated across lines is
            // read once. The cache is reused for weights, lots and the stock check.
            var materialMap = new Dictionary<int, Dictionary<string, object?>>();
            var stockLines = new List<(MaterialVoucherLine line, InvoiceUnit unit, MaterialVoucherAmount erp)>();
            var packageMap = new Dictionary<int, Dictionary<string, object?>>();
            // Column scales of BelgeDetaylari are read on every save; the checker built from them
            // tests each computed amount before it is written.
            var precisions = await Rows(tx, "SELECT name,scale FROM sys.columns WHERE object_id=OBJECT_ID('dbo.BelgeDetaylari')", ct);
            var check = SqlDecimalPrecision.Checker(precisions);
            foreach (var inputLine in input.Lines)
            {
                var line = inputLine;
                // A line id must belong to this voucher's snapshot. A new voucher may therefore
                // not carry any positive line id.
                if (line.Id > 0 && (before is null || !before.Lines.Any(r => I(r, "ID") == line.Id))) throw new ErpAccessDeniedException();
                if (!materialMap.TryGetValue(line.MaterialId, out var material))
                    materialMap.Add(line.MaterialId, material = await Material(line.MaterialId, tx, ct));
                line = ResolveMeasurements(line, material);
                if (line.PackageDetailId > 0)
                {
                    var package = await Lookup(tx!, "PaketlemeDetaylari", "Id", line.PackageDetailId, ct, true);
                    // The package detail must belong to the same material and keep the row version
                    // the client saw; otherwise the user must reselect it.
                    if (I(package, "MalzemeId") != line.MaterialId || RowVersion(package) != line.PackageVersion)
                        throw new CardRuleException("Seçilen paket kalemi değişmiş veya malzemesi uyuşmuyor. Paketi yeniden seçin.", 409, null);
                    packageMap[line.PackageDetailId] = package;
                }
                var old = before?.Lines.SingleOrDefault(r => I(r, "ID") == line.Id);
                // Only newly added lines need an active material whose Turu is not 4 or 5.
                // Existing lines still save after their material changes.
                if (old is null && (!B(material, "Aktif") || I(material, "Turu") is 4 or 5))
                    throw new ArgumentException("Aktif ve malzeme fişinde kullanılabilir bir malzeme seçin: " + S(material, "Kodu"));
                var unit = await ResolveUnit(line, material, old, tx, ct);
                // A zero-quantity line is left out of stockLines, so its id never reaches kept. If
                // the line already existed, it is deleted further down.
                if (line.Quantity == 0) continue;
                if (B(policy, "AlislardaProjeKoduZorunlu") && line.ProjectId == 0) throw new ArgumentException(S(material, "Kodu") + " için proje kodu seçin.");
                foreach (var target in new[] { ("ProjeKodlari", "Id", line.ProjectId), ("DepoAdresUrunYerleriListesi", "Id", line.LocationId), ("DepoAdresUrunYerleriListesi", "Id", line.TargetLocationId), ("DisTicaretIthalatFisleri", "Id", line.ImportId) })
                {
                    if (target.Item3 <= 0) continue;
                    var row = await Lookup(tx!, target.Item1, target.Item2, target.Item3, ct, false);
                    if (row.ContainsKey("SirketKodu") && S(row, "SirketKodu") != session.Company || !InScope(row)) throw new ErpAccessDeniedException();
                }
                var exchangeRate = line.ExchangeRate;
                // A zero rate means the client gave none, so the rate for the line currency and
                // voucher date is read. The rate type passed depends on whether policy
                // AlisFaturalariKurTipi is 0.
                if (exchangeRate == 0m) exchangeRate = (await ErpCurrencyRateReader.Read(connection, tx, session.Company, line.CurrencyId, input.Date, I(policy, "AlisFaturalariKurTipi") == 0, 1, timeout, ct)).Value;
                if ((await Rows(tx, "SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id", ct, ("@id", line.CurrencyId))).Count != 1) throw new ArgumentException("Döviz türü bulunamadı.");
                var erp = MaterialVoucherRules.Amount(new MaterialVoucherLineAmount(line.Quantity, unit.Factor, line.UnitPrice, exchangeRate, line.CurrencyPrice, line.PriceBasis == "currency"));
                // Each stored amount is checked against its column in BelgeDetaylari, so a value
                // with more decimals than the column allows is caught before any write.
                foreach (var value in new[] { ("Miktar", line.Quantity), ("AnaMiktari", erp.BaseQuantity), ("BrmCarpani", unit.Factor), ("BrmFiyati", erp.UnitPrice), ("Brut", erp.Gross) })
                    check(value.Item2, value.Item1);
                // The line is stored with the rate actually used, so the serial and lot steps see
                // it instead of the zero the client may have sent.
                stockLines.Add((line with { ExchangeRate = exchangeRate }, unit, erp));
                await ValidateSerialSelection(tx, input, line, material, erp.BaseQuantity, ct);
            }
            // Negative stock levels are checked once, after every line is resolved, using the
            // source warehouse code and the snapshot of the old lines.
            await ValidateWarehouseNegativeLevelsAsync(tx, input, S(warehouseRow, "AmbarKodu"), materialMap, stockLines, before, ct);
            var header = new Dictionary<string, object?>
            {
                ["Turu"] = input.Type, ["Tarih"] = input.Date, ["No"] = input.Number, ["BelgeNo"] = input.DocumentNumber,
                ["Ozelkod"] = input.SpecialCode,
                ["Aciklama"] = input.Description + (input.Type == 20 && input.WarehouseId == input.TargetWarehouseId ? "\nYer Değiştirme" : ""),
                ["GizliAciklama"] = input.PrivateDescription, ["BolumKodu"] = input.Department,
                ["AmbarId"] = input.WarehouseId, ["HedefAmbarId"] = input.Type == 20 ? input.TargetWarehouseId : 0,
                ["Durumu"] = input.Status, ["GizliBelge"] = input.Hidden,
                ["SirketKodu"] = session.Company, ["CariId"] = input.CustomerId, ["PersonelId"] = input.PersonnelId,
                ["MakineId"] = input.MachineId,
                ["AntrepoTransferi"] = input.BondedTransfer,
                ["AntrepoTransferTakipId"] = input.BondedTransfer && input.BondedTrackingId > 0 ? input.BondedTrackingId : null,
                ["Eirsaliye"] = input.Electronic,
            };
            var visibility = DocumentVisibilityRules.Resolve(
                new InvoiceSourceVisibility(input.Hidden),
                before is null ? (B(policy, "GizliBelgeYapisiFiiliGercekSeklindeOlsun") ? null : false)
                : before.Header.GetValueOrDefault("GizliBelge") as bool?,
                session.Admin || B(policy, "GizliBelgeKullanimi"),
                B(policy, "GizliBelgeYapisiFiiliGercekSeklindeOlsun"));
            // Weights come from each stock line's quantity and unit factor together with its
            // material's unit-1 gross kg, net kg and volume. The policy flag is passed through as
            // well.
            var weights = MaterialVoucherRules.Weights(stockLines.Select(x => new MaterialVoucherWeight(x.line.Quantity, x.unit.Factor, N(materialMap[x.line.MaterialId], "Brm1BrutKg"), N(materialMap[x.line.MaterialId], "Brm1NetKg"), N(materialMap[x.line.MaterialId], "Brm1Hacim"))),
                B(policy, "BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen"));
            // The header total is built from the gross amounts of the stock lines only, using the
            // policy's decimal-digit setting.
            header["Tutar"] = MaterialVoucherRules.HeaderTotal(stockLines.Select(x => x.erp.Gross), I(policy, "Bicim_GenelToplamlarVirguldenSonrakiBasamak"));
            header["MiktarBrutKg"] = weights.Gross; header["MiktarNetKg"] = weights.Net; header["MiktarHacimDs"] = weights.Volume;
            if (input.Electronic)
            {
                header["EirsaliyeTipi"] = 0; header["EirsaliyeTipiText"] = "SEVK";
                header["EirsaliyeSenaryo"] = 0; header["EirsaliyeSenaryoText"] = "TEMELIRSALIYE";
                header["TasiyiciFirmaId"] = input.CarrierId; header["TasiciPersonelId"] = input.DriverId;
                if (input.CarrierId > 0)
                {
                    var carrier = await Lookup(tx!, "TasiyiciFirma", "Id", input.CarrierId, ct, true);
                    header["TasiyiciAdi"] = carrier.GetValueOrDefault("Adi");
                    header["TasiyiciVkno"] = carrier.GetValueOrDefault("VergiNo");
                }
                if (input.DriverId > 0)
                {
                    var driver = await Lookup(tx!, "TasiyiciPersoneller", "Id", input.DriverId, ct, true);
                    header["SoforAdi"] = S(driver, "Adi") + " " + S(driver, "Soyadi");
                    header["TasiyiciPlaka"] = driver.GetValueOrDefault("Plaka");
                }
            }
            // For example, Id 0 writes EkleyenKullaniciId and EkleyenKullaniciAdiSoyadi, while any
            // other Id writes the Duzelten columns.
            var userKey = input.Id == 0 ? "Ekleyen" : "Duzelten";
            header[userKey + "KullaniciId"] = session.UserId;
            header[userKey + "KullaniciAdiSoyadi"] = session.UserName + " · Web App";
            header[input.Id == 0 ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now;
            if (input.NumberMode == "dynamic") header["DinamikNumaraSablonuId"] = input.NumberTemplateId;
            // A number is consumed for every new voucher, and for edits only in dynamic mode. An
            // electronic voucher uses numbering scope 16 with 10 instead of 1 with its type.
            if (input.Id == 0 || input.NumberMode == "dynamic")
                await ErpNumbering.Consume(connection, tx, new ErpNumberScope(session.Company, session.UserId, input.Department, input.Electronic ? 16 : 1, input.Electronic ? 10 : input.Type),
                    input.NumberMode, input.NumberTemplateId, input.Number, ct);
            // Write returns the header id, which every detail row below needs as BelgeId.
            var id = await Write(tx, "MalzemeFisleri", "Id", input.Id, header, ct);
            // kept collects every detail id written in this save, including transfer sub-lines.
            // sira is the 1-based line sequence passed to the serial step.
            var kept = new HashSet<int>(); var lines = new List<Dictionary<string, object?>>(); var sira = 0;
            foreach (var save in stockLines)
            {
                ++sira; var line = save.line; var unit = save.unit; var erp = save.erp;
                var row = new Dictionary<string, object?>
                {
                    ["MalzemeId"] = line.MaterialId, ["BelgeId"] = id, ["Turu"] = input.Type, ["Tarih"] = input.Date, ["No"] = input.Number,
                    ["SirketKodu"] = session.Company, ["BolumKodu"] = input.Department, ["AmbarKodu"] = S(warehouseRow, "AmbarKodu"),
                    ["Miktar"] = line.Quantity, ["Brm"] = unit.Name, ["BrmSira"] = unit.Sequence, ["BrmCarpani"] = unit.Factor,
                    ["AnaMiktari"] = erp.BaseQuantity, ["BrmFiyati"] = erp.UnitPrice, ["Brut"] = erp.Gross, ["Net"] = erp.Gross,
                    ["GenelTutar"] = erp.Gross, ["GirisCikisKodu"] = MaterialVoucherRules.Direction(input.Type, input.Status, false),
                    ["Aciklama"] = line.Description, ["GizliBelge"] = input.Hidden, ["ProjeId"] = line.ProjectId,
                    ["DepoAdresUrunYeriId"] = line.LocationId, ["DepoAdresUrunYeriIdKarsi"] = line.TargetLocationId,
                    ["IthalatFisiId"] = line.ImportId, ["SktTarihi"] = line.ExpiryDate, ["TedarikciLotNo"] = line.SupplierLot,
                    ["AmbarFisAltSatiri"] = false, ["DovizTuru"] = line.CurrencyId, ["DovizKuru"] = erp.ExchangeRate,
                    ["DovizBirimFiyat"] = erp.CurrencyPrice, ["DovizGenelTutar"] = erp.CurrencyTotal,
                    ["IskTutari"] = 0m, ["Kdv"] = 0m, ["Masraf"] = 0m,
                };
                // The eight discount slots and their amounts are always written as zero.
                for (var i = 1; i <= 8; i++) { row["Isk" + i] = 0m; row["Isk" + i + "Tutar"] = 0m; }
                // Dimension entries are applied last, so a dimension key overrides any value set
                // above it. A null Dimensions is treated as empty.
                foreach (var d in line.Dimensions ?? new()) row[d.Key] = d.Value;
                // The returned id is put back into the row, so the rows given to Log carry their
                // ids.
                var lineId = await Write(tx, "BelgeDetaylari", "ID", line.Id, row, ct); kept.Add(lineId); row["ID"] = lineId; lines.Add(row);
                await SaveSerials(tx, input, line, lineId, S(warehouseRow, "AmbarKodu"), false, sira, ct);
                await SaveLot(tx, input, line, lineId, materialMap[line.MaterialId], row, before, ct);
                // A transfer writes a second line for the target warehouse that points to the
                // source line. It reuses the stored sub-line whose AmbarFisiUstSatirId is this
                // line, or inserts a new one when none is found.
                if (input.Type == 20)
                {
                    // For a source line that is new in this save, lineId matches no stored
                    // sub-line, so a fresh sub-line is written.
                    var transferred = before?.Lines.SingleOrDefault(r => B(r, "AmbarFisAltSatiri") && I(r, "AmbarFisiUstSatirId") == lineId);
                    var target = new Dictionary<string, object?>(row);
                    // The sub-line copies the source row without its id and without the currency,
                    // import, expiry and supplier lot fields.
                    target.Remove("ID"); foreach (var k in new[] { "DovizTuru", "DovizKuru", "DovizBirimFiyat", "DovizGenelTutar", "IthalatFisiId", "SktTarihi", "TedarikciLotNo" }) target.Remove(k);
                    target["AmbarKodu"] = S(targetWarehouseRow!, "AmbarKodu");
                    target["DepoAdresUrunYeriId"] = line.TargetLocationId;
                    target["GirisCikisKodu"] = MaterialVoucherRules.Direction(20, input.Status, true);
                    target["AmbarFisAltSatiri"] = true; target["AmbarFisiUstSatirId"] = lineId;
                    // Passing the stored sub-line's ID updates it; passing 0 is used when none
                    // exists.
                    var targetLineId = await Write(tx, "BelgeDetaylari", "ID", transferred is null ? 0 : I(transferred, "ID"), target, ct);
                    kept.Add(targetLineId);
                    await SaveSerials(tx, input, line, targetLineId, S(targetWarehouseRow!, "AmbarKodu"), true, sira, ct);
                }
            }
            // Any stored line whose id is not in kept is deleted. This covers lines left out of
            // the input, zero-quantity lines, and sub-lines no longer rewritten.
            if (before is not null)
                foreach (var old in before.Lines.Where(r => !kept.Contains(I(r, "ID")))) await DeleteLine(tx, old, before, ct);
            // packageMap is keyed by detail id, so each package line is stamped once even if
            // several voucher lines use it.
            foreach (var package in packageMap)
                await Write(tx, "PaketlemeDetaylari", "Id", package.Key, new Dictionary<string, object?> {
                    ["AktarimBilgisi"] = (S(package.Value, "AktarimBilgisi") == "" ? "" : S(package.Value, "AktarimBilgisi").TrimEnd() + Environment.NewLine) +
                        DateTime.Now.ToString("g", CultureInfo.GetCultureInfo("tr-TR")) + " · " + input.Number + " numaralı malzeme fişine aktarıldı · " + session.UserName + " · Web App",
                    ["AktarimZamani"] = DateTime.Now
                }, ct);
            // The log receives the snapshot and the new header and lines, labelled Ekledi only
            // when Id is exactly 0.
            await Log(tx, input.Id == 0 ? "Ekledi" : "Değiştirdi", before, header, lines, id, ct);
            if (electronicDispatchWarningToken is not null)
                await ErpBusinessLog.Write(connection, tx, timeout, session.Company, session.UserId, session.UserName,
                    3, 0, id, electronicDispatchWarningToken, false, ct);
            // The linked save shares the transaction, so if it throws, nothing from this save is
            // committed.
            if (linkedSave is not null) await linkedSave(id);
            // Only a transaction opened here is committed. If an exception escapes first,
            // disposing the uncommitted SqlTransaction in finally rolls it back.
            if (ownTransaction is not null) await ownTransaction.CommitAsync(ct);
            return new { id, number = input.Number };
        }
        finally { if (ownTransaction is not null) ownTransaction.Dispose(); }
    }
}
